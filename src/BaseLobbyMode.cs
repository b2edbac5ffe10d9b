/*
 * Runs the lobby scene. On the first Update, Enter logs in if needed, loads user and avatar data,
 * waits for asset preloading, swaps the lobby theme, opens the home page and places team models on
 * the scene spots. Other pages reach this object through the static instance, and the UI frame
 * pages it drives are looked up by URL once in Start. Server requests are wrapped as coroutines
 * that callers drive with MoveNext loops. Shared flags such as userDataUpdating, updateDBLock,
 * lottering and the deployCommit pair stop requests from overlapping. Gacha results go from
 * Lottery or UnitGiftQueue into tempLotteryResult, unitQueue and limitCount, and InitGacha or
 * CheckUnitQueue turn them into UIGacha shows.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using SocketIO;
using LitJson;

public class BaseLobbyMode : MonoBehaviour
{
	/// <summary>
	/// Cards built by CreateCard under the preload grid. LoadCards skips any id already in this
	/// list, so it works as a one-card-per-unit cache. CreateCard itself adds a card without
	/// checking for duplicates.
	/// </summary>
	public List<UnitsCard> unitCards = new List<UnitsCard>();
	
	public static BaseLobbyMode instance;

	public GameObject SceneRoot = null;
	public GameObject socketIoPrefab = null;
	public GameObject GachaUI = null;
	
	public UICamera UICamera = null;
	public Camera MainCamera = null;
	
	public GameBiller GameBillers = null;
	
	/// <summary>
	/// Transforms where RefreshTeammates places team models. It refuses to run with fewer than
	/// four, and it indexes this array by team position, so the team list must not be longer than
	/// the array. changeLobbyThemes replaces it with the spots of the new theme scene.
	/// </summary>
	public Transform[] unitSpots = null;
	
	public HintChecker GiftChecker = null;
	public HintChecker LibChecker = null;
	public HintChecker PostChecker = null;
	public GameObject ClubChecker = null;
	public HintChecker SpellChecker = null;
	
	public GameObject PopupLayer = null;
	
	public GameObject defaultThemesPrefab = null;
	public LobbySceneRoot lobbySceneGO = null;
	
	public UISprite fixSprite = null;

	public GameObject LoadingBlock = null;
	
	public Transform PreloadTrans = null;
	/// <summary>
	/// Set from PreloadTrans inside LoadCards. A direct CreateCard call before any LoadCards run
	/// finds it still null.
	/// </summary>
	private UIGrid PreloadGrid = null;
	
	[SerializeField]
	private GameObject PanelMask = null;
	
	/// <summary>
	/// One copy of PanelMask per Enter, parented next to fixSprite. OnDisable destroys it.
	/// </summary>
	private GameObject panelMaskClone = null;
	
	[HideInInspector]
	public GachaResultPage gachaResultPage = null;
	
	private WindowPage windowPage = null;
	
	private MessagePage msgBox = null;
	private MessagePage fixedMsgBox = null;
	private MessagePage numMsgBox = null;
	private MessagePage inputMsgBox = null;
	private MessagePage gachaMsgBox = null;
	private MessagePage noticeMsgBox = null;

	private DailyRewardPage loginRewardPage = null;
	private UISortingPage sortingPage = null;
	private UIFilterPage filterPage = null;
	private SupplySkillsPage supplySkillPage = null;
	
	private GachaContentPage gachaPage = null;
	
	/// <summary>
	/// These URLs go both to UIFrameManager.GetPageFromURL in Start and to GoURL/CloseURL.
	/// windowURL and bossMsgURL have no trailing slash because callers append "/title/msg" segments
	/// to them.
	/// </summary>
	public static string gachaResultURL = "/gacharesultpage/";
	
	public static string msgBoxURL = "/message/";
	public static string fixedMsgBoxURL = "/fixedmessage/";
	public static string windowURL = "/window";
	public static string numMsgBoxURL = "/nummessage/";
	public static string inputMsgBoxURL = "/inputmessage/";
	public static string gachaMsgBoxURL = "/gachamessage/";
	
	public static string loginRewardURL = "/dailyrewardpage/";
	public static string sortingPageURL = "/sortingpage/";
	public static string filterPageURL = "/filterpage/";
	public static string supplySkillURL = "/supplyskillspage/";
	
	public static string bossMsgURL = "/bossmsgpage";
	
	/// <summary>
	/// Static, so it outlives scene reloads. GetNotice fills it, keyed by boss image URL, so each
	/// image is downloaded or read from disk once per process.
	/// </summary>
	private static Dictionary<string, Texture2D> cachedBoss = null;
	
	private bool isFirstUpdate = false;
	
	/// <summary>
	/// Set by UpdateUserData when the server returns a non-empty eventQueue. Enter runs RunEvent
	/// only while it is set, and RunEvent clears it after committing events.
	/// </summary>
	private bool hasEvent = false;

	/// <summary>
	/// Seconds left until the next AP point. The instance initializer reads the static ADD_AP_TIME,
	/// which is already 300 by then. UpdateUserData resets it from the fractional AP: AP "12.25"
	/// gives ceil 13 - 12.25 = 0.75, times 300 = 225.
	/// </summary>
	public float APCounter = ADD_AP_TIME;
	public static int ADD_AP_TIME = 300;
	
	// story id and transform
	private string storyFile = string.Empty;
	/// <summary>
	/// storyFile and storyTrans are written by TriggerTutorialEvent and read later by
	/// _triggerEvent. A second trigger before the first coroutine reads them overwrites both.
	/// </summary>
	private Transform storyTrans = null;
	
	// lottary & gacha
	private bool lottering = false;

	/// <summary>
	/// SkipGachaCallBack opens the gacha result page only while this is true.
	/// </summary>
	internal bool isShowSkipResult = true;
	/// <summary>
	/// Pending gacha results. runLotteryResult hands the whole list to InitGacha, and
	/// CheckUnitQueue pops one entry from the front per call.
	/// </summary>
	private List<LotteryResponseData> tempLotteryResult = new List<LotteryResponseData>();

	// get unit casp
	internal List<UnitLibraryObj> oldUnitLibrary;
	/// <summary>
	/// Snapshots of the library and units taken before a refresh. InitGacha uses them to decide
	/// whether a pulled unit was already owned and what its starting limit break was.
	/// </summary>
	internal List<UnitObject> oldUnits;
	
	// get gift list for get unit
	internal GiftsListsObject tempGiftObj = null;
	internal List<GiftsListsObject> oldGiftList = null;
	
	internal List<int> unitQueue;
	/// <summary>
	/// unitQueue and isWeaponFlags are parallel FIFO lists. CheckUnitQueue removes index 0 from
	/// both together, so they must stay the same length.
	/// </summary>
	private List<bool> isWeaponFlags;
	
	/// <summary>
	/// Per-unit limit break counter. InitGacha and UnitGiftQueue fill it with different starting
	/// values, and CheckUnitQueue counts it down.
	/// </summary>
	internal Dictionary<int, int> limitCount;
	
	/// <summary>
	/// True only for the first show after setLotteryResult. While true, InitGacha skips waiting for
	/// UIGacha.canGoBack. It is cleared after each show.
	/// </summary>
	private bool isFirstResult = false;
	private bool loginRewardIsEventMode = false;

	/// <summary>
	/// Server time returned by GetServerTime in updatingFriendList. It is reset to 0 when the reply
	/// does not parse as a long, and left unchanged when the request fails.
	/// </summary>
	private long serverSec = 0;
	
	private string defaultBGMPath = "BGM/SystemLobby/base";
	private string NowBGMPath = string.Empty;

	/// <summary>
	/// These statics survive reloading the lobby scene. isFirstTime decides whether Enter destroys
	/// an existing "UI Root". isFirstTimeForLobby makes the first theme pass skip the default-theme
	/// fallback. isInEnterNow stops changeLobbyThemes from calling RefreshTeammates while Enter is
	/// going to do it.
	/// </summary>
	private static bool isFirstTime = true;
	private static bool isFirstTimeForLobby = true;
	private static bool isInEnterNow = false;

	public static bool isPreloaded = false;
	public static bool wantDegradateLevel = false;

	public bool isFirstTimeOpenTeam = true;
	public bool isFirstTimeOpenLibrary = true;

	public bool GetLoginRewardStatus()
	{
		return loginRewardIsEventMode;
	}
	
	public long GetServerSec()
	{
		return serverSec;
	}

	/// <summary>
	/// Enter reads this once. If it contains "/questpage/", Enter replaces the home page with that
	/// URL and clears the field.
	/// </summary>
	public static string backQuestURL = string.Empty;

	public bool isUseBackQuestURL = false;

	//    Support Skill;
	public static DateTime dontAskSupplySkillSec
	{
		get
		{
			string dSec = ClientFlag.GetStr("SupplySkillTime");
			if (string.IsNullOrEmpty(dSec))
			{
				DateTime now = DateTime.Now;
				now = now.AddDays(-2);
				dSec = now.ToString();
				ClientFlag.SetStr("SupplySkillTime", dSec);
			}
			
			return Convert.ToDateTime(dSec);
		}
		set
		{
			string dSec = value.ToString();
			ClientFlag.SetStr("SupplySkillTime", dSec);
		}
	}
	
	/// <summary>
	/// Minimum number of hours between two supply-skill prompts. CanAskSupplySkill compares against
	/// it through GetAskTimeGap.
	/// </summary>
	private int askTimeGap = 23;
	
	public int GetAskTimeGap()
	{
		return askTimeGap;
	}
	
	public void SetDontAskSupplySkill()
	{
		dontAskSupplySkillSec = DateTime.Now;
	}
	
	public bool CanAskSupplySkill()
	{
		// Elapsed ticks since the stored time are turned into a TimeSpan. For example, a time
		// stored 30 hours ago gives TotalHours 30 > 23, so true. One stored 5 hours ago gives
		// false.
		long dSec = DateTime.Now.Ticks - dontAskSupplySkillSec.Ticks;
		TimeSpan timeSpan = new TimeSpan(dSec);
		return (timeSpan.TotalHours > GetAskTimeGap());
	}
	
	/// <summary>
	/// Puts the global mode back to lobby and re-snapshots the current team into teamListCache, so
	/// needToCommitTeam reports no change right after. It also re-initialises Popup with the
	/// current cameras, which is why it runs again after a theme swap replaces MainCamera.
	/// </summary>
	private void purge()
	{
		GlobalStates.CurrentMode = GlobalStates.Mode.LobbyMode;
		if (ClientData.instance.UserData != null) {
			if (teamListCache == null) teamListCache = new List<int>();
			teamListCache.Clear();
			teamListCache.AddRange(ClientData.instance.UserData.GetTeamList());
		}
		Popup.Init(MainCamera, UICamera.GetComponent<Camera>(), 1);
	}
	
	private void Awake()
	{
		// Only the first BaseLobbyMode to wake becomes the static instance. Later copies keep
		// running but are not reachable through instance.
		if (instance == null) {
			instance = this;
		}
		
		isPreloaded = false;

		GlobalInputHandler.GetInstance();
		// fixSprite stays visible until Enter's delayed lambda hides it at the end of a successful
		// entry.
		fixSprite.gameObject.SetActive(true);
		purge();
		// Loads the Gacha scene on top of the lobby. Enter then waits a frame and takes its
		// "UIGachaLevelObject" as GachaUI.
		Application.LoadLevelAdditive("Gacha");
	}
	
	private void Start()
	{
		if (socketIoPrefab == null) {
			Debug.LogError("Socket IO prefab not found!");
			return;
		}
		
		// A socket object is created only when none exists yet, so a lobby reload reuses the
		// existing one.
		if (SocketIOComponent.instance == null) {
			GameObject obj = Instantiate(socketIoPrefab) as GameObject;
		}
		
		// frame initialization
		if (gachaResultPage == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(gachaResultURL);
			
			gachaResultPage = (page != null) ? page.GetComponent<GachaResultPage>() : null;
		}
		
		if (msgBox == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(msgBoxURL);
			
			msgBox = (page != null) ? page.GetComponent<MessagePage>() : null;
		}
		
		if (fixedMsgBox == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(fixedMsgBoxURL);
			
			fixedMsgBox = (page != null) ? page.GetComponent<MessagePage>() : null;
		}
		
		if (numMsgBox == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(numMsgBoxURL);
			
			numMsgBox = (page != null) ? page.GetComponent<MessagePage>() : null;
		}
		
		if (inputMsgBox == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(inputMsgBoxURL);
			
			inputMsgBox = (page != null) ? page.GetComponent<MessagePage>() : null;
		}

		if (gachaMsgBox == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(gachaMsgBoxURL);
			
			gachaMsgBox = (page != null) ? page.GetComponent<MessagePage>() : null;
		}
		
		if (loginRewardPage == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(loginRewardURL);
			
			loginRewardPage = (page != null) ? page.GetComponent<DailyRewardPage>() : null;
		}
		
		if (sortingPage == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(sortingPageURL);
			
			sortingPage = (page != null) ? page.GetComponent<UISortingPage>() : null;
		}
		
		if( filterPage == null ){
			UIFramePage page = UIFrameManager.GetPageFromURL(filterPageURL);

			filterPage = (page != null) ? page.GetComponent<UIFilterPage>() : null;
		}
		
		if (windowPage == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL(windowURL);
			
			windowPage = (page != null) ? page.GetComponent<WindowPage>() : null;
		}
		
		if( supplySkillPage == null ){
			UIFramePage page = UIFrameManager.GetPageFromURL( supplySkillURL );
			
			supplySkillPage = (page != null) ? page.GetComponent<SupplySkillsPage>() : null;
		}

		if (gachaPage == null)
		{
			UIFramePage page = UIFrameManager.GetPageFromURL("/gachacontentpage/");

			gachaPage = (page != null) ? page.GetComponent<GachaContentPage>() : null;
		}

		if (noticeMsgBox == null) {
			UIFramePage page = UIFrameManager.GetPageFromURL("/lobbynoticemsg");
			
			noticeMsgBox = (page != null) ? page.GetComponent<MessagePage>() : null;
		}
	}
	
	#region update data
	
	/// <summary>
	/// Lets Enter be started from the Inspector context menu. It behaves the same as Renew.
	/// </summary>
	[ContextMenu("Execute")]
	public void Execute()
	{
		if (instance != null) {
			instance.StartCoroutine(instance.Enter());
		}
	}
	
	public static void Renew()
	{
		if (instance != null) {
			instance.StartCoroutine(instance.Enter());
		}
	}
	
	/// <summary>
	/// Runs from the first Update rather than from Start, so Start's page lookups are already done
	/// when Enter begins.
	/// </summary>
	private void FirstUpdate()
	{
		isFirstUpdate = true;
		Resources.UnloadUnusedAssets();
		StartCoroutine(Enter());
		ClientData.instance.Gm.RegisterGmCommand();
	}

	public static bool deployCommitTeammate = false;
	public static bool deployCommitGVETeammate = false;
	
	/// <summary>
	/// Sends any team change that is still marked as pending. Each Commit coroutine clears its own
	/// deploy flag when it ends, so later ticks stop once both commits have run.
	/// </summary>
	private IEnumerator teamCommitWatchdog()
	{
		if (deployCommitTeammate) {
			Debug.Log ("[Auto]CommitKnightTeamDataBackground!");
			IEnumerator preCommit = CommitTeamDataBackground (true);
			while (preCommit.MoveNext ()) {
				yield return preCommit.Current;	
			}
		}
		
		if (deployCommitGVETeammate) {
			Debug.Log ("[Auto]CommitKnightGVETeamDataBackground!");
			IEnumerator preCommitKnightGVE = CommitKnightGVETeamDataBackground (false);
			while (preCommitKnightGVE.MoveNext ()) {
				yield return preCommitKnightGVE.Current;			
			}
		}
		yield break;
	}

	private float teamCommitWatchdogTime = 0f;
	
	private void Update()
	{	
		if (!isFirstUpdate) {
			FirstUpdate();
		}
		// Checks the pending-commit flags about every half second after the first update. The
		// timer resets only when a watchdog is started.
		if (isFirstUpdate && teamCommitWatchdogTime > 0.5f) {
			if (deployCommitTeammate || deployCommitGVETeammate) {
				StartCoroutine (teamCommitWatchdog ());
				teamCommitWatchdogTime = 0f;
			}
		}
		teamCommitWatchdogTime += Time.deltaTime;

		if (UICamera == null || MainCamera == null) {
			return;
		}
		// Starts one random teammate's speech at a time, and only while the UI camera and main
		// camera are both live. isSpeaking stays true until something else clears it;
		// RefreshTeammates resets it when it rebuilds the speakers.
		if (mySpeakerList != null && mySpeakerList.Count > 0 && UICamera.gameObject.activeSelf && MainCamera.enabled && !isSpeaking) 
		{
			isSpeaking = true;
			int num = UnityEngine.Random.Range(0, mySpeakerList.Count);
			if (mySpeakerList[num] != null)
			{
				mySpeakerList[num].StartCoroutine(mySpeakerList[num].Speak());
			}
		}
	}
	
	private void OnDisable()
	{
		if (panelMaskClone != null) {
			DestroyImmediate(panelMaskClone);
		}
	}
	
	/// <summary>
	/// Closes InitPrefab and loads scene index 0. Every fatal path in this class (login data
	/// missing, user or avatar data failure, network disconnect) ends here.
	/// </summary>
	private void GoBackTitle()
	{
		InitPrefab.Close();
		Application.LoadLevel(0);
	}

	/// <summary>
	/// userDataUpdating marks a GetUserData cycle in progress. userDataUpdatingWasFailed keeps the
	/// result of the last attempt for forced callers of UpdateUserData.
	/// </summary>
	private bool userDataUpdating = false;
	private bool userDataUpdatingWasFailed = false;

	private IEnumerator Enter()
	{
		isInEnterNow = true;
		// -1 sets every bit, so restoring it lets the UI camera take events on all layers again.
		// Setting the mask to 0 below blocks all UI input while the lobby loads.
		int originEventReceiverMask = -1;
		instance.UICamera.eventReceiverMask.value = 0;
		purge();
		LoadingBlock.SetActive(true);
		OpenLoadingPage();

		// Waits one frame so objects from the additively loaded Gacha scene can be found. The
		// gacha root is hidden, reparented under SceneRoot, and the scene's extra listener is
		// destroyed.
		yield return null;
		GameObject go = GameObject.Find("UIGachaLevelObject");
		if (go != null) {
			go.SetActive(false);
			GachaUI = go;
			go.transform.parent = SceneRoot.transform;
			go = GameObject.Find("RedundantListener");
			Destroy(go);
		}
		
		InitPrefab.WaitResUnload = false;
		
		// On the first entry an existing "UI Root" is kept. On every later entry it is destroyed.
		if (isFirstTime) {
			isFirstTime = false;
		} else if (!isFirstTime) {
			GameObject uiRootGO = GameObject.Find("UI Root");
			if (uiRootGO != null) {
				Destroy(uiRootGO);
			}
		}
		
		panelMaskClone = Instantiate(PanelMask) as GameObject;
		
		if (panelMaskClone != null) {
			panelMaskClone.transform.parent = fixSprite.parent.transform;
			panelMaskClone.transform.ResetLocalTransformation();
			panelMaskClone.SetActive(true);
		}
		
		if (GlobalStates.tutorial) {
			GlobalStates.tutorial = false;
		}
		
		QuestPassData.IsCoOp = false;

		// Drops asset bundles left from battle scenes by name prefix before lobby data is loaded.
		AssetManager.GetInstance().ReleaseLoadedAssetBundle("Tiles_", true);
		AssetManager.GetInstance().ReleaseLoadedAssetBundle("Unit_", false);
		AssetManager.GetInstance().ReleaseLoadedAssetBundle("Images_", false);
		AssetManager.GetInstance().ReleaseLoadedAssetBundle("BGM_", false);
		
		LocalDataCacheObject UserDataCache = null;
		
		// In offline state the login cache comes from a bundled static text file. Otherwise it
		// comes from the local "userDataCache" file.
		if (SystemConfig.instance.global.ContainsKey("isOfflineState") && SystemConfig.instance.global["isOfflineState"] == "true") {
			string temp = AssetManager.GetInstance().LoadTXT("StaticData/ConfigData/userDataCache.txt");
			UserDataCache = JsonMapper.ToObject<LocalDataCacheObject>(temp);
		} else {
			string temp = LocalFileHandler.instance.Load("userDataCache");
			UserDataCache = JsonMapper.ToObject<LocalDataCacheObject>(temp);
		}
		
		// init flags
		ClientFlag.Set("newGift", 1);
		ClientFlag.Set("newPost", 1);
		
		ClientData.instance.LocalDataCache = UserDataCache;
		
		Dictionary<string, object> parame = new Dictionary<string, object>();
		parame.Add("op", 2);
		
		ServerResponseObject eto = new ServerResponseObject();
		
		// Without a live session the cached seqID is needed to log in again. A missing cache or
		// the "none" marker sends the player back to the title.
		if( !ServerUtil.IsLogin() ){
			if (UserDataCache == null) {
				GoBackTitle();
				yield break;
			}
			if (UserDataCache.seqID == "none") {
				GoBackTitle();
				yield break;
			}
			
			// Login Now
			ServerResponseObject SRO = new ServerResponseObject();
			IEnumerator ee = ServerUtil.LoginProcessing(UserDataCache.seqID, SRO);
			while (ee.MoveNext()) {
				yield return ee.Current;
			}
			// When login fails, input is restored and Enter ends without loading anything else.
			if (SRO.IsFailed) {
				instance.UICamera.eventReceiverMask.value = originEventReceiverMask;
				isInEnterNow = false;
				yield break;
			}
			
			Debug.Log("Backend");
		}
		
		// User data and avatar data requests are built here but driven one after the other below.
		// UpdateUserData(false) returns at once if another update is already running.
		IEnumerator e2 = UpdateUserData(false);
		bool isOK = true;
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.gHomeInfo.accountID);
		
		ServerResponseObject GetAvatarDataSRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("GetAvatarData", param, GetAvatarDataSRO);
		
		Debug.Log("UpdateUserData Start BaseLobbyMode;"); 
		while (e2.MoveNext()) {
			yield return e2.Current;
		}
		
		Debug.Log("UpdateUserData"); 
		while (e.MoveNext()) {
			yield return e.Current;
		}
		LoadingBlock.SetActive(false);
		
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadLobbyMode());

		OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
		// Polls the preloader every 0.08 s and mirrors its progress into the window until
		// DoneLoading reports true.
		while (true) {
			
			yield return new WaitForSeconds(0.08f);
			instance.SetWindowProgress(AssetManager.GetInstance().GetDLProgress());
			instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
			
			if (AssetManager.GetInstance().DoneLoading()) {
				break;
			}
		}
		SetWindowProgress(1f);
		// CloseWindowPage keeps the window up for at least three seconds after it opened, so a
		// fast preload still shows it briefly.
		CloseWindowPage();
		
		yield return new WaitForSeconds(0.25f);
		
		IEnumerator changeE = changeLobbyThemes();
		while(changeE.MoveNext()) {
			yield return changeE.Current;
		}

		// The shop list is fetched only while ClientData has none. Later entries reuse it.
		if( ClientData.instance.shopContent == null )
		{
			e2 = UpdateShopContent(false);

			while (e2.MoveNext())
			{
				yield return e2.Current;
			}
		}
		
		// On avatar failure it waits two seconds and returns to the title. It still fetches
		// activity data, but isOK skips the home page and teammates.
		if (GetAvatarDataSRO.IsFailed) {
			Debug.Log("GetAvatarData Failed!");
			yield return new WaitForSeconds(2.0f);
			GoBackTitle();
			isOK = false;
		} else {
			ClientData.instance.AvatarData = JsonMapper.ToObject<AvatarObject>(GetAvatarDataSRO.Result);
		}

		IEnumerator e3 = UpdateActivity();
		while (e3.MoveNext())
		{
			yield return e3.Current;
		}

		if (isOK) {
			
			GoHomePage();
			
			// A stored quest URL replaces the home page once. isUseBackQuestURL tells other code
			// that this return path was taken.
			if (!string.IsNullOrEmpty(backQuestURL) && backQuestURL.Contains("/questpage/")) {
				isUseBackQuestURL = true;
				CloseHomePage();
				UIFrameManager.GoURL(backQuestURL);
				backQuestURL = string.Empty;
			}
			
			RefreshTeammates();
			// fixSprite and the loading page are hidden 0.08 s later rather than at once.
			StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.08f, () => {
				fixSprite.gameObject.SetActive(false);
				CloseLoadingPage();
			}));
		}
		
		instance.UICamera.eventReceiverMask.value = originEventReceiverMask;
		
		// Events queued in the user data, such as cutscenes or the daily reward, run only after
		// input is restored and the home page is up.
		if (hasEvent) {
			//event
			IEnumerator cEvent = RunEvent();
			while (cEvent.MoveNext()) {
				yield return cEvent.Current;
			}
		}

		Resources.UnloadUnusedAssets();

		// Started by name so that StopCoroutine("PreGetSpell") can stop a run left from an earlier
		// entry.
		StopCoroutine("PreGetSpell");
		StartCoroutine("PreGetSpell");
		
		isInEnterNow = false;

		yield break;
	}
	
	/// <summary>
	/// Swaps the lobby scene for the user's theme, then re-places the team and sets the theme's
	/// music. On the first call after the static flag is reset, an empty lobbyGOPath leaves the
	/// current scene. On later calls an empty path loads defaultThemesPrefab, and a set path loads
	/// that asset.
	/// </summary>
	public IEnumerator changeLobbyThemes() {
		string sceneGOPath = string.Empty;
		bool useDefaultLobby = false;
		UnityEngine.Object scenePrefab = null;
		
		if (lobbySceneGO == null) {
			yield break;
		}
		
		if (ClientData.instance.UserData != null) {
			sceneGOPath = ClientData.instance.UserData.lobbyGOPath;
		}
		
		if (isFirstTimeForLobby) {
			isFirstTimeForLobby = false;
		} 
		else if (string.IsNullOrEmpty(sceneGOPath)) {
			useDefaultLobby = true;
		}
		
		// load asset
		if (useDefaultLobby) {
			scenePrefab = defaultThemesPrefab;
		} 
		else if (!string.IsNullOrEmpty(sceneGOPath)) {
			scenePrefab = AssetManager.GetInstance().LoadAsset(sceneGOPath);
		}
		
		yield return null;
		
		if (scenePrefab != null) {
			// destroy old scene
			lobbySceneGO.gameObject.SetActive(false);
			Destroy(lobbySceneGO.gameObject);
			yield return null;
			
			// create and setup instance
			GameObject newScene = Instantiate(scenePrefab) as GameObject;
			LobbySceneRoot lsr = newScene.GetComponent<LobbySceneRoot>();
			newScene.transform.parent = SceneRoot.transform;
			yield return null;
			
			lobbySceneGO = lsr;
			unitSpots = lsr.unitSpots;
			MainCamera = lsr.sceneCam;
			purge();
		}
		
		// Inside Enter, teammates are placed after this coroutine returns, so they are only placed
		// here for standalone calls such as a theme change from UpdateUserData.
		if (!isInEnterNow) {
			RefreshTeammates();
			yield return null;
		}
		
		ThemesObject ho = ClientData.GetThemesDate(ClientData.instance.UserData.lobbyID);
		
		// get bgm path
		if (ho != null && !string.IsNullOrEmpty(ho.bgmPath)) {
			NowBGMPath = ho.bgmPath;
		} else {
			NowBGMPath = defaultBGMPath;
		}
		MusicManager.play(NowBGMPath);
		
		yield return null;
		AssetManager.GetInstance().PurgeThemesBundle();
	}
	
	public WebViewPage GetHomePageWebView()
	{
		UIFramePage framePage = UIFrameManager.GetPageFromURL("/homepage");
		
		if (framePage != null) {
			HomePage homePage = framePage.GetComponent<HomePage>();
			
			if (homePage != null) {
				return homePage.fullVerWebView;
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// Fetches the spellbook only while SpellPage.pageData is null, so the static cache is filled
	/// once. A failed request leaves it null and skips the hint check.
	/// </summary>
	private IEnumerator PreGetSpell()
	{
		if (SpellChecker == null)
			yield break;
		if (SpellPage.pageData == null) {
			ServerResponseObject SRO = new ServerResponseObject();
			Dictionary<string, object> param = new Dictionary<string, object>();
			
			IEnumerator e = ServerUtil.RESTCall("GetSpellbook", param, SRO);
			while (e.MoveNext()) {
				yield return e.Current;
			}
			
			if (SRO.IsFailed) {
				yield break;
			}
			
			SpellPage.pageData = JsonMapper.ToObject<SpellPage.SpellPageData>(SRO.Result);
		}
		
		CheckOpenSpellHint();
		
		yield return null;
	}
	
	/// <summary>
	/// Counts spells whose progress ratio is exactly 1, then scales the count by a per-mille
	/// activity multiplier. For example, 3 ready spells with value 500 give 3*500/1000 = 1. Integer
	/// division turns 1*999/1000 into 0.
	/// </summary>
	public void CheckOpenSpellHint()
	{
		int availableCount = 0;
		var staticData = ClientData.instance.StaticSpellData;
		if (staticData == null ||
		    SpellPage.pageData == null ||
		    SpellPage.pageData.pages == null) {
			
			return;
		}
		
		for (int i = 0; i < staticData.Length; i++) {
			SpellObject s = staticData[i];
			if (s == null) continue;
			int id = staticData[i].id;
			SpellPage.SpellPageDatum d =
				SpellPage.pageData.pages.Find(delegate(SpellPage.SpellPageDatum x) {
					return (x != null && x.id == id);
				});
			
			if (d == null) continue;
			
			float progress = SpellPage.SpellProgressInRatio(id, d, s);
			
			if (progress == 1f) {
				++availableCount;
			}
		}

		ClientData.ActivityDataObject hintMul = ClientData.instance.GetActivityDataObject(k => k != null && k.type == "spellbookSkillAmountMul");
		if (hintMul != null) {
			availableCount = availableCount * hintMul.value / 1000;
		}
		
		// A positive count shows the checker and writes 0 to "newSpell". A zero count only writes
		// 1 while the checker is visible; the checker object is not deactivated here.
		if( availableCount > 0 && !SpellChecker.gameObject.activeSelf ){
			ClientFlag.Set ("newSpell", 0);
			SpellChecker.gameObject.SetActive(true);
		}
		else if(availableCount <= 0 && SpellChecker.gameObject.activeSelf ){
			ClientFlag.Set ("newSpell", 1);
		}
	}
	
	/// <summary>
	/// Shows each pending server notice in order. It waits for the progress window and the loading
	/// page to close first, then opens a story event, a boss panel or a plain message depending on
	/// the notice, and waits for each to be dismissed. After every notice, whatever its type, it
	/// sends ClearNotify with the notice's msg and title.
	/// </summary>
	public IEnumerator GetNotice()
	{
		ServerResponseObject SRO = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		
		param.Add("noclear", true);

		IEnumerator e = ServerUtil.RESTCall("GetNotice", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			yield break;
		}
		
		List<NoticeMsgResult> results = JsonMapper.ToObject<List<NoticeMsgResult>>(SRO.Result);
		
		if ( results != null && results.Count > 0) {
			while (windowPage.gameObject.activeSelf) {
				yield return null;
			}
			
			UIFramePage tempPage = UIFrameManager.GetPageFromURL("/loading");
			while (tempPage != null && tempPage.gameObject.activeSelf) {
				yield return null;
			}
			
			for (int i = 0; i < results.Count; i++) {
				NoticeMsgResult notice = results[i];
				
				if (notice.command != null && notice.command == "event") {
					string eventName = notice.msg;
					
					// The event object is reset under the camera's parent and then reparented to
					// the camera. Assigning transform.parent keeps the world pose, so it ends up
					// matching that reset placement.
					GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
					go.SetActive(false);
					go.transform.parent = UICamera.transform.parent;
					go.transform.ResetLocalTransformation();
					go.transform.parent = UICamera.transform;
					
					DebugUI.SendMsg("Run Notify Event (" + eventName + ")");
					
					// Without the event text asset the instantiated event object is destroyed and
					// nothing is shown.
					TextAsset temp = AssetManager.GetInstance().LoadAsset("Event/" + eventName + ".txt") as TextAsset;
					
					if (temp != null) {
						go.SetActive(true);
						EventMode em = go.GetComponent<EventMode>();
						em.Load(eventName);
						
						// Unity's overloaded == treats a destroyed component as null, so this
						// waits until the event object is destroyed.
						while (em != null) {
							yield return null;
						}
						
					} else {
						Destroy(go);
					}
				} else if (notice.type == "Boss") {
					DebugUI.SendMsg("Pop Boss Msg.");
					tempPage = UIFrameManager.GetPageFromURL(bossMsgURL);
					BossMsgPanel bossPage = tempPage.GetComponent<BossMsgPanel>();
					if(notice.imgURL != null && notice.imgURL != string.Empty)
					{
						bool needSave = true;			
						if(cachedBoss == null)
						{
							cachedBoss = new Dictionary<string, Texture2D>();
						}		
						// Boss images are cached twice: in cachedBoss by URL, and on disk under
						// cacheDir in a file named by the URL's GetHashCode. A file already on
						// disk is loaded through the cacheWWW prefix and not written again.
						if(!Directory.Exists(HomePage.instance_.cacheDir))
						{
							Directory.CreateDirectory(HomePage.instance_.cacheDir);
						}					
						Texture2D tex ;
						if(!cachedBoss.TryGetValue(notice.imgURL, out tex))
						{						
							WWW downloader = null;
							if (File.Exists(HomePage.instance_.cacheDir + notice.imgURL.GetHashCode().ToString()))
							{
								downloader = new WWW(HomePage.instance_.cacheWWW + notice.imgURL.GetHashCode().ToString());
								needSave = false;
							}
							else
							{	
								downloader = new WWW(notice.imgURL);
							}
							
							yield return downloader;
							
							// On a failed download tex stays null. The panel still opens below,
							// with that null assigned as its texture.
							if(downloader.error == null) {
								tex = downloader.texture;
								if(!cachedBoss.ContainsKey(notice.imgURL))
								{
									cachedBoss.Add(notice.imgURL, tex);
								}
								if(needSave)
								{
									BinaryWriter writer = new BinaryWriter(File.OpenWrite(HomePage.instance_.cacheDir + notice.imgURL.GetHashCode().ToString()));
									writer.Write(downloader.bytes);
									writer.Flush();
									writer.Close();
								}
							}else{
								Debug.LogWarning("Download banner failed! url=" + notice.imgURL);
							}
						}
						if(bossPage != null)
						{
							bossPage.BossTexture.mainTexture = tex;							
						}
						
					}
					if (bossPage != null) {
						// Title and message go to the boss page as URL segments. The loop waits
						// until the panel hides itself.
						UIFrameManager.GoURL(bossMsgURL + "/" + notice.title + "/" + notice.msg);
						while (bossPage.gameObject.activeSelf) {
							yield return null;
						}
						
					}
				} else {
					DebugUI.SendMsg("Pop Notify Msg.");
					noticeMsgBox.Setup(notice.title,notice.msg, null);
					
					while (noticeMsgBox.gameObject.activeSelf) {
						yield return null;
					}
				}
				
				ServerResponseObject SRO2 = new ServerResponseObject();
				Dictionary<string, object> param2 = new Dictionary<string, object>();
				
				param2.Add("msg", notice.msg);

				if (!string.IsNullOrEmpty(notice.title)) {
					param2.Add("title", notice.title);
				}
				
				IEnumerator e2 = ServerUtil.RESTCall("ClearNotify", param2, SRO2);
				
				while (e2.MoveNext()) {
					yield return e2.Current;
				}
			}
		}
		yield return null;
	}

	/// <summary>
	/// Creates one hidden preload card per id not yet in unitCards and reports progress as
	/// (i+1)/count. It yields a frame when i % 20 == 4, so 50 ids yield at indices 4, 24 and 44.
	/// The grid is repositioned once at the end.
	/// </summary>
	public IEnumerator LoadCards(List<int> IDs)
	{
		if (IDs == null || IDs.Count == 0) {
			yield break;
		}
		
		GameObject unitscardPrefab = Resources.Load("UI/Prefab/NewUI/UnitCard") as GameObject;
		
		if (ClientData.instance.UserData != null && unitscardPrefab != null) {
			PreloadGrid = PreloadTrans.gameObject.GetComponent<UIGrid>();
			
			for (int i = 0; i < IDs.Count; i++) {
				
				if (i % 20 == 4) {
					yield return null;
				}
				
				if (unitCards.Exists(x => x.unitID == IDs[i])) {
					SetWindowProgress((i + 1) / (float)IDs.Count);
					continue;
				} else {
					CreateCard(IDs[i], unitscardPrefab);
					SetWindowProgress((i + 1) / (float)IDs.Count);
				}
			}
			PreloadGrid.Reposition();
		}
		SetWindowProgress(1.0f);
		yield return null;
	}
	
	/// <summary>
	/// A null prefab makes it load the card prefab from Resources. The last Setup flag is true when
	/// the unit is not in the user's library. The object is named by zero-padded id (id 42 gives
	/// "Preload00042") and left inactive until a page uses it.
	/// </summary>
	public void CreateCard(int id, GameObject prefab)
	{
		GameObject _prefab;
		if (prefab == null) {
			_prefab = Resources.Load("UI/Prefab/NewUI/UnitCard") as GameObject;
		}
		else {
			_prefab = prefab;
		}
		
		GameObject go = Instantiate(_prefab) as GameObject;
		UnitsCard uc = go.GetComponent<UnitsCard>();
		
		if (uc == null) {
			Debug.LogWarning("!!!!!");
		}
		
		PreloadGrid.AddChild(go.transform, false);
		
		
		if (ClientData.instance.UserData.unitsLibrary.Exists(x => x.id == id)) {
			uc.Setup(id, UnitCardType.onlyhead, true, false);
		} else {
			uc.Setup(id, UnitCardType.onlyhead, true, true);
		}
		
		uc.transform.ResetLocalTransformation();
		go.name = string.Format("Preload{0:00000}", id);
		
		unitCards.Add(uc);
		go.SetActive(false);
		DebugUI.SendMsg("CreateCard (" + id.ToString() + ")");
	}
	
	/// <summary>
	/// Puts every cached card back under PreloadTrans after a page has borrowed them.
	/// </summary>
	public void ResetUnitCardsTrans() {
		unitCards.ForEach(delegate (UnitsCard uc) {
			         uc.transform.parent = instance.PreloadTrans;           
		         });
	}
	
	/// <summary>
	/// Clears every spot and the speaker list, then shuffles the current team and places member i
	/// on spot i. The offsets passed are i/5: 0, 0.2, 0.4 and so on.
	/// </summary>
	public void RefreshTeammates()
	{
		if (unitSpots.Length < 4) {
			Debug.LogWarning("Setup unitSpots!!");
			return;
		}
		
		for (int i = 0; i < unitSpots.Length; i++) {
			// Destroy is deferred to the end of the frame, so removing children while iterating
			// the Transform does not disturb the loop.
			foreach (Transform i_Child in unitSpots[i]) {
				i_Child.gameObject.SetActive(false);
				Destroy(i_Child.gameObject);
			}
		}
		mySpeakerList.Clear();
		mySpeakerList = new List<PopupSpeaker>();
		isSpeaking = false;
		
		
		List<int> myteamList = new List<int>(ClientData.instance.UserData.GetTeamList());	
		if (myteamList == null) {
			return;
		}
		MiscUtilities.RandomShuffle(myteamList);
		for (int i = 0; i < myteamList.Count; i++) {
			AddTeammateToBase(myteamList[i], unitSpots[i], (float)i / 5f);
		}
	}
	
	private static string[] animPaths = new string[] {
		"Unit/Animation/Run/0/DemoRun",
		"Unit/Animation/Run/0/RunNoWeapon",
		"Unit/Animation/Run/1/RunLance",
		"Unit/Animation/Run/1/RunWeaponed",
		"Unit/Animation/DemoRunWeaponed",
		"Unit/Animation/DemoRunWeaponed"
	};
	
	/// <summary>
	/// Instantiates the unit model on a spot and tags it with FakeUnit. A unit with no data, no
	/// class config or no model path is logged and skipped. Units other than the main unit get a
	/// lighting refresh and a PopupSpeaker that Update can pick. Any Horse child is removed. The
	/// spot must carry a BasePositionMark, and the main unit's model is rebuilt from AvatarData.
	/// </summary>
	private void AddTeammateToBase(int id, Transform trans, float animOffset = 0f)
	{
		UnitDataObject ud = ClientData.GetUnitData(id);
		ClientData.ClassConfig classConfig = (ud != null) ? ClientData.instance.GetClassConfig(ud._class) : null;
		bool isMyMainUnit = UnitDataObject.IsMyMainUnit(id);
		if (ud == null || classConfig == null) {
			Debug.LogWarning("Missing unit data or class config: " + id);
			return;
		}
		
		string path = ud.GetModelPath();
		if (string.IsNullOrEmpty(path)) {
			Debug.LogError("ID:" + id);
			return;
		}
		
		UnityEngine.Object asset = AssetManager.GetInstance().LoadAsset(path);
		GameObject go = Instantiate(asset) as GameObject;
		go.transform.parent = trans;
		go.transform.ResetLocalTransformation();
		
		FakeUnit fa = go.AddComponent<FakeUnit>();
		fa.UnitID = id;
		DebugUI.SendMsg("AddTeammateToBase (" + id.ToString() + ")");
		if (!isMyMainUnit) {
			AvatarConfig avcfg = go.GetComponent<AvatarConfig>();
			if (avcfg != null) {
				avcfg.Refresh();
				avcfg.SetGlobalLighting(1f);
			}
			
			PopupSpeaker b = go.AddComponent<PopupSpeaker>();
			b.UnitID = id;
			if (mySpeakerList != null && !mySpeakerList.Contains(b))
			{
				mySpeakerList.Add(b);
			}
		}
		
		Animation anim = go.GetComponent<Animation>();
		Horse h = go.GetComponentInChildren<Horse>();
		
		if (h != null) {
			h.gameObject.SetActive(false);
			Destroy(h.gameObject);
		}
		
		BasePositionMark bpm = trans.gameObject.GetComponent<BasePositionMark>();
		bpm.Setup(go);	

		if (isMyMainUnit) {
			CharactorGen chara = new CharactorGen();
			chara.Setup(ClientData.instance.AvatarData);
			CharactorGen.MyUnitRefresh(go, chara);
		}
	}

	#endregion

	/// <summary>
	/// Non-forced, so it does nothing while another user-data update is already running.
	/// </summary>
	public void RefreshUserData()
	{
		StartCoroutine(UpdateUserData());
	}
	
	/// <summary>
	/// One GetUserData attempt without "useCache", and no merge with the old data. On failure it
	/// waits two seconds and returns to the title.
	/// </summary>
	public IEnumerator OnlyUpdateUserData() 
	{
		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		param.Add("ignoreArr", new string[] { });
		IEnumerator e = ServerUtil.RESTCall("GetUserData", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		userDataUpdatingWasFailed = SRO.IsFailed;
		if (SRO.IsFailed) {
			Debug.Log("GetUserData Failed!");
			yield return new WaitForSeconds(2.0f);
			userDataUpdating = false;
			GoBackTitle();
		} else {
			ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);
		}
	}
	
	/// <summary>
	/// With force, it waits for a running update and then returns without fetching if that run had
	/// failed. Without force, it returns at once when an update is running.
	/// </summary>
	public IEnumerator UpdateUserData(bool force = false) 
	{
		if (force) {
			while (userDataUpdating) {
				yield return null;
			}
		} else {
			if (userDataUpdating) {
				yield break;
			}
		}
		if (force && userDataUpdatingWasFailed) {
			userDataUpdatingWasFailed = false;
			yield break;
		}
		userDataUpdatingWasFailed = false;
		userDataUpdating = true;
		// Any open daily reward page is closed first, and pending team commits are flushed, so the
		// fetched data includes the current team.
		if( loginRewardPage != null && loginRewardPage.gameObject.activeInHierarchy ){
			UIFrameManager.CloseURL( loginRewardPage.URL );
		}
		if (deployCommitTeammate) {
			IEnumerator preCommit = CommitTeamDataBackground (true);
			while (preCommit.MoveNext ()) {
				yield return preCommit.Current;	
			}
		}
		
		if (deployCommitGVETeammate) {
			IEnumerator preCommitKnightGVE = CommitKnightGVETeamDataBackground (false);
			while (preCommitKnightGVE.MoveNext ()) {
				yield return preCommitKnightGVE.Current;			
			}
		}

		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		
		param.Add("ignoreArr", new string[] { });
		param.Add("useCache", 1);

		IEnumerator e;
		// Retries every half second until GetUserData succeeds. There is no attempt limit, so a
		// server that keeps failing holds this coroutine here.
		while (true) {
			e = ServerUtil.RESTCall("GetUserData", param, SRO);
			while (e.MoveNext()) {
				yield return e.Current;
			}
			userDataUpdatingWasFailed = SRO.IsFailed;
			if (!SRO.IsFailed) break;
			Debug.Log("GetUserData Failed!");
			yield return new WaitForSeconds(0.5f);
		}
		UserDataObject oldUserData = ClientData.instance.UserData;
		
		ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);
		
		if (oldUserData != null && ClientData.instance.UserData != null) {
			// Old and new unit lists are compared before the new data takes over.
			RalnoTec.GHomeUnityAPI.RoleAddLevel(oldUserData.units, ClientData.instance.UserData.units);
		}
		
		// Sections left null in the reply keep their previous values. weapons, equipments and
		// titleStatus are also kept when the reply's list is empty.
		if (ClientData.instance.UserData.units == null && oldUserData != null) {
			ClientData.instance.UserData.units = oldUserData.units;
		}
		
		if (ClientData.instance.UserData.unitsLibrary == null && oldUserData != null) {
			ClientData.instance.UserData.unitsLibrary = oldUserData.unitsLibrary;
		}
		
		if (ClientData.instance.UserData.items == null && oldUserData != null) {
			ClientData.instance.UserData.items = oldUserData.items;
		}
		
		if (ClientData.instance.UserData.skills == null && oldUserData != null) {
			ClientData.instance.UserData.skills = oldUserData.skills;
		}
		
		if (ClientData.instance.UserData.skillObjs == null && oldUserData != null) {
			ClientData.instance.UserData.skillObjs = oldUserData.skillObjs;
		}
		
		if ((ClientData.instance.UserData.weapons == null || ClientData.instance.UserData.weapons.Count == 0)) {
			if (oldUserData != null) ClientData.instance.UserData.weapons = oldUserData.weapons;
		}
		
		if ((ClientData.instance.UserData.equipments == null || ClientData.instance.UserData.equipments.Count == 0)) {
			if (oldUserData != null) ClientData.instance.UserData.equipments = oldUserData.equipments;
		}
		
		if ((ClientData.instance.UserData.titleStatus == null || ClientData.instance.UserData.titleStatus.Count == 0)) {
			if (oldUserData != null) ClientData.instance.UserData.titleStatus = oldUserData.titleStatus;
		}
		
		if (ClientData.instance.UserData.eventQueue != null && ClientData.instance.UserData.eventQueue.Count > 0) {
			hasEvent = true;
		}
		
		// A failed parse leaves 0. UpdateAlarm(0) rewrites AP and schedules the push alarm, then
		// the counter gets the fractional remainder: AP 7.4 gives ceil 8 - 7.4 = 0.6, times 300 =
		// 180 seconds.
		float apFracRem = 0.0f;
		float.TryParse(ClientData.instance.UserData.AP, out apFracRem);

		UpdateAlarm(0);
		apFracRem = Mathf.Ceil(apFracRem) - apFracRem;
		APCounter = (int)(apFracRem * ADD_AP_TIME);
		
		if (ClientData.instance.LocalDataCache == null) {
			ClientData.instance.LocalDataCache = new LocalDataCacheObject();
		}

		// The local cache file is rewritten only when the server sends a non-empty publicID that
		// differs from the cached one.
		if (ClientData.instance.LocalDataCache.publicID != ClientData.instance.UserData.publicID &&
		    !string.IsNullOrEmpty(ClientData.instance.UserData.publicID)) {
			ClientData.instance.LocalDataCache.publicID = ClientData.instance.UserData.publicID;
			LocalFileHandler.instance.Save(JsonMapper.ToJson(ClientData.instance.LocalDataCache), "userDataCache");
		}
		
		if (ClientData.instance.UserData.masterData != null) {
			for (int i = 0; i < ClientData.instance.UserData.masterData.Length; ++i) {
				WebMasterData wmd = ClientData.instance.UserData.masterData[i];
				if (wmd == null) continue;
				
				// Master data arrives as base64 of UTF-8 text and is added as a local table. Quest
				// tables also reload their area: "StaticData/QuestData/12.txt" reduces to "12" and
				// calls ForceLoadQuests(12). A non-numeric name is skipped silently. wmd.path
				// itself is rewritten here.
				if (!string.IsNullOrEmpty(wmd.path) && !string.IsNullOrEmpty(wmd.data)) {
					string md = Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(wmd.data));
					LocalDatabase.AddTable(wmd.path, md);
					if (wmd.path.Contains("StaticData/QuestData/")) {
						wmd.path = wmd.path.Replace("/StaticData/QuestData/", string.Empty);
						wmd.path = wmd.path.Replace("StaticData/QuestData/", string.Empty);
						wmd.path = wmd.path.Replace(".txt", string.Empty);
						int areaId = 0;
						try {
							areaId = int.Parse(wmd.path);
							QuestObject.ForceLoadQuests(areaId);
							Debug.LogWarning("[Update] Area: " + areaId);
						} catch (FormatException) {
						}
					}
				}
			}
		}
		
		if (!string.IsNullOrEmpty(ClientData.instance.UserData.langDiff)) {
			LanguageLoader.GetInstance().AddNewEntries(ClientData.instance.UserData.langDiff);
		}
		
		if (HomePage.instance_ != null && HomePage.instance_.enabled) {
			HomePage.instance_.RefreshButton();
		}
		e = ClientData.instance.UserData.UpdateGuildBuildSimple();
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		// The in-progress flag is cleared before the notice, theme and club steps, so a new update
		// can start while they are still running.
		userDataUpdating = false;
		
		// refresh user data 
		UIFramePage topFrame = UIFrameManager.GetPageFromURL("/topstate");
		TopStatePage topPage = (topFrame != null) ? topFrame.GetComponent<TopStatePage>() : null;
		
		if (topPage != null) {
			topPage.SetUserDataLabel(0.01f);
		}
		
		// Restarted by name so only one notice pass runs at a time.
		StopCoroutine("GetNotice");
		StartCoroutine("GetNotice");
		
		// check lobby theme
		if (ClientData.instance.UserData.needChangeLobby) {
			IEnumerator changeE = changeLobbyThemes();
			
			while (changeE.MoveNext()) {
				yield return changeE.Current;
			}
		}
		
		// update club checker
		bool hasService = false;
		// The club is active while its end date is after server time. When the approximate server
		// time has no positive ticks, the local clock is used instead.
		if (!string.IsNullOrEmpty(ClientData.instance.UserData.clubEndDate)) {
			DateTime clubEnd = Convert.ToDateTime(ClientData.instance.UserData.clubEndDate);

			DateTime serverTime = (
			    ClientData.GetApproxServerTime(false)
			    );

			long nowTime = serverTime.Ticks;
			if (nowTime <= 0) {
				nowTime = DateTime.Now.Ticks;
			}

			long resetDay = clubEnd.Ticks - nowTime;
			hasService = resetDay > 0;
		}
		
		if (ClubChecker != null) {
			bool canReceive = ClubPage.CanReceiveClub(hasService);
			if (canReceive && !ClubChecker.gameObject.activeSelf) {
				ClubChecker.gameObject.SetActive(true);
			} else if(!canReceive && ClubChecker.gameObject.activeSelf) {
				ClubChecker.gameObject.SetActive(false);
			}
			
		}
	}
	
	/// <summary>
	/// One static lock shared by all four shop fetches. While any of them runs, the others return
	/// at once without waiting and leave the existing data as it is. It is released on success and
	/// on failure.
	/// </summary>
	private static bool updateDBLock = false;

	/// <summary>
	/// Fetches the shop list into ClientData.shopContent. A failure keeps the old content and shows
	/// a warning message.
	/// </summary>
	public IEnumerator UpdateShopContent(bool needConnectPage) {
		
		if (updateDBLock) {
			yield break;
		}
		
		if (needConnectPage) {
			instance.OpenConnectingPage();
		}
		
		updateDBLock = true;
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		
		IEnumerator e = ServerUtil.RESTCall("GetShopContent", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogWarning("GetShopContent Failed!");
			instance.OpenMsg(Caption.Get("Warning"),Caption.Get("GetShopContentFailed"),null);
		} else {
			ClientData.instance.shopContent = JsonMapper.ToObject<ClientData.ShopItem[]>(SRO.Result);
		}
		
		updateDBLock = false;
		
		if (needConnectPage) {
			instance.CloseConnectingPage();
		}
	}

	/// <summary>
	/// Besides replacing kpShopContent, it collects the ids of unit-type items and waits each frame
	/// until their images are preloaded, holding the lock the whole time.
	/// </summary>
	public IEnumerator UpdateKPShopContent(bool needConnectPage) {
		//是不是已经在updating
		if (updateDBLock) {
			yield break;
		}
		
		if (needConnectPage) {
			instance.OpenConnectingPage();
		}
		
		updateDBLock = true;
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		
		IEnumerator e = ServerUtil.RESTCall("GetKPShopContent", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogWarning("GetKPShopContent Failed!");
			instance.OpenMsg(Caption.Get("Warning"),Caption.Get("GetShopContentFailed"),null);
		} else {
			ClientData.instance.kpShopContent = JsonMapper.ToObject<ClientData.ShopItem[]>(SRO.Result);
			List<int> ids = new List<int>();
			foreach(ClientData.ShopItem si in ClientData.instance.kpShopContent)
			{
				if((ShopItemType)si.type == ShopItemType.Unit)
				{
					ids.Add(si.id);
				}
			}
			
			CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadUnitImages(ids));
			while (true)
			{
				yield return null;
				if (AssetManager.GetInstance().DoneLoading()) {
					break;
				}
			}
			yield return null;
			
		}
		updateDBLock = false;
		
		if (needConnectPage) {
			instance.CloseConnectingPage();
		}
	}

	/// <summary>
	/// Replaces ClientData.activityZone, then starts the image preloader with the list built below
	/// and waits for it, under the shared lock.
	/// </summary>
	public IEnumerator GetActivityShopList(bool needConnectPage) {
		//是不是已经在updating
		if (updateDBLock) {
			yield break;
		}
		
		if (needConnectPage) {
			instance.OpenConnectingPage();
		}
		
		updateDBLock = true;
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		
		
		IEnumerator e = ServerUtil.RESTCall("GetActivityShopList", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogWarning("GetTr Failed!");
			instance.OpenMsg(Caption.Get("Warning"),Caption.Get("GetActivityShopList"),null);
		} else {
			ClientData.instance.activityZone = JsonMapper.ToObject<ClientData.ActivityStoreZone[]>(SRO.Result);
			List<int> ids = new List<int>();
			foreach(ClientData.ActivityStoreZone si in ClientData.instance.activityZone)
			{

			}
			
			CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadUnitImages(ids));
			while (true)
			{
				yield return null;
				if (AssetManager.GetInstance().DoneLoading()) {
					break;
				}
			}
			yield return null;
			
		}
		updateDBLock = false;
		
		if (needConnectPage) {
			instance.CloseConnectingPage();
		}
	}

	/// <summary>
	/// Same flow for one activity's items, keyed by activityID. The result replaces
	/// ClientData.activityContent.
	/// </summary>
	public IEnumerator GetActivityShopContent(int ActivityId, bool needConnectPage) {
		//是不是已经在updating
		if (updateDBLock) {
			yield break;
		}
		
		if (needConnectPage) {
			instance.OpenConnectingPage();
		}
		
		updateDBLock = true;
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("activityID", ActivityId);
		ServerResponseObject SRO = new ServerResponseObject();
		
		
		IEnumerator e = ServerUtil.RESTCall("GetActivityShopItems", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogWarning("GetTr Failed!");
			instance.OpenMsg(Caption.Get("Warning"),Caption.Get("GenActivityShopItems"),null);
		} else {
			ClientData.instance.activityContent = JsonMapper.ToObject<ClientData.ActivityStoreContent[]>(SRO.Result);
			List<int> ids = new List<int>();
			foreach(ClientData.ActivityStoreContent si in ClientData.instance.activityContent)
			{

			}
			
			CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadUnitImages(ids));
			while (true)
			{
				yield return null;
				if (AssetManager.GetInstance().DoneLoading()) {
					break;
				}
			}
			yield return null;
			
		}
		updateDBLock = false;
		
		if (needConnectPage) {
			instance.CloseConnectingPage();
		}
	}

	// alarm
	public void UpdateAlarm(float delta)
	{

		// Adds delta to AP and stores it back as text. Seconds until full are (AP max - AP) times
		// 300: AP 12.25 with max 20 gives 7.75 * 300 = 2325 s for the push alarm. float.Parse
		// throws if AP is not valid number text.
		UserDataObject ud = ClientData.instance.UserData;
		
		float apFrac = float.Parse(ud.AP) + delta;

		float restTime = (ud.GetAPMax() - apFrac) * ADD_AP_TIME;
		
		ud.AP = apFrac.ToString();

		// update alarm message
		ClientData.SystemSetting ss = ClientData.instance.systemSetting;
		Alarm.enable = ss.isEnableLocalPush;
		Alarm.StartAlarm(Caption.Get("APFullNotifyName"),
			                       Caption.Get("APFullNotifyTitle"),
			                       Caption.Get("APFullNotifyLabel"),
		                           (int)restTime);
	}
	
	#region Loading & Homepage & Adv Page Setup
	public void OpenQuestInfoPage()
	{
		UIFrameManager.GoURL("/questInfo/");
	}
	
	public void CloseQuestInfoPage()
	{
		UIFrameManager.CloseURL("/questInfo/");
	}
	
	public void OpenQuestKnightInfoPage()
	{
		UIFrameManager.GoURL("/questKnightInfo/");
	}
	
	public void CloseQuestKnightInfoPage()
	{
		UIFrameManager.CloseURL("/questKnightInfo/");
	}
	
	public void OpenLoadingPage()
	{
		UIFrameManager.GoURL("/loading/");
	}
	
	public void CloseLoadingPage()
	{
		UIFrameManager.CloseURL("/loading/");
	}
	
	public void OpenConnectingPage()
	{
		UIFrameManager.GoURL("/connecting/");
	}
	
	public void CloseConnectingPage()
	{
		UIFrameManager.CloseURL("/connecting/");
	}
	
	/// <summary>
	/// Closes the active page's position URL, when it has one, before going home.
	/// </summary>
	public void GoHomePage()
	{
		if (UIFrameManager.activePage != null) {
			if (UIFrameManager.activePage.positionURL != null
			    && UIFrameManager.activePage.positionURL != string.Empty) {
				UIFrameManager.CloseURL(UIFrameManager.activePage.positionURL);
			}
		}
		
		UIFrameManager.GoURL("/homepage/");
	}
	
	public void CloseHomePage()
	{
		UIFrameManager.CloseURL("/homepage/");
	}
	
	public bool isWindowOpen()
	{
		return (windowPage != null && windowPage.gameObject.activeSelf == true);
	}
	
	/// <summary>
	/// openedTime is static and set only when it is not already positive, so reopening the window
	/// keeps the first opening time for the three-second minimum.
	/// </summary>
	public void OpenWindowPage(string title,string msg = "")
	{
		UIFrameManager.GoURL(windowURL + "/" + title + "/" + msg);
		SetWindowProgress(0f);

		if (openedTime > 0f) {
			return;
		}

		openedTime = Time.realtimeSinceStartup;
	}
	
	public void SetWindowProgress(float progress)
	{
		windowPage.RefreshProgress(progress);
	}
	
	public void SetWindowMsg(string msg)
	{
		windowPage.RefreshMsg(msg);
	}
	
	private static float switchBufferSec = 3.0f;
	private static float openedTime = -1.0f;
	private static bool waitingToClose = false;
	
	/// <summary>
	/// Keeps the window open for at least switchBufferSec after it opened. Opened at 10.0 s and
	/// closed at 11.2 s gives a 1.8 s delay, after which it calls itself again. waitingToClose
	/// drops extra close calls during that wait.
	/// </summary>
	public void CloseWindowPage()
	{
		if (waitingToClose) {
			return;
		}
		
		float timeDiff = Time.realtimeSinceStartup - openedTime;
		timeDiff = switchBufferSec - timeDiff;
		if (timeDiff > 0) {
			waitingToClose = true;
			StartCoroutine(MiscUtilities.DelayedLambda0Arg(timeDiff, () => {
				waitingToClose = false;
				this.CloseWindowPage();
			}));
			return;
		}
		waitingToClose = false;
		openedTime = -1.0f;
		UIFrameManager.CloseURL(windowURL);
	}

	/// <summary>
	/// Closes at once and leaves openedTime and waitingToClose as they are.
	/// </summary>
	public void CloseWindowNoWait()
	{
		UIFrameManager.CloseURL(windowURL);
	}
	
	/// <summary>
	/// Any debug error dialog returns to the title when confirmed.
	/// </summary>
	public void OpenDebugMsg(string msg)
	{
		msgBox.Setup(Caption.Get("Error"), msg, (go) => {
			GoBackTitle();
		});
	}

	public void OpenMsg(string title, string msg, MessagePage.Callback ok = null)
	{
		Debug.Log("OpenMsg" + title + ":" + msg);
		msgBox.Setup(title, msg, ok);
	}
	
	public void OpenMsg(string title, string msg, MessagePage.Callback yes,  MessagePage.Callback no)
	{
		msgBox.Setup(title, msg, yes, no);	
	}
	
	public void OpenMsgSetYesNo(string title, string msg, string yesLabel, string noLabel, MessagePage.Callback yes,  MessagePage.Callback no)
	{
		msgBox.SetupYesNo(title, msg, yesLabel, noLabel, yes, no);
	}

	public void OpenFixedMsg(string title, string msg, MessagePage.Callback yes,  MessagePage.Callback no)
	{
		fixedMsgBox.Setup(title, msg, yes, no);	
	}

	public void OpenFixedMsg(string title, string msg, MessagePage.Callback ok = null)
	{
		fixedMsgBox.Setup(title, msg, ok);
	}
	
	public void OpenGachaMsg(string title, string msg, bool isCombo, bool isOnlyTen, MessagePage.Callback gacha1,  MessagePage.Callback gacha10, 
	                         MessagePage.Callback no)
	{
		gachaMsgBox.Setup(title, msg, isCombo, isOnlyTen, gacha1, gacha10, no);
	}

	public void OpenNumMsg(string title, string msg, MessagePage.Callback yes, MessagePage.Callback no, int maxCount)
	{
		numMsgBox.Setup(title, msg, yes, no, maxCount);
	}

	public void OpenInputMsg(string title, string content, MessagePage.Callback yes, 
		MessagePage.Callback no, string defaultText, int charaLimit = 15, bool showTips = true)
	{
		inputMsgBox.Setup(title, content, yes, no, defaultText, showTips, charaLimit);
	}
	
	public void OpenLoginReward()
	{
		UIFrameManager.GoURL(loginRewardURL);
	}
	
	public void OpenSortingPage(UIFramePage parent, string sortKey, UIFramePage.SendBack callback)
	{
		sortingPage.Setup(parent, sortKey, callback);
	}
	
	public void OpenSupplySkill(int minCheck, int minSupply, List<int> list, int cost, 
		bool openCheckBox, string NoMsg, MessagePage.Callback yes, MessagePage.Callback no, MessagePage.Callback cancel)
	{
		supplySkillPage.SetupSS(minCheck, minSupply, list, cost, openCheckBox, NoMsg, yes, no, cancel);
	}
	
	public void OpenFilterPage(List<int> setRares, List<int> setValues, bool setNoShowLv, bool setNoShowNotHave, UIFilterPage.NeedUpdate cb)
	{
		filterPage.SetUp(setRares, setValues, setNoShowLv, setNoShowNotHave, cb, new List<int>());
	}
	
	public void OpenFilterPage(List<int> setRares, List<int> setValues, bool setNoShowLv, bool setNoShowNotHave, UIFilterPage.NeedUpdate cb, List<int> showValues)
	{
		filterPage.SetUp(setRares, setValues, setNoShowLv, setNoShowNotHave, cb, showValues);
	}
	
	#endregion
	
	#region Story event
	
	/// <summary>
	/// ClientFlag holds a per-key count. A count of 0 means the story has not run yet: the story is
	/// queued and the count set to 1. Otherwise only the count goes up and nothing plays.
	/// </summary>
	public void TriggerTutorialEvent(string key, string fileName, Transform t)
	{
		if (ClientFlag.Get(key) != 0) {
			ClientFlag.Set(key, ClientFlag.Get(key) + 1);
		} else {
			ClientFlag.Set(key, 1);
			storyTrans = t;
			storyFile = fileName;

			StartCoroutine(_triggerEvent());
		}
	}
	
	/// <summary>
	/// The flag key is the last path segment: "Tutorial/Deploy" gives key "Deploy".
	/// </summary>
	public void TriggerTutorial(string fileName)
	{
		if (!string.IsNullOrEmpty(fileName)) {
			string[] parts = fileName.Split('/');
			string key = string.Empty;
			if (parts.Length > 0) {
				key = parts[parts.Length - 1];
			} else {
				key = fileName;
			}
			TriggerTutorialEvent(key, fileName, instance.UICamera.transform);
		}
	}
	
	/// <summary>
	/// With asset bundles enabled, everything the event needs is preloaded behind the connecting
	/// page. If the event text asset is missing, nothing is created.
	/// </summary>
	private IEnumerator _triggerEvent()
	{
		// preload event assets 
        if (SystemConfig.instance.global.ContainsKey("isUseAssetBundle") && SystemConfig.instance.global["isUseAssetBundle"] == "true") {
            this.OpenConnectingPage();
			IEnumerator e3 = AssetManager.GetInstance().PreLoadAllInEvent("Event/" + storyFile, false);
			while (e3.MoveNext()) {
				yield return null;
			}
			this.CloseConnectingPage();
        }
		
		TextAsset temp = AssetManager.GetInstance().LoadAsset("Event/" + storyFile + ".txt") as TextAsset;
		if (temp == null) {
			yield break;
		}
		
		// create default event mode
		GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
		InitialEventMode(go, storyTrans);
		DebugUI.SendMsg("_triggerEvent (" + storyFile + ")");
		UIFramePage weaponFPage = UIFrameManager.GetPageFromURL("/weapondetailpage/");
		
		WeaponDetailPage weaponPage = null;
		if (weaponFPage != null) {
			weaponPage = weaponFPage.GetComponent<WeaponDetailPage>();
		}
		
		// Weapon detail models are hidden while the story plays and shown again afterwards, but
		// only if that page is still active.
		if (weaponPage != null && weaponPage.gameObject.activeSelf) {
			weaponPage.ControlAllModelVisiable(false);
		}
		
		EventMode em = go.GetComponent<EventMode>();
		em.Load(storyFile);
		
		while (em != null) {
			yield return null;
		}
		
		if (weaponPage != null && weaponPage.gameObject.activeSelf) {
			weaponPage.ControlAllModelVisiable(true);
		}
		
		MusicManager.play(NowBGMPath);
	}
	
	/// <summary>
	/// Placed in two steps: unit scale under the target's parent, then reparented under the target
	/// (or the UI camera when none is given) at local position zero. The reparent keeps the world
	/// scale from the first step.
	/// </summary>
	public static void InitialEventMode(GameObject go, Transform sTrans = null)
	{
		// default
		go.transform.parent = (sTrans == null ? instance.UICamera.transform.parent : sTrans.parent);
		go.transform.localScale = new Vector3(1, 1, 1);
		
		// current
		go.transform.parent = (sTrans == null ? instance.UICamera.transform : sTrans);
		go.transform.localPosition = new Vector3(0, 0, 0);
	}
	
	#endregion
	
	#region team & the deployment of knights & horses
	public static List<int> teamListCache = null;
	
	/// <summary>
	/// Compares the current team with the snapshot taken by purge or by the last successful commit.
	/// It returns true for a null or empty team, a different length, or the same ids in a different
	/// order: cache [3,7,5] against team [3,5,7] is a change.
	/// </summary>
	public static bool needToCommitTeam()
	{
		if (teamListCache == null) {
			teamListCache = new List<int>();
		}
		
		List<int> temp = ClientData.instance.UserData.GetTeamList();
		if (temp == null || temp.Count == 0) {
			return true;
		}
		
		if (teamListCache.Count != temp.Count) {
			return true;
		}
		
		for (int i = 0; i < temp.Count; i++) {
			if (teamListCache[i] != temp[i]) {
				return true;
			}
		}
		
		return false;
	}
	
	// update team in server
	public IEnumerator CommitTeamDataBackground(bool openConnect = true) 
	{
		if (openConnect) {
			OpenConnectingPage();
		}
		yield return null;
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("team", JsonMapper.ToJson(ClientData.instance.UserData.team));
		param.Add("teamCurrent", ClientData.instance.UserData.teamCurrent);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("CommitTeamData", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.Log("CommitTeamDataBackground Failed!");
		} else {
			Debug.Log("CommitTeamDataBackground OK!");
			if (teamListCache == null) teamListCache = new List<int>();
			teamListCache.Clear();
			teamListCache.AddRange(ClientData.instance.UserData.GetTeamList());
		}
		RefreshTeammates();
		deployCommitTeammate = false;
		if (openConnect) {
			yield return null;
			CloseConnectingPage();
		}
	}
	
	// update knight GVE team in server
	public IEnumerator CommitKnightGVETeamDataBackground(bool openConnect = true) 
	{
		if (openConnect) {
			OpenConnectingPage();
		}
		yield return null;
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("knightGVETeam", JsonMapper.ToJson(ClientData.instance.UserData.knightGVETeam));
		param.Add("knightGVETeamCurrent", ClientData.instance.UserData.knightGVETeamCurrent);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("CommitKnightGVETeamData", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogError(SRO.Result);
			Debug.Log("CommitKnightGVETeamDataBackground Failed!");
		} else {
			Debug.Log("CommitKnightGVETeamDataBackground OK!");
		}
		deployCommitGVETeammate = false;
		if (openConnect) {
			yield return null;
			CloseConnectingPage();
		}
	}
	
	// update knight GVG team in server
	public IEnumerator CommitKnightGVGTeamDataBackground(bool openConnect = true) 
	{
		if (openConnect) {
			OpenConnectingPage();
		}
		yield return null;
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("knightGVGTeam", JsonMapper.ToJson(ClientData.instance.UserData.knightGVGTeam));
		param.Add("knightGVGTeamCurrent", ClientData.instance.UserData.knightGVGTeamCurrent);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("CommitKnightGVGTeamData", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.Log("CommitKnightGVGTeamDataBackground Failed!");
		} else {
			Debug.Log("CommitKnightGVGTeamDataBackground OK!");
		}
		if (openConnect) {
			yield return null;
			CloseConnectingPage();
		}
	}
	
	#endregion
	
	#region gacha
	
	private bool isTriggerSkip = false;
	
	/// <summary>
	/// Ignored while a draw is in progress. Lottery clears lottering on every exit path.
	/// </summary>
	public void useLottary(int lotteryID, bool combo)
	{
		if (lottering) {
			return;
		}

		StartCoroutine(Lottery(lotteryID, combo));
	}
	
	/// <summary>
	/// Runs one draw. It requests the result, snapshots the old units, forces a user-data refresh,
	/// updates the daily count, preloads result assets, then fills the result page and starts the
	/// shows. Network failures, server errors and "error_" replies each show a message and end the
	/// draw.
	/// </summary>
	private IEnumerator Lottery(int lotteryID, bool combo)
	{
		lottering = true;
		
		OpenLoadingPage();
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("lotteryID", lotteryID);
		param.Add("combo", combo);
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("Lottery", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogWarning("Lottery failed!!!");
			
			if (SRO.IsDisconnect) {
				CloseLoadingPage();
				OpenMsg(Caption.Get("Error"), Caption.Get("Net_Error"), (go) => {
					GoBackTitle();
				});
			} else {
				CloseLoadingPage();
				OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), (go) => {
					if (this.gachaPage != null)
					{
						this.gachaPage.gachaShowWheel.OpenModel();
					}
				});
			}
			lottering = false;
			yield break;
		}
		
		Debug.LogWarning(SRO.Result);
		if (SRO.Result.StartsWith("error_")) {
			CloseLoadingPage();
			OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), (go) => {
				if (this.gachaPage != null)
				{
					this.gachaPage.gachaShowWheel.OpenModel();
				}
			});
			lottering = false;
			yield break;
		}
		
		List<LotteryResponseData> LRDS = JsonMapper.ToObject<List<LotteryResponseData>>(SRO.Result);
		
		yield return new WaitForSeconds(0.5f);
		
		// cache old UnitLibrary and Unit
		oldUnitLibrary = new List<UnitLibraryObj>(ClientData.instance.UserData.unitsLibrary);
		oldUnits = new List<UnitObject>(ClientData.instance.UserData.units);
		
		// Driven with yield return null instead of the inner Current values, so waits inside
		// UpdateUserData, such as its retry delay, pass as single frames.
		IEnumerator e2 = UpdateUserData(true);
		while (e2.MoveNext()) {
			yield return null;
		}

		if(ClientData.instance.lotteryListObject != null)
		{
			foreach(LotteryListObject llObj in ClientData.instance.lotteryListObject)
			{
				if(llObj.lotteryID == lotteryID && llObj.dailyMax > 0)
				{
					// The daily counter goes up by 1 for a single draw or 10 for a combo. When it
					// reaches exactly dailyMax, for example 10 of 10 after one combo from 0, the
					// lottery list is reloaded and the wheel model closed.
					llObj.dailyCount = Math.Max(0, llObj.dailyCount + (combo == false ? 1 : 10));		
					var page = UIFrameManager.GetPageFromURL("/gachacontentpage/");
					GachaContentPage gachaPage = page.GetComponent<GachaContentPage>();
					if(llObj.dailyMax - llObj.dailyCount == 0)
					{
						IEnumerator e3 = gachaPage.updateLotteryList();
						while ( e3.MoveNext()) { 
							yield return null; 
						}
						gachaPage.gachaShowWheel.CloseModel();
					}
					break;
				}
			}
		}
		// preload unit image
		foreach (LotteryResponseData LRD in LRDS) {
			// Only non-weapon results are preloaded. The window is shown only while progress is
			// strictly between 0 and 1, so instant loads never open it.
			if (LRD.type == (int)ObjectType.Weapon)
			{
			}
			else {
				CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadLottery(LRD.id));
				while (true) {
					float dlprogres = AssetManager.GetInstance().GetDLProgress();
					if (dlprogres > 0f && dlprogres < 1f && isWindowOpen() == false) {
						OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
					}
					yield return new WaitForSeconds(0.08f);
					instance.SetWindowProgress(dlprogres);
					instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
					
					if (AssetManager.GetInstance().DoneLoading()) {
						break;
					}
				}
				if (isWindowOpen() == true) {			
					instance.SetWindowProgress(1f);
					CloseWindowPage();
				}
			}
		}
		
		gachaResultPage.Setup(LRDS, oldUnits, oldUnitLibrary, true, false);
		
		yield return new WaitForSeconds(0.5f);
		setLotteryResult(LRDS);
		runLotteryResult();
		
		lottering = false;
		StartCoroutine(RunEvent());
	}

	private void setLotteryResult(List<LotteryResponseData> res)
	{
		tempLotteryResult = res;
		isFirstResult = true;
	}
	
	/// <summary>
	/// Resets limitCount and unitQueue before the shows start. An empty result list goes straight
	/// back to the lobby through BackCallBack.
	/// </summary>
	private void runLotteryResult()
	{
		if (tempLotteryResult == null || tempLotteryResult.Count == 0) {
			BackCallBack();
			return;
		}
		
		if (limitCount == null) limitCount = new Dictionary<int, int>();
		unitQueue=null;
		limitCount.Clear();
		
		StopCoroutine("InitGacha");
		StartCoroutine(InitGacha(tempLotteryResult, null));
	}
	
	public void ClearTempLottery()
	{
		if (tempLotteryResult != null) tempLotteryResult.Clear();
	}
	
	public void ClearUnitQueue()
	{
		if (unitQueue != null) unitQueue.Clear();
	}
	
	public bool IsGachaPageOpen()
	{
		if (gachaPage != null && gachaPage.gameObject.activeSelf && gachaPage.gameObject.activeInHierarchy) {
			return true;
		}
		return false;
	}
	public GachaContentPage GetGachaPage()
	{
		return gachaPage;
	}
	
	/// <summary>
	/// Undoes what InitialGacha and InitGacha changed: lobby music, gacha scene hidden, main and UI
	/// cameras back on. The wheel model and its loop restart if the gacha page is still visible.
	/// </summary>
	private void BackCallBack()
	{
		MusicManager.play(NowBGMPath);
		GachaUI.SetActive(false);
		MainCamera.enabled = true;
		UICamera.gameObject.SetActive(true);

		if (gachaPage != null && gachaPage.gameObject.activeSelf && gachaPage.gameObject.activeInHierarchy) {
			gachaPage.gachaShowWheel.OpenModel();
			gachaPage.gachaShowWheel.StartCoroutine(gachaPage.gachaShowWheel._loop());
		}
		
		CloseLoadingPage();
		lottering = false;
	}
	
	/// <summary>
	/// Optionally opens the result page, returns to the lobby, then closes the wheel model again so
	/// it stays hidden behind the result page.
	/// </summary>
	public void SkipGachaCallBack()
	{
		if (isShowSkipResult) {
			UIFrameManager.GoURL(gachaResultURL);
		}
		BackCallBack();
		
		if (gachaPage != null && gachaPage.gameObject.activeSelf && gachaPage.gameObject.activeInHierarchy) {
			gachaPage.gachaShowWheel.CloseModel();
		}
	}
	
	public void SetTriggerSkip(bool setSkip)
	{
		isTriggerSkip = setSkip;
	}
	
	/// <summary>
	/// Shows a single gacha presentation for one unit or weapon. Popups under the UI camera are
	/// destroyed except the one named "Popup". Both lobby cameras are turned off. UIGacha is
	/// configured, and QuickShow gets limitDiffer. With no callback given, the show returns through
	/// BackCallBack.
	/// </summary>
	public void InitialGacha(int charID, bool setJoin, int limitDiffer = -1, UIGacha.CB_Back cb = null, bool isWeapon = false)
	{
		OpenLoadingPage();
		
		Popup[] spoparray = UICamera.GetComponentsInChildren<Popup>();
		
		for (int i = 0; i < spoparray.Length; ++i) {
			if( !spoparray[i].name.Equals("Popup") ) Destroy(spoparray[i].gameObject);
		}
		
		MainCamera.enabled = false;
		UICamera.gameObject.SetActive(false);
		
		UIGacha scriptobj = GachaUI.GetComponent<UIGacha>();
		scriptobj.CharID = charID;
		scriptobj.wasJoined = setJoin;
		scriptobj.prizeType = (isWeapon == false ? ObjectType.Unit : ObjectType.Weapon);
		scriptobj.isBreakFull = false;
		scriptobj.isWeaponGacha = isWeapon;
		
		if (isWeapon)
		{
			string str = ClientData.instance.weaponDesignTable.GetModelViewName(charID);
			
			GameObject weaponToSpawn = AssetManager.GetInstance().LoadAsset(str) as GameObject;
			scriptobj.weaponToSpawn = weaponToSpawn;
		}
		
		if (cb == null) {
			scriptobj.CBBack = BackCallBack;
		} else {
			scriptobj.CBBack = cb;
		}
		
		UIGachaWeaponPanel.Close();
		
		scriptobj.QuickShow(limitDiffer);
	}
	
	/// <summary>
	/// Plays the results one after another. Before each one after the first, it waits in 0.47 s
	/// steps until UIGacha can go back. isTriggerSkip is checked before the wait, after it and
	/// after each show, so a skip stops the loop at the next check.
	/// </summary>
	public IEnumerator InitGacha(List<LotteryResponseData> LRDs, UIGacha.CB_Back cb = null)
	{
		if (LRDs != null && LRDs.Count > 0) {
			UIGacha scriptObj = GachaUI.GetComponent<UIGacha>();
			
			for (int i = 0; i < LRDs.Count; i++) {
				if( isTriggerSkip ) break;
				
				MainCamera.enabled = false;
				UICamera.gameObject.SetActive(false);
				
				// wait until the previous show can be left
				while (!scriptObj.canGoBack && !isFirstResult) {
					yield return new WaitForSeconds(0.47f);
				}
				
				if( isTriggerSkip ) break;
				
				LotteryResponseData temp = LRDs[i];
				int targetUnit = temp.id;
				
				scriptObj.isFirstTime = isFirstResult;
				scriptObj.prizeType = (ObjectType)temp.type;
				scriptObj.CharID = targetUnit;
				scriptObj.itemCount = temp.amount;
				scriptObj.isWeaponGacha = false;
				
				if (scriptObj.prizeType == ObjectType.Unit) {
					scriptObj.wasJoined = oldUnitLibrary.Exists(x => x.id == targetUnit);
					UnitObject oldUnit = oldUnits.Find(x => x.id == targetUnit);
					
					// The first copy of an owned unit starts at its old limit + 1, and the first
					// copy of a new unit starts at 0. Later copies in the same batch add 1 each.
					if (!limitCount.ContainsKey(targetUnit)) {
						if (oldUnit != null) {
							limitCount.Add(targetUnit, oldUnit.limit + 1);
						} else {
							limitCount.Add(targetUnit, 0);
						}
					} else {
						limitCount[targetUnit]++;
					}
					
					// The shown limit break stops at 6. An owned unit at limit 5 gives 6 (6 - 1 =
					// 5, not full) on the first pull, then 7 on the second, which is shown as 6
					// and marked full.
					if (limitCount[targetUnit] - 1 >= 6) {
						scriptObj.specifyLimitBreak = 6;
						scriptObj.isBreakFull = true;
					} else {
						scriptObj.specifyLimitBreak = limitCount[targetUnit];
						scriptObj.isBreakFull = false;
					}
					
				} else {
					scriptObj.wasJoined = false;
					scriptObj.specifyLimitBreak = 0;
					scriptObj.isBreakFull = false;
					if (scriptObj.prizeType == ObjectType.Weapon) {
						scriptObj.isWeaponGacha = true;
						
						string str = ClientData.instance.weaponDesignTable.GetModelViewName(targetUnit);
						
						GameObject weaponToSpawn = AssetManager.GetInstance().LoadAsset(str) as GameObject;
						scriptObj.weaponToSpawn = weaponToSpawn;
					}
				}
				
				UIGachaWeaponPanel.Close();
				// Only the last result returns through BackCallBack. Earlier results get cb, which
				// is null when runLotteryResult starts the shows.
				scriptObj.CBBack = (i == LRDs.Count - 1 ? BackCallBack : cb);

				IEnumerator show = scriptObj.LotteryShow(isFirstResult);
				while (show.MoveNext()) {
					yield return show.Current;
				}
				
				// After a weapon show, the panel is named from its skill when the weapon has one
				// and shown 1.5 s after the shine effect.
				if (scriptObj.prizeType == ObjectType.Weapon) {
					
					SystemSFX.GetInstance().Play("SFX/fx_shine");
					WeaponObject weaponObj = ClientData.instance.weaponSystem.GetWeapon(temp.otherResult);
					WeaponDesignData weapondata = ClientData.instance.weaponDesignTable.GetWeaponDesignData(temp.id);
					
					if (weaponObj != null && weapondata != null ) {
						Skill skill = Skill.GetSkill(weaponObj.skill);
						
						string weaponSkillName = skill == null ?
							Caption.Get("Weapon_" + temp.id) :
								string.Format(Caption.Get("Of"), skill.Name) + Caption.Get("Weapon_" + temp.id);
						
						UIGachaWeaponPanel.ShowFX();
						yield return new WaitForSeconds(1.5f);
						UIGachaWeaponPanel.Setup(weaponSkillName, weapondata.rare);
					}
				}
				isFirstResult = false;
				
				if( isTriggerSkip ) break;
			}
		}
		yield break;
	}
	
	public void ShowGachaWeaponPanel(LotteryResponseData lrd) {
		if (lrd == null) {
			return;
		}
		StartCoroutine(ShowGachaWeaponPanelCoroutine(lrd));
	}
	/// <summary>
	/// Same weapon reveal as in InitGacha, for one result outside the batch loop. A weapon or
	/// design entry that cannot be found shows nothing.
	/// </summary>
	private IEnumerator ShowGachaWeaponPanelCoroutine(LotteryResponseData lrd) {
		UIGachaWeaponPanel.Close();
		
		SystemSFX.GetInstance().Play("SFX/fx_shine");
		WeaponObject weaponObj = ClientData.instance.weaponSystem.GetWeapon(lrd.otherResult);
		WeaponDesignData weapondata = ClientData.instance.weaponDesignTable.GetWeaponDesignData(lrd.id);
		
		if (weaponObj != null && weapondata != null ) {
			Skill skill = Skill.GetSkill(weaponObj.skill);
			
			string weaponSkillName = skill == null ?
				Caption.Get("Weapon_" + lrd.id) :
					string.Format(Caption.Get("Of"), skill.Name) + Caption.Get("Weapon_" + lrd.id);
			
			UIGachaWeaponPanel.ShowFX();
			yield return new WaitForSeconds(1.5f);
			UIGachaWeaponPanel.Setup(weaponSkillName, weapondata.rare);
		}
	}

	/// <summary>
	/// Works out which unit and weapon gifts were just claimed. These are entries of oldGiftList
	/// whose giftID no longer appears in the current gift list. Each one goes into unitQueue,
	/// isWeaponFlags and tempLotteryResult as an amount-1 result. Without a saved old list it does
	/// nothing.
	/// </summary>
	public void UnitGiftQueue(giftResult gRes)
	{
		if (oldGiftList == null) {
			return;
		}
		
		unitQueue = new List<int>();
		isWeaponFlags = new List<bool>();
		
		List<GiftsListsObject> temp = ClientData.instance.giftslistsObj;
		List<int> res = new List<int>();
		tempLotteryResult = new List<LotteryResponseData>();
		
		for (int i = 0; i < oldGiftList.Count; i++) {
			bool isWeapon = oldGiftList[i].gift.type.Equals("weapon");
			if (!oldGiftList[i].gift.type.Equals("unit") && !isWeapon) {
				continue;
			}
			
			int targetUnit = oldGiftList[i].gift.value;
			
			for (int j = 0; j < temp.Count; j++) {
				
				if (!temp[j].gift.type.Equals("unit") && !temp[j].gift.type.Equals("weapon")) {
					continue;
				}
				
				if (oldGiftList[i].giftID.Equals(temp[j].giftID)) {
					targetUnit = -1;
					break;
				}
			}
			
			if (targetUnit > -1) {	// get 1 more unit
				
				if (isWeaponFlags == null) {
					isWeaponFlags = new List<bool>();
				}
				
				if (isWeapon) {
					
					if (res == null)
						res = new List<int>();
					res.Add(targetUnit);
					
				}
				
				isWeaponFlags.Add(isWeapon);
				
				unitQueue.Add(targetUnit);
				LotteryResponseData temp2 = new LotteryResponseData();
				temp2.id = targetUnit;
				temp2.type = !isWeapon ? (int)ObjectType.Unit : (int)ObjectType.Weapon;
				temp2.amount = 1;
				tempLotteryResult.Add(temp2);
			}
		}
		
		int weaponIdx = 0;
		
		// Weapon results take gRes.otherRes in order, so otherRes needs one entry per claimed
		// weapon.
		for (int i = 0; i < tempLotteryResult.Count; i++) {
			// SetOtherResult
			if (tempLotteryResult[i].type == (int)ObjectType.Weapon) {
				tempLotteryResult[i].otherResult = gRes.otherRes[weaponIdx];
				weaponIdx++;
			}
		}
		
		// init result
		gachaResultPage.Setup(tempLotteryResult, oldUnits, oldUnitLibrary, true, false);
		
		// Counts copies per id starting at 1: two claimed copies of unit 42 give limitCount[42] =
		// 2. CheckUnitQueue then shows 2 for the first copy and 1 for the next.
		limitCount = new Dictionary<int, int>();
		
		for (int i = 0; i < unitQueue.Count; i++) {
			int targetUnit = unitQueue[i];
			if (!limitCount.ContainsKey(targetUnit)) {
				limitCount.Add(targetUnit, 1);
			} else {
				limitCount[targetUnit]++;
			}
		}
	}

	/// <summary>
	/// Adds one weapon flag to the list CheckUnitQueue reads in parallel with unitQueue.
	/// </summary>
	public void InitWeaponFlag(bool shopContentIsWeapon)
	{
		if (isWeaponFlags == null) {
			isWeaponFlags = new List<bool>();
		}
		
		isWeaponFlags.Add(shopContentIsWeapon);
	}
	
	/// <summary>
	/// Pops the front of unitQueue, isWeaponFlags and tempLotteryResult together and starts one
	/// gacha show for it. A unit passes its current limitCount and then counts it down. A weapon
	/// also gets its reveal panel from the popped result.
	/// </summary>
	public void CheckUnitQueue()
	{
		if (limitCount == null || unitQueue == null || isWeaponFlags == null) {
			return;
		}
		bool wasJoined = false;
		
		if (unitQueue.Count > 0) {
			
			int fifoUnit = unitQueue[0];
			unitQueue.RemoveAt(0);
			
			bool isWeapon = isWeaponFlags[0];
			isWeaponFlags.RemoveAt(0);
			
			LotteryResponseData temp = null;
			
			if (tempLotteryResult.Count > 0) {
				temp = tempLotteryResult[0];
				tempLotteryResult.RemoveAt(0);
			}
			
			if (isWeapon == false) {
				if (oldUnitLibrary != null) {
					wasJoined = oldUnitLibrary.Exists(x => x.id == fifoUnit);
				}
				
				InitialGacha(fifoUnit, wasJoined, limitCount[fifoUnit], null, false);
				limitCount[fifoUnit]--;
			} else {
				InitialGacha(fifoUnit, false, -1, null, true);
				ShowGachaWeaponPanel(temp);
			}
		}
	}
	
	/// <summary>
	/// The wheel model is hidden while the dialog is open. Cancel brings it back, and confirm runs
	/// buyUnitCap.
	/// </summary>
	public void BuyUnitCap()
	{	
		ButtonSFX.ins.Ok();
		
		if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
			gachaPage.gachaShowWheel.CloseModel();
		}
		
		OpenMsg(Caption.Get("buyUnitCap_title"), Caption.Get("buyUnitCap_Disc"), 
		        new MessagePage.Callback(this.buyUnitCap), new MessagePage.Callback((go) => {
			if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
				gachaPage.gachaShowWheel.OpenModel();
			}
		}));
	}
	
	public void buyUnitCap(GameObject obj)
	{
		// Stopped by name, but the coroutine is started from an IEnumerator just below.
		StopCoroutine("ServiceBuyUnitCap");
		StartCoroutine(ServiceBuyUnitCap());
	}
	
	public void BuyWeaponCap()
	{	
		ButtonSFX.ins.Ok();
		
		if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
			gachaPage.gachaShowWheel.CloseModel();
		}
		
		OpenMsg(Caption.Get("buyWeaponCap_title"), Caption.Get("buyWeaponCap_Disc"), 
		        new MessagePage.Callback(this.buyWeaponCap), new MessagePage.Callback((go) => {
			if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
				gachaPage.gachaShowWheel.OpenModel();
			}
		}));
	}
	
	public void buyWeaponCap(GameObject obj)
	{
		StopCoroutine("ServiceBuyWeaponCap");
		StartCoroutine(ServiceBuyWeaponCap());
	}
	
	/// <summary>
	/// Waits until the weapon system marks the request done. ErrorCode 0 refreshes user data before
	/// the success message. Every message reopens the wheel model when the gacha page is visible.
	/// </summary>
	private IEnumerator ServiceBuyWeaponCap()
	{
		OpenConnectingPage();
		WeaponResponseObject wro = new WeaponResponseObject();
		IEnumerator e = ClientData.instance.weaponSystem.ExpandSlotsRequest(wro);
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		while (!wro.IsDone) {
			yield return null;
		}
		
		if (wro.ErrorCode == 0) {
			yield return StartCoroutine(UpdateUserData());
			OpenMsg(Caption.Get("buyWeaponCap_title"), Caption.Get("buyWeaponCap_content"), (go) => {
				if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
					gachaPage.gachaShowWheel.OpenModel();
				}
			});
		} else {
			Debug.LogWarning(wro.ToMessage);
			OpenMsg(Caption.Get("Warning"), wro.ToMessage, (go) => {
				if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
					gachaPage.gachaShowWheel.OpenModel();
				}
			});
		}
		
		CloseConnectingPage();
	}
	
	/// <summary>
	/// A disconnect returns to the title. A failure whose result starts with "error_" shows that
	/// caption, and any other failure shows it as a code. Success refreshes user data first, but a
	/// reply starting with "error_" still shows the matching warning.
	/// </summary>
	private IEnumerator ServiceBuyUnitCap()
	{
		OpenConnectingPage();
		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		
		IEnumerator e = ServerUtil.RESTCall("BuyUnitCap", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			if (SRO.IsDisconnect) {
				OpenMsg(Caption.Get("Warning"), Caption.Get("Net_Error"), (go) => {
					GoBackTitle();
				});
				CloseConnectingPage();
			} else {
				if (SRO.Result.StartsWith("error_")) {
					OpenMsg(Caption.Get("Warning"), Caption.Get(SRO.Result), (go) => {
						if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
							gachaPage.gachaShowWheel.OpenModel();
						}
					});
					CloseConnectingPage();
					yield break;
				}

				OpenMsg(Caption.Get("Warning"), Caption.Get("error_WithCode", SRO.Result), (go) => {
					if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
						gachaPage.gachaShowWheel.OpenModel();
					}
				});
				CloseConnectingPage();
				yield break;
			}
		} else {
			yield return StartCoroutine(UpdateUserData());
			CloseConnectingPage();
			
			if (SRO.Result.StartsWith("error_")) {
				OpenMsg(Caption.Get("Warning"), Caption.Get(SRO.Result), (go) => {
					if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
						gachaPage.gachaShowWheel.OpenModel();
					}
				});
			} else {
				OpenMsg(Caption.Get("buyUnitCap_title"), Caption.Get("buyUnitCap_content"), (go) => {
					if (gachaPage != null && gachaPage.gameObject.activeInHierarchy) {
						gachaPage.gachaShowWheel.OpenModel();
					}
				});
			}
			yield break;
		}
	}
	
	// Update the unit count label against the unit cap
	public static int UpdateUnitCap(UILabel UnitCapLabel, int maxUnit)
	{
		if (ClientData.instance == null || ClientData.instance.UserData == null) {
			return maxUnit;
		}
		
		if (UnitCapLabel != null) {
			maxUnit = ClientData.instance.UserData.unitCap;
			int nowCount = ClientData.instance.UserData.units.Count;
			UnitCapLabel.text = nowCount.ToString() + "/" + maxUnit.ToString();
		}
		return maxUnit;
	}
	
	/// <summary>
	/// "error_APFull" also refreshes user data, since the server reports AP already full while the
	/// client still showed room.
	/// </summary>
	public IEnumerator UseGemToRecoveryAP()
	{
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.gHomeInfo.accountID);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("UseGemToRecoveryAP", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			if (SRO.IsDisconnect) {
				OpenMsg(Caption.Get("Error"), Caption.Get("Net_Error"), (go) => {
					GoBackTitle();
				});
			} else {
				OpenMsg("Error", Caption.Get("error_WithCode", SRO.Result), null);
			}
		} else if (SRO.Result.StartsWith("error_")) {
			OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), null);
		
			if (SRO.Result == "error_APFull") {
				e = UpdateUserData();
			
				while (e.MoveNext()) {
					yield return e.Current;
				}
			}
		} else {
			e = UpdateUserData();
			while (e.MoveNext()) {
				yield return e.Current;
			}
		}
		yield break;
	}
	
	public bool isSpeaking = false;
	/// <summary>
	/// Speakers registered by AddTeammateToBase for non-main units. Update picks one at random per
	/// speech.
	/// </summary>
	private List<PopupSpeaker> mySpeakerList = new List<PopupSpeaker>();
	
	/// <summary>
	/// Sends one item use. A failure or an "error_" reply shows a message. Type "ask" shows the
	/// server's notice with yes/no callbacks and does not refresh. Any other success refreshes user
	/// data and, for a break-limit key, stores the unit and count for PlayBreakLimitKeyAnimation.
	/// </summary>
	public IEnumerator UseItem(int id, int count, string type, int unitID = -1, int skillID = -1, MessageBox.Callback yes = null, MessageBox.Callback no = null)
	{		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.gHomeInfo.accountID);
		param.Add("itemID", id);
		param.Add("count", count);
		param.Add("unitID", unitID);
		param.Add("skillID", skillID);
		param.Add("type", type);
		ServerResponseObject SRO = new ServerResponseObject();
		
		IEnumerator e = ServerUtil.RESTCall("UseItem", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			if (SRO.IsDisconnect) {
				OpenMsg(Caption.Get("Error"), Caption.Get("Net_Error"), (go) => {
					GoBackTitle();
				});
			} else {
				OpenMsg("Error", Caption.Get("error_WithCode", SRO.Result), null);
			}
		} else if (SRO.Result.StartsWith("error_")) {
			OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), null);
			
			if (SRO.Result == "error_APFull") {
				e = UpdateUserData();
				while (e.MoveNext()) {
					yield return e.Current;
				}
			}
		} else if (type == "ask") {
			NoticeMsgResult notify = JsonMapper.ToObject<NoticeMsgResult>(SRO.Result);
			OpenMsg(notify.title, notify.msg, 
				(go) => {
					if (yes != null)
						yes.Invoke(go);
				},
				(go) => {
					if (no != null)
						no.Invoke(go);
				});
		} else {
			e = UpdateUserData();
			
			while (e.MoveNext()) {
				yield return e.Current;
			}
			
			if( BackpackContent.IsBreakLimitKey(id) ){
				breakLimitKeyNeedPlayAnimation = true;
				breakLimitKeyUnitID = unitID;
				breakLimitKeyCount = count;
			}
		}

		yield break;
	}
	
	private bool breakLimitKeyNeedPlayAnimation = false;
	private int breakLimitKeyUnitID = -1;
	private int breakLimitKeyCount = -1;

	/// <summary>
	/// Plays the limit-break show stored by UseItem once. It snapshots the refreshed units and sets
	/// up a one-entry result with the used count before starting InitialGacha, then clears the
	/// pending flag.
	/// </summary>
	public void PlayBreakLimitKeyAnimation(){
		if( breakLimitKeyNeedPlayAnimation == false ) return;
		
		// 本來就不需要init，不過因為verticle layout讀舊的data才產生問題，保險起見重init
		oldUnitLibrary = new List<UnitLibraryObj>(ClientData.instance.UserData.unitsLibrary);
		oldUnits = new List<UnitObject>(ClientData.instance.UserData.units);
		
		LotteryResponseData temp = new LotteryResponseData();
		temp.id = breakLimitKeyUnitID;
		temp.type = (int)ObjectType.Unit;
		temp.amount = breakLimitKeyCount;
		List <LotteryResponseData> list = new List<LotteryResponseData>();
		list.Add(temp);
		gachaResultPage.Setup(list, oldUnits, oldUnitLibrary, true, true);
		
		instance.InitialGacha(breakLimitKeyUnitID, false, -1, null, false);
		
		lottering = false;
		StartCoroutine(RunEvent());
		
		breakLimitKeyNeedPlayAnimation = false;
	}

	/// <summary>
	/// querySize -1 takes the whole friend list, using the same list reference. Otherwise it takes
	/// one page: querySize 10 with tabIdx 2 covers indices 20 to 29, clamped to the friend count.
	/// </summary>
	public IEnumerator updatingFriendList(int querySize, int tabIdx = 0, bool doPreDownload = false, bool includeSkill = false) {
		List<string> ids = new List<string>();
		if (querySize == -1) {
			ids = ClientData.instance.UserData.friends;
		} else {
			int startIndex = tabIdx * querySize;
			int endIndex = (tabIdx + 1) * querySize;
			if (endIndex > ClientData.instance.UserData.friends.Count) {
				endIndex = ClientData.instance.UserData.friends.Count;
			}
			for (int i = 0; i < ClientData.instance.UserData.friends.Count; i++) {
				if (i >= startIndex && i < endIndex) {
					ids.Add(ClientData.instance.UserData.friends[i]);
				}
			}
		}
		
		// An empty or null reply leaves both friend caches null rather than empty lists.
		IEnumerator e = ClientData.instance.FetchUserData(ids, delegate(List<UserDataObject> userDataList) {
			ClientData.instance.friendUserDataCache = null;
			if (userDataList == null || userDataList.Count == 0) {
				return;
			} else {
				ClientData.instance.friendUserDataCache = userDataList;
			}
		}, null, (includeSkill ? DeployPage.allyIgnoreArr : ManageFriendsPage.friendIgnoreArr), true);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		e = ClientData.instance.FetchAvatar(ids, delegate(List<AvatarObject> avatarDataList) {
			ClientData.instance.friendAvatarCache = null;
			if (avatarDataList == null || avatarDataList.Count == 0) {
				return;
			} else {
				ClientData.instance.friendAvatarCache = avatarDataList;
			}
		}, null);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}

		// Friend leaders that are neither the player's main unit nor already in the library are
		// preloaded before the server time request.
		List<int> downloadMasterIDs = new List<int>();
		if( ClientData.instance.friendUserDataCache != null ){
			foreach( UserDataObject udo in ClientData.instance.friendUserDataCache ){
				UnitObject uo = udo.GetLeader();
				if( uo == null ) continue;
				if ( UnitDataObject.IsMyMainUnit(uo.id) ) continue;	// 自己
				if ( ClientData.instance.UserData.unitsLibrary.Exists(ulo => ulo.id == uo.id) ) continue;	// 持有
				downloadMasterIDs.Add( uo.id );
			}
		}
		if( downloadMasterIDs.Count > 0 ) {
			e = AssetManager.GetInstance().PreLoadUnits(
				downloadMasterIDs
			); while (e.MoveNext()) yield return e.Current;	// 先做，不管下載跟好友讀取的快慢
		}
		
		Dictionary<string, object> timeParam = new Dictionary<string, object>();
		ServerResponseObject timeSRO = new ServerResponseObject();
		e = ServerUtil.RESTCall("GetServerTime", timeParam, timeSRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (!timeSRO.IsFailed && !long.TryParse(timeSRO.Result, out serverSec)) {
			serverSec = 0;
		}
		yield break;
	}
	
	public void buyFriendCap(GameObject go)
	{
		StopCoroutine("ServiceBuyFriendCap");
		StartCoroutine(ServiceBuyFriendCap());
	}
	
	/// <summary>
	/// The user-data refresh is started without waiting, so the success message and bell play while
	/// it is still running.
	/// </summary>
	private IEnumerator ServiceBuyFriendCap()
	{
		OpenConnectingPage();
		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		
		IEnumerator e = ServerUtil.RESTCall("BuyFriendCap", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogWarning("BuyFriendCap failed!!!");
			
			if (SRO.IsDisconnect) {
				OpenMsg(Caption.Get("Error"), Caption.Get("Net_Error"), (go) => {
					GoBackTitle();
				});
				CloseConnectingPage();
			} else {
				OpenMsg("Error", Caption.Get("error_WithCode", SRO.Result), null);
				CloseConnectingPage();
			}
			
			yield break;
		}
		
		if (SRO.Result.StartsWith("error_")) {
			OpenMsg("Error", Caption.Get(SRO.Result), null);
			CloseConnectingPage();
			yield break;
		}
		
		StartCoroutine(UpdateUserData(false));
		CloseConnectingPage();
		
		SystemSFX.GetInstance().Play("SFX/System/bell");
		OpenMsg(Caption.Get("buyFriendCap_title"), Caption.Get("buyFriendCap_content"), null);
		yield break;
	}
	#endregion
	
	#region story
	
	/// <summary>
	/// Preloads event assets, then handles the queued events front to back, removing each one after
	/// its handler returns. Types not listed in the switch are removed without action. The outer
	/// loop ends after one pass: it commits the three event names below and clears hasEvent.
	/// </summary>
	public IEnumerator RunEvent()
	{
		IEnumerator e = null;
		
		OpenConnectingPage();
		
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRunEvent());
		
		while (true) {
			float dlprogres = AssetManager.GetInstance().GetDLProgress();
			
			if (dlprogres > 0f && dlprogres < 1f && isWindowOpen() == false) {
				OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
			}
			
			yield return new WaitForSeconds(0.08f);
			instance.SetWindowProgress(dlprogres);
			instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
			
			if (AssetManager.GetInstance().DoneLoading()) {
				break;
			}
		}
		
		if (isWindowOpen() == true) {			
			instance.SetWindowProgress(1f);
			CloseWindowPage();
		}
		
		yield return new WaitForSeconds(0.5f);
		
		CloseConnectingPage();
		
		while (true) {
			loginRewardIsEventMode = false;
			while (ClientData.instance.UserData.eventQueue.Count > 0) {
				
				EventQueueObject eventObj = ClientData.instance.UserData.eventQueue[0];
				
				string eventType = eventObj.type;
				switch (eventType) {
				case "cutscene":
					// wait for avatarData
					while (ClientData.instance.AvatarData == null) {
						yield return null;
					}
					
					string eventName = eventObj.param;
					
					GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
					go.transform.parent = UICamera.transform.parent;
					go.transform.ResetLocalTransformation();
					go.transform.parent = UICamera.transform;
					
					DebugUI.SendMsg("RunEvent (" + eventName + ")");
					EventMode em = go.GetComponent<EventMode>();
					em.Load(eventName);
		
					while (em != null) {
						yield return null;
					}
					MusicManager.play(NowBGMPath);
					
					break;
				case "dailyRewardCheck":
					// loginRewardIsEventMode is true only while the daily reward page runs from
					// the queue. GetLoginRewardStatus exposes it, and it is cleared after each
					// event.
					loginRewardIsEventMode = true;
					UIFrameManager.GoURL(loginRewardPage.URL);

					e = loginRewardPage.OpenDailyReward();
					while (e.MoveNext()) {
						yield return e.Current;
					}

					break;
				case "questCompletion":
					e = ShowCompletionPanel(eventObj.param);
					while (e.MoveNext()) {
						yield return null;
					}
					Debug.LogWarning("quest completion !!!");
					break;
				// These event types only set their ClientFlag key to 0 and show the hint marker.
				// They need no server call.
				case "newGift":
					ClientFlag.Set("newGift", 0);
					GiftChecker.gameObject.SetActive(true);
					break;
				case "newPost":
					ClientFlag.Set("newPost", 0);
					PostChecker.gameObject.SetActive(true);
					break;
				case "newLib":
					ClientFlag.Set("newLib", 0);
					LibChecker.gameObject.SetActive(true);
					break;
				}
				
				ClientData.instance.UserData.eventQueue.RemoveAt(0);
				loginRewardIsEventMode = false;
			}
			
			Dictionary<string, object> param = new Dictionary<string, object>();
			string[] eventNames = new string[] { //替代Hardcode event=showGiftList 使修改更方便
				"questCompletion", "dailyRewardCheck", "cutscene"
			};
			param.Add("UID", ClientData.instance.gHomeInfo.accountID);
			param.Add("eventNames", eventNames);
			ServerResponseObject SRO = new ServerResponseObject();
			e = ServerUtil.RESTCall("CommitEvent", param, SRO);
			
			while (e.MoveNext()) {
				yield return e.Current;
			}
			
			if (SRO.IsFailed) {
				Debug.Log("CommitEvent Background Is Faulted!");
			} else {
				Debug.Log("CommitEvent Background OK!");
			}
			
			hasEvent = false;
			break;
		}
		
		yield break;
	}
	
	/// <summary>
	/// Completion is floor(cleared * 100 / level count), where cleared is the first number stored
	/// for the chapter. For example, 12 cleared of 40 levels shows "30%". With no levels found the
	/// divisor is 30. Convert.ToInt32 throws if chapter is not a number.
	/// </summary>
	public IEnumerator ShowCompletionPanel(string chapter)
	{
		OpenConnectingPage();
		
		int theStage = Convert.ToInt32(chapter);
		string completion = string.Empty;
		
		QuestGroupObject qgObj = QuestGroupObject.GetQuestArea(theStage);
		
		int questCount = 0;
		int myCompletionInt = 0;
		
		yield return null;
		
		if (qgObj != null) {
			QuestObject[] qObj = QuestObject.GetQuestObjects(theStage);
			yield return null;
			
			if (qObj != null) {
				for (int i = 0; i < qObj.Length; i++) {
					if (qObj[i].levels == null) {
						Debug.LogWarning("QuestObject Levels is null (" + theStage + "-" + (i + 1) + ")");
					} else {
						questCount += qObj[i].levels.Count;
					}
				}
			}
		}
		
		if (questCount == 0) {
			questCount = 30;
		}
		
		if (ClientData.instance.UserData.questComplete != null
		    && ClientData.instance.UserData.questComplete.ContainsKey(chapter)
		    && ClientData.instance.UserData.questComplete[chapter].Length > 0) {
			myCompletionInt = Mathf.FloorToInt(ClientData.instance.UserData.questComplete[chapter][0] * 100f / questCount);
		}
		
		completion = myCompletionInt.ToString() + "%";
		CloseConnectingPage();
		OpenMsg(Caption.Get("CompletionRewardTitle"), 
		        Caption.Get("CompletionRewardCaption", (qgObj != null ? Caption.Get(qgObj.name) : chapter), completion), null);
		
		while (msgBox.gameObject.activeSelf) {
			yield return null;
		}
		
		yield break;
	}
	
	
	/// <summary>
	/// A failed request leaves the previous activityData in place.
	/// </summary>
	public IEnumerator UpdateActivity()
	{
		ServerResponseObject sro = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		IEnumerator e = ServerUtil.RESTCall("GetActivityNow", param, sro);
		while (e.MoveNext())
		{
			yield return e.Current;
		}

		if(!sro.IsFailed)
			ClientData.instance.activityData = JsonMapper.ToObject<List<ClientData.ActivityDataObject>>(sro.Result);
	}


	/// <summary>
	/// Commits one event by name and, on success, sets that name's ClientFlag to 1. An empty name
	/// sends nothing.
	/// </summary>
	public IEnumerator CommitEvent(string eventName)
	{
		if (string.IsNullOrEmpty(eventName)) {
			yield break;
		}
		
		string[] eventNames = new string[] { eventName };
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("eventNames", eventNames);
		ServerResponseObject SRO = new ServerResponseObject();
		
		IEnumerator e = ServerUtil.RESTCall("CommitEvent", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogWarning("Failed to get gift list!!!");
			yield break;
		}
		
		ClientFlag.Set(eventName, 1);
		yield break;
	}
	#endregion
	
	#region gift
	
	/// <summary>
	/// The reply replaces the whole UserData object. successCallback runs only after a successful
	/// reply, and the connecting page is closed on both paths.
	/// </summary>
	public IEnumerator lockedunits(List<int> unitIDArr, bool setLock, 
	                               System.Action successCallback)
	{
		if (unitIDArr == null || unitIDArr.Count == 0) {
			yield break;
		}
		
		OpenConnectingPage();
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("unitIDArr", unitIDArr);
		param.Add("setLock", setLock);
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("CommitLockUnits", param, SRO);
		
		while (e.MoveNext()) {
			yield return e.Current;
		}
		
		if (SRO.IsFailed) {
			Debug.LogWarning("Failed to lock Units!!!");
			CloseConnectingPage();
			yield break;
		}
		
		ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);
		
		if (successCallback != null) {
			successCallback();
		}
		
		CloseConnectingPage();
		yield return null;
	}
	
	/// <summary>
	/// A pending team change is committed first. That commit opens and closes its own connecting
	/// page inside this one. A successful purchase replaces the whole UserData object before
	/// successCallback runs.
	/// </summary>
	public IEnumerator BuyStuffs(List<Dictionary<string, object>> items, 
	                             System.Action successCallback)
	{
		if (items == null || items.Count == 0) {
			yield break;
		}
		
		OpenConnectingPage();
		if (deployCommitTeammate) {
			IEnumerator preCommit = instance.CommitTeamDataBackground (true);
			while (preCommit.MoveNext ()) {
				yield return preCommit.Current;	
			}
		}

		var param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.gHomeInfo.accountID);
		param.Add("items", items);

		var SRO = new ServerResponseObject();

		var e = ServerUtil.RESTCall("BuyStuffs", param, SRO);

		while (e.MoveNext()) {
			yield return e.Current;
		}

		if (SRO.IsFailed) {
			CloseConnectingPage();
			OpenMsg(Caption.Get("Error"), string.Format(Caption.Get("error_WithCode"), SRO.Result), null);
			yield break;
		}

		Debug.Log(SRO.Result);
		ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);

		if (successCallback != null) {
			successCallback();
		}

		CloseConnectingPage();
		yield return null;
	}
	#endregion
}
