// Stand-in for the game's server: the social calls (friends and their requests, search and
// suggestions, invite codes, chat rooms and private messages). Seed data: Data/Social.json
// (requests waiting, posts, invite codes). Friends are each player's userData.friends (both ways);
// a request is an InvitationObject, a post a ChatPostObject, each kept in memory for one run.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject social;

		/// <summary>How many players SuggestFriends names at most.</summary>
		const int SuggestCount = 10;

		string AnswerSocial(string name, Call call)
		{
			switch (name)
			{
				case "CheckInvitation": return CheckInvitation(call);
				case "ReplyNewFriend": return ReplyNewFriend(call);
				case "RejectAllFriend": return RejectAllFriend(call);
				case "DeleteFriend": return DeleteFriend(call);
				case "SuggestFriends": return SuggestFriends(call);
				case "FetchUserUID": return FetchUserUID(call);
				case "Invite": return Invite(call);
				case "GetInviteCode": return GetInviteCode(call);
				case "CommitRoom": return CommitRoom(call);
				case "Fetch": return FetchPosts(call);
				case "PostComment": return PostComment(call);
			}
			return null;
		}

		JsonObject Social()
		{
			if (social == null) social = Files.ReadObject("Social.json");
			return social;
		}

		JsonArray SocialInvitations { get { return (JsonArray)Social()["invitations"]; } }

		JsonArray SocialPosts { get { return (JsonArray)Social()["posts"]; } }

		static string SocialTime()
		{
			return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
		}

		static JsonArray FriendList(Player p)
		{
			JsonArray friends = p.userData["friends"] as JsonArray;
			if (friends == null) p.userData["friends"] = friends = new JsonArray();
			return friends;
		}

		static int SocialIndex(JsonArray list, string value)
		{
			for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].ToString() == value) return i;
			return -1;
		}

		static int FriendCap(Player p)
		{
			JsonNode cap = p.userData["friendCap"];
			return cap == null ? 0 : (int)cap;
		}

		JsonObject FindInvitation(string owner, string target)
		{
			foreach (JsonNode n in SocialInvitations)
				if (n != null && (string)n["owner"] == owner && (string)n["target"] == target) return (JsonObject)n;
			return null;
		}

		void RemoveInvitations(Func<JsonObject, bool> match)
		{
			for (int i = SocialInvitations.Count - 1; i >= 0; i--)
				if (SocialInvitations[i] is JsonObject inv && match(inv)) SocialInvitations.RemoveAt(i);
		}

		// ---- friends and requests ----

		// The requests waiting for the caller, oldest first.
		string CheckInvitation(Call call)
		{
			if (Caller(call) == null) return Error("-2");
			JsonArray found = new JsonArray();
			foreach (JsonNode n in SocialInvitations)
				if (n != null && (string)n["target"] == call.uid) found.Add(n.DeepClone());
			return Ok(found);
		}

		// Accept makes both friends ("-3": the caller's list is full, "-4": the sender's); either
		// reply ends the request. "-1": no request from target.
		string ReplyNewFriend(Call call)
		{
			Player me = Caller(call);
			if (me == null) return Error("-2");
			string target = call.Text("target");
			Player other = players.Get(target);
			if (other == null || FindInvitation(target, me.UID) == null) return Error("-1");
			if (call.Text("reply") == "accept")
			{
				if (FriendList(me).Count >= FriendCap(me)) return Error("-3");
				if (FriendList(other).Count >= FriendCap(other)) return Error("-4");
				if (SocialIndex(FriendList(me), other.UID) < 0) FriendList(me).Add(other.UID);
				if (SocialIndex(FriendList(other), me.UID) < 0) FriendList(other).Add(me.UID);
				// A request the caller had sent the other way is answered too.
				RemoveInvitations(inv => ((string)inv["owner"] == target && (string)inv["target"] == me.UID) || ((string)inv["owner"] == me.UID && (string)inv["target"] == target));
				return Ok("ok");
			}
			RemoveInvitations(inv => (string)inv["owner"] == target && (string)inv["target"] == me.UID);
			return Ok("ok");
		}

		string RejectAllFriend(Call call)
		{
			if (Caller(call) == null) return Error("-2");
			RemoveInvitations(inv => (string)inv["target"] == call.uid);
			return Ok("ok");
		}

		string DeleteFriend(Call call)
		{
			Player me = Caller(call);
			if (me == null) return Error("-2");
			string target = call.Text("target");
			int at = SocialIndex(FriendList(me), target);
			if (at < 0) return Error("error_NotFriend");
			FriendList(me).RemoveAt(at);
			Player other = players.Get(target);
			if (other != null && (at = SocialIndex(FriendList(other), me.UID)) >= 0) FriendList(other).RemoveAt(at);
			return Ok("ok");
		}

		// ---- search, suggestions, requests, invite code ----

		static int SocialLevel(Player p)
		{
			if (p.userData["units"] is JsonArray units)
				foreach (JsonNode u in units)
					if (u != null && ((int)u["id"] == 0 || (int)u["id"] == 1000)) return u["lv"] == null ? 1 : (int)u["lv"];
			return 1;
		}

		// Players with an avatar who are not the caller nor already friends, nearest in level
		// first (then by UID).
		string SuggestFriends(Call call)
		{
			Player me = Caller(call);
			if (me == null) return Error("-2");
			int level = call.Int("level");
			List<Player> found = new List<Player>();
			foreach (Player p in players.All)
				if (p != me && p.avatar != null && SocialIndex(FriendList(me), p.UID) < 0) found.Add(p);
			found.Sort((a, b) =>
			{
				int d = Math.Abs(SocialLevel(a) - level).CompareTo(Math.Abs(SocialLevel(b) - level));
				return d != 0 ? d : string.CompareOrdinal(a.UID, b.UID);
			});
			JsonArray uids = new JsonArray();
			for (int i = 0; i < found.Count && i < SuggestCount; i++) uids.Add(found[i].UID);
			return Ok(uids);
		}

		// The player with that public ID (an empty list when none has it, or it has no avatar).
		string FetchUserUID(Call call)
		{
			string publicID = (call.Text("f0") ?? string.Empty).Trim();
			JsonArray uids = new JsonArray();
			foreach (Player p in players.All)
				if (publicID.Length > 0 && p.avatar != null && string.Equals(p.publicID, publicID, StringComparison.OrdinalIgnoreCase)) uids.Add(p.UID);
			return Ok(uids);
		}

		// "2": the target is the sender; "1": a request to the target is already waiting; "0": sent.
		string Invite(Call call)
		{
			string owner = call.Text("owner");
			if (string.IsNullOrEmpty(owner)) owner = call.uid;
			Player me = players.Get(owner);
			if (me == null) return Error("-2");
			string target = call.Text("target");
			if (target == me.UID) return Ok("2");
			Player other = players.Get(target);
			if (other == null || other.avatar == null) return Error("error_UnknownTarget");
			if (SocialIndex(FriendList(me), target) >= 0) return Error("error_AlreadyFriend");
			if (FindInvitation(me.UID, target) != null) return Ok("1");
			string now = SocialTime();
			SocialInvitations.Add(new JsonObject
			{
				["message"] = call.Text("message") ?? string.Empty,
				["owner"] = me.UID,
				["target"] = target,
				["objectId"] = "inv" + (++socialCount),
				["createdAt"] = now,
				["updatedAt"] = now,
			});
			return Ok("0");
		}

		int socialCount;

		// The caller's own invite code: seeded in Social.json, else made from the UID.
		string GetInviteCode(Call call)
		{
			Player me = Caller(call);
			if (me == null) return Error("-2");
			JsonNode code = Social()["inviteCodes"][me.UID];
			return Ok(code != null ? (string)code : "INVITE-" + me.UID);
		}

		/// <summary>A code that GetInviteCode hands out to some player.</summary>
		bool IsPlayersInviteCode(string code)
		{
			foreach (Player p in players.All)
			{
				JsonNode own = Social()["inviteCodes"][p.UID];
				if (code == (own != null ? (string)own : "INVITE-" + p.UID)) return true;
			}
			return false;
		}

		// ---- chat rooms ----

		const int RoomLimit = 999;

		string CommitRoom(Call call)
		{
			Player me = Caller(call);
			if (me == null) return Error("-2");
			int room = call.Int("room");
			if (room < 1 || room > RoomLimit) return Error("error_InvalidRoom");
			me.userData["room"] = room;
			return Ok("ok");
		}

		// A room's posts, oldest first; room below 1 with a target: the private posts between the
		// caller and that player.
		string FetchPosts(Call call)
		{
			int room = call.Int("room");
			string target = call.Text("target");
			JsonArray found = new JsonArray();
			foreach (JsonNode n in SocialPosts)
			{
				if (n == null) continue;
				string to = (string)n["target"];
				string from = (string)n["userID"];
				bool show = room >= 1
					? string.IsNullOrEmpty(to) && (int)n["room"] == room
					: !string.IsNullOrEmpty(target) && ((to == target && from == call.uid) || (to == call.uid && from == target));
				if (show)
				{
					JsonObject post = (JsonObject)n.DeepClone();
					post.Remove("target");
					found.Add(post);
				}
			}
			return Ok(found);
		}

		// A post to a room (1..999), or to one player (room -1 with target), who then has a
		// "newPost" event waiting. An empty message is refused.
		string PostComment(Call call)
		{
			string uid = call.Text("userID");
			Player me = players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
			if (me == null) return Error("-2");
			string msg = call.Text("msg");
			if (string.IsNullOrEmpty(msg)) return Error("SnsErr_WordCountMin");
			int room = call.Int("room");
			string target = call.Text("target");
			Player other = null;
			if (room < 1)
			{
				other = players.Get(target);
				if (other == null) return Error("error_UnknownTarget");
			}
			else if (room > RoomLimit) return Error("error_InvalidRoom");
			string now = SocialTime();
			JsonObject post = new JsonObject
			{
				["userID"] = me.UID,
				["msg"] = msg,
				["room"] = room < 1 ? -1 : room,
				["name"] = call.Text("name") ?? (me.avatar == null ? string.Empty : (string)me.avatar["name"]),
				["lv"] = call.Int("lv"),
				["avatarInfo"] = call.param["avatarInfo"] is JsonObject ao ? ao.DeepClone() : (me.avatar == null ? null : me.avatar.DeepClone()),
				["team"] = call.param["team"] is JsonArray team ? team.DeepClone() : new JsonArray(),
				["titleID"] = me.userData["titleID"] == null ? -1 : (int)me.userData["titleID"],
				["objectId"] = "post" + (++socialCount),
				["createdAt"] = now,
				["updatedAt"] = now,
			};
			if (other != null)
			{
				post["target"] = other.UID;
				if (!(other.userData["eventQueue"] is JsonArray)) other.userData["eventQueue"] = new JsonArray();
				((JsonArray)other.userData["eventQueue"]).Add(new JsonObject { ["type"] = "newPost", ["param"] = me.UID });
			}
			SocialPosts.Add(post);
			return Ok("ok");
		}
	}
}
