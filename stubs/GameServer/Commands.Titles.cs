// Stand-in for the game's server: the achievement title calls of AchievementTitlePage and
// UserDataObject (getTitleList, SetTitle, GetTitleReward). The titles are the game's own table
// Resources/StaticData/AchievementTitle.txt; each condition's progress is read from the caller's
// record (units, gold, cleared quests). The titles a player has received are kept in its user data
// as "titleReceived", the title worn as "titleID", and the last list worked out as "titleStatus"
// (UserDataObject.titleStatus, so GetUserData carries it too). A received title's gifts go to the
// gift box. Data/Titles.json holds the gift's sender and message and the seeded players' received titles.
// Also the GM console's server command (GM.GmRequest): "GmCommand" {args: [cmd, ...]}, answered
// GmReposeObject {cmd, json}; weaponexp [cmd, uuid, unitID, exp] adds exp to that weapon.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject titleData;

		// AchievementTitleStatusType values.
		const int TitleUndone = 0, TitleDoneButNotReceived = 1, TitleDoneAndReceived = 2;

		string AnswerTitles(string name, Call call)
		{
			switch (name)
			{
				case "getTitleList": return GetTitleList(call);
				case "SetTitle": return SetTitle(call);
				case "GetTitleReward": return GetTitleReward(call);
			}
			return null;
		}

		string AnswerGm(string name, Call call)
		{
			if (name != "GmCommand") return null;
			Player p = Caller(call);
			if (p == null) return Error("-2");
			List<string> args = call.Texts("args");
			if (args.Count == 4 && args[0] == "weaponexp")
			{
				int unitID, exp;
				if (!int.TryParse(args[2], out unitID) || !int.TryParse(args[3], out exp)) return Error("error_BadRequest");
				JsonObject weapon = FindWeapon(p, args[1], unitID);
				if (weapon == null) return Error("error_WeaponNotFound");
				weapon["exp"] = (weapon["exp"] == null ? 0 : (int)weapon["exp"]) + exp;
				return Ok(new JsonObject { ["cmd"] = args[0], ["json"] = weapon.ToJsonString(Plain) });
			}
			return Error("error_UnknownGmCommand");
		}

		JsonObject TitleData()
		{
			if (titleData == null) titleData = Files.ReadObject("Titles.json");
			return titleData;
		}

		Player TitleCaller(Call call)
		{
			string uid = call.Text("UID");
			return players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
		}

		JsonArray TitlesReceived(Player p)
		{
			if (!(p.userData["titleReceived"] is JsonArray a))
			{
				JsonNode seed = TitleData()["received"] is JsonObject seeds ? seeds[p.UID] : null;
				p.userData["titleReceived"] = a = seed is JsonArray s ? (JsonArray)s.DeepClone() : new JsonArray();
			}
			return a;
		}

		// How far the record is toward one condition, and how far it must get.
		static int[] ConditionProgress(Player p, JsonObject c)
		{
			string type = c["type"] == null ? string.Empty : (string)c["type"];
			int amount = c["amount"] == null ? -1 : (int)c["amount"];
			JsonArray units = p.userData["units"] as JsonArray ?? new JsonArray();
			if (type == "gold") return new[] { IntOf(p, "gold"), amount };
			if (type == "unit")
			{
				JsonArray ids = c["id"] as JsonArray;
				int lv = c["lv"] == null ? -1 : (int)c["lv"];
				int count = 0;
				if (ids != null && ids.Count > 0)
				{
					// Each unit named, once.
					foreach (JsonNode id in ids)
						foreach (JsonNode u in units)
							if (u != null && (int)u["id"] == (int)id)
							{
								count++;
								break;
							}
					return new[] { count, ids.Count };
				}
				foreach (JsonNode u in units)
					if (u != null && (lv < 0 || (int)u["lv"] >= lv)) count++;
				return new[] { count, amount };
			}
			int area = c["areaID"] == null ? -1 : (int)c["areaID"];
			if (area > -1)
			{
				int questID = c["questID"] == null ? -1 : (int)c["questID"];
				int difficulty = c["difficulty"] == null ? -1 : (int)c["difficulty"];
				JsonArray flags = p.userData["questComplete"] is JsonObject complete ? complete[area.ToString()] as JsonArray : null;
				int cleared = 0;
				if (flags != null)
					for (int q = 1; q < flags.Count; q++)
					{
						if (questID > -1 && q != questID) continue;
						int bits = flags[q] == null ? 0 : (int)flags[q];
						if (difficulty > -1 ? (bits & (1 << difficulty)) != 0 : bits != 0) cleared++;
					}
				return new[] { cleared, Math.Max(amount, 1) };
			}
			// Nothing in the record counts toward other conditions (sold weapons, logins, ...).
			return new[] { 0, Math.Max(amount, 1) };
		}

		/// <summary>Every title's status for p (AchievementTitleStatus list), kept in its user data as titleStatus.</summary>
		JsonArray TitleStatus(Player p)
		{
			JsonArray received = TitlesReceived(p);
			JsonArray list = new JsonArray();
			foreach (JsonNode n in Table("AchievementTitle.txt"))
			{
				if (!(n is JsonObject title)) continue;
				int titleID = (int)title["titleID"];
				JsonArray amounts = new JsonArray();
				JsonArray done = new JsonArray();
				JsonArray conditions = title["conditionList"] as JsonArray ?? new JsonArray();
				for (int i = 0; i < conditions.Count; i++)
				{
					int[] progress = ConditionProgress(p, (JsonObject)conditions[i]);
					amounts.Add(progress[0]);
					if (progress[0] >= progress[1]) done.Add(i);
				}
				int status = TitleUndone;
				if (Contains(received, titleID)) status = TitleDoneAndReceived;
				else if (done.Count == conditions.Count) status = TitleDoneButNotReceived;
				list.Add(new JsonObject { ["titleID"] = titleID, ["status"] = status, ["amount"] = amounts, ["conditionCompleteIndex"] = done });
			}
			p.userData["titleStatus"] = list;
			return list;
		}

		static bool Contains(JsonArray list, int value)
		{
			foreach (JsonNode n in list)
				if (n != null && (int)n == value) return true;
			return false;
		}

		static JsonObject TitleRow(int titleID)
		{
			return Row("AchievementTitle.txt", "titleID", titleID);
		}

		string GetTitleList(Call call)
		{
			Player p = TitleCaller(call);
			if (p == null) return Error("-2");
			return Ok(TitleStatus(p).DeepClone());
		}

		// -1 takes the title off; a title must be received before it is worn.
		string SetTitle(Call call)
		{
			Player p = TitleCaller(call);
			if (p == null) return Error("-2");
			int titleID = call.Int("titleID");
			if (titleID != -1)
			{
				if (TitleRow(titleID) == null) return Ok("error_TitleNotFound");
				if (!Contains(TitlesReceived(p), titleID)) return Ok("error_TitleNotReceived");
			}
			p.userData["titleID"] = titleID;
			TitleStatus(p);
			return Ok("success");
		}

		// A title whose conditions are all met is received once; its gifts go to the gift box.
		string GetTitleReward(Call call)
		{
			Player p = TitleCaller(call);
			if (p == null) return Error("-2");
			int titleID = call.Int("titleID");
			JsonObject row = TitleRow(titleID);
			if (row == null) return Ok("error_TitleNotFound");
			JsonArray received = TitlesReceived(p);
			if (Contains(received, titleID)) return Ok("error_TitleAlreadyReceived");
			foreach (JsonNode n in TitleStatus(p))
				if ((int)n["titleID"] == titleID && (int)n["status"] != TitleDoneButNotReceived) return Ok("error_TitleNotDone");
			received.Add(titleID);
			JsonArray gifts = ListOf(p, "gifts");
			int i = 0;
			if (row["giftList"] is JsonArray giftList)
				foreach (JsonNode g in giftList)
				{
					if (g == null) continue;
					JsonObject gift = new JsonObject { ["type"] = g["type"]?.DeepClone(), ["value"] = g["value"] == null ? 0 : (int)g["value"], ["amount"] = g["amount"] == null ? 1 : (int)g["amount"] };
					gifts.Add(new JsonObject { ["UID"] = p.UID, ["giftID"] = "title" + titleID + "-" + (i++), ["gift"] = gift, ["message"] = (string)TitleData()["rewardMessage"], ["from"] = (string)TitleData()["rewardFrom"] });
				}
			TitleStatus(p);
			return Ok("success");
		}
	}
}
