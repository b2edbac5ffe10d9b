// Stand-in for the game's server: the gacha, shop, activity shop, supply skill, gem and club calls.
// Goods and prices come from Data/Shop.json; what is bought or drawn is taken from and added to the
// caller's stored record. A draw takes the lottery's own prizes in turn (no drop rates). Real-money
// purchases answer unpaid (VerifyIAP/SendPrePurchase in Commands.cs); only the store's prices and
// the products' contents are answered here.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject shop;
		/// <summary>Draws today per player and lottery ("uid/lotteryID").</summary>
		readonly Dictionary<string, int> lotteryCounts = new Dictionary<string, int>();
		/// <summary>Next prize of each lottery.</summary>
		readonly Dictionary<int, int> prizeTurns = new Dictionary<int, int>();
		/// <summary>Bought per player and activity good ("uid/activityID/shopID").</summary>
		readonly Dictionary<string, int> activityBought = new Dictionary<string, int>();

		/// <summary>Longest club service (days) and most copies of one unit (limit breaks).</summary>
		const int MaxUnitLimit = 6;

		string AnswerShop(string name, Call call)
		{
			if (shop == null) shop = Files.ReadObject("Shop.json");
			switch (name)
			{
				case "ListLotterys": return ListLotterys(call);
				case "Lottery": return Lottery(call);
				case "GetShopContent": return Ok(ShopList("shopContent"));
				case "GetKPShopContent": return Ok(ShopList("kpShopContent"));
				case "BuyStuff": return BuyStuff(call);
				case "BuyStuffs": return BuyStuffs(call);
				case "GetActivityShopList": return GetActivityShopList();
				case "GetActivityShopItems": return GetActivityShopItems(call);
				case "BuyActivityItem": return BuyActivityItem(call);
				case "GetPurchaseData": return Ok(shop["purchaseData"].DeepClone());
				case "UpdatingBillInventories": return Ok(shop["billInventories"].DeepClone());
				case "GetBuyCounts": return GetBuyCounts(call);
				case "PrePurchaseCheck": return Ok("ok");
				case "ReceiveClubGifts": return ReceiveClubGifts(call);
			}
			return null;
		}

		Player Buyer(Call call)
		{
			string uid = call.Text("UID");
			Player p = players.Get(string.IsNullOrEmpty(uid) ? call.uid : uid);
			return p != null ? p : Caller(call);
		}

		JsonArray ShopList(string list)
		{
			return (JsonArray)shop[list].DeepClone();
		}

		// ---- gacha ----

		JsonObject FindLottery(int id)
		{
			foreach (JsonNode n in (JsonArray)shop["lotteries"])
				if ((int)n["lotteryID"] == id) return (JsonObject)n;
			return null;
		}

		string ListLotterys(Call call)
		{
			Player p = Caller(call);
			JsonArray list = new JsonArray();
			foreach (JsonNode n in (JsonArray)shop["lotteries"])
			{
				JsonObject l = (JsonObject)n.DeepClone();
				l.Remove("prizes");
				l["bannerURL"] = server.FileURL + "banner/" + (string)l["banner"];
				l.Remove("banner");
				int count;
				lotteryCounts.TryGetValue((p != null ? p.UID : "") + "/" + (int)l["lotteryID"], out count);
				l["dailyCount"] = count;
				list.Add(l);
			}
			return Ok(list);
		}

		// The price of one draw times the draws (a combo is |comboAmount| draws), taken from the
		// lottery's coin: gem, gold, karma or an item ("Item_<id>").
		string Lottery(Call call)
		{
			Player p = Buyer(call);
			if (p == null) return Error("-2");
			JsonObject l = FindLottery(call.Int("lotteryID"));
			if (l == null) return Ok("error_LotteryMalfunctioned");
			bool combo = call.Text("combo") == "true";
			int comboAmount = Math.Abs((int)l["comboAmount"]);
			if (combo && comboAmount != 10) return Ok("error_LotteryMalfunctioned");
			int draws = combo ? comboAmount : 1;
			int dailyMax = (int)l["dailyMax"];
			string key = p.UID + "/" + (int)l["lotteryID"];
			int done;
			lotteryCounts.TryGetValue(key, out done);
			if (dailyMax > 0 && done + draws > dailyMax) return Ok("error_LotteryMalfunctioned");

			string error = Pay(p, (string)l["coinType"], 0, (int)l["coinNum"] * draws);
			if (error != null) return Ok(error);
			lotteryCounts[key] = done + draws;

			JsonArray prizes = (JsonArray)l["prizes"];
			JsonArray result = new JsonArray();
			for (int i = 0; i < draws; i++)
			{
				int turn;
				prizeTurns.TryGetValue((int)l["lotteryID"], out turn);
				prizeTurns[(int)l["lotteryID"]] = turn + 1;
				JsonNode prize = prizes[turn % prizes.Count];
				int type = (int)prize["type"];
				int id = (int)prize["id"];
				int amount = prize["amount"] != null ? (int)prize["amount"] : 1;
				string other = Grant(p, type, id, amount);
				result.Add(new JsonObject { ["id"] = id, ["type"] = type, ["amount"] = amount, ["otherResult"] = other });
			}
			return Ok(result);
		}

		// ---- what a player owns ----

		static JsonArray ListOf(Player p, string name)
		{
			JsonArray a = p.userData[name] as JsonArray;
			if (a == null) p.userData[name] = a = new JsonArray();
			return a;
		}

		static int IntOf(Player p, string name)
		{
			JsonNode n = p.userData[name];
			int v;
			return n != null && int.TryParse(n.ToString(), out v) ? v : 0;
		}

		static JsonObject Find(JsonArray list, string key, int id)
		{
			foreach (JsonNode n in list)
				if (n != null && (int)n[key] == id) return (JsonObject)n;
			return null;
		}

		/// <summary>How many of item (kind "items") or skill (kind "skills") id the player holds.</summary>
		static int Count(Player p, string kind, int id)
		{
			JsonObject o = Find(ListOf(p, kind), "id", id);
			return o == null ? 0 : (int)o["num"];
		}

		static void AddCount(Player p, string kind, int id, int num)
		{
			JsonArray list = ListOf(p, kind);
			JsonObject o = Find(list, "id", id);
			if (o == null) list.Add(new JsonObject { ["id"] = id, ["num"] = num });
			else o["num"] = (int)o["num"] + num;
			if (o != null && (int)o["num"] <= 0) list.Remove(o);
		}

		static int UnitLimit(Player p, int id)
		{
			JsonObject u = Find(ListOf(p, "units"), "id", id);
			if (u == null) return -1;
			return u["limit"] != null ? (int)u["limit"] : 0;
		}

		// The unit's entry in the library, its maxLimit raised to the unit's limit (each unit a
		// player holds: seeded, the avatar's, a gift, a draw, a promotion).
		internal static void AddToLibrary(Player p, int id)
		{
			JsonArray library = ListOf(p, "unitsLibrary");
			int limit = UnitLimit(p, id);
			JsonObject known = Find(library, "id", id);
			if (known == null) library.Add(new JsonObject { ["id"] = id, ["maxLimit"] = limit });
			else if ((int)known["maxLimit"] < limit) known["maxLimit"] = limit;
		}

		/// <summary>
		/// Takes price in coin ("gem", "gold", "karma", "item" or "skill" with payID, or
		/// "Item_&lt;id&gt;"); the error key when the player has too little, else null.
		/// </summary>
		static string Pay(Player p, string coin, int payID, int price)
		{
			coin = (coin ?? string.Empty).ToLowerInvariant();
			if (coin.StartsWith("item_"))
			{
				int.TryParse(coin.Substring("item_".Length), out payID);
				coin = "item";
			}
			if (price < 0) return "error_BadRequest";
			switch (coin)
			{
				case "gem":
				case "gold":
				case "karma":
					if (IntOf(p, coin) < price) return "error_NotEnough_" + coin;
					p.userData[coin] = IntOf(p, coin) - price;
					return null;
				case "item":
				case "skill":
					string kind = coin == "item" ? "items" : "skills";
					if (Count(p, kind, payID) < price) return "error_OutOfItem";
					AddCount(p, kind, payID, -price);
					return null;
			}
			return "error_BadRequest";
		}

		/// <summary>Adds amount of the thing (ObjectType numbers); a weapon's new uuid, else "".</summary>
		static string Grant(Player p, int type, int id, int amount)
		{
			switch (type)
			{
				case 0: AddCount(p, "items", id, amount); break;
				case 1: AddCount(p, "skills", id, amount); break;
				case 2:
					for (int i = 0; i < amount; i++)
					{
						JsonArray units = ListOf(p, "units");
						JsonObject u = Find(units, "id", id);
						if (u == null)
							units.Add(WithSkillSlots(new JsonObject { ["id"] = id, ["lv"] = 1, ["exp"] = 0, ["limit"] = 0, ["userID"] = p.UID }));
						else
							u["limit"] = Math.Min(MaxUnitLimit, (u["limit"] != null ? (int)u["limit"] : 0) + 1);
						AddToLibrary(p, id);
					}
					break;
				case 3: p.userData["gold"] = IntOf(p, "gold") + amount; break;
				case 4: p.userData["gem"] = IntOf(p, "gem") + amount; break;
				case 9:
					string uuid = string.Empty;
					for (int i = 0; i < amount; i++)
					{
						uuid = Guid.NewGuid().ToString("N");
						ListOf(p, "weapons").Add(new JsonObject { ["uuid"] = uuid, ["id"] = id, ["lv"] = 1, ["exp"] = 0, ["skill"] = -1, ["locked"] = false, ["reform"] = new JsonArray(), ["enchant"] = new JsonArray() });
					}
					return uuid;
			}
			return string.Empty;
		}

		// ---- shop ----

		static JsonObject FindGood(JsonArray list, int type, int id)
		{
			foreach (JsonNode n in list)
				if ((int)n["type"] == type && (int)n["id"] == id) return (JsonObject)n;
			return null;
		}

		static readonly string[] Currencies = { "gold", "gem", "karma" };

		// BuyStuff(UID, itemType, itemID, itemCount, currency, [buyKPItem|buyTradeItem]): the good
		// from the karma list or the normal one, paid in its own currency; answers the user data.
		string BuyStuff(Call call)
		{
			Player p = Buyer(call);
			if (p == null) return Error("-2");
			bool karma = call.Text("buyKPItem") == "true";
			JsonObject good = FindGood((JsonArray)shop[karma ? "kpShopContent" : "shopContent"], call.Int("itemType"), call.Int("itemID"));
			if (good == null) return Ok("error_BadRequest");
			int count = call.Int("itemCount");
			if (count < 1) return Ok("error_NumCantBeZero");
			int type = (int)good["type"];
			int id = (int)good["id"];
			if (type == 2 && Math.Max(UnitLimit(p, id), -1) + count > MaxUnitLimit) return Ok("error_BuyingTooMuch");
			int priceType = (int)good["priceType"];
			string coin = priceType == 0 ? "item" : priceType == 1 ? "skill" : Currencies[(int)good["currency"]];
			string error = Pay(p, coin, (int)good["priceID"], (int)good["price"] * count);
			if (error != null) return Ok(error);
			Grant(p, type, id, count);
			return Ok(UserData(p, new List<string>()));
		}

		// BuyStuffs(UID, items:[{type, ID, count}]): the supply skills before a stage, each at its
		// normal shop price, all or nothing.
		string BuyStuffs(Call call)
		{
			Player p = Buyer(call);
			if (p == null) return Error("-2");
			JsonArray items = call.param["items"] as JsonArray;
			if (items == null || items.Count == 0) return Error("error_BadRequest");
			Dictionary<string, int> cost = new Dictionary<string, int>();
			foreach (JsonNode n in items)
			{
				JsonObject good = n == null ? null : FindGood((JsonArray)shop["shopContent"], (int)n["type"], (int)n["ID"]);
				if (good == null || (int)good["priceType"] != -1 || (int)n["count"] < 1) return Error("error_BadRequest");
				string coin = Currencies[(int)good["currency"]];
				int sum;
				cost.TryGetValue(coin, out sum);
				cost[coin] = sum + (int)good["price"] * (int)n["count"];
			}
			foreach (KeyValuePair<string, int> c in cost)
				if (IntOf(p, c.Key) < c.Value) return Error("error_NotEnough_" + c.Key);
			foreach (KeyValuePair<string, int> c in cost) Pay(p, c.Key, 0, c.Value);
			foreach (JsonNode n in items) Grant(p, (int)n["type"], (int)n["ID"], (int)n["count"]);
			return Ok(UserData(p, new List<string>()));
		}

		// ---- activity shop ----

		JsonObject FindZone(int id)
		{
			foreach (JsonNode n in (JsonArray)shop["activityZones"])
				if ((int)n["id"] == id) return (JsonObject)n;
			return null;
		}

		string GetActivityShopList()
		{
			JsonArray zones = new JsonArray();
			foreach (JsonNode n in (JsonArray)shop["activityZones"])
				zones.Add(new JsonObject
				{
					["id"] = (int)n["id"],
					["name"] = (string)n["name"],
					["url"] = server.FileURL + "banner/" + (string)n["banner"],
					["beginTime"] = (string)n["beginTime"],
					["endTime"] = (string)n["endTime"]
				});
			return Ok(zones);
		}

		/// <summary>What the player may still buy of a good: its limit less what they bought (-1: no limit).</summary>
		int Left(Player p, int zone, JsonNode good)
		{
			int limit = (int)good["limit"];
			if (limit < 0) return -1;
			int bought;
			activityBought.TryGetValue((p != null ? p.UID : "") + "/" + zone + "/" + (int)good["shopID"], out bought);
			return Math.Max(0, limit - bought);
		}

		string GetActivityShopItems(Call call)
		{
			JsonObject zone = FindZone(call.Int("activityID"));
			if (zone == null) return Error("error_BadRequest");
			Player p = Caller(call);
			JsonArray goods = new JsonArray();
			foreach (JsonNode n in (JsonArray)zone["items"])
			{
				JsonObject good = (JsonObject)n.DeepClone();
				good["limit"] = Left(p, (int)zone["id"], n);
				goods.Add(good);
			}
			return Ok(goods);
		}

		// BuyActivityItem(UID, activityID, shopID, amount): amount times the good's num, within what
		// is left of its limit, paid in its currency ("gold", "gem", "karma", or "item"/"skill" with
		// currencyID).
		string BuyActivityItem(Call call)
		{
			Player p = Buyer(call);
			if (p == null) return Error("-2");
			JsonObject zone = FindZone(call.Int("activityID"));
			JsonObject good = zone == null ? null : Find((JsonArray)zone["items"], "shopID", call.Int("shopID"));
			if (good == null) return Ok("error_BadRequest");
			int amount = call.Int("amount");
			if (amount < 1) return Ok("error_NumCantBeZero");
			int left = Left(p, (int)zone["id"], good);
			if (left >= 0 && amount > left) return Ok("error_BuyingTooMuch");
			int type = (int)good["shopType"];
			int id = type == 8 ? (int)good["iconID"] : (int)good["id"];
			int num = (int)good["num"] * amount;
			if (type == 2 && Math.Max(UnitLimit(p, id), -1) + num > MaxUnitLimit) return Ok("error_BuyingTooMuch");
			string error = Pay(p, (string)good["currency"], (int)good["currencyID"], (int)good["price"] * amount);
			if (error != null) return Ok(error);
			string key = p.UID + "/" + (int)zone["id"] + "/" + (int)good["shopID"];
			int bought;
			activityBought.TryGetValue(key, out bought);
			activityBought[key] = bought + amount;
			Grant(p, type == 8 ? ObjectOfIcon((string)good["iconType"]) : type, id, num);
			return Ok(UserData(p, new List<string>()));
		}

		static int ObjectOfIcon(string iconType)
		{
			switch ((iconType ?? string.Empty).ToLowerInvariant())
			{
				case "skill": return 1;
				case "unit": return 2;
				case "gold": return 3;
				case "gem": return 4;
				case "weapon": return 9;
			}
			return 0;
		}

		// ---- gems and club ----

		// Purchases made per product (first-purchase bonus): none are ever paid here.
		string GetBuyCounts(Call call)
		{
			JsonObject counts = new JsonObject();
			foreach (KeyValuePair<string, JsonNode> kv in (JsonObject)shop["purchaseData"]) counts[kv.Key] = 0;
			return Ok(counts);
		}

		// The club's daily gift: only while the service runs (clubEndDate after now), once a day.
		string ReceiveClubGifts(Call call)
		{
			Player p = Buyer(call);
			if (p == null) return Error("-2");
			DateTime now = DateTime.Now;
			DateTime end, last;
			string endText = p.userData["clubEndDate"] != null ? p.userData["clubEndDate"].ToString() : null;
			if (string.IsNullOrEmpty(endText) || !DateTime.TryParse(endText, out end) || end <= now) return Error("error_NoClubService");
			string lastText = p.userData["clubLastGetTime"] != null ? p.userData["clubLastGetTime"].ToString() : null;
			if (!string.IsNullOrEmpty(lastText) && DateTime.TryParse(lastText, out last) && last.Date == now.Date) return Error("error_ClubReceived");
			foreach (KeyValuePair<string, JsonNode> kv in (JsonObject)shop["clubGift"])
				p.userData[kv.Key] = IntOf(p, kv.Key) + (int)kv.Value;
			p.userData["clubLastGetTime"] = now.ToString("yyyy-MM-dd HH:mm:ss");
			return Ok("ok");
		}
	}
}
