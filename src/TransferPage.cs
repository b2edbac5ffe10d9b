/*
 * Shows a unit's current stats beside a preview of the unit it promotes into, lists the promotion
 * costs as cards, and sends the promotion request. OnOpen takes unitID from backStatus and hides
 * that card, enables the commit button from CanPromotion, fills the before/after cards through
 * SetupUnitInfo, then rebuilds the cost list. OnClose destroys the cost cards, refreshes Root and
 * shows backStatus again. ClickPromotion asks for confirmation and runs Promoting, which calls the
 * server, reloads user data and, on success, closes this page and Root.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TransferPage : UIFramePage
{
    public UnitDetailPage Root;
    public UnitsCard backStatus;
    public UIButton CommitButton;
    public UILimitCount NowLimit;
    public UILabel NowLvLabel;
    public UISprite BasePromoteCheck;
    public UIScrollView TheScroll;
    public UIGrid TheGrid;
    public GameObject LvLimitConditionCard;
    public GameObject UnitBefore;
    public UnitsCard BeforeUnitsCard;
    public GameObject UnitAfter;
    public UnitsCard AfterUnitsCard;
    public GameObject PromoteCardPrefab;
    /// <summary>
    /// Unit being promoted. OnOpen overwrites it from backStatus when backStatus is set; the cost
    /// list, CanPromotion and the preview all look up promotion data by this id.
    /// </summary>
    public int unitID = 0;

    /// <summary>
    /// Cost cards built by GenCard. clearList destroys every card listed here, so any card made
    /// outside GenCard would not be removed.
    /// </summary>
    private List<PromotionCard> conditionList;
    /// <summary>
    /// Set by SetupUnitInfo; SwitchUnitInfo reads it to decide whether the preview card may be
    /// shown at all.
    /// </summary>
    private bool hasPromotionData = false;

    void Start()
    {

    }
    void Update()
    {

    }

    public override void OnOpen(string[] param)
    {
        // unitID must be taken from backStatus before CanPromotion and openConditionList run,
        // because both look it up.
        if (backStatus != null)
        {
            unitID = backStatus.unitID;
            backStatus.gameObject.SetActive(false);
        }

        if (CanPromotion())
        {
            CommitButton.isEnabled = true;
        }
        else
        {
            CommitButton.isEnabled = false;
        }

        // SetupUnitInfo itself reads backStatus.unitID for the current unit, while the preview
        // uses the unitID field.
        SetupUnitInfo();

        openConditionList();
        base.OnOpen(param);
    }

    public override void OnClose()
    {
        clearList();

        if (backStatus != null)
        {
            Root.Refresh();
            backStatus.gameObject.SetActive(true);
        }

        base.OnClose();
    }

    public void openConditionList()
    {
        // Destroys the cards from any earlier open and makes sure conditionList exists before
        // GenCard adds to it.
        clearList();
        UnitPromotionObject promoInfo = ClientData.GetPromotionObject(unitID);

        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }

        UnitObject thisUnit = ClientData.instance.GetUnit(this.unitID);
        NowLvLabel.text = "Lv." + thisUnit.GetLv().ToString();
        NowLimit.limit = thisUnit.limit;

        // Only non-main units switch from the level label to the limit display; main units keep
        // whatever state the labels already had.
        if (UnitDataObject.IsMyMainUnit(unitID))
        {
        }
        else
        {
            NowLvLabel.gameObject.SetActive(false);
            NowLimit.gameObject.SetActive(true);
        }

        PromotionCard.SetReach(CanPromotion(), BasePromoteCheck);
        // The level-limit condition card is shown only for units that are not the player's main
        // unit.
        LvLimitConditionCard.SetActive(!UnitDataObject.IsMyMainUnit(unitID));

        // The base check sprite and labels are set before this return, so a unit with no promotion
        // data still shows its level and an unmet check, just with an empty list.
        if (promoInfo == null)
            return;

        //Item
        for (int i = 0; i < promoInfo.item.Length; i++)
        {
            int id = promoInfo.item[i];
            PromotionCard card = GenCard();
            // Each required item gets its own card with an amount of 1; duplicate ids in the array
            // give duplicate cards.
            card.Setup(id, 1);
        }

        //mythoff & BT
        for (int i = 0; i < promoInfo.breakThrough.Length; i++)
        {
            int mExp = promoInfo.breakThrough[i];
            if (mExp < 1)
                continue;

            // Maps the array index to a card id: index 0 gives 17, indexes 1 to 6 give index + 2,
            // and index 7 or higher ends the loop. For example {2, 0, 5} yields card 17 with 2 and
            // card 4 with 5; the 0 entry is skipped.
            int id = -1;
            if (i == 0)
            {
                id = 17;
            }
            else if (i > 0 && i < 7)
            {
                id = i + 2;
            }
            else
            {
                break;
            }

            PromotionCard card = GenCard();
            card.Setup(id, mExp);
        }

        // Currency cards follow the item and breakthrough cards in the fixed order gold, gem,
        // karma, and each appears only when its amount is above zero.
        if (promoInfo.gold > 0)
        {
            PromotionCard card = GenCard();
            card.SetupCurrency("gold", promoInfo.gold);
        }

        if (promoInfo.gem > 0)
        {
            PromotionCard card = GenCard();
            card.SetupCurrency("gem", promoInfo.gem);
        }

        if (promoInfo.kp > 0)
        {
            PromotionCard card = GenCard();
            card.SetupCurrency("karma", promoInfo.kp);
        }

        // Asks the grid to lay out the new cards and resets the scroll once more, now that all
        // cards have been added.
        TheGrid.repositionNow = true;
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    /// <summary>
    /// Instantiates the card prefab under TheGrid with a reset local transform, activates it and
    /// records it in conditionList so clearList can destroy it later.
    /// </summary>
    public PromotionCard GenCard()
    {
        GameObject go = Instantiate(PromoteCardPrefab) as GameObject;
        TheGrid.AddChild(go.transform);
        MiscUtilities.ResetLocalTransformation(go.transform);
        go.SetActive(true);

        PromotionCard Card = go.GetComponent<PromotionCard>();
        conditionList.Add(Card);
        return Card;
    }

    /// <summary>
    /// Safe to call before any list exists: the first call only creates the empty list.
    /// </summary>
    public void clearList()
    {
        if (conditionList == null)
            conditionList = new List<PromotionCard>();

        foreach (PromotionCard card in conditionList)
        {
            GameObject.Destroy(card.gameObject);
        }
        conditionList.Clear();
    }

    private delegate void nonParamFunc();

    public void SetupUnitInfo()
    {
        //此处为基础资讯
        BeforeUnitsCard.Setup(backStatus.unitID, UnitCardType.fulldetail, true, false);
        UnitDataObject dataObj = ClientData.GetUnitData(backStatus.unitID);
        UnitObject uobj = ClientData.instance.GetUnit(backStatus.unitID);
        // A unit the player does not own falls back to a level-one unit object so the before card
        // can still show stats.
        if (uobj == null) { uobj = UnitsCard.GetLvOneUnitObject(backStatus.unitID); }

        UnitObject unitObj = UnitsCard.CreateUnitObjectLvLimit(backStatus.unitID, uobj.GetLv(), uobj.limit);

        BeforeUnitsCard.SetAbility(unitObj);
        if (BeforeUnitsCard.LvLabel != null)
        {
            BeforeUnitsCard.LvLabel.text = "Lv." + unitObj.GetLv().ToString();
            BeforeUnitsCard.LvLabel.gameObject.SetActive(true);
        }
        if (BeforeUnitsCard.MaxLvLabel != null)
        {
            // Max level shown is the data level cap plus 5 per limit step; a cap of 50 with limit
            // 2 shows 60.
            BeforeUnitsCard.MaxLvLabel.text = (dataObj.levelCap + (unitObj.limit * 5)).ToString();
        }

        //TransferTo
        //此处为预测animation能力
        UnitPromotionObject promoInfo = ClientData.GetPromotionObject(unitID);
        // With no promotion data the preview is left out and SwitchUnitInfo shows only the before
        // card.
        if (promoInfo == null)
        {
            hasPromotionData = false;
            SwitchUnitInfo();
            return;
        }
        hasPromotionData = true;

        AfterUnitsCard.Setup(promoInfo.promote, UnitCardType.fulldetail, true, false);
        dataObj = ClientData.GetUnitData(promoInfo.promote);
        // The preview is always built at level 1 with limit 0, so its max level label is just the
        // target's level cap.
        unitObj = UnitsCard.CreateUnitObjectLvLimit(promoInfo.promote, 1, 0);

        AfterUnitsCard.SetAbility(unitObj);
        if (AfterUnitsCard.LvLabel != null)
        {
            AfterUnitsCard.LvLabel.text = "Lv." + unitObj.GetLv().ToString();
            AfterUnitsCard.LvLabel.gameObject.SetActive(true);
        }
        if (AfterUnitsCard.MaxLvLabel != null)
        {
            AfterUnitsCard.MaxLvLabel.text = (dataObj.levelCap + (unitObj.limit * 5)).ToString();
        }

        // Both cards are turned on here; the first SwitchUnitInfo call then hides the preview and
        // shows the current unit.
        UnitBefore.SetActive(true);
        UnitAfter.SetActive(true);
    }
    /// <summary>
    /// No promotion data means false. A main unit below its max level passes; at max level it needs
    /// limit 6 or more. Any other unit needs limit 6 or more, so limit 5 gives false.
    /// </summary>
    private bool CanPromotion()
    {
        UnitPromotionObject promoInfo = ClientData.GetPromotionObject(unitID);
        if (promoInfo == null)
            return false;

        bool result = true;

        UnitObject uo = ClientData.instance.UserData.GetUnitObjByID(unitID);
        if (UnitDataObject.IsMyMainUnit(unitID))
        {
            if (uo.GetLv() != uo.GetMaxLv())
            {
            }
            else
            {
                if (uo.limit < 6)
                    result = false;
            }
        }
        else
        {
            if (uo.limit < 6)
                result = false;
        }

        return result;
    }

    public void ClickPromotion()
    {
        BaseLobbyMode.instance.OpenMsg(Caption.Get("Transfer"), Caption.Get("Transfer_Tips"), delegate(GameObject go)
        {
            CoroutineHub.GetInstance().StopCoroutine("Promoting");
            CoroutineHub.GetInstance().StartCoroutine(Promoting());
        });
    }

    public IEnumerator Promoting()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject response = new ServerResponseObject();

        param.Add("unitId", backStatus.unitID);

        // Steps the REST call's enumerator by hand and yields each step, so the request runs
        // inside this coroutine and response is filled once the loop ends.
        IEnumerator call = ServerUtil.RESTCall("PromoteUnit", param, response);
        while (call.MoveNext())
        {
            yield return call.Current;
        }
        // User data is reloaded before the response is checked, so it is refreshed on failure as
        // well as success.
        call = BaseLobbyMode.instance.UpdateUserData();
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        // A failed call shows the error code, and confirming closes InitPrefab and loads scene 0.
        if (response.IsFailed)
        {
            string caption = Caption.Get("error_WithCode", new string[] { response.Result });
            BaseLobbyMode.instance.CloseConnectingPage();
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), caption, delegate(GameObject go)
            {
                InitPrefab.Close();
                Application.LoadLevel(0);
            });
            yield break;
        }

        // A reply other than "ok" is shown as a message keyed by that reply, and the page stays
        // open.
        if (!response.Result.Equals("ok"))
        {
            string caption = Caption.Get(response.Result);
            BaseLobbyMode.instance.CloseConnectingPage();
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(response.Result), null);
            yield break;
        }

        // On success closes Root and this page, goes to Root's back-to-team URL, then replaces the
        // connecting page with a success message.
        nonParamFunc clearFunc = delegate
        {
            this.Root.Close();
            UIFrameManager.CloseURL(this.URL);

            UIFrameManager.GoURL(this.Root.BackTeamButton.goURL);

            BaseLobbyMode.instance.CloseConnectingPage();
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Transfer"), Caption.Get("Transfer_Success"), null);
        };
        clearFunc();

        // After the navigation, BaseLobbyMode's RunEvent is started on the coroutine hub.
        CoroutineHub.GetInstance().StartCoroutine(BaseLobbyMode.instance.RunEvent());
    }

    public void SwitchUnitInfo()
    {
        ButtonSFX.ins.Open();

        if (!hasPromotionData)
        {
            UnitBefore.SetActive(true);
            UnitAfter.SetActive(false);
        }
        else
        {
            // Toggles between the two cards using the preview's current visibility: if the preview
            // is showing, the before card is shown instead, and the other way round.
            bool canSee = this.UnitAfter.activeInHierarchy;

            UnitBefore.SetActive(canSee);
            UnitAfter.SetActive(!canSee);
        }

    }

    public void SwitchUnitStatus()
    {
        ButtonSFX.ins.Ok();

        // Both cards get the before card's current status-panel visibility, so they switch
        // together and stay in step.
        bool canSee = BeforeUnitsCard.StatusAbility.activeInHierarchy;

        BeforeUnitsCard.SwitchStatus(canSee);
        AfterUnitsCard.SwitchStatus(canSee);
    }
}
