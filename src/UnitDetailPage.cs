/*
 * Shows one unit's detail page: its card or 3D model, sub-stats, passive skill, class info, back
 * story, limit-event and branch-quest cards, and its weapon, with actions to lock, dismiss, equip,
 * and step through units. OnOpen reads the route parameter into activeURL, which chooses library
 * mode or team mode. Setup then fills every widget for a unit id, storing the unit id, the card
 * type and the library flag that RefreshPage, Refresh and the next/previous coroutines reuse.
 * Next/previous walk a static sorted id list shared with the list pages and call Setup again.
 * Dismissal passes two confirmation dialogs before a coroutine commits the team, calls the server
 * and reloads user data.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class UnitDetailPage : UIFramePage {

	/// <summary>
	/// Id of the shown unit, set by Setup; the library, owned-unit, quest, voice and server lookups
	/// all key on it.
	/// </summary>
	public int unitID;
	public UnitsCard unit;
	/// <summary>
	/// Unit object last resolved by Setup; OpenDetailInfo uses it before falling back to the
	/// owned-unit list.
	/// </summary>
	public UnitObject detailPageUnitObj;
	/// <summary>
	/// Weapon id of the shown unit, stored by Setup only for the player's own units and handed to
	/// the weapon detail page.
	/// </summary>
	public string mainWeaponUID;
	/// <summary>
	/// Sub-route built by OnOpen as "/" + param[2] + "/" and cleared by OnClose; comparing it with
	/// "/forlibrary/" and "/forteam/" selects the page mode.
	/// </summary>
	public string activeURL;

	public GameObject defaultState;
	public EquipSkillPage equipSkill;
	public EquipWeaponPage equipWeapon;

	public ButtonController BackLibraryButton;
	public ButtonController BackTeamButton;

	public ButtonController GoEquipSkillBtn;
	public ButtonController GoWeaponBtn;

	public UIButton PromotionBtn;
	public UISprite PromotionEnableSprite;

	public UIButton DismissBtn;
	public UILabel DismissLabel;

	public UIButton GoBranchBtn;
	public UILabel BranchLabel;
	public UISprite QuestSprite;

    public TabPage libTabPage;
    public TabPage teamTabpage;

	public GameObject LockBtnGO;
	public UILabel StateLabel;

	public UISprite ClassCluster;

	public SubStatePanel SSPanel;

	public PSkillInfoObj PSkillObj;

	public UILabel ClassInfoLabel;
	public UILabel backStoryLabel;
	public UIScrollView storyScroll;
	public UIGrid storyGrid;
	public GameObject guildLineObj;

	public GameObject[] LimitStoryCard;
	public UIScrollView LimitStoryScroll;
	public UIGrid LimitStoryGrid;

	public UILabel SwitchModelLabel;
	public GameObject modelViewerPrefab;
	/// <summary>
	/// Static, so every instance of this page shares one viewer, which Setup creates on first use
	/// under the unit card's transform.
	/// </summary>
	private static ModelViewer modelViewer;
	public Camera uiCam;
	public UIWidget modelFrame;

	public UIButton PrevBtn;
	public UIButton NextBtn;

	/// <summary>
	/// True shows the 3D model and false shows the card sprite; the two are always set as
	/// opposites.
	/// </summary>
	private bool showModelNotImg;
	/// <summary>
	/// Set while Dismissing runs, so a second confirmation cannot start another dismissal.
	/// </summary>
	private bool dismissing;
	private bool showLocker = false;

	private bool teamMode;
	private bool isLibrary;
	/// <summary>
	/// True when Setup was given another player's UID; the skill, weapon and weapon-detail actions
	/// return early while it is set.
	/// </summary>
	private bool isFriend;

	/// <summary>
	/// Karma value shown in the dismiss dialogs, kept as text; Setup, RefreshSaleKP and Refresh
	/// recompute it from the unit's GetKP.
	/// </summary>
	private string saleKPPrice = "1";
	/// <summary>
	/// The card type and the levelOne flag from the last Setup call, reused whenever the page
	/// rebuilds the same or the next unit.
	/// </summary>
	private UnitCardType infoType = UnitCardType.fulldetail;
	private bool isLib = true;

	/// <summary>
	/// Grows at run time: Setup clones element 0 when more quests have been passed than cards
	/// exist, and adds the clone's label to BranchStoryNameLabels so both lists stay index-aligned.
	/// </summary>
	public List<GameObject> BranchStoryCards;
	public List<UILabel> BranchStoryNameLabels;
	public UIScrollView BranchStoryScroll;
	public UIGrid BranchStoryGrid;

	public GameObject SSDetailButton;
	public GameObject WeaponViewGameObject;
	public WeaponSubPanel WeaponSubPanel;
    // Use this for initialization

	void Awake()
	{
		// Falls back to the first UnitsCard among the children when none is assigned in the
		// inspector.
		if (unit == null)
			unit = GetComponentInChildren<UnitsCard>();
	}


	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	/// <summary>
	/// Resolves the unit from detailPageUnitObj or, failing that, from the owned units by unitID,
	/// then writes the nine sub-stat values computed by ClientData into the panel labels.
	/// </summary>
	public void OpenDetailInfo() {
		SSPanel.gameObject.SetActive(true);

		UnitObject uo = null;
		if (detailPageUnitObj == null)
		{
			uo = ClientData.instance.UserData.units.Find(delegate(UnitObject obj) {
				return obj.id == this.unitID;
			});
		}
		else 
		{
			uo = detailPageUnitObj;
		}

		SSPanel.PAtk.text = ClientData.GetSSPAtk(uo).ToString();
		SSPanel.MagAtk.text = ClientData.GetSS_MagAtk(uo).ToString();
		SSPanel.PDef.text = ClientData.GetSS_PDef(uo).ToString();
		SSPanel.MagDef.text = ClientData.GetSS_MagDef(uo).ToString();
		SSPanel.Heal.text = ClientData.GetSS_Heal(uo).ToString();
		SSPanel.Recover.text = ClientData.GetSS_Recover(uo).ToString();
		SSPanel.HitRate.text = ClientData.GetSS_HitRate(uo).ToString();
		SSPanel.DodgeRate.text = ClientData.GetSS_DodgeRate(uo).ToString();
		SSPanel.CriRate.text = ClientData.GetSS_CriRate(uo).ToString();

		ButtonSFX.ins.Open();
	}

	public void CloseDetailInfo() {
		SSPanel.gameObject.SetActive(false);

		ButtonSFX.ins.Close();
	}

	/// <summary>
	/// A non-empty third parameter opens that sub-route: for example, "forteam" becomes
	/// "/forteam/". Without one, the page opens the status sub-route with the default state shown
	/// and keeps the old activeURL.
	/// </summary>
	public override void OnOpen (string[] param)
	{
		if (param.Length > 2 && !string.IsNullOrEmpty(param[2]))
		{
			activeURL = "/" + param[2] + "/";
			UIFrameManager.GoURL(activeURL);
			teamMode = false;
		}
		else
		{
			teamMode = true;
			UIFrameManager.GoURL("/unitdetailstatus/");
			defaultState.SetActive(true);
		}
		// Library mode opens tab B, rebuilds the story and hides the sub-stat detail button; team
		// mode opens tab A.
		isLibrary = activeURL.Equals("/forlibrary/");
		SSDetailButton.gameObject.SetActive(true);
		if (isLibrary)
		{
			libTabPage.openTabB();
			RefreshStory();
			SSDetailButton.gameObject.SetActive(false);
		}
		else if (activeURL.Equals("/forteam/"))
		{
			teamTabpage.openTabA();
		}
		if (WeaponViewGameObject != null)
		{
			WeaponViewGameObject.SetActive(!isLibrary);
		}

		// The next/previous buttons appear only while the default state object is hidden; the
		// no-parameter route turns that object on.
		NextPrevBtnOpen(!defaultState.activeSelf);


		SetPromotion();

		base.OnOpen (param);

        ClosePSkillInfo();
        CloseClassInfo();

		if (storyScroll != null) storyScroll.ResetPosition();

		// Lock control is offered only on the team route.
		showLocker = activeURL.Equals("/forteam/");
		if (unit != null)
		{
			unit.ShowLocked(showLocker);

			unit.CloseNoUseAtLibrary(isLibrary);
		}

	}

	/// <summary>
	/// Rebuilds the current unit as a full-detail card with the stored library flag, no preset unit
	/// object and no friend UID.
	/// </summary>
	public void RefreshPage()
	{
		Setup(this.unitID, UnitCardType.fulldetail, isLib, null,string.Empty);
	}

	/// <summary>
	/// Refreshes the teammate cards of each team-edit page that is active before this page closes;
	/// the knight-team page is looked up with a null check.
	/// </summary>
	public override void OnClose()
	{
		EditTeamPage etp = UIFrameManager.GetPageFromURL("/editteampage/").GetComponent<EditTeamPage>();
		if (etp.isActiveAndEnabled)
		{
			etp.Teammates.RefreshCards(etp.TeamSwitcher.TabIdx);
		}
		UIFramePage kts = UIFrameManager.GetPageFromURL("/editknightteampage/");
		if(kts!=null)
		{
			EditKnightTeamPage ektp = kts.GetComponent<EditKnightTeamPage>();
			if (ektp.isActiveAndEnabled)
			{
				ektp.Teammates.RefreshCards(ektp.TeamSwitcher.TabIdx);
			}
		}

		// Closes the sub-route if one was opened, otherwise hides the default state, then clears
		// activeURL so the next OnOpen starts fresh.
		if (!string.IsNullOrEmpty(activeURL))
		{
			UIFrameManager.CloseURL(activeURL);
		}
		else
		{
			defaultState.SetActive(false);
		}
		activeURL = string.Empty;
		base.OnClose();
	}

	public void Close() {
		ButtonSFX.ins.Close();
		UIFrameManager.CloseURL(URL);
	}

	public void ToggleShowModelImg()
	{
		ButtonSFX.ins.Ok();
		showModelNotImg = !showModelNotImg;
		modelViewer.SetVisibility(showModelNotImg);
		unit.unitSprite.gameObject.SetActive(!showModelNotImg);

		if (SwitchModelLabel != null)
		{
			// The label names the view the player would switch to: "SwitchModel" while the image
			// is shown, "SwitchImage" while the model is shown.
			SwitchModelLabel.text = !showModelNotImg ? Caption.Get("SwitchModel") : Caption.Get("SwitchImage");
		}
	}

	public void NextPrevBtnOpen(bool open)
	{
		NextBtn.gameObject.SetActive(open);
		PrevBtn.gameObject.SetActive(open);
	}

	/// <summary>
	/// Returns at once without a card. The unit object comes from unitObj when given; otherwise,
	/// with levelOne and a library entry, from a max-level object built for the library limit;
	/// otherwise from the owned units.
	/// </summary>
	public void Setup(int id, UnitCardType type, bool levelOne = false, UnitObject unitObj = null, string UID = "")
	{
		if (this.unit == null) {
			return;
		}
		this.unitID = id;

		// Cheap solution for unitsCard DietailGround background
		unit.Setup (id, type, levelOne);
		unit.unitSprite.gameObject.SetActive(!showModelNotImg);

		isFriend = false;
		// Uses Contains here while OnOpen uses Equals, so any activeURL holding "/forteam" shows
		// the locker.
		showLocker = activeURL.Contains("/forteam");
		if (unit != null)
			unit.ShowLocked(showLocker);

		/// detail station model preview ///
		if (modelViewer == null) {
			GameObject modelObj = Instantiate(modelViewerPrefab) as GameObject;
			modelObj.transform.parent = unit.transform;
			modelViewer = modelObj.GetComponent<ModelViewer>();
			modelViewer.SetupCamera(uiCam, modelFrame);
			modelViewer.SetVisibility(false);
		}


		if (modelViewer != null) {
			modelViewer.Setup(unitID, true, true);
			modelViewer.SetVisibility(showModelNotImg);
		}

		infoType = type;
		isLib = levelOne;

		UnitLibraryObj ulObj = ClientData.instance.UserData.unitsLibrary.Find(delegate(UnitLibraryObj ulo) {
			return ulo.id == id;
		});
		// maxLimit -1 hides every limit story card; it keeps -1 for the player's main unit or a
		// unit absent from the library.
		int maxLimit = -1;
		if (ulObj != null && !UnitDataObject.IsMyMainUnit(unitID))
			maxLimit = ulObj.maxLimit;

		// Library preview: for example, a library maxLimit of 2 yields the max-level object for
		// that limit, and its level goes into the state label.
		if (unitObj == null && levelOne != false && ulObj != null) {
			unitObj = UnitsCard.GetLvMaxUnitObjectByLimit(unitID, ulObj.maxLimit);
			StateLabel.text = "Lv."+ unitObj.lv.ToString()+Caption.Get("StateLabel");
		} else if (unitObj == null) {
			unitObj = ClientData.instance.UserData.units.Find(delegate(UnitObject uo) {
				return uo.id == unitID;
			});
			StateLabel.text = Caption.Get("UnitState");
		}else{
			StateLabel.text = Caption.Get("UnitState");
		}


		if (unitObj != null) {
			saleKPPrice = unitObj.GetKP().ToString();
			unit.SetAbility(unitObj);
		}

		UnitDataObject data = ClientData.GetUnitData(unitID);
		if (data != null) {
			//passive_skill
			int px_id = data.passiveSkill;

			this.PSkillObj.Setup(px_id);
			ClosePSkillInfo();

			RefreshStory();
			ClassInfoLabel.text = Caption.Get("class_info_" + data._class);
			
			ClassObject co = ClientData.instance.GetClassData(data._class);
			if (co != null) {
				ClassCluster.spriteName = "c" + co.cluster;
			}
			else{
				ClassCluster.spriteName = string.Empty;
			}
		}

        // With no gacha event file for limit 1, all limit story cards are hidden, whatever the
        // library limit.
        string eventFilePath = LobbyMode.CheckGachaEventFile(id, 1);
        if (string.IsNullOrEmpty(eventFilePath)) {
            maxLimit = -1;
        }

		LimitStoryScroll.ResetPosition();
		// Card i is visible when i <= maxLimit: maxLimit 2 shows cards 0, 1 and 2, and -1 shows
		// none.
		for (int i = LimitStoryCard.Length - 1; i >= 0; i--) {
			LimitStoryCard[i].gameObject.SetActive(i <= maxLimit);
		}

		LimitStoryGrid.Reposition();
		LimitStoryScroll.ResetPosition();

		int qPassed = 0;

		// Counts passed quests only for unit ids below 5000 that are not the main unit. Indices
		// run from 1 to length-1, so a progress array of length 4 checks quests 1, 2 and 3.
		if (ClientData.instance.UserData.questComplete != null && !UnitDataObject.IsMyMainUnit(unitID) && unitID < 5000) {
			if (ClientData.instance.UserData.questComplete.ContainsKey(unitID.ToString())) {
				int qtotal = ClientData.instance.UserData.questComplete[unitID.ToString()].Length;
				for (int i = 1; i < qtotal; i++) {
					if (ClientData.instance.UserData.QuestPassed(unitID, i)) qPassed++;
				}
			}
		}

		//hide all branchs
		for (int i = BranchStoryCards.Count - 1; i >= 0; i--) {
			BranchStoryCards[i].gameObject.SetActive(false);
		}
		// Card i shows quest i+1, matching OpenEventLog's IndexOf + 1. A missing quest leaves its
		// card hidden.
		for (int i = 0; i < qPassed; i++) {
			QuestObject quest = QuestObject.GetQuestObject(i + 1, unitID);
			if (quest == null) continue;

			if (BranchStoryCards.Count <= i) {
				GameObject go = Instantiate(BranchStoryCards[0]) as GameObject;
				BranchStoryGrid.AddChild(go.transform);
				MiscUtilities.ResetLocalTransformation(go.transform);
				BranchStoryCards.Add(go);
				UILabel tllb = go.GetComponentInChildren<UILabel>();
				BranchStoryNameLabels.Add(tllb);
			}
			BranchStoryCards[i].gameObject.SetActive(true);
			//translate(caption) just text
			string name = Caption.Get(quest.name);
			// A non-empty nameOR replaces the captioned quest name.
			if (!string.IsNullOrEmpty(quest.nameOR)) name = quest.nameOR;
			BranchStoryNameLabels[i].text = string.Format("{0}", name);
			
		}
		BranchStoryGrid.Reposition();
		BranchStoryScroll.ResetPosition();

		LockBtnGO.SetActive(UnitDataObject.CanDismiss(unitID));
		RefreshDefaultSetting(unitObj);
		// Stored after the dismiss and branch state is refreshed, so OpenDetailInfo later reads
		// this same object.
		detailPageUnitObj = unitObj;


		// Viewing another player's unit: the model gets that player's cached leader weapon, with
		// main-hand slots taking model_main and the rest model_sub; weapon designs of type 91 are
		// not equipped.
		if (modelViewer != null && !string.IsNullOrEmpty(UID) && UID != ClientData.instance.UserData.UID) {
			isFriend = true;
			WeaponObject lWeapon = ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment(UID, unitID, detailPageUnitObj.weapon);
			WeaponDesignData lWeaponData = null;
			if(lWeapon != null)
				lWeaponData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(lWeapon.id);
			if(lWeaponData != null && lWeaponData.type != 91) {
				WeaponSlot[] lWeaponSlots = modelViewer.charModel.transform.GetComponentsInChildren<WeaponSlot>(true);
				if (lWeaponSlots != null) {
					for (int i = 0; i < lWeaponSlots.Length; i++) {
						if(lWeaponSlots[i].isMainHand)
							lWeaponSlots[i].EquipWeapon(lWeaponData.model_main);
						else
							lWeaponSlots[i].EquipWeapon(lWeaponData.model_sub);
					}
				}
			}
		}

		// The weapon sub-panel and mainWeaponUID are updated only for the player's own units.
		if (unitObj != null && !isFriend)
		{
			this.WeaponSubPanel.Setup(unitObj.weapon, unitID, UID);
			this.mainWeaponUID = unitObj.weapon;
		}
		SetupWeaponModel();
	}

	/// <summary>
	/// In library mode, equips the unit's default weapon design on the model slots with the same
	/// main/sub split as the friend branch; type 91 or missing data leaves the model as it is.
	/// </summary>
	private void SetupWeaponModel()
	{
		if (isLib)
		{
			UnitDataObject uData = ClientData.GetUnitData(unitID);
			if(uData == null) return;
			WeaponDesignData weaponInfo = ClientData.instance.weaponDesignTable.GetWeaponDesignData(uData.weapon);
			if(weaponInfo == null || weaponInfo.type == 91) return;
			WeaponSlot[] weaponSlots = modelViewer.charModel.transform.GetComponentsInChildren<WeaponSlot>(true);
			if (weaponSlots != null) {
				for (int i = 0; i < weaponSlots.Length; i++) {
					if(weaponSlots[i].isMainHand)
						weaponSlots[i].EquipWeapon(weaponInfo.model_main);
					else
						weaponSlots[i].EquipWeapon(weaponInfo.model_sub);
				}
			}
		}
	}

	/// <summary>
	/// Resolves the unit the same way Setup does when none is given. Dismiss is enabled only when
	/// the unit can be dismissed and is not locked; with no unit object, CanDismiss alone decides.
	/// </summary>
	private void RefreshDefaultSetting(UnitObject unitObj = null)
	{
		if (unitObj == null)
		{
			if (isLib)
			{
				//find unit 's id, first.
				UnitLibraryObj lulObj = ClientData.instance.UserData.unitsLibrary.Find(delegate(UnitLibraryObj ulo) {
					return ulo.id == unitID;
				});
				unitObj = UnitsCard.GetLvMaxUnitObjectByLimit(unitID, lulObj.maxLimit);
			}
			else
			{
				unitObj = ClientData.instance.UserData.units.Find(delegate(UnitObject uo) {
					return uo.id == unitID;
				});
			}
		}

		bool canDismiss = UnitDataObject.CanDismiss(unitID);

		if(canDismiss && unitObj != null)
		{
			SetDismiss(!unitObj.locked);
		}
		else
		{
			SetDismiss(canDismiss);
		}

		SetBranch();
		SetPromotion();
	}

	// Refresh sale KP point
	public void RefreshSaleKP(UnitObject uo)
	{
		if (uo == null )
		{
			return;
		}
		this.saleKPPrice = uo.GetKP().ToString();

	}

	/// <summary>
	/// Line count is label height divided by grid cell height: for example, height 300 with cell
	/// height 30 gives 10 lines. Missing guide lines are created, and children at index lineCount
	/// or above are hidden and destroyed.
	/// </summary>
	private void RefreshStory()
    {
		if (backStoryLabel != null) 
		{
			if (storyScroll != null) storyScroll.ResetPosition();

			backStoryLabel.text = Story.Instance.getUnitStory(unitID);

			backStoryLabel.ResizeCollider();
			int lineCount = backStoryLabel.height / (int)storyGrid.cellHeight;
			var list = storyGrid.GetChildList();
			if (list != null) {
				int guildLineCount = lineCount - list.Count;
				if (guildLineCount > 0) {
					CreateGuildLine(guildLineCount);
				}
			}

			list = storyGrid.GetChildList();
			for (int i = 0; i < list.Count; i++) {
				list[i].gameObject.SetActive(i < lineCount);
                if (!list[i].gameObject.activeSelf)
                {
                    Destroy(list[i].gameObject);
                }
			}
			storyGrid.repositionNow = true;
			if (storyScroll != null) storyScroll.ResetPosition();

		}
    }

    /// <summary>
    /// Adds createCount copies of the guide line prefab to the story grid, active and with reset
    /// local transforms.
    /// </summary>
    private void CreateGuildLine(int createCount) {
        for (int i = 0; i < createCount; i++) {
            GameObject guildLine = Instantiate(guildLineObj) as GameObject;
			storyGrid.AddChild(guildLine.transform, false);
            guildLine.SetActive(true);
            MiscUtilities.ResetLocalTransformation(guildLine.transform);
        }

    }

    /// <summary>
    /// Besides opening the panel, schedules hide-and-show toggles on the coroutine hub in 0.02 s
    /// steps from 0.1 s to about 0.2 s.
    /// </summary>
    public void OpenPSkillInfo() {
        PSkillObj.gameObject.SetActive(true);

		ButtonSFX.ins.Open();

		//something missed when ui show caused by vector clipping
		for (float delay = 0.1f; delay <= 0.2f; delay += 0.02f) {
			CoroutineHub.GetInstance().StartCoroutine(MiscUtilities.DelayedLambda0Arg(delay, ()=>{
								PSkillObj.gameObject.SetActive(false);
								PSkillObj.gameObject.SetActive(true);
							}));
		}
    }

    public void ClosePSkillInfo() {
        PSkillObj.gameObject.SetActive(false);
		ButtonSFX.ins.Close();
    }

	public void OpenClassInfo()
	{
		ClassInfoLabel.gameObject.SetActive(true);
		ButtonSFX.ins.Open();
	}

	public void CloseClassInfo()
	{
		ClassInfoLabel.gameObject.SetActive(false);
		ButtonSFX.ins.Close();
	}

	public void SelectSkill()
	{
		// Skill equipping is blocked for library and friend views; the model is hidden before
		// navigating away.
		if (isLibrary || isFriend) return;
		if (modelViewer != null) modelViewer.SetVisibility(false);
		equipSkill.SetFixedUnit(unitID);
		UIFrameManager.GoURL(GoEquipSkillBtn.goURL);
		
	}
	public void ToEquipWeapon()
	{
		if (isFriend) return;
		if (modelViewer != null) modelViewer.SetVisibility(false);
		// Presets the unit on the weapon page and makes it return to the team route of this page.
		equipWeapon.SetSelectUnit(unitID);
		equipWeapon.SetGoBackUnitDetailURL("/unitdetailpage/forteam/");
		UIFrameManager.GoURL(GoWeaponBtn.goURL);
	}

	public void Dismiss()
	{
		ButtonSFX.ins.Ok();

		// Switches back to the card image before the dialog opens; accepting leads to a second
		// confirmation, and cancelling does nothing.
		if (showModelNotImg) ToggleShowModelImg();
		BaseLobbyMode.instance.OpenMsg(Caption.Get("TeamDismissTitle"), 
		                               Caption.Get("TeamDismissCaption") +
		                               "\n" + 
		                               Caption.Get("TeamDismissReward", saleKPPrice, Caption.Get("Karma")) , 
		                               AcceptDismiss, CancelDismiss);

	}

	void CancelDismiss(GameObject go) {
	}

	void AcceptDismiss(GameObject go) {
		//DO Accepting Dismiss
		StartCoroutine(AcceptingDismiss());
	}

	/// <summary>
	/// Waits 0.3 s after the first dialog is accepted, then asks again; only accepting both dialogs
	/// reaches Dismissing.
	/// </summary>
	IEnumerator AcceptingDismiss() {
		yield return new WaitForSeconds(0.3f);

		//二次確認
		BaseLobbyMode.instance.OpenMsg(Caption.Get("TeamDismissTitle"), 
		                               Caption.Get("TeamDismissDoubleCaption") +
		                               "\n" + 
		                               Caption.Get("TeamDismissReward", saleKPPrice, Caption.Get("Karma")) , 
		                               DoubleAcceptDismiss, CancelDismiss);
	}

	void DoubleAcceptDismiss(GameObject go) {
		// Runs on the coroutine hub instead of this component.
		CoroutineHub.GetInstance().StartCoroutine(Dismissing());
	}

	/// <summary>
	/// Order matters: commit the pending team data, send "Dismiss" with unitId, reload user data,
	/// refresh teammates, then either leave for the team page or, on failure, show the error code
	/// and reload scene 0.
	/// </summary>
	IEnumerator Dismissing() {
		if (dismissing) yield break;
		dismissing = true;

		BaseLobbyMode.instance.OpenConnectingPage();

		// Nested coroutines are stepped by hand so each of their yields passes through this one.
		IEnumerator commitingTeam = BaseLobbyMode.instance.CommitTeamDataBackground(true);
		while (commitingTeam.MoveNext())
			yield return commitingTeam.Current;

		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject response = new ServerResponseObject();

		param.Add("unitId", unitID);

		var e = ServerUtil.RESTCall("Dismiss",  param , response);
		while (e.MoveNext())
			yield return e.Current;


		e = BaseLobbyMode.instance.UpdateUserData();
		while (e.MoveNext())
			yield return e.Current;


		BaseLobbyMode.instance.RefreshTeammates();

		// Closes this page, goes back to the team URL, and removes the connecting overlay.
		nonParamFunc clearFunc = ()=>{
				Close();
				UIFrameManager.GoURL(BackTeamButton.goURL);
				BaseLobbyMode.instance.CloseConnectingPage();
		};
		
		if (response.IsFailed)
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_WithCode", response.Result), (go)=>{
					InitPrefab.Close();
					Application.LoadLevel(0);
			});
			yield break;
		}

		clearFunc();

		dismissing = false;
	}

	public void GoToNext() {
		ButtonSFX.ins.Click();
		StartCoroutine(goToNext());
	}

	public void GoToPrevious() {
		ButtonSFX.ins.Click();
		StartCoroutine(goToPrev());
	}

	/// <summary>
	/// refreshLock makes a tap ignored while a next/previous step is still running.
	/// </summary>
	delegate void nonParamFunc();
	bool refreshLock;
	/// <summary>
	/// Picks the static sorted id list for the route and, if it is null, seeds it in library or
	/// owned-unit order. The current index moves by one and is passed through WrapInt with the list
	/// size before the next unit is set up.
	/// </summary>
	IEnumerator goToNext() {
		if (refreshLock) yield break;
		refreshLock = true;

		BaseLobbyMode.instance.OpenConnectingPage();
		yield return new WaitForSeconds(0.11f);

		List<int> useList = null;

		if (activeURL.Equals("/forlibrary/")) {
			if (UnitLibraryPage.sortedUnitIDLib == null) {
				UnitLibraryPage.sortedUnitIDLib = new List<int>();
				List<UnitLibraryObj> uData = ClientData.instance.UserData.unitsLibrary;
				for (int i = 0; i < uData.Count; i++) {
					UnitLibraryPage.sortedUnitIDLib.Add(uData[i].id);
				}
			}
			useList = UnitLibraryPage.sortedUnitIDLib;
		} else if (activeURL.Equals("/forteam/")) {
			if (SelectListPage.sortedUnitID == null) {
				SelectListPage.sortedUnitID = new List<int>();
				foreach (UnitObject uo in ClientData.instance.UserData.units) {
					SelectListPage.sortedUnitID.Add(uo.id);
				}
			}
			useList = SelectListPage.sortedUnitID;
		}

		yield return null;

		// An unknown route, or a unit missing from the list, logs a warning, unlocks, and removes
		// the overlay.
		if (useList == null) {
			Debug.LogWarning("!!");
			refreshLock = false;
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;		
		}

		int currentIdx = useList.FindIndex(id => id == unitID);

		if (currentIdx < 0) {
			Debug.LogWarning("!!");
			refreshLock = false;
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		currentIdx = MiscUtilities.WrapInt(currentIdx + 1, useList.Count);

		yield return null;

		// On the team upgrade tab, the unit is set up and the tab URL is opened again.
		if (activeURL.Equals("/forteam/") && teamTabpage.ActiveTab.URL.Contains("upgrade")) {
			Setup(useList[currentIdx], infoType, isLib);
			UIFrameManager.GoURL(teamTabpage.ActiveTab.URL);
		} else {
			Setup(useList[currentIdx], infoType, isLib);
		}
		// After a short wait, unused assets, such as the previous unit's model, are unloaded.
		yield return new WaitForSeconds(0.1f);

		Debug.LogWarning("Unload resources");
		Resources.UnloadUnusedAssets();

		refreshLock = false;
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	/// <summary>
	/// Mirrors goToNext but steps the index by -1 and skips the initial 0.11 s wait.
	/// </summary>
	IEnumerator goToPrev() {
		if (refreshLock) yield break;
		refreshLock = true;

		BaseLobbyMode.instance.OpenConnectingPage();
		
		List<int> useList = null;
		
		if (activeURL.Equals("/forlibrary/")) {
			if (UnitLibraryPage.sortedUnitIDLib == null) {
				UnitLibraryPage.sortedUnitIDLib = new List<int>();
				List<UnitLibraryObj> uData = ClientData.instance.UserData.unitsLibrary;
				for (int i = 0; i < uData.Count; i++) {
					UnitLibraryPage.sortedUnitIDLib.Add(uData[i].id);
				}
			}
			useList = UnitLibraryPage.sortedUnitIDLib;
		} else if (activeURL.Equals("/forteam/")) {
			if (SelectListPage.sortedUnitID == null) {
				SelectListPage.sortedUnitID = new List<int>();
				foreach (UnitObject uo in ClientData.instance.UserData.units) {
					SelectListPage.sortedUnitID.Add(uo.id);
				}
			}
			useList = SelectListPage.sortedUnitID;
		}
		
		yield return null;
		
		if (useList == null) {
			Debug.LogWarning("!!");
			refreshLock = false;
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;		
		}
		
		int currentIdx = useList.FindIndex(id => id == unitID);
		
		if (currentIdx < 0) {
			Debug.LogWarning("!!");
			refreshLock = false;
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		
		currentIdx = MiscUtilities.WrapInt(currentIdx - 1, useList.Count);
		
		yield return null;
		
		if (activeURL.Equals("/forteam/") && teamTabpage.ActiveTab.URL.Contains("upgrade")) {
			Setup(useList[currentIdx], infoType, isLib);
			UIFrameManager.GoURL(teamTabpage.ActiveTab.URL);
		} else {
			Setup(useList[currentIdx], infoType, isLib);
		}
		yield return new WaitForSeconds(0.1f);
		
		Debug.LogWarning("Unload resources");
		Resources.UnloadUnusedAssets();
		
		refreshLock = false;
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	/// <summary>
	/// Team route only: flips the owned unit's locked flag, updates the card, sets dismiss to the
	/// opposite of the new lock state, and sends the change through lockedunits.
	/// </summary>
	public void LockThisUnit() {
		if (!showLocker || unit == null) return;

		UnitObject uo = ClientData.instance.GetUnit(unitID);
		if (uo == null) return;

		bool isLocked = !uo.locked;

		unit.LockThisCard(isLocked);

		SetDismiss(!isLocked);

		List<int> uIDs = new List<int>();
		uIDs.Add(unitID);
		StopCoroutine("lockedunits");
		StartCoroutine(BaseLobbyMode.instance.lockedunits(uIDs, isLocked, ()=>{}));


	}

	/// <summary>
	/// Starting at -2 lets the first tap play at once; after that, voices need more than 0.8 s of
	/// real time between them.
	/// </summary>
	float lastTime = -2f;
	public void playUnitCV() {
		if (Time.realtimeSinceStartup - lastTime > 0.8f) {
			lastTime = Time.realtimeSinceStartup;
			int cvIndex = Random.Range(0, 4);
			int ssid = 0;
			SceneController.SpeakEvent event_type;
			if (cvIndex >= 0 && cvIndex <= 2) {
				event_type = SceneController.SpeakEvent.beforeAttack;
				ssid = cvIndex;
			} else {
				event_type = SceneController.SpeakEvent.stage;
				ssid = 0;
			}

			CVManager.GetInstance().PlayVoiceOvershadow(unitID, event_type, ssid);
		}
	}

	public void GoBranchQuest() {
		ButtonSFX.ins.Open();
		// Opens the quest page for this unit, then closes this page.
		UIFrameManager.GoURL("/questpage/" + unitID.ToString());
		UIFrameManager.CloseURL(URL);
	}

	/// act branch event card
	public void PlayGachaEvent(GameObject target) {
		ButtonSFX.ins.Open();
		if (LimitStoryCard == null) return;
		// The card's name must be "Card_" followed by a number: "Card_2" gives 2. Positions out of
		// range and hidden cards are ignored.
		int pos = int.Parse(target.name.Substring("Card_".Length));
		if (pos < 0 || pos >= LimitStoryCard.Length) 
			return;
		if (!LimitStoryCard[pos].gameObject.activeSelf) return;

		if (showModelNotImg) ToggleShowModelImg();

		StartCoroutine(PlayEvent(unitID, pos));
	}

	/// act branch story card
	public void OpenEventLog(GameObject target) {
		ButtonSFX.ins.Open();
		if (BranchStoryCards == null) return;
		// Card index 0 opens quest 1, and so on; quests not yet passed are ignored.
		int pos = BranchStoryCards.IndexOf(target) + 1;
		if (!ClientData.instance.UserData.QuestPassed(unitID, pos)) return;
		QuestObject quest = QuestObject.GetQuestObject(pos, unitID);
		if (showModelNotImg) ToggleShowModelImg();

		StopCoroutine("triggerEvent");
		StartCoroutine(triggerEvent( quest.events));
        
    }
	
	// Refresh the information of unit detail card
	public void Refresh() {
		if (unit == null) return;

		unit.Setup(unitID, infoType, isLib);


		//saleKPPrice
		UnitLibraryObj ulObj = ClientData.instance.UserData.unitsLibrary.Find(delegate(UnitLibraryObj ul) {
			return ul.id == unitID;
		});
		UnitObject ulItem;
		if (isLib && ulObj != null) {
			ulItem = UnitsCard.GetLvOneUnitObject(unitID, ulObj.maxLimit);
		} else {
			ulItem = ClientData.instance.UserData.units.Find(delegate(UnitObject uo) {
				return uo.id == unitID;
			});
		}
		
		if (ulItem == null) return;
		
		this.saleKPPrice = ulItem.GetKP().ToString();
	}

	/// <summary>
	/// limit selects the gacha event file; without one nothing happens. Otherwise an EventMode
	/// prefab plays the file, and lobby music resumes afterwards.
	/// </summary>
	private IEnumerator PlayEvent(int id,int limit) {
		string filePath = LobbyMode.CheckGachaEventFile(id, limit);

		if (string.IsNullOrEmpty(filePath)) {
			yield break;
		}
		GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
		BaseLobbyMode.InitialEventMode(go);
		
		EventMode em = go.GetComponent<EventMode>();
		em.gameObject.SetActive(true);
		em.Load(filePath);

		// Unity's overloaded == makes em compare equal to null once the event object is destroyed,
		// which ends the wait.
		while(em != null){
			yield return null;
		}
		if (go != null)
		{
			go.SetActive(false);
			GameObject.Destroy(go);
		}
		
		MusicManager.play("BGM/SystemLobby/base", 1f, 1f);
	}

	/// <summary>
	/// Plays the events one after another, skipping null entries and empty ids. With asset bundles
	/// enabled, each event's assets are preloaded first, with a progress window opened only while
	/// progress is strictly between 0 and 1.
	/// </summary>
	private IEnumerator triggerEvent(List<QuestObject.Event> events) {
		if (events == null || events.Count == 0) yield break;

		BaseLobbyMode.instance.OpenConnectingPage();

		foreach(var mEvent in events) {
			if (mEvent == null) continue;
			if (string.IsNullOrEmpty(mEvent.eventID)) continue;
			
			//For Asset Bundle! Explicit load here (Preparing for All resources)
			if (SystemConfig.instance.global.ContainsKey("isUseAssetBundle") &&
			    SystemConfig.instance.global["isUseAssetBundle"] == "true")
			{
				var explictEnum2 = AssetManager.GetInstance().PreLoadAllInEvent("Event/" + mEvent.eventID);
				// Yields one frame before each preload step, so the progress and count text update
				// once per step until the enumerator finishes.
				while (true)
				{
					yield return null;
					float progress = AssetManager.GetInstance().GetDLProgress();
					if (progress > 0 && progress < 1 && !BaseLobbyMode.instance.isWindowOpen())
						BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
					
					BaseLobbyMode.instance.SetWindowProgress(progress);
					BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
					if (!explictEnum2.MoveNext())
						break;
				}
				
				if (BaseLobbyMode.instance.isWindowOpen())
				{
					BaseLobbyMode.instance.SetWindowProgress(1);
					BaseLobbyMode.instance.CloseWindowPage();
				}
			}


			GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
			BaseLobbyMode.InitialEventMode(go);
			
			EventMode em = go.GetComponent<EventMode>();
			em.Load(mEvent.eventID);
			
			while(em != null){
				yield return null;
			}
			if (go != null)
			{
				go.SetActive(false);
				GameObject.Destroy(go);
			}
		}
		MusicManager.play("BGM/SystemLobby/base", 1f, 1f);

		BaseLobbyMode.instance.CloseConnectingPage();
		yield return null;
	}

	public void SetPromotion()
	{
		if (PromotionBtn != null)
		{
			// The button is enabled only when promotion data exists for the unit; the extra sprite
			// shows when it is not.
			PromotionBtn.enabled = (ClientData.GetPromotionObject(this.unitID) != null);
			PromotionEnableSprite.gameObject.SetActive(!PromotionBtn.enabled);
		}
	}

	public void SetDismiss(bool canDismiss)
	{
		if (DismissBtn != null)
		{
			DismissBtn.isEnabled = canDismiss;
			if (DismissLabel != null)
			{
				// A disabled dismiss button dims its label to half alpha.
				DismissLabel.alpha = canDismiss ? 1f : 0.5f;
			}
		}
	}

	public void SetBranch()
	{
		if (GoBranchBtn != null)
		{
			// Main and generic units have no branch quests: button disabled, quest icon hidden,
			// label dimmed.
			if (UnitDataObject.IsMyMainUnit(unitID) || UnitDataObject.IsGenericUnit(unitID))
			{
				QuestSprite.gameObject.SetActive(false);
				GoBranchBtn.isEnabled = false;
				if(BranchLabel != null)
					BranchLabel.alpha = 0.5f;
			}
			else
			{
				QuestObject[] quests = QuestObject.GetQuestObjects(unitID);
				int total = 0;
				if(quests != null)
					total = quests.Length;
				Dictionary<string, int> progresses = ClientData.instance.UserData.questProgress;
				int passed = 0;
				if(progresses != null && progresses.ContainsKey(unitID.ToString()))
					passed = progresses[unitID.ToString()];
				// The quest icon shows while quests remain: for example, 5 quests with 3 passed
				// shows it. The button is enabled whenever the quest array exists.
				QuestSprite.gameObject.SetActive(total  - passed > 0);
				GoBranchBtn.isEnabled = (quests != null);
				if(BranchLabel!=null)
					BranchLabel.alpha = 1f;
			}
		}
	}

	public void OpenWeaponDetailInfo()
	{
		// Friend views cannot open weapon details; the model is hidden and the detail page is set
		// up with mainWeaponUID before navigating.
		if (isFriend) return;
		if (modelViewer != null) modelViewer.SetVisibility(false);
		UIFramePage lPage = UIFrameManager.GetPageFromURL("/weapondetailpage/");
		WeaponDetailPage lWeaponDetailPage = lPage.GetComponent<WeaponDetailPage>();
		lWeaponDetailPage.Setup(mainWeaponUID, true);
		UIFrameManager.GoURL("/weapondetailpage/");
		ButtonSFX.ins.Open();
	}

	public void CloseWeaponDetailInfo() {
		ButtonSFX.ins.Close();
	}
}
