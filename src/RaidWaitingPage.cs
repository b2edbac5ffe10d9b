/*
 * Runs the waiting room of a multiplayer raid: it shows the chosen quest, the members with their
 * chosen units, a chat feed and the members' raid buffs, and it drives everything from socket
 * events plus REST calls. Room state lives in ClientData.instance.raidCache, which is refetched
 * through GetRoom whenever a member connects, leaves or picks a unit, and the host then broadcasts
 * so every client refetches too. Only the host can kick or start. Starting sends startStage to
 * every client, and each client then refetches the room, creates the stage on the server, builds
 * QuestPassData.multiData and loads the stage scene. Socket handlers are registered in OnEnable
 * and released in OnDisable, so the page reacts to room events only while it is active.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class RaidWaitingPage : UIFramePage {
	/// <summary>
	/// Switches between the three sub-pages; openChatBox, openPurchasePage and openCharPage each
	/// activate exactly one of them.
	/// </summary>
	public TabPage rootTab;
	public GameObject ChatBoxPage;
	public GameObject PurchasePage;
	public GameObject ChooseCharPage;
    /// <summary>
    /// The teammate head card currently highlighted; SelectTarget clears its highlight before
    /// highlighting another, so at most one stays selected.
    /// </summary>
    public UnitsCard ActiveSelectKick;

    public UILabel QuestNameLabel;
    public UIGrid TBGrid;
    /// <summary>
    /// Cards showing each buff's summed count across the room; UpdateTotalBuff fills them by
    /// position and needs at least as many entries as there are buff ids (three).
    /// </summary>
    public List<RaidBuffCard> TotalBuff;
	public UILabel QuestRankPointLabel;
	public UILabel RecommandLvLabel;
    public UILabel APCostLabel;
    public UIButton EnterBtn;

    public UIButton KickBtn;
    public UISprite EnableEnterSprite;    

    public UIGrid TeammateGrid;
    public GameObject TeammatePrefab;
    /// <summary>
    /// Cards rebuilt from scratch on every UpdatingRaid; KickOutTeammate scans them for the
    /// selected head.
    /// </summary>
    public List<RaidAllyCard> teammateList;

    public UIInput ChatInputBox;
    public UIScrollView ChatScroll;
    public UIGrid ChatGrid;
    public GameObject RaidChatCardPrefab;
    public GameObject RaidChatMyCard;
	/// <summary>
	/// Live chat cards, oldest first; SomeoneTalk trims it to five.
	/// </summary>
	public List<RaidChatCard> chatCards = new List<RaidChatCard>();
	/// <summary>
	/// The last accepted outgoing message, used to reject an identical repeat; rejected attempts
	/// leave it unchanged.
	/// </summary>
	private string lastChatMsg = string.Empty;

	public UIScrollView UnitScroll;
	public UIGrid UnitGrid;
	public GameObject UnitPrefab;

    /// <summary>
    /// Purchase cards filled by position from ClientData.GetRaidBuffObject, so the list must be at
    /// least as long as that sequence.
    /// </summary>
    public List<RaidBuffCard> PurchaseBuff;

	/// <summary>
	/// Holds the room-scoped socket handlers and the outgoing calls; it is created once and then
	/// reused across enable and disable cycles.
	/// </summary>
	private CustomAction socketAct;

    /// <summary>
    /// Shape of the JSON payload of connectRoom and disconnectRoom events; OnSomeoneDisconnect
    /// reads only UID from it.
    /// </summary>
    public class ConnectRes {
        public string UID;        
        public string[] UIDList;        
    }

	void Start() {
		
	}
	
	void Update() {
        // Recomputed every frame, so a buff disappears from the totals as soon as its end time
        // passes, without waiting for a server refresh.
        UpdateTotalBuff();
	}

	void OnEnable() {
		// Created lazily because OnEnable can run many times; later enables reuse the same object
		// and only re-enable it.
		if(socketAct == null)
			socketAct = new CustomAction();
		socketAct.Enable(true);

		// These three events go through the global SocketUtil table rather than socketAct, so
		// OnDisable must remove each one explicitly.
		SocketUtil.AddAction("disconnect", OnDisconnect);
		SocketUtil.AddAction("connectRoom", OnSomeoneConnect);
		SocketUtil.AddAction("disconnectRoom", OnSomeoneDisconnect);
		// Chat payloads arrive as a flat string map with UID and msg keys, the same keys Talking
		// sends.
		socketAct.Add("talk",(SocketUtil.SocketResponse res)=>{
			Debug.Log("talk:"	+ res.result);
			Dictionary<string, string> json = JsonMapper.ToObject<Dictionary<string, string>>(res.result);
			SomeoneTalk(json["UID"], json["msg"]);
		});		
		// Each of these names matches a socketAct.Call sent elsewhere in this class, so a client
		// both sends and receives the same event.
		socketAct.Add("selectUnit", SomeoneSelectUnit);		
		socketAct.Add("startStage", OnStartStage);
		socketAct.Add("broadcastSelectUnits", OnBroadcastSelectUnits);
		socketAct.Add("sendBuyCard", OnSomeoneBuyCard);
		socketAct.Add("kickUser", OnKickUser);
	}

	void OnDisable(){
		// Only the three global handlers are removed; the socketAct handlers stay registered but
		// switched off until the next OnEnable.
		socketAct.Enable(false);
		
		SocketUtil.RemoveAction("disconnect", OnDisconnect);
		SocketUtil.RemoveAction("connectRoom", OnSomeoneConnect);
		SocketUtil.RemoveAction("disconnectRoom", OnSomeoneDisconnect);
	}

	public override void OnOpen(string[] param){
		base.OnOpen(param);
		
		// Finds the quest whose region and quest id both match the cached room; if none matches,
		// quest stays null and the name, level, cost and point labels keep their old text.
		SocketUtil.RoomObject raidCache = ClientData.instance.raidCache;
		Dictionary<KeyValuePair<int, int>, QuestObject> quests = QuestGroupObject.GetCurrentRaidQuest();
		int areaID = 0;
        QuestObject quest = null;
		foreach(KeyValuePair<KeyValuePair<int, int>, QuestObject> kv in quests){
			var kkey = kv.Key;
			int regionID = kkey.Key;
			int questID = kv.Key.Value;
			QuestObject q = kv.Value;
			if(raidCache.areaID == regionID && raidCache.questID == questID){
                quest = q;
				areaID = regionID;
				break;
			}
		}
        
        if(quest != null){
            if(string.IsNullOrEmpty(quest.nameOR)){
                // The label shows the quest name, a line break, then the room id from character
                // index seven onward; nameOR, when present, is shown as is instead of a captioned
                // name.
                QuestNameLabel.text = Caption.Get(quest.name) + "\n(#" + ClientData.instance.raidCache.roomUID.Substring(7) + ")";
            }else{
                QuestNameLabel.text = quest.nameOR + "\n(#" + ClientData.instance.raidCache.roomUID.Substring(7) + ")";
            }
			// The recommended level shown is the first entry of the quest's levels, the same value
			// StartingRaid gives every enemy.
			RecommandLvLabel.text = quest.levels[0].ToString();
            APCostLabel.text = string.Format(Caption.Get("APCost"), quest.cost);

			// Looks up the raid rules for this region and matches them to the quest by id to get
			// rank points.
			RaidDataObject[] rdoArr = ClientData.instance.raidDataList[areaID];
			foreach(RaidDataObject rdo in rdoArr){
				if(rdo.id == quest.id){
					int point = rdo.basePoint;
					if(raidCache.hostID == ClientData.instance.UserData.UID){
						// The host's bonus is applied with integer math scaled by 1000: basePoint
						// 300 and hostBonus 1200 give 360, while 301 and 1250 give 376 because
						// 376.25 is truncated.
						point = (point * rdo.hostBonus) / 1000;
					}
                    QuestRankPointLabel.text = point.ToString();
				}
			}
        }

		// Old chat cards are cleared before the room is refetched, so a reopened page never shows
		// messages from a previous room.
		ClearChat();
		UpdateRaid();
		openChatBox();
	}

	public override void OnClose(){
		Debug.Log("Onclose Raid");		
		base.OnClose();
		Clear();
        // Closing the page also closes the socket, which is how a kicked player leaves the room
        // through OnKickUser.
        SocketUtil.Close();
	}

    public void openChatBox(){
        ButtonSFX.ins.Open();
        PurchasePage.SetActive(false);
        ChooseCharPage.SetActive(false);
        ChatBoxPage.SetActive(true);
	}
    public void openPurchasePage(){
        ButtonSFX.ins.Open();
        ChatBoxPage.SetActive(false);
        ChooseCharPage.SetActive(false);
        PurchasePage.SetActive(true);
        // Restarting the coroutine refetches the buff list each time the purchase page opens.
        StopCoroutine("OpeningPurchasePage");
        StartCoroutine(OpeningPurchasePage());
	}
    public void openCharPage(){
        PurchasePage.SetActive(false);
        ChatBoxPage.SetActive(false);
        ChooseCharPage.SetActive(true);
        SelectListPage sl = ChooseCharPage.GetComponent<SelectListPage>();
        // The unit picker reports back through SelectUnit, which sends the choice and returns to
        // the chat box.
        sl.Open();
	}

	public void SendChatMsg(){
        ButtonSFX.ins.Ok();
		string context = ChatInputBox.value;
		// The input is cleared before validation, so even a rejected message is removed from the
		// box.
		ChatInputBox.value = string.Empty;
		if(string.IsNullOrEmpty(context)){
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), Caption.Get("SnsErr_WordCountMin"), null);
			return;
		}

		//防呆
		if(context == lastChatMsg){
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), Caption.Get("SnsErr_SameContent"), null);
			return;
		}

		lastChatMsg = context;
		StopCoroutine("Talking");
		// The message is not added locally here; it appears only when the server echoes the talk
		// event back to SomeoneTalk.
		StartCoroutine(Talking(ClientData.instance.UserData.UID, context));
	}

    public void EnterIntoStage(){
        ButtonSFX.ins.Open();
        StopCoroutine("EnteringIntoStage");
        StartCoroutine(EnteringIntoStage());
    }

    /// <summary>
    /// Highlights the tapped teammate for a possible kick; tapping your own card also opens the
    /// unit picker so you can change your unit.
    /// </summary>
    public void SelectTarget(RaidAllyCard target){
        ButtonSFX.ins.Open();
        UnitsCard unitCard = target.Head;
        if(unitCard != null){
            if(ActiveSelectKick != null){
                ActiveSelectKick.SelectCard(false);
            }
            ActiveSelectKick = unitCard;
            unitCard.SelectCard(true);
        }

		if(unitCard.UID == ClientData.instance.UserData.UID){
			openCharPage();
		}
    }

    public void KickOutTeammate(){
        ButtonSFX.ins.Click();
        Debug.LogWarning("fake kick out");

        // Only the host may kick; for anyone else the button press does nothing beyond the click
        // sound.
        if(ClientData.instance.raidCache.hostID != ClientData.instance.UserData.UID)
			return;
        
        // Kicks the first teammate whose head card is selected and stops, so at most one user is
        // kicked per press.
        foreach(RaidAllyCard target in teammateList){
            if(target.Head.isSelect){
                StopCoroutine("KickingUser");
                StartCoroutine(KickingUser(target.UID));
                break;
            }
        }
    }
	

	public void openChatList(){
		
	}

	public void RefreshChatList(){

	}

	public void openSelectUnitList(){
		
	}

    public void clearSelectUnitList(){

    }

	public void SelectUnit(UnitsCard uc){
		Debug.Log("Wait page select " + uc.name );
		// The choice is sent to the server first; openChatBox runs straight away without waiting
		// for that coroutine.
		StartSelectUnit(uc.unitID);
		openChatBox();
	}

	//send select unit to server through SocketIO
	private void StartSelectUnit(int unitID){
		Debug.Log("StartSelectUnit");
		StopCoroutine("SelectingUnit");
		StartCoroutine(SelectingUnit(unitID));
	}

	/// <summary>
	/// Records the unit choice on the server through UseRoomUnit, then tells the room over the
	/// socket; the host's SomeoneSelectUnit turns that into a broadcast so everyone refetches.
	/// </summary>
	IEnumerator SelectingUnit(int unitID){
		Dictionary<string, object> param = new Dictionary<string, object>();		
		ServerResponseObject sro = new ServerResponseObject();		
		IEnumerator RESTCall = ServerUtil.RESTCall("UseRoomUnit", param, sro);
		// The dictionary is filled after RESTCall receives it; it is the same object, so these
		// entries are visible when the call is iterated below.
		param.Add("unitID", unitID);
		param.Add("roomUID", ClientData.instance.raidCache.roomUID);
		
		while(RESTCall.MoveNext())
			yield return RESTCall.Current;

		Debug.Log("UseRoomUnit : " + sro.Result);

		// Success here means an empty Result; any non-empty Result is treated as an error key and
		// shown through Caption.Get.
		if(sro.IsFailed || !string.IsNullOrEmpty(sro.Result)){
			
			if(sro.IsFailed){
				// A transport failure sends the player back to the raid page, whereas a server
				// error key only shows a message and leaves the player in the room.
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", sro.Result), (GameObject go) => { 
					GoBackPage();
				});
			}else{
				
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(sro.Result), (GameObject go) => { 
					
				});
			}
			yield break;
		}

		Dictionary<string, string> send = new Dictionary<string, string>();
		send.Add("UID", ClientData.instance.UserData.UID);
		send.Add("unitID", unitID.ToString());
		SocketUtil.SocketResponse socketRes = new SocketUtil.SocketResponse();
		IEnumerator socketCall = socketAct.Call("selectUnit", send, socketRes);

		while(socketCall.MoveNext()){
			yield return socketCall.Current;
		}
	}
	
	//Host send result to broadcast to all player 
	private void BroadcastSelectUnits(){
		Debug.Log("BroadcastSelectUnits");
		StopCoroutine("BroadcastingSelectUnits");
		StartCoroutine(BroadcastingSelectUnits());
	}

	IEnumerator BroadcastingSelectUnits(){
		Dictionary<string, string> param = new Dictionary<string, string>();		
		SocketUtil.SocketResponse sro = new SocketUtil.SocketResponse();		
		// An empty payload: the broadcast only tells clients to refetch, and they get the data
		// from GetRoom.
		IEnumerator SendBroadcastSelectUnitsTask = socketAct.Call("broadcastSelectUnits", param, sro);
		
		while(SendBroadcastSelectUnitsTask.MoveNext())
			yield return SendBroadcastSelectUnitsTask.Current;
	}

	void OnBroadcastSelectUnits(SocketUtil.SocketResponse sro){
		Dictionary<string, string> json = JsonMapper.ToObject<Dictionary<string, string>>(sro.result);
		Debug.Log("OnBroadcastSelectUnits");
		
		//Update raid
		UpdateRaid();
	}

	void SomeoneSelectUnit(SocketUtil.SocketResponse sro){
		Debug.Log("SomeoneSelectUnit");

		// Only the host answers a unit selection, so each change produces a single broadcast
		// rather than one per client.
		if(ClientData.instance.UserData.UID != ClientData.instance.raidCache.hostID)
			return;

		Dictionary<string, string> json = JsonMapper.ToObject<Dictionary<string, string>>(sro.result);		
		string UID = json["UID"];
		int unitID = int.Parse(json["unitID"]);
		
		BroadcastSelectUnits();
	}

    /// <summary>
    /// Host-only start: it requires exactly four members, then sends startStage with a random table
    /// seed and size that every client receives and uses identically.
    /// </summary>
    IEnumerator EnteringIntoStage(){
        var raidCache = ClientData.instance.raidCache;
        if(raidCache.hostID != ClientData.instance.UserData.UID){
            yield break;
        }

        if(raidCache.member.Count != 4){
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("RaidMemberNotEnough"), null);
            yield break;
        }

		BaseLobbyMode.instance.OpenConnectingPage();
		
		//Random seed and size
        System.DateTime time = System.DateTime.Now;
        // Seed mixes milliseconds and seconds, giving 0 to 10049: at 12:00:07.345 it is 3450 + 7 =
        // 3457.
        int seed = time.Millisecond * 10 + time.Second;
        // Size is 2000 plus the day of the month, so 2001 to 2031; on the 15th it is 2015.
        int size = 2000 + time.Day;
        
		Dictionary<string, string> param = new Dictionary<string, string>();
        param.Add("UID",        raidCache.hostID);
        param.Add("seed",       seed.ToString());
        param.Add("size",       size.ToString());
        SocketUtil.SocketResponse sro = new SocketUtil.SocketResponse();
        IEnumerator StartStage = socketAct.Call("startStage", param, sro);

        while(StartStage.MoveNext())
            yield return StartStage.Current;
        yield break;
    }

    void OnStartStage(SocketUtil.SocketResponse sro){
		// Every client, including the host, starts the raid from this same event, so all of them
		// build the stage with the same seed and size.
		Dictionary<string, string> json = JsonMapper.ToObject<Dictionary<string, string>>(sro.result);		
		string UID = json["UID"];
		int seed = int.Parse(json["seed"]);
		int size = int.Parse(json["size"]);
        // Run on the shared CoroutineHub rather than this page, so the coroutine is not tied to
        // this page's GameObject being active while the scene changes.
        CoroutineHub.GetInstance().StopCoroutine("StartingRaid");
        CoroutineHub.GetInstance().StartCoroutine(StartingRaid(seed, size));
    }

    /// <summary>
    /// Builds and enters the co-op stage: refetch the room, create the stage on the server, lay out
    /// enemy and ally units, fetch each player's data and avatar, bake them into the units and load
    /// the stage scene.
    /// </summary>
    IEnumerator StartingRaid(int seed, int size){
        BaseLobbyMode.instance.OpenConnectingPage();

        Debug.Log("StartingRaid");
		Dictionary<string, object> param = new Dictionary<string, object>();		
		param.Add("roomUID", ClientData.instance.raidCache.roomUID);
		param.Add("UID", ClientData.instance.UserData.UID);
		ServerResponseObject sro = new ServerResponseObject();
		// The room is refetched so usedUnits and sequence reflect every choice made up to the
		// start signal.
		IEnumerator RESTCall = ServerUtil.RESTCall("GetRoom", param, sro);

		while(RESTCall.MoveNext())
			yield return RESTCall.Current;
		Debug.Log("GetRoom:" + sro.Result);
		if(!sro.IsFailed && !string.IsNullOrEmpty(sro.Result)){
			ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);
		}else{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", sro.Result), (GameObject go) => { 
				GoBackPage();
			});
			yield break;
		}

		SocketUtil.RoomObject raidCache = ClientData.instance.raidCache;
        
        Dictionary<string, object> param2 = new Dictionary<string, object>();		
        param2.Add("UID",            ClientData.instance.UserData.UID);
        param2.Add("region",           raidCache.areaID);
        param2.Add("questID",      raidCache.questID);
        param2.Add("difficulty",        0);
        param2.Add("hostID",            raidCache.hostID);
        param2.Add("roomUID",           raidCache.roomUID);

		Dictionary<string, object> thisPlayerChooseUnits = new Dictionary<string, object>();
		// The server expects each player's units as an array, so each single chosen unit is
		// wrapped in a one-element array keyed by UID.
		foreach(KeyValuePair<string, int> unitChoosed in raidCache.usedUnits){
			thisPlayerChooseUnits.Add(unitChoosed.Key, new int[]{unitChoosed.Value});
		}

        param2.Add("userUnits",         thisPlayerChooseUnits);
        
        ServerResponseObject sro2 = new ServerResponseObject();
        IEnumerator RESTCall2 = ServerUtil.RESTCall("CreateStage", param2, sro2);

        while(RESTCall2.MoveNext())
            yield return RESTCall2.Current;

        // A failed CreateStage waits two seconds and reloads the UISystem scene rather than
        // returning to the raid page.
        if(sro2.IsFailed){
			Debug.LogWarning("CreateStage Failed!");
			yield return new WaitForSeconds(2.0f);
			Application.LoadLevel("UISystem");
            yield break;
        } 
        
		// Both of these result strings show the same not-enough-AP message and leave the player in
		// the waiting room.
		if(sro2.Result == "not_enough_ap" || sro2.Result == "incorrect_time"){
			Debug.Log(sro2.Result);
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("NotEnoughAP"), null);
            yield break;
        }

        StageCache sc = JsonMapper.ToObject<StageCache>(sro2.Result);
        // The stage cost is subtracted through UpdateAlarm by passing the negated amount.
        BaseLobbyMode.instance.UpdateAlarm(-sc.cost);

        QuestObject quest = QuestObject.GetQuestObject(raidCache.questID , raidCache.areaID);

        int playerCnt = 0;
        // playerCnt counts every ally slot, including the ones later filled by AI, and is only
        // used for the warning below.
        foreach(QuestObject.UnitSlot playerSlot in quest.allies){
            playerCnt++;
        }

        SocketUtil.RoomObject rc = raidCache;
        // Players are taken in room sequence order; this order decides which ally slot each player
        // gets.
        List<string> players = rc.sequence;

        if(players.Count > playerCnt)
            Debug.LogWarning("Too many players!");

        //build stage-setting data
        QuestPassData.IsCoOp = true;
        QuestPassData.multiData = new StageSettingData();
        StageSettingData ssd = QuestPassData.multiData;
		ssd.areaID = raidCache.areaID;
		ssd.stageID = raidCache.questID;
		ssd.randTableSeed = seed;
		ssd.randTableSize = size;

        //player
        for(int playerIdx = 0; playerIdx < players.Count; playerIdx++){
            // One playerData entry per player, in sequence order; avatar and unit data are filled
            // in later by UID lookup.
            ssd.playerData.Add(new MultiPlayUserData());
            ssd.playerData[ssd.playerData.Count - 1].UID = players[playerIdx];
        }

        //units
        ssd.units.Clear();
        int unitPos = 0;

        //enemy
        int enemyEnd = quest.enemys.Count;

        // Enemies are added first, so their list index equals their position in quest.enemys and
        // their initIdx runs 0 to count minus one.
        for(int enemyIdx = 0 ; enemyIdx < quest.enemys.Count ; enemyIdx++){

            ssd.units.Add(new UnitSaveData());

            //initial data
            ssd.units[enemyIdx].ID = quest.enemys[enemyIdx].id;
            ssd.units[enemyIdx].team = 3;
            ssd.units[enemyIdx].gridPos = new Point(quest.enemys[enemyIdx].x , quest.enemys[enemyIdx].y);
            ssd.units[enemyIdx].height = quest.GetRawHeight(quest.enemys[enemyIdx].x , quest.enemys[enemyIdx].y);
            ssd.units[enemyIdx].eularAngle = new float[3] {0.0f , SceneController.RotationFromDir(quest.enemys[enemyIdx].dir) , 0.0f};
            // Enemies are created with HP -1 and the quest's first level, owned by AI.
            ssd.units[enemyIdx].HP = -1;
            ssd.units[enemyIdx].Lv = quest.levels[0];
            ssd.units[enemyIdx].aiType = quest.enemys[enemyIdx].aiType;
            ssd.units[enemyIdx].ownerUID = "AI";
            ssd.units[enemyIdx].initIdx = unitPos++;
        }

        //player
        int playerIdx2 = -1;
        // Allies follow the enemies. Ids of 2000 or more stay AI-owned quest units, and each other
        // slot goes to the next player in sequence. With ally ids 10, 2005, 11, 12, 13 and three
        // players, the units are player 0, AI, player 1, player 2, and the slot for 13 is removed.
        for(int allyIdx = 0 ; allyIdx < quest.allies.Count ; allyIdx++){
            ssd.units.Add(new UnitSaveData());
            int unitIdx = ssd.units.Count - 1;

            // A negative team in the quest data is mapped to team 0.
            ssd.units[unitIdx].team = quest.allies[allyIdx].team >= 0 ? quest.allies[allyIdx].team : 0;
            ssd.units[unitIdx].gridPos = new Point(quest.allies[allyIdx].x , quest.allies[allyIdx].y);
            ssd.units[unitIdx].height = quest.GetRawHeight(quest.allies[allyIdx].x , quest.allies[allyIdx].y);
            ssd.units[unitIdx].eularAngle = new float[3] {0.0f , SceneController.RotationFromDir(quest.allies[allyIdx].dir) , 0.0f};
            // initIdx keeps counting on from the last enemy, so enemies and allies share one
            // running order.
            ssd.units[unitIdx].initIdx = unitPos++;

            if(quest.allies[allyIdx].id >= 2000){
                ssd.units[unitIdx].ID = quest.allies[allyIdx].id;
                ssd.units[unitIdx].ownerUID = "AI";
            } else{
                // When the players run out, the unplaced unit is removed and the loop ends, so any
                // later ally slots, including AI ones, are dropped too.
                if((playerIdx2 = playerIdx2 + 1) >= players.Count){
                    ssd.units.RemoveAt(unitIdx);
                    break;
                }
                // Player units get no ID here; their unit data is baked from the fetched user data
                // further down.
                ssd.units[unitIdx].ownerUID = players[playerIdx2];
            }
        }
        List<string> UIDs = new List<string>();
        // Collects the owner UID of every non-AI unit, one entry per unit, for the user data and
        // avatar requests.
        for(int i = 0 ; i < ssd.units.Count ; i++){
            if(ssd.units[i].IsAI())
                continue;
            UIDs.Add(ssd.units[i].ownerUID);
        }

        IEnumerator fetchUserData = ClientData.instance.FetchUserData(UIDs, delegate (List<UserDataObject> udo) {
			// An empty or null result leaves the cache as UpdatingRaid last set it instead of
			// clearing it.
			if(udo == null || udo.Count == 0){
				return;
			}
			ClientData.instance.raidUserDataCache = udo;
			foreach(UserDataObject d in ClientData.instance.raidUserDataCache){
				Debug.Log("UID:" + d.UID);
			}            
        }, null, ManageFriendsPage.friendIgnoreArr, true);

        while(fetchUserData.MoveNext())
            yield return fetchUserData.Current;
		
		IEnumerator fetchAvatar = ClientData.instance.FetchAvatar(UIDs, delegate(List<AvatarObject> ao) {
			if(ao == null || ao.Count == 0){
				return;
			}
			ClientData.instance.raidAvatarCache = ao;
		}, null);

        while(fetchAvatar.MoveNext())
            yield return fetchAvatar.Current;


        // Without both caches the stage cannot be baked, so the player is sent back to the raid
        // page and the scene does not load.
        if(ClientData.instance.raidUserDataCache == null || ClientData.instance.raidAvatarCache == null){
            Debug.LogWarning("Failed to get player data or avatar data!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", string.Empty), (GameObject go) => { 
				GoBackPage();
			});
			BaseLobbyMode.instance.CloseConnectingPage();
        }else{
            for(int unitIdx = 0 ; unitIdx < ssd.units.Count ; unitIdx++){
                if(ssd.units[unitIdx].IsAI()){
                    continue;
                }
                string uid = ssd.units[unitIdx].ownerUID;
                // A unit whose owner has no user data or avatar is skipped and keeps only its
                // position data from the loop above.
                int udoIdx = ClientData.instance.raidUserDataCache.FindIndex(delegate (UserDataObject data) {
                    return data.UID == uid;
                });
                int aIdx = ClientData.instance.raidAvatarCache.FindIndex(delegate (AvatarObject avatar) {
                    return avatar.UID == ssd.units[unitIdx].ownerUID;
                });
                
                if(udoIdx < 0 || aIdx < 0){
                    Debug.LogWarning("User data or avatar data of " + ssd.units[unitIdx].ownerUID + " not found");
                    continue;
                }

				// The unit id comes from the refetched room's usedUnits, the same value sent to
				// CreateStage for this player.
				int unitID = raidCache.usedUnits[uid];
                UserDataObject udo = ClientData.instance.raidUserDataCache[udoIdx];
                UnitObject uo = udo.GetUnitObjByID(unitID);
                AvatarObject ao = ClientData.instance.raidAvatarCache[aIdx];
                ssd.units[unitIdx].BakeFromUserData(udo, unitID);
                
                // The unit and its owner's playerData entry are baked from the same user data and
                // unit id, so both describe the same unit.
                int plIdx = ssd.playerData.FindIndex(delegate (MultiPlayUserData x) {
                    return x.UID == ssd.units[unitIdx].ownerUID;
                });
                ssd.playerData[plIdx].avatarData = ao;
                ssd.playerData[plIdx].BakeFromUserData(udo, unitID);
            }
			
			InitPrefab.GoStageScene();
        }
    }

	//===Chat related===//
	IEnumerator Talking(string UID, string context){
		//Send message to Server -> Broadcast to all member in socket
		Debug.Log("talking " + UID + ":" + context);
		Dictionary<string, string> param = new Dictionary<string, string>();		
		param.Add("UID", UID);
		param.Add("msg", context);
		SocketUtil.SocketResponse sro = new SocketUtil.SocketResponse();		
		IEnumerator sendMsgTask = socketAct.Call("talk", param, sro);
		
		while(sendMsgTask.MoveNext())
			yield return sendMsgTask.Current;

		Debug.Log("talk done" + sro.result);
	}

	/// <summary>
	/// Adds an incoming chat card, using a separate prefab for the local player's own messages. The
	/// card is set up only if the speaker has a chosen unit, and the feed is trimmed to the five
	/// newest cards.
	/// </summary>
	void SomeoneTalk(string UID, string context){
		Debug.Log(UID + " talk " + context);
		ChatScroll.ResetPosition();
		GameObject newChatGO = null;
		if(UID == ClientData.instance.UserData.UID){
			newChatGO = Instantiate(RaidChatMyCard) as GameObject;
		}else{
			newChatGO = Instantiate(RaidChatCardPrefab) as GameObject;			
		}
		newChatGO.SetActive(true);
		ChatGrid.AddChild(newChatGO.transform);
		MiscUtilities.ResetLocalTransformation(newChatGO.transform);
		RaidChatCard newChat = newChatGO.GetComponent<RaidChatCard>();
		chatCards.Add(newChat);
		Dictionary<string, int> tmpUnitList = ClientData.instance.raidCache.usedUnits;
		if(tmpUnitList.ContainsKey(UID)){
			newChat.Setup(tmpUnitList[UID], UID, context);
		}

		//刪掉目前chat storage中 最上面那個(最舊的) 包含移除gameobject
		while(chatCards.Count > 5){
			RaidChatCard target = chatCards[0];
			chatCards.Remove(target);			
			Destroy(target.gameObject);
			Debug.Log("delete chat card");
		}
		// Layout is refreshed after both adding and trimming so the grid has no gaps.
		ChatGrid.repositionNow = true;
		ChatScroll.ResetPosition();
	}

	void ClearChat(){//when back to lobby or created a new chat room
		while(chatCards.Count > 0){
            RaidChatCard target = chatCards[0];
            chatCards.Remove(target);            
            Destroy(target.gameObject);
        }
	}

	//===Utility & test===//
    void Clear(){
		
    }
    
    void GoBackPage(){
        // Closes this page and navigates to the raid page route; used on every fatal room error
        // and on socket disconnect.
        UIFrameManager.CloseURL(URL);
        UIFrameManager.GoURL("/raidpage/");
    }

    void OnDisconnect(SocketUtil.SocketResponse res){
        Debug.Log("OnDisconnect");
        // A disconnect while the page is inactive is ignored, so it does not navigate away from
        // some other page.
        if(this.gameObject.activeSelf == false)
            return;
        GoBackPage();
    }
    
    void OnSomeoneConnect(SocketUtil.SocketResponse res){

		Debug.Log("Someone connect ,res" + res.result);

        //===get connect message===
        //update raid cache and total unit list 
		ConnectRes t = JsonMapper.ToObject<ConnectRes>(res.result);
		// The connect payload is parsed, but the room is refetched in full anyway; the host then
		// broadcasts so the other clients refetch too.
		UpdateRaid();
        //if this player is host, broadcast updateraid and send update message
        if(ClientData.instance.raidCache.hostID == ClientData.instance.UserData.UID){
			BroadcastSelectUnits();
		}
    }

    void OnSomeoneDisconnect(SocketUtil.SocketResponse res){
        Debug.Log("Someone disconnect " + res.result);
        
        ConnectRes t = JsonMapper.ToObject<ConnectRes>(res.result);
		SocketUtil.RoomObject localCache = ClientData.instance.raidCache;
		// The leaver is removed locally and the first remaining UID in sequence becomes host, so
		// the new host can broadcast at once without waiting for the refetch.
		localCache.member.Remove(t.UID);
		localCache.sequence.Remove(t.UID);
		localCache.hostID = localCache.sequence[0];

		UpdateRaid();

		if(ClientData.instance.raidCache.hostID == ClientData.instance.UserData.UID){
			BroadcastSelectUnits();
		}
    }

    /// <summary>
    /// Restarts the room refresh; each call fetches the room again from the server.
    /// </summary>
    void UpdateRaid(){
        Debug.Log("UpdateRaid");
        StopCoroutine("UpdatingRaid");
        StartCoroutine(UpdatingRaid());
    }

    /// <summary>
    /// Refreshes the room: GetRoom into raidCache, host-only buttons, then the members' buffs, user
    /// data and avatars, and finally the teammate cards rebuilt from usedUnits.
    /// </summary>
    IEnumerator UpdatingRaid(){
        Debug.Log("UpdatingRaid");
        //GetRaid info first
		Dictionary<string, object> param = new Dictionary<string, object>();		
		param.Add("roomUID", ClientData.instance.raidCache.roomUID);
		param.Add("UID", ClientData.instance.UserData.UID);
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator RESTCall = ServerUtil.RESTCall("GetRoom", param, sro);

		while(RESTCall.MoveNext())
			yield return RESTCall.Current;
        
		Debug.Log("GetRoom:" + sro.Result);

		// A failed request reports a connection error, while a successful request with empty data
		// means the room no longer exists; both send the player back.
		if(!sro.IsFailed && !string.IsNullOrEmpty(sro.Result)){
			ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);
		}else{
			

			if(sro.IsFailed){
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", sro.Result), (GameObject go) => { 
					GoBackPage();
				});
			}else{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_RoomNotFound"), (GameObject go) => { 
					GoBackPage();
				});
			}

			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		SocketUtil.RoomObject raidCache = ClientData.instance.raidCache;
        // The enter and kick controls are shown as active only for the host, recomputed after each
        // refetch since the host can change.
        SetEnterBtn(raidCache.hostID.Equals(ClientData.instance.UserData.UID));
		KickBtn.gameObject.SetActive(raidCache.hostID.Equals(ClientData.instance.UserData.UID));

        List<string> memberIDArr = new List<string>();
        foreach(KeyValuePair<string, SocketUtil.RoomMember> mem in raidCache.member){
            memberIDArr.Add(mem.Key);
        }

        // Buffs, user data and avatars are fetched one after another, each for every current
        // member.
        IEnumerator buffTask = UpdatingRaidBuffArr(memberIDArr.ToArray());
        while(buffTask.MoveNext())
            yield return buffTask.Current;

        IEnumerator userDataTask = ClientData.instance.FetchUserData(memberIDArr, delegate(List<UserDataObject> userDataList) {
            // The cache is nulled before the check, so an empty result leaves it null and
            // StartingRaid then treats the data as missing.
            ClientData.instance.raidUserDataCache = null;
			if(userDataList == null || userDataList.Count == 0)
				return;
			ClientData.instance.raidUserDataCache = userDataList;
        }, null, ManageFriendsPage.friendIgnoreArr, true);
        while(userDataTask.MoveNext())
            yield return userDataTask.Current;
		
        IEnumerator avatarTask = ClientData.instance.FetchAvatar(memberIDArr, delegate(List<AvatarObject> avatarDataList) {
            ClientData.instance.raidAvatarCache = null;
			if(avatarDataList == null || avatarDataList.Count == 0)
				return;
			ClientData.instance.raidAvatarCache = avatarDataList;
        }, null);
        while(avatarTask.MoveNext())
            yield return avatarTask.Current;

		List<int> ids = new List<int>();
        Dictionary<string, int> raidChooseUnits = ClientData.instance.raidCache.usedUnits;
        foreach(KeyValuePair<string, int> entry in raidChooseUnits){
			if(!ids.Contains(entry.Value)){
	            ids.Add(entry.Value);
			}
        }

		// Cards are rebuilt from usedUnits rather than from members, so a member who has not
		// chosen a unit gets no card.
		ClearList();

        foreach(KeyValuePair<string, int> unitChoosed in raidChooseUnits){
            string UID = unitChoosed.Key;
            int unitID = unitChoosed.Value;

            GameObject go = Instantiate(TeammatePrefab) as GameObject;            
            TeammateGrid.AddChild(go.transform);
            MiscUtilities.ResetLocalTransformation(go.transform);
            go.SetActive(true);
            RaidAllyCard tmCard = go.GetComponent<RaidAllyCard>();
            teammateList.Add(tmCard);
            if(UID == ClientData.instance.UserData.UID){
				// The second argument marks the local player's own card.
				tmCard.Setup(unitID, true, UID);
            }else{
				tmCard.Setup(unitID, false, UID);
			}
		}
		TeammateGrid.repositionNow = true;
    }

    void ClearList() {
		foreach(RaidAllyCard go in teammateList){
			Destroy(go.gameObject);
		}
        teammateList.Clear();        
    }

    /// <summary>
    /// Refreshes the purchasable buff list and maps it to PurchaseBuff by position: buff i fills
    /// card i, inactive buffs hide their card, and active ones get the buy callback.
    /// </summary>
    IEnumerator OpeningPurchasePage(){
        BaseLobbyMode.instance.OpenConnectingPage();
        IEnumerator update = ClientData.UpdatingRaidBuffList();
        while(update.MoveNext())
            yield return update.Current;

        int buffCardIdx = 0;
        foreach(RaidBuffObject raidBuffData in ClientData.GetRaidBuffObject()){
            RaidBuffCard buffCard = PurchaseBuff[buffCardIdx];
            buffCardIdx++;
            if(raidBuffData.Active == false){
                buffCard.gameObject.SetActive(false);
                continue;
            }
			buffCard.gameObject.SetActive(true);
			buffCard.Setup(raidBuffData.id, true, true);
            buffCard.onBuyCard = OnBuyCard;
        }

        BaseLobbyMode.instance.CloseConnectingPage();
    }
    
    /// <summary>
    /// Fetches buff state for the given members. On failure the previous caches stay, and the list
    /// is never left null, since UpdateTotalBuff reads it every frame.
    /// </summary>
    IEnumerator UpdatingRaidBuffArr(string[] uidarr){
		Dictionary<string, object> param = new Dictionary<string, object>();		
		param.Add("UIDArr", uidarr);
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator RESTCall = ServerUtil.RESTCall("GetRaidBuffArr", param, sro);

		while(RESTCall.MoveNext())
			yield return RESTCall.Current;

        if(!sro.IsFailed){
			ClientData.instance.raidBuffInfoCaches = JsonMapper.ToObject<List<RaidBuffCache>>(sro.Result);
		}

        if(ClientData.instance.raidBuffInfoCaches == null){
            ClientData.instance.raidBuffInfoCaches = new List<RaidBuffCache>();
		}
    }

    /// <summary>
    /// The kick is only a socket message; every client, including the kicked one, reacts in
    /// OnKickUser.
    /// </summary>
    IEnumerator KickingUser(string UID){
        Dictionary<string, string> param = new Dictionary<string, string>();
        param.Add("UID", UID);
        SocketUtil.SocketResponse sro = new SocketUtil.SocketResponse();
        IEnumerator kickTask = socketAct.Call("kickUser", param, sro);

        while(kickTask.MoveNext())
            yield return kickTask.Current;
    }

    void OnKickUser(SocketUtil.SocketResponse res){
        Dictionary<string, string> json = JsonMapper.ToObject<Dictionary<string, string>>(res.result);

        string UID = json["UID"];

		// The notice names the kicked player only if their avatar is cached; otherwise no message
		// is shown.
		if(ClientData.instance.raidAvatarCache != null){
			foreach(AvatarObject ao in ClientData.instance.raidAvatarCache){
				if(ao.UID == UID){
					BaseLobbyMode.instance.OpenMsg(Caption.Get("KickOut"), Caption.Get("KickOutUser", ao.name), null);
				}
			}
		}

        // The kicked player closes the page, which also closes the socket.
        if(UID == ClientData.instance.UserData.UID){
            OnClose();
        }

        Debug.Log("kick " + UID);
    }

    /// <summary>
    /// Purchase cards call this after a buy so the other clients refetch buffs via sendBuyCard.
    /// </summary>
    void OnBuyCard(){
        StopCoroutine("SendingBuyCard");
        StartCoroutine(SendingBuyCard());
    }

    /// <summary>
    /// Any purchase in the room triggers a buff refetch for all current members.
    /// </summary>
    void OnSomeoneBuyCard(SocketUtil.SocketResponse res){
        StopCoroutine("UpdatingRaidBuffArr");
        SocketUtil.RoomObject rc = ClientData.instance.raidCache;
        List<string> memIDArr = new List<string>();
        foreach(KeyValuePair<string, SocketUtil.RoomMember> mem in rc.member)
            memIDArr.Add(mem.Key);
        StartCoroutine(UpdatingRaidBuffArr(memIDArr.ToArray()));
    }

    IEnumerator SendingBuyCard(){
        Dictionary<string, string> param = new Dictionary<string, string>();
        param.Add("UID", ClientData.instance.UserData.UID);
        SocketUtil.SocketResponse sro = new SocketUtil.SocketResponse();
        IEnumerator t = socketAct.Call("sendBuyCard", param, sro);
        while(t.MoveNext())
            yield return t.Current;
    }

    /// <summary>
    /// Counts unexpired buffs per buff id across all members and shows each count on the matching
    /// TotalBuff card; with no buff list at all the cards are reset. Only ids 1 to 3 are prefilled,
    /// so a buff id outside that range would have no key to increment.
    /// </summary>
    public void UpdateTotalBuff(){
        List<RaidBuffCache> buffList = ClientData.instance.raidBuffInfoCaches;
        if(buffList != null){
            System.DateTime nowTime = System.DateTime.Now;
            Dictionary<int, int> totalBuff = new Dictionary<int, int>();
            for(int i = 1; i <= 3; i++){
                totalBuff[i] = 0;
            }
            foreach(RaidBuffCache chace in buffList){
                foreach(RaidBuff rBuff in chace.raidBuffs){
                    // Buffs whose end time is already past are skipped. Example: member A holds
                    // buff 1 still running and buff 2 expired, member B holds buff 1, giving
                    // counts 1:2, 2:0, 3:0.
                    if(rBuff.endTime < nowTime){
                        continue;
                    }
                    totalBuff[rBuff.id]++;
                }
            }

            int count = 0;
            foreach(KeyValuePair<int, int> total in totalBuff){
                int buffID = total.Key;
                int cnt = total.Value;
                RaidBuffObject buffData = ClientData.GetRaidBuffObject(buffID);
                RaidBuffCard card = TotalBuff[count];
                if(card == null){
                    continue;
                }
                // Cards stay in the layout for every id but are hidden when that buff is not
                // active.
                card.gameObject.SetActive(buffData.Active);
                card.Setup(buffID, cnt);
                count++;
            }
            TBGrid.repositionNow = true;
        }else{
            ClearTotalBuff();
        }
    }

    /// <summary>
    /// Resets every total-buff card with id -1.
    /// </summary>
    public void ClearTotalBuff(){
        foreach(RaidBuffCard card in TotalBuff){
            card.Setup(-1, false, false);
        }
    }

    /// <summary>
    /// Enables the enter button and hides the overlay sprite for the host, and does the reverse for
    /// others; it does nothing if either reference is unset.
    /// </summary>
    public void SetEnterBtn(bool active){
        if(EnterBtn != null && EnableEnterSprite != null){
			EnterBtn.isEnabled = active;
            EnableEnterSprite.gameObject.SetActive(!active);
        }
    }
}
