/*
 * Drives a home screen: a scrolling strip of activity banner cards with pagination dots that
 * auto-advances, a two-label marquee that cycles announcement strings, and buttons whose enabled
 * state or visibility depends on player progress and server-provided URLs. Awake sets up the cache
 * paths and, when activity data exists, starts a coroutine that loads each in-time banner image
 * from a disk cache or from the network into a static dictionary shared with later page instances.
 * OnOpen rebuilds the cards and dots, restarts the marquee and starts loading the full-version
 * image. Update, AutoMoveBanner and the centering callback keep activeBannerIdx and the
 * highlighted dot in step.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using Holoville.HOTween;

public class HomePage : UIFramePage
{
    [SerializeField]
    public UILabel[] marqueeLabels;
    [SerializeField]
    public GameObject newGiftSprite;
    [SerializeField]
    public GameObject actBannerPrefab;
	[SerializeField]
	public UIGrid actGrid;
    [SerializeField]
    public UICenterOnChild actCenterController;
    [SerializeField]
    private UIPanel scrollPanel;
	[SerializeField]
	public UIScrollView scrollView;
    /// <summary>
    /// Static handle to the page, reassigned in Awake, so it points at the most recently awakened
    /// instance.
    /// </summary>
    public static HomePage instance_;
	
    [SerializeField] public GameObject raidButton;
    [SerializeField] public GameObject songButton;
    [SerializeField] public GameObject knightsGuildButton;
    [SerializeField] public GameObject guildButton;
    [SerializeField] public GameObject songTip;
    [SerializeField] public GameObject knightsGuildTip;
    [SerializeField] public GameObject ClubButton;
    [SerializeField] public GameObject GamerButton;
    [SerializeField] public GameObject InvisibleButton;
    [SerializeField] public UITexture InvisibleTexture;
    [SerializeField] public UILabel InvisibleLabel;

    [SerializeField] public NewNextStage nextStageButton;
	
    /// <summary>
    /// Plain file-system path used for Directory and File calls; cached images are stored here
    /// under the string's GetHashCode value.
    /// </summary>
    [SerializeField]
    internal string cacheDir = string.Empty;
    /// <summary>
    /// The same directory written as a file URL so WWW can load a cached image the same way it
    /// loads a remote one.
    /// </summary>
    [SerializeField]
    internal string cacheWWW = string.Empty;
    string gamerURL = string.Empty;
    string guildURL = string.Empty;

    [SerializeField]
    List<string> activityURL = new List<string>();
	[SerializeField]
	List<string> activityStr = new List<string>();
	[SerializeField]
    List<string> marqueeStr = new List<string>();
	[SerializeField]
	public float marqueePeriod = 5.0f;

	[SerializeField]
	public GameObject bannerIdxPrefab;
	[SerializeField]
	public UIGrid bannerIdxGrid;
	/// <summary>
	/// One dot sprite per banner card, in the same order as each card's cardIdx; its Count bounds
	/// the auto-move range.
	/// </summary>
	[SerializeField]
	List<UISprite> bannerIdxSprites;

    [SerializeField]
    public WebViewPage webView;
    [SerializeField]
    public WebViewPage fullVerWebView;
	
	Transform scrollPos;
	float bannerWidth;
	
	/// <summary>
	/// Keyed by image URL and shared by both download coroutines and SetupActivityData; being
	/// static, it outlives a single page instance.
	/// </summary>
	static Dictionary<string, Texture2D> cachedBanners;
    /// <summary>
    /// Becomes true only after DownloadAndReplaceBannerTex has gone through every activity; until
    /// then SetupActivityData leaves textures for the coroutine to assign.
    /// </summary>
    static bool bannerDownloaded = false;
	static int bannerAutoMoveTime = 5;
	int activeBannerIdx;
    /// <summary>
    /// Either +1 or -1, so the auto-move runs back and forth. With three banners the index goes 0,
    /// 1, 2, flips to -1 and goes 1, 0, then flips back to +1.
    /// </summary>
    int autoDirection = 1;
	
	/// <summary>
	/// Tick count of the last auto-move or drag; Update measures the idle time from it.
	/// </summary>
	long myTime;

	int activityIdx;
	int marqueeIdx;
	Vector3 marqueePos;
	int labelIdx;

    // Use this for initialization
    void Awake()
    {
        instance_ = this;
        cacheDir = Application.persistentDataPath + "/basebanner/";
        cacheWWW = "file:///" + Application.persistentDataPath + "/basebanner/";

        // The marquee's resting position is taken from the first label, and only when exactly two
        // labels exist, the case in which OnOpen starts the marquee.
        if (marqueeLabels.Length == 2)
        {
            marqueePos = marqueeLabels[0].transform.localPosition;
        }

		bannerWidth = actGrid.cellWidth;
		scrollPos = scrollView.transform;
	
		if (ClientData.instance.activityInfos != null)
		{
			if (cachedBanners == null)
			{
				cachedBanners = new Dictionary<string, Texture2D>();
			}
			// Emptied on each Awake with activity data, so every banner is looked up again on disk
			// or the network.
			cachedBanners.Clear();
			if (!Directory.Exists(cacheDir))
			{
                Directory.CreateDirectory(cacheDir);
			}

            // Reset before the reload so SetupActivityData does not treat the cleared dictionary
            // as complete.
            bannerDownloaded = false;
			// Runs on CoroutineHub's object rather than on this component.
			CoroutineHub.GetInstance().StartCoroutine(DownloadAndReplaceBannerTex());
		}

		// When the scroll view snaps to a card, the card's cardIdx picks the dot to highlight (0
		// if the object has no ActivityCard), so manual drags keep activeBannerIdx correct for the
		// next auto-move.
		actCenterController.onCenter = delegate(GameObject cObj) {
			int ix = 0;
			ActivityCard ac = cObj.GetComponent<ActivityCard>();
			if (ac != null)
			{
				ix = ac.cardIdx;
			}

			UpdateBannerIdx(ix);
		};
		
		// A positive value here is what lets Update start the auto-move timer.
		myTime = System.DateTime.Now.Ticks;
	}

    void OnEnable()
    {
        // Resolved from the scroll view when not assigned, because AutoMoveBanner tweens this
        // panel directly.
        if(scrollPanel == null)
        {
            scrollPanel = scrollView.GetComponent<UIPanel>();
        }

        // gamerURL keeps its earlier value when the key is absent; the button is shown only for a
        // non-empty URL.
        if (ClientData.instance.webAnnoURLs.ContainsKey("BahamutGamerURL"))
            gamerURL = ClientData.instance.webAnnoURLs["BahamutGamerURL"];

        if (gamerURL != string.Empty && gamerURL != null)
            GamerButton.SetActive(true);
        else
            GamerButton.SetActive(false);

        RefreshButton();
    }

    /// <summary>
    /// Public so the full-version button can be refreshed when fullVerURL changes, not only on
    /// enable.
    /// </summary>
    public void RefreshButton()
    {
        if (ClientData.instance.UserData.fullVerURL != null && ClientData.instance.UserData.fullVerURL != string.Empty)
            InvisibleButton.SetActive(true);
        else
            InvisibleButton.SetActive(false);
    }
	
	void Update()
	{
		if (myTime > 0)
		{
			// A drag restarts the timer, so auto-move waits a full interval after the user lets
			// go.
			bool userInterrupt = scrollView.isDragging;
			if (userInterrupt)
			{
				myTime = System.DateTime.Now.Ticks;
			}
			else
			{
				long currentTime = System.DateTime.Now.Ticks;
				long diff = currentTime - myTime;
				TimeSpan myTimeSpan = new TimeSpan(diff);
				
				// With bannerAutoMoveTime 5, the banner advances once five seconds pass without a
				// drag, and the timer restarts.
				if (myTimeSpan.Seconds >= bannerAutoMoveTime)
				{
					AutoMoveBanner();
					myTime = System.DateTime.Now.Ticks;
				}		
			}
		}	
	}

    /// <summary>
    /// Loads the single full-version image using the same memory, disk and network lookup as the
    /// banners, then shows it with its message; with no image URL the texture object is hidden.
    /// </summary>
    IEnumerator DownloadInvisibleImg()
    {
        if (ClientData.instance.UserData.fullVerImgURL == null || ClientData.instance.UserData.fullVerImgURL == string.Empty)
        {
            InvisibleTexture.gameObject.SetActive(false);
            yield break;
        }

        Texture2D tex = null;
        bool needSave = true;
        if (cachedBanners == null)
        {
            cachedBanners = new Dictionary<string, Texture2D>();
        }

        if (!Directory.Exists(cacheDir))
            Directory.CreateDirectory(cacheDir);

        // Lookup order is the in-memory dictionary, then a disk file named by the URL's hash code,
        // then the URL itself; a disk hit is not written again.
        if (!cachedBanners.TryGetValue(ClientData.instance.UserData.fullVerImgURL, out tex))
        {
            WWW downloader;
            if (File.Exists(cacheDir + ClientData.instance.UserData.fullVerImgURL.GetHashCode().ToString()))
            {
                downloader = new WWW(cacheWWW + ClientData.instance.UserData.fullVerImgURL.GetHashCode().ToString());
                needSave = false;
            }
            else
            {
                downloader = new WWW(ClientData.instance.UserData.fullVerImgURL);
            }
            yield return downloader;
            if (downloader.error == null)
            {
                tex = downloader.texture as Texture2D;
                // Add throws on a duplicate key, so the key is checked first.
                if (!cachedBanners.ContainsKey(ClientData.instance.UserData.fullVerImgURL))
                {
                    cachedBanners.Add(ClientData.instance.UserData.fullVerImgURL, tex);
                }
                if (needSave)
                {
                    // The raw downloaded bytes are written under the hashed name so the next run
                    // loads them through cacheWWW.
                    BinaryWriter writer = new BinaryWriter(File.OpenWrite(cacheDir + ClientData.instance.UserData.fullVerImgURL.GetHashCode().ToString()));
                    writer.Write(downloader.bytes);
                    writer.Flush();
                    writer.Close();

                }
            }
            else
            {
                Debug.LogWarning("download invisible banner failed! url = " + ClientData.instance.UserData.fullVerImgURL);
            }
        }
        // On a failed download tex stays null and the texture currently shown is left unchanged.
        if (InvisibleTexture != null && tex != null)
        {
            if (!InvisibleTexture.gameObject.activeSelf)
                InvisibleTexture.gameObject.SetActive(true);
            InvisibleTexture.mainTexture = tex;
        }

        // A null message clears the label instead of leaving older text.
        if (InvisibleLabel != null && ClientData.instance.UserData.fullVerMsg != null)
        {
            InvisibleLabel.text = ClientData.instance.UserData.fullVerMsg;
        }
        else if (InvisibleLabel != null)
        {
            InvisibleLabel.text = string.Empty;
        }
    }
	
	public void AutoMoveBanner()
	{
		// With zero or one dot there is nowhere to move.
		if (bannerIdxSprites.Count <= 1)
		{
			return;
		}
		// The direction flips at either end before the move is computed, so the target index
		// always stays in range.
		if (activeBannerIdx + autoDirection >= bannerIdxSprites.Count)
		{
			autoDirection = -1;
		}
		else if (activeBannerIdx + autoDirection < 0)
		{
			autoDirection = 1;
		}
		
		// Example with cellWidth 600, activeBannerIdx 1 and direction +1: xPos is 600 and clipPos
		// 600, so the panel moves to x = -1200 while clipOffset goes to 1200, which puts the
		// visible window on card 2.
		float xPos = autoDirection*actGrid.cellWidth;
		float clipPos = activeBannerIdx*actGrid.cellWidth;
		
		// Panel position and clip offset move by equal amounts in opposite directions, which is
		// how the scroll view keeps the clipped area over the same screen region.
		Vector3 posVec = new Vector3(clipPos*-1.0f, 0.0f) + new Vector3(-xPos, 0.0f);
		Vector2 clipVec = new Vector2(clipPos, 0.0f) + new Vector2(xPos, 0.0f);
		
		TweenParms parameters = new TweenParms();
        TweenParms parameters2 = new TweenParms();
        parameters.Ease(EaseType.EaseInOutSine);
        parameters2.Ease(EaseType.EaseInOutSine);
		
		parameters.Prop("localPosition", posVec);
        parameters2.Prop("clipOffset", clipVec);
		
		// Both tweens use the same 0.5 s duration and easing so the position and clip offset stay
		// matched throughout.
		HOTween.To(scrollPanel.transform, 0.5f, parameters);
        HOTween.To(scrollPanel, 0.5f, parameters2);
		
		// The dot is updated at once rather than when the tween ends.
		int ix = activeBannerIdx+autoDirection;
		UpdateBannerIdx(ix);
	}

    /// <summary>
    /// Greys out or restores the button's direct child widgets and turns its collider and UIButton
    /// on or off, so a disabled button cannot be clicked; the target must have a UIButton.
    /// </summary>
    void ButtonSwitch(GameObject target, bool turnOn)
    {
        List<UIWidget> widgets = new List<UIWidget>();
        foreach (Transform child in target.transform)
        {
            UIWidget widget = child.GetComponent<UIWidget>();
            if (widget != null)
                widgets.Add(widget);
        }
        for (int i = 0; i < widgets.Count; ++i)
        {
            widgets[i].color = turnOn ? Color.white : Color.grey;
        }
        target.collider.enabled = turnOn;
        UIButton button = target.GetComponent<UIButton>();
        button.enabled = turnOn;
    }

    /// <summary>
    /// Shows or hides the lock tip and sets its widget color to white.
    /// </summary>
    void ButtonStateTips(GameObject target, bool turnON)
    {
        target.SetActive(turnON);
        UIWidget label = target.transform.GetComponent<UIWidget>();
        if (label != null)
        {
            label.color = Color.white;
        }
    }

    public override void OnOpen(string[] param)
    {
        // Without user data the page sets nothing up and base.OnOpen is not reached.
        if (ClientData.instance.UserData == null)
            return;
        webView.CloseActivityDetail();
        fullVerWebView.CloseActivityDetail();
		

        // 左側鈕控制
        if (raidButton != null)
        {
            // The raid button is usable only while there is at least one current raid quest.
            Dictionary<KeyValuePair<int, int>, QuestObject> quests = QuestGroupObject.GetCurrentRaidQuest();
            if (quests == null || quests.Count == 0)
            {
                ButtonSwitch(raidButton, false);
            }
            else
            {
                ButtonSwitch(raidButton, true);
            }
        }
        if (songButton != null)
        {
			nextStageButton.Setup();

            // 關卡未解鎖時關閉
            int mainProgress;
            int subProgress;
            NewNextStage.GetProgress(out mainProgress, out subProgress);
			// The song button unlocks at progress 2-6: (1, 9) and (2, 5) stay locked, while (2, 6)
			// and (3, 0) are open.
			if(mainProgress < 2 || (mainProgress == 2 && subProgress < 6))
            {
                ButtonSwitch(songButton, false);
                ButtonStateTips(songTip, true);
            }
            else
            {
                ButtonSwitch(songButton, true);
                ButtonStateTips(songTip, false);
            }
        }
        if (knightsGuildButton != null)
        {
            UserDataObject userData = ClientData.instance.UserData;
            UnitObject maxLvMainUnit = null;
            // Finds the highest-level unit that counts as one of the player's main units; on a tie
            // the first one found is kept, since the comparison is strict.
            for (int i = 0; i < userData.units.Count; i++)
            {
                if (!UnitDataObject.IsMyMainUnit(userData.units[i].id)) continue;

                if (maxLvMainUnit == null || maxLvMainUnit.GetLv() < userData.units[i].GetLv())
                {
                    maxLvMainUnit = userData.units[i];
                }
            }

            // 等級未解鎖時 關閉
            KnightsGuildSetting guildSetting = ClientData.GetGuildSetting();
            // The tip text is formatted with the required level so the player sees what to reach.
            if (maxLvMainUnit.GetLv() < guildSetting.Restricts.enableLevel)
            {
                knightsGuildTip.GetComponent<UILabel>().text = Caption.Get("OpenTips_knights", guildSetting.Restricts.enableLevel.ToString());
                ButtonSwitch(knightsGuildButton, false);
                ButtonStateTips(knightsGuildTip, true);
            }
            else
            {
                ButtonSwitch(knightsGuildButton, true);
                ButtonStateTips(knightsGuildTip, false);
            }
        }
        if (guildButton != null)
        {
            if (ClientData.instance.webAnnoURLs.ContainsKey("GuildProfileURL"))
            {
                guildURL = ClientData.instance.webAnnoURLs["GuildProfileURL"];
                // A profile URL containing "?uid=" gets the player's UID appended directly after
                // it.
                if (guildURL.Contains("?uid="))
                {
                    guildURL += ClientData.instance.UserData.UID;
                }


                if (guildURL != null && guildURL != string.Empty)
                    guildButton.gameObject.SetActive(true);
                else
                    guildButton.gameObject.SetActive(false);
            }
            else
                guildButton.gameObject.SetActive(false);
        
        }

        // The marquee alternates between exactly two labels, so any other count skips it.
        if (marqueeLabels.Length != 2) {
            Debug.LogWarning("Bad marquee!!");
        }
        else {
            SetupMarqueeStrs();
            // Stopping first keeps a reopened page from running two marquee loops.
            StopCoroutine("MarqueeCoroutine");
            StartCoroutine("MarqueeCoroutine");
        }

        GoUpdateBanner();

        UIFrameManager.GoURL("/bottomicon/");
        UIFrameManager.GoURL("/bgpage/homepage");
        // When returning through the back-quest route, the banner rebuild is repeated at several
        // short delays starting at 0.1 s, and the flag is cleared so this happens once per return.
        if (BaseLobbyMode.instance.isUseBackQuestURL)
        {
            for (float i = 0.1f; i <= 0.2f; i += 0.02f)
            {
                CoroutineHub.GetInstance().StartCoroutine(MiscUtilities.DelayedLambda0Arg(i, () =>
                {
                    GoUpdateBanner();
                }));
            }
            BaseLobbyMode.instance.isUseBackQuestURL = false;
        }

        // Runs on CoroutineHub like the banner loader.
        CoroutineHub.GetInstance().StartCoroutine(DownloadInvisibleImg());

        base.OnOpen(param);
    }

    void GoUpdateBanner()
    {
        if (actGrid != null && actBannerPrefab != null)
        {
            SetupActivityData();
        }
    }

    /// <summary>
    /// Closes the bottom icon bar opened in OnOpen and stops the named coroutines running on this
    /// component.
    /// </summary>
    public override void OnClose()
    {
        UIFrameManager.CloseURL("/bottomicon/");
        StopCoroutine("MarqueeCoroutine");
		StopCoroutine("DownloadAndReplaceBannerTex");
        base.OnClose();
    }

    /// <summary>
    /// Plays the cancel sound instead of opening when no gamer URL was found in OnEnable.
    /// </summary>
    public void OpenGamer()
    {
        if (string.IsNullOrEmpty(gamerURL))
        {
            ButtonSFX.ins.Cancel();
            return;
        }
        ButtonSFX.ins.Click();
        webView.OpenActivityDetail(gamerURL, null);
    }

    /// <summary>
    /// guildURL is filled in OnOpen, already carrying the UID when it asked for one.
    /// </summary>
    public void OpenGuild()
    {
        if (string.IsNullOrEmpty(guildURL))
        {
            ButtonSFX.ins.Cancel();
            return;
        }
        ButtonSFX.ins.Click();
        fullVerWebView.OpenActivityDetail(guildURL, null);
    }

    /// <summary>
    /// A fullVerURL starting with '/' is treated as an in-game route and closes the home page;
    /// anything else opens in the full-version web view, with the UID appended after "?uid=".
    /// </summary>
    public void ClickVisibleBtn()
    {
        Debug.LogWarning(" click btn: " + ClientData.instance.UserData.fullVerURL);
        if (ClientData.instance.UserData.fullVerURL == string.Empty || ClientData.instance.UserData.fullVerURL == null)
            return;

        ButtonSFX.ins.Open();
        if (ClientData.instance.UserData.fullVerURL[0] == '/')
        {
            UIFrameManager.GoURL(ClientData.instance.UserData.fullVerURL);
            BaseLobbyMode.instance.CloseHomePage();
        }
        else
        {
            string url = ClientData.instance.UserData.fullVerURL;
            if (ClientData.instance.UserData.fullVerURL.Contains("?uid="))
            {
                url += ClientData.instance.UserData.UID;
            }


            fullVerWebView.OpenActivityDetail(url, null);    
        }
    }
	
	/// <summary>
	/// Destroys all existing cards and dots and builds one card and one dot for each activity in
	/// time at the approximate server time; cardIdx counts only the cards created, so it matches
	/// the dot order.
	/// </summary>
	void SetupActivityData()
    {
        scrollView.ResetPosition();

        // 清除所有舊有的banners
        List<Transform> bList = actGrid.GetChildList();
        // Destroy takes effect at the end of the frame; the grids are asked to lay out again
        // below.
        bList.ForEach(delegate(Transform t) { Destroy(t.gameObject); });

		List<Transform> cList = bannerIdxGrid.GetChildList();
        cList.ForEach(delegate(Transform t) { Destroy(t.gameObject); });
		
        DateTime now = ClientData.GetApproxServerTime();

        activityURL.Clear();
        activityStr.Clear();

        if (bannerIdxSprites == null)
        {
            bannerIdxSprites = new List<UISprite>();
        }

        // With no activity data the grids stay empty and nothing further is built.
        if (ClientData.instance.activityInfos == null || ClientData.instance.activityInfos.Length == 0)
        {
            return;
        }

        bannerIdxSprites.Clear();

        int cardCount = 0;

        // 塞入新的banner
        for (int i = 0; i < ClientData.instance.activityInfos.Length; i++)
        {
            ActivityInfo info = ClientData.instance.activityInfos[i];
            if (!info.IsInTime(now))
                continue;

            GameObject card = Instantiate(actBannerPrefab) as GameObject;
            actGrid.AddChild(card.transform);
            MiscUtilities.ResetLocalTransformation(card.transform);

            ActivityCard script = card.GetComponent<ActivityCard>();
            script.Setup(info);
            script.cardIdx = cardCount;
            cardCount += 1;
            // Cached textures are applied here only after the full download pass; before that the
            // download coroutine assigns each one as it arrives.
            if (bannerDownloaded == true)
            {
                Texture2D tex = null;
                if (cachedBanners.TryGetValue(info.bannerURL, out tex))
                {
                    script.banner.mainTexture = tex;
                }
            }

            card = Instantiate(bannerIdxPrefab) as GameObject;
            card.SetActive(true);
            bannerIdxGrid.AddChild(card.transform);
            MiscUtilities.ResetLocalTransformation(card.transform);
            bannerIdxSprites.Add(card.GetComponent<UISprite>());

            script.mParent = this;
        }

        // Grid layout is requested after all children are added, then the scroll view is reset to
        // the first card.
        actGrid.repositionNow = true;
		bannerIdxGrid.repositionNow = true;
        scrollView.ResetPosition();

        // Highlights the first dot and sets activeBannerIdx back to 0 to match the reset scroll
        // position.
        if (bannerIdxSprites.Count > 0) UpdateBannerIdx(0);
    }
	
	/// <summary>
	/// Marks the dot at idx with one sprite name and all others with the second; an index outside
	/// the list highlights none but is still stored as activeBannerIdx.
	/// </summary>
	void UpdateBannerIdx(int idx)
	{
		if (bannerIdxSprites != null)
		{
            for (int i = 0; i < bannerIdxSprites.Count; ++i)
            {
                if (i == idx)
                    bannerIdxSprites[i].spriteName = "board_pagination01";
                else
                    bannerIdxSprites[i].spriteName = "board_pagination00";
            }
            activeBannerIdx = idx;
		}
	}

    /// <summary>
    /// Goes through the activities in time one at a time, waiting for each image load, then puts
    /// the texture on every card whose banner URL matches. Cards created later get their textures
    /// from cachedBanners once bannerDownloaded is set.
    /// </summary>
    private IEnumerator DownloadAndReplaceBannerTex()
    {
		DateTime now = ClientData.GetApproxServerTime();
        for (int j = 0; j < ClientData.instance.activityInfos.Length; j++)
        {
			ActivityInfo info = ClientData.instance.activityInfos[j];
            if (!info.IsInTime(now))
                continue;

            Texture2D tex = null;
            bool needSave = true;
            if (!cachedBanners.TryGetValue(info.bannerURL, out tex))
            {
                WWW downloader;
                if (File.Exists(cacheDir + info.bannerURL.GetHashCode().ToString()))
                {
                    downloader = new WWW(cacheWWW + info.bannerURL.GetHashCode().ToString());
                    needSave = false;
                }
                else
                {
                    downloader = new WWW(info.bannerURL);
                }
                yield return downloader;
                if (downloader.error == null)
                {
                    tex = downloader.texture as Texture2D;
                    cachedBanners.Add(info.bannerURL, tex);
                    if (needSave)
                    {
                        BinaryWriter writer = new BinaryWriter(File.OpenWrite(cacheDir + info.bannerURL.GetHashCode().ToString()));
                        writer.Write(downloader.bytes);
                        writer.Flush();
                        writer.Close();

                    }
                }
                else
                {
                    Debug.LogWarning("Download banner failed! url=" + info.bannerURL);
                }
            }

            // Cards are updated only while the grid is active.
            if (actGrid != null && actGrid.gameObject.activeSelf == true)
            {
                List<Transform> bannerList = actGrid.GetChildList();
                bannerList.ForEach(delegate(Transform t)
                {
                    ActivityCard ac = t.GetComponent<ActivityCard>();
                    if (ac.bannerData != null && ac.bannerData.bannerURL.Equals(info.bannerURL))
                    {
                        ac.banner.mainTexture = tex;
                    }
                });
            }
        }
		
		bannerDownloaded = true;
    }
	
	/// <summary>
	/// Collects only the marquee strings that are in time at the approximate server time.
	/// </summary>
	void SetupMarqueeStrs()
    {
        DateTime now = ClientData.GetApproxServerTime();

        marqueeStr.Clear();
        for (int i = 0; i < ClientData.instance.marqueeInfos.Length; i++)
        {
            MarqueeInfo info = ClientData.instance.marqueeInfos[i];
            if (!info.IsInTime(now))
                continue;

            marqueeStr.Add(info.marquee);
        }
    }

    /// <summary>
    /// Every marqueePeriod seconds the other label gets the next string and slides to the resting
    /// position while the current one slides 45 units up and, when done, jumps to 45 below, ready
    /// to come up next time; the loop ends when there are no strings.
    /// </summary>
    private IEnumerator MarqueeCoroutine()
    {
        while (true)
        {
            if (marqueeStr == null || marqueeStr.Count == 0)
            {
                yield break;
            }

            // The index advances before use, with WrapInt keeping it within the string count.
            marqueeIdx = MiscUtilities.WrapInt(marqueeIdx + 1, marqueeStr.Count, 0);

            Transform currentLabelTransform = marqueeLabels[labelIdx].transform;

            labelIdx = MiscUtilities.WrapInt(labelIdx + 1, marqueeLabels.Length, 0);
            Transform nextLabelTransform = marqueeLabels[labelIdx].transform;

            marqueeLabels[labelIdx].text = marqueeStr[marqueeIdx];

            TweenParms parameters = new TweenParms();
            parameters.Ease(EaseType.Linear);
            parameters.Prop("localPosition", marqueePos);
            HOTween.To(nextLabelTransform, 1f, parameters);

            parameters.Prop("localPosition", marqueePos + new Vector3(0f, 45f, 0f));
            parameters.OnComplete(delegate() { currentLabelTransform.transform.localPosition = marqueePos + new Vector3(0f, -45f, 0f); });
            HOTween.To(currentLabelTransform, 1f, parameters);

            marqueeLabels[labelIdx].text = marqueeStr[marqueeIdx];

            yield return new WaitForSeconds(marqueePeriod);
        }
    }
}
