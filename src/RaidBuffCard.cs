/*
 * Drives one raid buff slot in three uses: a purchase row with a quantity counter, the player's
 * own buff with a live countdown, or a read-only count in "addition" mode. The Setup overloads
 * choose the mode and load the buff definition, which Initialize, PurchaseBuff and PurchaseingBuff
 * read. Press and release handlers with Update give hold-to-repeat on the quantity: stepping
 * starts after 0.5 s held and speeds up after ten steps. PurchaseBuff asks for confirmation, and
 * YesPurchaseBuff then runs the "BuyRaidBuff" server call. On success, the returned buff list and
 * gem total replace the client's copies and onBuyCard is raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class RaidBuffCard : MonoBehaviour
{


    public UILabel BuffNameLabel;
    public UISprite BuffIcon;
    public UILabel BuffNumLabel;
    public UISprite CurrencySprite;
    public UILabel PriceLabel;
    public UILabel PurchaseCountLabel;
    public UILabel BuffInfoLabel;
    public UILabel BuffTimeLabel;
    /// <summary>
    /// -1 means no buff. Update skips hold handling for it, and Setup clears the UI.
    /// </summary>
    public int buffID = -1;
    public bool isAddition;
    public bool canPressPurchase;
    public bool isSelfBuff;
    /// <summary>
    /// Seconds between repeat steps, first at this rate and after ten steps at modifiedRate_Ten.
    /// </summary>
    private float modifiedRate_One = 0.08f;
    private float modifiedRate_Ten = 0.24f;
    /// <summary>
    /// How long a press must be held before repeating starts.
    /// </summary>
    private float startHoldRange = 0.5f;
    /// <summary>
    /// Raised after a successful purchase so the owner can refresh.
    /// </summary>
    public OnBuyCard onBuyCard;

    private RaidBuffObject raidBuffObject;
    private bool onHold;
    private float modifiedRate;
    private int modifiedTimes;
    /// <summary>
    /// float.MaxValue makes the elapsed-time checks in Update negative, so no press is active.
    /// </summary>
    private float startPress = float.MaxValue;
    /// <summary>
    /// Step size and direction while held: +1 or -1 at first, ±10 after ten steps, and 0 when
    /// released.
    /// </summary>
    private int modifiedRange;


    // Use this for initialization
    void Start()
    {
        CloseTips();
    }

    // Update is called once per frame
    void Update()
    {
        if (isSelfBuff)
            Refresh();

        if (buffID == -1 || !canPressPurchase)
            return;

        if(!onHold && Time.realtimeSinceStartup - startPress >= startHoldRange)
        {
            onHold = true;
        }

        // Example of holding "up": after 0.5 s, ten steps of +1 fire every 0.08 s. After that,
        // each step adds 10 every 0.24 s until OnRelease.
        if (onHold && Time.realtimeSinceStartup - startPress >= modifiedRate)
        {
            startPress = Time.realtimeSinceStartup;
            modifiedTimes++;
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

    void Refresh()
    {
        RaidBuff rb = null;
        // Addition-mode cards keep the count set by Setup(id, num) and show no countdown.
        if (isAddition)
        {
            //nothing
        }
        else
        {
            string str = "00:00:00";
            if (null != ClientData.instance.raidBuffs)
            {
                rb = ClientData.instance.raidBuffs.Find(buff => { return buff.id == buffID; });
            }
            RaidBuffObject raidBuffObject = ClientData.GetRaidBuffObject(buffID);

            if(rb != null)
            {
                DateTime now = DateTime.Now;
                TimeSpan remainTS = rb.endTime - now;
                if (remainTS.TotalSeconds >= 0)
                {
                    // Same countdown rule as the ally card: a fixed caption for a day or more,
                    // otherwise HH:mm:ss, and "00:00:00" when the buff is missing or expired.
                    if (remainTS.Days >= 1)
                        str = Caption.Get("RaidBuffUpTo24HR");
                    else
                        str = string.Format("{0:HH:mm:ss}", new DateTime(remainTS.Ticks));
                }
            }
            SetLabel(BuffNumLabel, str);
        }


    }

    public void AmountUp()
    {
        ButtonSFX.ins.Click();
        // The quantity lives only in the label text, so the label must hold an integer when this
        // runs.
        int cost = int.Parse(PurchaseCountLabel.text);
        if (modifiedRange != 0)
        {
            cost += modifiedRange;
        }
        else
        {
            cost++;
        }
        PurchaseCountLabel.text = cost.ToString();
    }

    public void AmountDown()
    {
        ButtonSFX.ins.Click();
        int cost = int.Parse(PurchaseCountLabel.text);
        if (modifiedRange != 0)
        {
            cost = cost - Mathf.Abs(modifiedRange);
        }
        else
        {
            cost--;
        }

        // The quantity never drops below 0.
        if (cost < 0)
            cost = 0;
        PurchaseCountLabel.text = cost.ToString();
    }

    public void OnPressAmountUp()
    {
        startPress = Time.realtimeSinceStartup;
        modifiedTimes = 0;
        modifiedRange = 1;
        modifiedRate = modifiedRate_One;
    }

    public void OnPressAmountDown()
    {
        startPress = Time.realtimeSinceStartup;
        modifiedTimes = 0;
        modifiedRange = -1;
        modifiedRate = modifiedRate_One;
    }

    public void OnRelease()
    {
        startPress = float.MaxValue;
        onHold = false;
        modifiedTimes = 0;
        modifiedRange = 0;
    }

    public void PurchaseBuff()
    {
        ButtonSFX.ins.Ok();
        int count = int.Parse(PurchaseCountLabel.text);
        // A zero quantity shows an error and sends nothing.
        if (count <= 0)
        {
            BaseLobbyMode.instance.OpenMsg( Caption.Get("Error"),
                                            Caption.Get("error_NumCantBeZero"),
                                            delegate (GameObject go)
                                            {
                                                return;
                                            });
            return;
        }
       
        // The confirmation shows the total as unit price times quantity, in gems.
        BaseLobbyMode.instance.OpenMsg(Caption.Get("PurchaseRaidBuff"),
                                       string.Format(Caption.Get("PurchaseRaidBuffCaption"), Caption.Get(raidBuffObject.name), Caption.Get("Gem"), (raidBuffObject.price * count).ToString()),
                                       YesPurchaseBuff, null);

    }

    public void YesPurchaseBuff(GameObject go)
    {
        // Stops an earlier purchase run by name before starting a new one.
        StopCoroutine("PurchaseingBuff");
        StartCoroutine(PurchaseingBuff());
    }

    /// <summary>
    /// Purchase or own-buff mode: the quantity starts at 0, and the price and optional "_time"
    /// caption come from the buff definition. The time label is hidden when that caption is empty.
    /// </summary>
    public void Setup(int id, bool canPurchase, bool isSelf)
    {
        buffID = id;
        isAddition = false;
        canPressPurchase = canPurchase;
        isSelfBuff = isSelf;
        if (buffID == -1)
        {
            ResetUI();
            return;
        }


        RaidBuff rb = null;
        if (null != ClientData.instance.raidBuffs)
        {
            rb = ClientData.instance.raidBuffs.Find(buff => { return buff.id == buffID; });
        }

        raidBuffObject = ClientData.GetRaidBuffObject(buffID);

        Initialize();
        SetLabel(PurchaseCountLabel, "0");
        SetLabel(PriceLabel, raidBuffObject.price.ToString());
        if (BuffTimeLabel != null)
        {
            string caption = Caption.Get(raidBuffObject.name + "_time");
            SetLabel(BuffTimeLabel, caption);
            BuffTimeLabel.gameObject.SetActive(!String.IsNullOrEmpty(caption));
        }

        Refresh();
        return;



    }

    /// <summary>
    /// Addition mode: shows num in the number label and disables purchasing.
    /// </summary>
    public void Setup(int id, int num)
    {
        buffID = id;
        isAddition = true;
        canPressPurchase = false;
        if (buffID == -1)
        {
            ResetUI();
            return;
        }

        raidBuffObject = ClientData.GetRaidBuffObject(buffID);
        Initialize();
        SetLabel(BuffNumLabel, num.ToString());
        return;
    }

    public void ResetUI()
    {
        SetLabel(BuffNameLabel, string.Empty);
        SetLabel(BuffNumLabel, string.Empty);
        SetLabel(PriceLabel, string.Empty);
        SetLabel(PurchaseCountLabel, string.Empty);
        SetLabel(BuffInfoLabel, string.Empty);
        SetLabel(BuffTimeLabel, string.Empty);
        SetSprite(BuffIcon, string.Empty);
    }

    /// <summary>
    /// Requires raidBuffObject to be loaded first, as both Setup overloads do.
    /// </summary>
    public void Initialize()
    {
        SetLabel(BuffNameLabel, Caption.Get(raidBuffObject.name));
        SetSprite(BuffIcon, GetRaidBuffSpriteName(raidBuffObject.name));
        SetLabel(BuffInfoLabel, Caption.Get(raidBuffObject.name +"_info"));

    }

    IEnumerator PurchaseingBuff()
    {
        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator ie = ServerUtil.RESTCall("BuyRaidBuff", param, sro);
        // The id and quantity are added to the same dictionary handed to RESTCall, before the loop
        // below steps the call.
        param.Add("buffID", buffID);
        int count = int.Parse(PurchaseCountLabel.text);
        param.Add("buffNum", count);



        // Steps the REST enumerator inside this coroutine, so the request completes before its
        // response is read.
        while (ie.MoveNext())
            yield return ie.Current;

        if (sro.IsFailed)
        {
            BaseLobbyMode.instance.OpenMsg( Caption.Get("Error"),
                                            Caption.Get("error_WithCode", sro.Result),
                                            delegate (GameObject gos)
                                            {
                                                return;
                                            });
        }
        else
        {
            // success
            PurchaseingBuffRes pbr = LitJson.JsonMapper.ToObject<PurchaseingBuffRes>(sro.Result);
            // A non-empty msg in the response is shown as an error caption, and client data is
            // left unchanged.
            if(!string.IsNullOrEmpty(pbr.msg))
            {
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),
                                               Caption.Get(pbr.msg),
                                               delegate (GameObject gos)
                {
                    return;
                });
            }
            else
            {
                ClientData.instance.raidBuffs = pbr.raidBuffs;
                ClientData.instance.UserData.gem = pbr.gem;
                if (onBuyCard != null)
                    onBuyCard();
            }
        }
        // On every path, the quantity is reset and the connecting page opened at the start is
        // closed.
        PurchaseCountLabel.text = "0";
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    public void ShowTips()
    {
        if(BuffInfoLabel != null)
        {
            BuffInfoLabel.gameObject.SetActive(true);
        }
    }

    public void CloseTips()
    {
        if (BuffInfoLabel != null)
        {
            BuffInfoLabel.gameObject.SetActive(false);
        }
    }

    public static void SetSprite(UISprite target, string sname)
    {
        if (target != null)
            target.spriteName = sname;
    }

    public static void SetLabel(UILabel target, string content)
    {
        if (target != null)
            target.text = content;
    }

    /// <summary>
    /// Maps known buff names to icon sprites. Any other name gives an empty sprite name.
    /// </summary>
    public static string GetRaidBuffSpriteName(string buffName)
    {
        if (buffName.Equals("score_boost"))
            return "raidbuff01";
        else if (buffName.Equals("treasure_drop"))
            return "raidbuff02";
        else if (buffName.Equals("ability_boost"))
            return "raidbuff03";
        else
            return string.Empty;
    }

    /// <summary>
    /// Response shape read from the server result by LitJson. The field names must match the
    /// response keys.
    /// </summary>
    public class PurchaseingBuffRes
    {
        public List<RaidBuff> raidBuffs;
        public int gem;
        public string msg;
    }

    public delegate void OnBuyCard();
}
