// Stand-in for the game's server: the REST calls, by name. Each reads or changes the player's
// record in the plainest way its name and the client's parsing of the answer imply. Wire format
// (src/ServerUtil.cs): body {"uid":"<logged-in UID>","param":{..}}, answer
// {"error":"","result":"<text>"} or {"error":"<code>","result":""}. Keys the client checks on a
// successful answer (CreateAvatar's error_InvalidAvatarName, ...) go in "result".
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		readonly Server server;
		readonly JsonObject lists;

		/// <summary>Longest avatar name (TitleMode.NameLimit).</summary>
		const int NameLimit = 6;

		/// <summary>The calls of each part of the game, one file each (Commands.<Part>.cs): every
		/// method named Answer<Part>(string name, Call call) answers its calls, and null for others.</summary>
		readonly List<Func<string, Call, string>> parts = new List<Func<string, Call, string>>();

		public Commands(Server server)
		{
			this.server = server;
			lists = Files.ReadObject("Lists.json");
			foreach (System.Reflection.MethodInfo m in typeof(Commands).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
				if (m.Name.StartsWith("Answer") && m.ReturnType == typeof(string) && m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType == typeof(Call))
					parts.Add((Func<string, Call, string>)m.CreateDelegate(typeof(Func<string, Call, string>), this));
		}

		Players players { get { return server.Players; } }

		sealed class Call
		{
			public string uid;
			public JsonObject param;

			public string Text(string key)
			{
				JsonNode n = param[key];
				if (n == null) return null;
				return n.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string)n : n.ToJsonString();
			}

			public int Int(string key)
			{
				JsonNode n = param[key];
				if (n == null) return 0;
				int v;
				return int.TryParse(n.ToString(), out v) ? v : 0;
			}

			public List<string> Texts(string key)
			{
				List<string> list = new List<string>();
				if (param[key] is JsonArray a)
					foreach (JsonNode n in a) if (n != null) list.Add(n.ToString());
				return list;
			}
		}

		/// <summary>The answer (wire JSON) to the call name with the request body.</summary>
		public string Answer(string name, string body)
		{
			Call call = new Call();
			call.param = new JsonObject();
			try
			{
				JsonObject req = string.IsNullOrEmpty(body) ? null : JsonNode.Parse(body) as JsonObject;
				if (req != null)
				{
					call.uid = req["uid"] != null ? req["uid"].ToString() : string.Empty;
					if (req["param"] is JsonObject p) call.param = p;
				}
			}
			catch (Exception)
			{
				return Error("error_BadRequest");
			}
			Console.WriteLine("GameServer: " + name + " " + call.param.ToJsonString());
			switch (name)
			{
				case "GetClientInfo": return GetClientInfo();
				case "Login": return Login(call);
				case "GetFreeAcountID": return GetFreeAcountID();
				case "QueryBetaCode": return Ok(Listed("betaCodes", call.Text("betaCode")) ? "true" : "false");
				case "FetchAvatar": return FetchAvatar(call);
				case "FetchUserData": return FetchUserData(call);
				case "CreateAvatar": return CreateAvatar(call);
				case "GetUserData": return GetUserData(call);
				case "GetAvatarData": return GetAvatarData(call);
				case "GetNotice": return GetNotice(call);
				case "ClearNotify": return ClearNotify(call);
				case "GetActivityNow": return Ok(lists["activities"].DeepClone());
				case "GetServerTime": return Ok(DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
				case "CommitEvent": return CommitEvent(call);
				case "CreateRoom": return CreateRoom(call);
				case "JoinRoom": return JoinRoom(call);
				case "GetRoom": return GetRoom(call);
				case "ListRooms": return ListRooms(call);
				case "VerifyIAP":
				case "SendPrePurchase": return Error("error_NotPaid");
			}
			foreach (Func<string, Call, string> part in parts)
			{
				string answer = part(name, call);
				if (answer != null) return answer;
			}
			Console.WriteLine("GameServer: no such call: " + name);
			return Error("error_UnknownCall");
		}

		// Readable text: quotes and non-ASCII letters as they are (still valid JSON).
		static readonly System.Text.Json.JsonSerializerOptions Plain = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		static string Ok(string result)
		{
			return new JsonObject { ["error"] = string.Empty, ["result"] = result }.ToJsonString(Plain);
		}

		static string Ok(JsonNode result)
		{
			return Ok(result.ToJsonString(Plain));
		}

		static string Error(string code)
		{
			return new JsonObject { ["error"] = code, ["result"] = string.Empty }.ToJsonString(Plain);
		}

		bool Listed(string list, string value)
		{
			if (string.IsNullOrEmpty(value) || !(lists[list] is JsonArray a)) return false;
			foreach (JsonNode n in a) if (n != null && n.ToString() == value) return true;
			return false;
		}

		Player Caller(Call call)
		{
			return players.Get(call.uid);
		}

		string GetClientInfo()
		{
			JsonObject info = Files.ReadObject("ClientInfo.json");
			info["fileurl"] = server.FileURL;
			info["ca_server_port"] = server.Port.ToString();
			return Ok(info);
		}

		// A signed-in platform account that the server does not know yet gets a record without an
		// avatar; no account id at all is "-2" (no such account).
		string Login(Call call)
		{
			string uid = call.Text("UID");
			if (string.IsNullOrEmpty(uid) || uid == "none") return Error("-2");
			if (players.Get(uid) == null) players.Create(uid);
			// The time of the sign-in (seconds since 1970), which the member and friend cards show as the last login.
			players.Get(uid).userData["lastAPUpdate"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			return Ok("ok");
		}

		string GetFreeAcountID()
		{
			Player p = players.Create(null);
			return Ok(new JsonObject { ["newID"] = p.UID });
		}

		string FetchAvatar(Call call)
		{
			JsonArray found = new JsonArray();
			foreach (string uid in call.Texts("UIDs"))
			{
				Player p = players.Get(uid);
				if (p != null && p.avatar != null) found.Add(p.avatar.DeepClone());
			}
			return Ok(found);
		}

		string FetchUserData(Call call)
		{
			JsonArray found = new JsonArray();
			List<string> ignore = call.Texts("ignoreArr");
			foreach (string uid in call.Texts("UIDs"))
			{
				Player p = players.Get(uid);
				if (p != null) found.Add(UserData(p, ignore));
			}
			return Ok(found);
		}

		static JsonObject UserData(Player p, List<string> ignore)
		{
			JsonObject data = (JsonObject)p.userData.DeepClone();
			foreach (string name in ignore) data.Remove(name);
			return data;
		}

		string CreateAvatar(Call call)
		{
			string uid = call.Text("UID");
			if (string.IsNullOrEmpty(uid)) uid = call.uid;
			Player p = players.Get(uid);
			if (p == null) return Error("-2");

			string name = (call.Text("name") ?? string.Empty).Trim(' ', '\u3000', '\t');
			if (name.Length == 0 || name.Length > NameLimit || name.IndexOfAny(new[] { '[', ']', '\n', '\r', '"', '\\' }) >= 0)
				return Ok("error_InvalidAvatarName");
			string betaCode = call.Text("betaCode");
			if (betaCode != null && !Listed("betaCodes", betaCode)) return Ok("errorBetaDeny");
			string inviteCode = call.Text("inviteCode");
			if (inviteCode != null && !Listed("inviteCodes", inviteCode) && !IsPlayersInviteCode(inviteCode)) return Ok("error_InviteCodeInvalid");
			Player other = players.FindByAvatarName(name);
			if (other != null && other != p) return Ok("error_DuplicateName");

			JsonObject avatar = new JsonObject();
			avatar["name"] = name;
			avatar["UID"] = uid;
			foreach (string key in new[] { "classID", "faceID", "hairID", "hairColorID", "skinColorID", "eyesColorID", "gender" })
				avatar[key] = call.Int(key);
			string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			avatar["createdAt"] = now;
			avatar["updatedAt"] = now;
			p.avatar = avatar;

			// The avatar's own unit: 1000 for a male avatar (gender 1), 0 for a female one (the
			// unit data TitleMode shows for each), leading every team and guild team.
			int unitID = call.Int("gender") == 1 ? 1000 : 0;
			JsonArray units = p.userData["units"] as JsonArray;
			if (units == null) p.userData["units"] = units = new JsonArray();
			bool has = false;
			foreach (JsonNode u in units) if (u != null && (int)u["id"] == unitID) has = true;
			if (!has) units.Add(WithSkillSlots(new JsonObject { ["id"] = unitID, ["lv"] = 1, ["exp"] = 0, ["userID"] = uid }));
			AddToLibrary(p, unitID);
			if (p.userData["team"] is JsonObject team)
				foreach (KeyValuePair<string, JsonNode> kv in team)
					if (kv.Value is JsonArray members && members.Count == 0) members.Add(unitID);
			Players.StartGuildTeams(p.userData);
			p.userData["createdAt"] = now;
			return Ok(avatar);
		}

		string GetUserData(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			return Ok(UserData(p, call.Texts("ignoreArr")));
		}

		string GetAvatarData(Call call)
		{
			string uid = call.Text("UID");
			Player p = players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
			if (p == null) return Error("-2");
			if (p.avatar == null) return Error("error_NoAvatar");
			return Ok(p.avatar.DeepClone());
		}

		string GetNotice(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Ok(new JsonArray());
			return Ok(p.notices.DeepClone());
		}

		string ClearNotify(Call call)
		{
			Player p = Caller(call);
			string msg = call.Text("msg");
			if (p != null)
				for (int i = 0; i < p.notices.Count; i++)
					if (p.notices[i] != null && (string)p.notices[i]["msg"] == msg)
					{
						p.notices.RemoveAt(i);
						break;
					}
			return Ok("ok");
		}

		string CommitEvent(Call call)
		{
			string uid = call.Text("UID");
			Player p = players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
			if (p == null) return Error("-2");
			List<string> names = call.Texts("eventNames");
			if (p.userData["eventQueue"] is JsonArray queue)
				for (int i = queue.Count - 1; i >= 0; i--)
					if (queue[i] != null && names.Contains((string)queue[i]["type"]))
					{
						// The login calendar seen: the day's reward (loginRewardCounter, counting today;
						// past day 28 the bonus, Lobby.json's dailyRewards) is given.
						if ((string)queue[i]["type"] == "dailyRewardCheck") GiveDailyReward(p);
						queue.RemoveAt(i);
					}
			return Ok("ok");
		}

		string CreateRoom(Call call)
		{
			if (Caller(call) == null) return Error("-2");
			Room r = server.Rooms.Create(call.uid, call.Int("areaID"), call.Int("questID"), call.Int("difficulty"), call.Text("description"));
			return Ok(r.ToJson(string.Empty));
		}

		string JoinRoom(Call call)
		{
			if (Caller(call) == null) return Error("-2");
			Room r = server.Rooms.Get(call.Text("roomUID"));
			if (r == null) return Ok(new JsonObject { ["roomUID"] = call.Text("roomUID"), ["code"] = "error_RoomNotFound" });
			string code = server.Rooms.Join(r, call.uid);
			return Ok(r.ToJson(code));
		}

		string GetRoom(Call call)
		{
			Room r = server.Rooms.Get(call.Text("roomUID"));
			if (r == null) return Error("error_RoomNotFound");
			return Ok(r.ToJson(string.Empty));
		}

		string ListRooms(Call call)
		{
			JsonArray found = new JsonArray();
			foreach (Room r in server.Rooms.List(call.Int("areaID"), call.Int("questID"), call.Int("difficulty")))
				found.Add(r.ToJson(string.Empty));
			return Ok(found);
		}
	}
}
