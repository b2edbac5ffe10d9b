/*
 * Lists a library of cards in a recycled scroll grid, in one of two modes: skill cards filtered by
 * element when scPrefab is set, otherwise unit cards when ucPrefab is set. OnOpen and SetSkillElem
 * call openList, which restarts AddCardCoroutine. That coroutine shows a connecting or first-time
 * window, builds the ID list, lets SortSkill or SortUnit lay out a capped pool of cards, then
 * closes the window and commits the "newLib" event. Grid callbacks refill pooled cards with later
 * IDs while scrolling. Selecting a card deselects the previous one and shows it on RightPage, and
 * the sorting page calls SortUnit or SortSkill back when the key changes.
 */
using System.Collections.Generic;
using UnityEngine;

public class UnitLibraryPage : UIFramePage
{
    #region Sub Page Handle
    /// <summary>
    /// Given to each newly created unit card's ButtonController as its location.
    /// </summary>
    public UIFramePage RootTabPage; 
    public SwitchContentPage RightPage;
    public SecondTabSwitcher TabSwitcher;
    /// <summary>
    /// The highlighted card; SetCard acts on it, and OnSkillRecycleItemChange re-points it when a
    /// pooled card is refilled with the selected skill.
    /// </summary>
    public GameObject ActiveSelectCard = null;
    #endregion

    #region UnitsCard preperty
    /// <summary>
    /// Skill ID of the selected skill card, set to -1 before a skill rebuild so the layout
    /// highlights nothing until the first card is picked.
    /// </summary>
    private int SelectSkillID = 0;
    public UIRecycleScrollView TheScroll;
    public UIRecycleGrid TheGrid;
    public GameObject ucPrefab;
    public GameObject scPrefab;
    public ButtonController cardBehavior;
    public ButtonController sortBtn;
    public UILabel sortKeyLabel;
    #endregion
    /// <summary>
    /// Element filter for skill cards: -1 keeps every element, any other value keeps only skills of
    /// that element.
    /// </summary>
    private int skillElem = 0;
    string prop;
    /// <summary>
    /// Unit IDs in display order; OnUnitRecycleItemChange indexes into it, so it must hold every
    /// item the grid scrolls through.
    /// </summary>
    List<int> IDList;
    /// <summary>
    /// Skill IDs in display order after SortSkill; the skill grid callback indexes into it.
    /// </summary>
    List<int> skillIDList;
    /// <summary>
    /// Static, so shared by every instance: the sorted unit IDs that the user's unitsLibrary
    /// contains, rebuilt by each SortUnit.
    /// </summary>
    public static List<int> sortedUnitIDLib;

    bool isAddingCard = false;


    void Start()
    {
        // Start resets the filter to element 0 and makes sure a sorting key exists before any sort
        // runs.
        skillElem = 0;
        InitialSortKey();
    }

    void Update()
    {
    }
    /// <summary>
    /// Assigns the default "ID" key only when none is set, so a key chosen on the sorting page
    /// survives reopening; the caption and label are refreshed only in that case.
    /// </summary>
    private void InitialSortKey()
    {
        //Sorting Key assign.
        if (string.IsNullOrEmpty(sortingKey))
        {
            sortingKey = "ID";
            RefreshSortCap();
            if (sortKeyLabel != null)
                sortKeyLabel.text = sortCap;
        }
    }

    public override void OnOpen(string[] param)
    {
        // Opens the right-hand panel's library view by appending "library/" to its URL.
        if (RightPage != null)
            UIFrameManager.GoURL(RightPage.URL + "library/");

        // SortUnit clears this static list, so it has to exist before openList runs.
        if (sortedUnitIDLib == null)
            sortedUnitIDLib = new List<int>();

        openList();
        base.OnOpen(param);
    }

    public override void OnClose()
    {
        isAddingCard = false;

        if (RightPage != null)
            UIFrameManager.CloseURL(RightPage.URL);

        // The old card is deselected before the reference is cleared; with the reference nulled
        // first, SetCard would return without touching it.
        clearList();
        SetCard(false);
        ActiveSelectCard = null;
        base.OnClose();
    }

    public void SelectCard(GameObject target)
    {
        // Without a right panel there is nowhere to show the card, so the click is ignored before
        // any sound plays.
        if (RightPage == null)
            return;
        ButtonSFX.ins.Ok();

        // The old card is deselected while ActiveSelectCard still points at it, then the new one
        // is stored, shown and selected.
        SetCard(false);
        ActiveSelectCard = target;

        RightPage.SetDisplayObject(target);
        SetCard(true);

    }

    public void SetCard(bool open)
    {
        if (ActiveSelectCard == null)
            return;

        // A skill card also records its skill ID and loads that skill into RightPage, on deselect
        // as well as on select; a unit card only toggles its highlight.
        StuffsCard sc = ActiveSelectCard.GetComponent<StuffsCard>();
        if (sc != null)
        {
            sc.SelectCard(open);
            SelectSkillID = sc.skillID;
            RightPage.SetupLibraryContent(sc.skillID);
            return;
        }
        else
        {
            UnitsCard uc = ActiveSelectCard.GetComponent<UnitsCard>();
            if (uc != null)
                uc.SelectCard(open);
        }
    }

    public void SetSkillElem(GameObject tab)
    {
        // The tab's name carries the element after the "Elem_" prefix, e.g. "Elem_3" gives 3;
        // int.Parse throws if the rest is not an integer.
        string proptyStr = tab.name.Substring("Elem_".Length);
        int elem = int.Parse(proptyStr);
        skillElem = elem;
        openList();
    }

    public void CycleSortingKey()
    {
        // Acts only when the sort button is wired to the sorting page; SortUnit is passed as the
        // callback that re-sorts with the new key.
        if ((sortBtn == null) || (!sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL)))
            return;
        BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, SortUnit);
        sortBtn.OnIconClick();
    }

    public void openList()
    {
        clearList();

        // Both calls name the coroutine by string, which StopCoroutine(string) needs to stop a run
        // started the same way, so a second openList cancels an unfinished build.
        StopCoroutine("AddCardCoroutine");
        StartCoroutine("AddCardCoroutine");
    }

    System.Collections.IEnumerator AddCardCoroutine()
    {
        if (scPrefab != null)
        {
            BaseLobbyMode.instance.OpenConnectingPage();
            //sskill
        }
        else if (ucPrefab != null)
        {
            // The first unit library visit shows a captioned window instead of the connecting
            // page; the same flag later picks which one to close.
            if (BaseLobbyMode.instance.isFirstTimeOpenLibrary)
            {
                BaseLobbyMode.instance.OpenWindowPage(Caption.Get("CreateCard_Title"), Caption.Get("CreateCard_Msg"));
            }
            else
                BaseLobbyMode.instance.OpenConnectingPage();
        }

        if (TheScroll != null)
            TheScroll.ResetPosition();

        int waitCount = 0;


        if (scPrefab != null) //sskill
        {
            SelectSkillID = -1;
            skillIDList = new List<int>();

            foreach (SkillObject oc in ClientData.instance.UserData.skillObjs)
            {
                // With skillElem -1 the element check is skipped and every owned skill is kept.
                if (Skill.GetSkill(oc.id).Element != skillElem && skillElem != -1)
                {
                    continue;
                }
                skillIDList.Add(oc.id);
            }
            SortSkill();
            
            // The grid may have no children after SortSkill; then no card is selected.
            Transform firstCard = TheGrid.transform.childCount > 0 ? TheGrid.GetChild(0).transform : null;
            if (firstCard != null)
                SelectCard(firstCard.gameObject);
            
            // Set after the first layout so later scrolling refills pooled cards through the skill
            // callback.
            TheGrid.onDragChangeItem = OnSkillRecycleItemChange;
            TheGrid.Reposition();


        }
        else if (ucPrefab != null)
        {
            UnitDataObject[] uData = ClientData.GetUnitDataList();
            List<UnitLibraryObj> uLib = ClientData.instance.UserData.unitsLibrary;
            bool isFemale = ClientData.instance.AvatarData.gender == 0;
            IDList = new List<int>();
            for (int i = 0; i < uData.Length; ++i)
            {
                if (!ClientData.IsRecruitableUnitID(uData[i].id))
                    continue;
                // The player's main unit appears once, as ID 0 when gender is 0 and as ID 1000
                // otherwise; other main-unit IDs are skipped.
                if (UnitDataObject.IsMyMainUnit(uData[i].id))
                {
                    if (isFemale && uData[i].id != 0) continue;
                    if (!isFemale && uData[i].id != 1000) continue;
                }

                IDList.Add(uData[i].id);
                // Yields a frame on every 20th index (0, 20, 40 and so on) so a long unit list is
                // built across several frames.
                if ((i % 20) == 0)
                    yield return null;
            }
            SortUnit();
        }

        yield return new WaitForSeconds(0.1f);

        if (scPrefab != null) //sskill
            BaseLobbyMode.instance.CloseConnectingPage();
        else if (ucPrefab != null)
        {
            if (BaseLobbyMode.instance.isFirstTimeOpenLibrary)
            {
                BaseLobbyMode.instance.CloseWindowPage();
                BaseLobbyMode.instance.isFirstTimeOpenLibrary = false;
            }
            BaseLobbyMode.instance.CloseConnectingPage();
        }

        // CommitEvent is itself an iterator; stepping it by hand and yielding each Current lets
        // its waits run inside this coroutine before it ends.
        System.Collections.IEnumerator ie = BaseLobbyMode.instance.CommitEvent("newLib");
        while (ie.MoveNext())
            yield return ie.Current;

        yield return null;
    }

    /// <summary>
    /// Maps a unit ID to a sort value. The remove-card ID gives 0 and a unit without data gives
    /// 999999. For "ID", "Seniority" and "Level" the result is unitID + 1, e.g. 5 gives 6. For
    /// "UnitElem" it is the property + 1, e.g. 2 gives 3. For any other key it is 999999 minus
    /// (property + 1), e.g. 40 gives 999958, so larger values give smaller results.
    /// </summary>
    int GetSortIndex(int unitID)
    {
        int index = -1;
        if (unitID == UnitCard.REMOVE_CARD_ID) //remove card
            index = 999999;
        else
        {
            bool secondaryOrder = (sortingKey.Equals("ID") || sortingKey.Equals("Seniority") || sortingKey.Equals("Level"));
            if (secondaryOrder)
                index = unitID;
            else
            {
                UnitDataObject ud = ClientData.GetUnitData(unitID);
                if (ud == null)
                {
                    Debug.LogWarning(unitID + " !!!!!!!");
                    return 999999;
                }
                index = ud.GetPropertyByStr(sortingKey);
            }
            ++index; // 防沒1

            if (sortingKey == "UnitElem" || secondaryOrder) //優先找卡比較有意義
                index = 999999 - index;

        }


        return 999999 - index;
    }

    public void clearList()
    {
        isAddingCard = false;
    }

    /// <summary>
    /// Parents the object under the grid, resets its local transform, activates it and returns the
    /// same object.
    /// </summary>
    public GameObject InitialCard(GameObject go)
    {
        TheGrid.AddChild(go.transform);
        MiscUtilities.ResetLocalTransformation(go.transform);
        go.SetActive(true);
        return go;
    }

    public void OpenUnitDetailPage(int id)
    {
        // Looks up the detail page by URL; the unit is set up in full detail only when that page
        // carries a UnitDetailPage.
        UIFramePage happyPage = UIFrameManager.GetPageFromURL("/unitdetailpage/");
        UnitDetailPage unitPage = happyPage.GetComponent<UnitDetailPage>();
        if (unitPage != null)
            unitPage.Setup(id, UnitCardType.fulldetail);
    }

    /// <summary>
    /// Rebuilds the unit cards for the current sortingKey; also the sorting page's callback once a
    /// new key is chosen.
    /// </summary>
    public void SortUnit()
    {
        //Sorting Key assign.
        InitialSortKey();

        if (sortKeyLabel != null)
            sortKeyLabel.text = sortCap;

        List<UnitLibraryObj> uLib = ClientData.instance.UserData.unitsLibrary;

        //sort
        IDList = ClientData.instance.SortUnitLibrary(sortingKey);

        sortedUnitIDLib.Clear();


        // Only IDs found in the user's library go into the shared sorted list, while the cards
        // below show every ID in IDList.
        for (int i = 0; i < IDList.Count; ++i)
        {
            if (uLib.Exists(delegate (UnitLibraryObj ulobj) { return ulobj.id == IDList[i]; }))
                sortedUnitIDLib.Add(IDList[i]);
        }

        //-------------------------------------
        //assign data
        int DataLength = IDList.Count;

        #region New UnitCard Arrange
        //prevent recycle scroll view auto-setup grid position
        TheGrid.AllItemCount = DataLength;
        TheGrid.Reposition();

        List<UIRecycleScrollViewItem> UCardList = TheGrid.GetChildList(true);
        TheScroll.movement = UIScrollView.Movement.Vertical;

        //add cards
        for (int i = 0; i < UCardList.Count; ++i) //SetInactive
            UCardList[i].gameObject.SetActive(false);

        // A new card is made while the pool is below 35 and not larger than the data; otherwise
        // the pooled card at index i is reused, and the loop stops once i passes the pool. With
        // 100 IDs and an empty pool, 35 cards are built and the other 65 are filled in by
        // OnUnitRecycleItemChange while scrolling.
        for (int i = 0; i < DataLength; ++i)
        {
            GameObject ucardObj = null;
            if (UCardList.Count < 35 && UCardList.Count <= DataLength)
            {
                GameObject obj = Resources.Load("UI/Prefab/NewUI/UnitCard") as GameObject;
                ucardObj = Instantiate(obj) as GameObject;
                UnitsCard uc = ucardObj.GetComponent<UnitsCard>();
                if (uc == null)
                {
                    Debug.LogWarning("!!!!!");
                }
                MiscUtilities.ResetLocalTransformation(uc.transform);
                SelectListPage.InitialCardSet(ucPrefab, ucardObj);

                ButtonController bc = ucardObj.GetComponent<ButtonController>();
                if (bc != null)
                {
                    bc.location = RootTabPage;
                }

                TheGrid.AddChild(ucardObj.transform);
                ucardObj.SetActive(true);
                MiscUtilities.ResetLocalTransformation(ucardObj.transform);
                TheGrid.Reposition();
                UCardList = TheGrid.GetChildList(false);
            }
            else if (i < UCardList.Count)
            {
                ucardObj = UCardList[i].gameObject;
                ucardObj.SetActive(true);
                MiscUtilities.ResetLocalTransformation(ucardObj.transform);
            }
            else
                break;

            ucardObj.SetActive(false);
            // Zero-padded to six digits, e.g. index 7 becomes "000007", so the names compare as
            // strings in index order.
            string name = string.Format("{0:000000}", i);
            ucardObj.name = name;
            UnitsCard uCard = ucardObj.GetComponent<UnitsCard>();
            if (uCard == null)
            {
                Debug.LogWarning("!!!!!");
            }
            uCard.parent = this;
            // The last argument is true when the user's library has no entry with this unit ID.
            uCard.setOnlyHead(IDList[i], true, true, !uLib.Exists(delegate (UnitLibraryObj ulobj) { return ulobj.id == IDList[i]; }));
            uCard.isMultiChose = false;
            uCard.btnController = cardBehavior;
            uCard.OpenLimit(false);
            ucardObj.SetActive(true);
        }
        // Assigned after the first layout so scrolling refills pooled cards from IDList.
        TheGrid.onDragChangeItem = OnUnitRecycleItemChange;
        TheGrid.Reposition();
        #endregion

        if (TheScroll != null)
            TheScroll.ResetPosition();
    }

    System.Collections.IEnumerator ResetUnitCardScroll()
    {
        // Waits for the end of the frame and then 0.1 seconds before resetting the scroll
        // position.
        yield return new WaitForEndOfFrame();
        yield return new WaitForSeconds(0.1f);
        if (TheScroll != null)
            TheScroll.ResetPosition();
    }

    /// <summary>
    /// Called by the grid to refill a pooled item with the skill at index; once index is past the
    /// list it returns false and leaves the item unchanged.
    /// </summary>
    bool OnSkillRecycleItemChange(int index, UIRecycleScrollViewItem item)
    {
        int DataLength = skillIDList.Count;
        
        if (index < DataLength)
        {
            item.gameObject.SetActive(true);
            StuffsCard sc = item.GetComponent<StuffsCard>();
            sc.Setup(skillIDList[index], StuffCardType.OnlyIcon, true);
            // The selected skill stays highlighted when its card is recycled, and ActiveSelectCard
            // follows it to the new item.
            bool Selected = SelectSkillID == skillIDList[index];
            sc.SelectCard(Selected);
            if (Selected)
                ActiveSelectCard = item.gameObject;
            return true;
        }

        return false;
    }
    /// <summary>
    /// Refills a pooled unit card from IDList the same way SortUnit does, except it passes false as
    /// setOnlyHead's second argument.
    /// </summary>
    bool OnUnitRecycleItemChange(int index, UIRecycleScrollViewItem item)
    {
        int DataLength = IDList.Count;
        if (index < DataLength)
        {
            item.gameObject.SetActive(true);
            List<UnitLibraryObj> uLib = ClientData.instance.UserData.unitsLibrary;
            UnitsCard uCard = item.GetComponent<UnitsCard>();
            if (uCard == null)
            {
                Debug.LogWarning("!!!!!");
            }
            uCard.parent = this;
            uCard.setOnlyHead(IDList[index], false, true, !uLib.Exists(delegate (UnitLibraryObj ulobj) { return ulobj.id == IDList[index]; }));
            uCard.isMultiChose = false;
            uCard.btnController = cardBehavior;
            uCard.OpenLimit(false);
            return true;
        }

        return false;
    }

    public void SortingSkill()
    {   
        // Same gate as CycleSortingKey, but SortSkill is the callback for the new key.
        if ((sortBtn == null)||(!sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL)))
            return;
        BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, SortSkill);
        sortBtn.OnIconClick();
    }

    private void SortSkill()
    {
        if (TheScroll != null)
            TheScroll.ResetPosition();

        //Sorting Key assign.
        if (string.IsNullOrEmpty(sortingKey))
            InitialSortKey();

        // Ascending by BackpackPage.GetSkillSortIdx for the current key.
        skillIDList.Sort(delegate (int x, int y) { return BackpackPage.GetSkillSortIdx(x, sortingKey).CompareTo(BackpackPage.GetSkillSortIdx(y, sortingKey)); });

        int DataLength = skillIDList.Count;

        //prevent recycle scroll view auto-setup grid position
        TheGrid.AllItemCount = DataLength;
        TheGrid.Reposition();

        List<UIRecycleScrollViewItem> SCardList = TheGrid.GetChildList(true);
        TheScroll.movement = UIScrollView.Movement.Vertical;

        //add cards
        for (int i = 0; i < SCardList.Count; ++i) //SetInactive
            SCardList[i].gameObject.SetActive(false);

        // Same pooling as SortUnit with a cap of 25 cards: create while under the cap, else reuse
        // the card at index i, else stop.
        for (int i = 0; i < skillIDList.Count; ++i)
        {
            GameObject scObj = null;
            if (SCardList.Count < 25 && SCardList.Count <= DataLength)
            {
                scObj = Instantiate(scPrefab) as GameObject;
                TheGrid.AddChild(scObj.transform);
                InitialCard(scObj);
                TheGrid.Reposition();
                SCardList = TheGrid.GetChildList(false);
            }
            else if (i < SCardList.Count) //SetActive
            {
                scObj = SCardList[i].gameObject;
                scObj.SetActive(true);
                MiscUtilities.ResetLocalTransformation(scObj.transform);
                TheGrid.Reposition();
            }
            else
                break;
            StuffsCard sCard = scObj.GetComponent<StuffsCard>();
            sCard.Setup(skillIDList[i], StuffCardType.OnlyIcon, true);
            sCard.SelectCard(false);
            // Keeps the previously selected skill highlighted after a re-sort.
            bool Selected = (SelectSkillID == skillIDList[i]);
            sCard.SelectCard(Selected);
            if (Selected)
                ActiveSelectCard = scObj;
        }
        
        TheGrid.onDragChangeItem = OnSkillRecycleItemChange;
        if (sortKeyLabel != null)
            sortKeyLabel.text = sortCap;

        TheGrid.Reposition();

        if (TheScroll != null)
            TheScroll.ResetPosition();
    }
}
