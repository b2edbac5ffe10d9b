using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// The guild dungeon (GvE) as the player's guild sees it: the zones' state, the damage ranking,
/// the booty lists, and the player's own dungeon battle.
/// The sources do not name its server calls; each is named after the method that makes it. Every
/// reply is a JSON object {"error": code, "msg": caption key, "data": payload}; error 0 is success.
/// A call that does not reach the server ends with error 101, which callers send again.
/// </summary>
public class KnightGuildDungeon
{
	public const int ErrorRetry = 101;

	GuildDungeonData[] dungeonDatas;
	DungeonDamageRankData[] damageRanks;
	BootyLog[] bootyLogs;
	// Booty still to hand out, and the members registered for each booty.
	BootyData[] bootyNums;
	RegisterBootyData[] registerBooties;

	// The zone of the player's running battle, or -1, and the server time its battle ends.
	int curDungeonID = -1;
	long curBattleEndTime;

	public void Clear(bool all)
	{
		curDungeonID = -1;
		curBattleEndTime = 0;
		if (all)
		{
			dungeonDatas = null;
			damageRanks = null;
			bootyLogs = null;
			bootyNums = null;
			registerBooties = null;
		}
	}

	public bool IsInDungeonBattle()
	{
		return curDungeonID >= 0;
	}

	static long NowServerSec()
	{
		return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
	}

	/// <summary>
	/// Seconds left in the player's dungeon battle, never below 0.
	/// </summary>
	public long GetCurBattleLeftTime()
	{
		if (!IsInDungeonBattle()) return 0;
		return Math.Max(0, curBattleEndTime - NowServerSec());
	}

	/// <summary>
	/// Seconds until the first player now fighting in the zone finishes; 0 when nobody is.
	/// </summary>
	public long GetShortPlayerLeftTime(int dungeonID)
	{
		GuildDungeonData data = GetGuildDungeonData(dungeonID);
		if (data == null || data.curPlayersEndTime == null || data.curPlayersEndTime.Length == 0) return 0;
		long now = NowServerSec();
		long shortest = long.MaxValue;
		foreach (long end in data.curPlayersEndTime)
			shortest = Math.Min(shortest, Math.Max(0, end - now));
		return shortest;
	}

	public GuildDungeonDesignData GetCurDungeonDesignDataForBattle()
	{
		if (!IsInDungeonBattle()) return null;
		return ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(curDungeonID);
	}

	public GuildDungeonData GetGuildDungeonData(int dungeonID)
	{
		if (dungeonDatas == null) return null;
		return Array.Find(dungeonDatas, d => d.dungeonID == dungeonID);
	}

	public DungeonDamageRankData[] GetDungeonDamageRankDataList()
	{
		return damageRanks;
	}

	public BootyLog[] GetBootyLogData()
	{
		return bootyLogs;
	}

	public RegisterBootyData[] GetRegisterBootyData(string type, int item)
	{
		if (registerBooties == null) return null;
		return Array.FindAll(registerBooties, r => r.type == type && r.item == item);
	}

	public int GetBootyNum(string type, int item)
	{
		if (bootyNums == null) return 0;
		BootyData booty = Array.Find(bootyNums, b => b.type == type && b.item == item);
		return booty == null ? 0 : booty.amount;
	}

	Dictionary<string, object> BaseParam()
	{
		Dictionary<string, object> param = new Dictionary<string, object>();
		UserDataObject user = ClientData.instance.UserData;
		param.Add("UID", user == null ? string.Empty : user.UID);
		param.Add("guildID", user == null ? string.Empty : user.guildID);
		return param;
	}

	/// <summary>
	/// Sends one call and reads the reply's code and message into kgdro; returns the payload, or
	/// null when the call failed.
	/// </summary>
	IEnumerator Call(string name, Dictionary<string, object> param, KnightGuildDungeonResponseObject kgdro, JsonData[] payload)
	{
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall(name, param, sro);
		while (e.MoveNext())
			yield return e.Current;

		if (sro.IsFailed || string.IsNullOrEmpty(sro.Result))
		{
			kgdro.Done(ErrorRetry, "Net_Error");
			yield break;
		}

		JsonData reply = JsonMapper.ToObject(sro.Result);
		int error = reply.ContainsKey("error") ? Convert.ToInt32(reply["error"].ToString()) : 0;
		string msg = reply.ContainsKey("msg") && reply["msg"] != null ? reply["msg"].ToString() : null;
		if (error == 0 && reply.ContainsKey("data"))
			payload[0] = reply["data"];
		kgdro.Done(error, msg);
	}

	static T Read<T>(JsonData data)
	{
		return data == null ? default(T) : JsonMapper.ToObject<T>(data.ToJson());
	}

	public IEnumerator GetGuildDungeonData(KnightGuildDungeonResponseObject kgdro)
	{
		JsonData[] payload = new JsonData[1];
		IEnumerator e = Call("GetGuildDungeonData", BaseParam(), kgdro, payload);
		while (e.MoveNext())
			yield return e.Current;
		if (kgdro.ErrorCode == 0)
			dungeonDatas = Read<GuildDungeonData[]>(payload[0]);
	}

	public IEnumerator GetGuildDungeonDamageRank(KnightGuildDungeonResponseObject kgdro)
	{
		JsonData[] payload = new JsonData[1];
		IEnumerator e = Call("GetGuildDungeonDamageRank", BaseParam(), kgdro, payload);
		while (e.MoveNext())
			yield return e.Current;
		if (kgdro.ErrorCode == 0)
			damageRanks = Read<DungeonDamageRankData[]>(payload[0]);
	}

	public IEnumerator GetGuildBootyLogs(KnightGuildDungeonResponseObject kgdro)
	{
		JsonData[] payload = new JsonData[1];
		IEnumerator e = Call("GetGuildBootyLogs", BaseParam(), kgdro, payload);
		while (e.MoveNext())
			yield return e.Current;
		if (kgdro.ErrorCode == 0)
			bootyLogs = Read<BootyLog[]>(payload[0]);
	}

	/// <summary>
	/// Reads the booty left ("booty") and the members waiting for it ("register").
	/// </summary>
	public IEnumerator GetGuildBootyNumData(KnightGuildDungeonResponseObject kgdro)
	{
		JsonData[] payload = new JsonData[1];
		IEnumerator e = Call("GetGuildBootyNumData", BaseParam(), kgdro, payload);
		while (e.MoveNext())
			yield return e.Current;
		if (kgdro.ErrorCode == 0 && payload[0] != null)
		{
			bootyNums = payload[0].ContainsKey("booty") ? Read<BootyData[]>(payload[0]["booty"]) : null;
			registerBooties = payload[0].ContainsKey("register") ? Read<RegisterBootyData[]>(payload[0]["register"]) : null;
		}
	}

	/// <summary>
	/// Opens a battle in the zone with a guild team; the reply carries the stage (as CreateStage's
	/// StageCache), which is set up for the Stage scene.
	/// </summary>
	public IEnumerator EnterDungeon(KnightGuildDungeonResponseObject kgdro, int dungeonID, int team)
	{
		Dictionary<string, object> param = BaseParam();
		param.Add("dungeonID", dungeonID);
		param.Add("team", team);
		UserDataObject user = ClientData.instance.UserData;
		if (user != null)
		{
			var userUnits = new Dictionary<string, int[]>();
			userUnits[user.UID] = user.GetKnightGVETeamList(team).ToArray();
			param.Add("userUnits", userUnits);
		}

		JsonData[] payload = new JsonData[1];
		IEnumerator e = Call("EnterDungeon", param, kgdro, payload);
		while (e.MoveNext())
			yield return e.Current;
		if (kgdro.ErrorCode != 0)
			yield break;

		GuildDungeonDesignData design = ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(dungeonID);
		ClientData.instance.stageCache = Read<StageCache>(payload[0]);
		if (design != null)
		{
			QuestPassData.AreaID = design.PVE_quest_id;
			QuestPassData.StageID = design.PVE_stage_id;
		}
		QuestPassData.IsPvP = false;
		QuestPassData.OpenedChest = 0;
		QuestPassData.difficulty = 0;
		if (user != null)
			user.knightGVETeamCurrent = team;
		curDungeonID = dungeonID;
		curBattleEndTime = 0;
	}

	/// <summary>
	/// Marks the battle as started; the reply's data is the server time it ends.
	/// </summary>
	public IEnumerator UpdatePlayerEndTime(KnightGuildDungeonResponseObject kgdro)
	{
		Dictionary<string, object> param = BaseParam();
		param.Add("dungeonID", curDungeonID);
		JsonData[] payload = new JsonData[1];
		IEnumerator e = Call("UpdatePlayerEndTime", param, kgdro, payload);
		while (e.MoveNext())
			yield return e.Current;
		if (kgdro.ErrorCode == 0 && payload[0] != null)
			curBattleEndTime = Convert.ToInt64(payload[0].ToString());
	}

	/// <summary>
	/// Reports the battle's end; the player leaves the dungeon battle once the server accepts it.
	/// </summary>
	public IEnumerator BattleEnd(KnightGuildDungeonResponseObject kgdro, List<StageClearPanel.RemainedHP> hpList, string btLog)
	{
		Dictionary<string, object> param = BaseParam();
		param.Add("dungeonID", curDungeonID);
		param.Add("hpList", hpList);
		param.Add("btLog", btLog);
		JsonData[] payload = new JsonData[1];
		IEnumerator e = Call("BattleEnd", param, kgdro, payload);
		while (e.MoveNext())
			yield return e.Current;
		if (kgdro.ErrorCode != ErrorRetry)
			Clear(false);
	}

	public IEnumerator ReopenGuildDungeon(KnightGuildDungeonResponseObject kgdro, int dungeonID)
	{
		Dictionary<string, object> param = BaseParam();
		param.Add("dungeonID", dungeonID);
		JsonData[] payload = new JsonData[1];
		IEnumerator e = Call("ReopenGuildDungeon", param, kgdro, payload);
		while (e.MoveNext())
			yield return e.Current;
		if (kgdro.ErrorCode == 0 && payload[0] != null)
			dungeonDatas = Read<GuildDungeonData[]>(payload[0]);
	}
}
