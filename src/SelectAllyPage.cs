/*
 * Lists friends' leader cards so the player can pick an ally for the deploy page this was opened
 * from. Opening the page runs a coroutine that loads a page of friend data through the lobby. It
 * then fills a pool of reusable cards, marks cooldowns and the current pick, and sorts them.
 * Sorting renames each card with a padded index so the grid reorders it. Picking a ready card
 * writes the ally back to the parent and navigates back.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SelectAllyPage : UIFramePage {

	#region use Variables
	public ButtonController goBackButton;
	public DeployPage theParent;
	public GameObject customCard;
	public UIScrollView TheScroll;
	public UIGrid TheGrid;
	public UILabel HasFriendLabel;
	public List<UnitsCard> allyCard;
	public UILabel sortKeyLabel;
	public ButtonController sortBtn;
	public SecondTabSwitcher SwitchTab;
	#endregion

	#region set UI section
	public UIPanel SharePanel; // 共用面板
	#endregion

	// define funcions --------------------------
	#region functions
	void Start() {
		InitialSortKey();
	}

	void Update()
	{
	}

	void InitialSortKey()
	{
		if (string.IsNullOrEmpty(sortingKey))
		{
			sortingKey = "Level";
			RefreshSortCap();
			if (sortKeyLabel != null)
			{
				sortKeyLabel.text = sortCap;
			}
		}
	}
	
	public override void OnOpen(string[] param) {
		// The parent is the page behind the back button's URL. It must hold a DeployPage, since
		// openFriendsList and SetAllyID call it without checks.
		theParent = UIFrameManager.GetPageFromURL( goBackButton.goURL ).GetComponent<DeployPage>();
		if( SharePanel != null )
			SharePanel.gameObject.SetActive(true);

		base.OnOpen(param);
		updateFriendList();

	}

	public override void OnClose() {
		clearList();
		if( SharePanel != null )
			SharePanel.gameObject.SetActive(false);
		base.OnClose();
	}

	public void SetFriendList(GameObject tab)
	{
		// Tab objects are named "Tab_" plus a number, so "Tab_2" gives index 2. Clicking the tab
		// that is already open skips the reload.
		string tabStr = tab.name.Substring("Tab_".Length);
		int tabIdx = int.Parse(tabStr);

		if (SwitchTab.GetTabIdx() == tabIdx)
		{
			return;
		}
		SwitchTab.selectTab_Idx(tab);
		updateFriendList();
	}


	public void updateFriendList() {
		StopCoroutine("CheckFriendData");

		StartCoroutine(CheckFriendData());
	}

	private int displayRange
	{
		get
		{
			return 100;
		}
	}

	public IEnumerator CheckFriendData()
	{

		BaseLobbyMode.instance.OpenConnectingPage();
		//清空處於open狀態的Tab數據
		int disableIdx = ClientData.instance.UserData.friends.Count / displayRange +1;
		if (ClientData.instance.UserData.friends.Count % displayRange == 0) disableIdx--;
		SwitchTab.SetDisableStartIdx(disableIdx);
		//重新取得顯示列表
		IEnumerator updating = BaseLobbyMode.instance.updatingFriendList(displayRange, SwitchTab.GetTabIdx(), true, true);
		// Steps the lobby fetch by hand and re-yields each value. This makes the list build, and
		// the connecting page close, only after the fetch ends.
		while (updating.MoveNext())
		{
			yield return updating.Current;
		}

		openFriendsList();
		BaseLobbyMode.instance.CloseConnectingPage();
		yield break;
	}

	public void openFriendsList() {
		clearList();
		if (TheScroll != null)
		{
			TheScroll.ResetPosition();
		}
		if (ClientData.instance.friendUserDataCache == null)
		{
			return;
		}
		int len = ClientData.instance.friendUserDataCache.Count;
		
		for( int i = 0 ; i < len ; i ++) {
			UserDataObject udo = ClientData.instance.friendUserDataCache[i];
			if(udo == null || udo.GetTeamList(-1) == null || udo.GetTeamList(-1).Count <= 0)
				continue;
			
			UnitObject uo = udo.GetLeader();
			UnitDataObject ud = ClientData.GetUnitData( uo.id );

			AvatarObject ao = ClientData.instance.friendAvatarCache.Find(x=>x.UID.Equals(udo.UID));

			bool isAdd = false;
			GameObject nowObject = null;

			// Cards are pooled by position. Existing ones are reused after clearList hid them, and
			// new ones are created only past the pool's end and appended at the bottom of the
			// loop.
			if( i < allyCard.Count )
				nowObject = allyCard[i].gameObject;
			else {
				nowObject = Instantiate(customCard) as GameObject;
				TheGrid.AddChild(nowObject.transform);
				isAdd = true;
			}

			MiscUtilities.ResetLocalTransformation(nowObject.transform);


			UnitsCard uc = nowObject.GetComponent<UnitsCard>();
			uc.Setup(udo.GetTeamList(-1)[0], UnitCardType.onlyhead, false, false, udo.UID, ao, null);
			uc.ResetName(ao);
			nowObject.SetActive(true);

			var cd = ClientData.instance.UserData.allyCoolDownSecs.Find(cooldown => cooldown.allyUID == udo.UID);
			if (cd != null)
			{
				// Remaining cooldown is start plus configured length minus server time: start
				// 1000, length 600 and now 1300 leave 300 seconds.
				int maxCdInSecs = int.Parse(ClientData.instance.StaticRuleConfig["allyCoolDownSec"]);
				uc.SetCooldown(cd.sec + maxCdInSecs - BaseLobbyMode.instance.GetServerSec());
			}
			else
			{
				uc.SetCooldown(0);
			}

			int uid = -1;
			string UID = string.Empty;

			// Highlights the card whose UID matches the ally already chosen on the parent. A uid
			// of -1 means none is chosen.
			theParent.GetAllyID(out uid, out UID);
			if (uid != -1 && UID.Equals(udo.UID) )
			{
				uc.SelectCard(true);
			}

			if (isAdd) allyCard.Add(uc);



		}
		// Only an empty cache shows the no-friends label. Friends skipped for empty teams still
		// leave it hidden.
		HasFriendLabel.gameObject.SetActive(len == 0);
		if (TheScroll != null)
		{
			TheScroll.ResetPosition();
		}

		//這邊就先來排序好一行
		SortUnit ();
	}//function end

	public void clearList() {
		foreach( UnitsCard a in allyCard )
			a.gameObject.SetActive(false);
	}//function end
	
	public void SetAllyID(UnitsCard target)
	{
		if (target.isCoolDown) {
			return;
		}
		theParent.SetAllyID( target.unitID, target.UID );
		goBackButton.OnIconClick();
	}

	public void SortList()
	{
		// Opens the sort page only when the button points to it, and passes SortUnit back to
		// reapply the chosen key.
		if (sortBtn == null || !sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL))
			return ;
		BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, new SendBack(SortUnit) );
		sortBtn.OnIconClick();
	}

	public void BackPreparePageSetting()
	{
		theParent.Setup(theParent.section, theParent.stage, theParent.difficulty, theParent.isPvP);
	}

	public void SortUnit()
	{
		if (TheScroll != null)
		{
			TheScroll.ResetPosition();
		}
		foreach (Transform trans in TheGrid.GetChildList())
		{
			var ut = trans.GetComponent<UnitsCard>();
			int sortIndex = GetSortIndex(ut);
			// Ten-digit padding makes name order match numeric order, so 99949 becomes
			// "0000099949". The appended UID separates equal indices.
			ut.gameObject.name = string.Format("{0:0000000000}", sortIndex) + ut.UID;
		}
		TheGrid.Reposition();
		if (sortKeyLabel != null)
		{
			sortKeyLabel.text = sortCap;
		}

		if (TheGrid.cullUnseen)
		{
			TheGrid.CullContent();
		}
		if (TheScroll != null)
		{
			TheScroll.ResetPosition();
		}

		//多刷幾次吧
		for (float delay = 0.1f; delay <= 0.2f; delay += 0.02f)
		{
			// Schedules several delayed passes, from 0.1 to 0.2 seconds out, that toggle every
			// card off and on again.
			CoroutineHub.GetInstance().StartCoroutine(MiscUtilities.DelayedLambda0Arg(
				delay,
				() => {
					foreach (Transform trans in TheGrid.GetChildList())
					{
						trans.gameObject.SetActive(false);
						trans.gameObject.SetActive(true);
					}
				}));
		}}

	private int GetSortIndex(UnitsCard uc)
	{
		List<string> uidList = new List<string>();
		foreach (var udforUid in ClientData.instance.friendUserDataCache)
		{
			uidList.Add(udforUid.UID);
		}

		// A card whose friend or unit is no longer found gets index 0.
		var udo = ClientData.instance.friendUserDataCache.Find(x => x.UID.Equals(uc.UID));
		if (udo == null)
		{
			Debug.LogError("what ?! udo missing.");
			return 0;
		}

		UnitObject uo;

		// For a main unit, any main unit the friend owns is used instead of an exact ID match.
		if (UnitDataObject.IsMyMainUnit(uc.unitID))
		{
			uo = udo.units.Find(unitobject => UnitDataObject.IsMyMainUnit(unitobject.id));
		}
		else
		{
			uo = udo.GetUnitObjByID(uc.unitID);
		}

		if (uo == null)
		{
			Debug.LogError("what ???????");
			return 0;
		}

		int value = -1;
		if (sortingKey.Equals("ID"))
		{
			// ID sorts by the number after the UID's leading "U", LastLogin by seconds since the
			// friend's last AP update, and any other key by that unit property.
			value = int.Parse(udo.UID.Substring("U".Length));
		}
		else if (sortingKey.Equals("LastLogin"))
		{
			var dt = ClientData.ServerTimeToLocalTime(udo.lastAPUpdate);
			var ts = new System.TimeSpan(ClientData.GetApproxServerTime(false).Ticks - dt.Ticks);
			value = System.Convert.ToInt32(ts.TotalSeconds);
		}else{
			value = uo.GetPropertyByStr(sortingKey);
		}

		++value;
		// Keeps the value within the ready range, so both indices stay non-negative and ready cards stay before cooling ones.
		value = Mathf.Clamp(value, 0, 99999);

		if (ClientData.instance.UserData.GetAllyCoolDownSec(uc.UID) > 0)
		{
			// Higher values get lower indices and sort earlier. Level 49 becomes 50, giving index
			// 99949 when ready and 999949 when cooling.
			return 999999 - value;
		}

		return 99999 - value;
	}
	#endregion
}
