/*
 * Hosts a row of tab pages (AllTabs) with matching buttons (Button) and keeps one of them active
 * by index. It also turns deep-link parameters passed to OnOpen into a tab choice, and for quest
 * links it can go further into a section, stage or deploy sub-page. OnOpen first starts a loading
 * coroutine chosen by this page's URL and applies master-data button visibility, then picks a tab.
 * SetActiveTab closes every tab, repaints the buttons and opens the chosen tab's URL with
 * actionStr appended. actionStr is set only in OnOpen's non-quest branch and is cleared before
 * OnOpen ends, so it only affects the openTab calls made in between.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TabPage : UIFramePage {
	public UILabel TitleLabel;
	
	/// <summary>
	/// Parallel to AllTabs by index: Button[i] is shown, hidden, enabled and coloured for
	/// AllTabs[i], and ActiveIdx indexes both lists.
	/// </summary>
	public UIButton[] Button;
	
	public UILabel QuestCountLabel;

	public UIFramePage ActiveTab;
	public List<UIFramePage> AllTabs;
	[HideInInspector]
	public int ActiveIdx = -1;
	
	/// <summary>
	/// Chosen by each button's isEnabled, not by whether its tab is active.
	/// </summary>
	public Color32 tabEnableColor;
	public Color32 tabDisableColor;
	
	//for navigating at specific tab item
	private string actionStr = string.Empty;

	void Awake () {
	}
	
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}
	
	void FixedUpdate(){
	}
	
	public override void OnOpen(string[] param) {
		LaunchPage();
		
		SetTabBtnStateBySwitcher();
		
		//urlstring
		//param[0] = "tabpage" , a tabpage id
		//param[1] = "questpage" , go to page which at tab index1 list
		//param[2] = "1"	, open the tab whose listType is corresonding to stageID within questpage.staticgrid.topgroup
		//param[3] = "1#4"	, jump to sectionpage within questpage.staticgrid.display's,or want to call deploypage from sectionpage
		// or param[3] = "1+2" jump to sectionpage within questpage.staticgrid.display's, and open deploypage
		if(param.Length>2 && param[1].Equals("questpage") && !string.IsNullOrEmpty(param[2])) {
			// Ids at or above 5000 are left out; the list is consulted only when the quest area
			// has category none, to route a section whose id equals an owned unit id to the branch
			// tab.
			List<int> myUnits = new List<int>();
			foreach(UnitObject allUnit in ClientData.instance.UserData.units) {
				if(allUnit.id >= 5000) continue;
				myUnits.Add(allUnit.id);
			}
			
			// Convert.ToInt32 throws a FormatException if param[2] is not numeric.
			int sectionID = System.Convert.ToInt32(param[2]);
			//default of stage
			int stageID = -1;
			//default of diff
			int diff = -1;
			//split by '+'
			string[] action = null;
			string[] pair = null;
			//null means didn't need to jump to stage
			if(param.Length>3 && !string.IsNullOrEmpty(param[3])) {
				// Example "1#4": pair is ["1","4"] and action has one element, so stageID 1 and
				// diff 4. Example "1+2": action is ["1","2"], so the pair branch is skipped and
				// stageID 1, diff 2. Because diff is then reset to -1 for sections under 5000 and
				// IsValidStage rejects diff below 0, those sections stop at the stage page.
				pair = param[3].Split('#');
				action = param[3].Split('+');
				if(pair.Length>0 && !string.IsNullOrEmpty(pair[0]) && action.Length==1) {
					stageID = System.Int32.Parse(pair[0]);
				}else if(action.Length>1 && !string.IsNullOrEmpty(action[0])) {
					stageID = System.Int32.Parse(action[0]);
				}
				if(pair.Length>1 && !string.IsNullOrEmpty(pair[1])) {
					diff = System.Int32.Parse(pair[1]);
				}else if(action.Length>1 && !string.IsNullOrEmpty(action[1])) {
					diff = System.Int32.Parse(action[1]);
				}
				//only irregular sections keep the given difficulty
				if(sectionID < 5000) {
					diff = -1;
				}
			}
			
			// With no quest area the code falls back to tab C for ids above 4999 and to tab A
			// otherwise. base.OnOpen is called here because the return skips the shared tail.
			QuestGroupObject qgo = QuestGroupObject.GetQuestArea(sectionID);
			if(qgo==null) {
				if(sectionID>4999) openTabC ();
				else openTabA ();
				base.OnOpen(param);
				return;
			}
			string targetTabUrl = string.Empty;
			
			bool isErrorCategory = false;
			// Because && binds tighter than ||, each test below reads as (category none and the id
			// rule) or the category matches. For example, section 1500 with category none goes to
			// main, and section 6000 with category none goes to irregular.
			if(qgo.groupCategory == QuestGroupObject.QuestCategory.none) isErrorCategory = true;
			
			if(isErrorCategory && sectionID < 2000 || qgo.groupCategory == QuestGroupObject.QuestCategory.main) {
				//tab0
				targetTabUrl = "/main";
				openTabA ();
			}else if(isErrorCategory && myUnits.Contains(sectionID) || qgo.groupCategory == QuestGroupObject.QuestCategory.branch) {
				//tab1
				targetTabUrl = "/branch";
				openTabB ();
			}else if(isErrorCategory && sectionID > 4999 || qgo.groupCategory == QuestGroupObject.QuestCategory.irregular) {
				//tab2
				targetTabUrl = "/irregular";
				openTabC ();
			}else if(qgo.groupCategory == QuestGroupObject.QuestCategory.gaiden) {
				//tab3
				targetTabUrl = "/gaiden";
				openTabD ();
			}
			//guild
			else if(qgo.groupCategory == QuestGroupObject.QuestCategory.guild) {
				targetTabUrl = "/guild";
				openTabE ();
			}
			
			// This stays empty when the category is none and no id rule matched. In that case no
			// tab is opened here, and no sub-page either.
			if(!string.IsNullOrEmpty(targetTabUrl)) {
				bool validSection = IsValidSection(targetTabUrl,sectionID,qgo);
				bool validStage = IsValidStage(targetTabUrl,sectionID,stageID,diff,qgo);
				
				//1.sectionpage
				SetupSection(targetTabUrl+"stage/",sectionID);
				if(validSection) {
					//2.stagepage
					UIFrameManager.CloseURL(targetTabUrl+"section/");
					if(validStage) {
						//2.open the questpage.tabpage.deploypage
						SetupStage(targetTabUrl+"deploy/",sectionID,stageID,diff);
						UIFrameManager.GoURL(targetTabUrl+"deploy/");
					} else {
						UIFrameManager.GoURL(targetTabUrl+"stage/");
					}
				}
			}
		} else if(param.Length>2 && !string.IsNullOrEmpty(param[2]) ) {	
			// param[3] becomes the sub-path that the openTab calls below append to the tab URL.
			actionStr = param.Length<=3?string.Empty:param[3];
			
			//goto specific tab
			if(param[1].Equals("backpackpage")) {
				// A param[2] value not listed here opens no tab. The same holds for the shop
				// mapping below.
				if(param[2].Equals("item"))	openTabC ();
				else if(param[2].Equals("skill"))	openTabA ();
				else if(param[2].Equals("Weapon_Title"))	openTabB ();
				else if(param[2].Equals("Weapon_Sell"))	openTabD ();
			}else if(param[1].Equals("shoppage")) {
				if(param[2].Equals("item"))	openTabA ();
				else if(param[2].Equals("skill"))	openTabB ();
				else if(param[2].Equals("karma"))	openTabC ();
				else if(param[2].Equals("gem"))		openTabD ();
				else if(param[2].Equals("trade"))	openTabE ();
			}
		}else if(param.Length>2 && param[1].Equals("forteam")) {	
			// Reopens the current tab, or the first tab if none is active yet.
			if(ActiveTab!=null) {
				UIFrameManager.GoURL(ActiveTab.URL);
			}else {
				SetActiveTab(0);
			}
			
			//hide questcounter in the infopanel
			UIFramePage upDtPage = UIFrameManager.GetPageFromURL("/unitdetailpage/");
			// The quest counter label is hidden only when the unit detail page carries a
			// UnitDetailPage component.
			UnitDetailPage upDt = upDtPage.GetComponent<UnitDetailPage>();
			if(upDt!=null) {
				if(QuestCountLabel!=null) QuestCountLabel.gameObject.SetActive(false);
			}
		}else {
			//stay in the current tab
			if(ActiveTab!=null) {
				UIFrameManager.GoURL(ActiveTab.URL);
			}else {
				SetActiveTab(0);
			}
		}
		
		// Cleared so that later tab button presses open plain tab URLs without the deep-link
		// sub-path.
		actionStr=string.Empty;
		base.OnOpen (param);
	}
	
	/// <summary>
	/// Closes the active tab first, then every tab. For quest pages it also closes the team mate
	/// selection page if it is showing.
	/// </summary>
	public override void OnClose() {
		//close active tab page
		if(ActiveTab!=null) {
			UIFrameManager.CloseURL(ActiveTab.URL);
		}
		CloseAllTabs();
		//to close team mate selecting panel
		if(URL.Contains("questpage")) {
			//this is team mate selecting panel
			UIFramePage changePage = UIFrameManager.GetPageFromURL("/changeteammatepage");
			if(changePage!=null && changePage.gameObject.activeInHierarchy) {
				UIFrameManager.CloseURL(changePage.URL);
			}
		}
		
		base.OnClose();
	}
	
	/// <summary>
	/// openTabA through openTabF map to indices 0 through 5; SetActiveTab ignores an index at or
	/// past AllTabs.Count.
	/// </summary>
	public void openTabA() {
		SetActiveTab(0);
	}
	
	public void openTabB() {
		SetActiveTab(1);
	}
	
	public void openTabC() {
		SetActiveTab(2);
	}
	
	public void openTabD() {
		SetActiveTab(3);
	}
	
	public void openTabE() {
		SetActiveTab(4);
	}
	
	public void openTabF() {
		SetActiveTab(5);
	}
	
	/// <summary>
	/// Returns without side effects when the list is missing, the index is too large, the slot is
	/// null, or the same tab is already active and its page object is active. Otherwise it plays
	/// the button sound, closes everything and then switches. CloseAllTabs must run before
	/// ActiveTab is reassigned so it still sees the outgoing tab.
	/// </summary>
	private void SetActiveTab(int idx) {
		UIFramePage oldPg = null;
		if(ActiveTab!=null) {
			oldPg = UIFrameManager.GetPageFromURL(ActiveTab.URL);
		}
		
		//1.valid, 2.not same tab
		if(AllTabs == null || idx >= AllTabs.Count || AllTabs[idx]==null 
			|| (ActiveIdx==idx && oldPg!=null && oldPg.gameObject.activeSelf) )	return;
		
		ButtonSFX.ins.Open();
		CloseAllTabs();
		
		ActiveIdx = idx;		
		ActiveTab = AllTabs[ActiveIdx];
		SetActiveTabSprite();
		// Joins tab URL and actionStr with exactly one slash where possible. For example, "/x"
		// with "y" becomes "/x/y", and "/x/" with "y" stays "/x/y".
		char lastTabURLChar = ActiveTab.URL[ActiveTab.URL.Length-1];
		if(!lastTabURLChar.Equals('/') && !string.IsNullOrEmpty(actionStr)) {
			if(!actionStr[0].Equals('/')) actionStr = "/"+actionStr;
		}
		UIFrameManager.GoURL(ActiveTab.URL + actionStr);
	}
	
	/// <summary>
	/// Shows or hides every tab button; buttons already in the requested state are left untouched.
	/// </summary>
	public void SetTabButtonState(bool state) {
		if(Button == null) return;
		
		for(int j = 0;j < Button.Length;j++) {
			if(Button[j].gameObject.activeInHierarchy == state) continue;
			Button[j].gameObject.SetActive(state);
		}
	}
	
	/// <summary>
	/// For each tab that has a button, the first switch entry whose buttonURL equals the tab URL
	/// exactly decides the button: hidden if invisiable, otherwise visible and enabled per active.
	/// Tabs with no matching entry keep their current state.
	/// </summary>
	private void SetTabBtnStateBySwitcher() {
		//just for error case in editorcase
		if(ClientData.instance==null) return;
		
		ClientData.MasterDataSwitcher mstSwt = ClientData.GetMasterData();
		
		//just for error case in editorcase
		if(mstSwt ==null) return;
		
		if(mstSwt.topButtonSwitch==null)	return;
		
		// AllTabs.Count drives the loop; tabs beyond Button.Length are skipped.
		for(int i=0;i<AllTabs.Count;i++) {
			if(Button.Length<=i || Button[i]==null)	continue;
			
			string tabUrl = AllTabs[i].URL;
			
			for(int j=0;j<mstSwt.topButtonSwitch.Count;j++) {
				if(mstSwt.topButtonSwitch[j].buttonURL.Equals(tabUrl)) {
					//first set uplable state
					Button[i].gameObject.SetActive(!mstSwt.topButtonSwitch[j].invisiable);
					if(!mstSwt.topButtonSwitch[j].invisiable)	Button[i].enabled = mstSwt.topButtonSwitch[j].active;
					
					
					break;
				}
			}
		}
	}
	
	/// <summary>
	/// Returns early if ActiveIdx has no button. The active button gets the active sprite and full
	/// label alpha, every other button the inactive sprite and half alpha. Buttons without a child
	/// UISprite are skipped entirely.
	/// </summary>
	public void SetActiveTabSprite() {		
		if(Button==null || ActiveIdx >= Button.Length || Button[ActiveIdx]==null)	return;
		
		for(int i = 0;i < Button.Length;i++) {
			UISprite tabSpr = Button[i].GetComponentInChildren<UISprite>();
			UILabel tabLbl = Button[i].GetComponentInChildren<UILabel>();
			
			if(tabSpr==null)	continue;
			
			if(i==ActiveIdx) {
				tabSpr.spriteName = "label_active";
				if(tabLbl!=null) {
					tabLbl.alpha = 1;
				}
			}else {
				tabSpr.spriteName = "label_not_active";
				if(tabLbl!=null) {
					tabLbl.alpha = 0.5f;
				}
				//special case for the fourth tab of the shop page
				if(URL.Equals("/shoppage/") && i==3) tabSpr.spriteName = "label_not_active";
			}
			
			tabSpr.color = !Button[i].isEnabled?tabDisableColor:tabEnableColor;
			if(tabLbl!=null) {
				tabLbl.color = !Button[i].isEnabled?tabDisableColor:tabEnableColor;
			}
		}
	}
	
	/// <summary>
	/// Uses ActiveTab as it stands on entry, so when called from SetActiveTab it checks the
	/// outgoing tab's positionURL.
	/// </summary>
	private void CloseAllTabs() {
		if(AllTabs==null)	return;
		
		for(int i = 0;i < AllTabs.Count;i++) {
			if(AllTabs[i]==null)	continue;
			UIFrameManager.CloseURL(AllTabs[i].URL);
		}
		//close change team mate selecting panel when leaving the quest tabs
		if(ActiveTab!=null && ActiveTab.positionURL.Contains("questpage")) {
			//this is team mate selecting panel
			UIFramePage changePage = UIFrameManager.GetPageFromURL("/changeteammatepage");
			if(changePage!=null && changePage.gameObject.activeInHierarchy) {
				UIFrameManager.CloseURL(changePage.URL);
			}
		}
	}
	
	/// <summary>
	/// Matches this page's URL exactly; any other URL starts no loading coroutine.
	/// </summary>
	public void LaunchPage() {
		if(URL.Equals("/questpage/")) StartCoroutine(LaunchQuestPanel());	
		else if(URL.Equals("/teampage/")) StartCoroutine(LaunchTeamPanel());
		else if(URL.Equals("/giftpage/")) StartCoroutine(LaunchGiftPanel());
		else if(URL.Equals("/snspage/")) StartCoroutine(LaunchSNSPanel());
		else if(URL.Equals("/raidpage/")) StartCoroutine(LaunchRaidPanel());
		else if(URL.Equals("/backpackpage/")) StartCoroutine(LaunchBackPackPanel());
	}
	
	private IEnumerator LaunchKnightsGuildPanel() {
		BaseLobbyMode.instance.OpenConnectingPage();
		
		// Forwards each yielded value of UpdateUserData, so Unity honours any waits that coroutine
		// yields.
		IEnumerator it = BaseLobbyMode.instance.UpdateUserData(false);
		while (it.MoveNext()) {
			yield return it.Current;
		}
		
		yield return new WaitForSeconds(0.6f);
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	private IEnumerator LaunchQuestPanel() {
		BaseLobbyMode.instance.OpenConnectingPage();
		
		IEnumerator it = BaseLobbyMode.instance.UpdateActivity();
		while (it.MoveNext()) {
			// Yields null per step, so UpdateActivity advances one step per frame, and objects it
			// yields are not waited on here.
			yield return null;
		}
		
		// The short pause keeps the connecting page up briefly before it closes and the tutorial
		// event fires.
		yield return new WaitForSeconds(0.6f);
		BaseLobbyMode.instance.CloseConnectingPage();
		
		BaseLobbyMode.instance.TriggerTutorialEvent("OpenQuest","Tut/Quest",BaseLobbyMode.instance.UICamera.transform);
	}
	/// <summary>
	/// Same sequence as LaunchQuestPanel; the Team, Gift, SNS, Raid and Backpack variants below
	/// differ only in the tutorial event name and path.
	/// </summary>
	private IEnumerator LaunchTeamPanel() {
		BaseLobbyMode.instance.OpenConnectingPage();
		
		IEnumerator it = BaseLobbyMode.instance.UpdateActivity();
		while (it.MoveNext()) {
			yield return null;
		}
		
		yield return new WaitForSeconds(0.6f);
		BaseLobbyMode.instance.CloseConnectingPage();
		
		BaseLobbyMode.instance.TriggerTutorialEvent("OpenTeam_Group","Tut/Team_Group",BaseLobbyMode.instance.UICamera.transform);
	}
	private IEnumerator LaunchGiftPanel() {
		BaseLobbyMode.instance.OpenConnectingPage();
		
		IEnumerator it = BaseLobbyMode.instance.UpdateActivity();
		while (it.MoveNext()) {
			yield return null;
		}
		
		yield return new WaitForSeconds(0.6f);
		BaseLobbyMode.instance.CloseConnectingPage();
		
		BaseLobbyMode.instance.TriggerTutorialEvent("OpenGiftPage","Tut/Gift",BaseLobbyMode.instance.UICamera.transform);
	}
	private IEnumerator LaunchSNSPanel() {
		BaseLobbyMode.instance.OpenConnectingPage();
		
		IEnumerator it = BaseLobbyMode.instance.UpdateActivity();
		while (it.MoveNext()) {
			yield return null;
		}
		
		yield return new WaitForSeconds(0.6f);
		BaseLobbyMode.instance.CloseConnectingPage();
		
		BaseLobbyMode.instance.TriggerTutorialEvent("OpenSNSPage","Tut/SNS",BaseLobbyMode.instance.UICamera.transform);
	}
	private IEnumerator LaunchRaidPanel() {
		BaseLobbyMode.instance.OpenConnectingPage();
		
		IEnumerator it = BaseLobbyMode.instance.UpdateActivity();
		while (it.MoveNext()) {
			yield return null;
		}
		
		yield return new WaitForSeconds(0.6f);
		BaseLobbyMode.instance.CloseConnectingPage();
		
		BaseLobbyMode.instance.TriggerTutorialEvent("OpenRaidPage","Tut/Raid",BaseLobbyMode.instance.UICamera.transform);
	}
	private IEnumerator LaunchBackPackPanel() {
		BaseLobbyMode.instance.OpenConnectingPage();
		
		IEnumerator it = BaseLobbyMode.instance.UpdateActivity();
		while (it.MoveNext()) {
			yield return null;
		}
		
		yield return new WaitForSeconds(0.6f);
		BaseLobbyMode.instance.CloseConnectingPage();
		
		BaseLobbyMode.instance.TriggerTutorialEvent("OpenItemPage","Tut/Backpack",BaseLobbyMode.instance.UICamera.transform);
	}
	
	/// <summary>
	/// Fails if the area is missing, its groupCondition is 0 or its time check fails. Each
	/// prerequisite section must then have recorded progress at least equal to its quest count,
	/// with missing progress counting as 0; for example, progress 3 against 5 quests fails. The
	/// target URL then selects a category test, and an unknown URL returns false.
	/// </summary>
	public bool IsValidSection(string targetURL,int sectionID, QuestGroupObject qgo) {
		//valid in that tab category questarea
		if(qgo==null || qgo.groupCondition == 0 || !qgo.IsQuestTimeOK())return false;
		
		if(qgo.prevQuests != null && qgo.prevQuests.Count > 0) {
			foreach(int prevSecId in qgo.prevQuests) {
				int lastStgID = 0;
				if(ClientData.instance.UserData.questProgress != null
					&& ClientData.instance.UserData.questProgress.ContainsKey(prevSecId.ToString())) {
					lastStgID = ClientData.instance.UserData.questProgress[prevSecId.ToString()];
				}
				QuestObject[] qobjs = QuestObject.GetQuestObjects(prevSecId);
				if(qobjs==null || lastStgID < qobjs.Length)	return false;
			}
		}
		
		Dictionary<string, int> lookupTableCrt = new Dictionary<string, int>(5){
	        { "/main", 0 },
			{ "/branch", 1 },
			{ "/irregular", 2 },
			{ "/gaiden", 3 },
			{ "/guild", 4 }
	    };
		int goID = -1;
		if(targetURL != null && lookupTableCrt.TryGetValue(targetURL, out goID)) {
			switch(goID) {
				case 0:				//grp_main
					int curID = -1,curSubID = -1;
					// For category none under main, the section is valid once the current progress
					// id has reached sectionID.
					NewNextStage.GetProgress(out curID, out curSubID);
					if(qgo.groupCategory == QuestGroupObject.QuestCategory.none) return curID >= sectionID;
					return qgo.groupCategory == QuestGroupObject.QuestCategory.main;
				case 1:				//grp_branch
					if(qgo.groupCategory == QuestGroupObject.QuestCategory.none) return ClientData.instance.UserData.units.Exists(x => x.id == sectionID);
					return qgo.groupCategory == QuestGroupObject.QuestCategory.branch;
				case 2:				//grp_irregular
					if(qgo.groupCategory == QuestGroupObject.QuestCategory.none) return sectionID > 4999;
					return qgo.groupCategory == QuestGroupObject.QuestCategory.irregular;
				case 3:				//grp_gaiden
					return qgo.groupCategory == QuestGroupObject.QuestCategory.gaiden;
				case 4:				//grp_guild
					return qgo.groupCategory == QuestGroupObject.QuestCategory.guild;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Rejects a missing quest, forceSwitch -1, or a diff outside 0 to levels.Count - 1. If the
	/// stage lists prerequisites, each prerequisite stage in the same section must be passed at any
	/// difficulty (-1). Otherwise the stage itself must already be passed at diff.
	/// </summary>
	public bool IsValidStage(string targetURL, int secID,int staID,int diff,QuestGroupObject qgo) {
		//valid in that tab category questarea
		if(qgo==null)return false;
		
		QuestObject qo = QuestObject.GetQuestObject(staID, secID);
		//quest not found||not valid stage||over difficult
		if(qo==null || qo.forceSwitch==-1 || diff >= qo.levels.Count || diff < 0) return false;
		
		if(qo.prevQuests!=null && qo.prevQuests.Count>0) {
			foreach(int prevStgID in qo.prevQuests) {
				if(!ClientData.instance.UserData.QuestPassed(secID,prevStgID,-1)) return false;//if this lastStgID of section doesn't passed
			}
			return true;
		}else {
			return ClientData.instance.UserData.QuestPassed(secID,staID,diff);//if this lastStgID of section doesn't passed
		}
	}
	
	/// <summary>
	/// Does nothing if the URL has no page or the page lacks a QuestStagePage.
	/// </summary>
	public void SetupSection(string targetURL, int sectionID) {
		UIFramePage pg = UIFrameManager.GetPageFromURL(targetURL);
		QuestStagePage qtpg = pg!=null?pg.GetComponent<QuestStagePage>():null;
		if(qtpg!=null) {
			qtpg.SetSectionID(sectionID);
		}
	}
	
	/// <summary>
	/// Does nothing if the URL has no page or the page lacks a DeployPage.
	/// </summary>
	public void SetupStage(string targetURL, int secID, int staID, int diff) {
		UIFramePage pg = UIFrameManager.GetPageFromURL(targetURL);
		DeployPage qtpg = pg!=null?pg.GetComponent<DeployPage>():null;
		if(qtpg!=null) {
			qtpg.Setup(secID, staID, diff, false);
		}
	}
}
