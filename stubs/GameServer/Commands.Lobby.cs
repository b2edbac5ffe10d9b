// Stand-in for the game's server: the lobby's housekeeping calls (themes, AP recovery, settings,
// gift codes, account transfer, push data, the login-reward calendar). Seed data: Data/Lobby.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed partial class Commands
	{
		JsonObject lobbyData;
		/// <summary>Gift codes each player has used, by UID.</summary>
		readonly Dictionary<string, HashSet<string>> usedGiftCodes = new Dictionary<string, HashSet<string>>();
		/// <summary>Transfer codes handed out, code → UID.</summary>
		readonly Dictionary<string, string> transferCodes = new Dictionary<string, string>();
		/// <summary>Push settings (ClientData.PushDataObject) by UID.</summary>
		readonly Dictionary<string, JsonObject> pushData = new Dictionary<string, JsonObject>();

		string AnswerLobby(string name, Call call)
		{
			switch (name)
			{
				case "GetThemesState": return GetThemesState(call);
				case "ChangeThemes": return ChangeThemes(call);
				case "UseItem": return UseAPPotion(call);
				case "UseGemToRecoveryAP": return UseGemToRecoveryAP(call);
				case "ChangeAvatarName": return ChangeAvatarName(call);
				case "GetSpecialGift": return GetSpecialGift(call);
				case "GetTransferID": return GetTransferID(call);
				case "SetTransferAccount": return SetTransferAccount(call);
				case "GetPushData": return GetPushData(call);
				case "SetPushData": return SetPushData(call);
				case "GetDailyRewardList": return Ok(Lobby()["dailyRewards"].DeepClone());
			}
			return null;
		}

		JsonObject Lobby()
		{
			if (lobbyData == null) lobbyData = Files.ReadObject("Lobby.json");
			return lobbyData;
		}

		// The login calendar's reward of the player's day (loginRewardCounter, from 1; a day past the
		// 28 regular ones is the bonus, the calendar's last entry), as the calendar lists it.
		void GiveDailyReward(Player p)
		{
			JsonArray days = (JsonArray)Lobby()["dailyRewards"];
			int day = IntOf(p, "loginRewardCounter");
			if (day < 1 || days.Count == 0) return;
			JsonNode reward = days[Math.Min(Math.Min(day, 29), days.Count) - 1];
			Grant(p, (int)reward["type"], (int)reward["id"], (int)reward["amount"]);
		}

		string LobbyUID(Call call)
		{
			string uid = call.Text("UID");
			return string.IsNullOrEmpty(uid) ? call.uid : uid;
		}

		// ---- themes ----

		JsonArray LobbyThemes(Player p)
		{
			JsonArray owned = p.userData["themesState"] as JsonArray;
			if (owned == null || owned.Count == 0)
				p.userData["themesState"] = owned = (JsonArray)Lobby()["starterThemes"].DeepClone();
			return owned;
		}

		string GetThemesState(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			return Ok(LobbyThemes(p).DeepClone());
		}

		// ChangeThemesResult: the new lobby id and its scene path, or result "error" with a caption key.
		string ChangeThemes(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			int id = call.Int("themesID");
			JsonObject result = new JsonObject { ["UID"] = p.UID, ["lobbyID"] = (int?)p.userData["lobbyID"] ?? 0, ["lobbyGOPath"] = (string)p.userData["lobbyGOPath"] ?? string.Empty };
			bool owned = false;
			foreach (JsonNode t in LobbyThemes(p))
				if (t != null && (int)t["id"] == id) owned = true;
			JsonNode row = null;
			foreach (JsonNode t in StaticRows("Themes.txt"))
				if (t != null && (int)t["id"] == id) row = t;
			if (!owned || row == null)
			{
				result["result"] = "error";
				result["errorCode"] = "error_themes_notObtained";
				return Ok(result);
			}
			p.userData["lobbyID"] = id;
			p.userData["lobbyGOPath"] = (string)row["path"];
			result["lobbyID"] = id;
			result["lobbyGOPath"] = (string)row["path"];
			result["result"] = "ok";
			result["errorCode"] = string.Empty;
			return Ok(result);
		}

		// ---- AP ----

		// The AP limit as the client counts it (UserDataObject.GetAPMax): the level-info limit at
		// the highest level of the player's own (main) units, a level worked out from the exp.
		static int LobbyAPMax(Player p)
		{
			JsonArray levels = StaticRows("LevelInfo.txt");
			JsonArray unitRows = StaticRows("Unit.txt");
			int best = 1;
			if (p.userData["units"] is JsonArray units)
				foreach (JsonNode u in units)
				{
					if (u == null) continue;
					int id = (int)u["id"];
					if (id < 0 || id >= 2000) continue;
					int curve = 0;
					foreach (JsonNode r in unitRows)
						if (r != null && (int)r["id"] == id && r["curveExp"] != null) curve = (int)r["curveExp"];
					best = Math.Max(best, LobbyLevel(levels, curve, u["exp"] == null ? 0 : (int)u["exp"]));
				}
			foreach (JsonNode l in levels)
				if (l != null && (int)l["Level"] == best) return (int)l["apLimit"];
			return 0;
		}

		// UnitObject.GetLevel: the last level whose summed exp the unit has reached, at most 90.
		static int LobbyLevel(JsonArray levels, int curve, int exp)
		{
			int need = 0;
			for (int lv = 1; lv <= 90; lv++)
			{
				if (lv > 1)
				{
					JsonNode row = null;
					foreach (JsonNode l in levels)
						if (l != null && (int)l["Level"] == lv - 1) row = l;
					if (row == null || !(row["expType"] is JsonArray e) || curve >= e.Count) return lv - 1;
					need += (int)e[curve];
				}
				if (need > exp) return lv - 1;
			}
			return 90;
		}

		static void LobbySetAP(Player p, double ap)
		{
			p.userData["AP"] = ap.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		// A potion used ("use") fills the AP up to the limit; other items and "ask" are other parts' business.
		string UseAPPotion(Call call)
		{
			int itemID = call.Int("itemID");
			bool potion = false;
			foreach (JsonNode n in (JsonArray)Lobby()["apPotions"])
				if (n != null && (int)n == itemID) potion = true;
			if (!potion || call.Text("type") != "use") return null;
			Player p = players.Get(LobbyUID(call));
			if (p == null) return Error("-2");
			int count = Math.Max(1, call.Int("count"));
			JsonObject held = null;
			if (p.userData["items"] is JsonArray items)
				foreach (JsonNode i in items)
					if (i != null && (int)i["id"] == itemID) held = (JsonObject)i;
			if (held == null || (int)held["num"] < count) return Ok("error_NotEnough_item");
			int max = LobbyAPMax(p);
			if (AP(p) >= max) return Ok("error_APFull");
			held["num"] = (int)held["num"] - count;
			LobbySetAP(p, max);
			return Ok(UserData(p, new List<string>()));
		}

		string UseGemToRecoveryAP(Call call)
		{
			Player p = players.Get(LobbyUID(call));
			if (p == null) return Error("-2");
			int max = LobbyAPMax(p);
			if (AP(p) >= max) return Ok("error_APFull");
			int cost = (int)Lobby()["apGemCost"];
			int gem = p.userData["gem"] == null ? 0 : (int)p.userData["gem"];
			if (gem < cost) return Ok("error_NotEnough_gem");
			p.userData["gem"] = gem - cost;
			LobbySetAP(p, max);
			return Ok(UserData(p, new List<string>()));
		}

		// ---- settings ----

		string ChangeAvatarName(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			if (p.avatar == null) return Error("error_NoAvatar");
			string name = (call.Text("avatarName") ?? string.Empty).Trim(' ', '\u3000', '\t');
			if (name.Length == 0 || name.Length > NameLimit || name.IndexOfAny(new[] { '[', ']', '\n', '\r', '"', '\\' }) >= 0)
				return Error("error_InvalidAvatarName");
			Player other = players.FindByAvatarName(name);
			if (other != null && other != p) return Ok("error_DuplicateName");
			p.avatar["name"] = name;
			p.avatar["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			return Ok(p.avatar.DeepClone());
		}

		// A gift (serial) code: its gems/gold go to the player once. Success is an empty result
		// (the client shows "Success" when the result names no caption).
		string GetSpecialGift(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			string code = (call.Text("code") ?? string.Empty).Trim();
			JsonObject gift = Lobby()["giftCodes"] is JsonObject codes ? codes[code] as JsonObject : null;
			if (gift == null) return Ok("error_GiftCodeInvalid");
			HashSet<string> used;
			if (!usedGiftCodes.TryGetValue(p.UID, out used)) usedGiftCodes[p.UID] = used = new HashSet<string>();
			if (!used.Add(code)) return Ok("error_GiftCodeUsed");
			foreach (KeyValuePair<string, JsonNode> kv in gift)
				p.userData[kv.Key] = (p.userData[kv.Key] == null ? 0 : (int)p.userData[kv.Key]) + (int)kv.Value;
			return Ok(string.Empty);
		}

		// ---- account transfer ----

		string GetTransferID(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			foreach (KeyValuePair<string, string> kv in transferCodes)
				if (kv.Value == p.UID) return Ok(kv.Key);
			string code;
			Random random = new Random();
			do code = random.Next(10000000, 99999999).ToString(); while (transferCodes.ContainsKey(code));
			transferCodes[code] = p.UID;
			return Ok(code);
		}

		// TransferAcc: the account's UID and code 0, or code 1 for a wrong code. A code is used once.
		string SetTransferAccount(Call call)
		{
			string code = (call.Text("transferID") ?? string.Empty).Trim();
			string uid;
			if (code.Length == 0 || !transferCodes.TryGetValue(code, out uid) || players.Get(uid) == null)
				return Ok(new JsonObject { ["UID"] = string.Empty, ["code"] = 1 });
			transferCodes.Remove(code);
			return Ok(new JsonObject { ["UID"] = uid, ["code"] = 0 });
		}

		// ---- push ----

		JsonObject LobbyPush(Player p)
		{
			JsonObject push;
			if (!pushData.TryGetValue(p.UID, out push))
				pushData[p.UID] = push = new JsonObject { ["PushID"] = string.Empty, ["isEnablePush"] = false, ["isPushSetToServer"] = false };
			return push;
		}

		string GetPushData(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			return Ok(LobbyPush(p).DeepClone());
		}

		// The client sends its setting as JSON text; the server keeps it as sent.
		string SetPushData(Call call)
		{
			Player p = Caller(call);
			if (p == null) return Error("-2");
			JsonObject sent;
			try
			{
				sent = JsonNode.Parse(call.Text("pushData") ?? string.Empty) as JsonObject;
			}
			catch (Exception)
			{
				sent = null;
			}
			if (sent == null) return Error("error_BadRequest");
			JsonObject push = LobbyPush(p);
			push["PushID"] = sent["PushID"] == null ? string.Empty : sent["PushID"].ToString();
			push["isEnablePush"] = sent["isEnablePush"] != null && (bool)sent["isEnablePush"];
			push["isPushSetToServer"] = sent["isPushSetToServer"] != null && (bool)sent["isPushSetToServer"];
			return Ok(push.DeepClone());
		}
	}
}
