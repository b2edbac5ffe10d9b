/*
 * Acts as one entry in the gift list and passes its actions to the parent GiftPanel. ClickButton
 * sets the parent's tempGiftObj to this card's gift and asks the parent to receive it. Dismissing
 * a unit takes two confirmations. DismissGiftUnit shows the sale price, AcceptDismiss restarts a
 * coroutine that shows a second box after 0.3s, and DoubleAcceptDismiss hands the gift to the
 * parent to dismiss.
 */
using UnityEngine;
using System.Collections;
using System;

public class GiftCard : MonoBehaviour
{

    /// <summary>
    /// Class element for gift panel
    /// </summary>
    public UILabel Title;
    public UILabel Detail;
    public UILabel Item;
    public UILabel Amount;
    public UIButton Receive;
    public GameObject DismissBtn;
    public GiftPanel parent;
    [HideInInspector]
    public GiftsListsObject GiftCradDetail;

    /// <summary>
    /// Indexes ClientData.instance.giftslistsObj, so it must match this card's position in that
    /// list.
    /// </summary>
    public int indexInList { get; set; }


    public void ClickButton()
    {


        // The parent's shared tempGiftObj is set just before each parent call so that it refers to
        // this card's gift.
        parent.tempGiftObj = GiftCradDetail;
        parent.ReceiveGift();

    }

    public void DismissGiftUnit()
    {

        int unitID = ClientData.instance.giftslistsObj[indexInList].gift.value;
        UnitDataObject dataObj = ClientData.GetUnitData(unitID);
        UnitObject unitObj = UIStatusView.GetUnitObjectFromLirary(unitID);

        string saleKPPrice = unitObj.GetKP().ToString();

        LobbyMode.instance.MessageBox.Show(
                LanguageLoader.GetInstance().GetCaption("TeamDismissTitle"),
                LanguageLoader.GetInstance().GetCaption("TeamDismissCaption") + "\n" + String.Format(Caption.Get("TeamDismissReward"), saleKPPrice, Caption.Get("Karma")), new MessageBox.Callback(AcceptDismiss), null);
    }
    
    public void AcceptDismiss(GameObject go)
    {
        // Stopping by name first leaves at most one pending second confirmation if accept is
        // pressed repeatedly.
        StopCoroutine("AcceptingDismiss");
        StartCoroutine("AcceptingDismiss");
    }

    IEnumerator AcceptingDismiss()
    {
        yield return new WaitForSeconds(0.3f);

        // The unit id and price are read again after the delay, from the same list entry as the
        // first box.
        int unitID = ClientData.instance.giftslistsObj[indexInList].gift.value;
        UnitDataObject dataObj = ClientData.GetUnitData(unitID);
        UnitObject unitObj = UIStatusView.GetUnitObjectFromLirary(unitID);

        string saleKPPrice = unitObj.GetKP().ToString();

        LobbyMode.instance.MessageBox.Show(
                LanguageLoader.GetInstance().GetCaption("TeamDismissTitle"),
                LanguageLoader.GetInstance().GetCaption("TeamDismissDoubleCaption") + "\n" + String.Format(Caption.Get("TeamDismissReward"), saleKPPrice, Caption.Get("Karma")), new MessageBox.Callback(DoubleAcceptDismiss), null);
    }
    public void DoubleAcceptDismiss(GameObject go)
    {
        parent.tempGiftObj = GiftCradDetail;
        parent.DismissGiftUnit();
    }
}
