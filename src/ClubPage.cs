/*
 * Shows the player's club service: days left, a daily gift button, a button to buy more service
 * days, an info web page and a banner image cached on disk. Opening the page runs Setup, which
 * refreshes the store catalogue, picks the service product and its day count, reads the web and
 * image URLs from ClientData and starts the banner download. Each frame UpdateServiceDay
 * recomputes the days left from the stored club end date against approximate server time, and
 * UpdateReceiveBtn enables the gift button through CanReceiveClub. Receiving a gift and buying
 * service both ask for confirmation first and then run their own coroutine.
 */
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ClubPage : UIFramePage
{
    /// <summary>
    /// Static dictionary of banner textures keyed by image URL; DownloadBanner empties it at the
    /// start of every run.
    /// </summary>
    private static Dictionary<string, Texture2D> clubBannerCache;
    /// <summary>
    /// Store catalogue keyed by product ID, taken from GameBiller after each refresh.
    /// </summary>
    private Dictionary<string, GameBillerRecord> data;
    
    /// <summary>
    /// Total of the "service" item amounts in the chosen product, shown in the purchase prompt.
    /// </summary>
    private int iapServiceDay;

    //base Y value
    public UITexture clubTexture;
    public UILabel serviceDayLabel;
    public WebViewPage webView;
    public UIButton receiveBtn;
    public UILabel receiveLabel;
    public GameObject ImgLoadingHint;
    public GameObject AddServiceBtn;

    // 剩餘時間
    private float resetDays;
    /// <summary>
    /// Stay empty when ClientData lacks the matching URL key, and WatchInfos then does nothing but
    /// play the cancel sound.
    /// </summary>
    private string webViewURL = string.Empty;
    private string clubImgURL = string.Empty;
    private string productID = string.Empty;
    private string iapServicePrice = string.Empty;
    private bool hasService;
    private bool isTodayReceive;

    /// <summary>
    /// Disk folder for banner files and the same folder as a file URL, both set in Awake.
    /// </summary>
    private string cacheDir = string.Empty;
    private string cacheWWW = string.Empty;

    void Awake()
    {
        // Both paths point at the same "clubbanner" folder under persistentDataPath.
        cacheDir = Application.persistentDataPath + "/clubbanner/";
        cacheWWW = "file:///" + Application.persistentDataPath + "/clubbanner/";
        AddServiceBtn.SetActive(false);
    }

    /// <summary>
    /// The label and button are refreshed every frame, so the days left follow the server clock
    /// while the page is open.
    /// </summary>
    void Update()
    {
        UpdateServiceDay();
    }

    /// <summary>
    /// Restarts Setup by name each time the page opens.
    /// </summary>
    public override void OnOpen(string[] param)
    {
        StopCoroutine("Setup");
        StartCoroutine("Setup");
        base.OnOpen(param);
    }

    public override void OnClose()
    {
        base.OnClose();
    }

    /// <summary>
    /// 抓取後端"對應渠道"的iap產品ID
    /// </summary>
    IEnumerator Setup()
    {
        // The connecting page closes before the banner has loaded, because DownloadBanner is
        // started without waiting for it.
        BaseLobbyMode.instance.OpenConnectingPage();

        BaseLobbyMode.instance.TriggerTutorialEvent("OpenClubPage", "Tut/Club", 
            BaseLobbyMode.instance.UICamera.transform);

        // if pic is Null, enable loading hint
        ImgLoadingHint.SetActive(clubTexture.mainTexture == null);

        // Waits for the store refresh before reading the catalogue.
        yield return StartCoroutine(GameBiller.Refresh());
        data = GameBiller.GetData();

        // Each product whose ID does not contain "gem" overwrites the fields below, so the last
        // such entry in the dictionary is the one used.
        foreach (var bgcs in data)
        {
            //跳過寶石
            if (bgcs.Key.Contains("gem"))
                continue;

            //抓到我要的
            productID = bgcs.Key;
            iapServicePrice = bgcs.Value.moneyStr;
            int serv = 0;
            // Example: items of type "service" with amounts 30.0 and 0.9 add 30 + 0, so the prompt
            // offers 30 days.
            foreach (var item in bgcs.Value.items)
            {
                if (item.type != "service")
                    continue;

                serv += Mathf.FloorToInt(item.amount);
            }

            iapServiceDay = serv;
        }
        // The buy button appears only when a product was found.
        AddServiceBtn.SetActive(!string.IsNullOrEmpty(productID));

        if (ClientData.instance.webAnnoURLs.ContainsKey("ClubServiceURL"))
        {
            webViewURL = ClientData.instance.webAnnoURLs["ClubServiceURL"];

            // If the URL contains "?uid=", the user's UID is appended to the end of it.
            if (webViewURL.Contains("?uid="))
            {
                webViewURL += ClientData.instance.UserData.UID;
            }
        }

        if (ClientData.instance.webAnnoURLs.ContainsKey("ClubServiceImgURL"))
        {
            clubImgURL = ClientData.instance.webAnnoURLs["ClubServiceImgURL"];
        }

        // Started without a yield so the banner loads in the background.
        StartCoroutine(DownloadBanner());
        BaseLobbyMode.instance.CloseConnectingPage();
        yield return null;
    }

    //### 推 or 不推
    public void ReceiveService()
    {
        // The gift request is sent only after the player confirms the message box.
        ButtonSFX.ins.Click();
        BaseLobbyMode.instance.OpenMsg(Caption.Get("Club_Receive_Title"),
           Caption.Get("Club_Receive_Msg"),
           delegate(GameObject go)
           {
               StopCoroutine("receiveService");
               StartCoroutine("receiveService");

           }, null);

    }

    IEnumerator receiveService()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        //POST送出請求～
        Dictionary<string, object> param = new Dictionary<string, object>();
        var sro = new ServerResponseObject();

        //add request
        param.Add("UID", ClientData.instance.UserData.UID);
        // Sends only the user's UID to "ReceiveClubGifts".
        yield return StartCoroutine(ServerUtil.RESTCall("ReceiveClubGifts", param, sro));

        //request failed
        if (sro.IsFailed)
        {
            Debug.Log("Add Service Failed!");

            //需要特別顯示錯誤的情況
            if (!(sro.Result == "-1" || sro.Result == "-2"))
            {
                // Other failure results are used as a caption key for the error text; results "-1"
                // and "-2" only write the log line.
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(sro.Result), null);
            }
        }
        else
        {
            //重新cache -> 重整遊戲

            //success! update user data!
            yield return StartCoroutine(BaseLobbyMode.instance.UpdateUserData(false));

            //reset userData
            UpdateReceiveBtn();

            // User data is reloaded first so that the gift button reflects the new last-received
            // time.
            StartCoroutine(BaseLobbyMode.instance.RunEvent());
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Success"),
            Caption.Get("Club_Receive_Success"), null);
        }

        // Waits one frame before closing the connecting page on both paths.
        yield return null;
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    //### 加服務
    public void AddService()
    {
        // Nothing happens without a chosen product or client info; both checks come before the
        // confirmation box.
        ButtonSFX.ins.Click();

        //找不到這個產品
        if (string.IsNullOrEmpty(productID))
            return;

        if (ClientData.instance.clientInfo == null)
        {
            Debug.LogWarning(" ClientData.instance.clientInfo is null!!!");
            return;
        }

        // The prompt shows the day count and price text taken from the catalogue in Setup.
        BaseLobbyMode.instance.OpenMsg(Caption.Get("Club_AddServ_Title"),
           string.Format(Caption.Get("Club_AddServ_Msg"), iapServiceDay, iapServicePrice),
           delegate(GameObject go)
           {
               StopCoroutine("addService");
               StartCoroutine("addService");

           }, null);

    }

    IEnumerator addService()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        //POST送出請求～
        Dictionary<string, object> param = new Dictionary<string, object>();
        var sro = new ServerResponseObject();

        // The purchase itself runs inside GameBiller's coroutine, and this coroutine waits for it
        // before closing the connecting page.
        yield return StartCoroutine(GameBiller.PurchaseForUIPage(productID));

        //request failed
        if (sro.IsFailed)
        {
            Debug.Log("Add Service Failed!");
        }

        yield return null;
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    // watch more infos
    public void WatchInfos()
    {
        // No URL plays the cancel sound instead of opening the web view.
        if (string.IsNullOrEmpty(webViewURL))
        {
            ButtonSFX.ins.Cancel();
            return;
        }
        ButtonSFX.ins.Click();
        webView.OpenActivityDetail(webViewURL);
        
    }

    public void ClosePage()
    {
        ButtonSFX.ins.Close();
        UIFrameManager.CloseURL(URL);
    }


    /// <summary>
    /// Loads the banner from the local file if one exists, otherwise from the URL, and saves
    /// downloaded bytes for later visits.
    /// </summary>
    IEnumerator DownloadBanner()
    {
        if (clubBannerCache == null)
        {
            clubBannerCache = new Dictionary<string, Texture2D>();
        }
        // The dictionary is emptied here, so the lookup below finds nothing and a load always
        // runs.
        clubBannerCache.Clear();

        if (!Directory.Exists(cacheDir))
        {
            Directory.CreateDirectory(cacheDir);
        }

        // get banner
        bool needSave = true;
        Texture2D tex = null;
        if (!clubBannerCache.TryGetValue(clubImgURL, out tex))
        {
            WWW downloader;
            // The cached file is named after the URL's GetHashCode value.
            if (File.Exists(cacheDir + clubImgURL.GetHashCode().ToString()))
            {
                downloader = new WWW(cacheWWW + clubImgURL.GetHashCode().ToString());
                // A banner read from disk is not written again.
                needSave = false;
            }
            else
            {
                downloader = new WWW(clubImgURL);
            }

            // Waits until the WWW request completes.
            yield return downloader;

            // load success
            if (downloader.error == null)
            {
                // 取得Texture物件
                tex = downloader.texture;
                clubBannerCache.Add(clubImgURL, tex);

                //save it!!!
                if (needSave)
                {
                    // Writes the raw downloaded bytes into the cache file.
                    BinaryWriter writer = new BinaryWriter(File.OpenWrite(cacheDir + clubImgURL.GetHashCode().ToString()));
                    writer.Write(downloader.bytes);
                    writer.Flush();
                    writer.Close();
                }
            }
            else
            {
                // On failure tex stays null, so the texture is cleared and the loading hint is
                // still hidden.
                Debug.LogWarning("Download banner failed! url=" + clubImgURL);
            }
        }

        clubTexture.mainTexture = tex;
        ImgLoadingHint.SetActive(false);
        yield return null;
    }

    /// <summary>
    /// Runs every frame from Update.
    /// </summary>
    private void UpdateServiceDay()
    {
        //show texts
        serviceDayLabel.text = Caption.Get("Club_ServDay");

        // Stays 0 when no end date is stored, and hasService then keeps its previous value.
        resetDays = 0;
        if (!string.IsNullOrEmpty(ClientData.instance.UserData.clubEndDate))
        {
            // The end date string is parsed and compared with the approximate server time, not the
            // device clock.
            var endDate = Convert.ToDateTime(ClientData.instance.UserData.clubEndDate);
            var currentTime = ClientData.GetApproxServerTime(false);
            var timeGap = endDate.Ticks - currentTime.Ticks;

            TimeSpan checkLimit = new TimeSpan(timeGap);
            resetDays = (float)checkLimit.TotalDays;
            // A past end date gives a negative gap, which is clamped to 0 days and turns
            // hasService off.
            if (timeGap <= 0)
            {
                resetDays = 0;
            }

            hasService = resetDays > 0;
        }

        // Example: 2.7 days left shows "2"; 0.3 days shows the one-day caption; 0 shows "0".
        if (resetDays >= 1)
        {
            serviceDayLabel.text += Mathf.FloorToInt(resetDays);
        }
        else if (resetDays > 0)
        {
            serviceDayLabel.text += Caption.Get("Club_OneDay");
        }
        else
        {
            serviceDayLabel.text += "0";
        }

        UpdateReceiveBtn();
    }

    private void UpdateReceiveBtn()
    {
        //領取狀態
        bool canReceive = CanReceiveClub(hasService);

        // When the gift cannot be received the button is turned off and its label gets a fixed
        // darker tint; otherwise the label is white.
        receiveBtn.enabled = canReceive;
        if (!canReceive)
        {
            receiveBtn.SetState(UIButtonColor.State.Disabled, true);
            receiveLabel.color = new Color(0.46f, 0.39f, 0.33f);
        }

        else
        {
            receiveBtn.SetState(UIButtonColor.State.Normal, true);
            receiveLabel.color = Color.white;
        }
    }

    /// <summary>
    /// Static so that it can be called with any service flag. It needs service time left and then
    /// allows a gift if none was ever received, or if 24 hours have passed, or if the day of the
    /// month has changed.
    /// </summary>
    public static bool CanReceiveClub(bool hasService)
    {
        bool rtn = false;
        if (hasService)
        {
            //but same day
            if (string.IsNullOrEmpty(ClientData.instance.UserData.clubLastGetTime))
            {
                rtn = true;
            }
            else
            {
                // Compares the stored last-received time with the approximate server time.
                var lastGetTime = Convert.ToDateTime(ClientData.instance.UserData.clubLastGetTime);
                var currentTime = ClientData.GetApproxServerTime(false);
                var timeGap = currentTime.Ticks - lastGetTime.Ticks;

                //can receive value.
                int recoverTimeHours;

                TimeSpan checkLimit = new TimeSpan(timeGap);
                recoverTimeHours = (int)checkLimit.TotalHours;
                // Whole hours since the last gift; 24 or more allows another.
                if (recoverTimeHours >= 24)
                {
                    rtn = true;
                }
                else if (currentTime.Day != lastGetTime.Day)
                {
                    // Example: last gift at 23:00, now 01:00 the next day gives 2 hours, but the
                    // day of the month differs, so a gift is allowed.
                    rtn = true;
                }
            }
        }

        return rtn;
    }


}
