/*
 * Lists the player's units as cards in a recycled scrolling grid and lets the player pick one or
 * several for team editing, dismissal, locking or item use, depending on the URL the page is
 * opened under. Open sets the default rarity and element filters and starts a coroutine that ends
 * in SortUnit, which sorts, filters and prunes the ids by page mode, then fills up to 40 pooled
 * cards; OnRecycleItemChange redraws those cards as the grid is dragged. Picks gather in
 * selectUnits, which the dismiss, lock and item-use flows read and then clear before PreOpen
 * rebuilds the list. SelectUnit(int) edits the shared team list in place and returns through the
 * back button.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class SelectListPage : UIFramePage
{
	/// <summary>
	/// Predicate over unit ids; when FilteUnits is set, units for which it returns false are
	/// skipped while collecting ids and pruned on the use-key page.
	/// </summary>
	public delegate bool Filter(int unitID);

	[SerializeField]
	public int originUnitID=-1;
	/// <summary>
	/// Item spent by BreakingLimit and named in the BreakUnitLimit confirmation.
	/// </summary>
	public int itemID=-1;

	public GameObject CardPrefab;
	public UIRecycleScrollView TheScroll;
	public UIRecycleGrid TheGrid;
	public SwitchContentPage RightPage;
	public UnitsCard LightTargetCard;

	[SerializeField]
	public bool multipleChecked=false;

	/// <summary>
	/// Recreated in Open, so picks never carry over between openings; cleared by clearList,
	/// clearSelect and after dismissing.
	/// </summary>
	public List<int> selectUnits;
	List<UnitsCard> listCard;
	List<ItemCard> itemCards;

	public ButtonController cardBehavior;
	public ButtonController backButton;
	public ButtonController UnitRemoveButton;
	public UIScrollView TeammateScroll;
	public UIGrid TeammateGrid;

	public UIScrollView ItemScroll;
	public UIGrid ItemGrid;
	public GameObject itemCardPrefab;

	public UILabel	emptyLabel;

	/// <summary>
	/// Team slot that SelectUnit targets; a value at or past the team size means the unit is
	/// appended.
	/// </summary>
	public int teamIdx=-1;
	private EditTeamPage editTeamParent;

	public ButtonController sortBtn;
	public ButtonController filterBtn;

	public UILabel sortKeyLabel;

	/// <summary>
	/// Static, so it is shared by every page instance; SortUnit refills it with the ids that
	/// survive pruning.
	/// </summary>
	public static List<int> sortedUnitID;

	bool showLocker=false;
	bool showKP=false;
	bool showLimit=false;

	/// <summary>
	/// True from the dismiss confirmation until it is cancelled or Dismissing ends; SelectUnitIDs
	/// ignores card clicks meanwhile.
	/// </summary>
	bool bCheckSell = false;

	public SelectListPage.Filter FilteUnits;
	/// <summary>
	/// Sorted, filtered ids currently shown; grid index i maps to units[i].
	/// </summary>
	List<int> units;
	/// <summary>
	/// Null until the first Open, then built once, so choices made on the filter page persist
	/// across reopenings.
	/// </summary>
	List<int> rares;
	List<int> elems;
	bool noShowMaxLv=false;
	[SerializeField]private FilterBtnState fbState;
	bool isAddingCard=false;
	bool needRefreshTeammate = false;

	// Use this for initialization
	void Start()
	{
		InitialSortKey();
	}

	// Update is called once per frame
	void Update()
	{
		
	}

	void InitialSortKey()
	{
		// Only fills in Seniority when no key exists, so a key chosen on the sorting page survives
		// later calls.
		if (string.IsNullOrEmpty(sortingKey)) {
			sortingKey="Seniority";
			RefreshSortCap();
			if( sortKeyLabel != null )
			{
				sortKeyLabel.text = sortCap;	
			}
		}
	}

	void ControlEmptyLabelVisible(bool visible)
	{
		if( emptyLabel != null )
			emptyLabel.gameObject.SetActive( visible );
	}

	public void Open()
	{
		selectUnits=new List<int>();
		if (RightPage != null) {
			UIFrameManager.GoURL(RightPage.URL+"team/");
		}
		if (sortedUnitID == null) {
			sortedUnitID=new List<int>();
		}
		if (listCard == null) {
			listCard=new List<UnitsCard>();
		}
		if (backButton != null) {
			UIFramePage page=UIFrameManager.GetPageFromURL(backButton.goURL);
			editTeamParent=page.GetComponent<EditTeamPage>();
		}
		// These flags only toggle card overlays; SortUnit checks the same URL substrings again to
		// decide which units to prune.
		showLocker=this.URL.Contains("/lockedunitspage");
		showKP=this.URL.Contains("/dismissunitpage");
		showLimit=this.URL.Contains("/usekeypage");
		if (rares == null) {
			rares = new List<int>{1,2,3,4,5};
			if( fbState != null )
				fbState.SetInitRareCount(rares.Count);
		}
		if (elems == null) {
			elems=new List<int>{};
			// Each Unit.Element value is added as its int value, so by default every element
			// passes the filter.
			Array Allvalues=Enum.GetValues(typeof(Unit.Element));
			foreach (int v in Allvalues) {
				elems.Add(v);
			}
			if( fbState != null )
				fbState.SetInitTypeCount(elems.Count);
		}
		PreOpen();
	}

	public void PreOpen()
	{
		listCard.Clear();
		CoroutineHub.GetInstance().StopCoroutine("AddCardsCoroutine");
		// The list is always rebuilt from all owned units; the item row is shown only on the
		// use-key page.
		CoroutineHub.GetInstance().StartCoroutine(AddCardsCoroutine(null,true));
		if (showLimit) {
			CoroutineHub.GetInstance().StopCoroutine("ShowItemList");
			CoroutineHub.GetInstance().StartCoroutine(ShowItemList());
		}
	}

	public override void OnOpen(string[] param)
	{
		// Open runs before the base handler, so the list build has already started when
		// base.OnOpen runs.
		Open();

		base.OnOpen(param);
	}

	public override void OnClose()
	{
		if (RightPage != null) {
			UIFrameManager.CloseURL(RightPage.URL);
		}
		LightTargetCard=null;
		clearList();
		base.OnClose();
	}

	IEnumerator AddCardsCoroutine(List<int> list=null,bool sorted=false)
	{
		// A second call while a build runs is dropped rather than queued; clearList resets the
		// flag on close.
		if (isAddingCard) {
			Debug.LogWarning("!!!!!!!!!!!!!!!!!");
			yield break;
		}
		isAddingCard=true;
		BaseLobbyMode.instance.OpenConnectingPage();
		if (list == null) {
			list=new List<int>();
			int waitCount=0;
			foreach (UnitObject uo in ClientData.instance.UserData.units) {
				if (FilteUnits != null && !FilteUnits(uo.id)) {
					continue;
				}
				list.Add(uo.id);
				waitCount++;
				// Yields one frame per 40 accepted units to spread the loop; for example, 100
				// units yield after the 40th and the 80th.
				if ((waitCount%40) == 0) {
					yield return null;
				}
			}
		}
		yield return null;
		SortUnit();
		isAddingCard=false;
		// The connecting page opened above stays up until sorting and card setup finish.
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	/// <summary>
	/// Installed on the grid by SortUnit; redraws a recycled card for units[index] with the same
	/// overlays, badge and selection state SortUnit applies, and returns false without touching the
	/// card when index is at or past units.Count.
	/// </summary>
	bool OnRecycleItemChange(int index, UIRecycleScrollViewItem item)
	{
		int count=units.Count;
		if (index < count) {
			item.gameObject.SetActive(true);
			UnitsCard uc = item.GetComponent<UnitsCard>();
			if (uc == null) {
				Debug.LogWarning("!!!!!");
			}
			InitialListCard(uc);
			uc.setOnlyHead(units[index]);
			uc.ShowLocked(showLocker);
			uc.OpenKPLabel(showKP);
			uc.OpenLimit(showLimit);
			List<int> team=ClientData.instance.UserData.GetTeamList();
			// The leader badge needs the unit to be both the user's leader and in the first team
			// slot; any other team member gets the friend badge.
			if (ClientData.instance.UserData.GetLeader().id==units[index] && team[0]==units[index]) {
				uc.OpenIdentitySprite(true,"leader");
			}
			else if (team.Contains(units[index])) {
				uc.OpenIdentitySprite(true,"friend");
			}
			else {
				uc.OpenIdentitySprite(false,string.Empty);
			}
			if (selectUnits.Contains(units[index])) {
				uc.SelectCard(true);
			}
			else {
				uc.SelectCard(false);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns, in input order, the ids that have no entry in BaseLobbyMode's unitCards, keeping
	/// duplicates; for example, [5,7,5] with a card for 7 gives [5,5].
	/// </summary>
	public static List<int> CheckNeedCreate(List<int> idList)
	{
		List<int> need=new List<int>();
		for (int i=0; i < idList.Count; i++) {
			if (!BaseLobbyMode.instance.unitCards.Exists(x=>x.unitID==idList[i])) {
				need.Add(idList[i]);
			}
		}
		return need;
	}

	void InitialListCard(UnitsCard uc)
	{
		UnitsCard cardBase=CardPrefab.GetComponent<UnitsCard>();
		// A card takes its parent from the prefab's UnitsCard when that is set, otherwise this
		// page.
		uc.parent=(cardBase!=null&&cardBase.parent!=null)?cardBase.parent:this;
		uc.isMultiChose=multipleChecked;
		// In single-choice mode all cards share cardBehavior; in multi-choice mode each card keeps
		// its own controller.
		if (!multipleChecked) {
			uc.btnController=cardBehavior;
		}
	}

	void ResetScrollView()
	{
		if (TheScroll != null) {
			TheScroll.ResetPosition();
		}
	}

	IEnumerator ShowItemList()
	{
		if (ItemScroll == null || ItemGrid == null) {
			yield break;
		}
		if (itemCards == null) {
			itemCards=new List<ItemCard>();
		}
		ItemScroll.ResetPosition();
		// Item ids 19 to 21 inclusive, three cards in all, are added once while the page is open and
		// set up again on later calls, so their owned counts stay current; clearList destroys them
		// again on close.
		if (itemCards.Count > 0) {
			foreach (ItemCard shown in itemCards) {
				shown.Setup(shown.itemID, StuffCardType.OnlyIcon);
			}
			yield break;
		}
		for (int i=19; i<=21; i++) {
			GameObject newCard=GameObject.Instantiate(itemCardPrefab) as GameObject;
			ItemCard ic=newCard.GetComponent<ItemCard>();
			if (ic == null) {
				Debug.LogWarning("!!!????");
				yield break;
			}
			ic.Setup(i,StuffCardType.OnlyIcon);
			itemCards.Add(ic);
			ItemGrid.AddChild(newCard.transform,false);
			MiscUtilities.ResetLocalTransformation(newCard.transform);
			newCard.SetActive(true);
		}
		ItemGrid.repositionNow=true;
		ItemScroll.ResetPosition();
	}

	public void clearList()
	{
		// Runs on close: empties the selection, releases the build guard and destroys the item
		// cards, so the next use-key opening creates them again.
		selectUnits.Clear();
		isAddingCard=false;
		if (itemCards != null) {
			foreach (ItemCard ic in itemCards) {
				Destroy(ic.gameObject);
			}
			itemCards.Clear();
		}
	}

	public void SetSwitchTarget(int targetID,int targetTeamIdx)
	{
		originUnitID=targetID;
		teamIdx=targetTeamIdx;
	}

	public void SelectUnitIDs(UnitsCard target)
	{
		if (bCheckSell) {
			return;
		}
		ButtonSFX.ins.Ok();
		if (target == null) {
			Debug.LogError("card miss.");
			return;
		}

		if (!multipleChecked) {
			Debug.LogWarning("not multiple checked");
			return;
		}

		// Clicking an already selected unit deselects it.
		if (selectUnits.Exists(x=>x==target.unitID)) {
			target.SelectCard(false);
			selectUnits.Remove(target.unitID);
		}
		else {
			target.SelectCard(true);
			selectUnits.Add(target.unitID);
		}
	}

	public void SelectRaidUnit(UnitsCard target)
	{
	}

	/// <summary>
	/// Sums the KP of selected units that are still owned; ids with no matching unit add nothing,
	/// and an empty selection gives 0.
	/// </summary>
	int GetSelectKP()
	{
		int kp=0;
		foreach (int unitCard in selectUnits) {
			UnitObject uo=ClientData.instance.UserData.units.Find(x=>unitCard==x.id);
			if (uo == null) {
				continue;
			}
			kp+=uo.GetKP();
		}
		return kp;
	}

	public void DismissAll()
	{
		// Refuses to dismiss when the total KP is below 1, which includes an empty selection.
		if (GetSelectKP() < 1) {
			ButtonSFX.ins.Cancel();
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),Caption.Get("DismissUnit")+Caption.Get("error_NumCantBeZero"));
			return;
		}

		// Set before the message appears so card clicks are ignored through both confirmations;
		// CancelNoSell or Dismissing clears it.
		bCheckSell = true;

		ButtonSFX.ins.Ok();
		BaseLobbyMode.instance.OpenMsg(LanguageLoader.GetInstance().GetCaption("TeamDismissTitle"),LanguageLoader.GetInstance().GetCaption("TeamDismissCaption")+"\n"+Caption.Get("TeamDismissReward",GetSelectKP().ToString(),"缘分币"),
			(GameObject o)=>{
				AcceptDismiss(o);
			},CancelNoSell);
	}

	void AcceptDismiss(GameObject o)
	{
		// Started by name so the Stop call can find it; accepting again restarts the 0.3 second
		// wait.
		this.StopCoroutine ("AcceptingDismiss");
		this.StartCoroutine ("AcceptingDismiss");
	}

	IEnumerator AcceptingDismiss()
	{
		yield return new WaitForSeconds (0.3f);
		// The second confirmation recomputes KP from the selection as it stands at that moment.
		BaseLobbyMode.instance.OpenMsg(LanguageLoader.GetInstance().GetCaption("TeamDismissTitle"),LanguageLoader.GetInstance().GetCaption("TeamDismissDoubleCaption")+"\n"+Caption.Get("TeamDismissReward",GetSelectKP().ToString(),"缘分币"),
			(GameObject o)=>{base.StopCoroutine("Dismissing");base.StartCoroutine("Dismissing");}, CancelNoSell);
	}

	IEnumerator Dismissing()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		// The request gets its own copy of the ids because selectUnits is cleared afterwards.
		List<int> unitIDArr=new List<int>();
		foreach (var unit in selectUnits) {
			unitIDArr.Add(unit);
		}
		Dictionary<string,object> param=new Dictionary<string,object>();
		ServerResponseObject response=new ServerResponseObject();
		param.Add("unitIDArr",unitIDArr);
		yield return StartCoroutine(ServerUtil.RESTCall("DismissUnits",param,response));
		// User data is refreshed before PreOpen rebuilds the list, so dismissed units no longer
		// appear.
		yield return StartCoroutine(BaseLobbyMode.instance.UpdateUserData(false));
		BaseLobbyMode.instance.RefreshTeammates();
		selectUnits.Clear();
		bCheckSell = false;
		BaseLobbyMode.instance.CloseConnectingPage();
		PreOpen();
	}

	public void RemoveFromTeam()
	{
		// REMOVE_CARD_ID works as a marker that sends SelectUnit into its remove branch.
		SelectUnit(UnitsCard.REMOVE_CARD_ID);
	}

	public void SelectUnit(int unitID)
	{
		// Without a back button the page could not return, so no edit is made.
		if (backButton == null) {
			return;
		}

		bool closeTeamPage=false;
		List<int> editTeam=ClientData.instance.UserData.GetTeamList();
		if (editTeam == null) {
			return;
		}

		bool sameUnitDifRare=false;

		int curIndex = -1;
		UnitDataObject curUDO = ClientData.GetUnitData(unitID);
		if (curUDO != null) {
			// Finds the first slot holding this id or a unit with the same name, and
			// sameUnitDifRare records which case matched; curIndex stays -1 when the unit has no
			// data.
			curIndex = editTeam.FindIndex(i => {
				if (unitID == i) {
					sameUnitDifRare = false;
					return true;
				}
				UnitDataObject checkUDO = ClientData.GetUnitData(i);
				if( checkUDO == null || string.IsNullOrEmpty( checkUDO.name ) )
					return false;
				if (checkUDO.name.Equals(curUDO.name))
				{
					sameUnitDifRare = true;
					return true;
				}
				return false;
			});
		}

		if (curIndex < 0) {
			if (unitID == UnitsCard.REMOVE_CARD_ID) {//Remove From Team
				// Removal uses the target slot teamIdx, not a slot found by id.
				closeTeamPage=RemoveFromIdx(teamIdx);
			}
			else if (teamIdx >= editTeam.Count) {//Add Unit To Team
				string insertUnitName = curUDO != null ? curUDO.name : null;
				bool isSameNameInserted = false;
				foreach (int teamUnitID in editTeam) {
					UnitDataObject teamUDO = ClientData.GetUnitData(teamUnitID);
					if(teamUDO != null && teamUDO.name != null && teamUDO.name.Equals(insertUnitName))
					{
						isSameNameInserted=true;
						break;
					}
				}
				// A name match refuses the append with a warning and leaves the page open.
				if (!isSameNameInserted) {
					editTeam.Add(unitID);
					closeTeamPage = true;
				}
				else {
					string insertUnitCaption = Caption.Get("unit_" + unitID);
					BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"),Caption.Get("error_UnitNameDuplicate",insertUnitCaption));
				}
			}
			else {//Replace Unit In Team
				// The unit that was in slot teamIdx leaves the team.
				editTeam[teamIdx]=unitID;
				closeTeamPage = true;
			}
		}
		else if (teamIdx != curIndex){
			// A same-name unit first replaces its namesake. The matched unit then moves to the end
			// and is removed from its old slot; if the team had one member the removal is refused,
			// leaving both copies in place.
			if (teamIdx >= editTeam.Count) {//Move Out Unit From Team
				if (sameUnitDifRare) {
					editTeam[curIndex]=unitID;
				}
				editTeam.Add(editTeam[curIndex]);
				closeTeamPage=RemoveFromIdx(curIndex);
			}
			else {//Change Unit Position in Team
				if (sameUnitDifRare) {
					editTeam[curIndex]=unitID;
				}
				// Swap example: team [10,20,30], teamIdx 0 and unit 30 at curIndex 2 give
				// [30,20,10].
				int temp = editTeam[teamIdx];
				editTeam[teamIdx]=editTeam[curIndex];
				editTeam[curIndex]=temp;
				closeTeamPage=true;
			}
		}
		else if (curIndex == teamIdx){
			// Picking the unit already in the target slot changes nothing and keeps the page open;
			// a same-name unit replaces its namesake in place.
			if (sameUnitDifRare) {
				editTeam[teamIdx]=unitID;
				closeTeamPage = true;
			}
		}
		// Both flags are set on every call that gets past the early returns, even when the team
		// did not change.
		needRefreshTeammate=true;
		BaseLobbyMode.deployCommitTeammate = true;
		if (closeTeamPage) {
			backButton.OnIconClick();
		}
	}

	/// <summary>
	/// Reports a pending refresh once, then resets it, so each SelectUnit causes at most one
	/// refresh.
	/// </summary>
	public bool CheckNeedRefreshTeammate()
	{
		if (needRefreshTeammate) {
			needRefreshTeammate=false;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Single-choice path: clears the mark on every grid card, then makes this card the only entry
	/// in selectUnits and makes sure its selector is visible.
	/// </summary>
	public void SelectUnit(UnitsCard unitsCard)
	{
		UnityEngine.Debug.Log("Select unit unitsCard");
		var cardList = this.TheGrid.GetChildList ();
		foreach( var card in cardList )
		{
			UnitsCard t_unitCard = card.gameObject.GetComponent<UnitsCard>();
			t_unitCard.SelectCard(false);
		}
		selectUnits.Clear();
		selectUnits.Add(unitsCard.unitID);
		unitsCard.SelectCard(true);
		if (!unitsCard.selector.gameObject.activeSelf) {
			unitsCard.selector.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Returns true only when a slot was removed; a one-member team is refused with a warning, and
	/// an idx past the end returns false without a message.
	/// </summary>
	public bool RemoveFromIdx(int idx)
	{
		List<int> editTeam=ClientData.instance.UserData.GetTeamList();
		if (editTeam == null || editTeam.Count <= 0) {
			return false;
		}
		if (editTeam.Count == 1) {
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"),Caption.Get("TeamSizeCanNotBeZero"));
		}
		else if (idx < editTeam.Count) {
			editTeam.RemoveAt(idx);
			return true;
		}
		return false;
	}

	public void Sorting()
	{
		// Opens only when the sort button leads to the sorting page; SortUnit is handed over as
		// the callback so the list re-sorts once a key is chosen.
		if (sortBtn == null || !sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL)) {
			return;
		}
		BaseLobbyMode.instance.OpenSortingPage(this,sortingKey,new UIFramePage.SendBack(SortUnit));
		sortBtn.OnIconClick();
	}

	public void OpenFilterPage()
	{
		if (filterBtn == null || !filterBtn.goURL.Contains(BaseLobbyMode.filterPageURL)) {
			return;
		}
		BaseLobbyMode.instance.OpenFilterPage(rares,elems,noShowMaxLv,false,new UIFilterPage.NeedUpdate(FilterUpdate));
		filterBtn.OnIconClick();
	}
	
	void FilterUpdate(List<int> newRares, List<int> newValues, bool newNoShowLv, bool newNoShowNotHave)
	{
		// Stores the new filter choices, reports their counts to fbState so it can show whether
		// filtering is active, then re-sorts.
		rares=newRares;
		elems=newValues;
		noShowMaxLv=newNoShowLv;

		FilterValue value = new FilterValue ();
		value.rareCount = rares.Count;
		value.typeCount = elems.Count;
		value.notShowLv = noShowMaxLv;
		fbState.CheckFiltering (value);
		SortUnit();
	}

	void SortUnit()
	{
		InitialSortKey();
		RefreshSortCap();
		if( sortKeyLabel != null )
		{
			sortKeyLabel.text = sortCap;
		}
		// Sorts by the current key first, then keeps only the chosen rarities and elements and
		// applies the max-level option.
		units=ClientData.instance.SortUnit(sortingKey,FilteUnits,true,EditKnightTeamPage.editMode.GVE);
		units=ClientData.instance.FilterUnits(units,rares,elems,noShowMaxLv);
		sortedUnitID.Clear();
		// Prunes in place, decreasing i after each RemoveAt so the element shifted into slot i is
		// still checked. Drops originUnitID, units that cannot be dismissed or are locked on the
		// dismiss page, units that cannot be dismissed on the locked page, and units FilteUnits
		// rejects on the use-key page.
		for (int i = 0; i < units.Count; i++) {
			if (units[i]==originUnitID) {
				units.RemoveAt(i);
				i--;
			}
			else {
				UnitObject uo=ClientData.instance.UserData.GetUnitObjByID(units[i]);
				if (URL.Contains("/dismissunitpage")) {
					if (!UnitDataObject.CanDismiss(units[i]) || uo.locked) {
						units.RemoveAt(i);
						i--;
						continue;
					}
				}
				if (URL.Contains("/lockedunitspage") && !UnitDataObject.CanDismiss(units[i])) {
					units.RemoveAt(i);
					i--;
				}
				else if (URL.Contains("/usekeypage") && FilteUnits != null && !FilteUnits(uo.id)) {
					units.RemoveAt(i);
					i--;
				}
				else {
					sortedUnitID.Add(units[i]);
				}
			}
		}
		List<int> team=ClientData.instance.UserData.GetTeamList();
		
		int unitCount=units.Count;
		// The grid is given the full count even though only pooled cards exist, so it can size the
		// scroll for every unit.
		TheGrid.AllItemCount = unitCount;
		TheGrid.Reposition ();
		List<UIRecycleScrollViewItem> recycleChilds =  TheGrid.GetChildList ();
		TheScroll.movement = UIScrollView.Movement.Vertical;

		// All pooled cards are hidden first; only cards reassigned below reappear, so leftovers
		// from a longer list stay hidden.
		for (int i=0; i < recycleChilds.Count; i++) {
			recycleChilds[i].gameObject.SetActive(false);
		}

		for ( int i=0; i<unitCount; i++) {
			GameObject tryChild = null;

			// A card is created while the pool is under 40 and not larger than the unit count;
			// otherwise pooled card i is reused, and the loop stops once i passes the pool. For
			// example, 100 units and an empty pool create cards for i 0 to 39 and stop at i 40.
			if( recycleChilds.Count < 40 && recycleChilds.Count <= unitCount )
			{
				GameObject cardResource = Resources.Load( "UI/Prefab/NewUI/UnitCard" ) as GameObject;
				tryChild = GameObject.Instantiate(cardResource) as GameObject;
				InitialCardSet(CardPrefab,tryChild);
				TheGrid.AddChild(tryChild.transform);

				tryChild.SetActive(true);
				MiscUtilities.ResetLocalTransformation(tryChild.transform);

				TheGrid.Reposition();
				recycleChilds = TheGrid.GetChildList(false);
			}
			else if(i < recycleChilds.Count)
			{
				tryChild = recycleChilds[i].gameObject;
				tryChild.SetActive(true);
				MiscUtilities.ResetLocalTransformation(tryChild.transform);
			}
			else
				break;

			// The card stays inactive while it is set up and is shown again at the end of the
			// loop.
			tryChild.SetActive (false);
			// Zero-padded index name; for example, index 7 becomes 000007.
			string tag=string.Format("{0:000000}",i);
			tryChild.name=tag;
			
			UnitsCard uc = tryChild.GetComponent<UnitsCard>();
			if (uc==null) {
				Debug.LogWarning("!!!!!");
			}
			InitialListCard(uc);
			
			uc.setOnlyHead(units[i],true);
			uc.ShowLocked(showLocker);
			uc.OpenKPLabel(showKP);
			uc.OpenLimit(showLimit);
			if (ClientData.instance.UserData.GetLeader().id==units[i] && team[0]==units[i]) {
				uc.OpenIdentitySprite(true,"leader");
			}
			else if (team.Contains(units[i])) {
				uc.OpenIdentitySprite(true,"friend");
			}
			else {
				uc.OpenIdentitySprite(false,string.Empty);
			}
			if (selectUnits.Contains(units[i])) {
				uc.SelectCard(true);
			}
			else {
				uc.SelectCard(false);
			}
			tryChild.SetActive(true);
		}

		// Set after the first fill, so later drags redraw cards through OnRecycleItemChange.
		TheGrid.onDragChangeItem = OnRecycleItemChange;

		TheGrid.Reposition();

		if (TheScroll != null) {
			TheScroll.ResetPosition();
		}
		// The empty label shows only when no unit survived filtering and pruning.
		ControlEmptyLabelVisible( unitCount <= 0 );
	}

	IEnumerator ResetUnitCardScroll()
	{
		yield return new WaitForEndOfFrame();
		yield return new WaitForSeconds(0.1f);
		if (TheScroll != null) {
			TheScroll.ResetPosition();
		}
	}

	int GetSortIndex(int unitID)
	{
		InitialSortKey();
		List<int> team=ClientData.instance.UserData.GetTeamList();
		UserDataObject userData=ClientData.instance.UserData;
		int sortIdx=-1;
		if (unitID == UnitCard.REMOVE_CARD_ID) {
			sortIdx=999999;
		}
		else {
			if (sortingKey.Equals("Seniority")) {
				sortIdx=userData.units.FindIndex(uo=>uo.id==unitID);
			}
			else if (sortingKey.Equals("ID")) {
				sortIdx=unitID;
			}
			else {
				UnitObject uo=userData.GetUnitObjByID(unitID);
				if (uo == null) {
					Debug.LogWarning(unitID+" !!!!!!!");
					return 999999;
				}
				sortIdx=uo.GetPropertyByStr(sortingKey);
			}
			sortIdx++;
			if (sortingKey== "UnitElem" || sortingKey=="Seniority" || sortingKey=="ID") {
				sortIdx=999999-sortIdx;
			}
			if (team.Contains(unitID)) {
				sortIdx=999999+sortIdx;
			}
		}
		return 999999-sortIdx;
	}

	/// <summary>
	/// Copies the reference card's collider size and center onto the new card and adds a kinematic,
	/// gravity-free Rigidbody, then copies the button target and location and the unit sprite's
	/// panel depth. Both objects must carry a UnitsCard with a unitSprite.
	/// </summary>
	public static GameObject InitialCardSet(GameObject refGO,GameObject result)
	{
		BoxCollider sourceBC=refGO.GetComponent<BoxCollider>();
		if (sourceBC != null) {
			BoxCollider rbc=result.GetComponent<BoxCollider>();
			if (rbc == null) {
				rbc=result.AddComponent<BoxCollider>();
			}
			rbc.size=sourceBC.size;
			rbc.center=sourceBC.center;
			Rigidbody rrb=result.GetComponent<Rigidbody>();
			if (rrb == null) {
				rrb=result.AddComponent<Rigidbody>();
			}
			rrb.isKinematic=true;
			rrb.useGravity=false;
		}
		ButtonController sourceBehavior=refGO.GetComponent<ButtonController>();
		if (sourceBehavior != null) {
			ButtonController rBehavior=result.GetComponent<ButtonController>();
			if (rBehavior == null) {
				rBehavior=result.AddComponent<ButtonController>();
			}
			rBehavior.goURL=sourceBehavior.goURL;
			rBehavior.location=sourceBehavior.location;
		}
		UIPanel sourcePanel=refGO.GetComponent<UnitsCard>().unitSprite.GetComponent<UIPanel>();
		UIPanel resultPanel=result.GetComponent<UnitsCard>().unitSprite.GetComponent<UIPanel>();
		if (sourcePanel != null && resultPanel != null) {
			resultPanel.depth=sourcePanel.depth;
		}
		return result;
	}

	public void LockedAll()
	{
		LockUnits(true);
	}

	public void UnlockedAll()
	{
		LockUnits(false);
	}

	void LockUnits(bool locked)
	{
		StopCoroutine("lockedunits");
		// BaseLobbyMode applies the lock state to the selected ids; when it finishes, clearSelect
		// empties the selection and rebuilds the list.
		StartCoroutine(BaseLobbyMode.instance.lockedunits(selectUnits,locked,()=>{clearSelect();}));
	}

	public void clearSelect()
	{
		selectUnits.Clear();
		PreOpen();
	}

	public void BreakUnitLimit()
	{
		// Exactly one unit must be selected; zero or several get a warning.
		if (selectUnits.Count != 1) {
			BaseLobbyMode.instance.OpenMsg(LanguageLoader.GetInstance().GetCaption("Warning"), Caption.Get("error_NoSelectUnit"),(GameObject go)=>{});
			return;
		}
		int unitKeyD=selectUnits[0];
		int targetUnitID = unitKeyD;
		BaseLobbyMode.instance.OpenMsg(LanguageLoader.GetInstance().GetCaption("Warning"), Caption.Get("ConfirmItemUseToUnitMsg",Caption.Get("unit_" + targetUnitID),Caption.Get("Item_"+itemID)),
			(GameObject go)=>{
				base.StartCoroutine(BreakingLimit());
			},(GameObject go)=>{});
	}

	IEnumerator BreakingLimit()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		int selectUnit=selectUnits[0];
		int unitID= selectUnit;
		yield return StartCoroutine(BaseLobbyMode.instance.UseItem(itemID,1,"use",unitID,-1));
		// When the item runs out the page goes back; otherwise Open resets the selection and
		// rebuilds the list before the animation plays.
		if (ClientData.instance.GetItemNum(itemID) <= 0) {
			backButton.OnIconClick();
			yield return new WaitForSeconds(0.8f);
		}
		else {
			Open();
			yield return new WaitForSeconds(0.1f);
			BaseLobbyMode.instance.PlayBreakLimitKeyAnimation();
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	/// <summary>
	/// Cancel handler for both dismiss confirmations, making cards selectable again.
	/// </summary>
	public void CancelNoSell(GameObject o )
	{
		bCheckSell = false;
	}
}
