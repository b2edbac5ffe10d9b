/*
 * Shows a backpack page that lists the player's skills, items or weapons as cards, with the list
 * chosen by the tab path passed to openList. openList picks a mode from that path, builds the card
 * set and selects the first card for the right-hand page. Skills and weapons use a pooled recycle
 * grid whose cards are rebound while scrolling. Items are instantiated into a plain grid and
 * destroyed by clearList. The sorting and filter pages call back into SetWeaponSorting, SortSkill,
 * FilterSkillUpdate and FilterWeaponUpdate, which store the new settings and rebuild the list,
 * while Update keeps the weapon count label current, times a static press flag and flips unit-head
 * display on weapon cards.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BackpackPage : UIFramePage
{
    /// <summary>
    /// Records which list openList last built; Update animates weapon cards only while this is
    /// WEAPON.
    /// </summary>
    private enum BagMode
    {
        SKILL,
        ITEM,
        WEAPON,
    }
    
    /// <summary>
    /// openList compares (int)skillCurrentTab with Skill.Element, so the declared order fixes the
    /// values 0 to 6; reordering members changes which skills each tab shows.
    /// </summary>
    public enum BagSkillTab
    {
        NONE,
        LIGHTT,
        DARKNESS,
        EARTH,
        WATER,
        FIRE,
        WIND,
    }

    public UIFramePage RootTabPage;
    public SwitchContentPage RightPage;
    public SecondTabSwitcher TabSwitcher;
    public GameObject ActiveSelectCard;
    public UIScrollView TheScroll;
    public UIGrid TheGrid;
    public GameObject scPrefab;
    public GameObject icPrefab;
    public ButtonController GoBackBtn;
    public UILabel weaponLimitLabel;
    public UILabel sortKeyLabel;
    public ButtonController sortBtn;
    public ButtonController filterBtn;
    public UILabel isEquipLabel;
    public UILabel emptyLabel;
    public WeaponSubPanel weaponInfo;

    /// <summary>
    /// Holds only the item cards that openList instantiates; clearList destroys these, while the
    /// recycle grid keeps its pooled skill and weapon cards.
    /// </summary>
    private List<GameObject> CardList;
    /// <summary>
    /// Set by SetGobackURL and emptied by CheckGoBack after one use, so a return jump happens at
    /// most once per setting.
    /// </summary>
    private string GoBackURL = string.Empty;
    public UIRecycleScrollView recycleScrollView;
    public UIRecycleGrid recycleGrid;
    /// <summary>
    /// The current filtered and sorted weapon list; SortWeapon replaces it and sets
    /// recycleGrid.AllItemCount from its count in the same pass, and OnRecycleItemChange indexes
    /// into it.
    /// </summary>
    [SerializeField]
    private List<WeaponObject> weapons;

    /// <summary>
    /// skillObjs holds the owned skills that match the current tab's element; skillIds first
    /// mirrors it, then sortSkillObj replaces it with the filtered, sorted ids that the recycle
    /// grid binds by index.
    /// </summary>
    private List<Skill> skillObjs = new List<Skill>();
    private List<int> skillIds = new List<int>();
    /// <summary>
    /// Filter lists stay null until the first skill or weapon open, where openList fills them with
    /// defaults and tells fbState the starting counts.
    /// </summary>
    private List<int> skillRares;
    private List<int> skillTypes;
    private bool noShowSkillMaxLv;
    private bool noShowNotHave;

    private List<int> weaponRares;
    private List<int> weaponTypes;
    private bool noShowWeaponMaxLv;
    [SerializeField]
    private FilterBtnState fbState;

    /// <summary>
    /// Grows by a fixed 0.1 per frame rather than by elapsed time, so the weapon head swap follows
    /// the frame count.
    /// </summary>
    private float weaponChangeTime = 0;
    private bool bWeaponUnitHead = false;

    /// <summary>
    /// Static, so any code can set isPress; Update then accumulates pressTime and clears both after
    /// more than 10 seconds.
    /// </summary>
    public static bool isPress = false;
    public static float pressTime = 0;

    private BagMode bagMode;
    public BagSkillTab skillCurrentTab = BagSkillTab.NONE;
    public WeaponLabel weaponCurrentTab = WeaponLabel.WithShield;
    /// <summary>
    /// Static copy of the last weapon list built by SortWeapon, readable without a page reference.
    /// </summary>
    public static List<WeaponObject> nowWeaponObjs = new List<WeaponObject>();
    private bool isEquipWeapon = false;

    private void Start()
    {
        InitialSortKey();
    }

    void Update()
    {
        // Rewritten every frame so the count stays correct after weapons are gained or removed
        // elsewhere.
        if (weaponLimitLabel != null)
        {
            weaponLimitLabel.text = ClientData.instance.weaponSystem.GetWeaponCount() + "/" + ClientData.instance.weaponSystem.GetWeaponLimit();
        }

        if (isPress)
        {
            pressTime += Time.deltaTime;
        }

        // Caps a long press: once pressTime passes 10 the flag is cleared, and the check below
        // then hides weaponInfo.
        if (pressTime > 10)
        {
            isPress = false;
            pressTime = 0;
        }
        // The weapon info panel stays visible only while isPress holds.
        if (weaponInfo != null && weaponInfo.gameObject.activeSelf && !isPress)
        {
            weaponInfo.gameObject.SetActive(false);
        }


        // Starting from 0, the total passes 4 after about 40 frames, so the head state flips
        // roughly every 40 frames and the timer restarts.
        weaponChangeTime += 0.1f;
        if (bagMode == BagMode.WEAPON && weaponChangeTime > 4)
        {
            List<UIRecycleScrollViewItem> uiRecycleScrollViewItemList = recycleGrid.GetChildList(true);
            for (int i = 0; i < uiRecycleScrollViewItemList.Count; i++)
            {
                WeaponsCard weaponCard = uiRecycleScrollViewItemList[i].gameObject.GetComponent<WeaponsCard>();
                // In equip mode every card shows the alternating flag; otherwise every card is
                // forced to true.
                if (this.isEquipWeapon)
                {
                    weaponCard.setUnitHeadChange(bWeaponUnitHead);
                }
                else
                {
                    weaponCard.setUnitHeadChange(true);
                }
            }
            bWeaponUnitHead = !bWeaponUnitHead;
            weaponChangeTime = 0;
        }
    }
    void InitialSortKey()
    {
        // Runs only when no key is set yet, so a key chosen on the sorting page survives later
        // calls; RefreshSortCap must run after the key is set so sortCap matches it.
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
    /// <summary>
    /// Each tab sets skillCurrentTab before openList, because openList reads it to match
    /// Skill.Element.
    /// </summary>
    public void selectTabA() { skillCurrentTab = BagSkillTab.NONE; openList("backpackskillpage/none"); }
    public void selectTabB() { skillCurrentTab = BagSkillTab.LIGHTT; openList("backpackskillpage/light"); }
    public void selectTabC() { skillCurrentTab = BagSkillTab.DARKNESS; openList("backpackskillpage/darkness"); }
    public void selectTabD() { skillCurrentTab = BagSkillTab.EARTH; openList("backpackskillpage/earth"); }
    public void selectTabE() { skillCurrentTab = BagSkillTab.WATER; openList("backpackskillpage/water"); }
    public void selectTabF() { skillCurrentTab = BagSkillTab.FIRE; openList("backpackskillpage/fire"); }
    public void selectTabG() { skillCurrentTab = BagSkillTab.WIND; openList("backpackskillpage/wind"); }

    public void selectTabWithShield() 
    {
        weaponCurrentTab = WeaponLabel.WithShield;
        openList("backpackweaponpage/WithShield");
    }
    public void selectTabOneHand() 
    {
        weaponCurrentTab = WeaponLabel.OneHand;
        openList("backpackweaponpage/OneHand");
    }
    public void selectTabHands() 
    {
        weaponCurrentTab = WeaponLabel.Hands;
        openList("backpackweaponpage/Hands");
    }
    public void selectTabBow() 
    {
        weaponCurrentTab = WeaponLabel.Shoot;
        openList("backpackweaponpage/Bow");
    }
    public void selectTabSpecial()
    {
        weaponCurrentTab = WeaponLabel.Special;
        openList("backpackweaponpage/Special");
    }
    public void selectBoolEquipWeapon()
    {
        ButtonSFX.ins.Ok();
        // The toggle must change before SortWeapon, which reads isEquipWeapon to choose between
        // equipped weapons and all weapons.
        isEquipWeapon = !isEquipWeapon;
        if (isEquipWeapon)
        {
            isEquipLabel.text = Caption.Get("Weapon_equip");
        }
        else
        {
            isEquipLabel.text = Caption.Get("Weapon_unequip");
        }
        // The scroll is reset before and after the rebuild, and the grid is told to reposition in
        // between.
        clearList();
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
        SortWeapon();
        if (TheGrid != null)
        {
            TheGrid.repositionNow = true;
        }

        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    public override void OnOpen(string[] param)
    {
        if (RightPage != null)
        {
            UIFrameManager.GoURL(RightPage.URL + "backpack/");
        }
        // The tutorial is triggered only when this page opens at the weapon URL.
        if (URL == "/backpackweaponpage/")
        {
            BaseLobbyMode.instance.TriggerTutorial("Tut/weapon_equip");
        }
        // Joins all parameters into one path; for example ["backpackitempage", "#12"] becomes
        // "backpackitempage#12", which openList and FilterID then read.
        string a = string.Empty;
        foreach (var temp in param)
        {
            a += temp;
        }
        openList(a);
        BaseLobbyMode.instance.PlayBreakLimitKeyAnimation();
        base.OnOpen(param);
    }

    /// <summary>
    /// 關閉並且停用時執行
    /// </summary>
    public override void OnClose()
    {
        if (RightPage != null)
        {
            UIFrameManager.CloseURL(RightPage.URL);
        }

        // The selection is cleared before the card list, so no destroyed card stays highlighted.
        SetCard(false);
        ActiveSelectCard = null;
        clearList();
        base.OnClose();
    }

    /// <summary>
    /// 在背包選到的卡片執行的動作
    /// </summary>
    /// <param name="target">選到的卡片物件</param>
    public void SelectCard(GameObject target)
    {
        // Without a right page there is nowhere to show details, so the click is ignored and no
        // sound plays.
        if (RightPage == null)
        {
            return;
        }

        ButtonSFX.ins.Ok();
        // The old card is deselected before ActiveSelectCard changes; reversing these steps would
        // leave the old card highlighted.
        SetCard(false);
        ActiveSelectCard = target;
        RightPage.SetDisplayObject(target);
        SetCard(true);
    }

    public void SetCard(bool open)
    {
        if (ActiveSelectCard == null)
        {
            return;
        }

        // The component found first wins, in the order skill, item, weapon; only skill and item
        // cards push their content to the right page.
        StuffsCard b = ActiveSelectCard.GetComponent<StuffsCard>();
        ItemCard c = ActiveSelectCard.GetComponent<ItemCard>();
        WeaponsCard d = ActiveSelectCard.GetComponent<WeaponsCard>();

        if (b != null)
        {
            b.SelectCard(open);
            if (open)
                RightPage.SetupBackpackContent(b.skillID, ShopItemType.Skill, this);
        }
        else if (c != null)
        {
            c.SelectCard(open);
            if (open)
                RightPage.SetupBackpackContent(c.itemID, ShopItemType.Item, this);
        }
        else if (d != null)
        {
            // Weapon cards only toggle their highlight; no right-page content is set up for them
            // here.
            d.SelectCard(open, false);
        }
    }
    /// <summary>
    /// 點擊技能頁籤時所執行的動作
    /// </summary>
    /// <param name="backpackTab">選到的頁籤</param>
    public void openList(string backpackTab)
    {
        clearList();
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
        /// 判定使用技能或是道具的名稱關鍵字來讀取背包技能
        if (backpackTab.Contains("backpackskillpage"))
        {
            // Rebuilds the skill lists from the user's skill objects, keeping only ids allowed by
            // the path's '#' list and whose element matches the selected tab.
            bagMode = BagMode.SKILL;
            skillIds.Clear();
            skillObjs.Clear();
            foreach (SkillObject staffsobj in ClientData.instance.UserData.skillObjs)
            {
                if (FilterID(backpackTab, staffsobj.id))
                {
                    continue;
                }
                // BagSkillTab.NONE has the value 0, so the first tab shows only skills whose
                // Element is 0.
                if (Skill.GetSkill(staffsobj.id).Element != (int)skillCurrentTab)
                {
                    continue;
                }
                Skill skillOne = Skill.GetSkill(staffsobj.id);
                skillIds.Add(staffsobj.id);
                skillObjs.Add(skillOne);
            }
            // Based on the whole owned list, not on the filtered one; SortSkill sets the label
            // again from the final count.
            ControlEmptyLabelVisible(ClientData.instance.UserData.skillObjs == null || ClientData.instance.UserData.skillObjs.Count <= 0);
            // Default filters include rarities 1 to 5 and every Skill.Type, so nothing is hidden
            // until the filter page narrows them.
            if (skillRares == null)
            {
                skillRares = new List<int>() { 1, 2, 3, 4, 5 };
                fbState.SetInitRareCount(skillRares.Count);
            }
            if (skillTypes == null)
            {
                skillTypes = new List<int>();
                var enumArray = System.Enum.GetValues(typeof(Skill.Type));
                for (int i = 0; i < enumArray.Length; i++)
                {
                    int temp = (int)enumArray.GetValue(i);
                    skillTypes.Add(temp);
                }
                fbState.SetInitTypeCount(skillTypes.Count);
            }
            SortSkill();
            RightPage.SetupPortraits(2048, string.Empty);
        }
        else if (backpackTab.Contains("backpackitempage"))
        {
            // Item mode builds plain cards in TheGrid instead of the recycle grid, so every item
            // gets its own object.
            bagMode = BagMode.ITEM;
            ///判定條件式，放置item在ItemCard中
            foreach (ObjectContainer itemoc in ClientData.instance.UserData.items)
            {
                /// 道具採用HashSet方式儲存ID，判斷式如下
                if (FilterID(backpackTab, itemoc.id))
                {
                    continue;
                }
                // Stacks with a count of zero or less get no card.
                if (itemoc.num < 1)
                {
                    continue;
                }
                // Each card is added to CardList so that clearList can destroy it on the next open
                // or on close.
                GameObject newItemObj = Instantiate(icPrefab) as GameObject;
                TheGrid.AddChild(newItemObj.transform);
                MiscUtilities.ResetLocalTransformation(newItemObj.transform);
                newItemObj.SetActive(true);
                CardList.Add(newItemObj);
                ItemCard itemCard = newItemObj.GetComponent<ItemCard>();
                itemCard.Setup(itemoc.id, StuffCardType.OnlyIcon);
            }
            ControlEmptyLabelVisible(ClientData.instance.UserData.items == null || ClientData.instance.UserData.items.Count <= 0);
        }
        else if (backpackTab.Contains("backpackweaponpage"))
        {
            // Weapon filter defaults follow the same lazy pattern as the skill ones, using every
            // WeaponType value.
            if (weaponRares == null)
            {
                weaponRares = new List<int>() { 1, 2, 3, 4, 5 };
                fbState.SetInitRareCount(weaponRares.Count);
            }
            if (weaponTypes == null)
            {
                weaponTypes = new List<int>();
                var enumArray = System.Enum.GetValues(typeof(WeaponType));
                for (int i = 0; i < enumArray.Length; i++)
                {
                    int temp = (int)enumArray.GetValue(i);
                    weaponTypes.Add(temp);
                }
                fbState.SetInitTypeCount(weaponTypes.Count);
            }
            // fbState receives the counts and the max-level flag, with no not-owned flag for
            // weapons.
            FilterValue fv = new FilterValue();
            fv.rareCount = weaponRares.Count;
            fv.typeCount = weaponTypes.Count;
            fv.notShowLv = noShowWeaponMaxLv;
            fbState.CheckFiltering(fv);
            bagMode = BagMode.WEAPON;
            // Guarantees a list exists before SortWeapon asks the weapon system for weapons.
            if (ClientData.instance.UserData.weapons == null)
            {
                ClientData.instance.UserData.weapons = new List<WeaponObject>();
            }
            SortWeapon();
        }
        // Selects the first pooled card when the recycle grid has any active child.
        if (recycleGrid != null && RightPage != null)
        {
            List<UIRecycleScrollViewItem> firstCard = recycleGrid.GetChildList(true);
            if (firstCard.Count != 0)
            {
                Transform trans = firstCard[0].transform;
                if (trans != null)
                {
                    GameObject firstCardObj = trans.gameObject;
                    SelectCard(firstCardObj);
                }
            }

        }
        // Runs after the recycle grid step, so if TheGrid also has a first child, that card
        // becomes the selection; in item mode this picks the first item.
        if (TheGrid != null)
        {
            TheGrid.repositionNow = true;
            if (RightPage != null)
            {
                Transform trans = TheGrid.GetChild(0);
                if (trans != null)
                {
                    GameObject firstCardObj = trans.gameObject;
                    SelectCard(firstCardObj);
                }
            }
        }

        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    private void ControlEmptyLabelVisible(bool visible)
    {
        if (emptyLabel != null)
        {
            emptyLabel.gameObject.SetActive(visible);
        }
    }

    public static bool FilterID(string content, int iID)
    {
        // With "backpackitempage/#12#34" the slash is removed and the split gives three parts; id
        // 34 returns false (kept) and id 5 returns true (skipped); any part after a '#' that is
        // not a number makes Convert.ToInt32 throw.
        string[] splits = content.Replace("/", String.Empty).Split(new char[]{'#'});
        bool result = true;
        if (splits != null && splits.Length > 1)
        {
            for (int i = 1; i < splits.Length; i++ )
            {
                int filterID = Convert.ToInt32(splits[i]);
                if ( filterID == iID)
                {
                    result = false;
                    break;
                }
            }
        }
        else
        {
            // A path without '#' carries no id list, so every id is kept.
            result = false;
        }
        return result;
    }

    public void clearList()
    {
        if (CardList == null)
        {
            CardList = new List<GameObject>();
        }
        // Only cards in CardList are destroyed; recycle grid cards are left for SortSkill and
        // SortWeapon to reuse.
        foreach (GameObject card in CardList)
        {
            card.SetActive(false);
            Destroy(card);
        }

        CardList.Clear();
    }

    public void SetGobackURL(string backURL)
    {
        GoBackURL = backURL;
    }

    public void CheckGoBack()
    {
        // A stored return URL takes priority over the back button, and it is emptied after use.
        if (!string.IsNullOrEmpty(GoBackURL))
        {
            ButtonSFX.ins.Open();
            UIFrameManager.CloseURL(positionURL);
            UIFrameManager.GoURL(GoBackURL);
            GoBackURL = string.Empty;
        }
        else
        {
            GoBackBtn.OnIconClick();
        }
    }

    public void Sorting()
    {
        // Does nothing unless the sort button points at the sorting page URL.
        if (sortBtn == null || !sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL))
        {
            return;
        }

        // Weapon and dismiss-weapon pages get SetWeaponSorting as the callback; every other URL
        // gets SortSkill.
        if (URL.Contains("backpackweaponpage") || URL.Contains("dismissweapontpage"))
        {
            BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, SetWeaponSorting);
        }
        else
        {
            BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, SortSkill);
        }

        sortBtn.OnIconClick();
    }

    public void FilterWeapon()
    {
        if (filterBtn == null || !filterBtn.goURL.Contains(BaseLobbyMode.filterPageURL))
        {
            return;
        }

        List<int> types = new List<int>();
        var enumArray = System.Enum.GetValues(typeof(WeaponType));
        for (int i = 0; i < enumArray.Length; i++)
        {
            int temp = (int)enumArray.GetValue(i);
            types.Add(temp);
        }

        // Integer division groups types by tens; a type value of 23 gives 2, so it is offered only
        // when weaponCurrentTab's integer value is 2.
        List<int> localTypes = types.FindAll(item => { int wt = (item / 10); return wt == (int)weaponCurrentTab; });
        // The page receives the current weapon filter lists and FilterWeaponUpdate to call with
        // the new choice.
        BaseLobbyMode.instance.OpenFilterPage(weaponRares, weaponTypes, noShowWeaponMaxLv, false,
            FilterWeaponUpdate, localTypes);
        filterBtn.OnIconClick();
    }

    public void FilterSkill()
    {
        if (filterBtn == null || !filterBtn.goURL.Contains(BaseLobbyMode.filterPageURL))
        {
            return;
        }

        // Passes the not-owned flag too, which only skills support, and returns through
        // FilterSkillUpdate.
        BaseLobbyMode.instance.OpenFilterPage(skillRares, skillTypes, noShowSkillMaxLv, noShowNotHave,
            FilterSkillUpdate);
        filterBtn.OnIconClick();
    }

    private void SortSkill()
    {
        // A sort can run before Start, so the key may still need its default.
        if (string.IsNullOrEmpty(sortingKey))
        {
            InitialSortKey();
        }

        if (sortKeyLabel != null)
        {
            sortKeyLabel.text = sortCap;
        }

        // Filters skillObjs by the current settings, then sortSkillObj replaces skillIds with the
        // sorted result; the count below is therefore the filtered count.
        List<Skill> filterObjs = filterSkillObj(skillRares, skillTypes, noShowSkillMaxLv, noShowNotHave);
        sortSkillObj(filterObjs);
        int skillNum = skillIds.Count;

        // The grid needs the full item count before layout so it can size the scroll area beyond
        // the pooled cards.
        recycleGrid.AllItemCount = skillNum;
        recycleGrid.Reposition();
        List<UIRecycleScrollViewItem> uiRecycleScrollViewItemList = recycleGrid.GetChildList(true);
        recycleScrollView.movement = UIScrollView.Movement.Vertical;
        // Every pooled card is hidden first; the loop shows again only those it rebinds, so a
        // shorter list leaves the surplus hidden.
        foreach (var item in uiRecycleScrollViewItemList)
        {
            item.gameObject.SetActive(false);
        }

        /// 初始化生成40個技能物件放在recycleGrid裡面備用
        for (int i = 0; i < skillNum; i++)
        {
            GameObject newSkillObj = null;
            // Existing pooled cards are rebound by index first. New cards are created only once
            // those run out and while the pool holds fewer than 40, and the loop stops when i
            // passes the pool size. The grid then swaps cards through onDragChangeItem while scrolling.
            if (i >= uiRecycleScrollViewItemList.Count && uiRecycleScrollViewItemList.Count < 40
                && uiRecycleScrollViewItemList.Count <= skillNum)
            {
                // With 100 skills and an empty pool, cards are made for i from 0 to 39; at i = 40
                // the pool holds 40, so the loop breaks and the other 60 are bound while
                // scrolling.
                newSkillObj = Instantiate(scPrefab) as GameObject;
                StuffsCard card = newSkillObj.GetComponent<StuffsCard>();
                card.Setup(skillIds[i], StuffCardType.OnlyIcon, true);
                recycleGrid.AddChild(newSkillObj.transform);
                MiscUtilities.ResetLocalTransformation(newSkillObj.transform);
                newSkillObj.transform.localScale = Vector3.one;
                newSkillObj.SetActive(true);
                recycleGrid.Reposition();
                // The pool list is read again so that the next index sees the card just added.
                uiRecycleScrollViewItemList = recycleGrid.GetChildList(false);
            }
            else if (i < uiRecycleScrollViewItemList.Count)
            {
                newSkillObj = uiRecycleScrollViewItemList[i].gameObject;
                StuffsCard card = newSkillObj.GetComponent<StuffsCard>();
                card.Setup(skillIds[i], StuffCardType.OnlyIcon, true);
                newSkillObj.SetActive(true);
            }
            else
            {
                break;
            }
            newSkillObj.SetActive(true);
        }
        ControlEmptyLabelVisible(skillNum <= 0);
        // Scrolling calls OnRecycleSkillChange to rebind pooled cards to positions in skillIds.
        recycleGrid.onDragChangeItem = OnRecycleSkillChange;
        recycleGrid.Reposition();
        if (recycleScrollView != null)
        {
            recycleScrollView.ResetPosition();
        }
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    /// <summary>
    /// Called by the filter page; the new settings are stored, counted into fbState and applied by
    /// SortSkill.
    /// </summary>
    private void FilterSkillUpdate(List<int> newRares, List<int> newValues, bool newNoShowLv, bool newNoShowNotHave)
    {
        skillRares = newRares;
        skillTypes = newValues;
        noShowSkillMaxLv = newNoShowLv;
        noShowNotHave = newNoShowNotHave;
        FilterValue fv = new FilterValue();
        fv.rareCount = skillRares.Count;
        fv.typeCount = skillTypes.Count;
        fv.notShowLv = noShowSkillMaxLv;
        fv.notShowDontHave = noShowNotHave;
        fbState.CheckFiltering(fv);
        SortSkill();
    }

    /// <summary>
    /// newNoShowNotHave is not stored or passed to fbState for weapons.
    /// </summary>
    private void FilterWeaponUpdate(List<int> newRares, List<int> newValues, bool newNoShowLv, bool newNoShowNotHave)
    {
        weaponRares = newRares;
        weaponTypes = newValues;
        noShowWeaponMaxLv = newNoShowLv;
        FilterValue fv = new FilterValue();
        fv.rareCount = weaponRares.Count;
        fv.typeCount = weaponTypes.Count;
        fv.notShowLv = noShowWeaponMaxLv;
        fbState.CheckFiltering(fv);
        SortWeapon();
    }

    /// <summary>
    /// Callback for the sorting page; clears item cards and rebuilds the weapon list under the new
    /// key.
    /// </summary>
    private void SetWeaponSorting()
    {
        clearList();
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
        SortWeapon();
        if (TheGrid != null)
        {
            TheGrid.repositionNow = true;
        }

        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    private void SortWeapon()
    {
        // RefreshSortCap runs first so the label below shows the caption for the current key.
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
        WeaponListSortType listSortType;
        // Any key that is not a WeaponListSortType name makes Enum.Parse throw, and the sort falls
        // back to Rare, including the stored key and its label.
        try
        {
            listSortType = (WeaponListSortType)Enum.Parse(typeof(WeaponListSortType), sortingKey);
        }
        catch
        {
            listSortType = WeaponListSortType.Rare;
            sortKeyLabel.text = Caption.Get("Rare");
            sortingKey = "Rare";
        }
        
        // Equip mode asks for equipped weapons only; both calls take the same tab, filters and
        // sort order.
        if(!this.isEquipWeapon)
        {
            weapons = ClientData.instance.weaponSystem.GetWeaponsByFilter(weaponCurrentTab,
            weaponRares, weaponTypes, noShowWeaponMaxLv, listSortType);
            isEquipLabel.text = Caption.Get("Weapon_unequip");
        }
        else
        {
            weapons = ClientData.instance.weaponSystem.GetEquipmentsByFilter(weaponCurrentTab,
            weaponRares, weaponTypes, noShowWeaponMaxLv, listSortType);
            isEquipLabel.text = Caption.Get("Weapon_equip");
        }

        // The grid count follows the fetched list so scrolling stops at its last weapon.
        int weaponNum = weapons.Count;
        recycleGrid.AllItemCount = weaponNum;
        recycleGrid.Reposition();
        List<UIRecycleScrollViewItem> uiRecycleScrollViewItemList = recycleGrid.GetChildList(true);
        recycleScrollView.movement = UIScrollView.Movement.Vertical;
        foreach (var item in uiRecycleScrollViewItemList)
        {
            item.gameObject.SetActive(false);
        }

        /// 初始化生成40個武器物件放在recycleGrid裡面備用
        for (int i = 0; i < weaponNum; i++)
        {
            GameObject newWeaponObj = null;
            // Uses the same pooling rule as SortSkill: rebind existing cards by index, and create
            // new ones only while the pool has fewer than 40.
            if (i >= uiRecycleScrollViewItemList.Count && uiRecycleScrollViewItemList.Count < 40
                && uiRecycleScrollViewItemList.Count <= weaponNum)
            {
                WeaponObject temp = weapons[i];
                // Weapon cards are also built from scPrefab and read WeaponsCard from it, so that
                // prefab must carry a WeaponsCard component.
                newWeaponObj = Instantiate(scPrefab) as GameObject;
                recycleGrid.AddChild(newWeaponObj.transform);
                MiscUtilities.ResetLocalTransformation(newWeaponObj.transform);
                newWeaponObj.SetActive(true);
                WeaponsCard weaponCard = newWeaponObj.GetComponent<WeaponsCard>();
                weaponCard.Setup(temp.uuid, WeaponCardType.OnlyIcon);
                MiscUtilities.ResetLocalTransformation(newWeaponObj.transform);
                recycleGrid.Reposition();
                uiRecycleScrollViewItemList = recycleGrid.GetChildList(false);
            }
            else if (i < uiRecycleScrollViewItemList.Count)
            {
                WeaponObject temp = weapons[i];
                newWeaponObj = uiRecycleScrollViewItemList[i].gameObject;
                newWeaponObj.SetActive(true);
                WeaponsCard weaponCard = newWeaponObj.GetComponent<WeaponsCard>();
                weaponCard.Setup(temp.uuid, WeaponCardType.OnlyIcon);
                MiscUtilities.ResetLocalTransformation(newWeaponObj.transform);
            }
            else
            {
                break;
            }
            newWeaponObj.SetActive(true);
        }
        // Scrolling calls OnRecycleItemChange to bind weapons beyond the pooled cards.
        recycleGrid.onDragChangeItem = OnRecycleItemChange;
        recycleGrid.Reposition();
        if (recycleScrollView != null)
        {
            recycleScrollView.ResetPosition();
        }
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
        // Publishes the list just built through the static field.
        nowWeaponObjs = weapons;
        weaponLimitLabel.enabled = true;
        weaponLimitLabel.text = ClientData.instance.weaponSystem.GetWeaponCount() + "/" + ClientData.instance.weaponSystem.GetWeaponLimit();
        ControlEmptyLabelVisible(weapons == null || weapons.Count <= 0);
        // Resets the scroll again after a short delay, once the grid has been laid out.
        StartCoroutine(ResetWeaponCardScroll());
    }

    /// <summary>
    /// Returns true and binds the card when index falls within weapons; returns false past the end,
    /// which tells the grid there is nothing to show there.
    /// </summary>
    private bool OnRecycleItemChange(int index, UIRecycleScrollViewItem item)
    {
        if(index <= weapons.Count - 1)
        {
            item.gameObject.SetActive(true);
            WeaponObject weaponObj = weapons[index];
            WeaponDesignData weaponDesignData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weaponObj.id);
            WeaponsCard weaponCard = item.gameObject.GetComponent<WeaponsCard>();
            weaponCard.Setup(weaponObj.uuid, WeaponCardType.OnlyIcon);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Same rule as the weapon callback but over skillIds; the card is rebound without calling
    /// SetActive.
    /// </summary>
    private bool OnRecycleSkillChange(int index, UIRecycleScrollViewItem item)
    {
        if(index <= skillIds.Count - 1)
        {
            StuffsCard card = item.gameObject.GetComponent<StuffsCard>();
            card.Setup(skillIds[index], StuffCardType.OnlyIcon, true);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Waits for the end of the current frame plus 0.1 seconds before resetting TheScroll.
    /// </summary>
    IEnumerator ResetWeaponCardScroll()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForSeconds(0.1f);
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    /// <summary>
    /// Returns a rank for ascending sorts: keys for Seniority, SkillType and ID keep their order,
    /// and other keys are inverted; a level of 5 becomes 6, then 999993, so higher levels rank
    /// first.
    /// </summary>
    internal static int GetSkillSortIdx(int skillID, string sortingKey)
    {
        int result = -1;
        if (sortingKey.Equals("Seniority"))
        {
            result = ClientData.instance.UserData.skillObjs.FindIndex(x => x.id == skillID);
        }
        else if (sortingKey.Equals("NumPossessed"))
        {
            result = ClientData.instance.GetSkillNum(skillID);
        }
        else if (sortingKey.Equals("Level"))
        {
            result = ClientData.instance.GetSkill(skillID).GetLv();
        }
        else
        {
            Skill skill = Skill.GetSkill(skillID);
            if (skill == null)
            {
                Debug.LogWarning(skillID + " ?!!!!!");
                // An unknown skill gets the largest rank, so it sorts last in ascending order.
                return 999999;
            }
            result = skill.GetPropertyByStr(sortingKey);
        }
        // The increment turns a FindIndex miss of -1 into 0; for Seniority the two subtractions
        // cancel, so index 3 returns 4.
        result++;
        if (sortingKey.Equals("Seniority") || sortingKey.Equals("SkillType") || sortingKey.Equals("ID"))
        {
            result = 999999 - result;
        }
        return 999999 - result;
    }

    internal static List<ObjectContainer> FilterSkillObj(List<int> rares, List<int> skillTypes, bool notShowFullLv = false, bool notShowDontHave = false)
    {
        // Works on a copy of UserData.skills, so FindAll leaves the user's list untouched; its
        // rules match filterSkillObj below.
        List<ObjectContainer> filterObjs = new List<ObjectContainer>(ClientData.instance.UserData.skills);

        return filterObjs.FindAll(oc => {
            Skill s = Skill.GetSkill(oc.id);
            SkillObject sObj = ClientData.instance.GetSkill(oc.id);
            bool flag = true;
            if (notShowFullLv)
            {
                // A skill at its max level fails this check and is hidden.
                flag &= (sObj.GetLv() != s.GetMaxLv());
            }

            if (notShowDontHave && ClientData.instance.GetSkillNum(oc.id) < 1)
            {
                flag = false;
            }
            return flag && rares.Contains(s.Rare) && skillTypes.Contains((int)s.skillType);
        });
    }

    private void sortSkillObj(List<Skill> objs)
    {
        // Seniority, ID and SkillType sort ascending; NumPossessed, Level and any other property
        // sort descending, because those comparisons swap u1 and u2.
        objs.Sort(delegate(Skill u1, Skill u2)
        {
            if (sortingKey.Equals("Seniority"))
            {
                int a = ClientData.instance.UserData.skillObjs.FindIndex(x => x.id == u1.id);
                int b = ClientData.instance.UserData.skillObjs.FindIndex(x => x.id == u2.id);
                return a.CompareTo(b);

            }

            if (sortingKey == "NumPossessed")
            {
                int a = ClientData.instance.GetSkillNum(u2.id);
                int b = ClientData.instance.GetSkillNum(u1.id);
                return a.CompareTo(b);
            }

            if (sortingKey == "Level")
            {
                int a = (ClientData.instance.GetSkill(u2.id)).GetLv();
                int b = (ClientData.instance.GetSkill(u1.id)).GetLv();
                return a.CompareTo(b);
            }

            if (sortingKey == "ID")
            {
                return u1.id.CompareTo(u2.id);
            }

            if (sortingKey == "SkillType")
            {
                int a = u1.GetPropertyByStr(sortingKey);
                return a.CompareTo(u2.GetPropertyByStr(sortingKey));
            }

            // Any other key is read through GetPropertyByStr, so a key the skill does not
            // recognise still reaches this line.
            return u2.GetPropertyByStr(sortingKey).CompareTo(u1.GetPropertyByStr(sortingKey));
        });
        // skillIds now holds only the filtered skills in sorted order, which is what the recycle
        // callbacks index.
        skillIds.Clear();
        for (int i = 0; i < objs.Count; i++)
        {
            skillIds.Add(objs[i].id);
        }
    }

    /// <summary>
    /// Keeps a skill only if its rarity and type are both in the chosen lists and neither hide flag
    /// excludes it.
    /// </summary>
    private List<Skill> filterSkillObj(List<int> rares, List<int> skillTypes, bool notShowFullLv = false, bool notShowDontHave = false)
    {
        return skillObjs.FindAll(s => {
            bool flag = true;
            if (notShowFullLv)
            {
                SkillObject sObj = ClientData.instance.GetSkill(s.id);
                // Logs every checked skill while the max-level filter is active.
                Debug.Log("id = " + s.id + " lv = " + sObj.GetLv() + " max = " + s.GetMaxLv());
                flag &= (sObj.GetLv() != s.GetMaxLv());
            }

            if (notShowDontHave && ClientData.instance.GetSkillNum(s.id) < 1)
            {
                flag = false;
            }
            return flag && rares.Contains(s.Rare) && skillTypes.Contains((int)s.skillType);
        });
    }


    /// <summary>
    /// Opens the weapon detail page for the clicked card and closes this page, with the detail page
    /// set to return to the backpack.
    /// </summary>
    public void clickWeaponDetail(WeaponsCard weapon)
    {
        // While the long-press info panel is showing, the click does nothing.
        if (weaponInfo != null && weaponInfo.gameObject.activeSelf)
        {
            return;
        }

        UIFramePage weaponDetailPage = UIFrameManager.GetPageFromURL("/weapondetailpage/");
        WeaponDetailPage detailpage = weaponDetailPage.GetComponent<WeaponDetailPage>();
        // Setup runs before the page is opened, so the detail page already holds the weapon's id
        // when it is shown.
        detailpage.Setup(weapon.UID, false);
        UIFrameManager.CloseURL(positionURL);
        UIFrameManager.GoURL("/weapondetailpage/");
        detailpage.SetGobackURL("/backpackpage/");
    }

}
