// Stand-in for the game's server: the guild ("knights") calls — create, find and join,
// invitations, members and applications, the info page and board, buildings, the guild dungeon
// and the guild arena. Seed data: Data/Guild.json (the guilds, their requests, invitations, board
// and buildings); a player's membership is his record's userData.guildID and guildJob.
// Guild answers are KnightsGuildObject rows; failures the client reads as caption keys go in
// "result" ("error_..."). The dungeon answers {"error": code, "msg": caption key, "data": ..}
// (src/KnightGuildDungeon.cs).
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject guildData;

		JsonObject GuildData()
		{
			if (guildData == null) guildData = Files.ReadObject("Guild.json");
			return guildData;
		}

		JsonArray Guilds { get { return (JsonArray)GuildData()["guilds"]; } }

		string AnswerGuild(string name, Call call)
		{
			switch (name)
			{
				case "CanCreateGuild": return CanCreateGuild(call);
				case "CreateGuild": return CreateGuild(call);
				case "GetGuildList": return GetGuildList(call);
				case "GetRecommendedGuilds": return GetRecommendedGuilds(call);
				case "SetGuildInfo": return SetGuildInfo(call);
				case "RequestJoinGuild": return RequestJoinGuild(call);
				case "ListInviteJoinGuild": return ListInviteJoinGuild(call);
				case "ReplyInviteJoinGuild": return ReplyInviteJoinGuild(call);
				case "ListGuildMembers": return ListGuildMembers(call);
				case "KickFromGuild": return KickFromGuild(call);
				case "SetGuildJob": return SetGuildJob(call);
				case "SetGuildSelfIntro": return SetGuildSelfIntro(call);
				case "ListGuildRequests": return ListGuildRequests(call);
				case "ReplyRequestJoinGuild": return ReplyRequestJoinGuild(call);
				case "ListGuildBoard": return ListGuildBoard(call);
				case "PostGuildBoard": return PostGuildBoard(call);
				case "ListGuildBuild": return ListGuildBuild(call);
				case "UseGuildBuild": return UseGuildBuild(call);
				case "GetBuildingDate": return GetBuildingDate(call);
				case "HelpGuildBuild": return HelpGuildBuild(call);
				case "GetGuildDungeonData": return GetGuildDungeonData(call);
				case "GetGuildDungeonDamageRank": return GetGuildDungeonDamageRank(call);
				case "GetGuildBootyLogs": return GetGuildBootyLogs(call);
				case "GetGuildBootyNumData": return GetGuildBootyNumData(call);
				case "EnterDungeon": return EnterDungeon(call);
				case "UpdatePlayerEndTime": return UpdatePlayerEndTime(call);
				case "BattleEnd": return DungeonBattleEnd(call);
				case "ReopenGuildDungeon": return ReopenGuildDungeon(call);
			}
			return null;
		}

		Player GuildCaller(Call call)
		{
			string uid = call.Text("UID");
			return players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
		}

		JsonObject Guild(string guildID)
		{
			if (string.IsNullOrEmpty(guildID)) return null;
			foreach (JsonNode g in Guilds)
				if (g != null && (string)g["guildID"] == guildID) return (JsonObject)g;
			return null;
		}

		static string GuildOf(Player p)
		{
			JsonNode id = p == null ? null : p.userData["guildID"];
			return id == null ? string.Empty : id.ToString();
		}

		static string JobOf(Player p)
		{
			JsonNode job = p.userData["guildJob"];
			return job == null ? string.Empty : job.ToString();
		}

		/// <summary>The caller's guild, or null when he is in none.</summary>
		JsonObject CallerGuild(Player p)
		{
			return Guild(GuildOf(p));
		}

		List<Player> Members(string guildID)
		{
			List<Player> members = new List<Player>();
			foreach (Player p in players.All)
				if (GuildOf(p) == guildID) members.Add(p);
			// The president first, then by the day they joined.
			members.Sort((a, b) => (JobOf(a) == "president" ? 0 : 1).CompareTo(JobOf(b) == "president" ? 0 : 1));
			return members;
		}

		/// <summary>The guild as KnightsGuildObject reads it.</summary>
		JsonObject GuildInfo(JsonObject g)
		{
			JsonObject info = new JsonObject();
			foreach (string key in new[] { "guildID", "name", "leaderID", "iconID", "level", "rank", "contribution", "activityPoint", "direction", "joinMethod", "isHiring", "maxMemberAmount", "noticeBoard", "hireBoard", "createdAt" })
				info[key] = g[key] == null ? null : g[key].DeepClone();
			info["memberAmount"] = Members((string)g["guildID"]).Count;
			info["achievements"] = new JsonArray();
			return info;
		}

		void JoinGuild(Player p, JsonObject g, string job)
		{
			p.userData["guildID"] = (string)g["guildID"];
			p.userData["guildJob"] = job;
			p.userData["joinDate"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			p.userData["guildActive"] = true;
			foreach (JsonNode other in Guilds)
			{
				RemoveFor((JsonArray)other["requests"], p.UID);
				RemoveFor((JsonArray)other["invites"], p.UID);
			}
		}

		static void RemoveFor(JsonArray list, string uid)
		{
			for (int i = list.Count - 1; i >= 0; i--)
				if (list[i] != null && (string)list[i]["UID"] == uid) list.RemoveAt(i);
		}

		static JsonArray Page(List<JsonNode> rows, Call call)
		{
			int skip = Math.Max(0, call.Int("skip"));
			int limit = call.param["limit"] == null ? int.MaxValue : call.Int("limit");
			JsonArray page = new JsonArray();
			for (int i = skip; i < rows.Count && page.Count < limit; i++) page.Add(rows[i]);
			return page;
		}

		/// <summary>Whether the caller's job may do action (the guild settings' permission table).</summary>
		static bool Allowed(Player p, string action)
		{
			switch (JobOf(p))
			{
				case "president": return true;
				case "vicePresident": return action != "SetPresident" && action != "SetVicePresident" && action != "iconID";
			}
			return false;
		}

		// ---- create ----

		int CreateCost { get { return (int)GuildData()["createCost"]; } }

		string CanCreateGuild(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			if (CallerGuild(p) != null) return Ok("error_HasGuild");
			if (p.userData["gold"] == null || (int)p.userData["gold"] < CreateCost) return Ok("error_NotEnoughGold");
			return Ok("ok");
		}

		string CreateGuild(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			string check = CanCreateGuild(call);
			if (check != Ok("ok")) return check;
			string guildName = (call.Text("name") ?? string.Empty).Trim();
			if (guildName.Length == 0) return Ok("error_KnightsName_empty");
			foreach (JsonNode g in Guilds)
				if (string.Equals((string)g["name"], guildName, StringComparison.OrdinalIgnoreCase)) return Ok("error_KnightsName_Exist");
			int n = Guilds.Count + 1;
			while (Guild("G" + n) != null) n++;
			JsonObject guild = new JsonObject
			{
				["guildID"] = "G" + n, ["name"] = guildName, ["leaderID"] = p.UID, ["iconID"] = call.Int("iconID"), ["level"] = 1, ["rank"] = Guilds.Count + 1,
				["contribution"] = 0, ["activityPoint"] = 0, ["direction"] = "Direction_0", ["joinMethod"] = "JoinMethod_1", ["isHiring"] = true,
				["maxMemberAmount"] = 20, ["noticeBoard"] = string.Empty, ["hireBoard"] = string.Empty, ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
				["requests"] = new JsonArray(), ["invites"] = new JsonArray(), ["board"] = new JsonArray(),
				["buildings"] = new JsonArray { new JsonObject { ["building_id"] = 1, ["id"] = 101, ["lv"] = 1, ["resource"] = new JsonArray() } }
			};
			Guilds.Add(guild);
			p.userData["gold"] = (int)p.userData["gold"] - CreateCost;
			JoinGuild(p, guild, "president");
			return Ok(new JsonObject { ["result"] = "ok", ["guild"] = GuildInfo(guild) });
		}

		// ---- find and join, invitations ----

		// By id (guildID / guildIDs), by name (a name alone asks whether it is taken: exact; with a
		// page size it is a search: part of the name), by direction and join method.
		string GetGuildList(Call call)
		{
			List<string> ids = call.Texts("guildIDs");
			string id = call.Text("guildID");
			if (!string.IsNullOrEmpty(id)) ids.Add(id);
			string guildName = call.Text("guildName") ?? string.Empty;
			bool search = call.param["limit"] != null;
			string direction = call.Text("direction"), joinMethod = call.Text("joinMethod");
			List<JsonNode> found = new List<JsonNode>();
			foreach (JsonNode n in Guilds)
			{
				JsonObject g = (JsonObject)n;
				if (ids.Count > 0 || call.param["guildIDs"] != null) { if (!ids.Contains((string)g["guildID"])) continue; }
				else if (guildName.Length > 0)
				{
					string gn = (string)g["name"];
					if (search ? gn.IndexOf(guildName, StringComparison.OrdinalIgnoreCase) < 0 : !string.Equals(gn, guildName, StringComparison.OrdinalIgnoreCase)) continue;
				}
				if (!string.IsNullOrEmpty(direction) && (string)g["direction"] != direction) continue;
				if (!string.IsNullOrEmpty(joinMethod) && (string)g["joinMethod"] != joinMethod) continue;
				found.Add(GuildInfo(g));
			}
			return Ok(Page(found, call));
		}

		string GetRecommendedGuilds(Call call)
		{
			Player p = GuildCaller(call);
			List<JsonNode> found = new List<JsonNode>();
			foreach (JsonNode n in Guilds)
				if ((bool)n["isHiring"] && (string)n["guildID"] != GuildOf(p)) found.Add(GuildInfo((JsonObject)n));
			return Ok(Page(found, call));
		}

		// A guild that anyone may join (JoinMethod_0) takes the player at once ("joined"); the others
		// keep his request for their officers ("ok").
		string RequestJoinGuild(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			if (CallerGuild(p) != null) return Ok("error_HasGuild");
			JsonObject g = Guild(call.Text("guildID"));
			if (g == null) return Ok("error_GuildNotFound");
			if (Members((string)g["guildID"]).Count >= (int)g["maxMemberAmount"]) return Ok("error_GuildFull");
			if ((string)g["joinMethod"] == "JoinMethod_0")
			{
				JoinGuild(p, g, "member");
				return Ok("joined");
			}
			JsonArray requests = (JsonArray)g["requests"];
			RemoveFor(requests, p.UID);
			requests.Add(new JsonObject { ["UID"] = p.UID, ["msg"] = call.Text("msg") ?? string.Empty, ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") });
			return Ok("ok");
		}

		string ListInviteJoinGuild(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			List<JsonNode> found = new List<JsonNode>();
			foreach (JsonNode g in Guilds)
				foreach (JsonNode i in (JsonArray)g["invites"])
					if ((string)i["UID"] == p.UID)
						found.Add(new JsonObject { ["UID"] = p.UID, ["from"] = (string)i["from"], ["guildID"] = (string)g["guildID"], ["active"] = true, ["updatedAt"] = (string)i["updatedAt"] });
			return Ok(Page(found, call));
		}

		// reply true joins the inviting guild; false declines its invitation, or every one when no
		// guild is named.
		string ReplyInviteJoinGuild(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			string guildID = call.Text("guildID");
			if (call.Text("reply") == "true")
			{
				JsonObject g = Guild(guildID);
				if (g == null) return Ok("error_GuildNotFound");
				if (CallerGuild(p) != null) return Ok("error_HasGuild");
				bool invited = false;
				foreach (JsonNode i in (JsonArray)g["invites"]) if ((string)i["UID"] == p.UID) invited = true;
				if (!invited) return Ok("error_NoInvitation");
				JoinGuild(p, g, "member");
				return Ok("ok");
			}
			foreach (JsonNode g in Guilds)
				if (string.IsNullOrEmpty(guildID) || (string)g["guildID"] == guildID) RemoveFor((JsonArray)g["invites"], p.UID);
			return Ok("ok");
		}

		// ---- members and applications ----

		string ListGuildMembers(Call call)
		{
			string guildID = call.Text("guildID");
			if (Guild(guildID) == null) return Ok("error_notInAGuild");
			List<JsonNode> uids = new List<JsonNode>();
			foreach (Player m in Members(guildID)) uids.Add(m.UID);
			return Ok(Page(uids, call));
		}

		/// <summary>The caller in guildID with the right to action, and the target member ranked below the caller; or the error key.</summary>
		string Officer(Call call, string action, out Player p, out Player target)
		{
			p = GuildCaller(call);
			target = players.Get(call.Text("targetUID"));
			if (p == null) return Error("-2");
			if (CallerGuild(p) == null || GuildOf(p) != call.Text("guildID")) return Ok("error_notInAGuild");
			if (!Allowed(p, action)) return Ok("error_NoPermission");
			if (target == null || GuildOf(target) != GuildOf(p)) return Ok("error_NotGuildMember");
			if (JobOf(target) == "president" || (JobOf(target) == "vicePresident" && JobOf(p) != "president")) return Ok("error_NoPermission");
			return null;
		}

		string KickFromGuild(Call call)
		{
			Player p, target;
			string error = Officer(call, "KickFromGuild", out p, out target);
			if (error != null) return error;
			target.userData["guildID"] = string.Empty;
			target.userData["guildJob"] = string.Empty;
			return Ok("ok");
		}

		// "president" hands the guild over: the caller becomes a member.
		string SetGuildJob(Call call)
		{
			// The member list asks for "vice-president"; the guild settings name the job "vicePresident".
			string job = call.Text("job") == "vice-president" ? "vicePresident" : call.Text("job");
			string action = job == "president" ? "SetPresident" : job == "vicePresident" ? "SetVicePresident" : job == "member" ? "SetMember" : null;
			if (action == null) return Ok("error_BadRequest");
			Player p, target;
			string error = Officer(call, action, out p, out target);
			if (error != null) return error;
			target.userData["guildJob"] = job;
			if (job == "president")
			{
				p.userData["guildJob"] = "member";
				CallerGuild(p)["leaderID"] = target.UID;
			}
			return Ok("ok");
		}

		string SetGuildSelfIntro(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			if (CallerGuild(p) == null) return Ok("error_notInAGuild");
			p.userData["selfIntro"] = call.Text("msg") ?? string.Empty;
			return Ok("ok");
		}

		string ListGuildRequests(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			JsonObject g = CallerGuild(p);
			if (g == null || (string)g["guildID"] != call.Text("guildID")) return Ok("error_notInAGuild");
			List<JsonNode> found = new List<JsonNode>();
			foreach (JsonNode r in (JsonArray)g["requests"])
				found.Add(new JsonObject { ["UID"] = (string)r["UID"], ["guildName"] = (string)g["name"], ["msg"] = (string)r["msg"], ["createdAt"] = (string)r["createdAt"] });
			return Ok(Page(found, call));
		}

		// Agreeing takes each applicant still without a guild (error_HasGuild when none is left),
		// up to the guild's size (error_knightsAgreeTooMuch); the answer lists the members taken.
		string ReplyRequestJoinGuild(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			JsonObject g = CallerGuild(p);
			if (g == null || (string)g["guildID"] != call.Text("guildID")) return Ok("error_notInAGuild");
			if (!Allowed(p, "ReplyRequestJoinGuild")) return Ok("error_NoPermission");
			List<string> targets = call.Texts("targetUIDArr");
			JsonArray requests = (JsonArray)g["requests"];
			JsonArray taken = new JsonArray();
			if (call.Text("reply") == "true")
			{
				if (Members((string)g["guildID"]).Count + targets.Count > (int)g["maxMemberAmount"]) return Ok("error_knightsAgreeTooMuch");
				foreach (string uid in targets)
				{
					Player applicant = players.Get(uid);
					if (applicant == null || CallerGuild(applicant) != null) continue;
					JoinGuild(applicant, g, "member");
					taken.Add(uid);
				}
				foreach (string uid in targets) RemoveFor(requests, uid);
				if (taken.Count == 0) return Ok("error_HasGuild");
			}
			else
				foreach (string uid in targets) RemoveFor(requests, uid);
			return Ok(new JsonObject { ["result"] = "ok", ["members"] = taken });
		}

		// ---- info page and board ----

		string SetGuildInfo(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			JsonObject g = CallerGuild(p);
			if (g == null) return Ok("error_notInAGuild");
			string key = call.Text("key");
			if (key != "iconID" && key != "noticeBoard" && key != "hireBoard" && key != "direction" && key != "joinMethod") return Ok("error_BadRequest");
			if (!Allowed(p, key)) return Ok("error_NoPermission");
			if (key == "iconID") g[key] = call.Int("val");
			else g[key] = call.Text("val") ?? string.Empty;
			return Ok("ok");
		}

		string ListGuildBoard(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			JsonObject g = CallerGuild(p);
			if (g == null || (string)g["guildID"] != call.Text("guildID")) return Ok("error_notInAGuild");
			// Newest first.
			List<JsonNode> posts = new List<JsonNode>();
			JsonArray board = (JsonArray)g["board"];
			for (int i = board.Count - 1; i >= 0; i--) posts.Add(board[i].DeepClone());
			return Ok(Page(posts, call));
		}

		string PostGuildBoard(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			JsonObject g = CallerGuild(p);
			if (g == null || (string)g["guildID"] != call.Text("guildID")) return Ok("error_notInAGuild");
			string msg = (call.Text("msg") ?? string.Empty).Trim();
			if (msg.Length == 0) return Ok("error_EmptyMessage");
			string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			JsonObject post = new JsonObject { ["UID"] = p.UID, ["msg"] = msg, ["guildID"] = (string)g["guildID"], ["type"] = call.Text("type") ?? string.Empty,
				["name"] = call.Text("name"), ["lv"] = call.Int("lv"), ["date"] = now, ["active"] = true, ["createdAt"] = now, ["updatedAt"] = now };
			if (call.param["avatarInfo"] is JsonObject avatar) post["avatarInfo"] = avatar.DeepClone();
			if (call.param["team"] is JsonArray team) post["team"] = team.DeepClone();
			((JsonArray)g["board"]).Add(post);
			return Ok("ok");
		}

		// ---- buildings ----

		JsonArray Buildings(JsonObject g)
		{
			JsonArray list = new JsonArray();
			foreach (JsonNode b in (JsonArray)g["buildings"])
			{
				JsonObject row = (JsonObject)b.DeepClone();
				row["guildID"] = (string)g["guildID"];
				row["active"] = true;
				list.Add(row);
			}
			return list;
		}

		string ListGuildBuild(Call call)
		{
			string guildID = call.Text("guildID");
			if (string.IsNullOrEmpty(guildID)) return Ok(new JsonArray());
			JsonObject g = Guild(guildID);
			if (g == null) return Ok("error_notInAGuild");
			return Ok(Buildings(g));
		}

		static JsonObject BuildingRow(int buildingID, int lv)
		{
			foreach (JsonNode n in StaticRows("GuildBuilding.txt"))
				if ((int)n["building_id"] == buildingID && (int)n["lv"] == lv) return (JsonObject)n;
			return null;
		}

		JsonObject GuildBuilding(JsonObject g, int buildingID)
		{
			foreach (JsonNode b in (JsonArray)g["buildings"])
				if ((int)b["building_id"] == buildingID) return (JsonObject)b;
			return null;
		}

		// Time layout the building card reads (KnightsBuildingCard: "ddd MMM dd yyyy HH:mm:ss GMT+0800 (CST)").
		static string BuildingTime(DateTime utc)
		{
			return utc.AddHours(8).ToString("ddd MMM dd yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " GMT+0800 (CST)";
		}

		// A reward building (type 10) pays its gift once each parameter1 seconds; the player's last
		// collection is buildingDate500.
		string UseGuildBuild(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			JsonObject g = CallerGuild(p);
			if (g == null || (string)g["guildID"] != call.Text("guildID")) return Ok("error_notInAGuild");
			JsonObject b = GuildBuilding(g, call.Int("building_id"));
			JsonObject row = b == null ? null : BuildingRow((int)b["building_id"], (int)b["lv"]);
			if (row == null || (int)row["type"] != 10) return Ok("error_BadRequest");
			if (p.userData["buildingDate500Utc"] != null && DateTime.UtcNow < DateTime.Parse((string)p.userData["buildingDate500Utc"], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddSeconds((int)row["parameter1"]))
				return Ok("error_BuildingNotReady");
			int gold = Math.Max(100, (int)row["parameter2"]);
			p.userData["gold"] = (p.userData["gold"] == null ? 0 : (int)p.userData["gold"]) + gold;
			p.userData["buildingDate500Utc"] = DateTime.UtcNow.ToString("o");
			p.userData["buildingDate500"] = BuildingTime(DateTime.UtcNow);
			return Ok(new JsonArray { new JsonObject { ["type"] = "gold", ["value"] = 0, ["amount"] = gold } });
		}

		string GetBuildingDate(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			JsonNode date = p.userData["buildingDate500"];
			return Ok(new JsonObject { ["buildingDate500"] = date == null ? null : date.ToString() });
		}

		// Donations toward the next level's materials (gold from the player's gold, items from his
		// items); the building rises a level once every material is in.
		string HelpGuildBuild(Call call)
		{
			Player p = GuildCaller(call);
			if (p == null) return Error("-2");
			JsonObject g = CallerGuild(p);
			if (g == null || (string)g["guildID"] != call.Text("guildID")) return Ok("error_notInAGuild");
			JsonObject b = GuildBuilding(g, call.Int("building_id"));
			if (b == null) return Ok("error_BadRequest");
			JsonObject next = BuildingRow((int)b["building_id"], (int)b["lv"] + 1);
			if (next == null) return Ok("error_BuildingMaxLevel");
			JsonArray given = call.param["resource"] as JsonArray ?? new JsonArray();
			int total = 0;
			// Check everything first, then take it.
			foreach (JsonNode r in given)
			{
				int amount = (int)r["amount"];
				if (amount < 0) return Ok("error_BadRequest");
				total += amount;
				if (Owned(p, (string)r["type"], (int)r["id"]) < amount) return Ok((string)r["type"] == "gold" ? "error_NotEnoughGold" : "error_NotEnoughItem");
			}
			if (total == 0) return Ok("error_NothingDonated");
			JsonArray resource = (JsonArray)b["resource"];
			foreach (JsonNode r in given)
			{
				string type = (string)r["type"];
				int id = (int)r["id"], amount = (int)r["amount"];
				if (amount == 0) continue;
				Take(p, type, id, amount);
				JsonObject have = null;
				foreach (JsonNode x in resource) if ((string)x["type"] == type && (int)x["id"] == id) have = (JsonObject)x;
				if (have == null) resource.Add(have = new JsonObject { ["type"] = type, ["id"] = id, ["num"] = 0 });
				have["num"] = (int)have["num"] + amount;
			}
			bool done = true;
			for (int i = 1; i <= 3; i++)
			{
				string type = (string)next["Material" + i + "_Type"];
				if (type == "0") continue;
				int have = 0;
				foreach (JsonNode x in resource) if ((string)x["type"] == type && (int)x["id"] == (int)next["Material" + i]) have = (int)x["num"];
				if (have < (int)next["Material" + i + "_num"]) done = false;
			}
			if (done)
			{
				b["lv"] = (int)next["lv"];
				b["id"] = (int)next["id"];
				b["resource"] = new JsonArray();
			}
			g["contribution"] = (int)g["contribution"] + total;
			return Ok("ok");
		}

		static int Owned(Player p, string type, int id)
		{
			if (type == "gold") return p.userData["gold"] == null ? 0 : (int)p.userData["gold"];
			if (type == "item" && p.userData["items"] is JsonArray items)
				foreach (JsonNode i in items) if (i != null && (int)i["id"] == id) return (int)i["num"];
			return 0;
		}

		static void Take(Player p, string type, int id, int amount)
		{
			if (type == "gold") p.userData["gold"] = (int)p.userData["gold"] - amount;
			else if (type == "item")
				foreach (JsonNode i in (JsonArray)p.userData["items"]) if (i != null && (int)i["id"] == id) i["num"] = (int)i["num"] - amount;
		}
	
		// The guild dungeon: each guild's "dungeon" in Guild.json holds its zones (hp left, open or
		// not, the members fighting there and when they finish), the members' damage, the booty
		// left to hand out, the members waiting for booty and the booty handed out.
		static string Dungeon(int error, string msg, JsonNode data)
		{
			return Ok(new JsonObject { ["error"] = error, ["msg"] = msg, ["data"] = data });
		}

		JsonObject DungeonOf(Player p)
		{
			JsonObject g = CallerGuild(p);
			if (g == null) return null;
			// A new guild's zones are all open at their boss's full hp.
			if (g["dungeon"] == null)
			{
				JsonArray zones = new JsonArray();
				foreach (JsonNode d in DungeonDesigns())
					zones.Add(new JsonObject { ["dungeonID"] = (int)d["id"], ["hp"] = (int)d["Boss_hp"], ["extraRewardLimit"] = 0L, ["available"] = true, ["players"] = new JsonObject() });
				g["dungeon"] = new JsonObject { ["zones"] = zones, ["damage"] = new JsonArray(), ["booty"] = new JsonArray(), ["register"] = new JsonArray(), ["logs"] = new JsonArray() };
			}
			return (JsonObject)g["dungeon"];
		}

		static JsonObject Zone(JsonObject dungeon, int dungeonID)
		{
			foreach (JsonNode z in (JsonArray)dungeon["zones"])
				if (z != null && (int)z["dungeonID"] == dungeonID) return (JsonObject)z;
			return null;
		}

		static long NowSec()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}

		/// <summary>A member's name, leading unit and avatar, as the rank and booty rows show them.</summary>
		void Member(JsonObject row, string uid)
		{
			Player m = players.Get(uid);
			row["name"] = m == null || m.avatar == null ? uid : (string)m.avatar["name"];
			JsonArray units = m == null ? null : m.userData["units"] as JsonArray;
			row["leader"] = units != null && units.Count > 0 ? (int)units[0]["id"] : 0;
			row["avatar"] = m == null || m.avatar == null ? null : m.avatar.DeepClone();
		}

		JsonArray DungeonZones(JsonObject dungeon)
		{
			JsonArray rows = new JsonArray();
			long now = NowSec();
			foreach (JsonNode z in (JsonArray)dungeon["zones"])
			{
				JsonArray ends = new JsonArray();
				if (z["players"] is JsonObject fighting)
					foreach (KeyValuePair<string, JsonNode> kv in fighting) if ((long)kv.Value > now) ends.Add((long)kv.Value);
				rows.Add(new JsonObject { ["dungeonID"] = (int)z["dungeonID"], ["hp"] = (int)z["hp"], ["extraRewardLimit"] = (long)z["extraRewardLimit"], ["curPlayersEndTime"] = ends, ["available"] = (bool)z["available"] });
			}
			return rows;
		}

		string GetGuildDungeonData(Call call)
		{
			JsonObject dungeon = DungeonOf(GuildCaller(call));
			if (dungeon == null) return Dungeon(1, "KnightDungeonNoGuild", null);
			return Dungeon(0, null, DungeonZones(dungeon));
		}

		// Highest damage first.
		string GetGuildDungeonDamageRank(Call call)
		{
			JsonObject dungeon = DungeonOf(GuildCaller(call));
			if (dungeon == null) return Dungeon(1, "KnightDungeonNoGuild", null);
			List<JsonObject> rows = new List<JsonObject>();
			foreach (JsonNode d in (JsonArray)dungeon["damage"])
			{
				JsonObject row = new JsonObject { ["damage"] = (int)d["damage"], ["dungeonID"] = (int)d["dungeonID"] };
				Member(row, (string)d["UID"]);
				rows.Add(row);
			}
			rows.Sort((a, b) => ((int)b["damage"]).CompareTo((int)a["damage"]));
			return Dungeon(0, null, new JsonArray(rows.ToArray()));
		}

		string GetGuildBootyLogs(Call call)
		{
			JsonObject dungeon = DungeonOf(GuildCaller(call));
			if (dungeon == null) return Dungeon(1, "KnightDungeonNoGuild", null);
			JsonArray rows = new JsonArray();
			foreach (JsonNode l in (JsonArray)dungeon["logs"])
			{
				Player m = players.Get((string)l["UID"]);
				rows.Add(new JsonObject { ["name"] = m == null || m.avatar == null ? (string)l["UID"] : (string)m.avatar["name"], ["type"] = (string)l["type"], ["item"] = (int)l["item"], ["itemCount"] = (int)l["itemCount"], ["time"] = (long)l["time"] });
			}
			return Dungeon(0, null, rows);
		}

		string GetGuildBootyNumData(Call call)
		{
			JsonObject dungeon = DungeonOf(GuildCaller(call));
			if (dungeon == null) return Dungeon(1, "KnightDungeonNoGuild", null);
			JsonArray register = new JsonArray();
			foreach (JsonNode r in (JsonArray)dungeon["register"])
			{
				JsonObject row = new JsonObject { ["type"] = (string)r["type"], ["item"] = (int)r["item"] };
				Member(row, (string)r["UID"]);
				register.Add(row);
			}
			return Dungeon(0, null, new JsonObject { ["booty"] = dungeon["booty"].DeepClone(), ["register"] = register });
		}

		// An open zone with hp left takes a battle; the answer is the stage the battle reads.
		string EnterDungeon(Call call)
		{
			Player p = GuildCaller(call);
			JsonObject dungeon = DungeonOf(p);
			if (dungeon == null) return Dungeon(1, "KnightDungeonNoGuild", null);
			JsonObject zone = Zone(dungeon, call.Int("dungeonID"));
			if (zone == null || !(bool)zone["available"] || (int)zone["hp"] <= 0) return Dungeon(2, "KnightDungeonZoneClosed", null);
			JsonObject cache = new JsonObject();
			cache["chest"] = new JsonArray();
			cache["reward"] = new JsonArray();
			cache["id"] = (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 1000000000);
			// The zone's stage (the design's quest and stage); no AP, gold or exp: the battle is
			// started and committed as a stage of its own.
			JsonObject design = DungeonDesign(call.Int("dungeonID"));
			cache["region"] = design == null ? 0 : (int)design["PVE_quest_id"];
			cache["questID"] = design == null ? call.Int("dungeonID") : (int)design["PVE_stage_id"];
			cache["difficulty"] = 0;
			cache["cost"] = 0;
			cache["gold"] = 0;
			cache["exp"] = 0;
			cache["auto"] = false;
			cache["userUnits"] = call.param["userUnits"] is JsonObject units ? units.DeepClone() : new JsonObject();
			cache["enemyUID"] = string.Empty;
			startedStages[p.UID] = cache;
			confirmedStages[p.UID] = false;
			// Kept in the user data too, as CreateStage does: a client restarted mid-battle resumes it.
			p.userData["stageCache"] = cache;
			return Dungeon(0, null, cache.DeepClone());
		}

		// The battle starts: the member fights in the zone for the guild's dungeonMinutes.
		string UpdatePlayerEndTime(Call call)
		{
			Player p = GuildCaller(call);
			JsonObject dungeon = DungeonOf(p);
			if (dungeon == null) return Dungeon(1, "KnightDungeonNoGuild", null);
			JsonObject zone = Zone(dungeon, call.Int("dungeonID"));
			if (zone == null) return Dungeon(2, "KnightDungeonZoneClosed", null);
			long end = NowSec() + 60 * (int)GuildData()["dungeonMinutes"];
			if (!(zone["players"] is JsonObject fighting)) zone["players"] = fighting = new JsonObject();
			fighting[p.UID] = end;
			return Dungeon(0, null, end);
		}

		// The battle is over: the member leaves the zone. The HP list the client sends ({UnitID, HP}
		// of every unit still on the map) holds the boss's (the design's Boss_id) HP left: what it lost
		// since the battle began comes off the zone's hp and is added to the member's damage there.
		string DungeonBattleEnd(Call call)
		{
			Player p = GuildCaller(call);
			JsonObject dungeon = DungeonOf(p);
			if (dungeon == null) return Dungeon(1, "KnightDungeonNoGuild", null);
			JsonObject zone = Zone(dungeon, call.Int("dungeonID"));
			if (zone == null) return Dungeon(2, "KnightDungeonZoneClosed", null);
			if (zone["players"] is JsonObject fighting) fighting.Remove(p.UID);
			JsonObject design = DungeonDesign(call.Int("dungeonID"));
			int damage = 0;
			if (design != null && call.param["hpList"] is JsonArray hpList)
			{
				// A boss that fell is no longer on the map: none left.
				int left = 0;
				foreach (JsonNode u in hpList)
					if (u != null && (int)u["UnitID"] == (int)design["Boss_id"]) left = Math.Max(0, (int)u["HP"]);
				damage = Math.Max(0, BossBattleHP(design) - left);
			}
			damage = Math.Min(damage, (int)zone["hp"]);
			if (damage > 0)
			{
				zone["hp"] = (int)zone["hp"] - damage;
				JsonObject row = null;
				foreach (JsonNode d in (JsonArray)dungeon["damage"])
					if (d != null && (string)d["UID"] == p.UID && (int)d["dungeonID"] == (int)zone["dungeonID"]) row = (JsonObject)d;
				if (row == null) ((JsonArray)dungeon["damage"]).Add(row = new JsonObject { ["UID"] = p.UID, ["dungeonID"] = (int)zone["dungeonID"], ["damage"] = 0 });
				row["damage"] = (int)row["damage"] + damage;
			}
			return Dungeon(0, null, null);
		}

		// The boss's HP as its battle begins, as the client sets it up: the zone's stage (the
		// design's quest and stage, difficulty 0) places it at its level there (its own levels, else
		// the stage's), its HP grown to that level along its unit's curve (Unit.txt maxHP, curveHP:
		// 15/25/40% of maxHP at level 0, 60/70/80% at 60, all of it at 90), unless the stage gives
		// its hp.
		static int BossBattleHP(JsonObject design)
		{
			JsonObject stage = Row("QuestData/" + (int)design["PVE_quest_id"] + ".txt", (int)design["PVE_stage_id"]);
			JsonObject unit = Row("Unit.txt", (int)design["Boss_id"]);
			if (stage == null || unit == null) return 0;
			foreach (JsonNode e in (JsonArray)stage["enemys"])
			{
				if (e == null || (int)e["id"] != (int)design["Boss_id"]) continue;
				if (e["hp"] is JsonArray hp && hp.Count > 0) return (int)hp[0];
				int level = e["levels"] is JsonArray levels && levels.Count > 0 ? (int)levels[0] : (int)stage["levels"][0];
				int type = (int)unit["curveHP"], finalValue = (int)unit["maxHP"];
				if (type < 0 || type > 2) return 0;
				float minimum = (float)finalValue * new[] { 0.15f, 0.25f, 0.40f }[type];
				float middle = (float)finalValue * new[] { 0.60f, 0.70f, 0.80f }[type];
				return (int)(level > 60 ? (float)(middle + ((level - 60f) * ((float)finalValue - middle)) / 30f) : (float)(minimum + ((level * (middle - minimum)) / 60)));
			}
			return 0;
		}

		// A closed zone is opened again by its officers at the guild's cost (the design's
		// replace_cost, from the guild's contribution).
		string ReopenGuildDungeon(Call call)
		{
			Player p = GuildCaller(call);
			JsonObject g = CallerGuild(p);
			JsonObject dungeon = DungeonOf(p);
			if (dungeon == null) return Dungeon(1, "KnightDungeonNoGuild", null);
			if (JobOf(p) == "member") return Dungeon(3, "KnightDungeonNoRight", null);
			JsonObject zone = Zone(dungeon, call.Int("dungeonID"));
			JsonObject design = DungeonDesign(call.Int("dungeonID"));
			if (zone == null || design == null) return Dungeon(2, "KnightDungeonZoneClosed", null);
			int cost = (int)design["replace_cost"];
			if ((int)g["contribution"] < cost) return Dungeon(4, "KnightDungeonNotEnoughContribution", null);
			g["contribution"] = (int)g["contribution"] - cost;
			zone["available"] = true;
			zone["hp"] = (int)design["Boss_hp"];
			zone["players"] = new JsonObject();
			return Dungeon(0, null, DungeonZones(dungeon));
		}

		static JsonArray DungeonDesigns()
		{
			return (JsonArray)JsonNode.Parse(System.IO.File.ReadAllText(Files.Find(System.IO.Path.Combine("..", "..", "Resources", "StaticData", "GuildDungeonDesign.txt"))));
		}

		static JsonObject DungeonDesign(int id)
		{
			foreach (JsonNode r in DungeonDesigns()) if (r != null && (int)r["id"] == id) return (JsonObject)r;
			return null;
		}
}
}
