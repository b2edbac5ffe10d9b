/*
 * Holds guild arena state received for the client: battle results, the score and defence of both
 * sides, the arena event log and guild chat. KnightGuildArenaData keeps chat and event entries as
 * lists, exposes them as copied arrays, and records the time of the last entry in each. SetNewData
 * merges a newer snapshot into the current one.
 */
using System.Collections.Generic;

public class KnightGuildArenaBattleResult {
	public bool   win;
	public string enemy;
	public int    attackCastleValue;
}

public class AttackInfo {
	public bool beAttacked
	{ get; set; }
	public int  enemyNum
	{ get; set; }
}

public class GuildArenaData {
	public string name { get; set; }
	public int    score { get; set; }
	public int    maxDeffence { get; set; }
	public int    curDeffence { get; set; }
}

public class GuildArenaInfo {

	public ArenaInfoGuild guild { get; set; }
	public ArenaInfoType  type { get; set; }
	public string         mainUser { get; set; }
	public string         subUser { get; set; }
	public int            value { get; set; }
	public long           time { get; set; }
	
	/// <summary>
	/// Two entries match when type, both users, value and time agree. guild is not compared.
	/// </summary>
	public override bool Equals (object obj)
	{
		var other = obj as GuildArenaInfo;
		
		if (other == null) {
			return false;
		}

        return other.type == this.type
            && other.mainUser == this.mainUser
            && other.subUser == this.subUser
            && other.value == this.value
            && other.time == this.time;
    }
}

public class GuildChat {
    public string name { get; set; }
    public string text { get; set; }
    public long time { get; set; }

    /// <summary>
    /// Two chat lines match when name, text and time all agree.
    /// </summary>
    public override bool Equals(object obj) {
        GuildChat other = obj as GuildChat;
        if (other == null) {
            return false;
        }
        return other.name == this.name
            && other.text == this.text
            && other.time == this.time;
    }
}

public class KnightGuildArenaData {
	private const int MaxChatLine 	= 100;
	private const int ManInfoLine 	= 20;
	private List<GuildChat>  guildChatList;
	private List<GuildArenaInfo> guildArenaInfoList;
	private long lastGuildChatTime 		  = 0;
	private long lastGuildArenaInfoTime	  = 0;
	private int  lastguildChatListIdx 	  = -1;
	private int  lastguildArenaInfoListIdx= -1;
	
	public int enemyNum { get; set; }
	public GuildArenaData ourArenaData { get; set; }
	public GuildArenaData enemyArenaData { get; set; }
	public long leftTime { get; set; }

    /// <summary>
    /// Each holds the time of the last element of the most recently set array. Setting an empty
    /// array leaves it unchanged.
    /// </summary>
    public long LastGuildChatTime { get { return lastGuildChatTime; }}
    public long LastGuildArenaInfoTime { get { return lastGuildArenaInfoTime; }}

    public GuildChat[] guildChatArrary {
		// Returns an empty array before any set, and a copy otherwise, so callers cannot change
		// the list through it.
		get { return this.guildChatList == null ? new GuildChat[0] : guildChatList.ToArray(); }
		set {
			// Assigning null throws, because the List constructor rejects a null collection.
			this.guildChatList = new List<GuildChat>(value);
            if (this.guildChatList.Count > 0) {
                this.lastGuildChatTime = this.guildChatList[this.guildChatList.Count - 1].time;
            }
		}
	}
	
	public GuildArenaInfo[] guildArenaInfoArray {
		get { return this.guildArenaInfoList == null ? new GuildArenaInfo[0] : guildArenaInfoList.ToArray(); }
		set {
			this.guildArenaInfoList = new List<GuildArenaInfo>(value);
			if (this.guildArenaInfoList.Count > 0) {
				this.lastGuildArenaInfoTime = this.guildArenaInfoList[this.guildArenaInfoList.Count-1].time;
			}
		}
	}
	
	/// <summary>
	/// enemyNum and leftTime are always overwritten. The two arena data objects are replaced only
	/// when the incoming ones are non-null.
	/// </summary>
	public void SetNewData (KnightGuildArenaData data) {
		this.enemyNum = data.enemyNum;
		this.leftTime = data.leftTime;

		if (data.ourArenaData != null) {
			this.ourArenaData = data.ourArenaData;
		}
		if (data.enemyArenaData != null) {
			this.enemyArenaData = data.enemyArenaData;
		}
		// The getter never returns null, so both arrays are always replaced. An incoming object
		// with no chat empties the chat list but keeps lastGuildChatTime.
		if (data.guildChatArrary != null) {
			this.guildChatArrary = data.guildChatArrary;
		}
		if (data.guildArenaInfoArray != null) {
			this.guildArenaInfoArray = data.guildArenaInfoArray;
		}
	}
}
