/*
 * Runs the raid lobby panel: it lists open rooms for the current area, stage and difficulty, lets
 * the player create or join one, and then keeps the room's member list in step with socket events.
 * Control passes from a REST call (list, create or join a room) to a socket connection, and then
 * to a GetRoom refresh that replaces the shared room cache held by ClientData. The state field
 * chooses which cards Gen builds and what Close does. Only the host can start the raid: StartRaid
 * builds the stage settings, StartingRaid fills in player data and registers the stage with the
 * server, and then broadcasts the settings as a prefixed chat message. The other clients act on
 * that message in OnTalk and OnStart.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class RaidPanel : MonoBehaviour
{
    /// <summary>
    /// LOBBY shows the list of rooms; RAID shows the members of the joined room and turns on the
    /// periodic talk messages.
    /// </summary>
    public enum RaidLobbyState
    {
        LOBBY,
        RAID,
    }

    /// <summary>
    /// Shape of a socket event payload for connect and disconnect events; only UID is read in this
    /// panel.
    /// </summary>
    public class ConnectRes
    {
        public string UID;
        public string[] UIDList;
    }

    public GameObject RaidMemberObjectPrefab;
    public GameObject RaidHostObjectPrefab;

    public ChatPostObject[] PostCache;
    public List<SNSCardObject> Cards;
    /// <summary>
    /// Both IDs are sent with ListRooms, CreateRoom and CreateStage, and Setup uses them to look up
    /// questData.
    /// </summary>
    public int areaID = 10;
    public int stageID = 10;

    public UIGrid Grid;
    public SpringPanel SpringPanel;
    public UILabel title;
    public UIButton StartButton;

    /// <summary>
    /// Sent with ListRooms, CreateRoom and CreateStage, and copied into QuestPassData when a stage
    /// starts.
    /// </summary>
    public int difficulty;

    /// <summary>
    /// StartRaid reads the ally and enemy layout from this, so Setup must run before the host
    /// starts a raid.
    /// </summary>
    private QuestObject questData;

    /// <summary>
    /// The last room list returned by ListRooms. Gen builds lobby cards from it and JoinRaid
    /// searches it by roomUID.
    /// </summary>
    private SocketUtil.RoomObject[] rooms;
    /// <summary>
    /// Chooses the layout Gen builds, gates the messages sent by StartingTalk, and decides whether
    /// Close hides the panel or closes the socket.
    /// </summary>
    private RaidLobbyState state;
    /// <summary>
    /// Filled by the fetch callbacks in StartingRaid and set to null before each fetch, so a null
    /// list means that fetch failed or returned nothing.
    /// </summary>
    public List<UserDataObject> playerDataList;
    public List<AvatarObject> playerAvatarList;

    CustomAction custom = new CustomAction();

    /// <summary>
    /// Stores the IDs and resolves the quest definition that StartRaid later turns into unit
    /// placements.
    /// </summary>
    public void Setup( int area, int stage )
    {
        areaID = area;
        stageID = stage;

        questData = QuestObject.GetQuestObject(stageID, areaID);
    }

    /// <summary>
    /// b is true when the app goes into the background, and nothing happens then. On resume, any
    /// open socket is closed.
    /// </summary>
    void OnApplicationPause(bool b)
    {
        Debug.Log("OnApplicationPause " + b);
        if (b)
            return;

        if ( SocketUtil.IsConnected() )
        {
            SocketUtil.Close();
        }
    }

    /// <summary>
    /// Each time the panel is shown it clears any leftover co-op settings, returns to the lobby,
    /// fetches the room list again and subscribes to socket events.
    /// </summary>
    void OnEnable()
    {
        QuestPassData.multiData = null;
        state = RaidLobbyState.LOBBY;
        UpdateRoom();

        title.text = "Raid Search";

        SocketUtil.AddAction("disconnect", this.OnDisconnect);
        SocketUtil.AddAction("connectRoom", this.OnSomeoneConnect);
        SocketUtil.AddAction("disconnectRoom", this.OnSomeoneDisconnect);

        custom.Enable(true);
        custom.Add("talk", OnTalk);
    }

    /// <summary>
    /// Removes the same handlers added in OnEnable, so a hidden panel no longer reacts to room
    /// events.
    /// </summary>
    void OnDisable()
    {
        SocketUtil.RemoveAction("disconnect", this.OnDisconnect);
        SocketUtil.RemoveAction("connectRoom", this.OnSomeoneConnect);
        SocketUtil.RemoveAction("disconnectRoom", this.OnSomeoneDisconnect);

        custom.Enable(false);
    }

    void StartTalk()
    {
        StopCoroutine("StartingTalk");
        StartCoroutine(StartingTalk());
    }

    void StopTalk()
    {
        StopCoroutine("StartingTalk");
    }

    /// <summary>
    /// Sends an increasing counter as a talk message every 5 seconds while in RAID state (0, then
    /// 1, and so on). In lobby state it only waits, and the counter does not advance.
    /// </summary>
    IEnumerator StartingTalk()
    {
        int i = 0;
        for (; ; )
        {
            yield return new WaitForSeconds(5);

            if ( state == RaidLobbyState.RAID )
            {
                Talk(i.ToString());
                ++i;
            }
        }
    }

    /// <summary>
    /// Setting the target and enabling the SpringPanel makes it animate the scroll view back to (0,
    /// -32, 0).
    /// </summary>
    public void ResetScrollPostion()
    {
        var sp = SpringPanel;
        sp.target = new Vector3(0, -32, 0);
        sp.enabled = true;
    }

    /// <summary>
    /// Rebuilds every card from scratch. The old card objects are destroyed, and then one card is
    /// made per room (LOBBY) or per member key of the cached room (RAID). In lobby state, rooms
    /// must already be set.
    /// </summary>
    public void Gen()
    {
        if (Cards == null)
        {
            Cards = new List<SNSCardObject>();
        }

        foreach (var go in Cards)
        {
            Destroy(go.gameObject);
        }

        Cards.Clear();

        if ( state == RaidLobbyState.LOBBY )
        {
            foreach (var x in rooms)
            {
                var obj = Instantiate(RaidHostObjectPrefab) as GameObject;
                var comp = obj.GetComponent<RaidHostObject>();
                Cards.Add(comp);
                obj.transform.parent = Grid.transform;

                // Reparenting can change the scale of the new card, so it is set back to 1 to
                // match the grid.
                obj.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
                comp.parent = this;
                comp.Name.text = x.roomUID;
                comp.UID = x.roomUID;
            }
        }
        else if (state == RaidLobbyState.RAID)
        {
            var room = ClientData.instance.raidCache;

            foreach (var d in room.member)
            {
                var obj = Instantiate(RaidMemberObjectPrefab) as GameObject;
                var comp = obj.GetComponent<RaidMemberObject>();
                Cards.Add(comp);
                obj.transform.parent = Grid.transform;

                obj.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
                comp.parent = this;
                comp.Name.text = d.Key;
                comp.UID = d.Key;
            }
        }

        // Asks the grid to lay out the new cards, then scrolls back to the top.
        Grid.repositionNow = true;
        ResetScrollPostion();
    }

    /// <summary>
    /// Always forces LOBBY first, so Gen, once the list arrives, builds room cards and not member
    /// cards.
    /// </summary>
    public void UpdateRoom()
    {
        state = RaidLobbyState.LOBBY;
        StopCoroutine("updateRoom");
        StartCoroutine(updateRoom());
    }

    /// <summary>
    /// The RESTCall enumerator is stepped by hand and its values are yielded, so this coroutine
    /// waits as long as the request does and can read sro afterwards.
    /// </summary>
    IEnumerator updateRoom()
    {
        LobbyMode.instance.LoadingPanel.Show();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("areaID", areaID);
        param.Add("questID", stageID);
        param.Add("difficulty", difficulty);

        var sro = new ServerResponseObject();
        var e = ServerUtil.RESTCall("ListRooms", param, sro);
        while (e.MoveNext())
            yield return e.Current;

        // On failure, rooms keeps its previous value and no cards are rebuilt. The title reset and
        // the closing of the loading panel below run in both cases.
        if (sro.IsFailed)
        {
            LobbyMode.instance.MessageBox.Show("Error", string.Empty, null, false);
        }
        else
        {
            Debug.Log("rooms:" + sro.Result);

            rooms = JsonMapper.ToObject<SocketUtil.RoomObject[]>(sro.Result);

            Gen();
        }

        title.text = "Raid Search";
        LobbyMode.instance.LoadingPanel.Close();
    }

    /// <summary>
    /// Switches to RAID and reloads the joined room from the server, replacing any local edits to
    /// the cache.
    /// </summary>
    void UpdateRaid()
    {
        state = RaidLobbyState.RAID;
        StopCoroutine("UpdatingRaid");
        StartCoroutine(UpdatingRaid());
    }

    IEnumerator UpdatingRaid()
    {
        LobbyMode.instance.LoadingPanel.Show();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("roomUID", ClientData.instance.raidCache.roomUID);
        param.Add("UID", ClientData.instance.UserData.UID);

        var sro = new ServerResponseObject();
        var e = ServerUtil.RESTCall("GetRoom", param, sro);
        while (e.MoveNext())
            yield return e.Current;

        Debug.Log("GetRoom:" + sro.Result);

        // An empty result counts as failure, just as a failed call does. The cached room is then
        // kept, but Gen still runs on it.
        if (sro.IsFailed == false && string.IsNullOrEmpty(sro.Result) == false )
        {
            ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);
        }
        else
        {
            LobbyMode.instance.MessageBox.Show("connect fail ", sro.Result, null, false);
        }

        Gen();
        LobbyMode.instance.LoadingPanel.Close();
    }

    /// <summary>
    /// Copies the matching room from the last list into the cache. If no roomUID matches, the cache
    /// keeps whatever room it held before.
    /// </summary>
    public void JoinRaid(string lobbyID)
    {
        foreach (var raid in rooms)
        {
            if (raid.roomUID == lobbyID)
            {
                ClientData.instance.raidCache = raid;
            }
        }

        StopCoroutine("JoiningRaid");
        StartCoroutine(JoiningRaid());
    }

    /// <summary>
    /// Three steps run in order: JoinRoom on the server, then the socket connection, then GetRoom
    /// to get the full room, including the member added by the server.
    /// </summary>
    IEnumerator JoiningRaid()
    {
        LobbyMode.instance.LoadingPanel.Show();

        SocketUtil.RoomObject room = ClientData.instance.raidCache;

        var sro2 = new ServerResponseObject();
        var param2 = new Dictionary<string, object>();

        Debug.Log("Join Raid " + room.roomUID);
        param2.Add("roomUID", room.roomUID);
        var e2 = ServerUtil.RESTCall("JoinRoom", param2, sro2);
        while (e2.MoveNext())
            yield return e2.Current;

        if (sro2.IsFailed)
        {
            Debug.Log("connect fail");
            LobbyMode.instance.MessageBox.Show("Joining room fail ", sro2.Result, null, false);
        }
        else
        {
            Debug.Log("roomRes" + sro2.Result);
            room = JsonMapper.ToObject<SocketUtil.RoomObject>(sro2.Result);

            // The join response carries a code. Only an exactly empty code counts as success, so a
            // null code also leads to the failure message.
            if (room.code != string.Empty)
            {
                Debug.Log("connect fail");
                LobbyMode.instance.MessageBox.Show("cconnect fail ", sro2.Result, null, false);
            }
            else
            {
                Debug.Log("connect to UID:" + room.roomUID);

                ClientData.instance.raidCache = room;

                // The room cache must hold the joined room before this call, because
                // ConnectingRaid connects with it.
                var e3 = ConnectingRaid();
                while (e3.MoveNext())
                    yield return e3.Current;

                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("roomUID", ClientData.instance.raidCache.roomUID);
                param.Add("UID", ClientData.instance.UserData.UID);

                var sro = new ServerResponseObject();
                var e = ServerUtil.RESTCall("GetRoom", param, sro);
                while (e.MoveNext())
                    yield return e.Current;

                if ( sro.IsFailed == false && string.IsNullOrEmpty(sro.Result) == false )
                {
                    ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);
                }
                else
                {
                    LobbyMode.instance.MessageBox.Show("connect fail ", sro.Result, null, false);
                }
            }
        }

        LobbyMode.instance.LoadingPanel.Close();
    }

    /// <summary>
    /// Connects the socket to the cached room. On error it shows a message and then yields every
    /// frame until the box's callback clears waiting, so the caller resumes only after the player
    /// dismisses it.
    /// </summary>
    IEnumerator ConnectingRaid()
    {
        SocketUtil.SocketResponse res = new SocketUtil.SocketResponse();

        var e3 = SocketUtil.Connecting(ClientData.instance.raidCache, res);
        while (e3.MoveNext())
            yield return e3.Current;

        if (res.error != 0)
        {
            bool waiting = true;

            LobbyMode.instance.MessageBox.Show("connect fail ", "socket:" + res.error, (go) =>
            {
                waiting = false;
            },
            false);

            while ( waiting )
                yield return null;
        }
        else
        {
            // On success the panel switches to the member view, and the local user is added so
            // that they appear before the GetRoom refresh arrives.
            state = RaidLobbyState.RAID;
            title.text = "Waiting";
            AddMemberToRoom(ClientData.instance.UserData.UID);
            Gen();
        }
    }

    /// <summary>
    /// A UID found in room.wait moves to member with its stored value and is not added to sequence.
    /// Any other UID is added with a null value and appended to sequence, unless it is already a
    /// member.
    /// </summary>
    void AddMemberToRoom(string UID)
    {
        Debug.Log("AddMemberToRoom:" + UID);
        var room = ClientData.instance.raidCache;

        foreach ( var w in room.wait )
        {
            if ( w.Key == UID )
            {
                room.member.Add(w.Key, w.Value);
                room.wait.Remove(w.Key);
                // Returning right away matters because both dictionaries were just changed while
                // room.wait was being enumerated; going on with the loop would fail.
                return;
            }
        }

        if ( room.member.ContainsKey(UID) == false )
        {
            room.member.Add(UID, null);
            room.sequence.Add(UID);
        }
    }

    public void createNewRaid()
    {
        StopCoroutine("creatingNewRaid");
        StartCoroutine(creatingNewRaid());
    }

    /// <summary>
    /// Same path as joining: CreateRoom returns the new room, the socket connects to it, and
    /// GetRoom then replaces the cache with the server's copy.
    /// </summary>
    IEnumerator creatingNewRaid()
    {
        LobbyMode.instance.LoadingPanel.Show();
        var sro = new ServerResponseObject();
        var createParam = new Dictionary<string, object>();
        createParam.Add("questID", stageID);
        createParam.Add("areaID", areaID);
        createParam.Add("difficulty", difficulty);

        var e2 = ServerUtil.RESTCall("CreateRoom", createParam, sro);
        while (e2.MoveNext())
            yield return e2.Current;

        // This is the only early exit, so the loading panel is closed here as well as at the end.
        if (sro.IsFailed)
        {
            Debug.Log("connect fail " + sro.Result);
            LobbyMode.instance.MessageBox.Show("connect fail ", sro.Result, null, false);
            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        Debug.Log("roomRes" + sro.Result);
        ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);

        var e3 = ConnectingRaid();
        while (e3.MoveNext())
            yield return e3.Current;

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("roomUID", ClientData.instance.raidCache.roomUID);
        param.Add("UID", ClientData.instance.UserData.UID);

        sro = new ServerResponseObject();
        var e = ServerUtil.RESTCall("GetRoom", param, sro);
        while (e.MoveNext())
            yield return e.Current;

        Debug.Log("GetRoom:" + sro.Result);

        if (sro.IsFailed == false && string.IsNullOrEmpty(sro.Result) == false )
        {
            ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);
        }
        else
        {
            LobbyMode.instance.MessageBox.Show("cconnect fail ", sro.Result, null, false);
        }
    
        LobbyMode.instance.LoadingPanel.Close();
    }

    /// <summary>
    /// Ignored while the panel is hidden. Otherwise the panel returns to the room list, which also
    /// sets state back to LOBBY.
    /// </summary>
    void OnDisconnect(SocketUtil.SocketResponse res)
    {
        Debug.Log("OnDisconnect");
        if (gameObject.activeSelf == false )
            return;
   
        UpdateRoom();
    }

    /// <summary>
    /// The joining UID is added locally at once, but UpdateRaid then fetches the room again, and
    /// the server's version replaces this edit.
    /// </summary>
    void OnSomeoneConnect(SocketUtil.SocketResponse res)
    {
        Debug.Log("Someone connect ,res" + res.result);
        var sr = JsonMapper.ToObject<ConnectRes>(res.result);
        AddMemberToRoom(sr.UID);
        UpdateRaid();
    }

    /// <summary>
    /// Prefix marking a talk message as a stage-start payload. StartingRaid adds it and OnTalk
    /// strips it, so both sides must use the same text.
    /// </summary>
    static string tempMsgKeyStr
    {
        get { return "_stARtraID_"; }
    }

    /// <summary>
    /// Talk messages without the prefix are ignored. For example, the counter strings from
    /// StartingTalk never start a stage; only prefixed JSON settings reach OnStart.
    /// </summary>
    void OnTalk(SocketUtil.SocketResponse res)
    {
        Debug.Log("talk:" + res.result);
        Dictionary<string, string> dict = JsonMapper.ToObject<Dictionary<string, string>>(res.result);
        string s = string.Empty;
        if (dict.TryGetValue("msg", out s) == false )
        {
            Debug.LogWarning("msg not found!!");
            return;
        }

        if (s.StartsWith(tempMsgKeyStr))
        {
            s = s.Remove(0, tempMsgKeyStr.Length);
            OnStart(s);
        }
    }

    public void Talk(string msg)
    {
        StopCoroutine("Talking");
        StartCoroutine(Talking(msg));
    }

    /// <summary>
    /// Sends a single message over the custom "talk" channel. The response object is filled but not
    /// read.
    /// </summary>
    IEnumerator Talking(string msg)
    {
        var param = new Dictionary<string, string>();

        param["msg"] = msg;

        var res = new SocketUtil.SocketResponse();
        var e = custom.Call("talk", param, res);
        while (e.MoveNext())
            yield return e.Current;
    }

    /// <summary>
    /// After the member is removed, the host role passes to whoever is now first in sequence, the
    /// earliest remaining joiner.
    /// </summary>
    void OnSomeoneDisconnect(SocketUtil.SocketResponse res)
    {
        Debug.Log("Someone disconnect " + res.result.ToString());
        var sr = JsonMapper.ToObject<ConnectRes>(res.result);
        var room = ClientData.instance.raidCache;
        room.member.Remove(sr.UID);
        room.sequence.Remove(sr.UID);
        room.hostID = room.sequence[0];

        UpdateRaid();
    }

    /// <summary>
    /// This runs on the clients that receive the host's settings. It reads the stage and area from
    /// the payload and not from this panel. If parsing fails, it only logs and stays in the lobby.
    /// </summary>
    void OnStart(string jStr)
    {
        StopCoroutine("StartingRaid");

        Debug.LogWarning(jStr);

        try
        {
            QuestPassData.multiData = JsonMapper.ToObject<StageSettingData>(jStr);
        }
        catch (System.Exception e)
        {
            Debug.LogError(e.Message);
            return;
        }

        QuestPassData.IsCoOp = true;
        // Each player's avatar is taken from the payload, so the stage scene does not need to
        // fetch avatars again on this client.
        ClientData.instance.raidAvatarCache = QuestPassData.multiData.playerData.ConvertAll(p => p.avatarData);
        QuestPassData.StageID = QuestPassData.multiData.stageID;
        QuestPassData.AreaID = QuestPassData.multiData.areaID;
        QuestPassData.OpenedChest = 0;
        QuestPassData.IsPvP = false;
        QuestPassData.difficulty = difficulty;

        InitPrefab.GoStageScene();
    }

    /// <summary>
    /// Only the host may start. The number of room members may not exceed the number of ally
    /// entries, whether those are player slots or AI slots.
    /// </summary>
    public void StartRaid()
    {
        var room = ClientData.instance.raidCache;
        List<string> roomMembers = room.sequence;
        bool isHost = room.hostID == ClientData.instance.UserData.UID;
        if (isHost == false )
            return;

        Debug.Log("Raid is starting!!");

        int categoryMax = 0;
    
        foreach (var category in questData.allies)
        {
            ++categoryMax;
        }

        if ( roomMembers.Count > categoryMax )
        {
            Debug.LogWarning("Too many players!");
            return;
        }

        System.DateTime tNow = System.DateTime.Now;

        QuestPassData.IsCoOp = true;

        // Constructor
        QuestPassData.multiData = new StageSettingData();

        // Setting
        StageSettingData sets = QuestPassData.multiData;
        sets.areaID = areaID;
        sets.stageID = stageID;
        // Seeds from the current time. For example, 123 ms and 45 s give 1230 + 45 = 1275. The
        // table size is 2000 plus the day of the month, so day 5 gives 2005.
        sets.randTableSeed = tNow.Millisecond * 10 + tNow.Second;
        sets.randTableSize = 2000 + tNow.Day;
        // One MultiPlayUserData per member, in sequence order. StartingRaid later finds each one
        // by UID.
        for (int i = 0; i < roomMembers.Count; ++i)
        {
            sets.playerData.Add(new MultiPlayUserData());
            sets.playerData[sets.playerData.Count-1].UID = roomMembers[i];
        }

        int initIdx = 0;

        // Enemy
        sets.units.Clear();
        int enemyMax = questData.enemys.Count;
        // Enemies are placed first, so their initIdx values start at 0 and the allies continue the
        // count after them.
        for (int i = 0; i < questData.enemys.Count; ++i)
        {
            sets.units.Add(new UnitSaveData());
            sets.units[i].ID = questData.enemys[i].id;
            sets.units[i].team = 3;
            sets.units[i].gridPos = new Point(questData.enemys[i].x, questData.enemys[i].y);
            sets.units[i].height = questData.GetRawHeight(questData.enemys[i].x, questData.enemys[i].y);
            sets.units[i].eularAngle = new float[3] {0, SceneController.RotationFromDir(questData.enemys[i].dir), 0};
            // HP -1 and ownerUID "AI" mark every enemy. All enemies take the level
            // questData.levels[0].
            sets.units[i].HP = -1;
            sets.units[i].Lv = questData.levels[0];
            sets.units[i].aiType = questData.enemys[i].aiType;
            sets.units[i].ownerUID = "AI";
            sets.units[i].initIdx = initIdx++;
        }

        // Allies
        int playerIdx = -1;
        // Ally slots are filled in quest order. The team falls back to 0 when the quest gives a
        // negative team.
        for (int i = 0; i < questData.allies.Count; ++i)
        {
            sets.units.Add(new UnitSaveData());
            int idx = sets.units.Count - 1;
            sets.units[idx].team = questData.allies[i].team >= 0 ? questData.allies[i].team : 0;
            sets.units[idx].gridPos = new Point(questData.allies[i].x, questData.allies[i].y);
            sets.units[idx].height = questData.GetRawHeight(questData.allies[i].x, questData.allies[i].y);
            sets.units[idx].eularAngle = new float[3] { 0, SceneController.RotationFromDir(questData.allies[i].dir), 0 };
            sets.units[idx].initIdx = initIdx++;

            // AI
            if (questData.allies[i].id >= 2000)
            {
                // An ally ID of 2000 or more keeps its quest unit and is owned by AI. Any lower ID
                // is a slot for a player, whose unit is chosen later from their data.
                sets.units[idx].ID = questData.allies[i].id;
                sets.units[idx].ownerUID = "AI";
            }
            // Player
            else
            {
                // Player slots go to members in sequence order. When members run out, the empty
                // slot is removed and the loop stops, so no later allies are added, AI ones
                // included. For example, 2 members and 3 player slots leaves the third slot out.
                if (++playerIdx >= roomMembers.Count)
                {
                    sets.units.RemoveAt(idx);
                    break;
                }

                sets.units[idx].ownerUID = roomMembers[playerIdx];
            }
        }

        // Started on CoroutineHub rather than on this panel, so disabling the panel does not stop
        // the start sequence.
        CoroutineHub.GetInstance().StartCoroutine(StartingRaid());
    }

    /// <summary>
    /// Finishes the host's settings. It fetches user and avatar data for every player-owned unit,
    /// bakes that data into the units and playerData, registers the stage with the server, and then
    /// broadcasts the settings and loads the stage.
    /// </summary>
    public IEnumerator StartingRaid()
    {
        // for stage start, limited within this scope
        string TEMPmsg = string.Empty;

        StageSettingData sets = QuestPassData.multiData;

        List<string> used = new List<string>();
        // Collects the owner UIDs of all non-AI units. These are the users whose data must be
        // fetched.
        for (int i = 0; i < sets.units.Count; ++i)
        {
            if (sets.units[i].IsAI())
            {
                continue;
            }
                
            used.Add(sets.units[i].ownerUID);
        }

        var fetchUser = ClientData.instance.FetchUserData(used, udo =>
        {
            playerDataList = null;
            if ( udo == null || udo.Count == 0 )
                return;

            playerDataList = udo;

            foreach ( var d in playerDataList )
            {
                Debug.Log("UID:" + d.UID);
            }
        }, null, ManageFriendsPage.friendIgnoreArr, true);
        while (fetchUser.MoveNext())
            yield return fetchUser.Current;

        var fetchAvatar = ClientData.instance.FetchAvatar(used, ao =>
        {
            playerAvatarList = null;
            if ( ao == null || ao.Count == 0 )
                return;

            playerAvatarList = ao;
            ClientData.instance.raidAvatarCache = ao;
        }, null);
        while (fetchAvatar.MoveNext())
            yield return fetchAvatar.Current;

        // Both fetches must succeed, or the start stops here and the panel stays where it is.
        if (playerDataList == null || playerAvatarList == null)
        {
            Debug.LogWarning("Failed to get player data or avatar data!");
            yield break;
        }

        // Bake
        for (int i = 0; i < sets.units.Count; ++i)
        {
            // Player units without matching user or avatar data are skipped with a warning and
            // keep their unbaked values.
            if (sets.units[i].IsAI())
                continue;

            int userIdx = playerDataList.FindIndex(udo => (udo.UID == sets.units[i].ownerUID));
            int avatarIdx = playerAvatarList.FindIndex(ao => (ao.UID == sets.units[i].ownerUID));
            if (userIdx < 0 || avatarIdx < 0)
            {
                Debug.LogWarning("User data or avatar data of " + sets.units[i].ownerUID + " not found");
                continue;
            }
                
            UnitSaveData saveData = sets.units[i];
            int unitID = saveData.ID;
            UnitObject uo = playerDataList[userIdx].GetUnitObjByID(unitID);
            sets.units[i].BakeFromUserData(playerDataList[userIdx], uo.id);

            // The playerData entry for the owner gets the fetched avatar and the same user data,
            // so each client can rebuild every player.
            int multiPlayUserIdx = sets.playerData.FindIndex(mpud => (mpud.UID == sets.units[i].ownerUID));
            sets.playerData[multiPlayUserIdx].avatarData = playerAvatarList[avatarIdx];
            sets.playerData[multiPlayUserIdx].BakeFromUserData(playerDataList[userIdx], unitID);
        }

        // Maps each player's UID to a one-item list holding the first entry of their current team.
        // Players whose team lookup returns null are left out.
        Dictionary<string, List<int>> TEMPunitDic = new Dictionary<string, List<int>>();
        foreach (var player in playerDataList)
        {
            var team = player.GetTeamList(player.teamCurrent);
            if (team == null)
                continue;

            TEMPunitDic.Add(player.UID, new List<int>() { team[0] });
        }

        var paramSt = new Dictionary<string, object>();
        paramSt.Add("UID", ClientData.instance.UserData.UID);
        paramSt.Add("region", areaID);
        paramSt.Add("questID", stageID);
        paramSt.Add("difficulty", difficulty);
        paramSt.Add("hostID", ClientData.instance.raidCache.hostID);
        paramSt.Add("roomUID", ClientData.instance.raidCache.roomUID);
        paramSt.Add("userUnits", TEMPunitDic);

        var res = new ServerResponseObject();
        var createStage = ServerUtil.RESTCall("CreateStage", paramSt, res);
        while (createStage.MoveNext())
            yield return createStage.Current;
        // A failed call, or one of the two refusal results, waits 2 seconds and returns to the
        // Base scene without broadcasting anything.
        if (res.IsFailed)
        {
            Debug.LogWarning("CreateStage Failed!");
            yield return new WaitForSeconds(2);
            Application.LoadLevel("Base");
            yield break;
        }
        else if (res.Result == "not_enough_ap" || res.Result == "incorrect_time")
        {
            Debug.Log(res.Result);
            yield return new WaitForSeconds(2);
            Application.LoadLevel("Base");
            yield break;
        }

        // Only the host sends StartStage. A failure there is only logged, and the start goes
        // ahead.
        if ( ClientData.instance.raidCache.hostID == ClientData.instance.UserData.UID )
        {
            var paramStart = new Dictionary<string, object>();
            paramStart.Add("UID", ClientData.instance.UserData.UID);
            paramStart.Add("roomUID", ClientData.instance.raidCache.roomUID);

            var resStart = new ServerResponseObject();
            var startStage = ServerUtil.RESTCall("StartStage", paramStart, resStart);
            while (startStage.MoveNext())
                yield return startStage.Current;
            if (resStart.IsFailed)
            {
                Debug.LogWarning("StartStage Failed! :" + resStart.Result);
            }
        }

        // The full settings are serialized behind the start prefix. Receivers strip the prefix in
        // OnTalk and parse the rest in OnStart.
        TEMPmsg = tempMsgKeyStr + JsonMapper.ToJson( sets );
        Debug.LogWarning(TEMPmsg);
        CoroutineHub.GetInstance().StartCoroutine(Talking(TEMPmsg));

        InitPrefab.GoStageScene();
    }

    /// <summary>
    /// In the lobby this hides the panel and closes the message box. In a raid it only closes the
    /// socket and leaves the panel open.
    /// </summary>
    public void Close()
    {
        SystemSFX.GetInstance().Play("SFX/System/cancel");

        if (state == RaidLobbyState.LOBBY)
        {
            gameObject.SetActive(false);
            LobbyMode.instance.CloseMsgBox(null);
        }
        else if(state == RaidLobbyState.RAID)
        {
            SocketUtil.Close();
        }
    }
}
