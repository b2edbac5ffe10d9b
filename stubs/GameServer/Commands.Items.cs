// Stand-in for the game's server: the item calls (backpack items that give something, the
// spellbook, the gift box). Seed data: Data/Items.json (what each such item gives and its
// confirmation text; which unit gifts the "all but SR" dismissal keeps). The player's spellbook
// (SpellPage.SpellPageDatum list) and gift box (GiftsListsObject list) are kept in the user
// data as "spellbook" and "gifts"; the spells themselves are Resources/StaticData/Spell.txt.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject itemRules;

		string AnswerItems(string name, Call call)
		{
			switch (name)
			{
				case "UseItem": return call.Text("type") == null ? UseItemInOldLobby(call) : UseGivingItem(call);
				case "GetSpellbook": return GetSpellbook(call);
				case "AddCollection": return AddCollection(call);
				case "HarvestSkill": return HarvestSkill(call, false);
				case "SpeedHarvest": return HarvestSkill(call, true);
				case "HarvestSkillAll": return HarvestSkillAll(call);
				case "ListGifts": return ListGifts(call);
				case "GetGift": return GetGifts(call, g => (string)g["giftID"] == call.Text("giftID"), true);
				case "GetAllGifts": return GetGifts(call, g => true, false);
				case "GetAllGiftByCategory": return GetGifts(call, g => (string)g["gift"]["type"] == call.Text("category"), false);
				case "GetGiftButUnitWeapon": return GetGifts(call, g => (string)g["gift"]["type"] != "unit" && (string)g["gift"]["type"] != "weapon", false);
				case "DismissGiftUnit": return DismissGiftUnits(call, g => (string)g["giftID"] == call.Text("giftID"), true);
				case "DismissButSRUnit": return DismissGiftUnits(call, g => Rare((int)g["gift"]["value"]) < (int)ItemRules()["keepUnitRareFrom"], false);
			}
			return null;
		}

		JsonObject ItemRules()
		{
			if (itemRules == null) itemRules = Files.ReadObject("Items.json");
			return itemRules;
		}

		Player ItemOwner(Call call)
		{
			string uid = call.Text("UID");
			return players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
		}

		static string Now()
		{
			return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
		}

		// ---- backpack items that give something ----

		// The items Items.json lists under "uses" (special items ask first, BackpackContent
		// .AskUseSpecialItem): "ask" answers the confirmation (NoticeMsgResult), "use" takes count
		// of them and gives what each gives (gift contents; "theme" adds a lobby theme). Other
		// items belong to other parts.
		string UseGivingItem(Call call)
		{
			int itemID = call.Int("itemID");
			JsonObject use = ItemRules()["uses"][itemID.ToString()] as JsonObject;
			if (use == null || (call.Text("unitID") != null && call.Int("unitID") >= 0) || (call.Text("skillID") != null && call.Int("skillID") >= 0)) return null;
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			string type = call.Text("type");
			if (type == "ask")
			{
				if (Count(p, "items", itemID) < 1) return Ok("error_OutOfItem");
				return Ok(new JsonObject { ["title"] = use["title"].DeepClone(), ["msg"] = use["msg"].DeepClone() });
			}
			if (type != "use") return Ok("error_BadRequest");
			int count = call.Int("count");
			if (count < 1 || Count(p, "items", itemID) < count) return Ok("error_OutOfItem");
			// One at a time: an item whose gift does not fit is kept (the first one: its error key).
			for (int i = 0; i < count; i++)
			{
				bool fits = true;
				foreach (JsonNode gift in (JsonArray)use["gives"])
					fits &= Give(p, (JsonObject)gift.DeepClone());
				if (!fits && i == 0) return Ok((string)use["failKey"] ?? "error_BadRequest");
				if (!fits) break;
				AddCount(p, "items", itemID, -1);
			}
			return Ok(UserData(p, new List<string>()));
		}

		// The older lobby (ItemInfo.UseItem) names no type: it uses at once, as "use" does, and takes
		// the whole user data back (an error key as it is).
		string UseItemInOldLobby(Call call)
		{
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			call.param["type"] = "use";
			string answer = UseGivingItem(call) ?? UseAPPotion(call) ?? UseItemOnUnit(call);
			if (answer == null) return Ok("error_OutOfItem");
			JsonNode result = JsonNode.Parse(answer)["result"];
			if (result != null && (string)result == "ok") return Ok(UserData(p, new List<string>()));
			return answer;
		}

		// A gift content ({type, value, amount}) into the player's record; false when it does not
		// fit (a new unit past the unit cap, a unit past its highest limit, a weapon past the
		// weapon limit, a theme already owned).
		bool Give(Player p, JsonObject gift)
		{
			string type = (string)gift["type"];
			int value = (int)gift["value"];
			int amount = gift["amount"] != null ? (int)gift["amount"] : 1;
			switch (type)
			{
				case "item": Grant(p, 0, value, amount); return true;
				case "skill":
					Grant(p, 1, value, amount);
					JsonArray skillObjs = ListOf(p, "skillObjs");
					if (Find(skillObjs, "id", value) == null) skillObjs.Add(new JsonObject { ["id"] = value, ["lv"] = 1, ["exp"] = 0 });
					return true;
				case "gold": Grant(p, 3, value, amount); return true;
				case "gem": Grant(p, 4, value, amount); return true;
				case "unit":
					int limit = UnitLimit(p, value);
					if (limit < 0 && ListOf(p, "units").Count + amount > IntOf(p, "unitCap")) return false;
					if (limit >= 0 && limit + amount > MaxUnitLimit) return false;
					Grant(p, 2, value, amount);
					return true;
				case "weapon":
					int weapons = ListOf(p, "weapons").Count;
					if (p.userData["equipments"] is JsonObject equipped)
						foreach (KeyValuePair<string, JsonNode> kv in equipped)
							if (kv.Value is JsonArray list) weapons += list.Count;
					if (weapons + amount > IntOf(p, "weaponSlotsLimit")) return false;
					gift["uuid"] = Grant(p, 9, value, amount);
					return true;
				case "theme":
					JsonArray themes = LobbyThemes(p);
					if (Find(themes, "id", value) != null) return false;
					themes.Add(new JsonObject { ["id"] = value, ["endTime"] = string.Empty });
					return true;
			}
			return false;
		}

		// ---- spellbook ----

		static JsonArray Spellbook(Player p)
		{
			return ListOf(p, "spellbook");
		}

		string GetSpellbook(Call call)
		{
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			return Ok(new JsonObject { ["pages"] = Spellbook(p).DeepClone() });
		}

		static bool Collected(JsonObject spell, JsonObject page)
		{
			if (page == null) return false;
			foreach (JsonNode piece in (JsonArray)spell["pagingCollection"])
			{
				bool has = false;
				foreach (JsonNode n in (JsonArray)page["collections"]) if ((int)n == (int)piece) has = true;
				if (!has) return false;
			}
			return true;
		}

		// Puts one held collection item (a piece of a spell's pagingCollection) into that spell's
		// page; the page's time starts when its last piece is in.
		string AddCollection(Call call)
		{
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			int itemID = call.Int("itemID");
			JsonObject spell = null;
			foreach (JsonNode s in StaticRows("Spell.txt"))
				foreach (JsonNode piece in (JsonArray)s["pagingCollection"])
					if ((int)piece == itemID) spell = (JsonObject)s;
			if (spell == null) return Error("error_NoSuchCollection");
			if (Count(p, "items", itemID) < 1) return Error("error_OutOfItem");
			JsonObject page = Find(Spellbook(p), "id", (int)spell["id"]);
			if (page == null)
			{
				page = new JsonObject { ["id"] = (int)spell["id"], ["collections"] = new JsonArray(), ["lastUsedTime"] = Now() };
				Spellbook(p).Add(page);
			}
			foreach (JsonNode n in (JsonArray)page["collections"])
				if ((int)n == itemID) return Error("error_AlreadyCollected");
			((JsonArray)page["collections"]).Add(itemID);
			AddCount(p, "items", itemID, -1);
			if (Collected(spell, page)) page["lastUsedTime"] = Now();
			return Ok("ok");
		}

		// Minutes until the page can be harvested (0: now).
		static double MinutesLeft(JsonObject spell, JsonObject page)
		{
			double passed = (DateTime.UtcNow - DateTime.Parse((string)page["lastUsedTime"]).ToUniversalTime()).TotalMinutes;
			return Math.Max((int)spell["period"] - passed, 0);
		}

		// The spell's skill (harvestId, amount of it) for a complete page whose period has passed;
		// with speed, the minutes left are bought for a gem per minPerGem minutes. The answer's
		// msg names what stops it (the client shows error_<msg>), its skills are the player's skills after.
		string HarvestSkill(Call call, bool speed)
		{
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			JsonObject spell = null;
			foreach (JsonNode s in StaticRows("Spell.txt"))
				if ((int)s["id"] == call.Int("pageID")) spell = (JsonObject)s;
			JsonObject page = Find(Spellbook(p), "id", call.Int("pageID"));
			string msg = Harvest(p, spell, page, speed);
			return SpellAnswer(p, msg);
		}

		string HarvestSkillAll(Call call)
		{
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			foreach (JsonNode s in StaticRows("Spell.txt"))
			{
				JsonObject page = Find(Spellbook(p), "id", (int)s["id"]);
				if (Collected((JsonObject)s, page) && MinutesLeft((JsonObject)s, page) <= 0) Harvest(p, (JsonObject)s, page, false);
			}
			return SpellAnswer(p, string.Empty);
		}

		string Harvest(Player p, JsonObject spell, JsonObject page, bool speed)
		{
			if (spell == null || !Collected(spell, page)) return "SpellNotComplete";
			double left = MinutesLeft(spell, page);
			if (left > 0)
			{
				if (!speed) return "SpellNotReady";
				int gems = (int)Math.Ceiling(left / (int)spell["minPerGem"]);
				if (IntOf(p, "gem") < gems) return "NotEnough_gem";
				p.userData["gem"] = IntOf(p, "gem") - gems;
			}
			Give(p, new JsonObject { ["type"] = "skill", ["value"] = (int)spell["harvestId"], ["amount"] = (int)spell["amount"] });
			page["lastUsedTime"] = Now();
			return string.Empty;
		}

		static string SpellAnswer(Player p, string msg)
		{
			return Ok(new JsonObject { ["msg"] = msg, ["pages"] = Spellbook(p).DeepClone(), ["skills"] = ListOf(p, "skills").DeepClone() });
		}

		// ---- gift box ----

		static JsonArray Gifts(Player p)
		{
			return ListOf(p, "gifts");
		}

		string ListGifts(Call call)
		{
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			return Ok(Gifts(p).DeepClone());
		}

		// Takes the gifts that match into the record (giftResult): those that do not fit stay in the
		// box and are named in unitAddFail; each weapon taken adds its new uuid to otherRes. One
		// gift (GetGift) that is not in the box answers result error_GiftNotFound.
		string GetGifts(Call call, Func<JsonObject, bool> which, bool one)
		{
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			JsonArray failed = new JsonArray();
			JsonArray weapons = new JsonArray();
			List<JsonObject> taken = new List<JsonObject>();
			foreach (JsonNode n in Gifts(p))
			{
				JsonObject g = (JsonObject)n;
				if (!which(g)) continue;
				JsonObject content = (JsonObject)g["gift"].DeepClone();
				if (!Give(p, content))
				{
					failed.Add((string)g["giftID"]);
					continue;
				}
				if (content["uuid"] != null) weapons.Add((string)content["uuid"]);
				taken.Add(g);
			}
			if (one && taken.Count == 0 && failed.Count == 0) return GiftAnswer("error_GiftNotFound", failed, weapons);
			foreach (JsonObject g in taken) Gifts(p).Remove(g);
			return GiftAnswer("ok", failed, weapons);
		}

		static string GiftAnswer(string result, JsonArray failed, JsonArray weapons)
		{
			return Ok(new JsonObject { ["result"] = result, ["unitAddFail"] = failed, ["otherRes"] = weapons });
		}

		static int Rare(int unitID)
		{
			JsonObject row = Row("Unit.txt", unitID);
			return row == null ? 0 : IntOf(row, "rare");
		}

		// Unit gifts given up for karma, as a unit sells (one level-1 unit each). One gift
		// (DismissGiftUnit) must be a unit gift in the box (result error_GiftNotFound); "all but
		// SR" (DismissButSRUnit) answers error_NoGiftToDismiss when no unit gift is below the kept rarity.
		string DismissGiftUnits(Call call, Func<JsonObject, bool> which, bool one)
		{
			Player p = ItemOwner(call);
			if (p == null) return Error("-2");
			List<JsonObject> given = new List<JsonObject>();
			int karma = 0;
			foreach (JsonNode n in Gifts(p))
			{
				JsonObject g = (JsonObject)n;
				if ((string)g["gift"]["type"] != "unit" || !which(g)) continue;
				given.Add(g);
				karma += SalePrice(Rare((int)g["gift"]["value"]), 1, 0) * Math.Max(1, (int)g["gift"]["amount"]);
			}
			if (given.Count == 0)
				return one ? GiftAnswer("error_GiftNotFound", new JsonArray(), new JsonArray()) : Error("error_NoGiftToDismiss");
			foreach (JsonObject g in given) Gifts(p).Remove(g);
			p.userData["karma"] = IntOf(p, "karma") + karma;
			return GiftAnswer("ok", new JsonArray(), new JsonArray());
		}
	}
}
