/*
 * Drives the lobby scene. On its first frame it logs in again when needed, then refreshes user,
 * shop, guild and avatar data from the server one after another, preloads assets behind a progress
 * window, places teammate and guild avatars, and then plays any queued server events. After that,
 * Update keeps the AP timer and currency labels in step with ClientData, mouse drags over a ground
 * collider pan the camera within fixed bounds, and icon clicks open panels while freezing the
 * scene. A lottery calls the server, snapshots the old unit lists, refreshes user data and
 * preloads each prize. It then hands the results to the gacha UI one at a time, chaining through a
 * back callback. The static instance field lets other code and these coroutines reach the first
 * LobbyMode created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;
using SocketIO;

/// <summary>
/// The Rigidbody, together with the box collider added in Awake, lets this object receive the
/// OnMouseDown, OnMouseDrag and OnMouseUp calls used for camera panning.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class LobbyMode : MonoBehaviour
{
    /// <summary>
    /// Candidate camera placements. Enter picks one random index and uses it for both
    /// CameraPositionBase and CameraRotationBase, so the rotation array must be at least as long as
    /// the position array.
    /// </summary>
    public Vector3[] CameraPositionBase;
    public Vector3[] CameraPositionGuild;
    public Vector3[] CameraRotationBase;
    public Vector3[] CameraRotationGuild;
    public GameObject GachaUI;
    public AutoCamara MainCamera;
    public UICamera UICamera;
    /// <summary>
    /// Set only by the first LobbyMode to wake; later instances leave it pointing at that first
    /// one.
    /// </summary>
    public static LobbyMode instance;
    public SkillSelector SkillSelector;
    public TeamPanel TeamPanel;
    public QuestPanel QuestPanel;
    public SNSPanel SNSPanel;
    public GameObject RaidPanel;
    public PVPSelectorPanel PVPPanel;
    public LoadingFreeze LoadingPanel;
    public Window UpdateWindowObject;
    public UILabel APLabel;
    public UILabel APCounterLabel;
    public Transition Transition;
    public MessageBox MessageBox;
    public ItemPanel itemPanel;
    public GiftPanel giftPanel;
    public BuyGemsPanel BuyGemsPanel;
    public GameBiller GameBillers;
    public SystemPanel SystemPanel;
    public LotteryPanel lotteryPanel;
    public DailyRewardPanel dailyRewardPanel;
    public UILabel NameLabel;
    public UILabel GoldLabel;
    public UILabel GemLabel;
    public UILabel KarmaLabel;
    /// <summary>
    /// Static, so it keeps its value across scene loads. Start uses it to pick the guild or home
    /// icon set, and BackCallBack uses it to pick the lobby music.
    /// </summary>
    public static bool IsAtGuild;
    public GoNextStageButton nextStageButton;
    public GameObject PopupLayer;
    public UIButton LobbySwitchGuildButton;
    public UIButton LobbyGoNextStageButton;
    private Transform storyTrans;
    /// <summary>
    /// Seconds of play time per recovered AP point, counted down with Time.deltaTime in Update.
    /// </summary>
    private static int ADD_AP_TIME = 300;
    /// <summary>
    /// Seconds left until the next AP point. UpdateUserData derives it from the fractional part of
    /// the server AP value.
    /// </summary>
    private float APCounter = ADD_AP_TIME;
    private string storyFile = string.Empty;
    /// <summary>
    /// Snapshots taken in Lottery before user data is refreshed, so InitGacha can compare each
    /// prize against what the player owned before the draw.
    /// </summary>
    private List<UnitLibraryObj> oldUnitLibrary;
    /// <summary>
    /// True while a lottery request runs, so useLottary ignores repeat requests.
    /// </summary>
    private bool lottering = false;
    private List<UnitObject> oldUnits;
    /// <summary>
    /// Set by UpdateUserData when the server event queue has entries; Enter then starts RunEvent,
    /// which clears it.
    /// </summary>
    private bool hasEvent = false;
    private bool isFirstUpdate;
    /// <summary>
    /// True only for the first result of a draw, so that result gets the full envelope reveal and
    /// the rest use the quick show.
    /// </summary>
    private bool isFirstResult;
    /// <summary>
    /// Last mouse screen position, updated on press and on each drag step.
    /// </summary>
    private float x = 0;
    private float y = 0;
    /// <summary>
    /// Squared screen distance of the last drag step.
    /// </summary>
    private float dragOffsetValue;
    private bool isDrag = false;
    //Backend
    public ChatPostObject[] GuildUnitData;
    public GameObject socketIoPrefab;
    /// <summary>
    /// Pending draw results, consumed from the front by runLotteryResult.
    /// </summary>
    private List<LotteryResponseData> tempLotteryResult = new List<LotteryResponseData>();
    
    /// <summary>
    /// Becomes true after the first billing refresh of the gem store and stays true, so later
    /// openings skip the refresh.
    /// </summary>
    private bool isBuyGemPanelReady = false;
    public void TriggerTutorialEvent(string key, string fileName, Transform t)
    {
        // The flag doubles as a counter, and the story plays only while it reads 0. Example: the
        // first call sets it to 1 and plays; the next two calls raise it to 2 and then 3 and play
        // nothing.
        if (ClientFlag.Get(key) != 0)
        {
            ClientFlag.Set(key, ClientFlag.Get(key) + 1);
            return;
        }

        ClientFlag.Set(key, 1);
        // The coroutine reads these fields rather than parameters, so they are set before it
        // starts.
        storyTrans = t;
        storyFile = fileName;
        StartCoroutine(_triggerEvent());
    }

    IEnumerator _triggerEvent()
    {
        // When asset bundles are in use, every asset of the story is preloaded behind the loading
        // panel before the story object exists. The preload enumerator is driven by hand, one step
        // per frame.
        if (SystemConfig.instance.global.ContainsKey("isUseAssetBundle") && SystemConfig.instance.global["isUseAssetBundle"] == "true")
        {// Load all files in prebuilt.
            LoadingPanel.Show();
            IEnumerator pl = AssetManager.GetInstance().PreLoadAllInEvent("Event/" + storyFile, false);
            while (pl.MoveNext())
                yield return null;
            LoadingPanel.Close();
        }
        // Parenting the story UI and then resetting its local position and scale to identity
        // places it exactly at the given transform's origin.
        GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
        go.transform.parent = storyTrans;
        go.transform.localPosition = new Vector3(0, 0, 0);
        go.transform.localScale = new Vector3(1, 1, 1);
        EventMode em = go.GetComponent<EventMode>();
        em.Load(storyFile);
    }

    //test function!
    IEnumerator _TeamMode()
    {
        // Fades out, waits two seconds, then loads the State/Team scene.
        Transition.FadeOut(false);
        yield return new WaitForSeconds(2f);
        Application.LoadLevel("State/Team");
    }
    public void TestTeamMode()
    {
        StartCoroutine(_TeamMode());
    }

    void Awake()
    {
        // Only the first instance claims the static reference.
        if (instance == null)
            instance = this;
        // Loads the gacha scene on top of this one; Start later looks up its root object by name
        // and hides it.
        Application.LoadLevelAdditive("Gacha");
        // A 10 by 1 by 10 box centred at (5, -0.5, 5) spans x and z from 0 to 10, with its top
        // face at y = 0. This gives the mouse handlers a ground plane to hit.
        BoxCollider bc = gameObject.AddComponent<BoxCollider>();
        bc.size = new Vector3(10.0f, 1.0f, 10.0f);
        bc.center = new Vector3(5.0f, -0.5f, 5.00f);
        BasePositionMark.Reset();

        Popup.Init(MainCamera.GetComponent<Camera>(), UICamera.GetComponent<Camera>(), 2);

        // Static hookup that gives the biller a reference to the gem panel.
        GameBiller.parent = BuyGemsPanel;

        //init socketio & Gets fresh snsData below on GenGuildUnit().
        if (socketIoPrefab == null)
        {
            Debug.LogError("Socket IO prefab not found!");
            return;
        }
        // The socket component is created only when none exists, so one left over from an earlier
        // scene is reused.
        if (SocketIOComponent.instance == null)
        {
            GameObject go = (GameObject)Instantiate(socketIoPrefab);
        }
        
    }

    IEnumerator GenGuildUnit()
    {
        // Asks the server for the posts in the player's room, then spawns one avatar per distinct
        // poster other than the player. Example: posts by A, B, A and the player give avatars for
        // A and B only, and each avatar keeps the first post seen for that poster.
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("room", ClientData.instance.UserData.room);
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator Series = ServerUtil.RESTCall("Fetch", param, SRO);
        while (Series.MoveNext())
            yield return Series.Current;

        // On failure the guild simply stays empty and no message is shown.
        if (SRO.IsFailed)
        {
            yield break;
        }

        string responseData = SRO.Result;
        GuildUnitData = LitJson.JsonMapper.ToObject<ChatPostObject[]>(responseData);

        List<string> uniqueList = new List<string>();

        for (int index = 0; index < GuildUnitData.Length; index++)
        {
            AvatarObject ao = GuildUnitData[index].avatarInfo;
            if (!uniqueList.Contains(ao.UID) && ao.UID != ClientData.instance.UserData.UID)
            {
                uniqueList.Add(ao.UID);
                AddMyUnitToGuild(ao, GuildUnitData[index]);
            }
        }
    }

    public IEnumerator UpdateUserData()
    {
        Dictionary<string, object> param = new Dictionary<string, object>();
        Dictionary<string, object> param2 = new Dictionary<string, object>();
        ServerResponseObject SRO = new ServerResponseObject();
        ServerResponseObject SRO2 = new ServerResponseObject();

        // Both requests are built first but driven one after the other, so GetShopContent runs
        // only after GetUserData has finished.
        param.Add("ignoreArr", new string[] { });
        IEnumerator task1 = ServerUtil.RESTCall("GetUserData", param, SRO);
        IEnumerator task2 = ServerUtil.RESTCall("GetShopContent", param2, SRO2);
       
        while (task1.MoveNext()){yield return task1.Current;}
        while (task2.MoveNext()) { yield return task2.Current; }

        // A failed user data call sends the player back to the title after two seconds, and
        // execution then continues to the shop results below.
        if (SRO.IsFailed)
        {
            Debug.Log("GetUserData Failed!");
            yield return new WaitForSeconds(2.0f);
            GoBackTitle();
        }
        else
        {
            Debug.Log(SRO.Result);
            // Replaces the whole user data object, so every reader of ClientData sees the fresh
            // values from here on.
            ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);
            if (ClientData.instance.UserData.eventQueue != null && ClientData.instance.UserData.eventQueue.Count > 0)
                hasEvent = true;
            // The AP field is a string that may carry a fraction. The part missing to the next
            // whole point, times 300 seconds, becomes the countdown. Example: "12.4" gives ceil 13
            // minus 12.4 = 0.6, so APCounter is about 180. A whole or unparsable value gives 0.
            float apFracRem = 0;
            float.TryParse(ClientData.instance.UserData.AP , out apFracRem);
            apFracRem = Mathf.Ceil(apFracRem) - apFracRem;
            APCounter = (int)(apFracRem*ADD_AP_TIME);
        }

        // A failed shop fetch only logs and keeps the previous shop content.
        if (SRO2.IsFailed)
        {
            Debug.Log("GetShopContent Failed!");
        }
        else
        {
            ClientData.instance.shopContent = JsonMapper.ToObject<ClientData.ShopItem[]>(SRO2.Result);
        }

        Dictionary<string, object> param3 = new Dictionary<string, object>();
        ServerResponseObject SRO3 = new ServerResponseObject();
        
        // The karma point shop is fetched last. On failure the coroutine ends, and the content
        // loaded above stays in place.
        IEnumerator task3 = ServerUtil.RESTCall("GetKPShopContent", param3, SRO3);
        
        while (task3.MoveNext()) { yield return task3.Current; }

        if (SRO3.IsFailed)
        {
            Debug.Log("GetKPShopContent Failed!");
            yield break;
        }
        else
        {
            ClientData.instance.kpShopContent = JsonMapper.ToObject<ClientData.ShopItem[]>(SRO3.Result);
        }
    }

    public IEnumerator RunEvent()
    {                       // runs through the event queue and handles all triggered events
        IEnumerator SRO = null;
        // Event assets are preloaded on the shared coroutine hub while this coroutine polls every
        // 0.1 seconds, showing the download count until loading is done.
        CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRunEvent());
        UpdateWindowObject.Message(Caption.Get("pre_download_data"), -1f);
        UpdateWindowObject.Open(false);
        while (true)
        {
            yield return new WaitForSeconds(0.1f);
            if (AssetManager.GetInstance().DoneLoading())
                break;
            else
                UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), -1f);
        }
        UpdateWindowObject.Close();
        yield return new WaitForSeconds(0.5f);

        // Handles the queue strictly in order. Each head entry is handled and waited on where
        // needed, and only then removed, so a later entry never starts before the one ahead
        // finishes. Unknown types are removed without effect.
        while (ClientData.instance.UserData.eventQueue.Count > 0)
        {
            EventQueueObject eventObj = ClientData.instance.UserData.eventQueue[0];

            string eventType = eventObj.type;
            switch (eventType)
            {
                case "cutscene":        // play a storybook
                    // Story events need avatar data, which Enter sets; this loop waits for it.
                    while (ClientData.instance.AvatarData == null)
                        yield return null;
                    string eventName = eventObj.param;
                    GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
                    go.transform.parent = instance.UICamera.transform;
                    go.transform.localPosition = new Vector3(0, 0, 0);
                    go.transform.localScale = new Vector3(1, 1, 1);
                    EventMode em = go.GetComponent<EventMode>();
                    em.Load(eventName);
                    // Relies on Unity's overloaded equality, under which a destroyed component
                    // compares equal to null. The loop therefore waits until the story object is
                    // destroyed.
                    while (em != null)
                        yield return null;
                    break;
                case "dailyRewardCheck":
                    SRO = instance.ShowDailyPanel();
                    while (SRO.MoveNext())
                        yield return null;
                    break;
                case "questCompletion":
                    SRO = instance.ShowCompletionPanel(eventObj.param);
                    while (SRO.MoveNext())
                        yield return null;
                    break;
                case "newGift":
                    // These entries only reset client flags to 0; Enter sets both flags to 1 on
                    // every lobby entry.
                    ClientFlag.Set("newGift", 0);
                    break;
                case "newPost":
                    ClientFlag.Set("newPost", 0);
                    break;
                default:
                    break;
            }

            ClientData.instance.UserData.eventQueue.RemoveAt(0);
        }

        // commit
        Dictionary<string, object> param = new Dictionary<string, object>();
        
        // These three event kinds are always committed, regardless of which kinds were actually in
        // the queue.
        string[] eventNames = new string[] { "questCompletion", "dailyRewardCheck", "cutscene" }; // hard coded!!!!!!
        // The commit is keyed by the account ID from the login info, not by the user data UID.
        param.Add("UID", ClientData.instance.gHomeInfo.accountID);
        param.Add("eventNames", eventNames);
        ServerResponseObject SRO2 = new ServerResponseObject();
        
        SRO = ServerUtil.RESTCall("CommitEvent", param, SRO2);
        while (SRO.MoveNext())
            yield return SRO.Current;
        if (SRO2.IsFailed)
        {
            Debug.Log("CommitEvent Background Is Faulted!");
        }
        else
        {
            Debug.Log("CommitEvent Background OK!");
        }
        // Cleared whether or not the commit succeeded; a failure is only logged.
        hasEvent = false;
    }

    public IEnumerator CommitTeamDataBackground()
    {
        
        // Sends the team arrays as one JSON string field plus the current team value. The two
        // knight variants below do the same for their own team lists, and all three only log the
        // result.
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("team", JsonMapper.ToJson(ClientData.instance.UserData.team));
        param.Add("teamCurrent", ClientData.instance.UserData.teamCurrent);
        ServerResponseObject SRO = new ServerResponseObject();

        IEnumerator task = ServerUtil.RESTCall("CommitTeamData", param, SRO);
        while (task.MoveNext())
            yield return task.Current;
        if (SRO.IsFailed)
        {
            Debug.Log("CommitTeamDataBackground Failed!");
            yield break;
        }
        else
        {
            Debug.Log("CommitTeamDataBackground OK!");
        }
    }
    public IEnumerator CommitKnightGVETeamDataBackground()
    {
        
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("knightGVETeam", JsonMapper.ToJson(ClientData.instance.UserData.knightGVETeam));
        param.Add("knightGVETeamCurrent", ClientData.instance.UserData.knightGVETeamCurrent);
        ServerResponseObject SRO = new ServerResponseObject();

        IEnumerator task = ServerUtil.RESTCall("CommitKnightGVETeamData", param, SRO);
        while (task.MoveNext())
            yield return task.Current;
        if (SRO.IsFailed)
        {
            Debug.Log("CommitKnightGVETeamDataBackground Failed!");
            yield break;
        }
        else
        {
            Debug.Log("CommitKnightGVETeamDataBackground OK!");
        }
    }
    public IEnumerator CommitKnightGVGTeamDataBackground()
    {
        
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("knightGVGTeam", JsonMapper.ToJson(ClientData.instance.UserData.knightGVGTeam));
        param.Add("knightGVGTeamCurrent", ClientData.instance.UserData.knightGVGTeamCurrent);
        ServerResponseObject SRO = new ServerResponseObject();

        IEnumerator task = ServerUtil.RESTCall("CommitKnightGVGTeamData", param, SRO);
        while (task.MoveNext())
            yield return task.Current;
        if (SRO.IsFailed)
        {
            Debug.Log("CommitKnightGVGTeamDataBackground Failed!");
            yield break;
        }
        else
        {
            Debug.Log("CommitKnightGVGTeamDataBackground OK!");
        }
    }
    IEnumerator Enter()
    {
        // The transition overlay stays frozen over the scene until all data is ready and the
        // camera is placed.
        Transition.gameObject.SetActive(true);
        Transition.Freeze(true);

        // Arriving at the lobby ends tutorial mode.
        if (GlobalStates.tutorial)
        {
            GlobalStates.tutorial = false;
        }

        //Clear Loaded Asset bundle
        AssetManager.GetInstance().ReleaseLoadedAssetBundle("Tiles_", true);
        // Bundles left from other scenes are released by name prefix. Tile bundles are released
        // with the second argument true, the others with false.
        AssetManager.GetInstance().ReleaseLoadedAssetBundle("Unit_", false);
        AssetManager.GetInstance().ReleaseLoadedAssetBundle("Images_", false);
        AssetManager.GetInstance().ReleaseLoadedAssetBundle("BGM_", false);

        LocalDataCacheObject UserDataCache = null;
        // Offline mode reads a cached user data file shipped with the static data; otherwise the
        // cache saved on the device is used.
        if (SystemConfig.instance.global.ContainsKey("isOfflineState") && SystemConfig.instance.global["isOfflineState"] == "true")
        {
            // cache
            string userDataCacheJson = AssetManager.GetInstance().LoadTXT("StaticData/ConfigData/userDataCache.txt");
            UserDataCache = JsonMapper.ToObject<LocalDataCacheObject>(userDataCacheJson);
        }
        else
        {
            string userDataCacheJson = LocalFileHandler.instance.Load("userDataCache");
            UserDataCache = JsonMapper.ToObject<LocalDataCacheObject>(userDataCacheJson);
        }

        // Both flags start at 1 on each lobby entry; RunEvent resets them to 0 when a matching
        // event is queued.
        ClientFlag.Set("newGift", 1);
        ClientFlag.Set("newPost", 1);
        
        ClientData.instance.LocalDataCache = UserDataCache;
        Dictionary<string, object> parame = new Dictionary<string, object>();
        parame.Add("op", 2);
        ServerResponseObject eto = new ServerResponseObject();
        // Login if unauth
        if (!ServerUtil.IsLogin())
        {
            // With no cached sequence ID there is nothing to log in with, so the player goes back
            // to the title.
            if (UserDataCache == null || UserDataCache.seqID == "none")
            {
                GoBackTitle();
                yield break;
            }

            // Logs in again with the cached sequence ID; a failed login ends the coroutine here.
            ServerResponseObject SRO3 = new ServerResponseObject();
            IEnumerator Series5 = ServerUtil.LoginProcessing(UserDataCache.seqID, SRO3);
            while (Series5.MoveNext())
                yield return Series5.Current;
            if (SRO3.IsFailed)
            {
                yield break;
            }
            Debug.Log("Backend");
        }

        // Order matters. User data comes first because the guild fetch reads the user's room from
        // it, and the later steps read quest progress and the event queue from it. Avatar data is
        // fetched last.
        IEnumerator Series2 = UpdateUserData();
        IEnumerator Series4 = GenGuildUnit();
        bool isOK = true;
        Dictionary<string, object> param = new Dictionary<string, object>();
        if (ClientData.instance.LocalDataCache == null)
        {
            // Use servers UID passed back from login
            param.Add("UID", ClientData.instance.gHomeInfo.accountID);
        }
        else
        {
            param.Add("UID", ClientData.instance.gHomeInfo.accountID);
            
        }
        ServerResponseObject GetAvatarDataSRO = new ServerResponseObject();
        IEnumerator task = ServerUtil.RESTCall("GetAvatarData", param, GetAvatarDataSRO);

        Debug.Log("UpdateUserData Start;");
        while (Series2.MoveNext())
            yield return Series2.Current;
        Debug.Log("UpdateUserData");

        while (Series4.MoveNext())
            yield return Series4.Current;
        Debug.Log("GenGuildUnit");

        while (task.MoveNext())
        {
            yield return task.Current;
        }
        
        // Lobby assets are preloaded the same way as in RunEvent, with a 0.1 second poll updating
        // the download count.
        CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadLobbyMode());
        UpdateWindowObject.Message(Caption.Get("pre_download_data"), -1f);
        UpdateWindowObject.Open(false);
        while (true)
        {
            yield return new WaitForSeconds(0.1f);
            if (AssetManager.GetInstance().DoneLoading())
                break;
            else
                UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), -1f);
        }
        UpdateWindowObject.Close();
        yield return new WaitForSeconds(0.5f);

        // Music starts before the avatar result is checked, so it plays on the failure path too.
        MusicManager.play("BGM/SystemLobby/base");
        // On failure the player is sent to the title after two seconds, and isOK skips teammate
        // placement and the camera reveal; the quest and event checks below still run.
        if (GetAvatarDataSRO.IsFailed)
        {
            Debug.Log("GetAvatarData Failed!");
            yield return new WaitForSeconds(2.0f);
            GoBackTitle();
            isOK = false;
        }
        else
        {
            // Once AvatarData is set, Update starts drawing the labels and AP timer, and queued
            // cutscenes can proceed.
            ClientData.instance.AvatarData = JsonMapper.ToObject<AvatarObject>(GetAvatarDataSRO.Result);
        }
        Debug.Log("GetAvatarData");
        if (isOK)
        {
            RefreshTeammate();
            Transition.Freeze(false);
            Transition.FadeIn(false, 0.35f);
            // Range with int bounds excludes the maximum, so r is always a valid index into the
            // position array.
            int r = UnityEngine.Random.Range(0, CameraPositionBase.Length);
            MainCamera.transform.position = CameraPositionBase[r];
            MainCamera.transform.rotation = Quaternion.Euler(CameraRotationBase[r]);
        }
        int stageProgress = 0;
        // The next stage button appears once the quest progress entry under key "1" is at least 1.
        // A missing entry or a null map leaves it hidden.
        if (ClientData.instance.UserData.questProgress != null && 
            ClientData.instance.UserData.questProgress.TryGetValue("1", out stageProgress) && stageProgress >= 1)
        {
            if (nextStageButton != null)
                nextStageButton.gameObject.SetActive(true);
        }

        if (hasEvent)
        {
            StopCoroutine("RunEvent"); // stop in case of multiple attempts
            StartCoroutine(RunEvent());
        }
        
    }

    public void RefreshGuild()
    {
        // Clears the guild markers (argument true) and refetches the guild. RefreshTeammate clears
        // with false for the home teammates.
        BasePositionMark.Clear(true);
        StartCoroutine("GenGuildUnit");
    }

    public void RefreshTeammate()
    {
        BasePositionMark.Clear(false);
        // The list is copied before shuffling, so only the local copy is reordered and teammates
        // are added in a random order each time.
        List<int> ten = new List<int>(ClientData.instance.UserData.GetTeamList(-1));
        MiscUtilities.RandomShuffle(ten);
        ten.ForEach((int unitId) => { AddTeamateToHouse(unitId); });

    }

    private void AddTeamateToHouse(int id)
    {
        UnitDataObject unit = ClientData.GetUnitData(id);
        // The player's main unit is dressed from the avatar appearance. Other units get their
        // lighting refreshed and a speech popup keyed by their ID.
        bool ismain = UnitDataObject.IsMyMainUnit(id);
        // Unknown IDs are skipped with an empty warning.
        if (unit == null) { Debug.LogWarning(""); return; }
        string path = unit.GetModelPath();
        UnityEngine.Object modelRes = AssetManager.GetInstance().LoadAsset(path);
        GameObject unitObjNpc = Instantiate(modelRes, Vector3.zero, Quaternion.identity) as GameObject;
        if (!ismain)
        {
            AvatarConfig config = unitObjNpc.GetComponent<AvatarConfig>();
            if (config != null)
            {
                config.Refresh();
                config.SetGlobalLighting(1.0f);
            }

            PopupSpeaker ps = unitObjNpc.AddComponent<PopupSpeaker>();
            ps.UnitID = id;
        }
        AnimationClip clipWalk = Resources.Load("Unit/Animation/DemoWalk") as AnimationClip;
        AnimationClip clipIdle = Resources.Load("Unit/Animation/DemoIdle") as AnimationClip;
        Animation a = unitObjNpc.GetComponent<Animation>();
        // Weapon children are removed so lobby figures stand unarmed. Walk and idle clips are then
        // added under fixed names, and idle starts playing.
        WeaponSlot[] weaponSlots = unitObjNpc.GetComponentsInChildren<WeaponSlot>();
        foreach (WeaponSlot weapon in weaponSlots)
        {
            Destroy(weapon.gameObject);
        }
        a.AddClip(clipWalk, "Walk");
        a.AddClip(clipIdle, "Idle");
        a.Play("Idle");
        if (ismain)
        {
            CharactorGen tempCG = new CharactorGen();
            tempCG.Setup(ClientData.instance.AvatarData);
            CharactorGen.MyUnitRefresh(unitObjNpc, tempCG);
        }
        // BasePositionMark decides where the unit stands.
        BasePositionMark.AddUnit(unitObjNpc);
    }

    private void AddMyUnitToGuild(AvatarObject AvatarData, ChatPostObject cpo)
    {
        // Builds an appearance from the poster's hair, face and colour IDs and applies it to a
        // generic avatar prefab. Gender 0 picks the female prefab; any other value picks the male
        // one.
        CharactorGen tempCG = new CharactorGen();
        tempCG.HairID = AvatarData.hairID;
        tempCG.FaceID = AvatarData.faceID;
        tempCG.HairColorID = AvatarData.hairColorID;
        tempCG.EyesColorID = AvatarData.eyesColorID;
        tempCG.SkinColorID = AvatarData.skinColorID;

        UnityEngine.Object AvatarPrefabRes;
        if (AvatarData.gender == 0)
            AvatarPrefabRes = AssetManager.GetInstance().LoadAsset("Unit/_builtin/AvatarUnit_Female.prefab");
        else
            AvatarPrefabRes = AssetManager.GetInstance().LoadAsset("Unit/_builtin/AvatarUnit_Male.prefab");


        GameObject InstanceAvatar = Instantiate(AvatarPrefabRes, Vector3.zero, Quaternion.identity) as GameObject;
        AnimationClip clipWalk = Resources.Load("Unit/Animation/DemoWalk") as AnimationClip;
        AnimationClip clipIdle = Resources.Load("Unit/Animation/DemoIdle") as AnimationClip;
        Animation a = InstanceAvatar.GetComponent<Animation>();
        WeaponSlot[] weaponSlots = InstanceAvatar.GetComponentsInChildren<WeaponSlot>();
        foreach (WeaponSlot weapon in weaponSlots)
        {
            Destroy(weapon.gameObject);
        }
        a.AddClip(clipWalk, "Walk");
        a.AddClip(clipIdle, "Idle");
        a.Play("Idle");

        CharactorGen.MyUnitRefresh(InstanceAvatar, tempCG);

        // The GuildUnit keeps the poster's name and post for later interaction.
        GuildUnit gu = InstanceAvatar.AddComponent<GuildUnit>();
        gu.Name = cpo.name;
        gu.ChatPostObject = cpo;
        // If BasePositionMark does not accept the avatar, it is destroyed instead of being left
        // unplaced.
        if (!BasePositionMark.AddUnit(InstanceAvatar, true))
        {
            Destroy(InstanceAvatar);
        }
    }

    void Start()
    {
        // Grabs the root of the additively loaded gacha scene, hides it until a draw is shown, and
        // keeps it as GachaUI. If the root is not found, the assigned value stays.
        GameObject gachaObjectScene = GameObject.Find("UIGachaLevelObject");
        if (gachaObjectScene != null)
        {
            gachaObjectScene.SetActive(false);
            this.GachaUI = gachaObjectScene;
            // Remove the redundant data listener
            // Please use ClientData.instance.singlePull instead!!!
            var go = GameObject.Find("RedundantListener");
            GameObject.Destroy(go);
        }
        // Shows only the icon set that matches where the player is.
        if (IsAtGuild)
        {
            FlyingIconObject.homeSetParent.SetActive(false);
            FlyingIconObject.guildSetParent.SetActive(true);
        }
        else
        {
            FlyingIconObject.guildSetParent.SetActive(false);
            FlyingIconObject.homeSetParent.SetActive(true);
        }
        // Hidden at start; the preload loops open it when needed.
        UpdateWindowObject.gameObject.SetActive(false);
    }

    void FirstUpdate()
    {
        // Enter runs from the first Update rather than from Start, and the flag ensures it starts
        // only once.
        isFirstUpdate = true;
        StartCoroutine(Enter());
    }

    public void useLottary(int lotteryID, bool combo)
    {
        // Ignored while a draw is in progress. Otherwise any Lottery started by name is stopped
        // before a new one starts.
        if (lottering)
        {
            return;
        }
        StopCoroutine("Lottery");
        StartCoroutine(Lottery(lotteryID, combo));
    }

    void setLotteryResult(List<LotteryResponseData> res)
    {
        // Marking the first result lets runLotteryResult give it the envelope reveal.
        tempLotteryResult = res;
        isFirstResult = true;
    }

    void runLotteryResult()
    {
        // Shows the head result and passes itself as the gacha's back callback, so closing each
        // reveal shows the next one. Example with three results: the first shows with the
        // envelope, the next two quick-show, and the fourth call finds the list empty and runs
        // BackCallBack to restore the lobby.
        if (tempLotteryResult == null || tempLotteryResult.Count == 0)
        {
            BackCallBack();
            return;
        }

        LotteryResponseData lrd = tempLotteryResult[0];
        InitGacha(lrd, isFirstResult, runLotteryResult);
        isFirstResult = false;
        tempLotteryResult.RemoveAt(0);
    }

    IEnumerator waitAndRunLottery()
    {
        yield return new WaitForSeconds(0.5f);
        runLotteryResult();
    }

    IEnumerator Lottery(int lotteryID, bool combo)
    {
        // lottering is cleared on every exit path below, so the next draw can start.
        lottering = true;
        LoadingPanel.Show();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("lotteryID", lotteryID);
        param.Add("combo", combo);
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator Series = ServerUtil.RESTCall("Lottery", param, SRO);
        while (Series.MoveNext())
            yield return Series.Current;

        if (SRO.IsFailed)
        {
            Debug.LogWarning("Lottery failed!!!");   
            // A disconnect shows a network error whose button sends the player to the title. Other
            // failures show the error code.
            if (SRO.IsDisconnect)
            {
                instance.MessageBox.Show(Caption.Get("Error"),
										 Caption.Get("Net_Error"),
                                         (GameObject go) => { GoBackTitle(); }, false);
                LoadingPanel.Close();
            }
            else
            {
                instance.MessageBox.Show("Error", Caption.Get("error_WithCode", SRO.Result), null, false);
                LoadingPanel.Close();
            }
            lottering = false;
            yield break;
        }
        Debug.LogWarning(SRO.Result);
        // The server may report a logical error in a successful response whose body is a caption
        // key starting with error_. That key is shown as the message.
        if (SRO.Result.StartsWith("error_"))
        {
            instance.MessageBox.Show("Error", Caption.Get(SRO.Result), null, false);
            LoadingPanel.Close();
            lottering = false;
            yield break;
        }
        List<LotteryResponseData> LRDS = JsonMapper.ToObject<List<LotteryResponseData>>(SRO.Result);
        LoadingPanel.Close();
        Transition.FadeOut(true);

        yield return new WaitForSeconds(0.5f);
        // The owned units and the library are snapshotted before the refresh, because the refresh
        // replaces them with the post-draw state.
        oldUnitLibrary = new List<UnitLibraryObj>(ClientData.instance.UserData.unitsLibrary);
        oldUnits = new List<UnitObject>(ClientData.instance.UserData.units);
		// NOTE: 
		//  The Coroutines will be stoped if error occurs or time excceed, coroutine would not be cancel safely at the middle of call.
        StopCoroutine("UpdateUserData");
        IEnumerator ControllerT = instance.UpdateUserData();

        // User data is refreshed in line, so currencies and unit lists are current before the
        // reveal.
        while (ControllerT.MoveNext())
            yield return null;
        // Each prize's assets are preloaded in turn, with one progress window per result.
        foreach (LotteryResponseData LRD in LRDS)
        {
            CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadLottery(LRD.id));
            UpdateWindowObject.Message(Caption.Get("pre_download_data"), -1f);
            UpdateWindowObject.Open(false);
            while (true)
            {
                yield return new WaitForSeconds(0.1f);
                if (AssetManager.GetInstance().DoneLoading())
                    break;
                else
                    UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), -1f);
            }
            UpdateWindowObject.Close();
        }
        yield return new WaitForSeconds(0.5f);
        // Results are queued and the first reveal starts. lottering is cleared as soon as that
        // first reveal is up.
        setLotteryResult(LRDS);
        runLotteryResult();
        lottering = false;
    }

    void BackCallBack()
    {
        // Undoes InitGacha: hides the gacha UI, turns both lobby cameras back on, fades in and
        // restarts the music for home or guild.
        GachaUI.SetActive(false);
        MainCamera.camera.enabled = true;
        UICamera.gameObject.SetActive(true);
        Transition.FadeIn(false, 0.35f);
        if (!IsAtGuild)
        {
            MusicManager.play("BGM/SystemLobby/base");
        }
        else if (IsAtGuild)
        {
            MusicManager.play("BGM/SystemLobby/adventurer_club");
        }
        lottering = false;
    }

    public void InitialGacha(int charID, bool setJoin, int limitDiffer = -1, UIGacha.CB_Back cb = null)
    {
        // Shows one character directly, outside a lottery. Popups under the UI camera are
        // destroyed unless named exactly "Popup". Both lobby cameras are then turned off so only
        // the gacha view renders. A null callback falls back to BackCallBack.
        this.Transition.FadeOut(false);
        Popup[] ps = UICamera.GetComponentsInChildren<Popup>();
        for (int a = 0; a < ps.Length; a += 1)
        {
            if (!ps[a].name.Equals("Popup"))
                Destroy(ps[a].gameObject);
        }
        MainCamera.camera.enabled = false;
        UICamera.gameObject.SetActive(false);
        UIGacha gc = GachaUI.GetComponent<UIGacha>();

        gc.CharID = charID;
        gc.wasJoined = setJoin;
        if (cb == null)
            gc.CBBack = BackCallBack;
        else
            gc.CBBack = cb;

        gc.QuickShow(limitDiffer);
    }

    public void InitGacha(LotteryResponseData lrd, bool showEnvelop, UIGacha.CB_Back cb = null)
    {
        if (showEnvelop)
        {
            this.Transition.FadeOut(false);
        }
        Popup[] ps = UICamera.GetComponentsInChildren<Popup>();
        for (int a = 0; a < ps.Length; a += 1)
        {
            if (!ps[a].name.Equals("Popup"))
                Destroy(ps[a].gameObject);
        }
        MainCamera.camera.enabled = false;
        UICamera.gameObject.SetActive(false);
        UIGacha gc = GachaUI.GetComponent<UIGacha>();
        // Only unit prizes (type 2) check whether the unit was already in the pre-draw library;
        // for other types wasJoined keeps whatever value it held.
        if (lrd.type == 2)// unit
        {
            gc.wasJoined = oldUnitLibrary.Exists((UnitLibraryObj unit) => { return unit.id == lrd.id; });
        }
        gc.prizeType = (ObjectType)lrd.type;
        gc.CharID = lrd.id;
        gc.itemCount = lrd.amount;
        // Uses the pre-draw unit list, so both snapshots must have been filled by Lottery before
        // this is called. A matching unit at limit 6 or more marks the prize as break-full.
        UnitObject uo = oldUnits.Find((UnitObject unitData) => { return unitData.id == lrd.id; } );
        gc.isBreakFull = (uo != null && (uo.limit >= 6)) ? true : false;
        if (cb == null)
            gc.CBBack = BackCallBack;
        else
            gc.CBBack = cb;

        // Envelope results use the full Show; the others use QuickShow.
        if (!showEnvelop)
            gc.QuickShow();
        else
            gc.Show();
    }

    public void buyUnitCap(GameObject obj)
    {
        StopCoroutine("ServiceBuyUnitCap");
        StartCoroutine(ServiceBuyUnitCap());
    }

    IEnumerator ServiceBuyUnitCap()
    {
        LoadingPanel.Show();
        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator Series = ServerUtil.RESTCall("BuyUnitCap", param, SRO);
        while (Series.MoveNext())
            yield return Series.Current;

        if (SRO.IsFailed)
        {
            if (SRO.IsDisconnect)
            {
                instance.MessageBox.Show(Caption.Get("Error"),
										 Caption.Get("Net_Error"),
                                         (GameObject go) => { GoBackTitle(); }, false);
                LoadingPanel.Close();
            }
            else
            {
                // A failure body starting with error_ is shown as its own caption. Any other body
                // is shown through the error-with-code caption.
                if(SRO.Result.StartsWith("error_")){
					instance.MessageBox.Show("Error", Caption.Get(SRO.Result), null, false);
					LoadingPanel.Close();
					yield break;
				}

                instance.MessageBox.Show("Error", Caption.Get("error_WithCode", SRO.Result), null, false);
                LoadingPanel.Close();
				yield break;
            }
        }
        else
        {
            // The user data refresh finishes before the loading panel closes, so the new cap is
            // already in ClientData when the success message appears. Confirming the message
            // updates the lottery panel if it is open.
            StopCoroutine("UpdateUserData");
            yield return StartCoroutine(instance.UpdateUserData());
            LoadingPanel.Close();
            SystemSFX.GetInstance().Play("SFX/System/bell");
            instance.MessageBox.Show(Caption.Get("buyUnitCap_title"), Caption.Get("buyUnitCap_content"), (GameObject obj) =>
            {
                if (lotteryPanel != null && lotteryPanel.gameObject.activeSelf)
                {
                    lotteryPanel.UpdateUnitCap();
                }
            }, false);
            yield break;
        }
    }

    public void buyFriendCap()
    {
        StopCoroutine("ServiceBuyFriendCap");
        StartCoroutine(ServiceBuyFriendCap());
    }

    private void GoBackTitle()
    {
		// Closes InitPrefab, then loads build scene index 0.
		InitPrefab.Close ();
        Application.LoadLevel(0);
    }

    IEnumerator ServiceBuyFriendCap()
    {
        LoadingPanel.Show();
        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator Series = ServerUtil.RESTCall("BuyFriendCap", param, SRO);
        while (Series.MoveNext())
            yield return Series.Current;

        if (SRO.IsFailed)
        {
            Debug.LogWarning("BuyFriendCap failed!!!");
            
            if (SRO.IsDisconnect)
            {
                instance.MessageBox.Show(Caption.Get("Error"),
										 Caption.Get("Net_Error"),
                                         (GameObject go) => { GoBackTitle(); }, false);
                LoadingPanel.Close();
            }
            else
            {
                instance.MessageBox.Show("Error", Caption.Get("error_WithCode", SRO.Result), null, false);
                LoadingPanel.Close();
            }
            
            yield break;
        }
        if (SRO.Result.StartsWith("error_"))
        {
            instance.MessageBox.Show("Error", Caption.Get(SRO.Result), null, false);
            LoadingPanel.Close();
            yield break;
        }
        // Unlike the unit cap purchase, the refresh is started without waiting, so the success
        // message can appear before the new data arrives.
        StopCoroutine("UpdateUserData");
        StartCoroutine(instance.UpdateUserData());
        LoadingPanel.Close();
        SystemSFX.GetInstance().Play("SFX/System/bell");
        instance.MessageBox.Show(Caption.Get("buyFriendCap_title"), Caption.Get("buyFriendCap_content"), null, false);
        yield break;
    }

    void Update()
    {
        if (!isFirstUpdate)
        {
            FirstUpdate();
        }
        
        // Nothing is drawn until Enter has loaded avatar data. The main unit found here supplies
        // the level that sets the AP cap.
        if (ClientData.instance.AvatarData != null)
        {
            var unit = ClientData.instance.UserData.units.Find((p) => { return UnitDataObject.IsMyMainUnit(p.id); });
            APCounter -= Time.deltaTime;
            // Shows minutes and zero-padded seconds. Example: 125.7 seconds truncates to 125 and
            // displays as 2:05.
            APCounterLabel.text = ((int)APCounter / 60).ToString() + ":" + string.Format("{0:00}", (int)APCounter % 60);
            // When the countdown passes zero below the cap, one AP is added locally, the timer
            // restarts at 300 and user data is refetched. At or above the cap nothing happens, and
            // the counter keeps falling while the label shows the full caption instead.
            if (APCounter < 0f)
            {
                if (ClientData.instance.UserData.GetAP() >= UserDataObject.GetMaxAPFromLevel(unit.lv))
                {

                }
                else
                {
                    ClientData.instance.UserData.AddAP(1);
                    APCounter = ADD_AP_TIME;
                    StopCoroutine("UpdateUserData");
                    StartCoroutine("UpdateUserData");
                }
            }
            APLabel.text = ClientData.instance.UserData.GetAP().ToString() + " / " + UserDataObject.GetMaxAPFromLevel(unit.lv).ToString();
            if (ClientData.instance.UserData.GetAP() >= UserDataObject.GetMaxAPFromLevel(unit.lv))
            {
                APCounterLabel.text = Caption.Get("APFull");
            }
            NameLabel.text = ClientData.instance.AvatarData.name;
            // The 0,0 format groups thousands, so 1234567 shows as 1,234,567, and values under 10
            // get a leading zero, such as 05.
            GoldLabel.text = string.Format("{0:0,0}", ClientData.instance.UserData.gold);
            GemLabel.text = string.Format("{0:0,0}", ClientData.instance.UserData.gem);
            KarmaLabel.text = string.Format("{0:0,0}", ClientData.instance.UserData.karma);
        }
    }

    void OnMouseDown()
    {
        // Records the press position as the origin for the first drag step.
        x = Input.mousePosition.x;
        y = Input.mousePosition.y;
    }

    void OnMouseUp()
    {

        if (isDrag)
        {
            isDrag = false;
        }

    }

    void OnMouseDrag()
    {
        // Screen movement maps onto the two ground diagonals at 0.01 world units per pixel.
        // Example: dragging 100 pixels left makes x minus the new x equal 100, which adds (1, 0,
        // 1), so the camera moves 1 unit in both x and z.
        Vector3 temp = new Vector3();
        temp += new Vector3(1.0f, 0, 1.0f) * (x - Input.mousePosition.x) * 0.01f;
        temp += new Vector3(-1.0f, 0, 1.0f) * (y - Input.mousePosition.y) * 0.01f;

        // The step applies only if the new position stays strictly inside x 11 to 18 and z -7.5 to
        // 0. Otherwise the whole step is dropped, not clamped.
        if(MainCamera.transform.position.x + temp.x > 11.0f && 
            MainCamera.transform.position.x + temp.x < 18f &&
            MainCamera.transform.position.z + temp.z > -7.5f &&
            MainCamera.transform.position.z + temp.z < 0f 
            )
        MainCamera.transform.position += temp;

        // Squared pixel distance of this step. Above 10, about 3.2 pixels, the gesture counts as a
        // drag until the mouse is released.
        dragOffsetValue = (x - Input.mousePosition.x) * (x - Input.mousePosition.x) + (y - Input.mousePosition.y) * (y - Input.mousePosition.y);
        if (dragOffsetValue > 10)
        {
            isDrag = true;
        }
        x = Input.mousePosition.x;
        y = Input.mousePosition.y;
    }

    public void OnIconClick(string ID)
    {
        Debug.Log(ID);

        // Each click plays the OK sound, hides the flying icons and disables the lobby buttons
        // before opening the matching panel; CloseMsgBox restores them. An unknown ID opens
        // nothing and leaves the icons hidden.
        SystemSFX.GetInstance().Play("SFX/System/ok");
        FlyingIconObject.ParentLayer.SetActive(false);
        ControlGoUIButton(false);
        if (ID == "icon_quest")
        {
            StartCoroutine(LaunchQuestPanel());
        }
        if (ID == "icon_team")
        {
            GoNewTeam();
        }
        if (ID == "icon_pvp")
        {
            StartCoroutine(LaunchPvPPanel());
        }
        if (ID == "icon_sns")
        {
            StartCoroutine(LaunchSNSPanel());
        }
        if (ID == "icon_shop")
        {
            StartCoroutine(LaunchShopPanel());
        }
        if (ID == "icon_gift")
        {
            StartCoroutine(LaunchGiftPanel());
        }
        if (ID == "icon_sys")
        {
            StartCoroutine(LaunchSystemPanel());
        }
        if (ID == "icon_buygems")
        {
            StartCoroutine(LaunchBuyGemsPanel());
        }
        if (ID == "icon_gacha")
        {
            StartCoroutine(LaunchGachaPanel());
        }
        if (ID == "icon_raid")
        {
            StartCoroutine(LaunchRaid());
        }
    }

    public void ControlGoUIButton(bool setEnable)
    {
        LobbySwitchGuildButton.isEnabled = setEnable;
        LobbyGoNextStageButton.isEnabled = setEnable;
    }

    public void CloseMsgBox(GameObject go)
    {
        // Passed as the close callback to the item panel, it reverses the freeze, icon hiding and
        // button disabling done when a panel opens.
        instance.MainCamera.FreezeScene(false);
        FlyingIconObject.ParentLayer.SetActive(true);
        ControlGoUIButton(true);
    }

    IEnumerator LaunchPvPPanel()
    { 
        PVPPanel.gameObject.SetActive(true);
        yield return null;
    }

    IEnumerator LaunchSNSPanel()
    {
        // The tutorial is triggered before the panel opens, so on a first visit the story sits
        // under the UI camera along with the panel.
        TriggerTutorialEvent("OpenSNS", "Tut/SNS", instance.UICamera.transform);
        instance.MainCamera.FreezeScene(true);
        SNSPanel.gameObject.SetActive(true);
        yield return null;
    }

    IEnumerator LaunchRaid()
    {
        instance.MainCamera.FreezeScene(true);
        // The raid chosen by GetMostOKRaidQuest supplies both setup values from its nested key
        // pair.
        var raid = QuestGroupObject.GetMostOKRaidQuest();
        RaidPanel.GetComponent<RaidPanel>().Setup(raid.Key.Key, raid.Key.Value);
        RaidPanel.SetActive(true);
        yield break;
    }

    IEnumerator LaunchShopPanel()
    {
        TriggerTutorialEvent("OpenItem", "Tut/Shop_item", instance.UICamera.transform);
        instance.MainCamera.FreezeScene(true);
        itemPanel.show(CloseMsgBox);
        yield return null;
    }

    IEnumerator LaunchSystemPanel()
    {
        instance.MainCamera.FreezeScene(true);
        SystemPanel.gameObject.SetActive(true);
        yield return null;
    }

    IEnumerator UpdatingActivity()
    {
        ServerResponseObject sro = new ServerResponseObject();
        Dictionary<string, object> param = new Dictionary<string, object>();
        IEnumerator e = ServerUtil.RESTCall("GetActivityNow", param, sro);
        while (e.MoveNext())
            yield return e.Current;
        if (!sro.IsFailed)
        {
            ClientData.instance.activityData = JsonMapper.ToObject<List<ClientData.ActivityDataObject>>(sro.Result);
        }
    }

    IEnumerator LaunchQuestPanel()
    {
        LoadingPanel.Show();
        // Activity data is refreshed before the panel opens; on failure the previous data stays.
        IEnumerator e = UpdatingActivity();
        while (e.MoveNext())
            yield return null;

        yield return new WaitForSeconds(0.6f);
        QuestPanel.gameObject.SetActive(true);
        QuestPanel.openMainQuest();
        LoadingPanel.Close();
        TriggerTutorialEvent("OpenQuest", "Tut/Quest", instance.UICamera.transform);
    }

    IEnumerator LaunchTeamPanel()
    {
        LoadingPanel.Show();
        yield return new WaitForSeconds(0.6f);
        TeamPanel.gameObject.SetActive(true);
        LoadingPanel.Close();
        yield return null;
    }

    public void GoNewTeam()
    {
        StopCoroutine("LaunchNewTeamPanel");
        StartCoroutine(LaunchNewTeamPanel());
    }

    IEnumerator LaunchNewTeamPanel()
    {
        // Fades out, waits for the fade, then replaces the lobby with the Team scene.
        Transition.FadeOut(false);
        yield return new WaitForSeconds(0.6f);
        Application.LoadLevel("Team");
        yield return null;
    }

    IEnumerator LaunchGiftPanel()
    {
        TriggerTutorialEvent("OpenGift", "Tut/Gift", instance.UICamera.transform);
        instance.MainCamera.FreezeScene(true);
        giftPanel.gameObject.SetActive(true);
        yield return null;
    }

    IEnumerator LaunchBuyGemsPanel()
    {
        // Checks the tutorial OpenBuyGems in the dictionary
        TriggerTutorialEvent("OpenBuyGems", "Tut/Gem", instance.UICamera.transform);
        instance.MainCamera.FreezeScene(true);
        BuyGemsPanel.gameObject.SetActive(true);

        // Only the first opening refreshes the biller, resetting the scroll view and rebuilding
        // the gem cards behind the loading panel.
        if (!isBuyGemPanelReady)
        {
            this.BuyGemsPanel.scrollViewUI.ResetPosition();
            instance.LoadingPanel.Show();
            IEnumerator e = GameBiller.Refresh();
            while (e.MoveNext())
                yield return e.Current;
            this.BuyGemsPanel.updateGemsCardsList();
            instance.LoadingPanel.Close();
            isBuyGemPanelReady = true;
        }
        yield return null;
    }

    IEnumerator LaunchGachaPanel()
    {
        TriggerTutorialEvent("OpenGacha", "Tut/Gacha", instance.UICamera.transform);
        instance.MainCamera.FreezeScene(true);
        lotteryPanel.gameObject.SetActive(true);
        yield return null;
    }

    public IEnumerator ShowDailyPanel()
    {      
        // Waits until the player closes the message box, read through MessageBox.instance.
        // RunEvent waits for this coroutine before moving to the next queued event.
        FlyingIconObject.ParentLayer.SetActive(false);
        instance.MainCamera.FreezeScene(true);
        IEnumerator ec = dailyRewardPanel.Refresh();
        while (ec.MoveNext())
            yield return null;
        this.MessageBox.Show(Caption.Get("DailyRewardTitle"), Caption.Get("DailyRewardCaption", ClientData.instance.UserData.loginRewardCounter.ToString()), null, false);
        while (MessageBox.instance.gameObject.activeSelf)
            yield return null;
        instance.MainCamera.FreezeScene(false);
        FlyingIconObject.ParentLayer.SetActive(true);
    }

    public void handleNotEnoughAP(int areaID, int stageID)
    {
        // Opens the item panel with the area and stage IDs passed through; CloseMsgBox restores
        // the lobby when it closes.
        instance.MainCamera.FreezeScene(true);
        itemPanel.show(CloseMsgBox, areaID, stageID);
    }

    public void handleLaunchTeamPanel()
    {
        StopCoroutine("LaunchTeamPanel");
        StartCoroutine(LaunchTeamPanel());
    }

    public IEnumerator ShowCompletionPanel(string chapter)
    {
        FlyingIconObject.ParentLayer.SetActive(false);
        instance.MainCamera.FreezeScene(true);
        // Convert.ToInt32 throws if the chapter string is not a number.
        int theStage = System.Convert.ToInt32(chapter);
        // The first value of the chapter's completion entry selects the shown percentage: 10, 20
        // and 30 map to 33%, 66% and 100%. Anything else restores the lobby and shows nothing.
        string completion = string.Empty;
		// why completion progress would be (10, 20, 30)?
        switch (ClientData.instance.UserData.questComplete[chapter][0])
        {
            case 10:
                completion = "33%";
                break;
            case 20:
                completion = "66%";
                break;
            case 30:
                completion = "100%";
                break;
            default:
                Debug.LogWarning(" got wrong completion progress.");
                instance.MainCamera.FreezeScene(false);
                FlyingIconObject.ParentLayer.SetActive(true);
                yield break;
        }
        this.MessageBox.Show(Caption.Get("CompletionRewardTitle"), Caption.Get("CompletionRewardCaption", chapter, completion), null, false);
        while (MessageBox.instance.gameObject.activeSelf)
            yield return null;
        instance.MainCamera.FreezeScene(false);
        FlyingIconObject.ParentLayer.SetActive(true);
    }

    public static string CheckGachaEventFile(int unitID, int limitStage)
    {
        // Builds the gacha story name for the next limit stage and returns it only if its text
        // asset exists under Event/. Example: unit 105 at limit stage 2 gives "Gacha/105_g3",
        // checked as "Event/Gacha/105_g3.txt". A null result means there is no such story.
        string filename = "Gacha/" + unitID + "_g" + (limitStage + 1);
        TextAsset ta = null;
        if (String.IsNullOrEmpty(filename)) { return null; }
        ta = AssetManager.GetInstance().LoadAsset("Event/" + filename + ".txt") as TextAsset;
        if (ta == null) { return null; }
        return filename;
    }
}
