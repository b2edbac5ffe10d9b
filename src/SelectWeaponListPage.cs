/*
 * Lists the player's weapons in a recycled scroll grid so they can be picked for dismantling or
 * for locking and unlocking, with the page mode read from its URL on each open. Open seeds the
 * filters and calls SortWeapon, which fetches a filtered, sorted weapon list and binds cards to
 * it; OnRecycleItemChange then rebinds pooled cards as the view scrolls. Taps toggle weapon UIDs
 * in the static selectWeaponID list, and the confirm buttons run coroutines that send sell or lock
 * requests and, on success, clear the selection and rebuild the list. bCheckSell blocks card taps
 * from confirmation until the request finishes or the dialog is cancelled.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SelectWeaponListPage : UIFramePage
{
	// show & select to attach
	
	public GameObject weaponPrefab;
	public UIRecycleScrollView recycleScrollView;
	public UIRecycleGrid recycleGrid;
	public UnitsCard LightTargetCard;

    [SerializeField]
    public bool multipleChecked = false;
    private List<WeaponsCard> selectWeapons;
    private List<WeaponsCard> listWeapons;
    public ButtonController cardBehavior;
    public ButtonController backButton;
    public ButtonController sortBtn;
    public ButtonController filterBtn;
    public UILabel sortKeyLabel;

	
	/// <summary>
	/// Current filtered and sorted result; grid rows index into it by position, both in SortWeapon
	/// and in OnRecycleItemChange.
	/// </summary>
	private List<WeaponObject> weapons = new List<WeaponObject>();
	
	private List<GameObject> CardList = new List<GameObject>();
	public int itemID = -1;
	
	public delegate bool Filter(int unitID);
	
	/// <summary>
	/// Static, so the selection is shared by every instance and survives between opens until
	/// OnClose clears it; Open only creates it when it is null. It holds weapon UIDs, the same
	/// strings compared with wo.uuid when cards are bound.
	/// </summary>
	public static List<string> selectWeaponID = null;
	
	private bool showKP = false;
	private bool showLimit = false;
	
	public Filter FilteUnits;
	
	public WeaponSubPanel weaponInfo;
	public UILabel emptyLabel;

    private List<int> weaponRares;
    private List<int> weaponTypes;
    private bool noShowWeaponMaxLv;
    [SerializeField]
    private FilterBtnState fbState;
	
    void Start()
    {
        InitialSortKey();
    }
	
	void Update()
	{
		// Press state lives in BackpackPage's static fields, so this page and that one share the
		// same timer.
		if (BackpackPage.isPress)
			BackpackPage.pressTime += Time.deltaTime;

        // every 10 seconds disable
        if( BackpackPage.pressTime > 10.0f )
        {
            BackpackPage.isPress = false;
            BackpackPage.pressTime = 0.0f;
        }

        // The info panel stays visible only while a press is tracked; once the flag drops,
        // including through the 10-second reset above, it is hidden here.
        if (null != weaponInfo && weaponInfo.gameObject.activeSelf == true && BackpackPage.isPress == false)
            weaponInfo.gameObject.SetActive(false);

	}

    void InitialSortKey()
    {
		// A key is filled in only when none is set, so a key chosen earlier on the sorting page is
		// kept; the default "Seniority" still has to parse as a WeaponListSortType, or SortWeapon
		// falls back to Rare.
		if (string.IsNullOrEmpty(sortingKey))
		{
			sortingKey = "Seniority";
			RefreshSortCap();
			if (sortKeyLabel != null)
			{
				sortKeyLabel.text = sortCap;
			}
		}
    }
	
	bool bCheckSell = false;
	bool isSellWeapons = false;
	bool isLockWeapons = false;
	
	public void Open()
	{	
		// The dismantle tutorial fires only for this exact URL.
		if (URL == "/dismissweapontpage/")
			BaseLobbyMode.instance.TriggerTutorial("Tut/weapon_dismant"); 

        // The mode flags use substring matches, so any URL containing "dismiss" lists only
        // sellable weapons, and any URL containing "lock" allows locked weapons to be selected.
        isSellWeapons = URL.Contains("dismiss");
        isLockWeapons = URL.Contains("lock");
		
		// Filters are seeded only on the first open, with rarities 1 to 5 and every WeaponType
		// value, so later opens keep whatever the filter page last set; fbState is given these
		// full counts.
		if(this.weaponRares == null)
        {
            weaponRares = new List<int>() { 1, 2, 3, 4, 5};
            fbState.SetInitRareCount(weaponRares.Count);
        }
        if (this.weaponTypes == null)
        {
            weaponTypes = new List<int>();
            System.Array weaponTypeArray = System.Enum.GetValues(typeof(WeaponType));
            for (int i = 0; i < weaponTypeArray.Length; ++i)
            {
                int t = (int)weaponTypeArray.GetValue(i);
                weaponTypes.Add(t);
            }
            fbState.SetInitTypeCount(weaponTypes.Count);
        }
		if(selectWeaponID == null)
			selectWeaponID = new List<string>();
		
		SortWeapon();
			
	}

    public override void OnOpen(string[] param)
    {
        // Open runs before the base handler, so the mode flags and filters are ready by the time
        // base.OnOpen runs.
        Open();
        base.OnOpen(param);   
    }

    public override void OnClose()
    {
        LightTargetCard = null;
		// Clearing the static list here means a reopened page starts with nothing selected.
		if(selectWeaponID != null)
			selectWeaponID.Clear();

        base.OnClose();
    }

	public void clearList()
	{
		if(CardList == null)
			CardList = new List<GameObject>();

		foreach(GameObject go in CardList){
			go.SetActive(false);
			Destroy(go);
		}


		CardList.Clear();
	}

    public void Sorting()
    {
        // SortWeapon is passed as the callback, so the sorting page can rebuild this list through
        // it.
        BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, SortWeapon);

        sortBtn.OnIconClick();
    }

    public void FilterWeapon()
    {
        BaseLobbyMode.instance.OpenFilterPage(weaponRares, weaponTypes, noShowWeaponMaxLv, false, FilterWeaponUpdate);
        filterBtn.OnIconClick();
    }

    /// <summary>
    /// Callback from the filter page: it replaces the rarity list, the type list and the max-level
    /// flag, reports their sizes to fbState, and then rebuilds the list.
    /// </summary>
    void FilterWeaponUpdate(List<int> newRares, List<int> newValues, bool newNoShowLv, bool newNoShowNotHave)
    {
        weaponRares = newRares;
        weaponTypes = newValues;
        noShowWeaponMaxLv = newNoShowLv;

        FilterValue v = new FilterValue();
        v.rareCount = weaponRares.Count;
        v.typeCount = weaponTypes.Count;
        v.notShowLv = noShowWeaponMaxLv;
        fbState.CheckFiltering(v);

        SortWeapon(); //filter & sort
    }

	void SortWeapon()
	{
		clearList();

        RefreshSortCap();
        if (string.IsNullOrEmpty(sortingKey))
        {
            InitialSortKey();
        }
        if (sortKeyLabel != null)
        {
            sortKeyLabel.text = sortCap;
        }
		
        weapons = new List<WeaponObject>();
        WeaponListSortType sortType = WeaponListSortType.Rare;
        // Enum.Parse throws on a key that is not a WeaponListSortType name; the catch falls back
        // to Rare and rewrites both the key and the label, so later rebuilds parse without error.
        try
        {
            sortType = (WeaponListSortType)System.Enum.Parse(typeof(WeaponListSortType), sortingKey);
        }
        catch
        {
            sortType = WeaponListSortType.Rare;
            sortKeyLabel.text = Caption.Get("Rare");
            sortingKey = "Rare";
        }
		
		// Dismantle mode asks the weapon system only for weapons it allows to be sold; other modes
		// ask for all weapons. Both apply the same filters and sort.
		if(isSellWeapons)
            weapons = ClientData.instance.weaponSystem.GetCanSellWeaponListFilter(weaponRares, weaponTypes, noShowWeaponMaxLv, sortType);
		else
            weapons = ClientData.instance.weaponSystem.GetWeaponsByFilter(WeaponLabel.All, weaponRares, weaponTypes, noShowWeaponMaxLv, sortType);

		int itemCount = weapons.Count;


		// The grid is told the full count, but new card objects are created below only while the
		// grid holds fewer than 40; rows beyond the pool are bound later through onDragChangeItem.
		recycleGrid.AllItemCount = itemCount;
		recycleGrid.Reposition();

		List<UIRecycleScrollViewItem> itemList = recycleGrid.GetChildList(true);

		recycleScrollView.movement = UIScrollView.Movement.Vertical;
		// Every pooled card is hidden first and only the rows bound in the loop are shown again,
		// so leftovers from a longer previous list stay hidden.
		for (int i = 0; i < itemList.Count; i++)
		{
			itemList[i].gameObject.SetActive(false);
		}
		
		for (int row = 0; row < itemCount; ++row)
		{
			GameObject go = null;
			// A card is created while the grid holds fewer than 40 children and no more than there
			// are weapons; otherwise the pooled card at this row is reused, and the loop stops
			// once rows run past the pool. For example, with 3 weapons and 10 pooled cards, 10 >
			// 3, so rows 0 to 2 reuse pooled cards and the other seven stay hidden.
			if (itemList.Count < 40 && itemList.Count <= itemCount)
			{
				WeaponObject wo = weapons[row];

				go = Instantiate(weaponPrefab) as GameObject;
				recycleGrid.AddChild(go.transform);
				MiscUtilities.ResetLocalTransformation(go.transform);
				go.SetActive(true);
				
				WeaponsCard card = go.GetComponent<WeaponsCard>();
                card.Setup(wo.uuid, WeaponCardType.OnlyIcon);
                card.SelectCard(selectWeaponID.Contains(wo.uuid),false);
				MiscUtilities.ResetLocalTransformation(go.transform);
				recycleGrid.repositionNow = true;
				// Re-reading the child list lets the count checks above see the card that was just
				// added.
				itemList = recycleGrid.GetChildList(false);
			}
			else if (row < itemList.Count)
			{
				WeaponObject wo = weapons[row];
				go = itemList[row].gameObject;
				go.SetActive(true);
				
				WeaponsCard card = go.GetComponent<WeaponsCard>();
                card.Setup(wo.uuid, WeaponCardType.OnlyIcon);
                card.SelectCard(selectWeaponID.Contains(wo.uuid),false);
				recycleGrid.repositionNow = true;
			}
			else
			{
				break;
			}

			go.SetActive(true);

			
		}
        // This is assigned after the pool is filled; from then on the grid calls it to rebind a
        // pooled card to another row while scrolling.
        recycleGrid.onDragChangeItem = OnRecycleItemChange;
		if (recycleScrollView != null)
		{
			recycleScrollView.ResetPosition();
        }
        if (emptyLabel != null)
        {
            emptyLabel.gameObject.SetActive(weapons == null || weapons.Count <= 0);
        }
		
	}
	
    /**
     *return if update done
     */
    bool OnRecycleItemChange(int index, UIRecycleScrollViewItem item)
    {
        // Returns false for an index past the current list, for example index 12 with 12 weapons,
        // so the grid knows that row has no weapon; otherwise it rebinds the card and restores its
        // selection mark from selectWeaponID.
        if (index < weapons.Count)
        {
            WeaponObject wo = weapons[index];
            WeaponDesignData data = ClientData.instance.weaponDesignTable.GetWeaponDesignData(wo.id);

			WeaponsCard card = item.gameObject.GetComponent<WeaponsCard>();
			card.Setup(wo.uuid, WeaponCardType.OnlyIcon);
            if (selectWeaponID.Contains(wo.uuid))
            {
                card.SelectCard(true,false);
            }
            else
            {
                card.SelectCard(false,false);
            }

			return true;
        }
        return false;
    }
	
	public void selectWeaponCard(WeaponsCard weapon)
	{
		// Taps are ignored while a dismantle or lock confirmation or request is pending.
		if (bCheckSell)
			return;
		
		ButtonSFX.ins.Ok();

		bool ableToDismissWeapon = false;
		
		// A locked weapon can be toggled only on a lock page, so locked weapons cannot be queued
		// for dismantling; unlocked weapons, and cards with no lock icon, always toggle.
		if (weapon.LockPic != null)
		{
			if(weapon.LockPic.isLock)
			{
				if(isLockWeapons)//you want to select a locked weapon
					ableToDismissWeapon = true;
			}
			else//is not locked
				ableToDismissWeapon = true;
				

		}
		else//nothing at all
			ableToDismissWeapon = true;
		
		
		if(ableToDismissWeapon)
		{
			weapon.isSelect = !weapon.isSelect;
			weapon.selector.SetSelect(weapon.isSelect);
			
			// The selection list follows the card's own isSelect flag: the UID is added on select
			// and removed on deselect.
			if(weapon.isSelect==true){
				selectWeaponID.Add(weapon.UID);
			}
			else{
				selectWeaponID.Remove(weapon.UID);
			}
		}
		
		
	}
	
	public void checkSelectWeapon()
	{
		// An empty selection shows an error and leaves bCheckSell clear. Otherwise bCheckSell is
		// set before the dialog opens, and only NoSell or the end of a sell request clears it
		// again.
		if (selectWeaponID == null || selectWeaponID.Count == 0)
		{
			ButtonSFX.ins.Cancel();
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("DismissWeapon")+Caption.Get("error_NumCantBeZero"), null);
			return;
		}
		
		ButtonSFX.ins.Ok();
		bCheckSell = true;
		
		BaseLobbyMode.instance.OpenMsg(
				Caption.Get("WeaponDismissTitle"), 
				Caption.Get("WeaponDismissCaption"),
            AcceptCheckRare,
            NoSell);

	}
	
    public void checkSelectWeaponToLock()
    {
        // Lock and unlock share LockWeapons. Here an empty selection returns silently, with no
        // sound or message, unlike the dismantle check.
        if (selectWeaponID == null || selectWeaponID.Count == 0)
        {
			return;
        }
		
		bCheckSell = true;
		ButtonSFX.ins.Ok();
		
		BaseLobbyMode.instance.OpenConnectingPage();
		StartCoroutine(LockWeapons(true));
    }
	
    public void checkSelectWeaponToUnlock()
    {
        if (selectWeaponID == null || selectWeaponID.Count == 0)
        {
			return;
        }

        bCheckSell = true;
        ButtonSFX.ins.Ok();

        BaseLobbyMode.instance.OpenConnectingPage();
        StartCoroutine(LockWeapons(false));
    }

	
	void AcceptCheckRare(GameObject o)
	{
        // The coroutine is started by name so that the named StopCoroutine can cancel an earlier
        // run; a second accept restarts the check instead of running two at once.
        StopCoroutine("checkRare");
        StartCoroutine("checkRare");
	}
	
	IEnumerator checkRare()
	{
        yield return new WaitForSeconds(0.3f);

        bool bHighRare = false;

        // The scan stops at the first weapon with a rarity above 3, so any pick of rarity 4 or
        // higher triggers a second confirmation. A selection of rarities 1, 2 and 3 is sold at
        // once.
        for (int i = 0; i < selectWeaponID.Count; ++i)
        {
            WeaponObject obj = ClientData.instance.weaponSystem.GetWeapon(selectWeaponID[i]);
            WeaponDesignData data = ClientData.instance.weaponDesignTable.GetWeaponDesignData(obj.id);

            if (data.rare > 3)
            {
                bHighRare = true;
                break;
            }

        }

        if (bHighRare)
        {
            ButtonSFX.ins.Ok();
            BaseLobbyMode.instance.OpenMsg(
               Caption.Get("WeaponDismissTitle"),
               Caption.Get("WeaponDismissRareCaption"),
               AcceptDismiss,
               NoSell);
        }
        else
        {
            this.StopCoroutine("sellSelectWeapon");
            StartCoroutine("sellSelectWeapon");
        }
	}

    IEnumerator LockWeapons(bool doLock)
    {
        WeaponResponseObject wro = new WeaponResponseObject();
        // Yields the request coroutine, then polls IsDone each frame, so the result is read only
        // after the response is complete.
        yield return ClientData.instance.weaponSystem.LockWeapons(wro, selectWeaponID, doLock);
        while (!wro.IsDone)
            yield return null;

        // On failure selectWeaponID is kept, so the picks stay, and bCheckSell is cleared so taps
        // work again.
        if (wro.ErrorCode == 0)
        {
            // On success the UIDs that were sent are dropped and the list is rebuilt from the
            // weapon system.
            selectWeaponID.Clear();
            SortWeapon();
            bCheckSell = false;
        }
        else
        {
            Debug.LogWarning(wro.ToMessage);
            bCheckSell = false;
        }
        // Closes the connecting page opened by the lock and unlock checks, on success and failure
        // alike.
        BaseLobbyMode.instance.CloseConnectingPage();
    }
	
	void AcceptDismiss(GameObject o)
	{
		// Shows the connecting page before the sale that follows the high-rarity confirmation.
		BaseLobbyMode.instance.OpenConnectingPage();
		this.StopCoroutine("sellSelectWeapon");
		StartCoroutine("sellSelectWeapon");
	}

    IEnumerator sellSelectWeapon()
    {
        WeaponResponseObject wro = new WeaponResponseObject();
		yield return ClientData.instance.weaponSystem.SellWeaponRequest(wro,selectWeaponID);
		while (!wro.IsDone)
			yield return null;
		
		if(wro.ErrorCode == 0)
		{
			selectWeaponID.Clear();
			SortWeapon();
			bCheckSell = false;
		}
		else
		{
			Debug.LogWarning(wro.ToMessage);
			bCheckSell = false;
		}
		// Restarts the lobby notice coroutine after every sale attempt, whether it succeeded or
		// not.
		this.StopCoroutine(BaseLobbyMode.instance.GetNotice());
		StartCoroutine(BaseLobbyMode.instance.GetNotice());
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	/// <summary>
	/// Same request flow as LockWeapons, but this one leaves bCheckSell unchanged.
	/// </summary>
	IEnumerator LockSelectWeapon(bool doLock)
	{
		WeaponResponseObject wro = new WeaponResponseObject();
		yield return ClientData.instance.weaponSystem.LockWeapons(wro,selectWeaponID, doLock);
		while (!wro.IsDone)
			yield return null;
		
		if(wro.ErrorCode == 0)
		{
			selectWeaponID.Clear();
			SortWeapon();
		}
		else
		{
			Debug.LogWarning(wro.ToMessage);
		}
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	public void NoSell(GameObject o)
	{
		// Cancel handler for both dismantle dialogs; it re-enables card taps.
		bCheckSell = false;
	}

}
