// Stand-in for the game's server: the quest and battle calls (start a stage, charge its AP at battle
// start, commit the result, unlock auto battle, the PvP list and score, a random ally). Seed data:
// Data/Quest.json (each stage's AP cost, gold, exp, chests and rewards). The stage a player has
// started (StageCache) is kept until its result is committed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject questRules;
		readonly Dictionary<string, JsonObject> startedStages = new Dictionary<string, JsonObject>();
		readonly Dictionary<string, bool> confirmedStages = new Dictionary<string, bool>();
		/// <summary>A raid room's stage, as its host created it for every member (by room UID).</summary>
		readonly Dictionary<string, JsonObject> roomStages = new Dictionary<string, JsonObject>();

		string AnswerQuest(string name, Call call)
		{
			switch (name)
			{
				case "CreateStage": return CreateStage(call);
				case "ConfirmCreateStage": return ConfirmCreateStage(call);
				case "CommitBattleResult": return CommitBattleResult(call);
				case "CommitAutoBattle": return CommitAutoBattle(call);
				case "GetPVPList": return GetPVPList(call);
				case "GetPvPScore": return GetPvPScore(call);
				case "RandomAlly": return RandomAlly(call);
			}
			return null;
		}

		JsonObject QuestRules()
		{
			if (questRules == null) questRules = Files.ReadObject("Quest.json");
			return questRules;
		}

		Player QuestCaller(Call call)
		{
			string uid = call.Text("UID");
			return players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
		}

		static double AP(Player p)
		{
			double ap;
			return double.TryParse(p.userData["AP"] == null ? null : p.userData["AP"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out ap) ? ap : 0;
		}

		// A stage of Quest.json; "not_enough_ap" when the stored AP is below its cost; a PvP stage
		// needs a known opponent. The answer is the StageCache the battle reads.
		string CreateStage(Call call)
		{
			Player p = QuestCaller(call);
			if (p == null) return Error("-2");
			int region = call.Int("region"), questID = call.Int("questID"), difficulty = call.Int("difficulty");
			JsonObject stage = QuestRules()["stages"][region + "-" + questID] as JsonObject;
			if (stage == null || difficulty < 0 || difficulty > 2) return Ok("error_BadRequest");
			string enemyUID = call.Text("enemyUID");
			if (enemyUID != null && (players.Get(enemyUID) == null || enemyUID == p.UID)) return Ok("error_BadRequest");
			int cost = (int)stage["cost"];
			if (AP(p) < cost) return Ok("not_enough_ap");

			JsonObject cache = new JsonObject();
			cache["chest"] = stage["chest"].DeepClone();
			cache["reward"] = stage["reward"].DeepClone();
			cache["cost"] = cost;
			cache["gold"] = (int)stage["gold"];
			cache["exp"] = (int)stage["exp"];
			cache["id"] = (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 1000000000);
			cache["questID"] = questID;
			cache["region"] = region;
			cache["difficulty"] = difficulty;
			cache["auto"] = false;
			cache["userUnits"] = call.param["userUnits"] is JsonObject units ? units.DeepClone() : new JsonObject();
			cache["enemyUID"] = enemyUID ?? string.Empty;
			startedStages[p.UID] = cache;
			confirmedStages[p.UID] = false;
			// Kept in the user data too: a client restarted mid-battle finds it there to resume.
			p.userData["stageCache"] = cache;
			Room room = CallersRoom(call);
			if (room != null) roomStages[room.roomUID] = cache;
			return Ok(cache);
		}

		// The battle has started: its AP is charged once. A raid member who did not create the
		// stage (the host did, for the room) enters the stage of its room.
		string ConfirmCreateStage(Call call)
		{
			Player p = QuestCaller(call);
			if (p == null) return Error("-2");
			JsonObject cache;
			if (!startedStages.TryGetValue(p.UID, out cache))
				foreach (KeyValuePair<string, JsonObject> kv in roomStages)
				{
					Room r = server.Rooms.Get(kv.Key);
					if (r == null || !r.sequence.Contains(p.UID)) continue;
					startedStages[p.UID] = cache = (JsonObject)kv.Value.DeepClone();
					confirmedStages[p.UID] = false;
					break;
				}
			if (cache == null) return Error("error_BadRequest");
			if (!confirmedStages[p.UID])
			{
				double ap = Math.Max(0, AP(p) - (int)cache["cost"]);
				p.userData["AP"] = ap.ToString(CultureInfo.InvariantCulture);
				confirmedStages[p.UID] = true;
			}
			return Ok("ok");
		}

		// A win pays the stage's gold, its rewards and opened chests, gives the team the stage's exp,
		// and marks the stage passed at its difficulty; a loss pays nothing. The stage is over
		// either way, unless it is retried. The answer is the player's user data.
		string CommitBattleResult(Call call)
		{
			Player p = QuestCaller(call);
			if (p == null) return Error("-2");
			JsonObject cache;
			if (!startedStages.TryGetValue(p.UID, out cache)) return Ok("error_BadRequest");
			JsonObject data = p.userData;
			if (call.Text("result") == "true")
			{
				int area = (int)cache["region"], questID = (int)cache["questID"], difficulty = (int)cache["difficulty"];
				data["gold"] = (int)data["gold"] + (int)cache["gold"];
				JsonArray drops = new JsonArray();
				foreach (JsonNode d in (JsonArray)cache["reward"]) drops.Add(d.DeepClone());
				JsonArray chests = (JsonArray)cache["chest"];
				for (int i = 0; i < Math.Min(call.Int("openedCount"), chests.Count); i++) drops.Add(chests[i].DeepClone());
				foreach (JsonNode d in drops) GiveDrop(data, (JsonObject)d);
				if (!(data["questProgress"] is JsonObject progress)) data["questProgress"] = progress = new JsonObject();
				int last = progress[area.ToString()] == null ? -1 : (int)progress[area.ToString()];
				progress[area.ToString()] = Math.Max(last, questID);
				if (!(data["questComplete"] is JsonObject complete)) data["questComplete"] = complete = new JsonObject();
				JsonArray flags = complete[area.ToString()] as JsonArray;
				if (flags == null) complete[area.ToString()] = flags = new JsonArray();
				// Entry 0 counts the area's cleared levels (stage and difficulty), entry questID (stages
				// count from 1) holds the stage's cleared difficulties, one bit each.
				while (flags.Count <= questID) flags.Add(0);
				if (questID > 0 && ((int)flags[questID] & (1 << difficulty)) == 0) flags[0] = (int)flags[0] + 1;
				if (questID > 0) flags[questID] = (int)flags[questID] | (1 << difficulty);
				data["wins"] = (int)data["wins"] + 1;
				// The stage's exp (doubled when no unit of the player's side fell), shared by the team.
				JsonArray team = cache["userUnits"][p.UID] as JsonArray;
				if (team != null && team.Count > 0 && data["units"] is JsonArray units)
				{
					int exp = (int)cache["exp"] * (call.Int("numNonEnemyDeath") == 0 ? 2 : 1) / team.Count;
					foreach (JsonNode u in units)
						if (u != null && team.Any(id => (int)id == (int)u["id"])) u["exp"] = (u["exp"] == null ? 0 : (int)u["exp"]) + exp;
				}
			}
			else data["loses"] = (int)data["loses"] + 1;
			// A PvP battle (one against another player) moves the player's score: up by pvpWinScore
			// for a win, down by pvpLoseScore (not below 0) for a loss; the score before it is kept.
			if (!string.IsNullOrEmpty((string)cache["enemyUID"]))
			{
				int score = PvPScore(p);
				data["pvpOldScore"] = score;
				data["pvpScore"] = call.Text("result") == "true" ? score + (int)QuestRules()["pvpWinScore"] : Math.Max(0, score - (int)QuestRules()["pvpLoseScore"]);
			}
			if (call.Text("retry") != "true")
			{
				startedStages.Remove(p.UID);
				confirmedStages.Remove(p.UID);
				data.Remove("stageCache");
			}
			else confirmedStages[p.UID] = false;
			// The client restarts the stage on a user data answer (a retry) and goes on after "{}".
			return call.Text("retry") == "true" ? Ok(UserData(p, new List<string>())) : Ok("{}");
		}

		static void GiveDrop(JsonObject data, JsonObject drop)
		{
			string type = (string)drop["type"];
			int value = (int)drop["value"], amount = (int)drop["amount"];
			if (type == "gold") data["gold"] = (int)data["gold"] + amount;
			else if (type == "gem") data["gem"] = (int)data["gem"] + amount;
			else if (type == "item" || type == "skill")
			{
				string list = type == "item" ? "items" : "skills";
				if (!(data[list] is JsonArray owned)) data[list] = owned = new JsonArray();
				foreach (JsonNode o in owned)
					if (o != null && (int)o["id"] == value)
					{
						o["num"] = (int)o["num"] + amount;
						return;
					}
				owned.Add(new JsonObject { ["id"] = value, ["num"] = amount });
			}
		}

		// Unlocking auto battle uses up one scroll (an item); without one the answer is the error key.
		string CommitAutoBattle(Call call)
		{
			Player p = QuestCaller(call);
			if (p == null) return Error("-2");
			int scroll = (int)QuestRules()["scrollItemID"];
			if (p.userData["items"] is JsonArray items)
				foreach (JsonNode o in items)
					if (o != null && (int)o["id"] == scroll && (int)o["num"] > 0)
					{
						o["num"] = (int)o["num"] - 1;
						if (startedStages.TryGetValue(p.UID, out JsonObject cache)) cache["auto"] = true;
						return Ok("ok");
					}
			return Ok("error_NotEnough_item");
		}

		// The other players with an avatar and a team, as RankingObject.
		string GetPVPList(Call call)
		{
			Player me = QuestCaller(call);
			JsonArray list = new JsonArray();
			foreach (Player p in players.All)
			{
				if (p == me || p.avatar == null) continue;
				List<int> team = TeamOf(p);
				if (team.Count == 0) continue;
				JsonArray teamNode = new JsonArray(), units = new JsonArray();
				int total = 0;
				foreach (int id in team)
				{
					teamNode.Add(id);
					foreach (JsonNode u in (JsonArray)p.userData["units"])
						if (u != null && (int)u["id"] == id)
						{
							units.Add(u.DeepClone());
							total += (int)u["lv"];
						}
				}
				list.Add(new JsonObject { ["UID"] = p.UID, ["score"] = PvPScore(p), ["team"] = teamNode, ["totalLevel"] = total, ["units"] = units });
			}
			return Ok(list);
		}

		static List<int> TeamOf(Player p)
		{
			List<int> team = new List<int>();
			string current = "t" + (p.userData["teamCurrent"] == null ? 0 : (int)p.userData["teamCurrent"]);
			if (p.userData["team"] is JsonObject teams && teams[current] is JsonArray members)
				foreach (JsonNode m in members) if (m != null) team.Add((int)m);
			return team;
		}

		int PvPScore(Player p)
		{
			return p.userData["pvpScore"] == null ? (int)QuestRules()["pvpStartScore"] : (int)p.userData["pvpScore"];
		}

		string GetPvPScore(Call call)
		{
			Player p = QuestCaller(call);
			if (p == null) return Error("-2");
			int score = PvPScore(p);
			return Ok(new JsonObject { ["score"] = score, ["oldScore"] = p.userData["pvpOldScore"] == null ? score : (int)p.userData["pvpOldScore"] });
		}

		// Another player with an avatar who is not a friend, as user data; none is an empty answer.
		string RandomAlly(Call call)
		{
			Player me = QuestCaller(call);
			List<string> friends = call.Texts("friends");
			foreach (Player p in players.All)
				if (p != me && p.avatar != null && !friends.Contains(p.UID) && TeamOf(p).Count > 0)
					return Ok(UserData(p, new List<string>()));
			return Ok(string.Empty);
		}
	}
}
