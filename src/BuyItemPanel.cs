/*
 * A quantity-picker dialog for shop purchases. Setup records what is being bought, its price and
 * currency, and how many the player already holds. AmountUp and AmountDown step the count and
 * clamp it. Commit hides the dialog and runs the BuyStuff request as a coroutine on the parent
 * panel. Holding an amount button works like this: OnPressAmountUp or OnPressAmountDown store a
 * start time and a direction, Update repeats the step while the button is held, and OnRelease ends
 * the repeat. A successful reply replaces the cached user data, and a karma unit purchase also
 * queues the units on the gift panel and waits for asset preloading.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class BuyItemPanel : MonoBehaviour
{
    /// <summary>
    /// Global cap on owned plus bought quantity, applied to every item type in AmountUp.
    /// </summary>
    public static int ItemNumLimit = 999;

    /// <summary>
    /// Set only by the first panel to be enabled (see OnEnable), so GetInstance returns null until
    /// then.
    /// </summary>
    private static BuyItemPanel instance;
    public static BuyItemPanel GetInstance()
    {
        return instance;
    }

    public UILabel itemNumLabel;
    public UILabel captionLabel;
    public UILabel Title;
    public ItemPanel parent;

	/// <summary>
	/// Extra cap on owned plus bought, checked only for units.
	/// </summary>
	[HideInInspector]
	public int MaxLimit = 6;

    private ShopItemType itemType;
    private int itemID;
    /// <summary>
    /// Placeholder price until Setup runs; it keeps the cost checks restrictive before that.
    /// </summary>
    private int itemPrice = 99999;
    private GameCurrency itemCurrency;
    private int purchaseCount;
    private int itemCount;

    private bool onHold = false;
    private float modifiedRate;
    private int modifiedTimes;
    private int modifiedRange;  // +1 amount up; -1 amount down
    /// <summary>
    /// Hold timing: the first repeat comes after startHoldRange (0.5s), repeats then come every
    /// 0.08s, and after ten repeats every 0.24s with a step of 10.
    /// </summary>
    private float modifiedRate_One = 0.08f;
    private float modifiedRate_Ten = 0.24f;
    private float startHoldRange = 0.5f;
    /// <summary>
    /// float.MaxValue marks "not pressed": the elapsed time is then negative, so Update never
    /// reaches the hold thresholds.
    /// </summary>
    private float startPress = float.MaxValue;

    public void Setup(ShopItemType type, int id, int price, GameCurrency currency)
    {
        // Every new item starts at a quantity of 1, whatever was chosen before.
        purchaseCount = 1;
        if (type == ShopItemType.Item)
        {
            itemCount = ClientData.instance.GetItemNum(id);
        }
        else if (type == ShopItemType.Skill)
        {
            itemCount = ClientData.instance.GetSkillNum(id);
        }
        else if (type == ShopItemType.Unit)
        {
			UnitObject unit = ClientData.instance.UserData.units.Find(UO => UO.id == id);
            // -1 stands for a unit the player does not own.
            itemCount = unit == null ? -1 : unit.limit;
        }
        itemType = type;
        itemID = id;
        itemPrice = price;
        itemCurrency = currency;
        Refresh();
    }

    public void AmountUp()
    {
        int currencyQuantity = 0;
        if (itemCurrency == GameCurrency.Gold)         currencyQuantity = ClientData.instance.UserData.gold;
        else if (itemCurrency == GameCurrency.Gem)     currencyQuantity = ClientData.instance.UserData.gem;
        else if (itemCurrency == GameCurrency.Karma)   currencyQuantity = ClientData.instance.UserData.karma;

        // A modifiedRange of 0 means a single tap, which steps by 1; during a hold the step is +1,
        // or +10 after ten repeats.
        purchaseCount += modifiedRange == 0 ? 1 : modifiedRange;
        bool audioSwitch = false;

        // Clamps run in this order: unit cap, global cap, affordability, then a floor of 1. With
        // 500 gold, a price of 120 and a count of 4, stepping to 5 costs 600, so the count becomes
        // 500/120 = 4.
        if (itemType == ShopItemType.Unit && (purchaseCount + itemCount) > MaxLimit)
        {
            purchaseCount = MaxLimit - itemCount;
            audioSwitch = true;
        }

        if (purchaseCount + itemCount > ItemNumLimit)
        {
            purchaseCount = ItemNumLimit - itemCount;
            audioSwitch = true;
        }

        if (purchaseCount * itemPrice > currencyQuantity)
        {
            purchaseCount = currencyQuantity / itemPrice;
            audioSwitch = true;
        }

        // The floor comes last, so an item the player cannot afford still shows 1.
        if (purchaseCount < 1)
        {
            purchaseCount = 1;
            audioSwitch = true;
        }

        Refresh();

        // Any clamp ends the hold repeat and plays a different sound, signalling that the limit
        // was hit.
        if (audioSwitch)
        {
            OnRelease();
            SystemSFX.GetInstance().Play("SFX/System/select");
        }
        else
        {
            SystemSFX.GetInstance().Play("SFX/System/tip");
        }
    }

    public void AmountDown()
    {
        // Abs turns the negative hold direction (-1 or -10) into an amount to subtract.
        purchaseCount -= modifiedRange == 0 ? 1 : Mathf.Abs(modifiedRange);
        bool audioSwitch = false;
        if (purchaseCount < 1)
        {
            purchaseCount = 1;
            audioSwitch = true;
        }
        Refresh();

        if (audioSwitch)
        {
            OnRelease();
            SystemSFX.GetInstance().Play("SFX/System/select");
        }
        else
        {
            SystemSFX.GetInstance().Play("SFX/System/tip");
        }
    }

    /// <summary>
    /// Karma purchases take their texts from Caption, other currencies from LanguageLoader. The
    /// format receives the total cost as {0} and the currency caption, looked up by the enum name,
    /// as {1}.
    /// </summary>
    public void Refresh()
    {
        string captionFormat = string.Empty;
        if (itemCurrency == GameCurrency.Karma)
        {
            this.Title.text = Caption.Get("KarmaPurchaseItem");
            captionFormat = Caption.Get("KarmaBuyCaption");
        }
        else
        {
            this.Title.text = LanguageLoader.GetInstance().GetCaption("BuyItemTitle");
            captionFormat = LanguageLoader.GetInstance().GetCaption("BuyItemCaption");
        }
        string currencyCaption = LanguageLoader.GetInstance().GetCaption(itemCurrency.ToString());
        captionLabel.text = string.Format(captionFormat, purchaseCount * itemPrice, currencyCaption);
        itemNumLabel.text = purchaseCount.ToString();
    }

    public void Commit()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok");
        // The dialog is deactivated before the request, so the coroutine has to run on the parent;
        // Unity cannot start a coroutine on an inactive object.
        gameObject.SetActive(false);
        parent.StartCoroutine(BuyItem());
    }

    IEnumerator BuyItem()
    {
        LobbyMode.instance.LoadingPanel.Show();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.LocalDataCache.seqID);
        param.Add("itemType", (int)itemType);
        param.Add("itemID", itemID);
        param.Add("itemCount", purchaseCount);
        if (itemCurrency == GameCurrency.Karma)
        {
            param.Add("buyKPItem", true);
        }
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("BuyStuff", param, SRO);
        // Drives the nested REST enumerator by hand, passing on each yield so that it runs within
        // this coroutine.
        while (call.MoveNext())
            yield return call.Current;
        LobbyMode.instance.LoadingPanel.Close();

        if (SRO.IsFailed)
        {
            if (SRO.IsDisconnect)
            {
                // After a disconnect, confirming the message closes InitPrefab and reloads scene
                // 0.
                LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), Caption.Get("Net_Error"), delegate(GameObject sender)
                {
                    InitPrefab.Close();
                    Application.LoadLevel(0);
                }, false);
            }
            else
            {
                LobbyMode.instance.MessageBox.Show("Error", Caption.Get("error_WithCode", SRO.Result), null, false);
            }
        }
        else if (SRO.Result.StartsWith("error_"))
        {
            LobbyMode.instance.MessageBox.Show("Error", Caption.Get(SRO.Result), null, false);
        }
        else
        {
			SystemSFX.GetInstance().Play("SFX/cash");
            // The old unit library is stored before UserData is replaced, so the gift panel keeps
            // the pre-purchase state.
            LobbyMode.instance.giftPanel.oldUnitLibrary = ClientData.instance.UserData.unitsLibrary;
            ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);

            if (itemCurrency == GameCurrency.Karma)
            {
                // Builds caption keys such as "unit_12" for units or "Item_5" from the enum name
                // for other types.
                var subject = itemType == ShopItemType.Unit ? "unit" : itemType.ToString();
                string successResponse = string.Format(Caption.Get("KarmaBuySuccess"), Caption.Get(subject + "_" + itemID));
                if (itemType == ShopItemType.Unit)
                {
                    UnitShopQueue();
                    CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRecevieAllGifts(LobbyMode.instance.giftPanel));
                    LobbyMode.instance.UpdateWindowObject.Message(Caption.Get("pre_download_data"), -1);
                    LobbyMode.instance.UpdateWindowObject.Open(false);

                    // Polls every 0.1s and updates the progress text until the asset manager
                    // reports that loading is done.
                    while (true)
                    {
                        yield return new WaitForSeconds(0.1f);
                        if (AssetManager.GetInstance().DoneLoading())
                            break;
                        LobbyMode.instance.UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), -1);
                    }

                    LobbyMode.instance.UpdateWindowObject.Close();
                    yield return new WaitForSeconds(0.5f);
                    
                    LobbyMode.instance.giftPanel.CheckUnitQueue();   // 處理入手道具相關的訊息流程
                }
            }
        }
    }

    /// <summary>
    /// Replaces the gift panel's queue and counts. The item ID is enqueued purchaseCount times and
    /// then tallied, so buying 3 of unit 7 gives the queue 7,7,7 and limitCount {7:3}. A negative
    /// ID returns early and leaves the previous queue in place.
    /// </summary>
    public void UnitShopQueue()
    {
        if (itemID < 0) return;
        LobbyMode.instance.giftPanel.limitCount = new Dictionary<int, int>();
        LobbyMode.instance.giftPanel.unitQueue = new Queue<int>();

        for (int i = 0; i < purchaseCount; i++)
        {
            LobbyMode.instance.giftPanel.unitQueue.Enqueue(itemID);
        }

        foreach (var unitID in LobbyMode.instance.giftPanel.unitQueue)
        {
            if (!LobbyMode.instance.giftPanel.limitCount.ContainsKey(unitID))
                LobbyMode.instance.giftPanel.limitCount.Add(unitID, 1);
            else
                LobbyMode.instance.giftPanel.limitCount[unitID] = LobbyMode.instance.giftPanel.limitCount[unitID] + 1;
        }
    }

	void Awake()
	{
	}

	void Update()
	{
        // A press turns into a hold only after startHoldRange seconds.
        if (!onHold && (Time.realtimeSinceStartup - startPress >= startHoldRange))
            onHold = true;

        if (onHold && (Time.realtimeSinceStartup - startPress >= modifiedRate))
        {
            startPress = Time.realtimeSinceStartup;
            ++modifiedTimes;

            // From the eleventh repeat on, the interval and the step size both grow.
            if (modifiedTimes > 10)
                modifiedRate = modifiedRate_Ten;

            if (modifiedRange > 0)
            {
                if (modifiedTimes > 10)
                    modifiedRange = 10;
                AmountUp();
            }
            else if (modifiedRange < 0)
            {
                if (modifiedTimes > 10)
                    modifiedRange = -10;
                AmountDown();
            }
        }
    }

    private void OnEnable()
    {
        // Only the first enabled panel becomes the instance; any later enable just plays a sound.
        if (instance == null)
            instance = this;
        else
        {
            SystemSFX.GetInstance().Play("SFX/System/tip");
        }
    }

    public void Close()
    {
        SystemSFX.GetInstance().Play("SFX/System/cancel");
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Modified Amount Press Down
    /// </summary>
    public void OnPressAmountUp()
    {
        // Starts timing a press; Update begins repeating once the hold threshold passes.
        startPress = Time.realtimeSinceStartup;
        modifiedTimes = 0;
        modifiedRange = 1;
        modifiedRate = modifiedRate_One;
    }

    /// <summary>
    /// Modified Amount Press Down
    /// </summary>
    public void OnPressAmountDown()
    {
        startPress = Time.realtimeSinceStartup;
        modifiedTimes = 0;
        modifiedRange = -1;
        modifiedRate = modifiedRate_One;
    }

    /// <summary>
    /// Modified Amount Press Up
    /// </summary>
    public void OnRelease()
    {
        // Resets every piece of hold state, so Update stops repeating until the next press.
        startPress = float.MaxValue;
        onHold = false;
        modifiedTimes = 0;
        modifiedRange = 0;
    }
}
