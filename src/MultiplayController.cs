/*
 * Runs a co-op stage over a socket room. Command batches, stage snapshots and tactic signals are
 * sent as JSON strings with a key prefix on one shared custom "cmd" event, and OnCmd sorts them by
 * prefix into a command queue, a sync queue or an on-screen flag. CmdExecLoop is the only reader
 * of the command queue. It replays each batch through the StageCmdExecutor, passes the turn token
 * to the batch's target player, and moves AI-controlled allies once every player unit has acted.
 * The host tracks per-player heartbeats and turn timers, and it kicks players that go silent or
 * forces their turn to end. SetupUIDLists must run before StartCmdLoop, because the loop, the
 * heartbeat check and the kick code index lists sized from the initial roster.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using LitJson;

/// <summary>
/// Singleton component that GetInstance creates on demand. Awake builds the executor and the flags,
/// and OnEnable/OnDisable attach and detach the socket handlers.
/// </summary>
public class MultiplayController : MonoBehaviour {

    /// <summary>
    /// Runs each StageCommand of an accepted batch; when nothing is assigned, Awake creates one on
    /// its own GameObject.
    /// </summary>
    public StageCmdExecutor cmdExecutor;

    /// <summary>
    /// Snapshot of identity and turn state taken when constructed; it reads the live singleton, so
    /// it only works where GetInstance returns an instance, that is in a co-op scene.
    /// </summary>
    public class DebugInfo {
        public DebugInfo() {
            MultiplayController ctrl = GetInstance();
            myUID = ClientData.instance.UserData.UID;
            hostUID = ctrl.hostUID;
            tokenUID = ctrl.tokenHolderUID;
            currentTurn = ctrl.sc.gameState.CurrentTurn.ToString();
        }
        public string myUID = string.Empty;
        public string hostUID = string.Empty;
        public string tokenUID = string.Empty;
        public string currentTurn = string.Empty;
    }

    /// <summary>
    /// CountDown is the local player's own think timer and HostCountDown is the host's longer timer
    /// on the current token holder; both share countDownStartTime, so only one runs at a time.
    /// </summary>
    enum CountDownState {
        Inactive,
        CountDown,
        HostCountDown,
    }

    /// <summary>
    /// Sent as an int in TacticComm.type and turned into the caption key "TComm_" plus that int;
    /// DisplayComm drops Ignore.
    /// </summary>
    public enum TacticCommType {
        Ignore,
        GoingToward,
        ComeToHere,
        AttackingHere,
        ComeAttackHere,
        HelpMe,
        IllHelpYou,
        NeedSupport,
        Supporting,
    }

    /// <summary>
    /// Per-unit part of a stage snapshot, matched back to live units by initIdx; the parameterless
    /// constructor is the one used when JSON is read back.
    /// </summary>
    public class UnitSyncInfo {
        public int initIdx;
        public int hp;
        public Point pos;

        public UnitSyncInfo() {
            initIdx = -1;
            hp = -1;
            pos = new Point();
        }

        /// <summary>
        /// For a null unit the early return leaves initIdx and hp at 0 and pos null, because only
        /// field defaults apply on this path.
        /// </summary>
        public UnitSyncInfo(Unit u) {
            if(u == null) return;
            initIdx = u.initIdx;
            // HP is cast to int here, and CheckConsistency and SyncStage cast the live value the
            // same way before comparing.
            hp = (int)u.HP;
            pos = u.gridPos;
        }
    }

    /// <summary>
    /// Whole-stage snapshot: turn is the turn count, rIdx the BattleLogic random index, and units
    /// holds one entry per unit in sc.Units order, which CheckConsistency relies on.
    /// </summary>
    public class StageSyncInfo {
        public int sn;
        public int turn;
        public int rIdx;
        public List<UnitSyncInfo> units;
    }

    /// <summary>
    /// An x or y below zero means no map target, so DisplayComm shows the popup but places no flag.
    /// </summary>
    public class TacticComm {
        public int type;
        public string UID = string.Empty;
        public int x = -1;
        public int y = -1;
    }

    /// <summary>
    /// Clients beat every 8 seconds and the host treats a gap over 22 seconds as a lost player, so
    /// two beats can be missed before the third gap triggers a kick.
    /// </summary>
    static float heartBeatPeriod = 8f;
    static float heartBeatThreshold = 22f;

    /// <summary>
    /// Socket custom-event channel; OnEnable enables it and registers the handlers, OnDisable turns
    /// it off.
    /// </summary>
    private CustomAction custom = new CustomAction();

    private SceneController sc;
    /// <summary>
    /// Index of the next batch in cmdQueue; batches are never removed, so cmdIdx equal to
    /// cmdQueue.Count means everything received has been handled.
    /// </summary>
    private int cmdIdx = 0;

    private List<PlayerCmdBatch> cmdQueue = new List<PlayerCmdBatch>();

    /// <summary>
    /// Snapshots received from other clients; SyncStage and CheckConsistency only ever read the
    /// last entry.
    /// </summary>
    private List<StageSyncInfo> syncQueue = new List<StageSyncInfo>();

    /// <summary>
    /// Minimum seconds SyncStage waits after it starts before it applies a snapshot.
    /// </summary>
    private float syncTimeThreshold = 10f;

    /// <summary>
    /// This client's index in the roster, set by SetupUIDLists and sent as the heartbeat payload;
    /// -1 until then or if the local UID is not in the room.
    /// </summary>
    public int playerSN = -1;
    /// <summary>
    /// UIDs of players still loading; OnWait adds and removes them, AllStartWaiting refills the
    /// list from the roster.
    /// </summary>
    private List<string> playerOnHalt;
    /// <summary>
    /// Roster as it stood at setup. It never shrinks, so an SN stays a valid index into it,
    /// playerConnected and lastBeatTime after players leave playerUIDs.
    /// </summary>
    private List<string> initPlayerUIDs;
    /// <summary>
    /// Players still in turn rotation; disconnects remove entries, ReviveAllUID adds connected ones
    /// back.
    /// </summary>
    public List<string> playerUIDs = new List<string>();
    public List<string> deadPlayerUIDs = new List<string>();
    /// <summary>
    /// Parallel to initPlayerUIDs; StartCmdLoop fills it, and kicks and disconnects set a slot to
    /// false so the host stops checking that heartbeat.
    /// </summary>
    private List<bool> playerConnected;
    /// <summary>
    /// UID of the player whose batch is expected next; CmdExecLoop accepts batches only from this
    /// player or from the host.
    /// </summary>
    public string tokenHolderUID = string.Empty;
    public string hostUID = string.Empty;
    public GameState.Turn turn;
    /// <summary>
    /// Host-side time of each SN's last heartbeat. StartCmdLoop seeds every slot with now plus 10
    /// seconds, so the first kick cannot come before about 10 + 22 = 32 seconds.
    /// </summary>
    private List<float> lastBeatTime;

    /// <summary>
    /// A token holder gets thinkTimeThres seconds, and the host waits thinkTimeThres +
    /// hostTimerThres, 45 + 20 = 65 seconds, so the holder's own timeout normally fires first.
    /// </summary>
    public float thinkTimeThres = 45f;
    public float hostTimerThres = 20f;
    float countDownStartTime = 0f;
    CountDownState countDownState = CountDownState.Inactive;
    
    /// <summary>
    /// Timeouts are checked on every sixth player-turn frame: the counter is compared before its
    /// post-increment, so values 0 through 5 pass before it resets.
    /// </summary>
    int frameSkipCounter = 0;
    int frameSkipPeriod = 5;
    
    /// <summary>
    /// Set when CmdExecLoop starts, so a second start of the loop exits at once.
    /// </summary>
    bool cmdListening = false;
    /// <summary>
    /// True while a received command runs, exposed as CmdDontRec.
    /// </summary>
    bool cmdIsExecuting = false;
    
    /// <summary>
    /// True while SyncStage runs; it blocks a second SyncStage and pauses CmdExecLoop.
    /// </summary>
    bool syncing = false;

    /// <summary>
    /// One flag object per prefab path. DisplayComm picks the flag by the sender's index in
    /// playerUIDs.
    /// </summary>
    List<GameObject> commFlags = new List<GameObject>();
    static string[] commFlagPrefabPaths = new string[] {
        "Misc/CommFlag00",
        "Misc/CommFlag01",
        "Misc/CommFlag02",
        "Misc/CommFlag03",
    };
    /// <summary>
    /// Time of the last comm sent. Starting at -10 with a 5 second cooldown means the first
    /// SendComm always passes, since realtimeSinceStartup plus 10 is never below 5.
    /// </summary>
    float commTimer = -10f;
    float commCDSec = 5f;
    
    /// <summary>
    /// Set only by GetInstance.
    /// </summary>
    static MultiplayController _instance = null;

    /// <summary>
    /// Prefixes put in front of the JSON on the shared cmd event so OnCmd can tell command batches,
    /// sync snapshots and tactic comms apart.
    /// </summary>
    static string cmdKeyStr {
        get { return "_CMd_"; }
    }
    static string syncKeyStr {
        get { return "_syNC_"; }
    }
    static string commKeyStr {
        get { return "_COmm_"; }
    }

    /// <summary>
    /// Event names that OnEnable binds to handlers and Sending uses to send; the handler and the
    /// sender must use the same name.
    /// </summary>
    static string talkMsgStr {
        get { return "_talk"; }
    }
    static string cmdMsgStr {
        get { return "_cmd"; }
    }
    static string beatMsgStr {
        get { return "_beat"; }
    }
    static string kickMsgStr {
        get { return "_kicked"; }
    }
    static string waitMsgStr {
        get { return "_wAIt"; }
    }
    static string retryMsgStr {
        get { return "_REtrY"; }
    }

    /// <summary>
    /// SNs index initPlayerUIDs, so they stay stable after disconnects; an sn outside the roster
    /// throws from the list indexer.
    /// </summary>
    public string UIDFromSN(int sn) {
        return initPlayerUIDs[sn];
    }

    /// <summary>
    /// Returns -1 for a UID that was not in the roster at setup.
    /// </summary>
    public int SNFromUID(string uid) {
        return initPlayerUIDs.FindIndex(str => str == uid);
    }

    /// <summary>
    /// Clears the dead list and appends every still-connected roster UID to playerUIDs in SN order.
    /// </summary>
    public void ReviveAllUID() {
        deadPlayerUIDs.Clear();
        for(int i = 0; i < initPlayerUIDs.Count; i++) {
            if(!playerConnected[i]) continue;
            playerUIDs.Add(initPlayerUIDs[i]);
        }
    }

    /// <summary>
    /// Falls back to the host when nobody is left in rotation.
    /// </summary>
    public string GetFirstAvailableUID() {
        if(playerUIDs.Count == 0) return hostUID;
        return playerUIDs[0];
    }

    /// <summary>
    /// Steps one place forward in playerUIDs through MiscUtilities.WrapInt with the list count as
    /// bound; an unknown UID is logged and the host is returned.
    /// </summary>
    public string GetNextPlayerUID(string currentUID) {
        int idx = playerUIDs.FindIndex(uid => uid == currentUID);
        if(idx < 0) {
            Log("Player UID " + currentUID + " invalid!", "red");
            return hostUID;
        }
        idx = MiscUtilities.WrapInt(idx + 1, playerUIDs.Count, 0);
        return playerUIDs[idx];
    }

    /// <summary>
    /// True while the UID is still in the turn rotation.
    /// </summary>
    public bool IsAvailableUID(string currentUID, int team = 0) {
        return playerUIDs.Contains(currentUID);
    }

    /// <summary>
    /// Scans through MiscUtilities.WrapInt starting at the current player's own slot (i starts at
    /// 0). It stops at the first player whose unit is on the given team, not yet acted and alive.
    /// If nobody qualifies, the result is the last slot examined, not the current player.
    /// </summary>
    public string GetNextAvailableUID(string currentUID, int team = 0) {
        int idx = playerUIDs.FindIndex(uid => uid == currentUID);
        if(idx < 0) {
            Log("Player UID " + currentUID + " invalid!", "red");
            return hostUID;
        }
        int nextIdx = 0;
        for(int i = 0; i < playerUIDs.Count; i++) {
            nextIdx = MiscUtilities.WrapInt(idx + i, playerUIDs.Count, 0);
            // Only the first unit owned by each player is considered.
            var playerUnit = sc.Units.Find(u => u.ownerUID == playerUIDs[nextIdx]);
            if(playerUnit != null && playerUnit.Team == team && (playerUnit.IsActived == false) && (int)playerUnit.HP > 0) break;
        }
        return playerUIDs[nextIdx];
    }

    /// <summary>
    /// Holding the token, not the turn phase, decides this; IsPlayerTurn checks the phase.
    /// </summary>
    public bool IsMyTurn() {
        return tokenHolderUID == ClientData.instance.UserData.UID;
    }

    public bool IsPlayerTurn() {
        return sc.gameState.CurrentTurn == (int)GameState.Turn.Player;
    }

    public bool IsHosting() {
        return ClientData.instance.UserData.UID == hostUID;
    }

    /// <summary>
    /// Creates the controller on a fresh GameObject, and only in a co-op scene; anywhere else it
    /// returns null, so callers need a co-op scene.
    /// </summary>
    public static MultiplayController GetInstance() {
        if(_instance == null && SceneController.GetInstance().IsCoOp) {
            GameObject go = new GameObject("MultiplayCtrl");
            _instance = go.AddComponent<MultiplayController>();
        }
        return _instance;
    }

    /// <summary>
    /// Each flag prefab is instantiated, parked far above the map and disabled until DisplayComm
    /// moves and shows it; flags already in the list are destroyed before the new ones are made.
    /// </summary>
    void Awake() {
        if(cmdExecutor == null) {
            GameObject go = new GameObject("CmdExec");
            cmdExecutor = go.AddComponent<StageCmdExecutor>();
        }
        sc = SceneController.GetInstance();
        if(commFlags == null) commFlags = new List<GameObject>();
        commFlags.ForEach(go => Destroy(go));
        for(int i = 0; i < commFlagPrefabPaths.Length; i++) {
            GameObject go = Instantiate(Resources.Load(commFlagPrefabPaths[i])) as GameObject;
            go.transform.position = new Vector3(0f, 5000f, 0f);
            commFlags.Add(go);
            go.SetActive(false);
        }
        // Emptied here and sized to the roster by StartCmdLoop. The host check in Update walks
        // lastBeatTime and indexes playerConnected with the same index, so the two must stay the
        // same length.
        playerConnected = new List<bool>();
        lastBeatTime = new List<float>();
    }

    void Start() {

    }

    /// <summary>
    /// Handlers are attached here and detached in OnDisable, so they only fire while the component
    /// is enabled.
    /// </summary>
    void OnEnable() {
        SocketUtil.AddAction("disconnect", OnDisconnect);
        SocketUtil.AddAction("disconnectRoom", OnSomeoneDisconnect);
        custom.Enable(true);
        custom.Add(talkMsgStr, OnTalk);
        custom.Add(cmdMsgStr, OnCmd);
        custom.Add(beatMsgStr, OnHeartBeat);
        custom.Add(waitMsgStr, OnWait);
        custom.Add(kickMsgStr, OnKicked);
        custom.Add(retryMsgStr, OnRetry);
    }

    /// <summary>
    /// The whole cmdQueue, including batches not yet run, is saved as JSON to MPCmdList.js; a
    /// serialise or save failure is only logged. The socket is closed after the handlers are
    /// detached.
    /// </summary>
    void OnDisable() {
        if(cmdIdx < cmdQueue.Count) {
            Debug.LogWarning("Command being discarded...");
        }
        StopCoroutine("CmdExecLoop");
        try {
            string s = JsonMapper.ToJson(cmdQueue);
            LocalFileHandler.instance.Save(s, "MPCmdList.js");
        } catch(Exception e) {
            Debug.LogError(e.Message);
        }
        SocketUtil.RemoveAction("disconnect", OnDisconnect);
        SocketUtil.RemoveAction("disconnectRoom", OnSomeoneDisconnect);
        custom.Enable(false);
        SocketUtil.Close();
    }

    /// <summary>
    /// Receives every gameplay packet, and a sender's own packets can arrive here too, which
    /// CmdExecLoop then skips. Batches and snapshots are only queued here and are run later by
    /// CmdExecLoop and SyncStage; comms are shown at once. A message with none of the three
    /// prefixes is dropped without a log.
    /// </summary>
    void OnCmd(SocketUtil.SocketResponse res) {
        Dictionary<string, string> data = JsonMapper.ToObject<Dictionary<string, string>>(res.result);
        string msg = string.Empty;
        if(!data.TryGetValue("msg", out msg)) {
            Log("msg not found!!", "red");
            return;
        }
        if(msg.StartsWith(cmdKeyStr)) {
            msg = msg.Remove(0, cmdKeyStr.Length);
            PlayerCmdBatch cmds = JsonMapper.ToObject<PlayerCmdBatch>(msg);
            cmdQueue.Add(cmds);
        } else if(msg.StartsWith(syncKeyStr)) {
            msg = msg.Remove(0, syncKeyStr.Length);
            StageSyncInfo info = JsonMapper.ToObject<StageSyncInfo>(msg);
            syncQueue.Add(info);
        } else if(msg.StartsWith(commKeyStr)) {
            msg = msg.Remove(0, commKeyStr.Length);
            TacticComm comm = JsonMapper.ToObject<TacticComm>(msg);
            DisplayComm(comm);
            Log(msg, "orange");
        }
    }

    /// <summary>
    /// Only the host tracks heartbeats. The payload is the sender's SN and must parse as an int
    /// inside the roster.
    /// </summary>
    void OnHeartBeat(SocketUtil.SocketResponse res) {
        if(!IsHosting()) return;
        Dictionary<string, string> data = JsonMapper.ToObject<Dictionary<string, string>>(res.result);
        string msg = string.Empty;
        if(!data.TryGetValue("msg", out msg)) {
            Debug.LogWarning("msg not found!!");
            return;
        }
        int idx;
        if(!int.TryParse(msg, out idx) || initPlayerUIDs == null || idx < 0 || idx >= initPlayerUIDs.Count) {
            Debug.LogWarning("bad beat msg!!");
            return;
        }
        string heartUID = UIDFromSN(idx);
        // If the list was never made, four slots are created, each marked as just beaten; any SN
        // beyond the list is rejected below.
        if(lastBeatTime == null) {
            lastBeatTime = new List<float>();
            lastBeatTime.Add(Time.realtimeSinceStartup);
            lastBeatTime.Add(Time.realtimeSinceStartup);
            lastBeatTime.Add(Time.realtimeSinceStartup);
            lastBeatTime.Add(Time.realtimeSinceStartup);
        }
        if(idx >= lastBeatTime.Count) {
            Debug.LogWarning("bad beat msg!!");
            return;
        }
        lastBeatTime[idx] = Time.realtimeSinceStartup;
    }

    void OnTalk(SocketUtil.SocketResponse res) {
        Dictionary<string, string> data = JsonMapper.ToObject<Dictionary<string, string>>(res.result);
        string msg = string.Empty;
        if(!data.TryGetValue("msg", out msg)) {
            Debug.LogWarning("msg not found!!");
            return;
        }
        
        Log(msg, "yellow");
    }

    /// <summary>
    /// Every client receives the kick broadcast. The kicked client closes its socket, and every
    /// client marks that SN as disconnected so the host stops checking its heartbeat.
    /// </summary>
    void OnKicked(SocketUtil.SocketResponse res) {
        Dictionary<string, string> data = JsonMapper.ToObject<Dictionary<string, string>>(res.result);
        string msg = string.Empty;
        if(!data.TryGetValue("msg", out msg)) {
            Debug.LogWarning("msg not found!!");
            return;
        }
        int idx = int.Parse(msg);
        if(idx == playerSN) {
            SocketUtil.Close();
            Log("Y U kick me...", "red");
        }
        if(idx >= initPlayerUIDs.Count || idx < 0) {
            Log("Nobody were kicked", "red"); 
            return;
        }
        playerConnected[idx] = false;
    }

    /// <summary>
    /// The kick goes out as the SN in text and is handled by OnKicked on each client.
    /// </summary>
    void Kick(int sn) {
        StartCoroutine(Sending(sn.ToString(), kickMsgStr));
    }

    // for loading sync
    void OnWait(SocketUtil.SocketResponse res) {
        // The payload is T or F followed by a UID, as built by Wait. T adds the UID to the halt
        // list once, F removes it; any other first letter is rejected.
        Dictionary<string, string> data = JsonMapper.ToObject<Dictionary<string, string>>(res.result);
        string msg = string.Empty;
        if(!data.TryGetValue("msg", out msg)) {
            Debug.LogWarning("msg not found!!");
            return;
        }
        if(!msg.StartsWith("T") && !msg.StartsWith("F")) {
            Debug.LogWarning("bad wait msg!!");
            return;
        }
        bool toWait = msg.StartsWith("T");
        msg = msg.Substring(1);
        if(playerOnHalt == null) playerOnHalt = new List<string>();
        if(toWait) {
            if(!playerOnHalt.Contains(msg))
                playerOnHalt.Add(msg);
        } else {
            playerOnHalt.Remove(msg);
        }
    }

    /// <summary>
    /// Every initial roster UID is put on hold; each must send Wait(false) before AllDoneLoading
    /// turns true.
    /// </summary>
    public void AllStartWaiting() {
        if(playerOnHalt == null) playerOnHalt = new List<string>();
        playerOnHalt.Clear();
        playerOnHalt = new List<string>(initPlayerUIDs);
    }

    /// <summary>
    /// False until some wait tracking has started, so a client that never called AllStartWaiting or
    /// received a wait message does not read as done.
    /// </summary>
    public bool AllDoneLoading() {
        if(playerOnHalt == null) return false;
        return playerOnHalt.Count == 0;
    }

    /// <summary>
    /// -1 means no wait tracking exists yet, as opposed to 0 players still loading.
    /// </summary>
    public int PlayerOnHaltCount() {
        if(playerOnHalt == null) return -1;
        return playerOnHalt.Count;
    }

    /// <summary>
    /// Sends T or F plus the local UID; the sender's own OnWait can also receive it.
    /// </summary>
    public void Wait(bool toWait) {
        string key = toWait ? "T" : "F";
        key += ClientData.instance.UserData.UID;
        StartCoroutine(Sending(key, waitMsgStr));
    }

    /// <summary>
    /// Sends the value as text; non-host clients put it into sc.waitForCoOpRetry.
    /// </summary>
    public void Retry(int retry = -1) {
        StartCoroutine(Sending(retry.ToString(), retryMsgStr));
    }

    /// <summary>
    /// The host ignores retry messages; a payload that does not parse sets waitForCoOpRetry to -1.
    /// </summary>
    void OnRetry(SocketUtil.SocketResponse res) {
        if(IsHosting()) return;
        Dictionary<string, string> data = JsonMapper.ToObject<Dictionary<string, string>>(res.result);
        string msg = string.Empty;
        if(!data.TryGetValue("msg", out msg)) {
            Debug.LogWarning("msg not found!!");
            return;
        }
        try {
            sc.waitForCoOpRetry = int.Parse(msg);
        } catch(Exception e) {
            Debug.LogError(e.Message);
            sc.waitForCoOpRetry = -1;
        }
    }

    /// <summary>
    /// This client's own connection dropped: an error box is shown, and confirming it fades out and
    /// loads the UISystem scene after one second.
    /// </summary>
    void OnDisconnect(SocketUtil.SocketResponse res) {
        StageMode.instance.MsgBox.Show(Caption.Get("Error"), "Disconnected!!", delegate(GameObject g) {
            StageMode.instance.transition.FadeOut(false);
            float delay = 1f;
            StartCoroutine(MiscUtilities.DelayedLambda0Arg(delay, delegate() {
                Application.LoadLevel("UISystem");
            }));
        }, false);
    }

    /// <summary>
    /// Another player left. Their units are handed to the AI, they leave the room lists and the
    /// rotation, and the token and host role are passed on if they held them.
    /// </summary>
    void OnSomeoneDisconnect(SocketUtil.SocketResponse res) {
        Debug.Log("Someone disconnect " + res.result);
        var data = JsonMapper.ToObject<RaidPanel.ConnectRes>(res.result);
        SocketUtil.RoomObject obj = ClientData.instance.raidCache;
        // This runs before playerUIDs.Remove below, because GetNextPlayerUID must still find the
        // leaving UID to step past it.
        if(data.UID == tokenHolderUID) {
            tokenHolderUID = GetNextPlayerUID(tokenHolderUID);
        }
        obj.member.Remove(data.UID);
        obj.sequence.Remove(data.UID);
        playerUIDs.Remove(data.UID);
        deadPlayerUIDs.Remove(data.UID);
        int idx = initPlayerUIDs.FindIndex(uid => uid == data.UID);
        if(idx >= 0) {
            playerConnected[idx] = false;
        } else {
            Debug.LogError("...");
        }
        // aiTakeOver makes CmdExecLoop move these units with the ally AI.
        sc.Units.ForEach(delegate(Unit u) {
            if(u.ownerUID == data.UID)
                u.aiTakeOver = true;
        });
        // The host role goes to the first UID left in the room sequence, the same rule
        // SetupUIDLists uses for the first host.
        if(data.UID == hostUID) {
            obj.hostID = obj.sequence[0];
            hostUID = obj.hostID;
        }
    }

    public void Talk(string msg) {
        StartCoroutine(Sending(msg, talkMsgStr));
    }

    public void Beat() {
        StartCoroutine(Sending(playerSN.ToString(), beatMsgStr));
    }

    /// <summary>
    /// Steps custom.Call inside the caller's coroutine, passing each yielded value up, so the send
    /// takes as many frames as the call does.
    /// </summary>
    IEnumerator Sending(string msg, string type) {
        Dictionary<string, string> param = new Dictionary<string, string>();
        param.Add("msg", msg);
        SocketUtil.SocketResponse res = new SocketUtil.SocketResponse();
        IEnumerator routine = custom.Call(type, param, res);
        while(routine.MoveNext()) {
            yield return routine.Current;
        }
    }

    /// <summary>
    /// Beats at once and then every heartBeatPeriod seconds until the coroutine is stopped.
    /// </summary>
    IEnumerator StartHeartBeat() {
        while(true) {
            Beat();
            yield return new WaitForSeconds(heartBeatPeriod);
        }
    }

    public void Log(string msg, string color = null) {
        MiscUtilities.Log(msg, color);
    }

    /// <summary>
    /// Only the host may start HostCountDown. A new call restarts the clock and replaces whichever
    /// mode was running.
    /// </summary>
    public void StartCountDown(bool isHostTimer = false) {
        if(isHostTimer && !IsHosting()) {
            Debug.LogWarning("!!!!!!!!!");
            return;
        }
        countDownState = isHostTimer ? CountDownState.HostCountDown : CountDownState.CountDown;
        countDownStartTime = Time.realtimeSinceStartup;
    }

    public void StopCountDown() {
        if(countDownState == CountDownState.Inactive) return;
        countDownStartTime = 0f;
        countDownState = CountDownState.Inactive;
    }

    /// <summary>
    /// Measured from StartCountDown; with the defaults a host timer started at t expires at t + 65
    /// seconds.
    /// </summary>
    public bool IsHostTimeOut() {
        if(countDownState != CountDownState.HostCountDown) return false;
        return Time.realtimeSinceStartup - countDownStartTime >= thinkTimeThres + hostTimerThres;
    }

    public bool IsSelfTimeOut() {
        if(countDownState != CountDownState.CountDown) return false;
        return Time.realtimeSinceStartup - countDownStartTime >= thinkTimeThres;
    }

    /// <summary>
    /// On the host, every connected slot whose last beat is over heartBeatThreshold old is kicked,
    /// once per frame until OnKicked clears its connected flag. Timeout checks below run only in
    /// the player phase.
    /// </summary>
    void Update() {
        if(IsHosting()) {
            float now = Time.realtimeSinceStartup;
            for(int i = 0; i < lastBeatTime.Count; i++) {
                if(!playerConnected[i]) continue;
                if(now - lastBeatTime[i] > heartBeatThreshold) {
                    Log("Player " + i.ToString() + " heart stopped", "red");
                    Kick(i);
                }
            }
        }
        if(!IsPlayerTurn()) return;
        if((frameSkipCounter++) >= frameSkipPeriod) {
            frameSkipCounter = 0;
            // When the local timer expires and this client still holds the token in the player
            // phase, input is disabled and its unit is forced to end its move.
            if(IsSelfTimeOut()) {
                StopCountDown();
                if(IsMyTurn() && IsPlayerTurn()) {
                    StageInputHandler.GetInstance().ChangeState<DisabledState>();
                    HandlePlayerTimeOut(ClientData.instance.UserData.UID);
                }
            }
            // The host's longer timer covers a token holder that never ended its own turn.
            if(IsHostTimeOut()) {
                StopCountDown();
                HandlePlayerTimeOut(tokenHolderUID);
            }
        }
    }

    /// <summary>
    /// Moves the player's first unit back to lastGridPos and marks it acted, so CmdExecLoop's
    /// not-yet-acted check can move on; it only changes local state and sends nothing.
    /// </summary>
    public void HandlePlayerTimeOut(string uid) {
        Unit unit = sc.Units.Find(u => u.ownerUID == uid);
        if(unit == null) {
            Debug.LogError("What the hell?!");
            return;
        }
        unit.SetPosition(unit.lastGridPos);
        unit.IsActived = true;
    }

    /// <summary>
    /// Builds the rotation from the room sequence. hostUID defaults to its first entry and also
    /// takes the first token. initPlayerUIDs is copied last, so it is a snapshot of the full
    /// roster.
    /// </summary>
    public void SetupUIDLists() {
        if(playerUIDs == null) playerUIDs = new List<string>();
        playerUIDs.Clear();
        if(deadPlayerUIDs == null) deadPlayerUIDs = new List<string>();
        deadPlayerUIDs.Clear();
        if(string.IsNullOrEmpty(hostUID)) {
            hostUID = ClientData.instance.raidCache.sequence[0];
        }
        tokenHolderUID = hostUID;
        playerUIDs.AddRange(ClientData.instance.raidCache.sequence);
        playerSN = playerUIDs.FindIndex(uid => uid == ClientData.instance.UserData.UID);
        initPlayerUIDs = new List<string>(playerUIDs);
    }

    /// <summary>
    /// Resets the per-SN connection and heartbeat slots to the roster size, then starts the
    /// heartbeat and command loops.
    /// </summary>
    public void StartCmdLoop() {
        playerConnected.Clear();
        lastBeatTime.Clear();
        for(int i = 0; i < initPlayerUIDs.Count; i++) {
            playerConnected.Add(true);
            // Ten seconds of grace on top of heartBeatThreshold before a slow loader can be
            // kicked.
            lastBeatTime.Add(Time.realtimeSinceStartup + 10f);
        }
        StopCoroutine("StartHeartBeat");
        StopCoroutine("CmdExecLoop");
        StartCoroutine(StartHeartBeat());
        StartCoroutine(CmdExecLoop());
    }

    /// <summary>
    /// "AI" is the reserved owner name for AI units, and there is no player to focus for it.
    /// </summary>
    public void FocusToUnitOfPlayer(string playerUID) {
        if(playerUID == "AI") {
            Debug.LogWarning(string.Empty);
            return;
        }
        if(IsPlayerTurn()) {
            Unit u = sc.Units.Find(delegate(Unit t) {
                return t.ownerUID == playerUID;
            });
            if(u != null) {
                StageInputHandler.GetInstance().ChangeState<InitialState>();
                SceneController.GetInstance().MainCamera.LookAt(u.transform.position, false);
                StageInputHandler.GetInstance().SelectUnitBypass(u);
            }
        }
    }

    /// <summary>
    /// The token moves locally at send time unless the player passes to themselves. The batch's
    /// echo is then skipped by CmdExecLoop, which only sets the token again.
    /// </summary>
    public void SendCmds(List<StageCommand> cmds, string nextPlayerUID) {
        if(cmdIdx < cmdQueue.Count) {
            Debug.LogWarning("Previous commands not exhausted yet...");
        }
        StageMode.instance.TimeBoard.Close();
        PlayerCmdBatch batch = new PlayerCmdBatch();
        batch.from = ClientData.instance.UserData.UID;
        batch.to = nextPlayerUID;
        batch.cmds = cmds;
        if(batch.from != batch.to) tokenHolderUID = nextPlayerUID;
        string json = JsonMapper.ToJson(batch);
        SendGamePlayPacket(cmdKeyStr, json);
    }

    /// <summary>
    /// Host only. The target turn travels in subUnitIdx and the current turn count in turn.
    /// </summary>
    public void SendTurnChangeCmd(int toTurn) {
        if(!IsHosting()) {
            Log("Non-host player can not send turn change cmd!", "red");
            return;
        }
        StageCommand turnChncCmd = new StageCommand();
        turnChncCmd.type = StageCommand.CommandType.ChangeTurn;
        turnChncCmd.turn = sc.gameState.TurnCount;
        turnChncCmd.subUnitIdx = toTurn;
        List<StageCommand> cmds = new List<StageCommand>();
        cmds.Add(turnChncCmd);
        PlayerCmdBatch batch = new PlayerCmdBatch();
        batch.from = hostUID;
        batch.to = null;
        batch.cmds = cmds;
        string json = JsonMapper.ToJson(batch);
        SendGamePlayPacket(cmdKeyStr, json);
    }

    /// <summary>
    /// True while CmdExecLoop is running a received command.
    /// </summary>
    public bool CmdDontRec {
        get { return cmdIsExecuting; }
    }

    /// <summary>
    /// Each pass does one thing. It waits while the game ends, a turn changes, a sync runs or co-op
    /// is waiting. If no batch is waiting, it runs the ally AI when this client holds the token and
    /// every player unit has acted. Otherwise it checks and runs the next batch.
    /// </summary>
    IEnumerator CmdExecLoop() {
        if(cmdListening) { 
            Debug.LogWarning("CmdExecLoop already running!");
            yield break;
        }
        cmdListening = true;
        while(true) {
            if(sc.gameIsEnding) {
                // A co-op retry (SceneController.RestartCoOpGame) clears the flag, and the loop goes on.
                yield return null;
                continue;
            }
            if(sc.panelInfo.turnChanging || syncing || sc.CoOpIsWaiting) {
                yield return null;
                continue;
            }
            // Nothing is queued, and while this client holds the token in the player phase it is
            // responsible for the AI-controlled allies.
            if(cmdIdx >= cmdQueue.Count) {
                if(IsMyTurn() && sc.gameState.CurrentTurn == (int)GameState.Turn.Player) {
                    bool anyOneNotActed = false;
                    foreach(var uid in playerUIDs) {
                        var u = sc.Units.Find(p => p.ownerUID == uid);
                        if(u != null && !u.IsActived) {
                            anyOneNotActed = true;
                            break;
                        }
                    }
                    // Some player has not acted yet, so the TimeBoard for the token holder is
                    // shown again every half second and the AI waits.
                    if(anyOneNotActed) {
                        var avatarObj = sc.GetCoOpAvatarObjWithUID(tokenHolderUID);
                        StageMode.instance.TimeBoard.Show(avatarObj.name, thinkTimeThres, tokenHolderUID);
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }
                    // Only team 0 units that are alive, not yet acted, and AI-owned or taken over
                    // are moved. Each MoveAIUnit runs to completion before the next unit.
                    for(int i = 0; i < sc.Units.Count; i++) {
                        if(sc.Units[i].Team != 0 || sc.Units[i].IsActived ||
                            !(sc.Units[i].ownerUID.Equals("AI") || sc.Units[i].aiTakeOver) || (int)sc.Units[i].HP <= 0)
                            continue;
                        AI.currentNote = AI.allyNote;
                        StageMode.instance.TimeBoard.Close();
                        IEnumerator routine = sc.MoveAIUnit(sc.Units[i]);
                        while(routine.MoveNext()) {
                            yield return null;
                        }
                    }
                }
                StageMode.instance.TimeBoard.Close();
                yield return new WaitForSeconds(0.5f);
                continue;
            }
            // A batch is skipped when it has no target, when it is this client's own echo (only
            // the token is updated), or when its sender is neither the token holder nor the host.
            bool quit = false;
            if(string.IsNullOrEmpty(cmdQueue[cmdIdx].to)) {
                Log("Invalid UID from " + cmdQueue[cmdIdx].from, "red");
                quit = true;
            }
            if(cmdQueue[cmdIdx].from == ClientData.instance.UserData.UID) {
                tokenHolderUID = cmdQueue[cmdIdx].to;
                quit = true;
            }
            if(cmdQueue[cmdIdx].from != tokenHolderUID && cmdQueue[cmdIdx].from != hostUID) {
                Log("Illegal cmd: " + JsonMapper.ToJson(cmdQueue[cmdIdx]), "red");
                quit = true;
            }
            if(quit) {
                cmdIdx++;
                yield return new WaitForSeconds(0.5f);
                yield return null;
                continue;
            }
            // The expected player has acted, so any timer stops, and the token passes before the
            // commands run.
            StopCountDown();
            tokenHolderUID = cmdQueue[cmdIdx].to;
            List<StageCommand> subCmds = cmdQueue[cmdIdx].cmds;
            for(int i = 0; i < subCmds.Count; i++) {
                cmdIsExecuting = true;
                StageMode.instance.TimeBoard.Close();
                cmdExecutor.ExecuteCommand(subCmds[i]);
                // A command can start unit actions that last several frames; the next command
                // waits until EnemyAI.unitIsActing clears.
                while(EnemyAI.unitIsActing) {
                    yield return new WaitForSeconds(0.5f);
                }
                cmdIsExecuting = false;
            }
            // A new timer starts only when the token went to another player during the player
            // phase: the new holder times itself and the host times everyone else.
            if(cmdQueue[cmdIdx].to != cmdQueue[cmdIdx].from && sc.gameState.CurrentTurn == (int)GameState.Turn.Player) {
                if(IsMyTurn()) {
                    StartCountDown(false);
                    StageMode.instance.TimeBoard.Show(ClientData.instance.AvatarData.name, thinkTimeThres, ClientData.instance.UserData.UID);
                } else if(IsHosting()) {
                    StartCountDown(true);
                }
            } else {
                StageMode.instance.TimeBoard.Close();
            }
            cmdIdx++;
        }
    }

    public void FocusFirstPlayerUnit() {
        if(!IsPlayerTurn()) {
            Debug.LogWarning("Not players turn yet");
            return;
        }
        FocusToUnitOfPlayer(tokenHolderUID);
        if(IsMyTurn()) {
            StartCountDown(false);
        } else if(IsHosting()) {
            StartCountDown(true);
        }
    }

    /// <summary>
    /// A new StageSyncInfo always has units null, so this builds a fresh list with one entry per
    /// unit in sc.Units order.
    /// </summary>
    public StageSyncInfo BakeSyncInfo(int sn = 0) {
        StageSyncInfo info = new StageSyncInfo();
        info.sn = sn;
        info.turn = sc.gameState.TurnCount;
        info.rIdx = BattleLogic.GetCurrentRndIdx();
        if(info.units == null) info.units = new List<UnitSyncInfo>();
        for(int i = 0; i < sc.Units.Count; i++) {
            info.units.Add(new UnitSyncInfo(sc.Units[i]));
        }
        return info;
    }

    /// <summary>
    /// With no argument, a snapshot is taken with sn 0, logged and sent with the sync prefix.
    /// </summary>
    public void SendSyncInfo(StageSyncInfo info = null) {
        if(info == null) {
            info = BakeSyncInfo(0);
        }
        string json = JsonMapper.ToJson(info);
        Log(json, "cyan");
        SendGamePlayPacket(syncKeyStr, json);
    }

    public void SendGamePlayPacket(string keyStr, string msg) {
        StartCoroutine(Sending(keyStr + msg, cmdMsgStr));
    }

    /// <summary>
    /// Unit i in the snapshot is compared with sc.Units[i], so both sides must keep units in the
    /// same order; any difference in count, random index, initIdx, HP or cell returns false.
    /// </summary>
    public bool CheckConsistency(StageSyncInfo info) {
        if(syncQueue[syncQueue.Count - 1].turn != sc.gameState.TurnCount) return false;
        if(info.units.Count != sc.Units.Count) return false;
        if(info.rIdx != BattleLogic.GetCurrentRndIdx()) return false;
        for(int i = 0; i < info.units.Count; i++) {
            if(info.units[i].initIdx != sc.Units[i].initIdx) return false;
            if(info.units[i].hp != (int)sc.Units[i].HP) return false;
            if(info.units[i].pos != sc.Units[i].gridPos) return false;
        }
        return true;
    }

    /// <summary>
    /// Waits until at least syncTimeThreshold seconds have passed and the newest snapshot is for
    /// the current turn count. It then applies HP, cells, deaths and revivals from the snapshot; a
    /// random index mismatch is only logged. A second call while one runs returns at once.
    /// </summary>
    public IEnumerator SyncStage() {
        if(syncing) yield break;
        syncing = true;
        float timer = Time.realtimeSinceStartup;
        while(true) {
            if(syncQueue.Count != 0 && syncQueue[syncQueue.Count - 1].turn == sc.gameState.TurnCount &&
                Time.realtimeSinceStartup - timer >= syncTimeThreshold) {
                StageSyncInfo info = syncQueue[syncQueue.Count - 1];
                if(!CheckConsistency(info)) {
                    Log("Out-of-sync!!", "yellow");
                    if(info.turn != sc.gameState.TurnCount) {
                        Log("Turn count out-of-sync!!", "yellow");
                        sc.gameState.TurnCount = info.turn;
                    }
                    if(info.rIdx != BattleLogic.GetCurrentRndIdx()) {
                        Log("Random table idx out-of-sync!!" + info.rIdx + " : " + BattleLogic.GetCurrentRndIdx(), "yellow");
                    } 
                    for(int i = 0; i < info.units.Count; i++) {
                        // A snapshot unit found only among the dead is revived before its HP and
                        // cell are applied; one found nowhere ends the sync.
                        Unit unit = sc.GetUnitWithInitIdx(info.units[i].initIdx);
                        if(unit == null) {
                            unit = sc.DeadUnits.Find(u1 => u1.initIdx == info.units[i].initIdx);
                            if(unit == null) {
                                Log("Fatal error!! Unit with initIdx " + info.units[i].initIdx + " not found!!", "red");
                                syncing = false;
                                yield break;
                            } else {
                                Log("Out-of-sync:" + unit.initIdx + " should be alive", "yellow");
                                sc.RespawnUnit(unit);
                            }
                        }
                        if(info.units[i].hp != (int)unit.HP) {
                            Log("Out-of-sync: " + unit.initIdx + " HP", "yellow");
                            unit.HP = info.units[i].hp;
                        }
                        if(info.units[i].pos != unit.gridPos) {
                            Log("Out-of-sync: " + unit.initIdx + " pos", "yellow");
                            // lastGridPos is set too, so a later timeout reset sends the unit back
                            // to the synced cell.
                            unit.lastGridPos = info.units[i].pos;
                            unit.gridPos = unit.lastGridPos;
                        }
                    }
                    // Live units missing from the snapshot are gathered into a separate list
                    // before DeathNoAnim is called on them.
                    if(sc.Units.Count > info.units.Count) {
                        List<Unit> units = new List<Unit>();
                        for(int i = 0; i < sc.Units.Count; i++) {
                            Unit unit = sc.Units[i];
                            if(!info.units.Exists(usi => usi.initIdx == unit.initIdx)) {
                                Log("Out-of-sync: " + unit.initIdx + " should be dead", "yellow");
                                units.Add(unit);
                            }
                        }
                        units.ForEach(delegate(Unit z) {
                            z.DeathNoAnim(z);
                        });
                    }
                }
                syncing = false;
                yield break;
            }
            yield return null;
        }
    }

    // Comm
    public void SendComm(TacticCommType commType, int x = -1, int y = -1) {
        // Each client may send at most one comm per commCDSec seconds; calls inside that window
        // are dropped with a log.
        if(Time.realtimeSinceStartup - commTimer < commCDSec) {
            Log("Comm in CD");
            return;
        }
        commTimer = Time.realtimeSinceStartup;
        TacticComm comm = new TacticComm();
        comm.type = (int)commType;
        comm.UID = ClientData.instance.UserData.UID;
        comm.x = x;
        comm.y = y;
        string json = JsonMapper.ToJson(comm);
        SendGamePlayPacket(commKeyStr, json);
    }

    /// <summary>
    /// Passes a map Point as its X and Y.
    /// </summary>
    public void SendComm(TacticCommType commType, Point commPos) {
        SendComm(commType, commPos.X, commPos.Y);
    }

    /// <summary>
    /// The sender must still be in the rotation, and its playerUIDs index picks the flag. A popup
    /// over the sender's unit, alive or dead, lasts three seconds. The flag goes to grid x,y at the
    /// map height, with the grid y used as world z.
    /// </summary>
    public void DisplayComm(TacticComm comm) {
        if(comm == null || 
            comm.type == (int)TacticCommType.Ignore) return;
        int uidIdx = playerUIDs.FindIndex(uid => uid == comm.UID);
        if(uidIdx < 0) {
            Log("Bad comm, invalid UID!!", "red");
            return;
        }
        string msg = Caption.Get("TComm_" + comm.type);
        Unit who = sc.Units.Find(u => u.ownerUID == comm.UID);
        if(who == null) {
            who = sc.DeadUnits.Find(u => u.ownerUID == comm.UID);
            if(who == null) {
                Log("Can't find speaking unit", "red");
                return;
            }
        }
        Popup.Show(Caption.Get("unit_" + who.UnitID), msg, who.transform, sc.PopupLayer.transform, 3f);
        if(comm.x < 0 || comm.y < 0) return;

        Vector3 pos = new Vector3(comm.x, MapContainer.GetInstance().GetGridHeight(new Point(comm.x, comm.y)), comm.y);
        commFlags[uidIdx].transform.position = pos;
        commFlags[uidIdx].SetActive(true);
    }
}
