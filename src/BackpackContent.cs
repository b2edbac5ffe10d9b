/*
 * Drives the detail panel of a backpack page for one selected skill or item. SetupContent picks
 * and fills the matching card prefab and decides which action buttons appear, and Refresh replays
 * it with the stored selection. UseItem branches by item id into a counted confirmation,
 * navigation to a unit-selection page, or a server "ask" round trip for special items. The pending
 * id and count live in fields shared by the confirmation callback and the CommitUseItem coroutine.
 * That coroutine resets them after the request, then refreshes or closes the panel depending on
 * how many remain.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


public class BackpackContent : MonoBehaviour {
    public BackpackPage Parent;
    public EquipSkillPage equipSkill;

	/// <summary>
	/// Current selection, kept so Refresh can rebuild the panel without the caller passing it
	/// again.
	/// </summary>
	int selectionID;
	ShopItemType selectionType;
	/// <summary>
	/// Pending use request, set before a confirmation or ask step and read by CommitUseItem; -1
	/// means nothing is pending, and both fields are reset to -1 after a commit.
	/// </summary>
	int useItemID = -1;
	int useCount = -1;
	/// <summary>
	/// Copy of the id for the duration of the ask request, read by its accept callback and cleared
	/// by either callback.
	/// </summary>
	int askUseItemID = -1;

	/// <summary>
	/// The card prefab currently shown; switching selection hides the previous one so only one card
	/// is visible.
	/// </summary>
	GameObject ActivePrefab;
	public GameObject SkillCardPrefab;
	public GameObject ItemCardPrefab;
	public GameObject StuffStat;
	public GameObject ItemStat;

	public UIButton UseItemBtn;
    private bool canUseItem;
    public UIButton EquipSkillBtn;
    private bool canUseEquip;

	// Use this for initialization
	void Start () 
	{
		
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void SetupContent(int id, ShopItemType type, BackpackPage parent)
	{
		// Hide the previous card first; it may be the same object as the new one, which is
		// reactivated at the end.
		if(ActivePrefab != null) ActivePrefab.SetActive(false);

        this.Parent = parent;
		selectionID = id;
		selectionType = type;
		switch(selectionType)
		{
		case ShopItemType.Skill:
			ActivePrefab = SkillCardPrefab;
			RefreshSkillInfo();
			ItemStat.SetActive(false);
			StuffStat.SetActive(true);
			break;
		case ShopItemType.Item:
			ActivePrefab = ItemCardPrefab;
			RefreshItemInfo();
			ItemStat.SetActive(true);
			StuffStat.SetActive(false);
			break;
		}

        // The equip button is enabled only when the user holds at least one skill with this id;
        // the lookup runs by id even when the selection is an item.
        canUseEquip = ClientData.instance.GetSkillNum(id) > 0;
        EquipSkillBtn.isEnabled = canUseEquip;
        // Use is offered for ids below 3, ids 11 to 13, the exp-book range, break-limit keys,
        // special items and theme items; any other item shows no use button.
        canUseItem = (id < 3) || (11 <= id && id <= 13) || isExpBook(id) || IsBreakLimitKey(id) || IsSpecialItem(id) || IsThemesItem(id);
        UseItemBtn.gameObject.SetActive(canUseItem);
        ActivePrefab.SetActive(true);
	}

	public void Refresh()
	{
		SetupContent(selectionID, selectionType, Parent);
	}

	public void RefreshSkillInfo()
	{
		StuffsCard card = ActivePrefab.GetComponent<StuffsCard>();
		if(card != null) card.Setup(selectionID, StuffCardType.ShortData, false);
	}

	public void RefreshItemInfo()
	{
		ItemCard card = ActivePrefab.GetComponent<ItemCard>();
		if(card != null) card.Setup(selectionID, StuffCardType.ShortData);
	}

    public void UpgradeSkill()
    {
		StuffsCard card = ActivePrefab.GetComponent<StuffsCard>();
		if(card == null) return;

        ButtonSFX.ins.Ok();
        UIFrameManager.GoURL("/skillupgradepage/");
        UIFrameManager.CloseURL("/backpackpage/");
    }

    public void EquipSkill()
    {
		StuffsCard card = ActivePrefab.GetComponent<StuffsCard>();
		if(card == null) return;

        ButtonSFX.ins.Ok();
        // The skill is handed to the equip page before navigating, so that page opens with it
        // fixed.
        equipSkill.SetFixedSkill(card.skillID);
        UIFrameManager.GoURL("/equipskillpage/fixedskill/");
        UIFrameManager.CloseURL("/backpackpage/");
    }

    public void UseItem(ItemCard item)
    {
        ButtonSFX.ins.Ok();

        // The owned stack is looked up fresh, so a card whose count has reached zero gets the
        // out-of-item message instead of starting a use.
        ObjectContainer obj = ClientData.instance.UserData.items.Find(
            delegate(ObjectContainer oc)
            { return oc.id == item.itemID; }
        );
        if (obj == null || obj.num < 1)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), Caption.Get("error_OutOfItem"), null);
            return;
        }

        // Plain usable items, theme items included, go through a count prompt bounded by the owned
        // number; AcceptUseItem receives the chosen count.
        if (canUseItem && !isExpBook(obj.id) && !IsBreakLimitKey(obj.id) && !IsSpecialItem(obj.id))
        {
            this.useItemID = obj.id;
            BaseLobbyMode.instance.OpenNumMsg(Caption.Get("ConfirmItemUseTitle"),
                string.Format(Caption.Get("ConfirmItemUseMsg"), Caption.Get("Item_" + item.itemID)), 
                new MessagePage.Callback(AcceptUseItem), null, obj.num);
        }
        else if (isExpBook(obj.id))
        {
            string url = "/useexpbookpage/";
            UIFramePage page = UIFrameManager.GetPageFromURL(url);
            SelectListPage useExpBookPage = (page != null) ? page.GetComponent<SelectListPage>() : null;
            if (useExpBookPage != null)
            {
                useExpBookPage.SetSwitchTarget(-1, ClientData.instance.UserData.teamCurrent);
                UIFrameManager.CloseURL(Parent.URL);
                UIFrameManager.GoURL(useExpBookPage.URL);
            }
        }
        else if (IsBreakLimitKey(obj.id))
        {
            string url = "/usekeypage/";
            UIFramePage page = UIFrameManager.GetPageFromURL(url);
            SelectListPageVer2 pageV2 = (page != null) ? page.GetComponent<SelectListPageVer2>() : null;
            if (pageV2 != null)
            {
				pageV2.itemID = obj.id;
                pageV2.SetSwitchTarget(-1, ClientData.instance.UserData.teamCurrent);
				ItemDataObject iObj = ClientData.GetItemData(obj.id);
				
				// The item's basic value encodes rarity and element, and its effect list names
				// units that are always accepted.
				pageV2.FilteUnits = GetBreakLimitKeyFilter(iObj.basicValue, iObj.effectType);
				
				
				// Check that at least one owned unit passes the filter so the selection page never
				// opens empty; with a null filter the first unit counts as a target.
				bool noTarget = true;
				foreach(UnitObject units in ClientData.instance.UserData.units)
				{
					if(pageV2.FilteUnits != null && !pageV2.FilteUnits(units.id))
						continue;
					noTarget = false;
					break;
				}
				
				if(noTarget)
				{
					BaseLobbyMode.instance.OpenMsg(Caption.Get("UseItemTitleWithName", Caption.GetItemCaption(ShopItemType.Item, obj.id, CaptionType.Name)), 
						Caption.Get("BreakLimitKeyNoTarget"), null);
				}
				else
				{
					UIFrameManager.CloseURL(Parent.URL);
                	UIFrameManager.GoURL(pageV2.URL);
				}
            }
        }
        else if (IsSpecialItem(obj.id))
        {
            this.useItemID = obj.id;
            StartCoroutine(AskUseSpecialItem());
        }
    }
	//技能限界突破
	private SelectListPage.Filter GetBreakLimitKeyFilter(int type, List<int> extendID)
	{
		// Units listed in extendID are accepted before any other check, even below 2000 or when
		// type is -1.
		return delegate(int unitID){
			if(extendID != null)
			{
				for(int i=0; i<extendID.Count; i++)
				{
					if(unitID == extendID[i])
						return true;
				}
			}
			
			if(unitID < 2000 || type == -1)
				return false;
			
			// Example: type 35 gives rarity 3 and element 5; a rarity outside 1 to 5 or an element
			// outside 0 to 6 leaves that attribute unconstrained.
			int rare = type / 10;
			int element = type % 10;
			
			UnitObject uObj = ClientData.instance.UserData.GetUnitObjByID(unitID);
			// Units already at limit 6 are rejected.
			if(uObj.limit == 6){
				return false;	
			}
			
			UnitDataObject unit = ClientData.GetUnitData(unitID);
			
			bool result = true;
			if(rare > 0 && rare < 6) result = result && unit.rare == rare;
			if(element > -1 && element < 7) result = result && unit.element == element;
			return result;
		};
	}
	//ユニットスター上昇
	private SelectListPage.Filter GetStarKeyFilter(int rare)
	{
		return delegate(int unitID){
			if(unitID < 2000)
				return false;
			
			UnitObject uObj = ClientData.instance.UserData.GetUnitObjByID(unitID);
			if(uObj.limit == 6)
				return false;
			
			
			UnitDataObject unit = ClientData.GetUnitData(unitID);
			return (unit.rare == rare);
		};
	}

    public void AcceptUseItem(GameObject go)
    {
        MessagePage msgBox = go.GetComponent<MessagePage>();
        if (msgBox == null)
        {
            Debug.LogWarning("Wrong type. MessagePage is missing");
            return;
        }

        useCount = msgBox.useCount;
        StopCoroutine("CommitUseItem");
        StartCoroutine(CommitUseItem());
    }



    IEnumerator CommitUseItem()
    {

		// Nothing happens unless a positive count and an item id were set by AcceptUseItem or
		// UseSpecialItem.
		if(useCount < 1 || useItemID < 0) yield break;
        BaseLobbyMode.instance.OpenConnectingPage();

		// The lobby's use request runs inline, with each yielded value forwarded so this coroutine
		// waits until it finishes.
		IEnumerator enumerator = BaseLobbyMode.instance.UseItem(useItemID, useCount, "use", -1, -1, null, null);
		while(enumerator.MoveNext()) yield return enumerator.Current;

		// Pending fields are cleared once the request ends, so a later prompt starts fresh.
		useCount = -1;
		useItemID = -1;

		StuffsCard sc = ActivePrefab.GetComponent<StuffsCard>();
		ItemCard ic = ActivePrefab.GetComponent<ItemCard>();
		// The remaining count decides the panel: a positive count rebuilds it, zero closes the
		// displayed object on the right page.
		int count = 0;
		// The matching list is reopened so it reflects the new counts.
		if(sc != null && Parent != null)
		{
			Parent.selectTabA();
            count = ClientData.instance.GetSkillNum(sc.skillID);
		}
		if(ic != null && Parent != null)
        {
			Parent.openList("backpackitempage");
            count = ClientData.instance.GetItemNum(ic.itemID);
        }
        
        if (count > 0) Refresh();
        else if(Parent != null) Parent.RightPage.CloseDisplayObject();
        
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    IEnumerator AskUseSpecialItem()
    {
		if(useItemID < 0) yield break;
        BaseLobbyMode.instance.OpenConnectingPage();

		// The callbacks read askUseItemID rather than useItemID, which this coroutine resets once
		// the request ends.
		this.askUseItemID = useItemID;
		IEnumerator enumerator = BaseLobbyMode.instance.UseItem(askUseItemID, 0, "ask", -1, -1, 
			delegate(GameObject go){
            	// Accepting the ask turns it into a real use of one unit through CommitUseItem.
            	UseSpecialItem(this.askUseItemID);
            	this.askUseItemID = -1;
			},
			delegate(GameObject go){
				this.askUseItemID = -1;
			});
		while(enumerator.MoveNext()) yield return enumerator.Current;

		this.useItemID = -1;
        BaseLobbyMode.instance.CloseConnectingPage();
    }
	
	/// <summary>
	/// 将兵交換ポンなどの特殊アイテムを使用可に
	/// </summary>
	/// <param name='itemID'>
	/// Item ID.
	/// </param>
	public void UseSpecialItem(int itemID)
	{
        useCount = 1;
        useItemID = itemID;
        StopCoroutine("CommitUseItem");
        StartCoroutine(CommitUseItem());
	}
	
	bool isExpBook(int id){
		// Ids 14 through 16 count as exp books.
		return (14 <= id && id <= 16);
	}
    public static bool IsBreakLimitKey(int id)
    {
		ItemDataObject obj = ClientData.GetItemData(id);
		if(obj == null) return false;
        // Break-limit keys are items whose data has type 1; ids without item data are not keys.
        return obj.type == 1;
    }

	public static bool IsStarKey(int id)
	{
		return GetStarKeyRare(id) != -1;
	}

    public static bool IsSpecialItem(int id)
    {
        // Ids from 1000 to 1999, except 1018, are special items.
        return 1000 <= id && id < 2000 && id != 1018;
    }
    public static bool IsThemesItem(int id)
    {
        ItemDataObject obj = ClientData.GetItemData(id);
        if (obj == null) return false;
        return obj.type == 2;
    }

    /// <summary>
    /// Maps ids 19, 20 and 21 to rarity 3, 4 and 5; any other id returns -1, which IsStarKey treats
    /// as not a star key.
    /// </summary>
    public static int GetStarKeyRare(int id)
    {
        switch (id)
        {
            case 19:
                return 3;
            case 20:
                return 4;
            case 21:
                return 5;
        }
        return -1;
    }
    	
}
