/*
 * Shows the guild-vs-guild page: a time-limited banner, a button that opens the results web page,
 * and buttons to start a match or edit the team. OnOpen must load the GVG settings first. Without
 * them the page logs an error and does not open.
 */
using System;

public class KnightsGVGPage : UIFramePage
{
    public ActivityCard banner;
    public WebViewPage fullVerWebView;
    private KnightGVGPageSettings setting;
    private KnightsGuildObject guildObject;

    public override void OnOpen(string[] param)
    {
        setting = ClientData.GetGVGPageSettings();
        if (setting == null)
        {
            UnityEngine.Debug.LogError("Cannot get GVG setting. GVGPage open failed.");
            return;
        }

        fullVerWebView = BaseLobbyMode.instance.GetHomePageWebView();
        SetBanner();
        base.OnOpen(param);
    }

    private void SetBanner()
    {
        // The approximate server time, not the device clock, decides whether the banner is shown.
        DateTime serverTime = ClientData.GetApproxServerTime(false);

        ActivityInfo banner_info = setting.banner;
        if (banner_info == null)
        {
            return;
        }
        
        if (banner_info.IsInTime(serverTime) == true)
        {
            banner.Setup(banner_info);
            banner.LoadBanner();
            // The banner's parent is cleared first, so it points at the home page only when that
            // page and its HomePage component are found.
            banner.mParent = null;

            // GetUrl할때는 /를 붙인다.
            UIFramePage ui = UIFrameManager.GetPageFromURL("/homepage");
            if (ui != null)
            {
                HomePage hp = ui.GetComponent<HomePage>();
                if (hp != null)
                {
                    // 지금은 별로 한게 없기 때문에 homepage의 function을 이용해서 구현한다.
                    banner.mParent = hp;
                }
            }
        }
    }

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void StartGVG()
    {
        InitPrefab.GoGVGScene();
    }

    /// <summary>
    /// Does nothing until OnOpen has loaded both the settings and the web view.
    /// </summary>
    public void ClickOnRewardButton()
    {
        if (fullVerWebView == null || setting == null)
        {
            return;
        }

        fullVerWebView.OpenActivityDetail(setting.resultWebURL, null);
    }

    public void EditGVGTeam()
    {
        UIFrameManager.GoURL("/editknightteampage/");
    }
}
