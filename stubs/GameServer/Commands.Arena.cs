// Stand-in for the game's server: the guild arena (GvG) calls of src/KnightGuildArena.cs — enter,
// the round's state (KnightGuildArenaData, only chat and log newer than the times sent), the teams'
// cool-downs, attack, defend (against the enemies waiting at the castle), repair, buying off a
// cool-down, chat, a battle's end and the round's end. Seed data: Data/Arena.json. Failures answer,
// in "result", base64 UTF-8 JSON of the client's ClientMsgObject {msg: caption key, act: flags
// (1 success, 2 show, 4 reload, 8 retry, 32 reset)}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject arena;
		long arenaEnd;
		readonly Dictionary<string, JsonObject> arenaCooldowns = new Dictionary<string, JsonObject>();
		readonly Dictionary<string, int> arenaStates = new Dictionary<string, int>();
		/// <summary>A player's arena battle under way: the team (gt0..gt2), attack or defence, the attacker faced.</summary>
		readonly Dictionary<string, JsonObject> arenaBattles = new Dictionary<string, JsonObject>();
		/// <summary>A player's last arena battle's result (KnightGuildArenaBattleResult).</summary>
		readonly Dictionary<string, JsonObject> arenaResults = new Dictionary<string, JsonObject>();

		string AnswerArena(string name, Call call)
		{
			switch (name)
			{
				case "EnterGuildArena": return EnterGuildArena(call);
				case "AskKightsGuildArena": return AskKightsGuildArena(call);
				case "AskArenaTeamCoolDown": return AskArenaTeamCoolDown(call);
				case "AskArenaBattleResult": return AskArenaBattleResult(call);
				case "ToFaceGuildAttack": return UseTeam(call, 0);
				case "AttackEnemyGuild": return UseTeam(call, 1);
				case "RepairCastle": return UseTeam(call, 2);
				case "AskEnterArenaBattle": return AskEnterArenaBattle(call);
				case "ResetArenaTeamCD": return ResetArenaTeamCD(call);
				case "SendChat": return SendArenaChat(call);
				case "GvGBattleEnd": return GvGBattleEnd(call);
				case "AskArenaEnd": return Ok(new JsonObject { ["leftTime"] = ArenaLeftTime(), ["members"] = new JsonArray() });
				case "LeaveGuildArena": return LeaveGuildArena(call);
			}
			return null;
		}

		JsonObject Arena()
		{
			if (arena == null)
			{
				arena = Files.ReadObject("Arena.json");
				arenaEnd = NowSec() + (int)arena["seconds"];
			}
			return arena;
		}

		long ArenaLeftTime()
		{
			Arena();
			return Math.Max(0, arenaEnd - NowSec());
		}

		static string ArenaFailure(string msg, int act)
		{
			string json = new JsonObject { ["msg"] = msg, ["act"] = act, ["args"] = new JsonArray() }.ToJsonString();
			return new JsonObject { ["error"] = "arena", ["result"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) }.ToJsonString();
		}

		/// <summary>The caller's guild's side in the round, or null when his guild is not in it.</summary>
		JsonObject ArenaSide(Call call)
		{
			return Arena()["sides"][GuildOf(Caller(call))] as JsonObject;
		}

		JsonObject Cooldowns(Player p)
		{
			JsonObject cds;
			if (!arenaCooldowns.TryGetValue(p.UID, out cds))
			{
				arenaCooldowns[p.UID] = cds = new JsonObject();
				foreach (KeyValuePair<string, JsonNode> kv in (JsonObject)Arena()["teamCooldown"]) cds[kv.Key] = NowSec() + (int)kv.Value;
			}
			return cds;
		}

		void ArenaInfo(string guildID, int type, string mainUser, int value, string subUser = "")
		{
			((JsonArray)Arena()["info"]).Add(new JsonObject { ["guildID"] = guildID, ["type"] = type, ["mainUser"] = mainUser, ["subUser"] = subUser, ["value"] = value, ["time"] = NowSec() * 1000 + ((JsonArray)Arena()["info"]).Count });
		}

		static string AvatarName(Player p)
		{
			return p.avatar == null ? p.UID : (string)p.avatar["name"];
		}

		string EnterGuildArena(Call call)
		{
			Player p = Caller(call);
			JsonObject side = ArenaSide(call);
			if (side == null) return ArenaFailure("GVGNotInArena", 2);
			Cooldowns(p);
			ArenaInfo(GuildOf(p), 0, AvatarName(p), 0);
			return Ok("ok");
		}

		static JsonObject SideRow(string guildName, JsonObject side)
		{
			return new JsonObject { ["name"] = guildName, ["score"] = (int)side["score"], ["maxDeffence"] = (int)side["maxDeffence"], ["curDeffence"] = (int)side["curDeffence"] };
		}

		// The round as the caller's guild sees it: both sides, the log entries and chat lines of
		// his guild newer than the times sent (the log's guild: 0 ours, 1 the enemy's).
		JsonObject ArenaData(Call call)
		{
			Player p = Caller(call);
			string guildID = GuildOf(p);
			JsonObject side = ArenaSide(call);
			string enemyID = (string)side["enemy"];
			JsonObject enemy = (JsonObject)Arena()["sides"][enemyID];
			long chatTime = call.param["chatTime"] == null ? -1 : long.Parse(call.param["chatTime"].ToString());
			long infoTime = call.param["infoTime"] == null ? -1 : long.Parse(call.param["infoTime"].ToString());
			JsonArray chat = new JsonArray(), info = new JsonArray();
			foreach (JsonNode c in (JsonArray)Arena()["chat"])
				if ((string)c["guildID"] == guildID && (long)c["time"] > chatTime) chat.Add(new JsonObject { ["name"] = (string)c["name"], ["text"] = (string)c["text"], ["time"] = (long)c["time"] });
			foreach (JsonNode i in (JsonArray)Arena()["info"])
				if ((long)i["time"] > infoTime && ((string)i["guildID"] == guildID || (string)i["guildID"] == enemyID))
					info.Add(new JsonObject { ["guild"] = (string)i["guildID"] == guildID ? 0 : 1, ["type"] = (int)i["type"], ["mainUser"] = (string)i["mainUser"], ["subUser"] = (string)i["subUser"], ["value"] = (int)i["value"], ["time"] = (long)i["time"] });
			JsonObject g = Guild(guildID), eg = Guild(enemyID);
			return new JsonObject
			{
				["enemyNum"] = side["attackers"] is JsonArray waiting ? waiting.Count : 0,
				["ourArenaData"] = SideRow(g == null ? guildID : (string)g["name"], side),
				["enemyArenaData"] = SideRow(eg == null ? enemyID : (string)eg["name"], enemy),
				["leftTime"] = ArenaLeftTime(),
				["guildChatArrary"] = chat,
				["guildArenaInfoArray"] = info
			};
		}

		string AskKightsGuildArena(Call call)
		{
			if (ArenaSide(call) == null) return ArenaFailure("GVGNotInArena", 2);
			return Ok(ArenaData(call));
		}

		string AskArenaTeamCoolDown(Call call)
		{
			if (ArenaSide(call) == null) return ArenaFailure("GVGNotInArena", 2);
			return Ok(new JsonObject { ["cooldown"] = Cooldowns(Caller(call)).DeepClone(), ["servertime"] = NowSec() });
		}

		// A team of the caller's (gt0..gt2) that is not cooling down defends (0), attacks (1) or
		// repairs the castle (2), and then cools down.
		string UseTeam(Call call, int use)
		{
			Player p = Caller(call);
			JsonObject side = ArenaSide(call);
			if (side == null) return ArenaFailure("GVGNotInArena", 2);
			string team = call.Text("team") ?? string.Empty;
			JsonObject cds = Cooldowns(p);
			if (cds[team] != null && (long)cds[team] > NowSec()) return ArenaFailure("GVGTeamCoolDown", 2);
			if (!(p.userData["knightGVGTeam"] is JsonObject teams) || !(teams[team] is JsonArray members) || members.Count == 0) return ArenaFailure("TeamSizeCanNotBeZero", 2);
			cds[team] = NowSec() + (int)Arena()["cooldownSeconds"];
			if (use == 2)
			{
				int value = Math.Min((int)Arena()["repairValue"], (int)side["maxDeffence"] - (int)side["curDeffence"]);
				side["curDeffence"] = (int)side["curDeffence"] + value;
				ArenaInfo(GuildOf(p), 4, AvatarName(p), value);
				return Ok(value.ToString());
			}
			if (use == 1)
			{
				arenaStates[p.UID] = 1;
				arenaBattles[p.UID] = new JsonObject { ["team"] = team, ["attack"] = true };
				ArenaInfo(GuildOf(p), 1, AvatarName(p), 0);
				return Ok(new JsonObject { ["state"] = 1, ["endTime"] = NowSec(), ["serverTime"] = NowSec() });
			}
			// A defender faces the first enemy waiting at his guild's castle (Data/Arena.json's
			// attackers), on the arena's map, sent with the answer (state 2: in a battle, not
			// attacking); with nobody waiting, the defence is called off.
			JsonArray attackers = side["attackers"] as JsonArray;
			if (attackers == null || attackers.Count == 0) return ArenaFailure("GVGCancelAttackLabel", 2 | 32);
			string attacker = (string)attackers[0];
			attackers.RemoveAt(0);
			ArenaInfo(GuildOf(p), 5, AvatarName(p), 0, attacker);
			arenaBattles[p.UID] = new JsonObject { ["team"] = team, ["attack"] = false, ["enemy"] = attacker };
			int questID = (int)Arena()["questID"];
			string map = File.ReadAllText(Files.Find(Path.Combine("..", "..", "Resources", "StaticData", "QuestData", questID + ".txt")));
			JsonObject masterData = new JsonObject { ["path"] = "StaticData/QuestData/" + questID + ".txt", ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(map)) };
			return Ok(new JsonObject { ["state"] = 2, ["questID"] = questID, ["stageID"] = (int)Arena()["stageID"], ["masterData"] = masterData });
		}

		// An attacker goes into battle at once (the stand-in's round has no defender to wait for),
		// on the arena's map (Data/Arena.json's questID, stageID: a stage of Quest.json).
		string AskEnterArenaBattle(Call call)
		{
			Player p = Caller(call);
			if (ArenaSide(call) == null) return ArenaFailure("GVGNotInArena", 2);
			if (!arenaStates.ContainsKey(p.UID)) return Ok(new JsonObject { ["enter"] = false });
			return Ok(new JsonObject { ["enter"] = true, ["questID"] = (int)Arena()["questID"], ["stageID"] = (int)Arena()["stageID"], ["masterData"] = null });
		}

		// The battle is over: the player is no longer attacking. The HP list the client sends
		// ({UnitID, HP} of every unit left on the map) tells the result: won when a unit of the team
		// (an id of the team's) still stands and every other unit has fallen. A won attack
		// takes the arena's attackValue off the enemy's castle for each unit of the team standing
		// (at most what the castle has left) and adds as much to the side's score; a won defence
		// logs the attacker beaten. The result is kept for AskArenaBattleResult.
		string GvGBattleEnd(Call call)
		{
			Player p = Caller(call);
			JsonObject side = ArenaSide(call);
			if (side == null) return ArenaFailure("GVGNotInArena", 2);
			arenaStates.Remove(p.UID);
			JsonObject battle;
			if (arenaBattles.TryGetValue(p.UID, out battle))
			{
				arenaBattles.Remove(p.UID);
				List<int> team = new List<int>();
				if (p.userData["knightGVGTeam"] is JsonObject teams && teams[(string)battle["team"]] is JsonArray members)
					foreach (JsonNode m in members) if (m != null) team.Add((int)m);
				int standing = 0, enemiesStanding = 0;
				if (call.param["hpList"] is JsonArray hpList)
					foreach (JsonNode u in hpList)
					{
						if (u == null) continue;
						bool ours = team.Contains((int)u["UnitID"]);
						if ((int)u["HP"] > 0) { if (ours) standing++; else enemiesStanding++; }
					}
				bool win = standing > 0 && enemiesStanding == 0;
				bool attack = (bool)battle["attack"];
				JsonObject enemy = (JsonObject)Arena()["sides"][(string)side["enemy"]];
				JsonObject eg = Guild((string)side["enemy"]);
				int value = 0;
				if (win && attack)
				{
					value = Math.Min((int)Arena()["attackValue"] * standing, (int)enemy["curDeffence"]);
					enemy["curDeffence"] = (int)enemy["curDeffence"] - value;
					side["score"] = (int)side["score"] + value;
					ArenaInfo(GuildOf(p), 3, AvatarName(p), value);
				}
				else if (win) ArenaInfo(GuildOf(p), 2, AvatarName(p), 0, (string)battle["enemy"]);
				arenaResults[p.UID] = new JsonObject { ["win"] = win, ["enemy"] = attack ? (eg == null ? (string)side["enemy"] : (string)eg["name"]) : (string)battle["enemy"], ["attackCastleValue"] = value };
			}
			return Ok(new JsonObject { ["state"] = 0 });
		}

		// The player's last battle's result (none yet: not won).
		string AskArenaBattleResult(Call call)
		{
			if (ArenaSide(call) == null) return ArenaFailure("GVGNotInArena", 2);
			JsonObject result;
			if (arenaResults.TryGetValue(Caller(call).UID, out result)) return Ok(result.DeepClone());
			return Ok(new JsonObject { ["win"] = false, ["enemy"] = string.Empty, ["attackCastleValue"] = 0 });
		}

		// Buying off a team's cool-down.
		string ResetArenaTeamCD(Call call)
		{
			Player p = Caller(call);
			if (ArenaSide(call) == null) return ArenaFailure("GVGNotInArena", 2);
			Cooldowns(p).Remove(call.Text("team") ?? string.Empty);
			return Ok("ok");
		}

		string SendArenaChat(Call call)
		{
			Player p = Caller(call);
			if (ArenaSide(call) == null) return ArenaFailure("GVGNotInArena", 2);
			string text = (call.Text("text") ?? string.Empty).Trim();
			if (text.Length == 0) return ArenaFailure("Sns err word count min", 2);
			JsonArray chat = (JsonArray)Arena()["chat"];
			chat.Add(new JsonObject { ["guildID"] = GuildOf(p), ["name"] = AvatarName(p), ["text"] = text, ["time"] = NowSec() * 1000 + chat.Count });
			return Ok(ArenaData(call));
		}

		string LeaveGuildArena(Call call)
		{
			Player p = Caller(call);
			arenaStates.Remove(p.UID);
			return Ok(new JsonObject { ["msg"] = string.Empty, ["act"] = 1 });
		}
	}
}
