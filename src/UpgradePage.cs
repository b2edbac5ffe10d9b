/*
 * Previews and applies experience items to either a unit or a skill, with the mode set by the
 * page's URL. OnOpen fills the original and result cards, disables the upgrade button at max level
 * and builds one UpgradeCard per allowed item. RefreshResult sums their experience into myTotalExp
 * and updates the result preview. CommitUpgrade checks that sum and starts CommitUseItem, which
 * passes each used item to BaseLobbyMode.instance.UseItem and then reopens the page's URL.
 * materialList is created by clearList, so the item list must be built before totals are read.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UpgradePage : UIFramePage
{
    public UnitDetailPage Root;
    public UnitsCard backStatus;
    public UIScrollView TheScroll;
    public UIGrid TheGrid;
    public GameObject MaterialCardPrefab;

    public UILabel TotalExpLabel;
    public UIButton UseUpgradeBtn;

    public UnitsCard OriginalCard;
    public UnitsCard ResultCard;

    public UISprite TipsReachMaxLevel;

    string ActiveURL = string.Empty;

    public int unitID;
    private int myTotalExp;
    /// <summary>
    /// Read by Update to show the max-level tip; set in OnOpen and RefreshResult.
    /// </summary>
    internal bool reachMaxLv = false;
    /// <summary>
    /// One UpgradeCard per listed item; the experience totals and the commit loop read from it.
    /// </summary>
    private List<UpgradeCard> materialList;

    //sskill
    public UIFramePage SkillBackPageRoot;
    public ButtonController BackBtn;
    public StuffsCard UpgradeSkill;
    public StuffsCard OriginSkill;
    public StuffsCard ResultSkill;
    public int skillID = 0;

    public GameObject CantWatchTips;

    public GameObject ExpObj;
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // SetActive is called only when the tip's state differs from reachMaxLv.
        if ((TipsReachMaxLevel != null) && (TipsReachMaxLevel.gameObject.activeSelf != reachMaxLv))
            TipsReachMaxLevel.gameObject.SetActive(reachMaxLv);
    }

    public bool isUpgradeUnit()
    {
        // Both URLs use unit mode; only "/skillupgradepage/" uses skill mode, and any other URL
        // matches neither.
        return (URL.Equals("/unitupgradepage/") || URL.Equals("/expbookupgradepage/"));
    }

    public bool isUpgradeSkill()
    {
        return URL.Equals("/skillupgradepage/");
    }

    public override void OnOpen(string[] param)
    {
        // The third parameter is the unit ID, -1 when absent or empty; a non-numeric value makes
        // int.Parse throw.
        int inputUnitID = (param.Length <= 2 || string.IsNullOrEmpty(param[2])) ? -1 : int.Parse(param[2]);

        if (isUpgradeUnit())
        {
            // A linked back card takes priority over the URL parameter for choosing the unit.
            unitID = (backStatus == null) ? inputUnitID : backStatus.unitID;
            OriginalCard.Setup(unitID, UnitCardType.fulldetail);
            ResultCard.Setup(unitID, UnitCardType.fulldetail);
            bool hasPreData = ResultCard.InitPreData();
            TotalExpLabel.text = "0";
            UnitObject uObj = ClientData.instance.GetUnit(unitID);
            // A unit already at its max level gets a disabled button and the max-level tip.
            if (uObj != null && uObj.GetLv() == uObj.GetMaxLv())
            {
                UseUpgradeBtn.isEnabled = false;
                reachMaxLv = true;
            }
            else
            {
                UseUpgradeBtn.isEnabled = true;
                reachMaxLv = false;
            }

            // Hidden while this page is open and shown again in OnClose.
            if (backStatus != null)
                backStatus.gameObject.SetActive(false);

            // Without preview data the experience display, result card and button are hidden and
            // the tips object is shown instead.
            ExpObj.SetActive(hasPreData);
            ResultCard.gameObject.SetActive(hasPreData);
            UseUpgradeBtn.gameObject.SetActive(hasPreData);
            CantWatchTips.SetActive(!hasPreData);

            openItemList();
        }
        else if (isUpgradeSkill())
        {
            // The skill comes from the UpgradeSkill card, not from the parameters.
            skillID = UpgradeSkill.skillID;
            OriginSkill.Setup(skillID, StuffCardType.ShortData);
            ResultSkill.Setup(skillID, StuffCardType.ShortData);
            bool hasPreData = ResultSkill.InitPreData();
            TotalExpLabel.text = "0";
            SkillObject uObj = ClientData.instance.GetSkill(skillID);
            if (uObj != null && uObj.GetLv() == Skill.GetSkill(skillID).GetMaxLv())
            {
                UseUpgradeBtn.isEnabled = false;
                reachMaxLv = true;
            }
            else
            {
                UseUpgradeBtn.isEnabled = true;
                reachMaxLv = false;
            }

            ExpObj.SetActive(hasPreData);
            ResultSkill.gameObject.SetActive(hasPreData);
            UseUpgradeBtn.gameObject.SetActive(hasPreData);
            CantWatchTips.SetActive(!hasPreData);

            openItemListForSkill();
        }
        base.OnOpen(param);
    }

    public override void OnClose()
    {
        clearList();
        // The root page is refreshed before the back card is shown again, so it reflects any
        // upgrade.
        if ((backStatus != null) && (Root != null))
        {
            
            Root.Refresh();
            backStatus.gameObject.SetActive(true);
        }

        base.OnClose();
    }

    public void openItemList()
    {
        clearList();
        //scroll view reset
        if (TheScroll != null)
            TheScroll.ResetPosition();

        foreach (ItemDataObject iItem in ClientData.instance.staticItemData)
        {
            // Unit upgrades list only items 14 to 16 inclusive.
            if (iItem.id < 14 || iItem.id > 16)
                continue;

            GameObject materialCard = Instantiate(MaterialCardPrefab) as GameObject;
            TheGrid.AddChild(materialCard.transform);
            MiscUtilities.ResetLocalTransformation(materialCard.transform);
            materialCard.SetActive(true);
            UpgradeCard newMaterial = materialCard.GetComponent<UpgradeCard>();
            if (newMaterial == null)
            {
                Debug.Log("card is null"); continue;
            }
            newMaterial.Setup(iItem.id);
            materialList.Add(newMaterial);
        }

        TheGrid.repositionNow = true; //only word with animate on 
        //scroll view reset
        if (TheScroll != null)
            TheScroll.ResetPosition();
    }


    public void openItemListForSkill()
    {
        clearList();
        //scroll view reset
        if (TheScroll != null)
            TheScroll.ResetPosition();

        foreach (ItemDataObject iItem in ClientData.instance.staticItemData)
        {
            // && binds tighter than ||, so an item is skipped when its ID is below 3, or above 8
            // and not 17; items 3 to 8 and 17 are kept, e.g. 9 is skipped.
            if (iItem.id < 3 || iItem.id > 8 && iItem.id != 17)
                continue;

            GameObject materialCard = Instantiate(MaterialCardPrefab) as GameObject;
            TheGrid.AddChild(materialCard.transform);
            MiscUtilities.ResetLocalTransformation(materialCard.transform);
            materialCard.SetActive(true);
            UpgradeCard newMaterial = materialCard.GetComponent<UpgradeCard>();
            if (newMaterial == null)
            {
                Debug.Log("card is null"); continue;
            }
            newMaterial.Setup(iItem.id);
            materialList.Add(newMaterial);
        }

        TheGrid.repositionNow = true; //only word with animate on 
        //scroll view reset
        if (TheScroll != null)
            TheScroll.ResetPosition();
    }


    /// <summary>
    /// Creates the list on first use, then destroys every listed card's GameObject before emptying
    /// it.
    /// </summary>
    public void clearList()
    {
        if (materialList == null)
            materialList = new List<UpgradeCard>();

        foreach (UpgradeCard ug in materialList)
            Destroy(ug.gameObject);
        materialList.Clear();
    }

    /// <summary>
    /// Recomputes myTotalExp from all material cards and adds the current exp for the preview. isUp
    /// is true when that total exceeds the exp at max level, e.g. current 500 plus 300 from items
    /// against 700 gives 800, so isUp is true. A missing unit or skill counts as 0 current exp and
    /// leaves isUp false.
    /// </summary>
    public void RefreshResult()
    {
        bool isUp = false;
        reachMaxLv = isReachMaxLevel();
        //count exp
        myTotalExp = 0;
        foreach (UpgradeCard ug in materialList)
            myTotalExp += ug.GetTotalExp();
        TotalExpLabel.text = myTotalExp.ToString();

        if (isUpgradeUnit())
        {
            UnitObject uObj = ClientData.instance.GetUnit(unitID);
            int TotalExp = myTotalExp + (uObj == null ? 0 : uObj.exp);
            if (ResultCard != null)
            {
                if (uObj != null)
                {
                    int MaxExp = uObj.GetLevelExp(uObj.GetMaxLv());
                    if (TotalExp > MaxExp)
                        isUp = true;
                }
                ResultCard.SetPreData(TotalExp, isUp);
            }
        }
        else if (isUpgradeSkill())
        {
            SkillObject ss = ClientData.instance.GetSkill(skillID);
            int total = myTotalExp + (ss == null ? 0 : ss.exp);
            if (ResultSkill != null)
            {
                Skill so = Skill.GetSkill(skillID);
                if (ss != null && so != null)
                {
                    int maxExp = ss.GetLevelExp(so.GetMaxLv());
                    if (total > maxExp)
                        isUp = true;
                }
                ResultSkill.SetPreData(total, isUp);
            }
        }
    }

    /// <summary>
    /// Sums into a local that hides the field, so myTotalExp is left unchanged; true when the level
    /// for current plus item exp reaches the max level, false when the unit or skill is missing.
    /// </summary>
    public bool isReachMaxLevel()
    {
        bool ret = false;
        int myTotalExp = 0;
        foreach (UpgradeCard ug in materialList)
            myTotalExp += ug.GetTotalExp();

        if (isUpgradeUnit())
        {
            UnitObject uObj = ClientData.instance.GetUnit(unitID);
            if (uObj != null)
                ret = uObj.GetLevel(uObj.exp + myTotalExp) >= uObj.GetMaxLv();
        }
        else if (isUpgradeSkill())
        {
            SkillObject ss = ClientData.instance.GetSkill(skillID);
            Skill so = Skill.GetSkill(skillID);
            if (ss != null)
                ret = ss.GetLevel(ss.exp + myTotalExp) >= so.GetMaxLv();
        }
        return ret;
    }

    /// <summary>
    /// Returns the sum from the last RefreshResult, not a fresh count.
    /// </summary>
    public int GetTotalExp()
    {
        return myTotalExp;
    }

    /// <summary>
    /// Sums the experience of every card except those whose itemID equals id.
    /// </summary>
    public int GetExpExceptID(int id)
    {
        int tmp = 0;
        foreach (UpgradeCard ug in materialList)
        {
            if (ug.itemID == id)
                continue;
            tmp += ug.GetTotalExp();
        }
        return tmp;
    }

    public void CommitUpgrade()
    {
        // myTotalExp comes from the last RefreshResult, so nothing is committed until at least one
        // point of item exp has been counted.
        if (myTotalExp < 1)
        {
            ButtonSFX.ins.Cancel();
            return;
        }
        ButtonSFX.ins.Ok();
        StartCoroutine(CommitUseItem());
    }

    IEnumerator CommitUseItem()
    {
        BaseLobbyMode.instance.OpenConnectingPage();
        foreach (UpgradeCard uc in materialList)
        {
            // Cards with a use count below 1 are skipped; each remaining item is sent separately,
            // one after another.
            if (uc.GetUseCount() < 1)
                continue;

            if (isUpgradeUnit())
            {
                //		use [id]/[count]
                IEnumerator ie = BaseLobbyMode.instance.UseItem(uc.itemID, uc.GetUseCount(), "use", unitID, -1);
                // Stepping the nested iterator and yielding each Current makes the loop wait for
                // each request before the next.
                while (ie.MoveNext())
                    yield return ie.Current;
                if(Root != null)
                    Root.RefreshSaleKP(ClientData.instance.GetUnit(unitID));
            }
            else if (isUpgradeSkill())
            {
                IEnumerator ie = BaseLobbyMode.instance.UseItem(uc.itemID, uc.GetUseCount(), "use", -1, skillID);
                while (ie.MoveNext())
                    yield return ie.Current;
            }
        }
        // Appends unitID, adding a slash only when URL lacks one, e.g. "/unitupgradepage/" with
        // unit 42 gives "/unitupgradepage/42"; skill mode appends unitID as well.
        string mURL = URL + (URL[URL.Length-1].Equals('/') ? string.Empty : "/") + unitID.ToString();
        UIFrameManager.GoURL(mURL);
        BaseLobbyMode.instance.CloseConnectingPage();
    }
}
