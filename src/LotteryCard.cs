/*
 * One entry in the lottery list. Clicking it asks for confirmation and shows the total price. Yes
 * copies this card's lottery ID and combo flag to the owning panel and starts the purchase.
 */
using UnityEngine;

public class LotteryCard : MonoBehaviour {
    public UILabel Title;
    public UITexture Banner;
    public LotteryPanel parent;
    public static bool busying = false;

    public int indexInList
    {
        get; set;
    }
    internal int LotteryID;
    internal bool isCombo;

    public void OnClick()
    {
        LotteryListObject obj = ClientData.instance.lotteryListObject[indexInList];

        string coinName = obj.coinType.CompareTo ("gem") == 0 ? Caption.Get ("Gem") : Caption.Get ("Gold");
        int price = obj.coinNum;
        if (isCombo) {
            // A combo card charges the single price times comboAmount; for example, 100 gems times
            // 10 gives 1000.
            price = price * obj.comboAmount;
        }
        LobbyMode.instance.MessageBox.Show (
            Caption.Get ("gacha_title"),
                string.Format (Caption.Get ("LotteryASk"), price, coinName),
                new MessageBox.Callback (GoLottery),
                new MessageBox.Callback (delegate {
                    // Declining the purchase clears the shared busy flag.
                    busying = false;

                })
        );

    }
    public void GoLottery(GameObject go)
    {
        parent.tempLotteryID = LotteryID;
        parent.tempCombo = isCombo;
        parent.BuyLottery();
    }
}
