/*
 * Shows a recycled, sortable and filterable grid of the player's units. From it the player can
 * pick one unit, multi-select units to lock, dismiss or use an item on, or place a single pick
 * into the GVE or GVG knight team being edited. Opening runs Open, which resets the selection,
 * reads mode flags from the page URL and calls PreOpen. PreOpen seeds the rarity and element
 * filters once and starts AddCardsCoroutine, which shows the connecting page around SortUnit.
 * SortUnit builds IDList from the shared sort and filter, drops the origin unit and current team
 * members, and fills the grid, with OnRecycleItemChange rebinding items while scrolling.
 * Multi-select actions keep their cards in selectUnits, which clearList empties on close.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

public class SelectKnightListPage : UIFramePage
{
    public delegate bool Filter(int unitID);

    public GameObject CardPrefab;
    public SwitchContentPage RightPage;

    public UnitsCard LightTargetCard;

    /// <summary>
    /// When true, cards toggle in and out of selectUnits through SelectUnitIDs; when false,
    /// InitialListCard gives each card cardBehavior as its button controller instead.
    /// </summary>
    [SerializeField]
    public bool multipleChecked;
    public List<UnitsCard> selectUnits;
    /// <summary>
    /// Unit being replaced, set by SetSwitchTarget; SortUnit leaves this ID out of the list. Stays
    /// -1 until SetSwitchTarget runs.
    /// </summary>
    [SerializeField]
    public int originUnitID = -1;

    private List<UnitsCard> listCard;
    private List<ItemCard> itemCards;

    /// <summary>
    /// The item that BreakingLimit spends on the single selected unit, also named in the
    /// confirmation text.
    /// </summary>
    public int itemID = -1; // usekeypage only

    public ButtonController cardBehavior;
    public ButtonController backButton;
    public ButtonController UnitRemoveButton;

    public UIGrid TeammateGrid;
    public UIScrollView ItemScroll;
    public UIGrid ItemGrid;

    public GameObject itemCardPrefab;

    /// <summary>
    /// Team slot that SelectUnit writes to; an index at or past the team list's count means the
    /// pick is appended.
    /// </summary>
    public int teamIdx = 0;
    public EditKnightTeamPage.editMode editMode;
    private EditKnightTeamPage editTeamParent;

    public ButtonController sortBtn;
    public UILabel sortKeyLabel;
    /// <summary>
    /// Shared by all instances; Open only creates it when it is still null.
    /// </summary>
    public static List<int> sortedUnitID;

    /// <summary>
    /// Set in Open from the page URL and passed to every bound card, so it shows its lock mark, KP
    /// label or limit display.
    /// </summary>
    private bool showLocker;
    private bool showKP;
    private bool showLimit;

    public UILabel emptyLabel;

    public UIRecycleScrollView TheScroll;
    public UIRecycleGrid TheGrid;
    /// <summary>
    /// Sorted, filtered unit IDs behind the grid; entry i is the unit bound to recycle item i.
    /// </summary>
    private List<int> IDList;
    public Filter FilteUnits;

    /// <summary>
    /// Stay null until PreOpen fills them with every rarity 1 to 5 and every Unit.Element value;
    /// FilterUpdate replaces them.
    /// </summary>
    private List<int> rares = null;
    private List<int> elems = null;
    private bool noShowMaxLv = false;

    [SerializeField] FilterBtnState fbState = null;
    /// <summary>
    /// Keeps a second AddCardsCoroutine from sorting while one is pending; clearList resets it.
    /// </summary>
    bool isAddingCard = false;

    private void Start()
    {
        InitialSortKey();
    }

    void Update() { }

    /// <summary>
    /// Fills the sort key only when it is empty, so a key picked on the sorting page survives
    /// reopening; the label gets its caption after RefreshSortCap.
    /// </summary>
    private void InitialSortKey()
    {
        if (string.IsNullOrEmpty(sortingKey))
        {
            sortingKey = UserDataObject.PropStrReset();
            RefreshSortCap();
            if (sortKeyLabel != null)
                sortKeyLabel.text = sortCap;
        }
    }

    void ControlEmptyLabelVisible(bool visible)
    {
        if (emptyLabel != null)
        {
            emptyLabel.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Prepares each opening: a fresh selection list, the right-hand page opened at its team/
    /// subpath, and the parent team page found through the back button's target URL.
    /// </summary>
    public void Open()
    {

        selectUnits = new List<UnitsCard>();

        if (RightPage != null)
            UIFrameManager.GoURL(RightPage.URL + "team/");

        if (sortedUnitID == null)
            sortedUnitID = new List<int>();
        if (listCard == null)
            listCard = new List<UnitsCard>();


        if (backButton != null)
        {
            UIFramePage page = UIFrameManager.GetPageFromURL(backButton.goURL);
            editTeamParent = page.GetComponent<EditKnightTeamPage>();
        }

        // The mode comes from URL substrings; several flags can be true if the URL contains more
        // than one of them.
        showLocker = this.URL.Contains("/lockedunitspage");
        showKP = this.URL.Contains("/dismissunitpage");
        showLimit = this.URL.Contains("/usekeypage");


        // Runs last because it needs listCard and the mode flags set above.
        PreOpen();

    }

    /// <summary>
    /// Also called at the end of Dismissing to rebuild the list after units are gone.
    /// </summary>
    public void PreOpen()
    {
        listCard.Clear();

        List<int> selectedUnitIDs = new List<int>();

        // The filters are seeded only the first time; later calls keep what FilterUpdate set.
        // fbState gets the full counts to compare against later filters.
        if (rares == null)
        {
            rares = new List<int>()
            {
                1,
                2,
                3,
                4,
                5,
            };

            if (fbState != null)
                fbState.SetInitRareCount(rares.Count);
        }

        if (elems == null)
        {
            elems = new List<int>();

            // Every Unit.Element value is added, so all elements start selected.
            Array values = Enum.GetValues(typeof(Unit.Element));
            for (int i = 0; i < values.Length; i++)
            {
                int val = (int)values.GetValue(i);
                elems.Add(val);
            }

            if (fbState != null)
                fbState.SetInitTypeCount(elems.Count);
        }

        // The rebuild goes through AddCardsCoroutine, so the connecting page appears for a frame
        // before SortUnit runs.
        CoroutineHub.GetInstance().StopCoroutine("AddCardsCoroutine");
        CoroutineHub.GetInstance().StartCoroutine(this.AddCardsCoroutine(selectedUnitIDs, sorted: true));

        // Only the item-use page shows the item icon row.
        if (showLimit)
        {
            CoroutineHub.GetInstance().StopCoroutine("ShowItemList");
            CoroutineHub.GetInstance().StartCoroutine(ShowItemList());
        }
    }

    public override void OnOpen(string[] param)
    {
        // Open runs before base.OnOpen, so the list is already being built when the base page
        // opens.
        Open();
        base.OnOpen(param);
    }

    /// <summary>
    /// Closes the right-hand page, forgets the highlighted card, and empties the selection and the
    /// item cards.
    /// </summary>
    public override void OnClose()
    {
        if (RightPage != null)
            UIFrameManager.CloseURL(RightPage.URL);

        LightTargetCard = null;

        clearList();
        base.OnClose();
    }

    // About sorting
    public void OpenFilterPage()
    {
        // Hands the current filters to the filter page, with FilterUpdate as the callback that
        // receives the new ones.
        BaseLobbyMode.instance.OpenFilterPage(rares, elems, noShowMaxLv, false, FilterUpdate);
        UIFrameManager.GoURL("/filterpage/unit");
    }

    /// <summary>
    /// Takes the new lists by reference. fbState compares their counts with the initial ones to
    /// show whether filtering is active. The list is then rebuilt directly, without the connecting
    /// page.
    /// </summary>
    void FilterUpdate(List<int> newRares, List<int> newValues, bool newNoShowLv, bool newNoShowNotHave)
    {
        rares = newRares;
        elems = newValues;

        noShowMaxLv = newNoShowLv;

        FilterValue fv = new FilterValue();
        fv.rareCount = rares.Count;
        fv.typeCount = elems.Count;
        fv.notShowLv = noShowMaxLv;
        fbState.CheckFiltering(fv);

        SortUnit();
    }

    IEnumerator AddCardsCoroutine(List<int> list, bool sorted = false)
    {
        // A request made while a sort is pending is dropped with a warning.
        if (isAddingCard)
        {
            Debug.LogWarning("!!!!!!!!!!!!!!!!!");
            yield break;
        }

        isAddingCard = true;
        BaseLobbyMode.instance.OpenConnectingPage();
        // The one-frame wait lets the connecting page show before SortUnit runs in the same call.
        yield return null;
        SortUnit();
        isAddingCard = false;
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    /// <summary>
    /// Returns the IDs from IDList that have no card in BaseLobbyMode's unitCards, in input order;
    /// duplicate inputs stay duplicated. Example: input [3, 7] where only unit 3 has a card returns
    /// [7].
    /// </summary>
    public static List<int> CheckNeedCreate(List<int> IDList)
    {
        List<int> tList = new List<int>();
        for (int i = 0; i < IDList.Count; i++)
        {
            bool hasItem =
                BaseLobbyMode.instance.unitCards.Exists(
                    delegate (UnitsCard x) { return (x.unitID == IDList[i]); }
                );

            if (!hasItem)
            {
                tList.Add(IDList[i]);
            }
        }
        return tList;
    }


    /// <summary>
    /// Links a card to its owner page, which is the prefab card's parent if it has one and this
    /// page otherwise. In single-pick mode it also gives the card cardBehavior.
    /// </summary>
    private void InitialListCard(UnitsCard uc)
    {
        UnitsCard uc_o = CardPrefab.GetComponent<UnitsCard>();
        if (uc_o != null && uc_o.parent != null)
            uc.parent = uc_o.parent;
        else
            uc.parent = this;

        uc.isMultiChose = multipleChecked;
        if (!multipleChecked)
            uc.btnController = cardBehavior;
    }

    /// <summary>
    /// Reuses the existing card for the ID from BaseLobbyMode's unitCards instead of creating one,
    /// copies the prefab's click setup onto it and moves it under TheGrid. Returns null with a
    /// warning when no card has that ID.
    /// </summary>
    private UnitsCard AddCard(int id, bool isTeammateGrid, string customName = null)
    {
        UnitsCard temp = BaseLobbyMode.instance.unitCards.Find
        (
         delegate (UnitsCard uc)
         {
             return (uc.unitID == id);
         }
        );

        GameObject card = temp != null ? temp.gameObject : null;
        if (card == null)
        {
            Debug.LogWarning("Card id " + id + " not found");
            return null;
        }

        InitialCardSet(CardPrefab, card);
        if (!string.IsNullOrEmpty(customName))
            card.name = customName;

        listCard.Add(temp);
        TheGrid.AddChild(temp.transform, false);
        MiscUtilities.ResetLocalTransformation(temp.transform);
        card.SetActive(true);

        return temp;
    }

    private void ResetScrollView()
    {
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    /// <summary>
    /// Builds the item icon row the first time and refreshes it on later calls. Returns at once if
    /// either the scroll or the grid is unassigned.
    /// </summary>
    IEnumerator ShowItemList()
    {
        if (ItemScroll == null || ItemGrid == null)
            yield break;

        if (itemCards == null)
        {
            itemCards = new List<ItemCard>();
        }

        ItemScroll.ResetPosition();

        // The item cards are created once while the page is open and set up again on later calls,
        // so their owned counts stay current; clearList destroys them.
        if (itemCards.Count > 0)
        {
            foreach (ItemCard shown in itemCards)
            {
                shown.Setup(shown.itemID, StuffCardType.OnlyIcon);
            }
            yield break;
        }
        // Three cards, for item IDs 19, 20 and 21. A prefab without an ItemCard ends the loop,
        // leaving any earlier cards in place.
        for (int i = 19; i <= 21; i++)
        {
            GameObject temp = UnityEngine.Object.Instantiate(itemCardPrefab) as GameObject;

            ItemCard card = temp.GetComponent<ItemCard>();
            if (card == null)
            {
                Debug.LogWarning("!!!????");
                yield break;
            }
            card.Setup(i, StuffCardType.OnlyIcon);
            itemCards.Add(card);

            ItemGrid.AddChild(temp.transform, false);
            MiscUtilities.ResetLocalTransformation(temp.transform);
            temp.SetActive(true);
        }
        // Repositions and resets again after the children are added, so the row lays out from its
        // start.
        ItemGrid.repositionNow = true;
        ItemScroll.ResetPosition();
    }

    /// <summary>
    /// Destroys the item cards so the next ShowItemList creates new ones. Expects selectUnits to
    /// exist, which Open ensures.
    /// </summary>
    public void clearList()
    {
        selectUnits.Clear();
        isAddingCard = false;

        if (itemCards != null)
        {
            foreach (ItemCard card in itemCards)
                Destroy(card.gameObject);

            itemCards.Clear();
        }
    }

    /// <summary>
    /// Hides every direct child of the grid without destroying it; a null grid is ignored.
    /// </summary>
    void CloseAllObjAtGrid(UIGrid tGrid)
    {
        if (tGrid == null)
            return;

        foreach (Transform item in tGrid.transform)
        {
            item.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Called before the page opens to set which unit and slot are being replaced, and whether
    /// SelectUnit edits the GVE or the GVG team.
    /// </summary>
    public void SetSwitchTarget(int targetID, int targetTeamIdx, EditKnightTeamPage.editMode newEditMode)
    {
        originUnitID = targetID;
        teamIdx = targetTeamIdx;
        editMode = newEditMode;
    }

    /// <summary>
    /// Toggles a card in the multi-selection: a card already present is unhighlighted and removed,
    /// otherwise it is highlighted and added, so a card appears at most once. The OK sound plays
    /// even when the call is rejected.
    /// </summary>
    public void SelectUnitIDs(UnitsCard target)
    {
        ButtonSFX.ins.Ok();

        if (target == null)
        {
            Debug.LogError("card miss.");
            return;
        }

        if (!multipleChecked)
        {
            Debug.LogWarning("not multiple checked");
            return;
        }

        if (selectUnits.Exists(x => (x == target)))
        {
            target.SelectCard(false);
            selectUnits.Remove(target);
        }
        else
        {
            target.SelectCard(true);
            selectUnits.Add(target);
        }
    }

    public void SelectRaidUnit(UnitsCard target)
    {
    }

    /// <summary>
    /// Sums KP by looking up each selected card's ID in the user's units; IDs with no unit object
    /// add nothing. Example: two selected units with KP 3 and 5 give 8.
    /// </summary>
    int GetSelectKP()
    {
        int kp = 0;
        foreach (var unitCard in selectUnits)
        {
            UnitObject unit = System.Array.Find(ClientData.instance.UserData.units.ToArray(), uo => unitCard.unitID == uo.id);
            if (unit == null)
            {
                continue;
            }

            kp += unit.GetKP();
        }
        return kp;
    }

    public void DismissAll()
    {
        // A total below 1, which includes an empty selection, shows an error instead of the
        // confirmation.
        if (GetSelectKP() < 1)
        {
            ButtonSFX.ins.Cancel();
            BaseLobbyMode.instance.OpenMsg(
                Caption.Get("Error"),
                Caption.Get("DismissUnit") + Caption.Get("error_NumCantBeZero"), null);
            return;
        }

        ButtonSFX.ins.Ok();
        // OK on this first confirmation goes to AcceptDismiss, which opens a second confirmation;
        // cancel does nothing.
        BaseLobbyMode.instance.OpenMsg
        (
         LanguageLoader.GetInstance().GetCaption("TeamDismissTitle"),
         LanguageLoader.GetInstance().GetCaption("TeamDismissCaption") + "\n" + Caption.Get("TeamDismissReward", GetSelectKP().ToString(), "缘分币"),
         AcceptDismiss,
         (GameObject go) => { return; }
        );
    }

    /// <summary>
    /// Starting by name after stopping by name means a repeated accept restarts the coroutine
    /// instead of running two copies.
    /// </summary>
    void AcceptDismiss(GameObject o)
    {
        StopCoroutine("AcceptingDismiss");
        StartCoroutine("AcceptingDismiss");
    }

    IEnumerator AcceptingDismiss()
    {
        // Waits 0.3 seconds before the second and final confirmation; only its OK starts
        // Dismissing.
        yield return new WaitForSeconds(0.3f);
        BaseLobbyMode.instance.OpenMsg
        (
         LanguageLoader.GetInstance().GetCaption("TeamDismissTitle"),
         LanguageLoader.GetInstance().GetCaption("TeamDismissDoubleCaption") + "\n" + Caption.Get("TeamDismissReward", GetSelectKP().ToString(), "缘分币"),
         (GameObject go) => 
        {
            StopCoroutine("Dismissing");
            StartCoroutine("Dismissing");
            return;
        },
         (GameObject go) => { return; }
        );
    }

    /// <summary>
    /// Hides the selected cards at once and sends all their IDs in one DismissUnits call. It then
    /// refreshes user data and teammates, clears the selection and rebuilds the list with PreOpen.
    /// Nested enumerators are stepped by hand, so this coroutine waits for each one to finish.
    /// </summary>
    IEnumerator Dismissing()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        List<int> unitIDArr = new List<int>();
        foreach (UnitsCard unit in selectUnits)
        {
            // server data
            unitIDArr.Add(unit.unitID);

            // client data
            unit.gameObject.SetActive(false);
        }

        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject response = new ServerResponseObject();

        {
            param.Add("unitIDArr", unitIDArr);
            IEnumerator call = ServerUtil.RESTCall("DismissUnits", param, response);
            while (call.MoveNext())
                yield return call.Current;
        }

        IEnumerator update = BaseLobbyMode.instance.UpdateUserData(false);
        while (update.MoveNext())
            yield return update.Current;

        // update team mates
        BaseLobbyMode.instance.RefreshTeammates();

        // reset selection
        foreach (UnitsCard uc in selectUnits)
        {
            uc.SelectCard(false);
        }
        selectUnits.Clear();

        BaseLobbyMode.instance.CloseConnectingPage();

        PreOpen();
    }

    public void LockedAll()
    {
        LockUnits(true);
    }

    public void UnlockedAll()
    {
        LockUnits(false);
    }

    /// <summary>
    /// Cards are marked and unhighlighted before the server call. selectUnits is cleared only in
    /// the callback given to lockedunits, so it still holds the cards while that request runs.
    /// </summary>
    void LockUnits(bool locked)
    {
        // lock all selected unit at page
        List<int> selected = new List<int>();
        foreach (UnitsCard uc in selectUnits)
        {
            selected.Add(uc.unitID);

            uc.LockThisCard(locked);
            uc.SelectCard(false);
        }

        StopCoroutine("lockedunits");
        StartCoroutine(BaseLobbyMode.instance.lockedunits(selected, locked, () =>
        {
            // reset selection
            selectUnits.Clear();
        }));
    }

    /// <summary>
    /// Sends the special remove ID through SelectUnit; since that ID is not in the team, the slot
    /// at teamIdx is removed.
    /// </summary>
    public void RemoveFromTeam()
    {
        SelectUnit(UnitsCard.REMOVE_CARD_ID);
    }

    /// <summary>
    /// Edits the GVE or GVG team list from UserData, picked by editMode, and clicks backButton only
    /// when something changed. Does nothing without a backButton or a team list.
    /// </summary>
    public void SelectUnit(int unitID)
    {
        if (backButton == null)
            return;

        bool updated = false;
        List<int> teamList = new List<int>();

        if (editMode == EditKnightTeamPage.editMode.GVE)
            teamList = ClientData.instance.UserData.GetKnightGVETeamList(-1);
        else
            teamList = ClientData.instance.UserData.GetKnightGVGTeamList(-1);

        if (teamList == null)
            return;

        bool sameUnitDifRare = false;
        {
            // Finds the slot already holding this unit, or one holding a unit with the same name.
            // The same-name case sets sameUnitDifRare, so that slot takes the new unitID.
            int replaceIdx = -1;
            UnitDataObject udo = ClientData.GetUnitData(unitID);
            if (udo != null)
            {
                replaceIdx = teamList.FindIndex(i =>
                {
                    if (unitID == i)
                    {
                        sameUnitDifRare = false;
                        return true;
                    }

                    UnitDataObject u_udo = ClientData.GetUnitData(i);
                    if (u_udo == null || string.IsNullOrEmpty(u_udo.name))
                    {
                        return false;
                    }
                    if (u_udo.name.Equals(udo.name))
                    {
                        sameUnitDifRare = true;
                        return true;
                    }
                    return false;
                });
            }

            // Unit not in the team: the remove ID removes the slot at teamIdx; a teamIdx past the
            // end appends unless a member has the same name; otherwise the slot at teamIdx is
            // overwritten.
            if (replaceIdx < 0)
            {
                if (unitID == UnitsCard.REMOVE_CARD_ID)
                {
                    updated = RemoveFromIdx(teamIdx);
                }
                else
                {
                    if (teamIdx >= teamList.Count)
                    {
                        // check monster name dunplicated
                        string monsterName = udo != null ? udo.name : null;
                        bool dup = false;
                        foreach (int i in teamList)
                        {
                            UnitDataObject memberUdo = ClientData.GetUnitData(i);
                            if (memberUdo != null && memberUdo.name != null && memberUdo.name.Equals(monsterName))
                            {
                                dup = true;
                                break;
                            }
                        }

                        if (!dup)
                        {
                            teamList.Add(unitID);
                            updated = true;
                        }
                        else
                        {
                            // The duplicate warning names the unit through its unit_ caption.
                            string unitName = Caption.Get("unit_" + unitID);
                            BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), Caption.Get("error_UnitNameDuplicate", unitName), null);
                        }
                    }
                    else
                    {
                        teamList[teamIdx] = unitID;
                        updated = true;
                    }
                }
            }
            else if (teamIdx != replaceIdx)
            {
                if (teamIdx >= teamList.Count)
                {
                    if (sameUnitDifRare)
                    {
                        teamList[replaceIdx] = unitID;
                    }
                    // Appends the existing entry first, then removes the original slot through
                    // RemoveFromIdx, whose result decides whether the page goes back.
                    teamList.Add(teamList[replaceIdx]);
                    updated = RemoveFromIdx(replaceIdx);
                }
                else
                {
                    if (sameUnitDifRare)
                    {
                        teamList[replaceIdx] = unitID;
                    }

                    int t = teamList[teamIdx];
                    teamList[teamIdx] = teamList[replaceIdx];
                    teamList[replaceIdx] = t;
                    updated = true;
                }
            }
            else if (replaceIdx == teamIdx)
            {
                if (sameUnitDifRare)
                {
                    teamList[teamIdx] = unitID;
                    updated = true;
                }
            }
        }

        if (updated)
        {
            backButton.OnIconClick();
        }
    }

    /// <summary>
    /// Single selection: unhighlights earlier picks, keeps only this card and makes sure its
    /// selector is visible.
    /// </summary>
    public void SelectUnit(UnitsCard unitsCard)
    {
        Debug.Log("Select unit unitsCard");
        foreach (UnitsCard uc in selectUnits)
        {
            uc.SelectCard(false);
        }
        selectUnits.Clear();
        selectUnits.Add(unitsCard);
        unitsCard.SelectCard(true);
        if (!unitsCard.selector.gameObject.activeSelf)
        {
            unitsCard.selector.gameObject.SetActive(true);
        }
    }


    /// <summary>
    /// Won't empty the team: with one member it warns and returns false. An idx at or past the
    /// count returns false with no change.
    /// </summary>
    public bool RemoveFromIdx(int idx)
    {

        List<int> teamList = new List<int>();
        if (editMode == EditKnightTeamPage.editMode.GVE)
            teamList = ClientData.instance.UserData.GetKnightGVETeamList(-1);
        else
            teamList = ClientData.instance.UserData.GetKnightGVGTeamList(-1);

        if (teamList == null || teamList.Count <= 0)
        {
            return false;
        }

        if (teamList.Count == 1)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), Caption.Get("TeamSizeCanNotBeZero"), null);
        }
        else if (idx < teamList.Count)
        {
            teamList.RemoveAt(idx);
            return true;
        }
        return false;
    }


    /// <summary>
    /// Opens the sorting page only when sortBtn points to it, passing SortUnit as the callback to
    /// run with the new key.
    /// </summary>
    public void Sorting()
    {
        if (sortBtn == null || !sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL))
            return;

        BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, SortUnit);
        sortBtn.OnIconClick();
    }

    public void SortUnit()
    {
        // Makes sure a sort key exists before the label and the sort read it.
        InitialSortKey();

        if (sortKeyLabel != null)
            sortKeyLabel.text = sortCap;

        IDList = ClientData.instance.SortUnit(sortingKey, editMode: editMode);
        // Sorts first, then filters by rarity, element and the hide-max-level flag.
        IDList = ClientData.instance.FilterUnits(IDList, rares, elems, noShowMaxLv);

        List<int> existsUnits = new List<int>();
        // In GVG mode, members of all GVG teams are excluded, not just the one being edited.
        if (editMode == EditKnightTeamPage.editMode.GVE)
            existsUnits = ClientData.instance.UserData.GetKnightGVETeamList(-1);
        else
            existsUnits = ClientData.instance.UserData.GetKnightGVGTeamAllList();
        // Removing while walking forward needs i-- so the entry that shifts into slot i is still
        // checked.
        for (int i = 0; i < IDList.Count; i++)
        {
            if (IDList[i] == originUnitID)
            {
                IDList.RemoveAt(i);
                i--;
            }
            else if (existsUnits.Contains(IDList[i]))
            {
                IDList.RemoveAt(i);
                i--;
            }
        }

        int cnt = IDList.Count;
        // Tells the recycle grid how many rows exist in total, even though it holds fewer objects.
        TheGrid.AllItemCount = cnt;
        TheGrid.Reposition();

        List<UIRecycleScrollViewItem> childs = TheGrid.GetChildList(true);
        TheScroll.movement = UIScrollView.Movement.Vertical;
        for (int i = 0; i < childs.Count; i++)
        {
            childs[i].gameObject.SetActive(false);
        }
        for (int i = 0; i < cnt; i++)
        {
            GameObject go = null;
            // Loads and adds new card objects only while the grid has fewer than 40 items and no
            // more than cnt. Beyond that it reuses existing items by index and stops once i passes
            // them. Example: an empty grid with cnt 50 creates 40 cards and breaks at i = 40.
            if (childs.Count < 40 && childs.Count <= cnt)
            {
                GameObject prefab = Resources.Load("UI/Prefab/NewUI/UnitCard") as GameObject;
                go = UnityEngine.Object.Instantiate(prefab) as GameObject;
                InitialCardSet(CardPrefab, go);
                TheGrid.AddChild(go.transform);
                go.SetActive(true);
                MiscUtilities.ResetLocalTransformation(go.transform);
                TheGrid.Reposition();
                childs = TheGrid.GetChildList(false);
            }
            else if (i < childs.Count)
            {
                go = childs[i].gameObject;
                go.SetActive(true);
                MiscUtilities.ResetLocalTransformation(go.transform);
            }
            else
            {
                break;
            }
            // The card stays hidden while it is renamed and bound, and is shown again at the end.
            go.SetActive(false);
            // Index 7 gives the name 000007, so text order of the names matches index order.
            string value = string.Format("{0:000000}", i);
            go.name = value;

            UnitsCard cardController = go.GetComponent<UnitsCard>();
            if (cardController == null) { Debug.LogWarning("!!!!!"); }

            InitialListCard(cardController);
            cardController.setOnlyHead(IDList[i], true, false, false);
            cardController.ShowLocked(showLocker);
            cardController.OpenKPLabel(showKP);
            cardController.OpenLimit(showLimit);
            // The leader tag needs the unit to be the user's leader and first in the team list;
            // other team members get the friend tag.
            if (ClientData.instance.UserData.GetLeader().id == IDList[i]
                 && existsUnits.Count > 0 && existsUnits[0] == IDList[i])
            {
                cardController.OpenIdentitySprite(true, "leader");
            }
            else if (existsUnits.Contains(IDList[i]))
            {
                cardController.OpenIdentitySprite(true, "friend");
            }
            else
            {
                cardController.OpenIdentitySprite(false, string.Empty);
            }
            go.SetActive(true);
        }
        // Scrolling rebinds items through OnRecycleItemChange using the same IDList.
        TheGrid.onDragChangeItem = OnRecycleItemChange;
        TheGrid.Reposition();

        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }

        // The empty label shows only when no unit is left after sorting, filtering and exclusion.
        ControlEmptyLabelVisible(cnt <= 0);
    }

    /// <summary>
    /// Returns false for an index past IDList, so the grid knows no unit is there. Otherwise it
    /// binds the item like SortUnit, but takes the teammate tags from GetTeamList.
    /// </summary>
    bool OnRecycleItemChange(int index, UIRecycleScrollViewItem item)
    {
        int count = IDList.Count;
        if (index < count)
        {
            item.gameObject.SetActive(true);

            UnitsCard cardController = item.GetComponent<UnitsCard>();
            if (cardController == null) { Debug.LogWarning("!!!!!"); }

            InitialListCard(cardController);
            cardController.setOnlyHead(IDList[index], false, false, false);
            cardController.ShowLocked(showLocker);
            cardController.OpenKPLabel(showKP);
            cardController.OpenLimit(showLimit);
            var teamList = ClientData.instance.UserData.GetTeamList(-1);
            if (ClientData.instance.UserData.GetLeader().id == IDList[index]
                 && teamList.Count > 0 && teamList[0] == IDList[index])
            {
                cardController.OpenIdentitySprite(true, "leader");
            }
            else if (teamList.Contains(IDList[index]))
            {
                cardController.OpenIdentitySprite(true, "friend");
            }
            else
            {
                cardController.OpenIdentitySprite(false, string.Empty);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Smaller results come first. A key such as ID or Seniority ranks ascending, other property
    /// keys rank descending, and team members drop below zero. Example with key ID and unit 10: 11
    /// becomes 999988 and the result is 11; in the team it is -999988. A property of 50 gives
    /// 999948, or -51 in the team. The remove card gives 0, and an unknown unit gives 999999.
    /// </summary>
    int GetSortIndex(int unitID)
    {
        InitialSortKey();
        UserDataObject userData = ClientData.instance.UserData;

        List<int> teamList = new List<int>();
        if (editMode == EditKnightTeamPage.editMode.GVE)
            teamList = ClientData.instance.UserData.GetKnightGVETeamList(-1);
        else
            teamList = ClientData.instance.UserData.GetKnightGVGTeamList(-1);

        int ret = -1;

        if (unitID == UnitCard.REMOVE_CARD_ID)
        {
            ret = 999999;
        }
        else
        {
            if (sortingKey.Equals("Seniority"))
            {
                ret = userData.units.FindIndex(delegate (UnitObject uo) { return uo.id == unitID; });
            }
            else if (sortingKey.Equals("ID"))
            {
                ret = unitID;
            }
            else
            {
                UnitObject unitObj = userData.GetUnitObjByID(unitID);
                if (unitObj == null)
                {
                    Debug.LogWarning(unitID + " !!!!!!!");
                    return 999999;
                }
                ret = unitObj.GetPropertyByStr(sortingKey);
            }

            ret += 1;

            if (sortingKey == "UnitElem" || sortingKey == "Seniority" || sortingKey == "ID")
            {
                ret = 999999 - ret;
            }

            if (teamList.Contains(unitID))
            {
                ret = 999999 + ret;
            }
        }
        return 999999 - ret;
    }

    /// <summary>
    /// Copies the click setup from refGO onto result: collider size and centre, a kinematic,
    /// gravity-free Rigidbody added when missing, the button's target URL and location, and the
    /// unit sprite's panel depth. Both objects need a UnitsCard with a unitSprite, since those
    /// lookups are not null-checked. Returns result.
    /// </summary>
    public static GameObject InitialCardSet(GameObject refGO, GameObject result)
    {
        BoxCollider refBC = refGO.GetComponent<BoxCollider>();
        if (refBC != null)
        {
            BoxCollider bc = result.GetComponent<BoxCollider>();
            if (bc == null)
            {
                bc = result.AddComponent<BoxCollider>();
            }
            bc.size = refBC.size;
            bc.center = refBC.center;

            Rigidbody rb = result.GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = result.AddComponent<Rigidbody>();
            }
            rb.isKinematic = true;
            rb.useGravity = false;
        }

        var refbtnCont = refGO.GetComponent<ButtonController>();
        if (refbtnCont != null)
        {
            ButtonController btnCont = result.GetComponent<ButtonController>();
            if (btnCont == null)
                btnCont = result.AddComponent<ButtonController>();

            btnCont.goURL = refbtnCont.goURL;
            btnCont.location = refbtnCont.location;
        }

        var refPanel = refGO.GetComponent<UnitsCard>().unitSprite.GetComponent<UIPanel>();
        var panel = result.GetComponent<UnitsCard>().unitSprite.GetComponent<UIPanel>();
        if (refPanel != null && panel != null)
        {
            panel.depth = refPanel.depth;
        }

        return result;
    }

    /// <summary>
    /// Needs exactly one selected unit, otherwise it warns. The confirmation names the unit and
    /// itemID, and its OK starts BreakingLimit.
    /// </summary>
    public void BreakUnitLimit()
    {
        if (selectUnits.Count != 1)
        {
            BaseLobbyMode.instance.OpenMsg
            (
             LanguageLoader.GetInstance().GetCaption("Warning"),
             Caption.Get("error_NoSelectUnit"), (GameObject go) => { return; }
            );
            return;
        }

        UnitsCard selectUnit = selectUnits[0];
        int selectUnitID = selectUnit.unitID;
        BaseLobbyMode.instance.OpenMsg
        (
         LanguageLoader.GetInstance().GetCaption("Warning"),
         Caption.Get("ConfirmItemUseToUnitMsg", Caption.Get("unit_" + selectUnitID), Caption.Get("Item_" + itemID)),
         (GameObject go) => { StartCoroutine(BreakingLimit()); },
         (GameObject go) => { return; }
        );
    }

    /// <summary>
    /// Uses one of itemID on the first selected unit, then goes back through backButton before
    /// closing the connecting page.
    /// </summary>
    IEnumerator BreakingLimit()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        UnitsCard selectUnit = selectUnits[0];
        int selectUnitID = selectUnit.unitID;

        IEnumerator use = BaseLobbyMode.instance.UseItem(itemID, 1, "use", selectUnitID);
        while (use.MoveNext())
            yield return use.Current;

        backButton.OnIconClick();
        BaseLobbyMode.instance.CloseConnectingPage();
    }
}
