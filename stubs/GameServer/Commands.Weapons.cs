// Stand-in for the game's server: the weapon calls of WeaponSystem (equip, select, reform, reset,
// enchant and keep-or-revert, sell, lock, expand slots). Each works on the caller's userData.weapons
// (WeaponObject: uuid, id, lv, exp, skill, locked, reform[], enchant[{type,value}]) and
// userData.equipments ({unitID: [WeaponObject]}); failures answer the numeric WeaponErrorCode the
// client parses. Design rows (levels, costs, prices) are the game's own tables under
// Resources/StaticData; Data/Weapons.json holds what the tables do not: the slots one expansion
// adds and the enchants handed out in turn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject weaponData;
		int enchantRolls;

		/// <summary>The enchant each weapon (uuid) got last and the one it replaced, until kept or reverted.</summary>
		readonly Dictionary<string, JsonObject> pendingEnchants = new Dictionary<string, JsonObject>();

		string AnswerWeapons(string name, Call call)
		{
			switch (name)
			{
				case "EquipWeapon": return EquipWeapon(call);
				case "SelectWeapon": return SelectWeapon(call);
				case "ReformWeapon": return ReformWeapon(call);
				case "ResetReform": return ResetReform(call);
				case "EnchantWeapon": return EnchantWeapon(call);
				case "RevertEnchant": return RevertEnchant(call);
				case "SellWeapon": return SellWeapon(call);
				case "LockWeapon": return LockWeapon(call);
				case "LockWeapons": return LockWeapons(call);
				case "ExpandSlots": return ExpandSlots(call);
			}
			return null;
		}

		// WeaponErrorCode values.
		const int UuidDontHaveWeapon = -5, UserdataNotFound = -6, CostNotEnough = -11, UnitCantEquip = -12,
			UnitDontHaveEquipment = -13, BasicAttrIdxWrong = -15, NotNeedResetReform = -16, WeaponIsLock = -18,
			NoRevertEnchantData = -19, CantReformWeapon = -1, CantEnchantWeapon = -4, WeaponDesignIsNull = -2;

		static string WeaponError(int code)
		{
			return Error(code.ToString());
		}

		JsonObject WeaponData()
		{
			if (weaponData == null) weaponData = Files.ReadObject("Weapons.json");
			return weaponData;
		}

		// ---- the game's tables ----

		static readonly Dictionary<string, JsonArray> tables = new Dictionary<string, JsonArray>();

		static JsonArray Table(string file)
		{
			lock (tables)
			{
				JsonArray t;
				if (tables.TryGetValue(file, out t)) return t;
				t = new JsonArray();
				foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
				{
					for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
					{
						string path = Path.Combine(d.FullName, "Resources", "StaticData", file);
						if (File.Exists(Path.Combine(d.FullName, "Game.csproj")) && File.Exists(path))
						{
							t = (JsonArray)JsonNode.Parse(File.ReadAllText(path));
							break;
						}
					}
					if (t.Count > 0) break;
				}
				tables[file] = t;
				return t;
			}
		}

		static JsonObject Row(string file, string key, int value)
		{
			foreach (JsonNode n in Table(file))
				if (n is JsonObject o && o[key] != null && (int)o[key] == value) return o;
			return null;
		}

		static int ConstValue(int id)
		{
			JsonObject row = Row("ConstDesign.txt", "id", id);
			return row == null ? -1 : (int)row["value"];
		}

		// ---- the player's weapons ----

		static JsonArray Weapons(Player p)
		{
			if (!(p.userData["weapons"] is JsonArray a)) p.userData["weapons"] = a = new JsonArray();
			return a;
		}

		static JsonObject Equipments(Player p)
		{
			if (!(p.userData["equipments"] is JsonObject o)) p.userData["equipments"] = o = new JsonObject();
			return o;
		}

		static JsonObject FindIn(JsonArray list, string uuid)
		{
			if (list != null)
				foreach (JsonNode n in list)
					if (n is JsonObject w && (string)w["uuid"] == uuid) return w;
			return null;
		}

		/// <summary>The weapon uuid of the inventory (unitID below 0) or of that unit's equipment.</summary>
		static JsonObject FindWeapon(Player p, string uuid, int unitID)
		{
			if (unitID <= -1) return FindIn(Weapons(p), uuid);
			return FindIn(Equipments(p)[unitID.ToString()] as JsonArray, uuid);
		}

		static JsonObject Unit(Player p, int unitID)
		{
			if (p.userData["units"] is JsonArray units)
				foreach (JsonNode n in units)
					if (n is JsonObject u && (int)u["id"] == unitID) return u;
			return null;
		}

		static JsonArray List(JsonObject weapon, string key)
		{
			if (!(weapon[key] is JsonArray a)) weapon[key] = a = new JsonArray();
			return a;
		}

		static int Lv(JsonObject weapon)
		{
			return weapon["lv"] == null ? 1 : (int)weapon["lv"];
		}

		// ---- costs: the amounts as GetAnyNum reads them ----

		static int Amount(Player p, string type, int id)
		{
			if (type == "item" || type == "skill")
			{
				JsonObject c = FindContainer(p, type, id);
				return c == null ? 0 : (int)c["num"];
			}
			JsonNode n = p.userData[type];
			int v;
			return n != null && int.TryParse(n.ToString(), out v) ? v : 0;
		}

		static JsonObject FindContainer(Player p, string type, int id)
		{
			string key = type + "s";
			if (!(p.userData[key] is JsonArray list)) p.userData[key] = list = new JsonArray();
			foreach (JsonNode n in list)
				if (n is JsonObject o && (int)o["id"] == id) return o;
			return null;
		}

		static void SetAmount(Player p, string type, int id, int num)
		{
			if (type == "item" || type == "skill")
			{
				JsonObject c = FindContainer(p, type, id);
				if (c == null) ((JsonArray)p.userData[type + "s"]).Add(c = new JsonObject { ["id"] = id });
				c["num"] = num;
			}
			else p.userData[type] = num;
		}

		/// <summary>
		/// Pays cost row costID as the client checks it: the main cost (type_n/item_n/num_n) when the
		/// player has all of it, else gem_n in place of each main entry's missing share. Answers the
		/// new totals of what was paid ({"gold": n, "item": [{id, num}]}), or null when neither can
		/// be paid.
		/// </summary>
		static JsonObject Pay(Player p, int costID)
		{
			JsonObject row = Row("WeaponCostDesign.txt", "id", costID);
			if (row == null) return null;
			List<string[]> main = new List<string[]>();
			List<int> gems = new List<int>();
			for (int i = 1; i <= 3; i++)
			{
				string type = (string)row["type_" + i];
				int num = (int)row["num_" + i];
				if (string.IsNullOrEmpty(type) || type == "0" || num <= 0) continue;
				main.Add(new[] { type, row["item_" + i].ToString(), num.ToString() });
				gems.Add((int)row["gem_" + i]);
			}
			if (main.Count == 0) return null;
			bool enough = true;
			foreach (string[] m in main)
				if (Amount(p, m[0], int.Parse(m[1])) < int.Parse(m[2])) enough = false;
			JsonObject paid = new JsonObject();
			if (enough)
			{
				foreach (string[] m in main)
				{
					int id = int.Parse(m[1]);
					int left = Amount(p, m[0], id) - int.Parse(m[2]);
					SetAmount(p, m[0], id, left);
					if (m[0] == "item" || m[0] == "skill")
					{
						if (!(paid[m[0]] is JsonArray list)) paid[m[0]] = list = new JsonArray();
						list.Add(new JsonObject { ["id"] = id, ["num"] = left });
					}
					else paid[m[0]] = left;
				}
				return paid;
			}
			int gem = 0;
			for (int i = 0; i < main.Count; i++)
			{
				int need = int.Parse(main[i][2]);
				int missing = need - Amount(p, main[i][0], int.Parse(main[i][1]));
				if (missing > 0) gem += (int)Math.Ceiling(gems[i] * (double)missing / need);
			}
			if (Amount(p, "gem", 0) < gem) return null;
			SetAmount(p, "gem", 0, Amount(p, "gem", 0) - gem);
			paid["gem"] = Amount(p, "gem", 0);
			return paid;
		}

		// ---- the calls ----

		// Moves an inventory weapon into the unit's slot slotIdx (the next free slot at most); a
		// weapon already in that slot goes back to the inventory.
		string EquipWeapon(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			string uuid = call.Text("weaponUID");
			int unitID = call.Int("unitID");
			JsonObject weapon = FindIn(Weapons(p), uuid);
			if (weapon == null) return WeaponError(UuidDontHaveWeapon);
			JsonObject unit = Unit(p, unitID);
			JsonObject design = Row("WeaponDesign.txt", "id", (int)weapon["id"]);
			if (design == null) return WeaponError(WeaponDesignIsNull);
			if (unit == null || !CanEquip(unitID, design)) return WeaponError(UnitCantEquip);
			JsonObject equipments = Equipments(p);
			if (!(equipments[unitID.ToString()] is JsonArray slots)) equipments[unitID.ToString()] = slots = new JsonArray();
			int slotIdx = Math.Max(0, Math.Min(call.Int("slotIdx"), slots.Count));
			if (slotIdx >= ConstValue(12)) return WeaponError(UnitCantEquip);
			Weapons(p).Remove(weapon);
			if (slotIdx < slots.Count)
			{
				JsonObject old = (JsonObject)slots[slotIdx];
				slots[slotIdx] = weapon;
				Weapons(p).Add(old);
				if (unit["weapon"] != null && (string)unit["weapon"] == (string)old["uuid"]) unit["weapon"] = uuid;
			}
			else slots.Add(weapon);
			return Ok("ok");
		}

		// As WeaponSystem.CheckUnitCanEquipWeapon: the listed units only, else the unit's weapon types.
		static bool CanEquip(int unitID, JsonObject design)
		{
			if (design["equipedUnits"] is JsonArray only && only.Count > 0)
			{
				foreach (JsonNode n in only) if ((int)n == unitID) return true;
				return false;
			}
			JsonObject unitData = Row("Unit.txt", "id", unitID);
			if (unitData == null || !(unitData["weapon_type"] is JsonArray types)) return false;
			foreach (JsonNode n in types) if ((int)n == (int)design["type"]) return true;
			return false;
		}

		string SelectWeapon(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			string uuid = call.Text("weaponUID");
			int unitID = call.Int("unitID");
			JsonObject unit = Unit(p, unitID);
			if (unit == null || FindWeapon(p, uuid, unitID) == null) return WeaponError(UnitDontHaveEquipment);
			unit["weapon"] = uuid;
			return Ok("ok");
		}

		// Fills forge slot reformIdx (the next empty one at most) with base stat attrIdx (0 to 2);
		// the slot opens at the weapon level of constant 1 to 5; pays the row's forge_cost_n.
		string ReformWeapon(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			JsonObject weapon = FindWeapon(p, call.Text("weaponUID"), call.Int("unitID"));
			if (weapon == null) return WeaponError(UuidDontHaveWeapon);
			JsonObject design = Row("WeaponDesign.txt", "id", (int)weapon["id"]);
			if (design == null) return WeaponError(WeaponDesignIsNull);
			JsonArray reform = List(weapon, "reform");
			int reformIdx = Math.Max(0, Math.Min(call.Int("reformIdx"), reform.Count));
			int attrIdx = call.Int("attrIdx");
			if (attrIdx < 0 || attrIdx > 2) return WeaponError(BasicAttrIdxWrong);
			if (reformIdx > 4 || reformIdx < reform.Count || Lv(weapon) < ConstValue(reformIdx + 1)) return WeaponError(CantReformWeapon);
			JsonObject cost = Pay(p, (int)design["forge_cost_" + (reformIdx + 1)]);
			if (cost == null) return WeaponError(CostNotEnough);
			reform.Add(attrIdx);
			return Ok(new JsonObject { ["idx"] = new JsonArray(reformIdx, attrIdx), ["cost"] = cost });
		}

		// Empties every forge slot; pays the row of constant 13.
		string ResetReform(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			string uuid = call.Text("weaponUID");
			JsonObject weapon = FindWeapon(p, uuid, call.Int("unitID"));
			if (weapon == null) return WeaponError(UuidDontHaveWeapon);
			if (List(weapon, "reform").Count == 0) return WeaponError(NotNeedResetReform);
			JsonObject cost = Pay(p, ConstValue(13));
			if (cost == null) return WeaponError(CostNotEnough);
			weapon["reform"] = new JsonArray();
			return Ok(new JsonObject { ["uid"] = uuid, ["cost"] = cost });
		}

		// Puts the next enchant of Weapons.json's list into slot enchantIdx (the next empty one at
		// most; opens at the level of constant 6 to 8); pays the row's replace_cost. The slot's
		// earlier enchant is kept until RevertEnchant settles which one stays.
		string EnchantWeapon(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			string uuid = call.Text("weaponUID");
			JsonObject weapon = FindWeapon(p, uuid, call.Int("unitID"));
			if (weapon == null) return WeaponError(UuidDontHaveWeapon);
			JsonObject design = Row("WeaponDesign.txt", "id", (int)weapon["id"]);
			if (design == null) return WeaponError(WeaponDesignIsNull);
			JsonArray enchant = List(weapon, "enchant");
			int idx = Math.Max(0, Math.Min(call.Int("enchantIdx"), enchant.Count));
			if (idx > 2 || Lv(weapon) < ConstValue(idx + 6)) return WeaponError(CantEnchantWeapon);
			JsonObject cost = Pay(p, (int)design["replace_cost"]);
			if (cost == null) return WeaponError(CostNotEnough);
			JsonArray rolls = (JsonArray)WeaponData()["enchants"];
			JsonObject rolled = (JsonObject)rolls[enchantRolls++ % rolls.Count].DeepClone();
			JsonNode old = idx < enchant.Count ? enchant[idx].DeepClone() : null;
			if (idx < enchant.Count) enchant[idx] = rolled.DeepClone();
			else enchant.Add(rolled.DeepClone());
			pendingEnchants[uuid] = new JsonObject { ["idx"] = idx, ["old"] = old, ["new"] = rolled.DeepClone() };
			return Ok(new JsonObject { ["idx"] = idx, ["enchant"] = rolled, ["cost"] = cost });
		}

		// The answer to the enchant's result tip: WeaponDetailPage sends its Yes (take the new
		// enchant) as revert true; false puts the slot's earlier enchant back, or empties a slot
		// that had none and answers the blank enchant (type 0, value 0) that the client shows for
		// a slot with none. Answers the slot's enchant.
		string RevertEnchant(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			string uuid = call.Text("weaponUID");
			JsonObject weapon = FindWeapon(p, uuid, call.Int("unitID"));
			if (weapon == null) return WeaponError(UuidDontHaveWeapon);
			JsonObject pending;
			if (!pendingEnchants.TryGetValue(uuid, out pending)) return WeaponError(NoRevertEnchantData);
			pendingEnchants.Remove(uuid);
			int idx = (int)pending["idx"];
			JsonNode stays = call.Text("revert") == "true" ? pending["new"] : pending["old"];
			if (stays == null)
			{
				List(weapon, "enchant").RemoveAt(idx);
				return Ok(new JsonObject { ["idx"] = idx, ["enchant"] = new JsonObject { ["type"] = 0, ["value"] = 0 } });
			}
			List(weapon, "enchant")[idx] = stays.DeepClone();
			return Ok(new JsonObject { ["idx"] = idx, ["enchant"] = stays.DeepClone() });
		}

		// Sells the inventory weapons listed for their price (design price_type/price); a locked or
		// unknown one is not sold and is named in wrongUID with its error.
		string SellWeapon(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			JsonArray deleted = new JsonArray();
			Dictionary<string, int> earned = new Dictionary<string, int>();
			int price = 0, error = 0;
			string wrongUID = string.Empty;
			foreach (string uuid in call.Texts("uuidList"))
			{
				JsonObject weapon = FindIn(Weapons(p), uuid);
				JsonObject design = weapon == null ? null : Row("WeaponDesign.txt", "id", (int)weapon["id"]);
				int code = weapon == null ? UuidDontHaveWeapon : design == null ? WeaponDesignIsNull : weapon["locked"] != null && (bool)weapon["locked"] ? WeaponIsLock : 0;
				if (code != 0)
				{
					error = code;
					wrongUID = uuid;
					continue;
				}
				string type = (string)design["price_type"];
				int value = (int)design["price"];
				Weapons(p).Remove(weapon);
				deleted.Add(uuid);
				price += value;
				earned[type] = (earned.ContainsKey(type) ? earned[type] : 0) + value;
			}
			JsonObject reward = new JsonObject();
			foreach (KeyValuePair<string, int> kv in earned)
			{
				SetAmount(p, kv.Key, 0, Amount(p, kv.Key, 0) + kv.Value);
				reward[kv.Key] = new JsonArray(0, Amount(p, kv.Key, 0));
			}
			return Ok(new JsonObject { ["price"] = price, ["deleteUID"] = deleted, ["reward"] = reward, ["error"] = error, ["wrongUID"] = wrongUID });
		}

		string LockWeapon(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			JsonObject weapon = FindIn(Weapons(p), call.Text("weaponUID"));
			if (weapon == null) return WeaponError(UuidDontHaveWeapon);
			weapon["locked"] = call.Text("lock") == "true";
			return Ok("ok");
		}

		// All or none: an unknown uuid fails the whole list.
		string LockWeapons(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			List<JsonObject> found = new List<JsonObject>();
			foreach (string uuid in call.Texts("weaponUIDs"))
			{
				JsonObject weapon = FindIn(Weapons(p), uuid);
				if (weapon == null) return WeaponError(UuidDontHaveWeapon);
				found.Add(weapon);
			}
			bool dolock = call.Text("lock") == "true";
			foreach (JsonObject weapon in found) weapon["locked"] = dolock;
			return Ok("ok");
		}

		// One expansion: Weapons.json's slotsPerExpand more slots for constant 11's gems.
		string ExpandSlots(Call call)
		{
			Player p = Caller(call);
			if (p == null) return WeaponError(UserdataNotFound);
			int price = ConstValue(11);
			int gem = Amount(p, "gem", 0);
			if (price <= 0) return WeaponError(WeaponDesignIsNull);
			if (gem < price) return WeaponError(CostNotEnough);
			int slots = Amount(p, "weaponSlotsLimit", 0) + (int)WeaponData()["slotsPerExpand"];
			SetAmount(p, "gem", 0, gem - price);
			p.userData["weaponSlotsLimit"] = slots;
			return Ok(new JsonObject { ["slot"] = slots, ["gem"] = gem - price });
		}
	}
}
