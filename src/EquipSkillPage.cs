/*
 * Lets the user put skills into a unit's three skill slots, in one of two modes chosen by the
 * third URL segment. In "fixedunit" mode the unit is fixed and a grid of candidate skill cards is
 * shown. In "fixedskill" mode the skill is fixed and a recycled grid of units that can take it is
 * shown. A slot pick and a candidate pick together write the skill into that slot of the local
 * UnitObject, send all three slots to the server through CommitSkill, and then rebuild the list.
 * Sort and filter settings go through shared pages with callbacks, and the sort key is stored
 * through ClientFlag under a separate key for each mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public class EquipSkillPage : UIFramePage
{
    #region fixedUnit
    public GameObject UnitRoot;
    public int FixedSkillID;

    public UIRecycleScrollView unitScroll;
    public UIRecycleGrid unitGrid;
    public GameObject unitCardPrefab;
    /// <summary>
    /// The unit card highlighted in the unit list. Its highlight is removed when another unit is
    /// picked.
    /// </summary>
    internal UnitsCard ChangeUnitCard = null;
    #endregion

    #region fixedSkill
    public StuffsCard draggingSkillCard;

    public int FixedUnitID;
    public GameObject SkillRoot;

    public UIScrollView skillScroll;
    public UIGrid skillGrid;
    public GameObject skillCardPrefab;
    internal StuffsCard ChangeSkillCard = null;

    public UILabel TitleLabel;
    public UILabel UnitNameLabel;

    public List<StuffsCard> skillCards;
    /// <summary>
    /// The slot card currently highlighted. UpdateSkill redraws this card with the new skill ID, so
    /// it must be set before any update.
    /// </summary>
    public StuffsCard ChangeTarget = null;
    public bool isTypeSmall = false;
    #endregion

    public UILabel sortKeyLabel;

    public UILabel NonUnitTipLabel;
    public UILabel NonSkillTipLabel;

    #region FilterKeys
    private List<int> skillRares;
    private List<int> unitRares;

    private List<int> skillTypes;
    private List<int> unitElems;

    private bool noShowUnitMaxLv = false;
    private bool noShowSkillMaxLv = false;
    private bool noShowNotHave = false;
    #endregion

    #region Tool Buttons
    public GameObject menuButton;
    public GameObject backButton;
    #endregion

    public StuffsCard skillDetailPanel;
    /// <summary>
    /// Static, so the value is shared by every instance. Update counts how long a press lasts,
    /// forces a release after 10 seconds, and hides the detail panel whenever no press is active.
    /// </summary>
    public static bool isPress = false;
    public static float pressTime = 0f;

    #region PageInfo
    /// <summary>
    /// Stays empty until OnOpen gets a valid mode. While it is empty, both mode checks are false
    /// and most methods below do nothing.
    /// </summary>
    string ActivePage = string.Empty;
    static string sortSkillURL = "/sortingpage/skills";
    static string sortUnitURL = "/sortingpage/units";

    static string filterSkillURL = "/filterpage/skill";
    static string filterUnitURL = "/filterpage/unit";

    [SerializeField]
    private FilterBtnState fbState;
    #endregion

    #region fixedUnit
    List<int> unitIdList;
    List<UnitObject> unitObj;
    #endregion

    #region fixedSkill
    List<StuffsCard> skillList;

    /// <summary>
    /// -1 means no candidate unit or skill has been picked yet.
    /// </summary>
    internal int changeUnitID = -1;
    internal int changeSkillID = -1;
    private int skillElem = 0;
    /// <summary>
    /// The selected slot, 0 to 2, or -1 when none is selected. It is used as an index into
    /// skillCards.
    /// </summary>
    public int skillCardIdx = -1;
    private int skillInfoWordLimitCount = 33;
    /// <summary>
    /// Set by SetFixedUnit. It decides the button layout and which detail view GoBackUnitDetail
    /// opens.
    /// </summary>
    private bool bTeamMode = false;
    #endregion

    #region Overrides
    /// <summary>
    /// The key is named after what the list shows: fixedskill mode lists units, so it reads and
    /// writes "UnitSortKey". With no mode active the getter returns empty and the setter does
    /// nothing.
    /// </summary>
    internal override string sortingKey
    {
        get
        {
            if (isFixedSkill())
                return ClientFlag.GetStr("UnitSortKey");
            else if (isFixedUnit())
                return ClientFlag.GetStr("SkillSortKey");
            else return string.Empty;
        }
        set
        {
            if (isFixedSkill())
                ClientFlag.SetStr("UnitSortKey", value);
            else if (isFixedUnit())
                ClientFlag.SetStr("SkillSortKey", value);
        }
    }
    void Start()
    {
        skillElem = 0;
        InitialSortKey();
    }
    void Update()
    {
        if (isPress)
        {
            pressTime += Time.deltaTime;
        }
        if (pressTime > 10f)
        {
            isPress = false;
            pressTime = 0f;
        }
        if (skillDetailPanel != null && skillDetailPanel.gameObject.activeSelf && !isPress)
        {
            skillDetailPanel.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Sets "Seniority" only when no key is stored yet. With no mode active the setter ignores the
    /// value, so the key stays empty.
    /// </summary>
    private void InitialSortKey()
    {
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

    public bool isFixedUnit()
    {
        return ActivePage.Equals("fixedunit");
    }
    public bool isFixedSkill()
    {
        return ActivePage.Equals("fixedskill");
    }

    public override void OnOpen(string[] param)
    {
        UnitRoot.SetActive(false);
        SkillRoot.SetActive(false);

        // Index 2 of the path segments chooses the mode. A shorter array or any other value leaves
        // both roots hidden and builds no list.
        if (param.Length > 2)
        {
            if (param[2].Equals("fixedunit") || param[2].Equals("fixedskill"))
            {
                this.ActivePage = param[2];
                RefreshSortCap();
                openList();
            }
        }
        base.OnOpen(param);
    }

    /// <summary>
    /// Resets every selection to -1 so the next open starts with nothing picked. ActivePage and the
    /// filter lists keep their values.
    /// </summary>
    public override void OnClose()
    {
        UnitRoot.SetActive(false);
        SkillRoot.SetActive(false);
        clearList();

        FixedUnitID = -1;
        FixedSkillID = -1;
        changeUnitID = -1;
        changeSkillID = -1;
        skillCardIdx = -1;
        base.OnClose();
    }
    #endregion

    #region RelatedToButton
    /// <summary>
    /// In team mode the unit detail page is set up with fulldetail and only this page is closed.
    /// Otherwise it is set up with fullForTeam and opened at its forteam URL before this page
    /// closes.
    /// </summary>
    public void GoBackUnitDetail()
    {
        if (isFixedUnit())
        {
            UnitDetailPage pg
                = UIFrameManager.GetPageFromURL("/unitdetailpage/").GetComponent<UnitDetailPage>();
            if (bTeamMode)
            {
                pg.Setup(FixedUnitID, UnitCardType.fulldetail, false, null, string.Empty);
                UIFrameManager.CloseURL(URL);
            }
            else
            {
                pg.Setup(FixedUnitID, UnitCardType.fullForTeam, false, null, string.Empty);
                UIFrameManager.GoURL("/unitdetailpage/forteam/");
                UIFrameManager.CloseURL(URL);
            }
        }
        else if (isFixedSkill())
        {
            UIFrameManager.GoURL("/backpackpage/");
            UIFrameManager.CloseURL(URL);
        }
    }

    /// <summary>
    /// The tab's object name must be "Elem_" followed by an integer, so "Elem_3" sets the element
    /// filter to 3. Any other suffix makes int.Parse throw. A value of -1 turns the element filter
    /// off in RefreshSkillList.
    /// </summary>
    public void SetSkillElem(GameObject tab)
    {
        string name = tab.name.Substring("Elem_".Length);
        int idx = int.Parse(name);

        skillElem = idx;
        openList();
    }

    /// <summary>
    /// Slot i is shown locked when the unit data lists more than i fixed skills. For example, two
    /// fixed skills lock slots 0 and 1 and leave slot 2 editable. This needs at least three entries
    /// in skillCards.
    /// </summary>
    public void SetFixedUnit(int unitID, bool teamMode = false)
    {
        FixedUnitID = unitID;
        bTeamMode = teamMode;
        UnitObject unitObj = ClientData.instance.GetUnit(unitID);
        UnitDataObject unitData = ClientData.GetUnitData(unitID);

        UnitNameLabel.text = unitObj.GetLocalName();
        if (skillCards != null)
        {
            SetupSkillCard(skillCards[0], unitObj.skill1, unitData.fixedSkill.Count > 0);
        }
        if (skillCards != null)
        {
            SetupSkillCard(skillCards[1], unitObj.skill2, unitData.fixedSkill.Count > 1);
        }
        if (skillCards != null)
        {
            SetupSkillCard(skillCards[2], unitObj.skill3, unitData.fixedSkill.Count > 2);
        }

        if (bTeamMode)
        {
            menuButton.transform.localPosition = new Vector3(1796f, -8f, 0f);
            backButton.SetActive(false);
        }
        else
        {
            menuButton.transform.localPosition = new Vector3(1689f, -8f, 0f);
            backButton.SetActive(true);
        }
    }

    /// <summary>
    /// Every slot is drawn empty (-1) and locked until ChangeUnit fills them with a picked unit's
    /// skills.
    /// </summary>
    public void SetFixedSkill(int skillID)
    {
        FixedSkillID = skillID;

        TitleLabel.text = Caption.Get("EquipedSkill") + " " + Caption.Get("Skill_" + FixedSkillID);
        UnitNameLabel.text = string.Empty;

        if (skillCards != null)
        {
            for (int idx = 0; idx < skillCards.Count; ++idx)
            {
                SetupSkillCard(skillCards[idx], -1, true);
            }
        }
    }

    public void SetupSkillCard(StuffsCard skCard, int sID, bool isFixedSkill)
    {
        if (skCard == null) return;
        skCard.SetInfoWordCount(skillInfoWordLimitCount);
        skCard.Setup(sID, StuffCardType.ShortData, isTypeSmall);
        skCard.SetFixSkill(isFixedSkill);
    }
    #endregion

    #region Functions
    // Called by Open or ChangeTab
    public void openList()
    {
        // The unit grid belongs to fixedskill mode and the skill grid to fixedunit mode.
        UnitRoot.SetActive(isFixedSkill());
        SkillRoot.SetActive(isFixedUnit());

        if (isFixedSkill())
        {
            // The filter lists are built once, with rarities 1 to 5 and every enum value, so
            // nothing is filtered at first. Their counts go to fbState as the starting baseline.
            if (unitRares == null)
            {
                unitRares = new List<int>() {
                    1,2,3,4,5
                };
                fbState.SetInitRareCount(unitRares.Count);
            }
            if (unitElems == null)
            {
                unitElems = new List<int>();
                Array tmpArr = Enum.GetValues(typeof(Unit.Element));
                for (int idx = 0; idx < tmpArr.Length; ++idx)
                {
                    int elemType = (int)tmpArr.GetValue(idx);
                    unitElems.Add(elemType);
                }
                fbState.SetInitTypeCount(unitElems.Count);
            }

            RefreshFixSkillSetting();
            RefreshUnitList();
        }
        else if (isFixedUnit())
        {
            if (skillRares == null)
            {
                skillRares = new List<int>() {
                    1,2,3,4,5
                };
                fbState.SetInitRareCount(skillRares.Count);
            }
            if (skillTypes == null)
            {
                skillTypes = new List<int>();
                Array tmpArr = Enum.GetValues(typeof(Skill.Type));
                for (int idx = 0; idx < tmpArr.Length; ++idx)
                {
                    int typeVal = (int)tmpArr.GetValue(idx);
                    skillTypes.Add(typeVal);
                }
                fbState.SetInitTypeCount(skillTypes.Count);
            }

            RefreshFixUnitSetting();
            RefreshSkillList();
        }
    }

    public void RefreshSkillList()
    {
        // Destroys the cards from the previous build before new ones are made.
        clearList();

        if (skillScroll != null)
            skillScroll.ResetPosition();

        int existsSkillCount = 0;

        List<ObjectContainer> tmpObjList = BackpackPage.FilterSkillObj(skillRares, skillTypes, noShowSkillMaxLv, noShowNotHave);
        foreach (ObjectContainer oc in tmpObjList)
        {
            // skillElem starts at 0, so only element-0 skills are listed until a tab sets another
            // element or -1.
            if ((Skill.GetSkill(oc.id).Element != skillElem) && skillElem != -1)
                continue;

            // Drops skills the fixed unit cannot take or already has in a slot.
            if (!CanEquipSkill(oc.id, FixedUnitID))
                continue;

            GameObject card = Instantiate(skillCardPrefab) as GameObject;
            skillGrid.AddChild(card.transform);
            MiscUtilities.ResetLocalTransformation(card.transform);

            StuffsCard skCard = card.GetComponent<StuffsCard>();
            skCard.Setup(oc.id, StuffCardType.OnlyIcon);
            card.SetActive(true);
            skillList.Add(skCard);
            existsSkillCount++;
        }

        // The count is taken before sorting, so the empty-list tip matches the cards that were
        // built.
        SortSkill();

        skillGrid.repositionNow = true;
        if (skillScroll != null)
            skillScroll.ResetPosition();

        if (NonSkillTipLabel != null)
        {
            NonSkillTipLabel.gameObject.SetActive(existsSkillCount <= 0);
        }

    }

    /// <summary>
    /// Only rebuilds the ID and object lists. SortUnit creates or reuses the card objects.
    /// </summary>
    public void RefreshUnitList()
    {
        clearList();
        if (unitScroll != null)
            unitScroll.ResetPosition();

        int existsUnitCount = 0;

        for (int idx = 0; idx < ClientData.instance.UserData.units.Count; ++idx)
        {
            UnitObject uObj = ClientData.instance.UserData.units[idx];

            if (!CanEquipSkill(FixedSkillID, uObj.id))
                continue;

            if (ClientData.instance.IsBeFilteredUnit(uObj.id, unitRares, unitElems, noShowUnitMaxLv))
                continue;

            unitIdList.Add(uObj.id);
            unitObj.Add(uObj);
        }

        SortUnit();
        if (NonUnitTipLabel != null)
        {
            NonUnitTipLabel.gameObject.SetActive(unitIdList.Count <= 0);
        }
    }

    /// <summary>
    /// Removes the highlight from the selected slot and clears the skill choice. skillCards must
    /// hold the stored index.
    /// </summary>
    public void RefreshFixUnitSetting()
    {
        if (skillCardIdx > -1
            && skillCards[skillCardIdx] != null)
        {
            skillCards[skillCardIdx].SetBGSprite(false);
        }
        changeSkillID = -1;
        skillCardIdx = -1;
    }

    /// <summary>
    /// Also calls SetFixedSkill, which redraws every slot as empty and locked until a unit is
    /// picked again.
    /// </summary>
    public void RefreshFixSkillSetting()
    {
        if (skillCardIdx > -1
            && skillCards[skillCardIdx] != null)
            skillCards[skillCardIdx].SetBGSprite(false);
        changeUnitID = -1;
        skillCardIdx = -1;
        SetFixedSkill(FixedSkillID);
    }

    /// <summary>
    /// Creates the lists the first time. Only skill cards are destroyed here, because unit cards
    /// stay as pooled grid children that SortUnit reuses.
    /// </summary>
    public void clearList()
    {
        if (skillList == null)
        {
            skillList = new List<StuffsCard>();
        }
        if (unitIdList == null)
        {
            unitIdList = new List<int>();
        }
        if (unitObj == null)
        {
            unitObj = new List<UnitObject>();
        }
        foreach (StuffsCard tmpObj in skillList)
        {
            Destroy(tmpObj.gameObject);
        }
        skillList.Clear();
        unitObj.Clear();
        unitIdList.Clear();
    }

    /// <summary>
    /// Returns false when the unit has no data, is not owned by the user, cannot equip the skill by
    /// type, or already has the skill in any slot. For example, a unit with skill2 == 15 makes
    /// CanEquipSkill(15, id) false, so skill 15 is not offered as a candidate.
    /// </summary>
    public bool CanEquipSkill(int sID, int uID)
    {
        bool rVal = true;

        UnitDataObject uData = ClientData.GetUnitData(uID);
        if (uData == null) return false;
        UnitObject uObj = ClientData.instance.UserData.units.Find(delegate(UnitObject target)
        {
            return target.id == uID;
        });
        if (uObj == null)
        {
            rVal = false;
        }

        if (!uData.CanEquipSkill(sID))
        {
            rVal = false;
        }
        if (uObj != null && (uObj.skill1 == sID || uObj.skill2 == sID || uObj.skill3 == sID))
        {
            rVal = false;
        }

        return rVal;
    }

    public void SelectSlotOne()
    {
        skillCardIdx = 0;
        SelectSkillPosition();
    }

    public void SelectSlotTwo()
    {
        skillCardIdx = 1;
        SelectSkillPosition();
    }

    public void SelectSlotThree()
    {
        skillCardIdx = 2;
        SelectSkillPosition();
    }

    /// <summary>
    /// A missing or locked slot clears the selection and stops here.
    /// </summary>
    public void SelectSkillPosition()
    {
        if (skillCards[skillCardIdx] == null || skillCards[skillCardIdx].isFixedSkill)
        {
            skillCardIdx = -1;
            return;
        }
        ButtonSFX.ins.Ok();
        if (isFixedSkill())
        {
            if (ChangeTarget != null)
            {
                ChangeTarget.SetBGSprite(false);
            }
            ChangeTarget = skillCards[skillCardIdx];
            ChangeTarget.SetBGSprite(true);

            // In fixedskill mode a write happens only when a unit was picked first. ChangeUnit
            // itself commits nothing.
            if (changeUnitID > -1)
            {
                UpdateSkill(FixedSkillID, changeUnitID, skillCardIdx);
            }
        }
        else if (isFixedUnit())
        {
            if (ChangeTarget != null)
            {
                ChangeTarget.SetBGSprite(false);
            }
            ChangeTarget = skillCards[skillCardIdx];
            ChangeTarget.SetBGSprite(true);

            // In fixedunit mode, tapping a filled slot with no candidate chosen writes -1 into it,
            // which empties the slot.
            if (changeSkillID > -1)
            {
                UpdateSkill(changeSkillID, FixedUnitID, skillCardIdx);
            }
            else if (ChangeTarget.skillID >= 0)
            {
                UpdateSkill(-1, FixedUnitID, skillCardIdx);
            }
        }
    }

    /// <summary>
    /// Used in fixedunit mode. When a slot is already selected the skill is written at once, so
    /// slot and skill can be picked in either order.
    /// </summary>
    public void ChangeSkill(StuffsCard sc)
    {
        if (sc == null) return;
        ButtonSFX.ins.Ok();
        changeSkillID = sc.skillID;

        if (ChangeSkillCard != null)
        {
            ChangeSkillCard.SelectCard(false);
        }

        ChangeSkillCard = sc;
        ChangeSkillCard.SelectCard(true);

        if (changeSkillID > -1 && skillCardIdx > -1)
        {
            UpdateSkill(changeSkillID, FixedUnitID, skillCardIdx);
        }
    }

    /// <summary>
    /// Shows the picked unit's current skills in the three slots, locked as SetFixedUnit would lock
    /// them. This lets the user choose a slot for the fixed skill next.
    /// </summary>
    public void ChangeUnit(UnitsCard uc)
    {
        if (uc == null) return;
        ButtonSFX.ins.Ok();
        changeUnitID = uc.unitID;
        if (ChangeUnitCard != null)
        {
            ChangeUnitCard.SelectCard(false);
        }

        ChangeUnitCard = uc;
        ChangeUnitCard.SelectCard(true);
        UnitObject cUnit = ClientData.instance.GetUnit(changeUnitID);
        UnitDataObject cUnitData = ClientData.GetUnitData(changeUnitID);

        if (cUnit == null || cUnitData == null)
        {
            Debug.LogWarning(" change unit [" + uc.unitID + "]" +
                ", unitobject : " + cUnit + ", unitdataobject : " + cUnitData);
            return;
        }

        UnitNameLabel.text = cUnit.GetLocalName();

        if (skillCards != null)
        {
            SetupSkillCard(skillCards[0], cUnit.skill1, cUnitData.fixedSkill.Count > 0);
        }
        if (skillCards != null)
        {
            SetupSkillCard(skillCards[1], cUnit.skill2, cUnitData.fixedSkill.Count > 1);
        }
        if (skillCards != null)
        {
            SetupSkillCard(skillCards[2], cUnit.skill3, cUnitData.fixedSkill.Count > 2);
        }
    }

    /// <summary>
    /// Changes the owned UnitObject in place before the server call, then redraws ChangeTarget. A
    /// skillIdx outside 0 to 2 changes nothing locally but still commits. The commit coroutine runs
    /// on CoroutineHub's instance, not on this page.
    /// </summary>
    public void UpdateSkill(int skillID, int targetUnitID, int skillIdx)
    {
        UnitObject targetObj = ClientData.instance.UserData.units.Find(delegate(UnitObject uobj)
        {
            return uobj.id == targetUnitID;
        });

        if (skillIdx == 0)
        {
            targetObj.skill1 = skillID;
        }
        else if (skillIdx == 1)
        {
            targetObj.skill2 = skillID;
        }
        else if (skillIdx == 2)
        {
            targetObj.skill3 = skillID;
        }

        ChangeTarget.Setup(skillID, StuffCardType.ShortData, isTypeSmall);

        CoroutineHub.GetInstance().StartCoroutine(CommitSkill(targetObj));
    }

    /// <summary>
    /// Sends all three slots together with the unit ID. Afterwards it clears the selection and
    /// rebuilds the list for the current mode, so a newly equipped skill drops out because
    /// CanEquipSkill rejects equipped skills.
    /// </summary>
    IEnumerator CommitSkill(UnitObject unit)
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("skill1", unit.skill1);
        param.Add("skill2", unit.skill2);
        param.Add("skill3", unit.skill3);
        param.Add("UnitID", unit.id);

        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator itor = ServerUtil.RESTCall("CommitSkill", param, SRO);
        while (itor.MoveNext())
        {
            yield return itor.Current;
        }

        if (isFixedUnit())
        {
            RefreshFixUnitSetting();
            RefreshSkillList();
        }
        else if (isFixedSkill())
        {
            RefreshFixSkillSetting();
            RefreshUnitList();
        }

        BaseLobbyMode.instance.CloseConnectingPage();
    }

    /// <summary>
    /// The callback re-sorts whichever list the current mode shows once the sorting page returns.
    /// </summary>
    public void Sorting()
    {
        UIFramePage.SendBack usrFunc = null;
        if (isFixedSkill())
        {
            usrFunc = new UIFramePage.SendBack(SortUnit);
        }
        else if (isFixedUnit())
        {
            usrFunc = new UIFramePage.SendBack(SortSkill);
        }
        BaseLobbyMode.instance.OpenSortingPage(this, this.sortingKey, usrFunc);
        ButtonSFX.ins.Open();
        if (isFixedSkill())
        {
            UIFrameManager.GoURL(sortUnitURL);
        }
        else if (isFixedUnit())
        {
            UIFrameManager.GoURL(sortSkillURL);
        }
    }

    /// <summary>
    /// Hands the current filter values and a callback to the shared filter page. The unit filter
    /// always passes false for the not-owned option.
    /// </summary>
    public void OpenFilterPage()
    {
        if (isFixedSkill())
        {
            BaseLobbyMode.instance.OpenFilterPage(unitRares, unitElems, noShowUnitMaxLv, false, FilterUnitUpdate);
            UIFrameManager.GoURL(filterUnitURL);
        }
        else if (isFixedUnit())
        {
            BaseLobbyMode.instance.OpenFilterPage(skillRares, skillTypes, noShowSkillMaxLv, noShowNotHave, FilterSkillUpdate);
            UIFrameManager.GoURL(filterSkillURL);
        }
    }

    /// <summary>
    /// The not-owned flag is not kept for units. The new counts are checked against the baseline
    /// given to fbState.
    /// </summary>
    void FilterUnitUpdate(List<int> newRares, List<int> newValues, bool newNoShowLv, bool newNoShowNotHave)
    {
        unitRares = newRares;
        unitElems = newValues;
        noShowUnitMaxLv = newNoShowLv;

        FilterValue fValue = new FilterValue();
        fValue.rareCount = unitRares.Count;
        fValue.typeCount = unitElems.Count;
        fValue.notShowLv = noShowUnitMaxLv;

        fbState.CheckFiltering(fValue);

        RefreshUnitList();
    }

    void FilterSkillUpdate(List<int> newRares, List<int> newValues, bool newNoShowLv, bool newNoShowNotHave)
    {
        skillRares = newRares;
        skillTypes = newValues;
        noShowSkillMaxLv = newNoShowLv;
        noShowNotHave = newNoShowNotHave;

        FilterValue fValue = new FilterValue();
        fValue.rareCount = skillRares.Count;
        fValue.typeCount = skillTypes.Count;
        fValue.notShowLv = noShowSkillMaxLv;
        fValue.notShowDontHave = noShowNotHave;

        fbState.CheckFiltering(fValue);

        RefreshSkillList();
    }

    // select list, sort list, card display functions
    void SortSkill()
    {
        if (skillScroll != null)
            skillScroll.ResetPosition();
        if (string.IsNullOrEmpty(sortingKey))
        {
            InitialSortKey();
        }
        foreach (Transform trans in skillGrid.transform)
        {
            StuffsCard targetCard = trans.GetComponent<StuffsCard>();
            int sortIdx = BackpackPage.GetSkillSortIdx(targetCard.skillID, sortingKey);
            targetCard.gameObject.name = string.Format("{0:000000}", sortIdx);
        }

        if (sortKeyLabel != null)
        {
            sortKeyLabel.text = sortCap;
        }

        skillGrid.Reposition();
        if (skillScroll != null)
            skillScroll.ResetPosition();
    }

    /// <summary>
    /// Sorts the unit objects, hides every pooled card, and then fills cards from the start of the
    /// sorted ID list. The grid's AllItemCount lets the recycle callback fill the rest while the
    /// user scrolls.
    /// </summary>
    void SortUnit()
    {
        if (string.IsNullOrEmpty(sortingKey))
        {
            InitialSortKey();
        }

        sortUnitObj();

        int unitCount = unitIdList.Count;
        unitGrid.AllItemCount = unitCount;
        unitGrid.Reposition();

        List<UIRecycleScrollViewItem> activeChildren = unitGrid.GetChildList(true);
        for (int idx = 0; idx < activeChildren.Count; idx++)
        {
            activeChildren[idx].gameObject.SetActive(false);
        }

        for (int idx = 0; idx < unitCount; idx++)
        {
            GameObject item = null;
            // New cards are created only while fewer than 40 exist. With 100 units, 40 cards are
            // made and the loop breaks at index 40, leaving the rest to OnRecycleItemChange.
            if (idx >= activeChildren.Count && activeChildren.Count < 40 && activeChildren.Count <= unitCount)
            {
                item = Instantiate(unitCardPrefab) as GameObject;
                unitGrid.AddChild(item.transform);
                item.SetActive(false);
                MiscUtilities.ResetLocalTransformation(item.transform);
                unitGrid.Reposition();
                activeChildren = unitGrid.GetChildList(false);

            }
            else if (idx < activeChildren.Count)
            {
                item = activeChildren[idx].gameObject;
                MiscUtilities.ResetLocalTransformation(item.transform);
                item.SetActive(false);
            }
            else
            {
                break;
            }

            UnitsCard UC = item.GetComponent<UnitsCard>();
            UC.setOnlyHead(unitIdList[idx]);
            item.SetActive(true);
        }

        if (sortKeyLabel != null)
        {
            sortKeyLabel.text = sortCap;
        }

        unitGrid.onDragChangeItem = OnRecycleItemChange;

        if (unitScroll != null)
            unitScroll.ResetPosition();
        unitScroll.movement = UIScrollView.Movement.Vertical;
        unitGrid.Reposition();
    }

    /// <summary>
    /// An index past the end of the list returns false and leaves the item untouched.
    /// </summary>
    private bool OnRecycleItemChange(int index, UIRecycleScrollViewItem item)
    {

        int unitCount = unitIdList.Count;
        if (index < unitCount)
        {
            item.gameObject.SetActive(true);
            UnitsCard uc = item.GetComponent<UnitsCard>();
            uc.Setup(unitIdList[index], UnitCardType.onlyhead, false, false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns 0 for the remove card and 999999 for a unit that is not found. Otherwise the base
    /// value is raised by 1. For UnitElem, Seniority and ID the value is flipped twice and comes
    /// back ascending, so Seniority index 4 returns 5. Any other key returns 999999 minus the
    /// value, so a property of 30 gives 999968 and larger values come first.
    /// </summary>
    int GetUnitSortIdx(int unitID)
    {
        InitialSortKey();
        UserDataObject UOB = ClientData.instance.UserData;
        int sortIdx = -1;

        if (unitID == UnitCard.REMOVE_CARD_ID)
        {
            sortIdx = 999999;
        }
        else
        {
            if (sortingKey.Equals("Seniority"))
            {
                sortIdx = UOB.units.FindIndex(delegate(UnitObject uo)
                {
                    return uo.id == unitID;
                });
            }
            else if (sortingKey.Equals("ID"))
            {
                sortIdx = unitID;
            }
            else
            {
                UnitObject targetUnit = UOB.GetUnitObjByID(unitID);
                if (targetUnit == null)
                {
                    Debug.LogWarning(unitID + " !!!!!!!");
                    return 999999;
                }
                sortIdx = targetUnit.GetPropertyByStr(sortingKey);
            }
            sortIdx += 1;
            if (sortingKey == "UnitElem" ||
                sortingKey == "Seniority" ||
                sortingKey == "ID")
            {
                sortIdx = 999999 - sortIdx;
            }
        }

        return 999999 - sortIdx;
    }

    void sortUnitObj()
    {
        // Seniority and ID both sort by ascending unit ID. Every other key, UnitElem included,
        // sorts by descending property value.
        unitObj.Sort(delegate(UnitObject u1, UnitObject u2)
        {
            if (sortingKey.Equals("Seniority") || sortingKey.Equals("ID"))
            {
                return u1.id.CompareTo(u2.id);
            }
            else if (sortingKey == "UnitElem")
            {
                return u2.GetPropertyByStr(sortingKey).CompareTo(u1.GetPropertyByStr(sortingKey));
            }
            else
            {
                return u2.GetPropertyByStr(sortingKey).CompareTo(u1.GetPropertyByStr(sortingKey));
            }
        }
                );

        // The ID list is rebuilt in the sorted order, because SortUnit and the recycle callback
        // both read cards from it by index.
        unitIdList.Clear();
        for (int idx = 0; idx < unitObj.Count; ++idx)
        {
            unitIdList.Add(unitObj[idx].id);
        }
    }
    #endregion
}
