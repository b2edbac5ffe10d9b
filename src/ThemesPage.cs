/*
 * Lobby page that lists themes, shows details for the selected one and lets the user switch the
 * lobby to an owned theme. Opening the page runs openList, which fetches ownership state from the
 * server and builds one ThemesObjButton per theme. Card clicks come back through SetSelectThemes,
 * which restarts selectThemes to fill the detail view and set the change button. ClickChangeThemes
 * runs changeThemes, which asks the server to switch and then reloads the lobby. Images load
 * through downloadImg, which shares a memory texture cache and a disk cache under
 * persistentDataPath.
 */
using UnityEngine;
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using LitJson;
using Holoville.HOTween;

public class ThemesPage : UIFramePage {
    public UILabel titleLabel;
    public UILabel timeLabel;
    public UISprite blockSprite;
    public UITexture themesTexture;
    public UISprite imgDowanloadSprite;

    public UILabel infoLabel;
    public UILabel getInfoLabel;
    public GameObject openInfoBtn;
    public GameObject infoArrowObj;

    public UIButton changeBtn;
    public UILabel btnLabel;

    public UILabel listEmptyLabel;
    public UILabel unselectLabel;

    public UIPanel thePanel;
    public UIScrollView theScroll;
    public UIGrid theGrid;

    public GameObject basicObjPrefab;

    public float btnOrigAlpha;
    public float btnDisableAlpha;

    public Vector3 infoBtnOrigPosition;
    public Vector3 infoBtnOpenPosition;
    public EaseType infoPanelEase;
    public float infoPanelDuration;
    public EaseType arrowEase;
    public float arrowDuration;

    /// <summary>
    /// Textures keyed by source URL. OnClose does not clear them, so reopening the page or
    /// reselecting a theme reuses loaded images.
    /// </summary>
    private Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
    private List<GameObject> cardGOList;
    private ThemesObjButton selectedObj;
    /// <summary>
    /// -1 means nothing is selected. ClickChangeThemes refuses to run in that state, and OnClose
    /// resets to it.
    /// </summary>
    private int selectedID = -1;
    /// <summary>
    /// True while selectThemes fills the detail view. SetSelectThemes ignores every click until it
    /// clears.
    /// </summary>
    private bool isSettingData = false;
    private bool isOpenInfo = false;
    private bool isChangingThemes = false;

    private string cacheDir = string.Empty;
    private string cacheWWW = string.Empty;

    /// <summary>
    /// The same folder in two forms: cacheDir for File and Directory calls, and cacheWWW as a file
    /// URL so WWW can load cached bytes.
    /// </summary>
    void Awake() {
        cacheDir = Application.persistentDataPath + "/basebanner/";
        cacheWWW = "file:///" + Application.persistentDataPath + "/basebanner/";
    }

    void Start() {

    }

    void Update() {

    }

    public override void OnOpen(string[] param) {
        // The coroutine is started by name, so this stop can end a run left over from an earlier
        // open before a new one begins.
        StopCoroutine("openList");
        StartCoroutine("openList");

        base.OnOpen(param);
    }

    public override void OnClose() {
        if (cardGOList != null) {
            for (int i = 0; i < cardGOList.Count; ++i) {
                Destroy(cardGOList[i]);
            }
            cardGOList.Clear();
        }

        // Clearing the selection lets the next open reselect the current lobby theme.
        // SetSelectThemes skips an id equal to selectedID.
        selectedID = -1;
        isSettingData = false;

        base.OnClose();
    }

    IEnumerator openList() {
        BaseLobbyMode.instance.OpenConnectingPage();

        yield return new WaitForSeconds(0.1f);

        // With no theme data, the empty label is shown and no server call is made.
        ThemesObject[] themesList = ClientData.GetThemesDataList();
        if (themesList == null || themesList.Length <= 0) {
            listEmptyLabel.gameObject.SetActive(true);
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        listEmptyLabel.gameObject.SetActive(false);

        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject SRO = new ServerResponseObject();
        // RESTCall is driven inline with MoveNext, and each yielded value is passed up so Unity
        // waits on it. SRO holds the outcome once the loop ends.
        IEnumerator call = ServerUtil.RESTCall("GetThemesState", param, SRO);
        while (call.MoveNext()) {
            yield return call.Current;
        }

        // On failure, dismissing the message returns to the home page, and the system page's
        // active tab is cleared.
        if (SRO.IsFailed)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("Net_Error"),
                delegate(GameObject go) {
                    BaseLobbyMode.instance.GoHomePage();
                });

            UIFramePage tabFrame = UIFrameManager.GetPageFromURL("/systempage/");
            if (tabFrame != null) {
                TabPage tabPage = tabFrame.GetComponent<TabPage>();
                if (tabPage != null) {
                    tabPage.ActiveTab = null;
                }
            }

            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        // The parsed list replaces the user's themesState. GetThemes reads it below and in
        // selectThemes.
        ClientData.instance.UserData.themesState = JsonMapper.ToObject<List<MyThemes>>(SRO.Result);

        // ClickInfoBtn with isOpenInfo true closes the info panel, so every load starts with the
        // panel closed.
        if (isOpenInfo) {
            ClickInfoBtn();
        }

        if (images == null) {
            images = new Dictionary<string, Texture2D>();
        }

        if (!Directory.Exists(cacheDir)) {
            Directory.CreateDirectory(cacheDir);
        }

        if (cardGOList == null) {
            cardGOList = new List<GameObject>();
        }

        theScroll.ResetPosition();

        // The yield at the top of each pass creates one card per frame.
        for (int i = 0; i < themesList.Length; ++i) {
            yield return null;

            GameObject go = Instantiate(basicObjPrefab) as GameObject;
            theGrid.AddChild(go.transform);

            ThemesObjButton card = go.GetComponent<ThemesObjButton>();
            // A prefab without ThemesObjButton leaves a hidden object that is not added to
            // cardGOList.
            if (card == null) {
                Debug.LogWarning("obj missing id: " + themesList[i].id);
                go.SetActive(false);
                continue;
            }

            StartCoroutine(downloadImg(themesList[i].url_2d, card.themesThumbnailTexture, card.downloadImgSprite));
            MyThemes themesTmp = ClientData.instance.UserData.GetThemes(themesList[i].id);
            card.Setup(this, themesList[i].id, themesTmp != null);

            // Only an owned theme that is also the current lobby gets selected. Every other card
            // starts with its selection sprite hidden.
            if (themesTmp != null && ClientData.instance.UserData.lobbyID == themesList[i].id)
            {
                SetSelectThemes(themesList[i].id, card);
            }
            else {
                card.SetSelectSpriteState(false);
            }

            cardGOList.Add(go);
            go.SetActive(true);

            MiscUtilities.ResetLocalTransformation(go.transform);
        }

        // After one more frame, the grid is laid out and the scroll view reset and limited to
        // vertical movement.
        yield return null;
        theGrid.Reposition();
        theScroll.ResetPosition();
        theScroll.movement = UIScrollView.Movement.Vertical;
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    public void SetSelectThemes(int id, ThemesObjButton hObj) {
        // A repeat click on the selected id is ignored, and so is any click while selectThemes is
        // running.
        if (selectedID == id || isSettingData)
        {
            return;
        }

        if(selectedObj != null) {
            selectedObj.SetSelectSpriteState(false);
        }

        // The previous card is unhighlighted first. The new card is highlighted only inside
        // selectThemes, once its data is found.
        selectedID = id;
        selectedObj = hObj;

        StopCoroutine("selectThemes");
        StartCoroutine("selectThemes");
    }

    IEnumerator selectThemes() {
        isSettingData = true;

        // An id missing from the theme data resets selectedID to -1, so the new card stays
        // unhighlighted.
        ThemesObject ho = ClientData.GetThemesDate(selectedID);
        if (ho == null) {
            Debug.LogWarning("no themes data (" + selectedID + ")");
            selectedID = -1;
            isSettingData = false;
            yield break;
        }

        selectedObj.SetSelectSpriteState(true);

        titleLabel.text = Caption.Get("themes_" + selectedID);
        infoLabel.text = Caption.Get("themes_info_" + selectedID);
        getInfoLabel.text = Caption.Get("GetThemesInfo") + Caption.Get("themes_get_" + selectedID);

        // The old detail image is cleared first, so it does not show while the new one loads.
        themesTexture.mainTexture = null;
        StartCoroutine(downloadImg(ho.url_3d, themesTexture, imgDowanloadSprite));

        yield return null;

        MyThemes themesState = ClientData.instance.UserData.GetThemes(selectedID);

        // A theme that is owned and in use shows UsingThemes. An unowned theme shows NotObtained,
        // even if its id equals lobbyID. Both are disabled. An owned theme not in use enables
        // ChangeThemes.
        if(ClientData.instance.UserData.lobbyID == selectedID || themesState == null) {
            if (themesState != null) {
                SetChangeBtnDisable(true, Caption.Get("UsingThemes"));
            }
            else {
                SetChangeBtnDisable(true, Caption.Get("NotObtained"));
            }
        }
        else {
            SetChangeBtnDisable(false, Caption.Get("ChangeThemes"));
        }

        // Example: an owned, unused theme whose endTime is earlier than the approximate server
        // time is first enabled as ChangeThemes, then disabled here with IsTimeOut. With no
        // endTime, the time label is emptied.
        if (themesState != null && !string.IsNullOrEmpty(themesState.endTime))
        {
            // Convert.ToDateTime parses with the current culture. The display format comes from
            // the caption table.
            DateTime themeEndDate = Convert.ToDateTime(themesState.endTime);
            timeLabel.text = Caption.Get("ThemesPeriod") + themeEndDate.ToString(Caption.Get("ThemesPeriodFormat"));
            if (themeEndDate.Ticks < ClientData.GetApproxServerTime(false).Ticks)
            {
                SetChangeBtnDisable(true, Caption.Get("IsTimeOut"));
            }
 
        }
        else {
            timeLabel.text = string.Empty;
        }

        isSettingData = false;
    }

    /// <summary>
    /// Both branches set the NGUI button state and isEnabled together and show btnCaption. Only the
    /// label alpha differs: btnDisableAlpha or btnOrigAlpha.
    /// </summary>
    void SetChangeBtnDisable(bool isDisabled, string btnCaption) {
        if (isDisabled) {
            changeBtn.SetState(UIButtonColor.State.Disabled, true);
            changeBtn.isEnabled = false;

            btnLabel.alpha = btnDisableAlpha;
            btnLabel.text = btnCaption;
        }
        else {
            changeBtn.SetState(UIButtonColor.State.Normal, true);
            changeBtn.isEnabled = true;

            btnLabel.alpha = btnOrigAlpha;
            btnLabel.text = btnCaption;
        }
    }

    /// <summary>
    /// An empty url returns at once, leaving both container and the optional indicator sprite
    /// unchanged. Otherwise the indicator shows until the image is placed or the load fails.
    /// </summary>
    IEnumerator downloadImg(string url, UITexture container, UISprite downloadImg) {
        if (string.IsNullOrEmpty(url)) {
            yield break;
        }

        bool needSave = false;
        if (downloadImg != null) {
            downloadImg.gameObject.SetActive(true);
        }

        Texture2D tex;

        // Lookup order: the memory cache, then a file in cacheDir named by the URL's hash code,
        // then the network. Only a network load sets needSave.
        if (!images.TryGetValue(url, out tex)) {
            WWW downloader;
            if (File.Exists(cacheDir + url.GetHashCode().ToString())) {
                downloader = new WWW(cacheWWW + url.GetHashCode().ToString());
            }
            else {
                downloader = new WWW(url);
                needSave = true;
            }
            yield return downloader;

            // A successful load is stored in memory. Bytes from the network are also written to
            // the disk file, so later loads read them through cacheWWW.
            if (downloader.error == null) {
                tex = downloader.texture;
                images.Add(url, tex);

                if (needSave) {
                    BinaryWriter bw = new BinaryWriter(File.OpenWrite(cacheDir + url.GetHashCode().ToString()));
                    bw.Write(downloader.bytes);

                    bw.Flush();
                    bw.Close();
                }
            }
            else {
                // On failure, the container keeps its current texture and nothing is cached, so a
                // later call tries again.
                Debug.LogWarning("Download Img Failed, url = " + url);
                if (downloadImg != null) {
                    downloadImg.gameObject.SetActive(false);
                }
                yield break;
            }
        }

        // One frame passes before the indicator hides and the texture is assigned, even on a
        // memory-cache hit.
        yield return null;

        if (downloadImg != null) {
            downloadImg.gameObject.SetActive(false);
        }
        container.mainTexture = tex;
        yield break;
    }

    public void ClickInfoBtn() {
        if (isOpenInfo) {
            CloseInfoPanel();
        }
        else {
            OpenInfoPanel();
        }

        // The flag flips after the tween starts, so it records the state the panel is moving to.
        isOpenInfo = !isOpenInfo;
    }

    /// <summary>
    /// Rotates the arrow and slides openInfoBtn to infoBtnOpenPosition, each tween with its own
    /// ease and duration from the inspector. CloseInfoPanel mirrors this, returning to
    /// infoBtnOrigPosition.
    /// </summary>
    public void OpenInfoPanel() {
        Quaternion q = infoArrowObj.gameObject.transform.localRotation;
        TweenParms parms = new TweenParms();
        parms.Ease(arrowEase);
        parms.Prop("localRotation", new Quaternion(0, 0, 0, 0));

        TweenParms parms2 = new TweenParms();
        parms2.Ease(infoPanelEase);
        parms2.Prop("localPosition", infoBtnOpenPosition);

        HOTween.To(infoArrowObj.gameObject.transform, arrowDuration, parms);
        HOTween.To(openInfoBtn.transform, infoPanelDuration, parms2);
    }

    public void CloseInfoPanel() {
        Quaternion q = infoArrowObj.gameObject.transform.localRotation;
        TweenParms parms = new TweenParms();
        parms.Ease(arrowEase);
        parms.Prop("localRotation", new Quaternion(0, -180.0f, 0, 0));

        TweenParms parms2 = new TweenParms();
        parms2.Ease(infoPanelEase);
        parms2.Prop("localPosition", infoBtnOrigPosition);

        HOTween.To(infoArrowObj.gameObject.transform, arrowDuration, parms);
        HOTween.To(openInfoBtn.transform, infoPanelDuration, parms2);
    }

    public void ClickChangeThemes() {
        // A selection is required, and a second request is ignored while changeThemes is still
        // running.
        if (selectedID == -1) {
            Debug.LogWarning("Didn't select any themes");
            return;
        }

        if (isChangingThemes) {
            return;
        }

        StopCoroutine("changeThemes");
        StartCoroutine("changeThemes");
    }

    IEnumerator changeThemes() {
        BaseLobbyMode.instance.OpenLoadingPage();

        // isChangingThemes is reset on every exit below, so change requests are blocked only
        // while this one is running.
        isChangingThemes = true;
        yield return null;

        ChangeThemesResult changeResult = null;
        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject SRO = new ServerResponseObject();

        // Only the selected id is sent.
        param.Add("themesID", selectedID);
        IEnumerator call = ServerUtil.RESTCall("ChangeThemes", param, SRO);
        while (call.MoveNext()) {
            yield return call.Current;
        }

        // The three failure exits each show a message with an empty callback and close the loading
        // page. They are a network failure, a result of "error" with errorCode used as the caption
        // key, and an empty parse.
        if (SRO.IsFailed) {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("error_themes_title"), Caption.Get("Net_Error"),
            delegate(GameObject go) {
            });

            isChangingThemes = false;
            BaseLobbyMode.instance.CloseLoadingPage();
            yield break;
        }

        changeResult = JsonMapper.ToObject<ChangeThemesResult>(SRO.Result);

        if(changeResult != null && changeResult.result == "error") {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("error_themes_title"), Caption.Get(changeResult.errorCode),
            delegate(GameObject go) {
            });

            isChangingThemes = false;
            BaseLobbyMode.instance.CloseLoadingPage();
            yield break;
        }

        if (changeResult == null) {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("error_themes_title"), Caption.Get("error_themes_noResult"),
            delegate(GameObject go) {
            });

            isChangingThemes = false;
            BaseLobbyMode.instance.CloseLoadingPage();
            yield break;
        }

        // The server's lobby id and object path become the user's current lobby, so selectThemes
        // now treats this theme as in use.
        ClientData.instance.UserData.lobbyID = changeResult.lobbyID;
        ClientData.instance.UserData.lobbyGOPath = changeResult.lobbyGOPath;

        SetChangeBtnDisable(true, Caption.Get("UsingThemes"));

        // Theme assets are preloaded before the lobby switch. Both run inline, so the loading page
        // stays up until both finish.
        IEnumerator preLoad = AssetManager.GetInstance().PreLoadThemes();
        while (preLoad.MoveNext()) {
            yield return preLoad.Current;
        }
        IEnumerator lobbyChange = BaseLobbyMode.instance.changeLobbyThemes();
        while (lobbyChange.MoveNext()) {
            yield return lobbyChange.Current;
        }

        isChangingThemes = false;
        BaseLobbyMode.instance.CloseLoadingPage();

        yield break;
    }
}

/// <summary>
/// Shape of the ChangeThemes response. LitJson matches JSON keys to these property names, and
/// changeThemes checks result and errorCode.
/// </summary>
public class ChangeThemesResult {
    public string UID { get; set; }
    public int lobbyID { get; set; }
    public string lobbyGOPath { get; set; }
    public string result { get; set; }
    public string errorCode { get; set; }
}
