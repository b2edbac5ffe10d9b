// Stand-in for the game's server: the players, kept in memory for one run. Seeded from
// Data/Players.json ({UID, publicID, avatar, userData, [notices]} each; each unit held is in the
// library); a new account's user data starts as
// Data/NewUser.json. Shapes are those the client parses: avatar = AvatarObject, userData =
// UserDataObject (LitJson reads them by field name).
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed class Player
	{
		public string UID;
		public string publicID;
		/// <summary>AvatarObject; null until CreateAvatar.</summary>
		public JsonObject avatar;
		/// <summary>UserDataObject.</summary>
		public JsonObject userData;
		public JsonArray notices = new JsonArray();
	}

	public sealed class Players
	{
		readonly Dictionary<string, Player> byUID = new Dictionary<string, Player>();
		int nextID = 30001;

		public static Players Load()
		{
			Players players = new Players();
			foreach (JsonNode seed in Files.ReadArray("Players.json"))
			{
				Player p = players.Create((string)seed["UID"]);
				if (seed["publicID"] != null) p.publicID = (string)seed["publicID"];
				if (seed["avatar"] is JsonObject avatar) p.avatar = (JsonObject)avatar.DeepClone();
				if (seed["userData"] is JsonObject data)
					foreach (KeyValuePair<string, JsonNode> kv in data) p.userData[kv.Key] = kv.Value == null ? null : kv.Value.DeepClone();
				p.userData["publicID"] = p.publicID;
				if (p.userData["units"] is JsonArray units)
					foreach (JsonNode u in units) if (u != null) Commands.AddToLibrary(p, (int)u["id"]);
				StartGuildTeams(p.userData);
				if (seed["notices"] is JsonArray notices) p.notices = (JsonArray)notices.DeepClone();
			}
			return players;
		}

		/// <summary>Each empty GvE and GvG team (knightGVETeam, knightGVGTeam) starts with the leader of the
		/// normal team (its current team's first member), as UserDataObject's guild team lists are read
		/// from entry 0.</summary>
		public static void StartGuildTeams(JsonObject userData)
		{
			int current = userData["teamCurrent"] == null ? 0 : (int)userData["teamCurrent"];
			if (!(userData["team"] is JsonObject team) || !(team["t" + current] is JsonArray members) || members.Count == 0) return;
			foreach (string key in new[] { "knightGVETeam", "knightGVGTeam" })
				if (userData[key] is JsonObject teams)
					foreach (KeyValuePair<string, JsonNode> kv in teams)
						if (kv.Value is JsonArray guildTeam && guildTeam.Count == 0) guildTeam.Add(members[0].DeepClone());
		}

		public Player Get(string uid)
		{
			Player p;
			return uid != null && byUID.TryGetValue(uid, out p) ? p : null;
		}

		public IEnumerable<Player> All { get { return byUID.Values; } }

		/// <summary>A new account without an avatar; a fresh id when uid is null.</summary>
		public Player Create(string uid)
		{
			if (uid == null)
			{
				while (byUID.ContainsKey(nextID.ToString())) nextID++;
				uid = (nextID++).ToString();
			}
			Player p = new Player();
			p.UID = uid;
			p.publicID = "P" + uid;
			p.userData = Files.ReadObject("NewUser.json");
			p.userData["UID"] = uid;
			p.userData["publicID"] = p.publicID;
			p.notices = (JsonArray)Files.ReadObject("Lists.json")["notices"].DeepClone();
			byUID[uid] = p;
			return p;
		}

		public Player FindByAvatarName(string name)
		{
			foreach (Player p in byUID.Values)
				if (p.avatar != null && string.Equals((string)p.avatar["name"], name, StringComparison.Ordinal)) return p;
			return null;
		}
	}
}
