// Stand-in for the game's server: the raid calls besides the room calls of Commands.cs (a raid
// area's bosses and points, the raid buffs on sale, a member's unit for the room, the members'
// buffs, buying a buff with gems, the host's start, a continue after a lost raid, the raid rank).
// Seed data: Data/Raid.json (bosses by area, buffs, continue price, seeded players' raid points).
// A player's raid buffs ([{id, endTime}]) and raid points are kept in the record's user data
// ("raidBuffs", "raidPoint").
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject raidRules;

		string AnswerRaid(string name, Call call)
		{
			switch (name)
			{
				case "AcquireRaidData": return AcquireRaidData(call);
				case "UpdatingRaidBuffList": return Ok(RaidRules()["buffs"].DeepClone());
				case "UseRoomUnit": return UseRoomUnit(call);
				case "GetRaidBuffArr": return GetRaidBuffArr(call);
				case "BuyRaidBuff": return BuyRaidBuff(call);
				case "StartStage": return StartStage(call);
				case "ContinueRaid": return ContinueRaid(call);
				case "GetRaidRank": return GetRaidRank(call);
			}
			return null;
		}

		JsonObject RaidRules()
		{
			if (raidRules != null) return raidRules;
			raidRules = Files.ReadObject("Raid.json");
			// The seeded players' raid points, once.
			if (raidRules["points"] is JsonObject points)
				foreach (KeyValuePair<string, JsonNode> kv in points)
				{
					Player p = players.Get(kv.Key);
					if (p != null && p.userData["raidPoint"] == null) p.userData["raidPoint"] = new JsonObject { ["point"] = (int)kv.Value, ["rank"] = 0 };
				}
			return raidRules;
		}

		// RaidDataObject[] of the area; none for an area without raids.
		string AcquireRaidData(Call call)
		{
			JsonNode bosses = RaidRules()["bosses"][call.Int("areaID").ToString()];
			return Ok(bosses == null ? new JsonArray() : bosses.DeepClone());
		}

		/// <summary>The caller's room, or null when there is none or the caller is not in it.</summary>
		Room CallersRoom(Call call)
		{
			Room r = server.Rooms.Get(call.Text("roomUID"));
			return r != null && r.sequence.Contains(call.uid) ? r : null;
		}

		// The member's unit for the room: empty on success, a caption key when the unit is not the
		// caller's; an unknown room is an error (the client leaves the room).
		string UseRoomUnit(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			Room r = CallersRoom(call);
			if (r == null) return Error("error_RoomNotFound");
			int unitID = call.Int("unitID");
			if (OwnedUnit(p, unitID) == null) return Ok("error_NoSelectUnit");
			lock (server.Rooms) r.usedUnits[p.UID] = unitID;
			return Ok(string.Empty);
		}

		static JsonObject OwnedUnit(Player p, int unitID)
		{
			if (p.userData["units"] is JsonArray units)
				foreach (JsonNode u in units)
					if (u != null && (int)u["id"] == unitID) return (JsonObject)u;
			return null;
		}

		static JsonArray RaidBuffs(Player p)
		{
			if (!(p.userData["raidBuffs"] is JsonArray buffs)) p.userData["raidBuffs"] = buffs = new JsonArray();
			return buffs;
		}

		// List<RaidBuffCache>: each known member's buffs.
		string GetRaidBuffArr(Call call)
		{
			JsonArray list = new JsonArray();
			foreach (string uid in call.Texts("UIDArr"))
			{
				Player p = players.Get(uid);
				if (p != null) list.Add(new JsonObject { ["UID"] = uid, ["raidBuffs"] = RaidBuffs(p).DeepClone() });
			}
			return Ok(list);
		}

		JsonObject RaidBuffRule(int id)
		{
			foreach (JsonNode b in (JsonArray)RaidRules()["buffs"])
				if (b != null && (int)b["id"] == id) return (JsonObject)b;
			return null;
		}

		// PurchaseingBuffRes {raidBuffs, gem, msg}: buffNum times the buff's time for its price in
		// gems, added to what is left of it; msg is the caption key of a refusal.
		string BuyRaidBuff(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			JsonObject rule = RaidBuffRule(call.Int("buffID"));
			int num = call.Int("buffNum");
			int gem = p.userData["gem"] == null ? 0 : (int)p.userData["gem"];
			string msg = string.Empty;
			if (rule == null || !(bool)rule["Active"] || num <= 0) msg = "error_BadRequest";
			else if (gem < (int)rule["price"] * num) msg = "error_NotEnough_gem";
			else
			{
				gem -= (int)rule["price"] * num;
				p.userData["gem"] = gem;
				JsonArray buffs = RaidBuffs(p);
				JsonObject own = null;
				foreach (JsonNode b in buffs)
					if (b != null && (int)b["id"] == (int)rule["id"]) own = (JsonObject)b;
				if (own == null) buffs.Add(own = new JsonObject { ["id"] = (int)rule["id"] });
				DateTime end = DateTime.Now;
				if (own["endTime"] != null && DateTime.TryParse((string)own["endTime"], out DateTime left) && left > end) end = left;
				own["endTime"] = end.AddSeconds((int)rule["effectTime"] * num).ToString("s");
			}
			return Ok(new JsonObject { ["raidBuffs"] = RaidBuffs(p).DeepClone(), ["gem"] = gem, ["msg"] = msg });
		}

		// The host starts the room's stage; only the host of an existing room may.
		string StartStage(Call call)
		{
			Room r = CallersRoom(call);
			if (r == null) return Error("error_RoomNotFound");
			if (r.hostID != call.uid) return Error("error_BadRequest");
			return Ok("ok");
		}

		// ContinueRaidResult {msg, gem, roomData}: the continueNum-th continue costs that many times
		// the continue price in gems; the room counts it.
		string ContinueRaid(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			Room r = CallersRoom(call);
			if (r == null) return Error("error_RoomNotFound");
			int gem = p.userData["gem"] == null ? 0 : (int)p.userData["gem"];
			int num = Math.Max(1, call.Int("continueNum"));
			int price = (int)RaidRules()["continuePrice"] * num;
			if (gem < price) return Ok(new JsonObject { ["msg"] = "error_NotEnough_gem", ["gem"] = gem, ["roomData"] = r.ToJson(string.Empty) });
			gem -= price;
			p.userData["gem"] = gem;
			lock (server.Rooms) r.continueNum = num;
			return Ok(new JsonObject { ["msg"] = string.Empty, ["gem"] = gem, ["roomData"] = r.ToJson(string.Empty) });
		}

		static int RaidPoints(Player p)
		{
			return p.userData["raidPoint"] is JsonObject rp && rp["point"] != null ? (int)rp["point"] : 0;
		}

		// RaidPoint {point, rank}: rank 1 is the most points; a player without points has none
		// (an empty answer, which the client shows as no rank).
		string GetRaidRank(Call call)
		{
			RaidRules();
			Player p = Caller(call);
			if (p == null) return Error("-2");
			if (!(p.userData["raidPoint"] is JsonObject)) return Ok(string.Empty);
			int mine = RaidPoints(p), rank = 1;
			foreach (Player o in players.All)
				if (o != p && o.userData["raidPoint"] is JsonObject && RaidPoints(o) > mine) rank++;
			return Ok(new JsonObject { ["point"] = mine, ["rank"] = rank });
		}
	}
}
