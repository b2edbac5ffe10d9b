/*
 * Runs the title scene. Start loads the cached account record into
 * ClientData.instance.LocalDataCache and shows the news page. Login then goes through DoLogin,
 * which branches three ways: it requests a free account through GetFreeAccount, sends an account
 * that has no avatar to the user agreement and character creation, or enters the game through
 * EnterBase. Character creation is a chain of coroutines that wait on myUnit.done, so a new
 * animation never starts over a running one. The Change handlers edit the shared CharactorGen,
 * CreateAvatar and createMyAvatar check the name, and uploadAvatar posts the result. Side paths
 * cover account transfer, beta and invite codes, the tutorial and a full asset download.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using RalnoTec;
using Holoville.HOTween;
using LitJson;

public class TitleMode : MonoBehaviour
{

	/// <summary>
	/// One-based positions in the list returned by GetAvatarHairEyeList. Each Create*Avatar call
	/// resets them to 3. Because they are static, they keep their values across scene loads until
	/// that reset.
	/// </summary>
	public static int hairStyle = 3;
	public static int faceStyle = 3;
	/// <summary>
	/// CreateAvatar rejects any name whose raw label text is longer than this. With a limit of 6, a
	/// six-character name passes and a seven-character name shows the limit error.
	/// </summary>
	private static int NameLimit = 6;
	
	public UIInput inputID;
	/// <summary>
	/// Set in OnEnable only while it is still null, so the first enabled TitleMode stays
	/// registered. AcceptUserTreaty reaches CreateAccount through it.
	/// </summary>
	public static TitleMode instance;
	
	public Transition Transition;
	
	public MyUnitSprite MyUnitSprite;
	private CharactorGen CharactorGen;
	
	public UIButton GenderBtn;
	
	public UILabel GenderLabel;
	public UILabel HairIDLabel;
	public UILabel FaceIDLabel;
	
	public UISprite HairColorSprite;
	public UISprite SkinColorSprite;
	public UISprite EyesColorSprite;
	
	public GameObject CharGenUI;
	public GameObject tutorialButton;
	public GameObject clearButton;
	
	public Window NewsWindow;
	
	public Window serverRes;
	public UIInput nameInput;
	public UILabel NameLabel;
	public UILabel nameInputLabel;

	public UILabel inviteCodeLabel;
	
	public Transform unitSpot;
	public MyUnit myUnit;
	public MyUnit MyUnitMale;
	public MyUnit MyUnitFemale;
	public GameObject SelectGender;
	public WebViewFrame WebviewObject;
	public NameListTXT nameListObj;
	/// <summary>
	/// Position in the shuffled name list of the name last put into nameInput. GenerateAvatarName
	/// moves on from nameListIndex + 1.
	/// </summary>
	private int nameListIndex = 0;

	public GameObject WaitingWindow;
	public Window TransferPanel;
	public GameObject TransferButton;
	public UILabel TransferInputLabel;
	
	public LoadingFreeze LoadingPanel;
	
	public Window UpdateWindowObject;

	public UserTreatyPanel TreatyPanel;

	public Window BetaCodePanel;
	public UILabel BetaCodeLabel;

	public Window invitePanel;

	public MessageBox MessageBox;

	void OnEnable()
	{	
		if (instance == null){
			instance = this;
		}
		GlobalStates.CurrentMode = GlobalStates.Mode.TitleMode;
	}
	
	/// <summary>
	/// Awake stores the picture's start position as the open spot and its x-mirror as the closed
	/// spot. For example, localPosition (120, 40, 0) gives a closed position of (-120, 40, 0).
	/// </summary>
	private Vector3 mySpriteOpenPos;
	private Vector3 mySpriteClosePos;
	
	void Awake()
	{
		// Activated here so the Transition object is live before Start calls FadeIn on it.
		Transition.gameObject.SetActive(true);
		mySpriteOpenPos = MyUnitSprite.transform.localPosition;
		mySpriteClosePos = new Vector3(-MyUnitSprite.transform.localPosition.x, MyUnitSprite.transform.localPosition.y, MyUnitSprite.transform.localPosition.z);
	}
	
	// Use this for initialization
	void Start ()
	{
		isGoTut = false;
		
		// When the config flag "isOfflineState" equals "true", the cache comes from the bundled
		// static text file instead of the per-device saved file.
		if (SystemConfig.instance.global.ContainsKey("isOfflineState") && SystemConfig.instance.global["isOfflineState"] == "true")
		{
			string _text = AssetManager.GetInstance().LoadTXT("StaticData/ConfigData/userDataCache.txt");
			ClientData.instance.LocalDataCache = JsonMapper.ToObject<LocalDataCacheObject>(_text);
		}
		else
		{
			string _text = LocalFileHandler.instance.Load("userDataCache");
			// An empty saved file means no account exists on this device. The seqID "none" is the
			// marker that DoLogin and CheckLoginData test to pick the free-account or fail path.
			if(_text != string.Empty)
			{
				ClientData.instance.LocalDataCache = JsonMapper.ToObject<LocalDataCacheObject>(_text);
			}
			else{
				ClientData.instance.LocalDataCache = new LocalDataCacheObject();
				ClientData.instance.LocalDataCache.seqID = "none";
			}
		}
		
		// Covers a deserialization that yields null, so later code can read LocalDataCache fields
		// without a null check.
		if(ClientData.instance.LocalDataCache == null)
		{
			ClientData.instance.LocalDataCache = new LocalDataCacheObject();
			ClientData.instance.LocalDataCache.seqID = "none";
		}
		
		// When login info is present, its account and ticket ids replace the cached seqID and
		// deviceID. This overwrites a "none" marker as well.
		if(ClientData.instance.gHomeInfo != null)
		{
			ClientData.instance.LocalDataCache.seqID = ClientData.instance.gHomeInfo.accountID;
			ClientData.instance.LocalDataCache.deviceID = ClientData.instance.gHomeInfo.ticketID;
		}
		
		// The list is shuffled once per Start, so GenerateAvatarName walks the names in a random
		// order.
		nameListObj = JsonMapper.ToObject<NameListTXT>(AssetManager.GetInstance().LoadTXT("StaticData/GenerateNameList.txt"));
		if (nameListObj != null)
		{
			MiscUtilities.RandomShuffle<string>(nameListObj.NameList);
		}

		Transition.gameObject.SetActive(true);
		Transition.FadeIn(false, 0.35f);
		StartCoroutine(WebOpen());
		
		CharactorGen = new CharactorGen();
		MusicManager.play("BGM/title", 1.0f, 1.0f);
		ClientData.instance.GetClassConfig(0);
		
		TweenParms parms = new TweenParms();
		parms.Prop("alpha", 1f);
		parms.Ease(EaseType.Linear);
		parms.Delay(2f);
		UpdateWindowObject.gameObject.SetActive(false);

	}

	/// <summary>
	/// Returns the url unchanged. WebOpen and OnClickNews both pass the board URL through here.
	/// </summary>
	string GetNewsURL(string url)
	{
		string newurl = url;
		return newurl;
	}

	/// <summary>
	/// Waits one frame, one fixed update, the end of a frame and then 0.1 s before loading the
	/// page. A page loads only when webAnnoURLs exists and has a "TitleBoardURL" entry.
	/// </summary>
	IEnumerator WebOpen()
	{
		yield return null;
		yield return new WaitForFixedUpdate();
		yield return new WaitForEndOfFrame();
		yield return new WaitForSeconds(0.1f);
		string url = string.Empty;
		if (ClientData.instance.webAnnoURLs != null && ClientData.instance.webAnnoURLs.TryGetValue("TitleBoardURL", out url))
		{
			WebviewObject.ShowURL(GetNewsURL(url));
		}
	}

	// Update is called once per frame
	void Update() {
		
	}
	
	/// <summary>
	/// Plays the tip sound and puts the loading caption in serverRes. The data argument is never
	/// read.
	/// </summary>
	public void LoginOK(JsonData data)
	{
		Debug.Log("LoginOK");
		SystemSFX.GetInstance().Play("SFX/System/tip");
		serverRes.Message(Caption.Get("LoadingData"), -1);
	}
	
	/// <summary>
	/// Reached when the user agreement is accepted. It stops DemoUnit and then runs createAccount,
	/// which leads to gender selection.
	/// </summary>
	public void CreateAccount()
	{
		SystemSFX.GetInstance().Play("SFX/System/tip");
		Debug.Log("CreateAccount");
		serverRes.Message(Caption.Get("CreateAvatar"), -1);
		DemoUnit.isStop = true;
		StartCoroutine(createAccount());

	}
	
	IEnumerator createAccount()
	{
		Debug.Log("createAccount");
		
		TweenParms parms = new TweenParms();
		parms.Prop("alpha", 0f);
		parms.Ease(EaseType.Linear);
		parms.Delay(2f);
		
		// Leaves the message up for 2 s, closes it, and after 1 s more shows the gender picker,
		// about 3 s in total.
		yield return new WaitForSeconds(2f);
		serverRes.Close();
		yield return new WaitForSeconds(1f);
		SelectGender.SetActive(true);
		yield return null;
	}
	
	/// <summary>
	/// Waits 1 s, slides the avatar picture in, then checks myUnit.done every frame. The
	/// customization UI therefore appears only after the unit's Show animation has finished.
	/// </summary>
	IEnumerator ShowCharGenUI()
	{
		yield return new WaitForSeconds(1f);
		OpenAvatarPicture();
		while(!myUnit.done)
		{
			yield return null;
		}
		CharGenUI.SetActive(true);
	}
	
	public void BackToSelectGender()
	{
		StartCoroutine(_BackToSelectGender());
	}
	
	/// <summary>
	/// Hides the customization UI at once. It then waits at least 1.7 s, and further until the
	/// unit's Back animation reports done, before showing gender selection again.
	/// </summary>
	IEnumerator _BackToSelectGender()
	{
		SystemSFX.GetInstance().Play("SFX/System/cancel");
		myUnit.StartCoroutine(myUnit.Back());
		CharGenUI.SetActive(false);
		yield return new WaitForSeconds(1.7f);
		
		while(!myUnit.done)
		{
			yield return null;
		}
		
		SelectGender.SetActive(true);
	}
	
	/// <summary>
	/// Clicks are ignored while the current unit is animating, so two _ChangeGender runs never
	/// overlap on the same unit.
	/// </summary>
	public void ChangeGender()
	{
		if(!myUnit.done)
		{
			return;
		}

		SystemSFX.GetInstance().Play("SFX/System/add");
		StartCoroutine(_ChangeGender());
	}
	
	IEnumerator _ChangeGender()
	{
		// The button stays disabled until the new unit finishes showing, which blocks further
		// gender changes during the swap.
		GenderBtn.isEnabled = false;
		myUnit.StartCoroutine(myUnit.Back());
		
		CloseAvatarPicture();

		yield return new WaitForSeconds(0.8f);
		
		while(!myUnit.done)
		{
			yield return null;
		}

		// Create*Avatar sets Gender to 1 for male and 0 for female, so this builds the opposite
		// gender of the current avatar.
		if (this.CharactorGen.Gender == 1)
			CreateFemaleAvatar();
		else
			CreateMaleAvatar();
		
		// myUnit now points at the unit that Create*Avatar just assigned, so this waits for the
		// new unit's Show animation.
		while(!myUnit.done)
		{
			yield return null;
		}

		if(myUnit.done)
		{
			GenderBtn.isEnabled = true;
		}
	}
	
	private void OpenAvatarPicture()
	{
		TweenParms parms = new TweenParms();
		parms.Prop("localPosition", mySpriteOpenPos);
		parms.Ease(EaseType.EaseInOutQuad);
		HOTween.To(MyUnitSprite.transform, 0.47f, parms);
	}
	
	private void CloseAvatarPicture()
	{
		TweenParms parms = new TweenParms();
		parms.Prop("localPosition", mySpriteClosePos);
		parms.Ease(EaseType.EaseInOutQuad);
		HOTween.To(MyUnitSprite.transform, 0.47f, parms);
	}
	
	/// <summary>
	/// Loads the model from unit data 1000 only on the first call and caches it in MyUnitMale.
	/// Later calls reuse the same instance and switch myUnit to it.
	/// </summary>
	public void CreateMaleAvatar()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");
		if (MyUnitMale == null)
		{
			UnitDataObject unit = ClientData.GetUnitData(1000);
			string modelPath = unit.GetModelPath();
			UnityEngine.Object obj = AssetManager.GetInstance().LoadAsset(modelPath);
			GameObject my = Instantiate(obj) as GameObject;
			// Parents the model under unitSpot and resets its local transform so it sits at the
			// spot's origin.
			my.transform.parent = unitSpot;
			MiscUtilities.ResetLocalTransformation(my.transform);
			 
			if (my == null){
				return;
			}
		
			MyUnitMale = my.AddComponent<MyUnit>();
			
			if (MyUnitMale == null){
				return;
			}
		}

		myUnit = MyUnitMale;
		this.CharactorGen.Gender = (1);

		GenderLabel.text = Caption.Get ("Male");
		SelectGender.SetActive(false);

		// Restarts the style counters for the new avatar; ChangeHairStyle and ChangeFaceStyle
		// advance from 3.
		hairStyle = 3;
		faceStyle = 3;
		
		// The global:: prefix reaches the CharactorGen type, because the instance field of the
		// same name would otherwise be found first. The call applies the current appearance ids to
		// the model.
		global::CharactorGen.MyUnitRefresh(myUnit.gameObject, this.CharactorGen);
		myUnit.SetupAnim();
		myUnit.StartCoroutine(myUnit.Show());
		StartCoroutine(ShowCharGenUI());
	}
	
	/// <summary>
	/// Mirrors CreateMaleAvatar, using unit data 0, the MyUnitFemale cache and Gender 0.
	/// </summary>
	public void CreateFemaleAvatar()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");

		if (MyUnitFemale == null)
		{
			UnitDataObject unit = ClientData.GetUnitData(0);
			string modelPath = unit.GetModelPath();
			UnityEngine.Object obj = AssetManager.GetInstance().LoadAsset(modelPath);
			GameObject my = Instantiate(obj) as GameObject;
			my.transform.parent = unitSpot;
			MiscUtilities.ResetLocalTransformation(my.transform);
			
			if (my == null){
				return;
			}
			
			MyUnitFemale = my.AddComponent<MyUnit>();
			
			if (MyUnitFemale == null){
				return;
			}
		}

		myUnit = MyUnitFemale;
		this.CharactorGen.Gender = (0);
		
		GenderLabel.text = Caption.Get ("Female");
		SelectGender.SetActive(false);
		
		hairStyle = 3;
		faceStyle = 3;
		
		global::CharactorGen.MyUnitRefresh(myUnit.gameObject, this.CharactorGen);
		myUnit.SetupAnim();
		myUnit.StartCoroutine(myUnit.Show());
		StartCoroutine(ShowCharGenUI());
	}
	
	public void ChangeHairStyle()
	{
		SystemSFX.GetInstance().Play("SFX/System/add");
		hairStyle++;
		// The second argument picks the list, 0 for hair here and 1 for faces in ChangeFaceStyle.
		// Gender == 0 passes true for the female list.
		List<int> list = this.CharactorGen.GetAvatarHairEyeList(CharactorGen.Gender == 0, 0);
		
		// Wraps past the end of the list. For example, with 5 entries and hairStyle at 5, the
		// increment gives 6, which resets to 1. HairID then becomes list[0] and the label shows
		// "01".
		if(hairStyle > list.Count)
		{
			hairStyle = 1;
		}
		this.CharactorGen.HairID = list[hairStyle - 1];
		// "{0:00}" pads to two digits, so 7 shows as "07".
		HairIDLabel.text = string.Format("{0:00}", hairStyle);
		global::CharactorGen.MyUnitRefresh(myUnit.gameObject, this.CharactorGen);
	}
	
	public void ChangeFaceStyle()
	{
		SystemSFX.GetInstance().Play("SFX/System/add");
		faceStyle++;
		List<int> list = this.CharactorGen.GetAvatarHairEyeList(CharactorGen.Gender == 0, 1);
		
		if(faceStyle > list.Count)
		{
			faceStyle = 1;
		}
		this.CharactorGen.FaceID = list[faceStyle - 1];
		FaceIDLabel.text = string.Format("{0:00}", faceStyle);
		global::CharactorGen.MyUnitRefresh(myUnit.gameObject, this.CharactorGen);
	}
	
	/// <summary>
	/// Cycles HairColorID through the first dimension of otherColors. For example, with 8 rows, id
	/// 7 goes to 8 and wraps to 0. The eye and skin handlers below follow the same pattern.
	/// </summary>
	public void ChangeHairColor()
	{
		SystemSFX.GetInstance().Play("SFX/System/add");
		this.CharactorGen.HairColorID++;
		if(this.CharactorGen.HairColorID >= CharactorGen.otherColors.GetLength(0))
		{
			this.CharactorGen.HairColorID = 0;
		}
		global::CharactorGen.MyUnitRefresh(myUnit.gameObject, this.CharactorGen);
	}
	
	public void ChangeEyesColor()
	{
		SystemSFX.GetInstance().Play("SFX/System/add");
		this.CharactorGen.EyesColorID++;
		if(this.CharactorGen.EyesColorID >= CharactorGen.otherColors.GetLength(0))
		{
			this.CharactorGen.EyesColorID = 0;
		}
		global::CharactorGen.MyUnitRefresh(myUnit.gameObject, this.CharactorGen);
	}
	
	public void ChangeSkinColor()
	{
		SystemSFX.GetInstance().Play("SFX/System/add");
		this.CharactorGen.SkinColorID++;
		// Skin color wraps on skinColors, while hair and eye colors wrap on otherColors.
		if(this.CharactorGen.SkinColorID >= CharactorGen.skinColors.GetLength(0))
		{
			this.CharactorGen.SkinColorID = 0;
		}
		global::CharactorGen.MyUnitRefresh(myUnit.gameObject, this.CharactorGen);
	}
	
	#region Invite Code
	/// <summary>
	/// The invite panel's on-screen position. OnClickInviteCodeOK moves it 10000 units to the right
	/// to hide it, and uploadAvatar moves it back here after an invalid invite code.
	/// </summary>
	private float invite_panel_x = 193.7926f;
	private float invite_panel_y = 200.1f;
	private float invite_panel_z = 953.3438f;
	#endregion

	/// <summary>
	/// Checks the raw label length: an empty name, or one longer than NameLimit, shows an error and
	/// stops here. A name of only spaces passes this check and is caught after trimming in
	/// createMyAvatar. If master data allows invitations, the invite panel opens and its OK or
	/// Cancel continues to createMyAvatar; otherwise creation continues directly.
	/// </summary>
	public void CreateAvatar()
	{
		if(NameLabel != null && NameLabel.text.Length < 1)
		{
			SystemSFX.GetInstance().Play("SFX/System/cancel");
			MessageBox.Show(Caption.Get("Error"), Caption.Get("error_AvatarName_empty"), null);
			return;
		}

		if(NameLabel != null && NameLabel.text.Length > NameLimit)
		{
			SystemSFX.GetInstance().Play("SFX/System/cancel");
			MessageBox.Show(Caption.Get("Error"), string.Format(Caption.Get("error_AvatarName_Limit"), NameLimit), null);
			return;
		}

		SystemSFX.GetInstance().Play("SFX/System/tip");

		var data = ClientData.GetMasterData();
		if(data != null && data.canUseInvitation)
		{
			invitePanel.Open();
		}
		else
		{
			// Clearing the code makes uploadAvatar leave out the inviteCode parameter.
			inviteCodeLabel.text = string.Empty;
			this.createMyAvatar();
		}
	}

	public void createMyAvatar()
	{
		string msgString = Caption.Get ("AvatarName");
		nameInputLabel.text = msgString;
		string tempStr = NameLabel.text;
		// Trims ASCII spaces, full-width spaces and tabs for this check only. uploadAvatar still
		// sends the untrimmed NameLabel.text.
		char[] trims = {' ', '　', '\t'};
		tempStr = tempStr.Trim(trims);
		
		if (tempStr.Length == 0)
		{
			// Shows the caption in the red color tags for 0.3 s, then the delayed lambda restores
			// the plain caption.
			nameInputLabel.text = "[FF0000]" + msgString + "[-]";
			StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.3f, () => nameInputLabel.text = msgString));
		}
		else
		{
			CharGenUI.SetActive(false);
			StartCoroutine (uploadAvatar());
		}
	}
	
	/// <summary>
	/// Logs out of the platform session if one is active, closes InitPrefab and loads scene index
	/// 1.
	/// </summary>
	public void OnClickClearCache()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");
		if (ClientData.instance.gHomeInfo.isLogin)
		{
			ClientData.instance.gHomeInfo.isLogin = false;
			GHomeUnityAPI.Logout((code, msg, data) => Debug.Log("GHome 退出登录"));
		}
		InitPrefab.Close();
		Application.LoadLevel(1);
	}
	
	private void ReturnToTitle(GameObject go)
	{
		InitPrefab.Close();
		Application.LoadLevel("Title");
	}
	
	public void OnClickTestDownloadAll()
	{
		// Both calls use the method name as a string, so StopCoroutine matches the run started
		// here. Repeated clicks restart a single download monitor.
		StopCoroutine("TestDownloadAll");
		StartCoroutine("TestDownloadAll");
	}
	
	/// <summary>
	/// Hides the web view and starts the download on CoroutineHub, so it runs apart from this
	/// component. Every 0.1 s it updates the window with the log text and progress until
	/// DoneLoading returns true. It then closes the window and restores the web view after 0.5 s.
	/// </summary>
	public IEnumerator TestDownloadAll()
	{
		WebviewObject.SetVisibility(false);
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().DownloadAssetBundles(true));
		UpdateWindowObject.Title(Caption.Get("pre_download_data"));
		UpdateWindowObject.Open(false);
		UpdateWindowObject.Message(string.Empty, 0);
		
		while(true)
		{
			yield return new WaitForSeconds(0.1f);
			
			UpdateWindowObject.Message(AssetManager.GetInstance().GetDebugLog(), AssetManager.GetInstance().GetDLProgress());
			
			if(AssetManager.GetInstance().DoneLoading()){
				break;
			}
		}
		
		UpdateWindowObject.Close();
		yield return new WaitForSeconds(0.5f);
		WebviewObject.SetVisibility(true, true);
	}
	
	public void OnClickTransferAccount()
	{
		// The transfer panel and the web view are never shown together;
		// OnClickCloseTransferAccount reverses both.
		TransferPanel.Open();
		WebviewObject.SetVisibility(false);
	}
	
	public void OnClickCloseTransferAccount()
	{
		TransferPanel.Close();
		WebviewObject.SetVisibility(true, true);
	}

	/// <summary>
	/// Reloads the board page when a URL is configured, and shows the web view either way.
	/// </summary>
	public void OnClickNews()
	{
		SystemSFX.GetInstance().Play("SFX/System/tip");
		var url = string.Empty;
		if (ClientData.instance.webAnnoURLs != null && ClientData.instance.webAnnoURLs.TryGetValue("TitleBoardURL", out url))
		{
			WebviewObject.ShowURL(GetNewsURL(url));
		}
		WebviewObject.SetVisibility(true, true);
	}

	public void OnClickSetTransferAccount()
	{
		WebviewObject.SetVisibility(false);
		StartCoroutine(SetTransferAccount());
	}
	
	/// <summary>
	/// Uses the device's unique identifier when no deviceID is cached, and stores it in the cache
	/// in memory. It sends deviceID, transferID and platform. A result code of 1 shows the
	/// wrong-code message. Any other code adopts the returned UID as seqID, clears publicID and
	/// saves the cache, and the message box callback reloads scene 1.
	/// </summary>
	IEnumerator SetTransferAccount()
	{
		TransferPanel.Close();
		LoadingPanel.Show();
		string idStr = ClientData.instance.LocalDataCache.deviceID;
		if(string.IsNullOrEmpty(idStr))
		{
			ClientData.instance.LocalDataCache.deviceID = SystemInfo.deviceUniqueIdentifier;
			idStr = ClientData.instance.LocalDataCache.deviceID;
		}
		
		ServerResponseObject SRO = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param = new Dictionary<string, object>();
		param.Add("deviceID", idStr);
		param.Add("transferID", TransferInputLabel.text);
		param.Add("platform", Application.platform);
		yield return StartCoroutine(ServerUtil.RESTCall("SetTransferAccount", param, SRO));
		
		if(SRO.IsFailed)
		{
			Debug.LogWarning("SetTransferAccount failed!!!");
			MessageBox.Show("Error", "SetTransferAccount Error " + SRO.IsFailed, ShowWebView);
			LoadingPanel.Close();
			yield break;
		}
		TransferAcc transferAcc = JsonMapper.ToObject<TransferAcc>(SRO.Result);
		if(transferAcc.code == 1)
		{
			MessageBox.Show(Caption.Get("Error"), Caption.Get("TransferAccountWrongCode"), ShowWebView);
		}
		else
		{
			ClientData.instance.LocalDataCache.seqID = transferAcc.UID;
			ClientData.instance.LocalDataCache.publicID = string.Empty;

			string jsonCode = JsonMapper.ToJson(ClientData.instance.LocalDataCache);
			LocalFileHandler.instance.Save(jsonCode, "userDataCache");
			
			MessageBox.Show(Caption.Get("TransferAccountTitle"), Caption.Get("TransferAccountDone"), BackToTitle1);
		}
		LoadingPanel.Close();
	}
	
	/// <summary>
	/// Destroys the object in InitPrefab.memoryObject before loading scene 1.
	/// </summary>
	public void BackToTitle1(GameObject go)
	{
		Destroy(InitPrefab.memoryObject);
		Application.LoadLevel (1);
	}
	
	public void ShowWebView(GameObject go)
	{
		WebviewObject.SetVisibility(true, true);
	}
	#region Beta Code
	/// <summary>
	/// When master data requires a beta code, CheckLoginData runs first. If the account already has
	/// an avatar, login goes ahead; otherwise the beta code panel opens and the web view hides.
	/// Without the requirement, login starts at once.
	/// </summary>
	public void OnClickLoginBeta()
	{
		var masterData = ClientData.GetMasterData();
		if(masterData.needBetaCode)
		{
			StartCoroutine(CheckLoginData(() => OnClickLogin(), () =>
			{
				BetaCodePanel.Open();
				WebviewObject.SetVisibility(false, true);
			}));
		}
		else
		{
			OnClickLogin();
		}
	}

	/// <summary>
	/// Fails at once, with no network call, when seqID is "none". Otherwise it logs in, fails on an
	/// "err" result, fetches the avatar, and succeeds only if an avatar exists for accountID. Every
	/// network path closes LoadingPanel before it calls back.
	/// </summary>
	IEnumerator CheckLoginData(Callback success, Callback fail)
	{
		if(ClientData.instance.LocalDataCache.seqID == "none")
		{
			fail();
			yield break;
		}
		
		LoadingPanel.Show();
		
		ServerResponseObject SRO = new ServerResponseObject();
		yield return StartCoroutine(ServerUtil.LoginProcessing(ClientData.instance.gHomeInfo.accountID, SRO));

		if (SRO.IsFailed)
		{
			LoadingPanel.Close();
			fail();
			yield break;
		}
		
		if (SRO.Result.StartsWith("err"))
		{
			string caption = Caption.Get(SRO.Result);
			
			Debug.Log("caption:" + caption);
			LoadingPanel.Close();
			fail();
			yield break;
		}
		
		// Login completed
		
		List<string> uidl = new List<string>();
		uidl.Add(ClientData.instance.gHomeInfo.accountID);
		ServerResponseObject sro = new ServerResponseObject();
		yield return StartCoroutine(ClientData.instance.FetchAvatar(uidl, sro));

		if (sro.IsFailed)
		{
			LoadingPanel.Close();
			fail();
		}
		else
		{
            AvatarObject ao = null;
			ao = ClientData.instance.GetAvatarWithUID(ClientData.instance.gHomeInfo.accountID);
			LoadingPanel.Close();

			if (ao == null)
			{
				fail();
			}
			else
			{
				success();
			}
		}
	}

	/// <summary>
	/// Hides the title controls and the news window, opens serverRes for status messages, then
	/// starts DoLogin.
	/// </summary>
	public void OnClickLogin()
	{
		WebviewObject.SetVisibility(false);
		SystemSFX.GetInstance().Play("SFX/System/ok");

		inputID.gameObject.SetActive(false);
		tutorialButton.SetActive(false);
		clearButton.SetActive(false);

		serverRes.Open(false);
		NewsWindow.Close();
		TransferButton.SetActive(false);
		StartCoroutine(DoLogin());
	}
	#endregion

	/// <summary>
	/// Calls GetUserData and then GetAvatarData. A failed GetUserData waits 2 s and loads scene 0.
	/// There is no yield break after it, so execution still continues to the GetAvatarData request.
	/// </summary>
	public IEnumerator UpdateUserDataAndAvatar()
	{
		
		Dictionary<string, object> param2 = new Dictionary<string, object>();
		param2.Add("ignoreArr", new string[0]);
		ServerResponseObject SRO = new ServerResponseObject();
		yield return StartCoroutine(ServerUtil.RESTCall("GetUserData", param2, SRO));
		if(SRO.IsFailed)
		{
			Debug.Log("GetUserData Failed!");
			yield return new WaitForSeconds(2f);
			InitPrefab.Close();
			Application.LoadLevel(0);
		}
		else
		{
			ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);
			if(ClientData.instance.UserData.masterData != null)
			{
				for(int i = 0;i < ClientData.instance.UserData.masterData.Length;i++)
				{
					WebMasterData wmd = ClientData.instance.UserData.masterData[i];
					if(wmd != null)
					{
						if(!string.IsNullOrEmpty(wmd.path) && !string.IsNullOrEmpty(wmd.data))
						{
							// Each data field is Base64 of UTF-8 text; for example, "aGk=" decodes
							// to "hi". The text is registered as a table under its path, and
							// entries with an empty path or empty data are skipped.
							string md = System.Text.Encoding.GetEncoding("utf-8").GetString( Convert.FromBase64String(wmd.data));
							LocalDatabase.AddTable(wmd.path, md);
						}
					}
				}
			}
			if(!string.IsNullOrEmpty(ClientData.instance.UserData.langDiff))
			{
				LanguageLoader.GetInstance().AddNewEntries(ClientData.instance.UserData.langDiff);
			}
			// The home page's buttons refresh only when a HomePage instance exists and is enabled.
			if(HomePage.instance_ != null && HomePage.instance_.enabled)
			{
				HomePage.instance_.RefreshButton();
			}
		}
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.gHomeInfo.accountID);
		ServerResponseObject GetAvatarDataSRO = new ServerResponseObject();
		yield return StartCoroutine(ServerUtil.RESTCall("GetAvatarData", param, GetAvatarDataSRO));
		if(GetAvatarDataSRO.IsFailed)
		{
			Debug.Log("GetAvatarData Failed!");
			yield return new WaitForSeconds(2f);
			InitPrefab.Close();
			Application.LoadLevel(0);
		}
		else
		{
			ClientData.instance.AvatarData = JsonMapper.ToObject<AvatarObject>(GetAvatarDataSRO.Result);
			
			Debug.Log(GetAvatarDataSRO.Result);
		}
	}
	
	/// <summary>
	/// Shows the entering caption, then fades the screen and music over about 2.2 s. It then
	/// decrypts the saved battle. An empty result loads UISystem. A non-empty result first
	/// refreshes user and avatar data and the guild build, then checks the save's stage id before
	/// resuming.
	/// </summary>
	IEnumerator EnterBase() {
		Debug.Log ("Enter Base now...");
		
		serverRes.Open(false);
		serverRes.Message(Caption.Get("EnteringGame"), -1);
		yield return new WaitForSeconds(1f);
		
		Transition.FadeOut(false);
		MusicManager.stop(1.0f);
		Debug.Log ("Fade out music...");
		yield return new WaitForSeconds(1.2f);

		Debug.Log ("Load RC_TacticsSave...");
		ClientData.instance.saveString = DeEncode.Decrypt(LocalFileHandler.instance.Load("RC_TacticsSave"), "ENCRYPTION_KEY_PLACEHOLDER", "ENCRYPTION_IV_PLACEHOLDER");
		
		if (ClientData.instance.saveString != string.Empty)
		{
			Debug.LogWarning ("Continue the battle!!");
			
			// Detect user data difference between server and client
			yield return StartCoroutine(UpdateUserDataAndAvatar());

			yield return StartCoroutine(ClientData.instance.UserData.UpdateGuildBuildSimple());

			/// Check ID prefix match
			string keyString = ClientData.instance.saveString.Substring(0, ClientData.instance.saveString.IndexOf("\n"));
			
			int outKey = -1;
			if(int.TryParse(keyString, out outKey) && ClientData.instance.stageCache.id == outKey)
			{
				// Trim extra data
				ClientData.instance.saveString = ClientData.instance.saveString.Substring(ClientData.instance.saveString.IndexOf("\n") + 1);
			}
			else
			{
				Debug.LogError("RC_TacticsSave ID Verify Failed, Deleting it!");
				ClientData.instance.saveString = string.Empty;
				LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
				
				// LoadLevel does not stop this coroutine, so it ends here and GoStageScene below is
				// not reached after the save has been cleared.
				Application.LoadLevel("UISystem");
				yield return null;
				yield break;
			}
			
			InitPrefab.GoStageScene();
		}
		else{
			Application.LoadLevel ("UISystem");
			yield return null;
		}
	}
	
	/// <summary>
	/// Callback form for message boxes; it starts the coroutine by its name string.
	/// </summary>
	private void ReloadTitle(GameObject go)
	{
		StartCoroutine("ReloadTitle");
	}
	
	/// <summary>
	/// Fades the screen and music over 1.9 s, reloads the decrypted save into ClientData, then
	/// reloads the Title scene.
	/// </summary>
	IEnumerator ReloadTitle()
	{
		InitPrefab.Close();
		serverRes.Open(false);
		serverRes.Message(Caption.Get("EnteringGame"), -1);
		yield return new WaitForSeconds(1f);
		Transition.FadeOut(false);
		MusicManager.stop(1.9f);
		yield return new WaitForSeconds(1.9f);
		ClientData.instance.saveString = DeEncode.Decrypt(LocalFileHandler.instance.Load("RC_TacticsSave"), "ENCRYPTION_KEY_PLACEHOLDER", "ENCRYPTION_IV_PLACEHOLDER");
		InitPrefab.Close();
		Application.LoadLevel("Title");
		yield return null;
	}
	
	/// <summary>
	/// Closes InitPrefab and loads scene 0; login, account and avatar failures end here.
	/// </summary>
	private void GoBackToTitle()
	{
		InitPrefab.Close();
		Application.LoadLevel(0);
	}
	
	/// <summary>
	/// After 1 s, a seqID of "none" hands off to GetFreeAccount. A failed login (not a disconnect)
	/// with error "-2" offers a choice: retry through GetFreeAccount or go back. Other errors
	/// return to scene 0 on OK, and a disconnect shows the retry caption for 2 s before going back.
	/// A successful login fetches the avatar: with none, the user agreement opens; otherwise the
	/// cache is saved, guild dungeon and arena data are cleared, and EnterBase runs.
	/// </summary>
	IEnumerator DoLogin()
	{
		yield return new WaitForSeconds(1f);
		
		/// Check if account is exist
		if (ClientData.instance.LocalDataCache.seqID == "none")
		{
			StartCoroutine(GetFreeAccount());
			yield break;
		}
		
		ServerResponseObject SRO = new ServerResponseObject();
		yield return StartCoroutine(ServerUtil.LoginProcessing(ClientData.instance.gHomeInfo.accountID, SRO));

		Debug.Log("LoginProcess" + SRO.Result);
		
		if (SRO.IsFailed)
		{
			if(!SRO.IsDisconnect)
			{
				if(SRO.Status.error == "-2")
				{
					// The first callback runs GetFreeAccount to retry with a new account, and the
					// second returns to the title.
					MessageBox.Show(Caption.Get("Warning"), Caption.Get("FailedToLogin"), 
						go => {
							StartCoroutine(GetFreeAccount());
					},
						go => {
							GoBackToTitle();
					});
				}
				else
				{
					MessageBox.Show(Caption.Get("Warning"), Caption.Get("FailedToLoginWithError", SRO.Status.error),
						go => {
							InitPrefab.Close();
							Application.LoadLevel(0);
					});
				}
			}
			else
			{
				serverRes.Open(false);
				serverRes.Message(Caption.Get("FailedToConnectRetrying"), -1);
				yield return new WaitForSeconds(2f);
				GoBackToTitle();
			}
		}
		else
		{
			// An error result returns to the title and ends the coroutine before the avatar
			// fetch.
			if (SRO.Result.StartsWith("err"))
			{
				string caption = Caption.Get(SRO.Result);
				
				Debug.Log("caption:" + caption);
				serverRes.Open(false);
				serverRes.Message(caption, -1);
				yield return new WaitForSeconds(2f);
				
				GoBackToTitle();
				yield break;
			}
			
			// Login completed
			
			Debug.Log ("Login was successful.");
			
			List<string> uidl = new List<string>();
			uidl.Add(ClientData.instance.gHomeInfo.accountID);
			ServerResponseObject sro = new ServerResponseObject();
			yield return StartCoroutine(ClientData.instance.FetchAvatar(uidl, sro));
			
			if (sro.IsFailed)
			{
				MessageBox.Show(Caption.Get("Warning"), Caption.Get("FailedToConnectRetrying"), go =>{
					GoBackToTitle();
				});
			}
			else
			{
				AvatarObject ao = null;
				ao = ClientData.instance.GetAvatarWithUID(ClientData.instance.gHomeInfo.accountID);

				if (ao == null)
				{
					Debug.Log ("Account is existed but no avatar.");
					AcceptUserTreaty();
				}
				else
				{
					// Offline mode never writes the cache file, because the cache came from
					// bundled data.
					if (SystemConfig.instance.global.ContainsKey("isOfflineState") && SystemConfig.instance.global["isOfflineState"] == "true")
					{
						Debug.LogError("Save !!!!!!? fail");
					}
					else
					{
						string jsonCode = JsonMapper.ToJson(ClientData.instance.LocalDataCache);
						LocalFileHandler.instance.Save(jsonCode, "userDataCache");
					}
					ClientData.instance.guildDungeon.Clear(true);
					ClientData.instance.kgArena.Clear();
					StartCoroutine (EnterBase());
				}
			}
		}
	}
	
	/// <summary>
	/// Clears TransferID and requests a new account id, sending the device identifier, platform and
	/// any cached beta code. The returned newID becomes seqID and is saved unless offline; a login
	/// then follows, and the user agreement opens. A failure at either request shows the retry
	/// caption for 2 s and returns to the title.
	/// </summary>
	IEnumerator GetFreeAccount()
	{
		ClientData.instance.TransferID = string.Empty;
		
		string deviceID = SystemInfo.deviceUniqueIdentifier;
		
		ServerResponseObject SRO = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("deviceID", deviceID);
		param.Add("platform", Application.platform);
		param.Add("betaCode", ClientData.instance.cacheBetaCode);
		yield return StartCoroutine(ServerUtil.RESTCall("GetFreeAcountID", param, SRO));
		
		if (SRO.IsFailed)
		{
			Debug.Log ("GetFreeAcountID Failed!");
			serverRes.Open(false);
			serverRes.Message(Caption.Get("FailedToConnectRetrying"), -1);
			yield return new WaitForSeconds(2f);
			GoBackToTitle();
		}
		else
		{
			string result = SRO.Result;
			
			Debug.Log(result);
			ServerResponse res = JsonMapper.ToObject<ServerResponse>(result);
			
			ClientData.instance.LocalDataCache.deviceID = deviceID;
			ClientData.instance.LocalDataCache.seqID = res.newID;
			
			if (SystemConfig.instance.global.ContainsKey("isOfflineState") && SystemConfig.instance.global["isOfflineState"] == "true")
			{
				Debug.LogError("Save !!!!!!? fail");
			}
			else
			{
				string jsonCode = JsonMapper.ToJson(ClientData.instance.LocalDataCache);
				LocalFileHandler.instance.Save(jsonCode, "userDataCache");
			}
			
			ServerResponseObject SRO2 = new ServerResponseObject();
			// The login after a free account is created still uses the gHome account id, not the
			// newly issued newID. On failure a retry message is shown and the title is reloaded.
			yield return StartCoroutine(ServerUtil.LoginProcessing(ClientData.instance.gHomeInfo.accountID, SRO2));

			if (SRO2.IsFailed)
			{
				Debug.Log("Error: Do GetFreeAccount() Again");
				serverRes.Open(false);
				serverRes.Message(Caption.Get("FailedToConnectRetrying"), -1);
				yield return new WaitForSeconds(2f);
				GoBackToTitle();
				yield break;
			}
			
			AcceptUserTreaty();
			
			Debug.Log ("Login was successful.");
		}
	}
	
	/// <summary>
	/// Sends the untrimmed name, appearance ids, gender and a fixed classID of 0, plus the beta and
	/// invite codes only when they are non-empty. The server's result string picks the branch. A
	/// name, duplicate or invite-code error returns the user to editing after 2.2 s.
	/// "errorBetaDeny" wipes the cache so the next Start sees "none". Any other result counts as
	/// success.
	/// </summary>
	IEnumerator uploadAvatar() {
		Debug.Log ("CreateAvatar");
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("name", NameLabel.text);
		param.Add("UID", ClientData.instance.gHomeInfo.accountID);
		param.Add("classID", 0);
		param.Add("faceID", CharactorGen.FaceID);
		param.Add("hairID", CharactorGen.HairID);
		param.Add("hairColorID", CharactorGen.HairColorID);
		param.Add("skinColorID", CharactorGen.SkinColorID);
		param.Add("eyesColorID", CharactorGen.EyesColorID);
		param.Add("gender", CharactorGen.Gender);
		if(!string.IsNullOrEmpty(ClientData.instance.cacheBetaCode))
		{
			param.Add("betaCode", ClientData.instance.cacheBetaCode);
		}
		if(!string.IsNullOrEmpty(inviteCodeLabel.text))
		{
			param.Add("inviteCode", inviteCodeLabel.text);
		}
		
		serverRes.Open(false);
		serverRes.Message(Caption.Get("CreateAvatarInProgress"), -1);
		
		ServerResponseObject SRO = new ServerResponseObject();
		yield return StartCoroutine(ServerUtil.RESTCall("CreateAvatar", param, SRO));
		
		if(SRO.IsFailed)
		{
			Debug.Log ("CreateAvatar Failed!");
			serverRes.Open(false);
			serverRes.Message(Caption.Get("FailedToCreateAvatar"), -1);
			yield return new WaitForSeconds(2f);
			GoBackToTitle();
		}
		else
		{
			string result = SRO.Result;
			Debug.Log(result);
			if (result.Equals("error_InvalidAvatarName"))
			{
				serverRes.Open(false);
				serverRes.Message(Caption.Get("error_InvalidAvatarName"), -1);
				yield return new WaitForSeconds(2f);
				serverRes.Close();
				yield return new WaitForSeconds(0.2f);
				CharGenUI.SetActive(true);
			}
			else if (result.Equals("error_InviteCodeInvalid"))
			{
				serverRes.Open(false);
				serverRes.Message(Caption.Get("error_InviteCodeInvalid"), -1);
				yield return new WaitForSeconds(2f);
				serverRes.Close();
				yield return new WaitForSeconds(0.2f);
				invitePanel.gameObject.SetActive(true);
				CharGenUI.SetActive(true);
				// Brings the invite panel back on screen, undoing the offset applied by
				// OnClickInviteCodeOK.
				invitePanel.transform.localPosition = new Vector3(invite_panel_x, invite_panel_y, invite_panel_z);
			}
			else if (result.Equals("error_DuplicateName"))
			{
				serverRes.Open(false);
				serverRes.Message(Caption.Get("error_DuplicateName"), -1);
				yield return new WaitForSeconds(2f);
				serverRes.Close();
				yield return new WaitForSeconds(0.2f);
				CharGenUI.SetActive(true);
			}
			else if(result.Equals("errorBetaDeny"))
			{
				Debug.Log ("CreateAvatar Failed!");
				serverRes.Open(false);
				serverRes.Message(Caption.Get("errorBetaDeny"), -1);
				// Nulling the cache in memory and saving an empty file means the next Start
				// rebuilds the cache with seqID "none".
				ClientData.instance.LocalDataCache = null;
				LocalFileHandler.instance.Save("", "userDataCache");
				yield return new WaitForSeconds(2f);
				GoBackToTitle();
			}
			else
			{
				// Writes an empty RC_TacticsSave before EnterBase reads it, so a new avatar does
				// not resume an earlier battle save.
				LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");

				GHomeUnityAPI.CommitUserInfoWithName(NameLabel.text);
				StartCoroutine (EnterBase());
			}
		}
		yield return null;
	}
	
	/// <summary>
	/// Set on the first GoToTutorial and reset only in Start, so repeated clicks during the fade
	/// start the tutorial once.
	/// </summary>
	private static bool isGoTut = false;

	/// <summary>
	/// Loads the tutorial quests, sets tutorial mode, and resets QuestPassData to stage 0 solo
	/// defaults. It then fades out and enters the stage scene after 1 s.
	/// </summary>
	public void GoToTutorial()
	{
		if(isGoTut)
		{
			return;
		}
		WebviewObject.SetVisibility(false);
		SystemSFX.GetInstance().Play("SFX/System/tip");
		QuestObject.ForceLoadQuests((int) QuestType.Type.Tutorial);
		GlobalStates.tutorial = true;
		MusicManager.stop(0);
		QuestPassData.IsCoOp = false;
		QuestPassData.StageID = 0;
		QuestPassData.AreaName = string.Empty;
		QuestPassData.AreaID = 0;
		QuestPassData.OpenedChest = 0;
		QuestPassData.IsPvP = false;
		QuestPassData.difficulty = 0;
		isGoTut = true;
		StartCoroutine(_GoTut());
	}
	
	IEnumerator _GoTut()
	{
		Transition.FadeOut(false);
		yield return new WaitForSeconds(1f);
		InitPrefab.GoStageScene();
	}

	public void AcceptUserTreaty()
	{
		// Accepting starts account creation through the registered instance; declining closes
		// InitPrefab and reloads the Title scene.
		TreatyPanel.Open(_ => instance.CreateAccount(), _ =>
		                 {
			InitPrefab.Close();
			Application.LoadLevel("Title");
		});
	}
	
	/// <summary>
	/// Does nothing if the name list failed to load. The bounds check also stops an empty list, or
	/// any index WrapInt returns outside the list, before indexing.
	/// </summary>
	public void GenerateAvatarName()
	{
		if (nameListObj == null)
		{
			return;
		}
		
		SystemSFX.GetInstance().Play("SFX/System/add");
		int selectedIndex = MiscUtilities.WrapInt(nameListIndex + 1, nameListObj.NameList.Count);
		if (selectedIndex < 0 || selectedIndex >= nameListObj.NameList.Count)
		{
			return;
		}

		nameInput.value = nameListObj.NameList[selectedIndex];
		nameListIndex = selectedIndex;
	}

	
	#region Invite Code
	public void OnClickInviteCode()
	{
		invitePanel.Open();
	}
	
	public void OnClickInviteCodeOK()
	{
		// Moves the panel 10000 units to the right instead of closing it, and keeps
		// inviteCodeLabel so uploadAvatar sends the code.
		invitePanel.transform.localPosition = new Vector3(invite_panel_x + 10000, invite_panel_y, invite_panel_z);
		createMyAvatar();
	}
	
	public void OnClickInviteCodeCancel()
	{
		// Cancelling clears the code, so creation continues with no inviteCode parameter.
		inviteCodeLabel.text = string.Empty;
		invitePanel.Close();
		createMyAvatar();
	}
	#endregion
	
	#region BetaCode
	
	public void OnClickBetaCode()
	{
		// Submitting an empty code just closes the panel.
		if(string.IsNullOrEmpty(BetaCodeLabel.text))
		{
			OnClickCloseBetaCode();
			return;
		}
		StopCoroutine("ConfirmBetaCode");
		StartCoroutine(ConfirmBetaCode(BetaCodeLabel.text));
	}
	
	public void OnClickCloseBetaCode()
	{
		BetaCodePanel.Close();
		BetaCodeLabel.text = string.Empty;
	}
	
	/// <summary>
	/// Queries the code. Only the exact result "true" caches it for GetFreeAccount and
	/// uploadAvatar, starts login and closes the panel. Any other result shows the incorrect-code
	/// message, which closes the panel on OK, and a failed request shows an error and restores the
	/// web view. LoadingPanel closes on every path.
	/// </summary>
	IEnumerator  ConfirmBetaCode(string code)
	{
		LoadingPanel.Show();
		ServerResponseObject SRO = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param = new Dictionary<string, object>();
		param.Add("betaCode", code);
		yield return StartCoroutine(ServerUtil.RESTCall("QueryBetaCode", param, SRO));

		if (SRO.IsFailed)
		{
			MessageBox.Show("Error", Caption.Get("error_WithCode", SRO.Result), ShowWebView);
		}
		else 
		{
			if(string.Equals("true", SRO.Result))
			{
				ClientData.instance.cacheBetaCode = code;
				OnClickLogin();
				OnClickCloseBetaCode();
			}
			else
			{
				MessageBox.Show("Error", Caption.Get("BetaCodeIncorrect"), o => OnClickCloseBetaCode());
			}
		}
		LoadingPanel.Close();
	}
	#endregion
	/// <summary>
	/// Parameterless callback type for CheckLoginData's success and failure branches.
	/// </summary>
	private delegate void Callback();
}
