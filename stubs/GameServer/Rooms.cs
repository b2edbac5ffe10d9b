// Stand-in for the game's server: raid rooms, shared by the REST room calls (CreateRoom, JoinRoom,
// GetRoom, ListRooms in Commands.cs) and the raid room channel (RaidChannel.cs). A room's JSON is
// SocketUtil.RoomObject's shape. Room UIDs are "RoomUID<n>": the client shows and searches by the
// number after that 7-letter prefix (RaidCard.Setup, RaidSearchPage.SearchRoom).
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed class Room
	{
		public string roomUID;
		public string hostID;
		public int areaID;
		public int questID;
		public int difficulty;
		public string description = string.Empty;
		public string createdAt;
		public int continueNum;
		/// <summary>Connected to the raid channel.</summary>
		public List<string> member = new List<string>();
		/// <summary>Joined over REST, not yet connected.</summary>
		public List<string> wait = new List<string>();
		public List<string> sequence = new List<string>();
		public Dictionary<string, int> usedUnits = new Dictionary<string, int>();

		public JsonObject ToJson(string code)
		{
			JsonObject o = new JsonObject();
			o["roomUID"] = roomUID;
			o["hostID"] = hostID;
			o["areaID"] = areaID;
			o["questID"] = questID;
			o["description"] = description;
			o["code"] = code ?? string.Empty;
			o["createdAt"] = createdAt;
			o["continueNum"] = continueNum;
			JsonObject m = new JsonObject();
			foreach (string uid in member) m[uid] = new JsonObject();
			o["member"] = m;
			JsonObject w = new JsonObject();
			foreach (string uid in wait) w[uid] = new JsonObject();
			o["wait"] = w;
			JsonArray s = new JsonArray();
			foreach (string uid in sequence) s.Add(uid);
			o["sequence"] = s;
			JsonObject u = new JsonObject();
			foreach (KeyValuePair<string, int> kv in usedUnits) u[kv.Key] = kv.Value;
			o["usedUnits"] = u;
			return o;
		}
	}

	public sealed class Rooms
	{
		/// <summary>Players a room holds (co-op raids are up to 4).</summary>
		public const int Capacity = 4;

		readonly Dictionary<string, Room> byUID = new Dictionary<string, Room>();
		int next = 1;

		public Room Create(string hostUID, int areaID, int questID, int difficulty, string description)
		{
			lock (this)
			{
				Room r = new Room();
				r.roomUID = "RoomUID" + (next++);
				r.hostID = hostUID;
				r.areaID = areaID;
				r.questID = questID;
				r.difficulty = difficulty;
				r.description = description ?? string.Empty;
				r.createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
				r.wait.Add(hostUID);
				r.sequence.Add(hostUID);
				byUID[r.roomUID] = r;
				return r;
			}
		}

		public Room Get(string roomUID)
		{
			lock (this)
			{
				Room r;
				return roomUID != null && byUID.TryGetValue(roomUID, out r) ? r : null;
			}
		}

		public List<Room> List(int areaID, int questID, int difficulty)
		{
			lock (this)
			{
				List<Room> found = new List<Room>();
				foreach (Room r in byUID.Values)
					if (r.areaID == areaID && r.questID == questID && r.difficulty == difficulty) found.Add(r);
				return found;
			}
		}

		/// <summary>Adds uid to the room's waiting list; answers the refusal code, or "" when joined.</summary>
		public string Join(Room r, string uid)
		{
			lock (this)
			{
				if (r.sequence.Contains(uid)) return string.Empty;
				if (r.sequence.Count >= Capacity) return "error_RoomFull";
				r.wait.Add(uid);
				r.sequence.Add(uid);
				return string.Empty;
			}
		}

		/// <summary>Drops uid from the room as the clients do locally; the room goes when nobody is left.</summary>
		public void Leave(Room r, string uid)
		{
			lock (this)
			{
				r.member.Remove(uid);
				r.wait.Remove(uid);
				r.sequence.Remove(uid);
				r.usedUnits.Remove(uid);
				if (r.hostID == uid && r.sequence.Count > 0) r.hostID = r.sequence[0];
				if (r.sequence.Count == 0) byUID.Remove(r.roomUID);
			}
		}
	}
}
