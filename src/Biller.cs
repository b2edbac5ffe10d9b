/*
 * Runs in-app purchases through Unibill and has the game server confirm each one. Purchase is the
 * coroutine callers run. It initialises Unibill on first use, finds the product and gets a token
 * from SendPrepurchase. It then starts the store purchase and passes the receipt to VerifyIAP.
 * Store events reach it only through static state, the shared error string and the one-shot
 * purchaseCallback, which Purchase polls each frame.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Unibill;
using Unibill.Impl;
using LitJson;

public class GameBillerRecord
{
    public GameBillerItem[] items;
    public GameBillerItem[] firstTime;


    public string title;
    public string subTitle;
    public float money;
    public string moneyStr;
    public int icon;
    private long _timeLeft = -1;
    public long timeLeft
    {
        get
        {
            return _timeLeft;
        }
        set
        {
            Debug.Log(value);
            _timeLeft = value;
        }
    }
}

public class PrePurchaseCheck
{
    public bool ok;
}


public class Biller : MonoBehaviour {
    static Biller instance = null;
    /// <summary>
    /// Shared failure key for the current purchase. Purchase clears it at the start, the cancel and
    /// fail handlers or a failed verification set it, and Purchase polls it while waiting for the
    /// store.
    /// </summary>
    static string error = string.Empty;
    public static string defaultProtocol = string.Empty;
    /// <summary>
    /// Asks ServerUtil only while the cached value is empty; after that the cached or toggled value
    /// is returned.
    /// </summary>
    public static string GetDefaultProtocol()
    {
        if(string.IsNullOrEmpty(defaultProtocol))
        {
            defaultProtocol = ServerUtil.GetServerProtocol();

        }
        return defaultProtocol;
    }
    /// <summary>
    /// Any value other than "http", including an empty one, becomes "http".
    /// </summary>
    public static void ChangeDefaultProtocol()
    {
        if (defaultProtocol == "http")
        {
            defaultProtocol = "https";
        }
        else
        {
            defaultProtocol = "http";
        }
    }
    static string GetHost()
    {
        string server_address = ClientData.instance.clientInfo.ca_server_address;
        string server_port = ClientData.instance.clientInfo.ca_server_port;
        return GetDefaultProtocol() + "://" + server_address + ":" + server_port + "/";
    }
    /// <summary>
    /// Flips the cached protocol before building the URL, so after a retry from "http" to "https"
    /// every later GetHost call also uses "https".
    /// </summary>
    static string GetOtherHost()
    {
        ChangeDefaultProtocol();
        string server_address = ClientData.instance.clientInfo.ca_server_address;
        string server_port = ClientData.instance.clientInfo.ca_server_port;
        return GetDefaultProtocol() + "://" + server_address + ":" + server_port + "/";
    }
    static Biller GetInstance()
    {
        return instance;
    }

    void OnDestroy()
    {
        instance = null;
    }
    // Use this for initialization
    void Start () 
    {
        // A second Biller logs an error and disables its own GameObject, and still becomes the
        // stored instance.
        if (instance != null)
        {
            Debug.LogError("instance != null");
            gameObject.SetActive(false);
            instance = this;
        }
        else
        {
            instance = this;
        }
    }

    // Update is called once per frame
    void Update () 
    {

    }


    static void onBillerReady(UnibillState state)
    {
        Debug.Log("onBillerReady:" + state);
    }
    static void onTransactionsRestored(bool success)
    {
        Debug.Log("Transactions restored.");
    }

    /// <summary>
    /// One-shot hook: Purchase sets it before starting the store purchase, and onPurchased clears
    /// it after its single call.
    /// </summary>
    static PurchaseCallback purchaseCallback = null;

    private struct PurchaseInfoObject
    {
        public string userID;
        public int platform;

    }

    /// <summary>
    /// Subscribed when Purchase initialises Unibill. It forwards the receipt to the waiting
    /// coroutine and drops the hook, so a later event with no pending purchase is only logged.
    /// </summary>
    static void onPurchased(PurchaseEvent e)
    {
        Debug.Log("Purchase OK: " + e.PurchasedItem.Id);
        Debug.Log(string.Format("{0} has now been purchased {1} times.", e.PurchasedItem.name, Unibiller.GetPurchaseCount(e.PurchasedItem)));
        if (purchaseCallback != null)
        {
            purchaseCallback(e.Receipt);
            purchaseCallback = null;
        }
    }

    /// <summary>
    /// Token from the latest SendPrepurchase reply, sent back with the receipt in VerifyIAP.
    /// </summary>
    static string iapToken = null;

    /// <summary>
    /// Reports only through error: on failure it sets error to the server result, and on success it
    /// leaves error untouched.
    /// </summary>
    static  IEnumerator VerifyIAP(string receipt)
    {
        // Escaped quotes become plain ones, then quotes next to a brace are dropped, so
        // "{\"a\":1}" ends up as {"a":1}.
        receipt = receipt.Replace("\\\"", "\"");
        receipt = receipt.Replace("\"{", "{");
        receipt = receipt.Replace("}\"", "}");

        PurchaseInfoObject infoObj = new PurchaseInfoObject();
        infoObj.userID = ClientData.instance.UserData.UID;
        infoObj.platform = (int)Application.platform;
        string infoStr = JsonMapper.ToJson(infoObj);


        Dictionary<string, object> param_list = new Dictionary<string, object>();
        param_list.Add("receipt", receipt);
        param_list.Add("info", infoStr);
        param_list.Add("iapToken", iapToken);
        ServerResponseObject output = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall(GetHost(), "VerifyIAP", param_list, output);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        // A failed first call is repeated once on the other protocol, with a fresh response
        // object.
        if (output.IsFailed)
        {
            Debug.Log("fail retry");
            output = new ServerResponseObject();
            e = ServerUtil.RESTCall(GetOtherHost(), "VerifyIAP", param_list, output);
            while (e.MoveNext())
            {
                yield return e.Current;
            }

        }
        if (output.IsFailed)
        {
            error = output.Result;
        }
        yield break;
    }

    /// <summary>
    /// Both store failure handlers only set an error key. A non-empty error ends the wait loop in
    /// Purchase, which returns that key as the message.
    /// </summary>
    static void onCancelled(PurchasableItem item)
    {
        Debug.Log("Purchase cancelled: " + item.Id);
        error = "error_iap_cancel";
    }
    static void onFailed(PurchasableItem item)
    {
        Debug.Log("Purchase failed: " + item.Id);
        error = "error_iap_fail";
    }
    public class PurchaseResult
    {
        public bool isSuccess;
        public string msg;
    }

    private class PrepurchaseResult
    {
        public string iapToken;
    }

    public static IEnumerator Purchase(string productId, PurchaseResult purchaseResult)
    {
        Debug.Log("Purchase(string productId, PurchaseResult purchaseResult) productID:" + productId);
        // The handlers below are attached only on this path, when Unibill is not yet initialised.
        if (Unibiller.Initialised == false)
        {
            bool isBillerReady = false;
            bool isReadyError = false;
            Unibiller.onBillerReady += (UnibillState state) =>
            {
                switch (state)
                {
                    case UnibillState.SUCCESS:
                        isBillerReady = true;
                        break;
                    default:
                        isReadyError = true;
                        break;
                }
            };

            Unibiller.clearTransactions();
            Unibiller.onPurchaseCancelled += onCancelled;
            Unibiller.onPurchaseFailed += onFailed;
            Unibiller.onPurchaseCompleteEvent += onPurchased;
            Unibiller.Initialise();

            // Waits one frame at a time until the ready callback reports success or any other
            // state.
            while (isBillerReady == false && isReadyError == false)
            {
                yield return null;
            }
            if (isReadyError)
            {
                purchaseResult.isSuccess = false;
                purchaseResult.msg = "error_iap_fail_restart";
                yield break;
            }
        }

        // Any error Unibill has recorded aborts the purchase, and only the newest one is logged.
        // Otherwise the shared error is cleared for this attempt.
        if (Unibiller.Errors.Length == 0)
        {
            error = string.Empty;
        }
        else
        {
            Debug.LogError(Unibiller.Errors[Unibiller.Errors.Length - 1].ToString());
            purchaseResult.isSuccess = false;
            purchaseResult.msg = "error_iap_fail_restart";
            yield break;
        }

        PurchasableItem[] items = Unibiller.AllPurchasableItems;
        PurchasableItem item = null;

        // The loop does not stop at a match, so if several items share the id the last one is
        // used.
        for (int i = 0; i < items.Length; ++i)
        {
            Debug.Log("items[i].Id:" + i + items[i].Id);
            if (items[i].Id == productId)
            {
                Debug.Log("productId ===" + i + items[i].Id);
                item = items[i];
            }
        }

        if (item == null)
        {
            purchaseResult.isSuccess = false;
            purchaseResult.msg = "error_iap_fail_restart";
            yield break;
        }

        IEnumerator e = null;
        PrepurchaseResult result = new PrepurchaseResult();
        e = SendPrepurchase(productId, result);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        // SendPrepurchase stores an empty token when both server attempts fail, and that stops the
        // purchase before the store is involved.
        if (result.iapToken == string.Empty)
        {
            error = "error_iap_not_get_token";
            purchaseResult.isSuccess = false;
            purchaseResult.msg = error;
            yield break;
        }

        iapToken = result.iapToken;
        Debug.Log("iapToken" + iapToken);
        string receipt = string.Empty;
        bool isDone = false;
        purchaseCallback = (string str) =>
        {
            isDone = true;
            receipt = str;
        };

        Debug.Log("initiatePurchase");
        Unibiller.initiatePurchase(item);

        // Ends when onPurchased delivers a receipt or when a cancel, a failure or another error
        // sets the shared error.
        while (isDone == false && string.IsNullOrEmpty(error))
        {
            yield return null;
        }
        if (string.IsNullOrEmpty(error) == false)
        {
            purchaseResult.isSuccess = false;
            purchaseResult.msg = error;
            yield break;
        }
        e = VerifyIAP(receipt);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        // Pending Unibill transactions are cleared only after the server accepts the receipt.
        if (string.IsNullOrEmpty(error) == true)
        {
            Unibiller.clearTransactions();
            purchaseResult.isSuccess = true;
        }
        else
        {
            purchaseResult.isSuccess = false;
            purchaseResult.msg = error;
        }
        yield break;
    }

    /// <summary>
    /// Sends the product and user id to SendPrePurchase, retrying once on the other protocol. It
    /// writes the returned token into result, or an empty string when both attempts fail.
    /// </summary>
    static IEnumerator SendPrepurchase(string productId, PrepurchaseResult result)
    {
        
        PurchaseInfo info = new PurchaseInfo();
        info.productId = productId;
        info.userID = ClientData.instance.UserData.UID;
        string infoStr = JsonMapper.ToJson(info);


        Dictionary<string, object> param_list = new Dictionary<string, object>();
        param_list.Add("info", infoStr);

        ServerResponseObject output = new ServerResponseObject();
 
        IEnumerator e = ServerUtil.RESTCall(GetHost(), "SendPrePurchase", param_list, output);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        if (output.IsFailed)
        {
            Debug.Log("failed retry");
            output = new ServerResponseObject();
            e = ServerUtil.RESTCall(GetOtherHost(), "SendPrePurchase", param_list, output);
            while (e.MoveNext())
            {
                yield return e.Current;
            }

        }
        if (output.IsFailed)
        {
            Debug.Log("is failed");

            result.iapToken = string.Empty;
        }
        else
        {
            // Parses the response body as JSON and keeps only its iapToken field.
            PrepurchaseResult t = JsonMapper.ToObject<PrepurchaseResult>(output.Result);
            result.iapToken = t.iapToken;
        }
    }

    private delegate void PurchaseCallback(string receipt);
}
