/*
 * Keeps the client side of a guild-versus-guild arena: each public coroutine calls one server
 * endpoint, updates cached state, and reports the outcome on a KnightGuildArenaResponseObject that
 * the caller polls through IsDone. Countdowns pair a server-reported time with the
 * Time.realtimeSinceStartup moment it arrived, so they keep running locally between requests.
 * RepairCastle, SendChat, AskArenaEnd and the reset branch of ToFaceGuildAttack read kgArenaData
 * directly, so a successful AskServer must come first. AskTeamCoolDown fills the cooldown table
 * that CheckTeamCanUse consults before ToFaceGuildAttack, AttackEnemyGuild and RepairCastle send
 * anything. Clear resets the cached state, empties rather than drops the cooldown table, and
 * leaves members as it is.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class KnightGuildArena
{
    /// <summary>
    /// Latest arena snapshot, null until the first successful AskServer; while it is null the
    /// getters below return 0, -1, null or an empty array instead of reading it.
    /// </summary>
    KnightGuildArenaData kgArenaData = null;
    //client 接收的時間, 用來判斷是否還在CoolDown時間
    float clientCdReciveTime = 0;
    //Server 傳回的時間, 用來判斷是否還在CoolDown
    long cdUseServerTime = 0;

    //開始搶攻時, Client的時間, 預防用戶切換到其他畫面, 導致时间出现错误
    float clientAttackWaitTime = 0;
    //Server傳回的搶攻開始時間, 及等待時間
    long attackUseServerTime = 0;
    /// <summary>
    /// End of the attack wait in server time; GetClientAttackWaitLeftTime subtracts
    /// attackUseServerTime from it to get the wait length.
    /// </summary>
    long attackWaitEndTime = 0;

    //已方情報獲取的時間
    float clientAfterAskTime = 0;

    //玩家狀態(等待，搶攻化)
    private ArenaPlayerState state = ArenaPlayerState.None;

    //正在攻打的隊伍
    private int curAttackTeam = 0;
    //是否進入遊玩狀態
    private bool enterBattle = false;

    /// <summary>
    /// Cooldown end time per team, keyed "gt" plus the team number (team 2 gives "gt2"), on the
    /// same clock as cdUseServerTime; AskTeamCoolDown replaces it whole and ResetArenaTeamCD
    /// removes single entries.
    /// </summary>
    private Dictionary<string, int> teamCoolDown { get; set; }

    /// <summary>
    /// Filled by AskArenaEnd once the server reports the arena has ended.
    /// </summary>
    private string[] members { get; set; }
    
    public bool CheckInActivity()
    {
        return true;
    }

    public int EnemyNum()
    {
        return kgArenaData == null ? 0 : kgArenaData.enemyNum;
    }

    /// <summary>
    /// Counts down locally: the snapshot's leftTime minus the seconds since that snapshot arrived,
    /// floored at 0 and truncated. For example, leftTime 300 read 40.6 s ago gives 259. Returns -1
    /// before any snapshot, which is distinct from 0 meaning time is up.
    /// </summary>
    public long GetArenaLeftTime()
    {
        return kgArenaData == null ? -1 : (long)Mathf.Max(0, kgArenaData.leftTime - (Time.realtimeSinceStartup - this.clientAfterAskTime));
    }

    public GuildArenaData GetOurArenaData()
    {
        return kgArenaData == null ? null : kgArenaData.ourArenaData;
    }

    public GuildArenaData GetEnemyArenaData()
    {
        return kgArenaData == null ? null : kgArenaData.enemyArenaData;
    }

    /// <summary>
    /// Returns a fresh empty array rather than null before the first snapshot, so callers can
    /// iterate without a check.
    /// </summary>
    public GuildChat[] GetRecentChatData()
    {
        return kgArenaData == null ? new GuildChat[0] : kgArenaData.guildChatArrary;
    }

    public GuildArenaInfo[] GetRecentArenaInfoData()
    {
        return kgArenaData == null ? new GuildArenaInfo[0] : kgArenaData.guildArenaInfoArray;
    }

    public long GetLastChatTime()
    {
        return kgArenaData == null ? 0 : kgArenaData.LastGuildChatTime;
    }

    public long GetLastArenaInfoTime()
    {
        return kgArenaData == null ? 0 : kgArenaData.LastGuildArenaInfoTime;
    }

    public bool IsAttacking()
    {
        return this.state == ArenaPlayerState.Attacking;
    }

    /// <summary>
    /// True only after a battle stage was entered while the server still reports a non-None state;
    /// GvGBattleEnd clears enterBattle and ends this.
    /// </summary>
    public bool IsBattling()
    {
        return this.enterBattle && this.state != ArenaPlayerState.None;
    }

    /// <summary>
    /// The wait length as the server saw it (endTime minus serverTime) less whole seconds elapsed
    /// locally since the reply. For example, endTime 1000, serverTime 970 and 12.7 s elapsed give
    /// 18. Before any AttackEnemyGuild reply all stored values are 0, so the difference is negative
    /// and the result is 0.
    /// </summary>
    public long GetClientAttackWaitLeftTime()
    {
        long wastTime = (long)(Time.realtimeSinceStartup - this.clientAttackWaitTime);
        return (long)Mathf.Max(0, attackWaitEndTime - this.attackUseServerTime - wastTime);
    }

    /// <summary>
    /// Reports no cooldown when no table is loaded or it is empty; otherwise maps the team number
    /// to its "gt" key.
    /// </summary>
    public long GetClientCoolDownLeftTime(int team)
    {
        if(this.teamCoolDown == null || this.teamCoolDown.Count < 1) {
            return 0;
        }

        string teamString = string.Format("gt{0}", team);

        return GetClientCoolDownLeftTime(teamString);
    }

    /// <summary>
    /// The server-side remaining cooldown minus whole seconds since AskTeamCoolDown's reply,
    /// floored at 0. For example, end 500, server time 440 and 25 s elapsed give 35. Callers must
    /// make sure teamCoolDown is set, as the int overload and CheckTeamCanUse do.
    /// </summary>
    public long GetClientCoolDownLeftTime(string team)
    {
        long serverRecordTime = GetServerCoolDownTotalLeftTime(team);
        long cliernRecordTime = (long)(Time.realtimeSinceStartup - this.clientCdReciveTime);

        return (long)Mathf.Max(0, serverRecordTime - cliernRecordTime);
    }

    public long GetServerCoolDownTotalLeftTime(int team)
    {
        if(this.teamCoolDown == null || this.teamCoolDown.Count < 1) {
            return 0;
        }

        string teamString = string.Format("gt{0}", team);

        return GetServerCoolDownTotalLeftTime(teamString);
    }

    /// <summary>
    /// Remaining cooldown as of the server reply, ignoring local elapsed time. A team missing from
    /// the table has none and returns 0.
    /// </summary>
    public long GetServerCoolDownTotalLeftTime(string team)
    {
        if(this.teamCoolDown.ContainsKey(team)) {
            return (long)Mathf.Max(0, this.teamCoolDown[team] - this.cdUseServerTime);
        }

        return 0;
    }


    /// <summary>
    /// A team is usable when no cooldowns are loaded at all, which includes the emptied table left
    /// by Clear, or when its locally counted cooldown has reached 0.
    /// </summary>
    public bool CheckTeamCanUse(int team)
    {
        if(this.teamCoolDown == null || this.teamCoolDown.Count < 1) {
            return true;
        }

        string teamString = string.Format("gt{0}", team);

        return GetClientCoolDownLeftTime(teamString) <= 0;
    }

    /// <summary>
    /// Every countdown anchor goes back to 0 along with the snapshot, so the time getters fall back
    /// to their empty-state results.
    /// </summary>
    public void Clear()
    {
        this.kgArenaData = null;

        this.clientCdReciveTime = 0;
        this.cdUseServerTime = 0;

        this.clientAttackWaitTime = 0;
        this.attackUseServerTime = 0;
        this.attackWaitEndTime = 0;

        this.clientAfterAskTime = 0;

        this.state = ArenaPlayerState.None;

        this.curAttackTeam = 0;
        this.enterBattle = false;

        if(this.teamCoolDown != null) {
            this.teamCoolDown.Clear();
        }
    }

    /// <summary>
    /// The first call sends no parameters. Later calls send the newest chat and info timestamps and
    /// our score. The first reply becomes the snapshot, and later replies are merged into it
    /// through SetNewData.
    /// </summary>
    public IEnumerator AskServer(KnightGuildArenaResponseObject kgao)
    {
       
        long lastChatTime = GetLastChatTime();
        long lastArenaInfoTime = GetLastArenaInfoTime();

        Dictionary<string, object> param = new Dictionary<string, object>();
        if(this.kgArenaData != null)
        {
            param.Add("chatTime", lastChatTime);
            param.Add("infoTime", lastArenaInfoTime);
            
            param.Add("ourScore", this.kgArenaData.ourArenaData.score);
        }

        ServerResponseObject sro = new ServerResponseObject();
        // Runs the request coroutine inline and forwards each yielded value, so the outer
        // coroutine waits on the same frames; sro holds the reply once the loop ends.
        IEnumerator e = ServerUtil.RESTCall("AskKightsGuildArena", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            string json = sro.Result;
            if (this.kgArenaData == null) {
                this.kgArenaData = LitJson.JsonMapper.ToObject<KnightGuildArenaData>(json);
            } else {
                KnightGuildArenaData data = LitJson.JsonMapper.ToObject<KnightGuildArenaData>(json);
                this.kgArenaData.SetNewData(data);
            }

            // The snapshot is restamped on every success, so GetArenaLeftTime counts from this
            // reply.
            this.clientAfterAskTime = Time.realtimeSinceStartup;

            kgao.Done();
        }
        else
        {
            // Error bodies arrive as Base64-encoded UTF-8 JSON. They are decoded here and then
            // parsed into a ClientMsgObject by Done(string).
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    public IEnumerator AskTeamCoolDown(KnightGuildArenaResponseObject kgao)
    {
        Dictionary<string, object> param = new Dictionary<string, object>();

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("AskArenaTeamCoolDown", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);

            // The "cooldown" object is re-serialized and mapped to a team-key to end-time table.
            // Server time and the local receive moment are stored together because
            // GetClientCoolDownLeftTime needs both.
            this.teamCoolDown = JsonMapper.ToObject<Dictionary<string, int>>(jsonData["cooldown"].ToJson());
            this.cdUseServerTime = Convert.ToInt32(jsonData["servertime"].ToString());
            this.clientCdReciveTime = Time.realtimeSinceStartup;
            
            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    public IEnumerator AskBattleResult(KnightGuildArenaResponseObject kgao)
    {
        Dictionary<string, object> param = new Dictionary<string, object>();

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("AskArenaBattleResult", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            // The parsed result reaches the caller as Args[0], with no message object, so Success
            // reads true.
            KnightGuildArenaBattleResult resultData = LitJson.JsonMapper.ToObject<KnightGuildArenaBattleResult>(sro.Result);

            kgao.Done(null, resultData);
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    /// <summary>
    /// Refuses locally, without a request, while the team is cooling down. On success it records
    /// the server's state and the attacking team, loads any master-data table sent with the reply,
    /// then creates the battle stage through CreateStage using that team's GVG unit list.
    /// </summary>
    public IEnumerator ToFaceGuildAttack(KnightGuildArenaResponseObject kgao, int team)
    {
        if(!CheckTeamCanUse(team)) {
            kgao.Done(ShowMsgObject("GVGTeamCoolDown"));
            yield break;
        }

        Dictionary<string, object> param = new Dictionary<string, object>();

        string teamString = string.Format("gt{0}", team);
        param.Add("team", teamString);

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("ToFaceGuildAttack", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);

            state = (ArenaPlayerState)Convert.ToInt32(jsonData["state"].ToString());
            curAttackTeam = team;

            // The reply's questID is sent to CreateStage as region and its stageID as questID;
            // QuestPassData keeps the same mapping through AreaID and StageID.
            int questID = Convert.ToInt16(jsonData["questID"].ToString());
            int stageID = Convert.ToInt16(jsonData["stageID"].ToString());
            
            WebMasterData masterData = LitJson.JsonMapper.ToObject<WebMasterData>(jsonData["masterData"].ToJson());
            // The table arrives Base64-encoded. It is added to LocalDatabase before
            // ForceLoadQuests, so the quest load reads the updated table.
            if(masterData != null) //如果有更新主表资料
            {
                string md = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(masterData.data));

                //資料更新 (MasterData)
                LocalDatabase.AddTable(masterData.path, md);
                //預先讀取關卡主資料
                QuestObject.ForceLoadQuests(questID);
            }

            // enterBattle is set before CreateStage, and each failure path below sets it back to
            // false.
            enterBattle = true;

            var userUnits = new Dictionary<string, int[]>();
            userUnits[ClientData.instance.UserData.UID] = ClientData.instance.UserData.GetKnightGVGTeamList(this.curAttackTeam).ToArray();

            Dictionary<string, object> param2 = new Dictionary<string, object>();
            ServerResponseObject sro2 = new ServerResponseObject();
            param2.Add("UID", ClientData.instance.UserData.UID);
            param2.Add("region", questID);
            param2.Add("questID", stageID);
            param2.Add("difficulty", 0);
            param2.Add("userUnits", userUnits);
            IEnumerator e2 = ServerUtil.RESTCall("CreateStage", param2, sro2);
            while (e2.MoveNext())
            {
                yield return e2.Current;
            }
            if(sro2.IsFailed)
            {
                enterBattle = false;

                // In this method, errors are passed as a message object. ArenaBattleMatch instead
                // passes its errors in Args.
                kgao.Done(ShowMsgObject("CreateStage Failed!"));
                yield break;
            }
            // CreateStage can succeed at the transport level yet return a plain-text code. These
            // two codes map to caption keys and are shown as messages.
            if(sro2.Result == "not_enough_ap" || sro2.Result == "incorrect_time")
            {
                //體力不足 or 時間錯誤
                string errorMsgKey = "NotEnoughAP";
                if(sro2.Result == "incorrect_time")
                    errorMsgKey = "error_errorIncorrectTime";

                enterBattle = false;

                kgao.Done(ShowMsgObject(errorMsgKey));
                yield break;
            }

            //以下功能為了檢查是否有無效之處理
            if(!sro2.Result.StartsWith("{"))
            {
                // Any other reply that is not a JSON object is passed on as the message text
                // itself.
                enterBattle = false;

                kgao.Done(ShowMsgObject(sro2.Result));
                yield break;
            }

            //加载敌方单位 集成
            ClientData.instance.stageCache = LitJson.JsonMapper.ToObject<StageCache>(sro2.Result);

            // Sets up the non-PvP stage at difficulty 0 with no chests opened;
            // knightGVGTeamCurrent records which team entered.
            QuestPassData.StageID = stageID;
            QuestPassData.AreaID = questID;
            QuestPassData.IsPvP = false;
            QuestPassData.OpenedChest = 0;
            QuestPassData.difficulty = 0;

            ClientData.instance.UserData.knightGVGTeamCurrent = curAttackTeam;

            // Args[0] is true on this path.
            kgao.Done(null, enterBattle);
        }
        else
        {
            // The error is parsed here rather than in Done(string) because IsResetData is checked
            // first. A reset zeroes the cached enemy count, which requires kgArenaData to be
            // loaded.
            ClientMsgObject cmo = LitJson.JsonMapper.ToObject<ClientMsgObject>(Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result)));
            if(cmo.IsResetData) {
                kgArenaData.enemyNum = 0;
            }

            kgao.Done(cmo);
        }
    }

    /// <summary>
    /// Wraps a caption key or raw text in a ClientMsgObject flagged to be shown. ToMessage later
    /// looks msg up through Caption.Get.
    /// </summary>
    private static ClientMsgObject ShowMsgObject(string msg)
    {
        ClientMsgObject cmObj = new ClientMsgObject();
        cmObj.msg = msg;
        cmObj.SetShowMsgAct();
        return cmObj;
    }

    /// <summary>
    /// Starts an attack wait rather than a battle. It stores the state, the team, and the server's
    /// endTime and serverTime, paired with the local receive moment that
    /// GetClientAttackWaitLeftTime uses.
    /// </summary>
    public IEnumerator AttackEnemyGuild(KnightGuildArenaResponseObject kgao, int team)
    {
        if(!CheckTeamCanUse(team)) {
            kgao.Done(ShowMsgObject("GVGTeamCoolDown"));
            yield break;
        }

        Dictionary<string, object> param = new Dictionary<string, object>();

        string teamString = string.Format("gt{0}", team);
        param.Add("team", teamString);

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("AttackEnemyGuild", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);

            state = (ArenaPlayerState)Convert.ToInt32(jsonData["state"].ToString());
            this.curAttackTeam = team;

            attackWaitEndTime = Convert.ToInt32(jsonData["endTime"].ToString());
            attackUseServerTime = Convert.ToInt32(jsonData["serverTime"].ToString());
            
            clientAttackWaitTime = Time.realtimeSinceStartup;
            
            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    /// <summary>
    /// The reply body is the repair amount. It is added to our current defence and capped at
    /// maxDeffence, so 80 + 30 with a maximum of 100 gives 100.
    /// </summary>
    public IEnumerator RepairCastle(KnightGuildArenaResponseObject kgao, int team)
    {
        if(!CheckTeamCanUse(team)) {
            kgao.Done(ShowMsgObject("GVGTeamCoolDown"));
            yield break;
        }

        Dictionary<string, object> param = new Dictionary<string, object>();

        string teamString = string.Format("gt{0}", team);
        param.Add("team", teamString);

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("RepairCastle", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            int value = Convert.ToInt16(sro.Result);

            kgArenaData.ourArenaData.curDeffence = Mathf.Min(kgArenaData.ourArenaData.curDeffence + value, kgArenaData.ourArenaData.maxDeffence);
            
            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    /// <summary>
    /// Sends the newest known chat time with the text and merges the reply into the snapshot, so
    /// kgArenaData must already be loaded. clientAfterAskTime is left unchanged.
    /// </summary>
    public IEnumerator SendChat(KnightGuildArenaResponseObject kgao, string text)
    {
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("text", text);
        param.Add("chatTime", GetLastChatTime());

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("SendChat", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            KnightGuildArenaData data = LitJson.JsonMapper.ToObject<KnightGuildArenaData>(sro.Result);
            kgArenaData.SetNewData(data);

            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    /// <summary>
    /// Takes no team and uses curAttackTeam, which the last ToFaceGuildAttack or AttackEnemyGuild
    /// set. When the server answers enter false, it finishes with Args[0] false. Stage creation
    /// mirrors ToFaceGuildAttack, but failures come back as a string in Args[0] with no message
    /// object, so Success stays true and callers must check the type of Args[0].
    /// </summary>
    public IEnumerator ArenaBattleMatch(KnightGuildArenaResponseObject kgao)
    {
        Dictionary<string, object> param = new Dictionary<string, object>();

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("AskEnterArenaBattle", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);

            enterBattle = Convert.ToBoolean(jsonData["enter"].ToString());
            if(!enterBattle) {
                kgao.Done(null, enterBattle);
                yield break;
            }

            int questID = Convert.ToInt16(jsonData["questID"].ToString());
            int stageID = Convert.ToInt16(jsonData["stageID"].ToString());

            // Mapping is skipped when the reply has no masterData entry; otherwise the same table
            // load and quest preload as ToFaceGuildAttack follows.
            if(jsonData["masterData"] != null) //如果有更新主表資料
            {
                WebMasterData masterData = LitJson.JsonMapper.ToObject<WebMasterData>(jsonData["masterData"].ToJson());
                if(masterData != null) {
                    string md = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(masterData.data));

                    //資料更新 (MasterData)
                    LocalDatabase.AddTable(masterData.path, md);
                    //預先讀取關卡主資料
                    QuestObject.ForceLoadQuests(questID);
                }
            }

            var userUnits = new Dictionary<string, int[]>();
            userUnits[ClientData.instance.UserData.UID] = ClientData.instance.UserData.GetKnightGVGTeamList(this.curAttackTeam).ToArray();

            Dictionary<string, object> param2 = new Dictionary<string, object>();
            ServerResponseObject sro2 = new ServerResponseObject();
            param2.Add("UID", ClientData.instance.UserData.UID);
            param2.Add("region", questID);
            param2.Add("questID", stageID);
            param2.Add("difficulty", 0);
            param2.Add("userUnits", userUnits);
            IEnumerator e2 = ServerUtil.RESTCall("CreateStage", param2, sro2);
            while (e2.MoveNext())
            {
                yield return e2.Current;
            }
            if(sro2.IsFailed)
            {
                enterBattle = false;

                // Unlike ToFaceGuildAttack, which wraps errors in a shown message object, this
                // path returns the error as a plain string in Args[0].
                kgao.Done(null, "CreateStage Failed!");
                yield break;
            }
            if(sro2.Result == "not_enough_ap" || sro2.Result == "incorrect_time")
            {
                //體力不足 or 時間錯誤
                string errorMsgKey = "NotEnoughAP";
                if(sro2.Result == "incorrect_time")
                    errorMsgKey = "error_errorIncorrectTime";

                enterBattle = false;

                kgao.Done(null, errorMsgKey);
                yield break;
            }

            //以下功能為了檢查是否有無效之處理
            if(!sro2.Result.StartsWith("{"))
            {
                // Unknown plain-text replies are looked up through Caption.Get here, so Args[0]
                // carries caption text rather than a key.
                string caption = Caption.Get(sro2.Result);

                enterBattle = false;

                kgao.Done(null, caption);
                yield break;
            }

            //加载敌方单位 集成
            ClientData.instance.stageCache = LitJson.JsonMapper.ToObject<StageCache>(sro2.Result);

            QuestPassData.StageID = stageID;
            QuestPassData.AreaID = questID;
            QuestPassData.IsPvP = false;
            QuestPassData.OpenedChest = 0;
            QuestPassData.difficulty = 0;

            ClientData.instance.UserData.knightGVGTeamCurrent = curAttackTeam;

            kgao.Done(null, enterBattle);
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    //更新HP, 寄送Log
    public IEnumerator GvGBattleEnd(KnightGuildArenaResponseObject kgao, List<StageClearPanel.RemainedHP> hpList, string btLog)
    {
        // Sends the remaining HP list and battle log. The reply's state replaces the local one and
        // enterBattle is cleared, so IsBattling turns false.
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("hpList", hpList);
        param.Add("btLog", btLog);

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("GvGBattleEnd", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);

            state = (ArenaPlayerState)Convert.ToInt32(jsonData["state"].ToString());
            enterBattle = false;
            
            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    /// <summary>
    /// Does no local cooldown check. On success only this team's entry is removed, so
    /// CheckTeamCanUse treats the team as free at once while other teams keep their times.
    /// </summary>
    public IEnumerator ResetArenaTeamCD(KnightGuildArenaResponseObject kgao, int team)
    {
        Dictionary<string, object> param = new Dictionary<string, object>();

        string teamString = string.Format("gt{0}", team);
        param.Add("team", teamString);

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("ResetArenaTeamCD", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            if(this.teamCoolDown != null) {
                this.teamCoolDown.Remove(string.Format("gt{0}", team));
            }

            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }

    }

    /// <summary>
    /// Reports only success or the decoded error and changes no local state.
    /// </summary>
    public IEnumerator EnterArena(KnightGuildArenaResponseObject kgao)
    {
        Dictionary<string, object> param = new Dictionary<string, object>();

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("EnterGuildArena", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    public IEnumerator AskArenaEnd(KnightGuildArenaResponseObject kgao)
    {
        Dictionary<string, object> param = new Dictionary<string, object>();

        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("AskArenaEnd", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);

            // A leftTime above 0 means the arena has not ended yet. A new KnightGuildArenaData
            // carrying only that time goes to SetNewData, and the receive moment is restamped so
            // GetArenaLeftTime resyncs.
            long leftTime = Convert.ToInt32(jsonData["leftTime"].ToString());
            if(leftTime > 0) {
                // 還沒到結束時間
                KnightGuildArenaData data = new KnightGuildArenaData();
                data.leftTime = leftTime;

                kgArenaData.SetNewData(data);
                this.clientAfterAskTime = Time.realtimeSinceStartup;
                kgao.Done();
                yield break;
            }

            // Reached only when leftTime is 0 or less; the final member list is stored.
            this.members = LitJson.JsonMapper.ToObject<string[]>(jsonData["members"].ToJson());

            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }

    /// <summary>
    /// When the player is not in the Attacking state, it skips the request and reports success
    /// straight away.
    /// </summary>
    public IEnumerator LeaveArenaAfterAttack(KnightGuildArenaResponseObject kgao)
    {
        if(!IsAttacking()) {
            kgao.Done();
            yield break;
        }

        Dictionary<string, object> param = new Dictionary<string, object>();
        
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("LeaveGuildArena", param, sro);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (!sro.IsFailed)
        {
            kgao.Done();
        }
        else
        {
            string error = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(sro.Result));
            kgao.Done(error);
        }
    }
}


/// <summary>
/// Result carrier that the calling code polls. IsDone flips when any Done overload runs. With no
/// ClientMsgObject, the flags read as success with nothing to show, reload, reset or retry. Args
/// carries extra results such as a battle result, the enterBattle flag or an error string.
/// </summary>
public class KnightGuildArenaResponseObject
{
    ClientMsgObject clientMsgObject;

    public KnightGuildArenaResponseObject()
    {
        this.IsDone = false;
    }

    public object[] Args { get; private set; }
    public bool IsDone { get; private set; }
    public bool Success { get { return this.clientMsgObject == null ? true : this.clientMsgObject.IsSuccess; } }
    public bool ShowMsg { get { return this.clientMsgObject == null ? false : this.clientMsgObject.IsShowMsg; } }
    public bool ReloadData { get { return this.clientMsgObject == null ? false : this.clientMsgObject.IsReloadData; } }
    public bool ResetData { get { return this.clientMsgObject == null ? false : this.clientMsgObject.IsResetData; } }
    public bool Retry { get { return this.clientMsgObject == null ? false : this.clientMsgObject.IsRetrySendServer; } }
    /// <summary>
    /// Looks msg up through Caption.Get and formats it with the message's args; it is empty when
    /// there is no message object.
    /// </summary>
    public string ToMessage {
        get {
            return this.clientMsgObject == null ? string.Empty : string.Format(Caption.Get(clientMsgObject.msg), clientMsgObject.args);
        }
    }

    public void Done()
    {
        this.IsDone = true;
    }

    /// <summary>
    /// Parses the decoded server error JSON into the message object; Args is left as it was.
    /// </summary>
    public void Done(string json)
    {
        this.clientMsgObject = LitJson.JsonMapper.ToObject<ClientMsgObject>(json);
        this.IsDone = true;
    }

    /// <summary>
    /// A null cobj with args reports success together with a payload; a non-null cobj carries the
    /// message plus any extra values.
    /// </summary>
    public void Done(ClientMsgObject cobj, params object[] args)
    {
        this.clientMsgObject = cobj;
        this.Args = args;
        this.IsDone = true;
    }
}
