// Stand-in for the game's server: the unit calls (teams, dismiss and lock, level up and limit
// break with items, promotion, skills, unit and friend capacity). Seed data: Data/Units.json.
// Unit ids are unique in a player's record (UnitObject.id), so every call names units by id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject unitRules;

		string AnswerUnits(string name, Call call)
		{
			switch (name)
			{
				case "CommitTeamData": return CommitTeams(call, "team", "teamCurrent");
				case "CommitKnightGVETeamData": return CommitTeams(call, "knightGVETeam", "knightGVETeamCurrent");
				case "CommitKnightGVGTeamData": return CommitTeams(call, "knightGVGTeam", "knightGVGTeamCurrent");
				case "DismissUnits": return DismissUnits(call, call.Texts("unitIDArr"));
				case "Dismiss": return DismissUnits(call, new List<string> { call.Text("unitId") });
				case "CommitLockUnits": return CommitLockUnits(call);
				case "UseItem": return UseItemOnUnit(call);
				case "PromoteUnit": return PromoteUnit(call);
				case "CommitSkill": return CommitSkill(call);
				case "BuyUnitCap": return BuyCap(call, "unitCap", "unitCapGem", "unitCapStep");
				case "BuyFriendCap": return BuyCap(call, "friendCap", "friendCapGem", "friendCapStep");
			}
			return null;
		}

		JsonObject UnitRules()
		{
			if (unitRules == null) unitRules = Files.ReadObject("Units.json");
			return unitRules;
		}

		// A table the game reads (Resources/StaticData/<file>), for the few rules an answer needs.
		static JsonArray StaticRows(string file)
		{
			return (JsonArray)JsonNode.Parse(File.ReadAllText(Files.Find(Path.Combine("..", "..", "Resources", "StaticData", file))));
		}

		static JsonObject Row(string file, int id, string key = "id")
		{
			foreach (JsonNode n in StaticRows(file))
				if (n != null && n[key] != null && (int)n[key] == id) return (JsonObject)n;
			return null;
		}

		Player UnitOwner(Call call)
		{
			string uid = call.Text("UID");
			return players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
		}

		static JsonArray Units(Player p)
		{
			JsonArray units = p.userData["units"] as JsonArray;
			if (units == null) p.userData["units"] = units = new JsonArray();
			return units;
		}

		// A new unit record's skill slots, as the client makes one (UnitsCard.CreateUnitObjectLvLimit):
		// slot n holds the unit's fixed skill n (Unit.txt fixedSkill), else -1 (empty).
		static JsonObject WithSkillSlots(JsonObject unit)
		{
			JsonArray fixedSkill = Row("Unit.txt", (int)unit["id"])?["fixedSkill"] as JsonArray;
			for (int i = 0; i < 3; i++)
				unit["skill" + (i + 1)] = fixedSkill != null && i < fixedSkill.Count ? (int)fixedSkill[i] : -1;
			return unit;
		}

		static JsonObject UnitOf(Player p, int id)
		{
			foreach (JsonNode u in Units(p))
				if (u != null && (int)u["id"] == id) return (JsonObject)u;
			return null;
		}

		static int IntOf(JsonObject o, string key)
		{
			JsonNode n = o[key];
			int v;
			return n != null && int.TryParse(n.ToString(), out v) ? v : 0;
		}

		static bool BoolOf(JsonObject o, string key)
		{
			JsonNode n = o[key];
			return n != null && n.ToString() == "true";
		}

		// The teams come as the JSON text of {"t0":[ids],...} (kt0.. for GvE, gt0.. for GvG); every
		// member must be one of the player's units.
		string CommitTeams(Call call, string teamKey, string currentKey)
		{
			Player p = UnitOwner(call);
			if (p == null) return Error("-2");
			JsonObject teams;
			try { teams = JsonNode.Parse(call.Text(teamKey) ?? string.Empty) as JsonObject; }
			catch (Exception) { teams = null; }
			if (teams == null) return Error("error_BadRequest");
			foreach (KeyValuePair<string, JsonNode> kv in teams)
			{
				if (!(kv.Value is JsonArray members)) return Error("error_BadRequest");
				foreach (JsonNode m in members)
				{
					int id;
					if (m == null || !int.TryParse(m.ToString(), out id) || UnitOf(p, id) == null) return Error("error_NoSelectUnit");
				}
			}
			p.userData[teamKey] = teams.DeepClone();
			p.userData[currentKey] = call.Int(currentKey);
			return Ok("ok");
		}

		static bool InAnyTeam(Player p, int id)
		{
			foreach (string key in new[] { "team", "knightGVETeam", "knightGVGTeam" })
				if (p.userData[key] is JsonObject teams)
					foreach (KeyValuePair<string, JsonNode> kv in teams)
						if (kv.Value is JsonArray members)
							foreach (JsonNode m in members)
								if (m != null && m.ToString() == id.ToString()) return true;
			return false;
		}

		// Sells the units for karma (UnitDataObject.GetKP: the level's value for the rarity plus the
		// level-1 value per limit break). A unit that is unknown, locked, not for sale (Unit.txt
		// dismiss false: the avatar's own unit) or in a team is refused and nothing is sold.
		string DismissUnits(Call call, List<string> ids)
		{
			Player p = UnitOwner(call);
			if (p == null) return Error("-2");
			if (ids.Count == 0) return Error("error_NoSelectUnit");
			List<JsonObject> sold = new List<JsonObject>();
			int karma = 0;
			foreach (string text in ids)
			{
				int id;
				JsonObject unit = int.TryParse(text, out id) ? UnitOf(p, id) : null;
				JsonObject data = unit == null ? null : Row("Unit.txt", id);
				if (unit == null || data == null) return Error("error_NoSelectUnit");
				if (BoolOf(unit, "locked") || !BoolOf(data, "dismiss") || InAnyTeam(p, id)) return Error("error_UnitCantDismiss");
				karma += SalePrice(IntOf(data, "rare"), Math.Max(1, IntOf(unit, "lv")), IntOf(unit, "limit"));
				sold.Add(unit);
			}
			foreach (JsonObject unit in sold) Units(p).Remove(unit);
			p.userData["karma"] = IntOf(p.userData, "karma") + karma;
			return Ok("ok");
		}

		static int SalePrice(int rare, int lv, int limit)
		{
			JsonObject level = Row("LevelInfo.txt", lv, "Level") ?? Row("LevelInfo.txt", 1, "Level");
			JsonObject first = Row("LevelInfo.txt", 1, "Level");
			if (level == null || first == null || rare < 1) return 0;
			return (int)level["rare"][rare - 1] + limit * (int)first["rare"][rare - 1];
		}

		// Answers the whole user data (BaseLobbyMode.lockedunits replaces its copy with it).
		string CommitLockUnits(Call call)
		{
			Player p = UnitOwner(call);
			if (p == null) return Error("-2");
			List<JsonObject> units = new List<JsonObject>();
			foreach (string text in call.Texts("unitIDArr"))
			{
				int id;
				JsonObject unit = int.TryParse(text, out id) ? UnitOf(p, id) : null;
				if (unit == null) return Error("error_NoSelectUnit");
				units.Add(unit);
			}
			bool setLock = call.Text("setLock") == "true";
			foreach (JsonObject unit in units) unit["locked"] = setLock;
			return Ok(UserData(p, new List<string>()));
		}

		static JsonObject Held(Player p, string list, int id)
		{
			if (p.userData[list] is JsonArray items)
				foreach (JsonNode i in items)
					if (i != null && (int)i["id"] == id) return (JsonObject)i;
			return null;
		}

		// Items used on one unit (exp books add their basicValue each as exp, up to the unit's
		// level cap; break-limit keys, Item.txt type 1, raise the limit of a unit they fit, KeyFits,
		// by one each, up to 6) or on one skill (what its upgrade card previews, SkillExpOf, up to the skill's highest level).
		// Other uses belong to other parts.
		string UseItemOnUnit(Call call)
		{
			int unitID = call.Text("unitID") == null ? -1 : call.Int("unitID");
			int skillID = call.Text("skillID") == null ? -1 : call.Int("skillID");
			if (call.Text("type") != "use" || (unitID < 0 && skillID < 0)) return null;
			Player p = UnitOwner(call);
			if (p == null) return Error("-2");
			int itemID = call.Int("itemID");
			int count = call.Int("count");
			JsonObject item = Row("Item.txt", itemID);
			if (item == null || count < 1) return Ok("error_OutOfItem");
			JsonObject held = Held(p, "items", itemID);
			if (held == null || IntOf(held, "num") < count) return Ok("error_NotEnough_item");

			if (unitID >= 0)
			{
				JsonObject unit = UnitOf(p, unitID);
				JsonObject data = Row("Unit.txt", unitID);
				if (unit == null || data == null) return Ok("error_NoSelectUnit");
				if (IntOf(item, "type") == 1)
				{
					if (!KeyFits(item, unitID, data)) return Ok("error_NoSelectUnit");
					int limit = IntOf(unit, "limit");
					if (limit + count > 6) return Ok("error_MaxiuxmUnitLevel");
					unit["limit"] = limit + count;
				}
				else
				{
					int exp = IntOf(unit, "exp");
					int maxExp = LevelExp(IntOf(data, "curveExp"), MaxLevel(IntOf(data, "rare"), IntOf(unit, "limit")));
					if (exp >= maxExp) return Ok("error_MaxiuxmUnitLevel");
					exp = Math.Min(maxExp, exp + IntOf(item, "basicValue") * count);
					unit["exp"] = exp;
					unit["lv"] = LevelOf(IntOf(data, "curveExp"), exp);
				}
			}
			else
			{
				JsonObject skill = null;
				if (p.userData["skillObjs"] is JsonArray skills)
					foreach (JsonNode s in skills)
						if (s != null && (int)s["id"] == skillID) skill = (JsonObject)s;
				JsonObject skillData = Row("Skill.txt", skillID);
				if (skill == null || skillData == null) return Ok("error_NoSelectUnit");
				int exp = IntOf(skill, "exp");
				int rare = IntOf(skillData, "rare");
				int maxLv = Math.Max(1, IntOf(skillData, "maxLevel"));
				int maxExp = SkillLevelExp(rare, maxLv);
				if (exp >= maxExp) return Ok("error_MaxiuxmSkillLevel");
				exp = Math.Min(maxExp, exp + SkillExpOf(item, IntOf(skillData, "element"), count));
				skill["exp"] = exp;
				int lv = 1;
				while (lv < maxLv && SkillLevelExp(rare, lv + 1) <= exp) lv++;
				skill["lv"] = lv;
			}
			held["num"] = IntOf(held, "num") - count;
			return Ok("ok");
		}

		// BackpackContent.GetBreakLimitKeyFilter: a key fits the units its effectType lists, and a
		// unit from 2000 of the rarity (tens) and element (units) its basicValue gives, where those
		// are in range (-1: none).
		static bool KeyFits(JsonObject item, int unitID, JsonObject data)
		{
			if (item["effectType"] is JsonArray units)
				foreach (JsonNode u in units)
					if ((int)u == unitID) return true;
			int key = IntOf(item, "basicValue");
			if (unitID < 2000 || key == -1) return false;
			int rare = key / 10, element = key % 10;
			return (rare < 1 || rare > 5 || IntOf(data, "rare") == rare) && (element < 0 || element > 6 || IntOf(data, "element") == element);
		}

		// UpgradeCard.RefreshUse: basicValue each, times effectType[element] percent when the item
		// has one for the skill's element, in floats as the card does.
		static int SkillExpOf(JsonObject item, int element, int count)
		{
			float oneItemExp = 1.0f;
			if (item["effectType"] is JsonArray percents && element < percents.Count)
				oneItemExp = (int)percents[element] * 0.01f;
			return (int)Math.Floor(IntOf(item, "basicValue") * oneItemExp * count);
		}

		// SkillObject.GetLevelExp: the sum of SkillLevelInfo's expType[rare - 1] for levels 1 to lv-1.
		static int SkillLevelExp(int rare, int lv)
		{
			int sum = 0;
			foreach (JsonNode n in StaticRows("SkillLevelInfo.txt"))
				if (n != null && (int)n["Level"] < lv && n["expType"] is JsonArray costs && rare >= 1 && rare - 1 < costs.Count) sum += (int)costs[rare - 1];
			return sum;
		}

		// UnitObject.GetMaxLv: 30, plus 10 at each of rarity 3, 4 and 5, plus 5 per limit break.
		static int MaxLevel(int rare, int limit)
		{
			return 30 + (rare >= 3 ? 10 : 0) + (rare >= 4 ? 10 : 0) + (rare >= 5 ? 10 : 0) + limit * 5;
		}

		// UnitObject.GetLevelExp: the sum of LevelInfo's expType[curve] for levels 1 to lv-1.
		static int LevelExp(int curve, int lv)
		{
			int sum = 0;
			foreach (JsonNode n in StaticRows("LevelInfo.txt"))
				if (n != null && (int)n["Level"] < lv && n["expType"] is JsonArray costs && curve < costs.Count) sum += (int)costs[curve];
			return sum;
		}

		static int LevelOf(int curve, int exp)
		{
			for (int lv = 1; lv <= 90; lv++)
				if (LevelExp(curve, lv) > exp) return lv - 1;
			return 90;
		}

		// The unit becomes the one UnitPromotion.txt names, at limit 0, once its limit is 6, for the
		// conditions TransferPage lists: one of each item, breakThrough[0] of item 17 and
		// breakThrough[i] of item i + 2, the row's gold, gem and karma (kp); its teams follow it.
		string PromoteUnit(Call call)
		{
			Player p = UnitOwner(call);
			if (p == null) return Error("-2");
			int id = call.Int("unitId");
			JsonObject unit = UnitOf(p, id);
			JsonObject promo = Row("UnitPromotion.txt", id);
			if (unit == null || promo == null) return Ok("error_NoSelectUnit");
			int next = IntOf(promo, "promote");
			if (UnitOf(p, next) != null) return Ok("error_UnitNameDuplicate");
			if (IntOf(unit, "limit") < 6) return Ok("error_NotEnough_limit");
			Dictionary<int, int> needs = new Dictionary<int, int>();
			if (promo["item"] is JsonArray items)
				foreach (JsonNode i in items) needs[(int)i] = (needs.ContainsKey((int)i) ? needs[(int)i] : 0) + 1;
			if (promo["breakThrough"] is JsonArray breakThrough)
				for (int i = 0; i < breakThrough.Count && i < 7; i++)
				{
					int item = i == 0 ? 17 : i + 2;
					if ((int)breakThrough[i] >= 1) needs[item] = (needs.ContainsKey(item) ? needs[item] : 0) + (int)breakThrough[i];
				}
			foreach (KeyValuePair<int, int> need in needs)
			{
				JsonObject held = Held(p, "items", need.Key);
				if (held == null || IntOf(held, "num") < need.Value) return Ok("error_NotEnough_item");
			}
			foreach (string currency in new[] { "gold", "gem", "karma" })
				if (IntOf(p.userData, currency) < IntOf(promo, currency == "karma" ? "kp" : currency)) return Ok("error_NotEnough_" + currency);
			foreach (KeyValuePair<int, int> need in needs)
			{
				JsonObject held = Held(p, "items", need.Key);
				held["num"] = IntOf(held, "num") - need.Value;
			}
			foreach (string currency in new[] { "gold", "gem", "karma" })
				p.userData[currency] = IntOf(p.userData, currency) - IntOf(promo, currency == "karma" ? "kp" : currency);
			unit["id"] = next;
			unit["limit"] = 0;
			AddToLibrary(p, next);
			foreach (string key in new[] { "team", "knightGVETeam", "knightGVGTeam" })
				if (p.userData[key] is JsonObject teams)
					foreach (KeyValuePair<string, JsonNode> kv in teams)
						if (kv.Value is JsonArray members)
							for (int i = 0; i < members.Count; i++)
								if (members[i] != null && members[i].ToString() == id.ToString()) members[i] = next;
			return Ok("ok");
		}

		// Skills 1 to 3 of the unit: each a skill the player holds, the unit's fixed skill, or -1
		// for an empty slot.
		string CommitSkill(Call call)
		{
			Player p = UnitOwner(call);
			if (p == null) return Error("-2");
			JsonObject unit = UnitOf(p, call.Int("UnitID"));
			if (unit == null) return Error("error_NoSelectUnit");
			JsonArray fixedSkill = Row("Unit.txt", (int)unit["id"])?["fixedSkill"] as JsonArray ?? new JsonArray();
			foreach (string slot in new[] { "skill1", "skill2", "skill3" })
			{
				int skill = call.Int(slot);
				bool isFixed = false;
				foreach (JsonNode f in fixedSkill) if ((int)f == skill) isFixed = true;
				if (skill >= 0 && !isFixed && Held(p, "skillObjs", skill) == null && Held(p, "skills", skill) == null) return Error("error_OutOfItem");
			}
			foreach (string slot in new[] { "skill1", "skill2", "skill3" }) unit[slot] = call.Int(slot);
			return Ok("ok");
		}

		// Raises the cap by the step in Data/Units.json for its gem price.
		string BuyCap(Call call, string capKey, string priceKey, string stepKey)
		{
			Player p = UnitOwner(call);
			if (p == null) return Error("-2");
			int price = (int)UnitRules()[priceKey];
			int gem = IntOf(p.userData, "gem");
			if (gem < price) return Ok("error_NotEnough_gem");
			p.userData["gem"] = gem - price;
			p.userData[capKey] = IntOf(p.userData, capKey) + (int)UnitRules()[stepKey];
			return Ok("ok");
		}
	}
}
