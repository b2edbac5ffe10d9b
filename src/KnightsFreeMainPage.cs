/*
 * Runs the guild-creation screen shown to a player who has no guild. When enabled, it checks the
 * guild settings' level and gold requirements against the player and fills the requirement labels.
 * If either requirement is not met, it greys out and disables the name box and the create button.
 * Creating a guild validates the name locally, asks the server whether this player may create one,
 * and checks that no guild already has that name. Only then does it send the tab page to the
 * icon-selection page. The other buttons only switch the shared tab page to the invite or list
 * pages, which OnOpen resolves by URL.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KnightsFreeMainPage : UIFramePage
{
    public string knightsSelectIconURL;
    public string knightsInviteViewURL;
    public string knightsListViewURL;
    public string knigthsTabURL;

    public KnightsSelectIconPage selectIconPage;

    public UIInput InputBox;
    public ButtonController createButtonCtrl;

    public GameObject requirementMsg;
    public UILabel requireLevelLabel;
    public UILabel requireGoldLabel;
    public UILabel requireFireLabel;
    public UILabel requireWaterLabel;
    public UILabel requireWindLabel;
    public UILabel requireEarthLabel;
    public UILabel requireLightLabel;
    public UILabel requireDarknessLabel;

    /// <summary>
    /// Only enoughLevel and enoughGold are ever set or read, and together they decide whether
    /// creation is enabled.
    /// </summary>
    private bool enoughLevel    = false;
    private bool enoughGold     = false;
    private bool enoughFire     = false;
    private bool enoughWater    = false;
    private bool enoughEarth    = false;
    private bool enoughWind     = false;
    private bool enoughLight    = false;
    private bool enoughDarkness = false;

    private UIFramePage knightsSelectIconPage;
    private UIFramePage knightsInviteViewPage;
    private UIFramePage knightsListViewPage;
    private UIFramePage knigthsTabPage;

    /// <summary>
    /// Page references are looked up by URL only while still null, so each lookup happens once per
    /// instance. The tab page is then returned to its home URL and told this page is the active
    /// tab.
    /// </summary>
    public override void OnOpen(string[] param)
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        if (knightsSelectIconPage == null)
        {
            knightsSelectIconPage = UIFrameManager.GetPageFromURL(knightsSelectIconURL);
        }
        if (knightsInviteViewPage == null)
        {
            knightsInviteViewPage = UIFrameManager.GetPageFromURL(knightsInviteViewURL);
        }
        if (knightsListViewPage == null)
        {
            knightsListViewPage = UIFrameManager.GetPageFromURL(knightsListViewURL);
        }
        if (knigthsTabPage == null)
        {
            knigthsTabPage = UIFrameManager.GetPageFromURL(knigthsTabURL);
        }

        if (knigthsTabPage != null)
        {
            ((KnightsTabPage)knigthsTabPage).ChangeLocation(knigthsTabPage, ((KnightsTabPage)knigthsTabPage).homeURL);
            ((KnightsTabPage)knigthsTabPage).ActiveTab = this;
        }

        base.OnOpen(param);
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    /// <summary>
    /// Takes the player's level from the highest-level unit for which IsMyMainUnit is true.
    /// Example: main units at levels 12 and 18 with a required level of 15 make enoughLevel true.
    /// </summary>
    void OnEnable()
    {
        // Check limits
        if (ClientData.instance.UserData != null)
        {
            // Level
            UserDataObject user = ClientData.instance.UserData;
            UnitObject main = null;
            for (int i = 0; i < user.units.Count; ++i)
            {
                if (UnitDataObject.IsMyMainUnit(user.units[i].id))
                {
                    if (main == null || main.GetLv() < user.units[i].GetLv())
                    {
                        main = user.units[i];
                    }
                }
            }
            KnightsGuildSetting ks = ClientData.GetGuildSetting();
            enoughLevel = main.GetLv() >= ks.Restricts.level;
            if (requireLevelLabel != null)
            {
                // The first bracketed color tag styles the whole line. The second tag is inserted
                // only when the requirement is not met, which tints just the number.
                requireLevelLabel.text = "[703315]" + Caption.Get("PlayerLevel") + "：" + (enoughLevel == false ? "[FF0000]" : "") + ks.Restricts.level;
            }

            // Requirements
            foreach (KnightsGuildRequirements kr in ks.Requirements)
            {
                // Only "gold" is evaluated. The other types just log a warning. If the settings
                // contain no "gold" entry, enoughGold keeps its previous value, which starts out
                // false.
                switch (kr.type)
                {
                case "gold":
                    enoughGold = user.gold >= kr.amount;
                    if (requireGoldLabel != null)
                    {
                        requireGoldLabel.text = "[703315]" + Caption.Get("Gold") + "：" + (enoughGold == false ? "[FF0000]" : "") + kr.amount;
                    }
                    break;

                case "item":
                    UnityEngine.Debug.LogWarning("Not Implement!!");
                    break;

                case "karma":
                    UnityEngine.Debug.LogWarning("Not Implement!!");
                    break;

                case "gem":
                    UnityEngine.Debug.LogWarning("Not Implement!!");
                    break;
                }
            }

            // Limit create button
            bool canCreate = enoughLevel && enoughGold;
            if (InputBox != null)
            {
                // The input box's limit matches the server's name length, so the counter and the
                // later length check in createKnights agree.
                InputBox.characterLimit = ks.Restricts.nameLen;
                InputTextNum numLabel = InputBox.GetComponent<InputTextNum>();
                if (numLabel != null)
                {
                    numLabel.UpdateDisplay();
                }
                ButtonSwitch(InputBox.gameObject, canCreate);
            }
            if (createButtonCtrl != null)
            {
                ButtonSwitch(createButtonCtrl.gameObject, canCreate);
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

    public void OpenRequirement()
    {
        ButtonSFX.ins.Open();
        if (requirementMsg != null)
        {
            requirementMsg.SetActive(true);
        }
    }

    /// <summary>
    /// Marks the info page as not in detail mode before the creation flow starts.
    /// </summary>
    public void CreateKnights()
    {
        KnightsInfoPage.IsDetail = false;
        ButtonSFX.ins.Open();
        string guildName = InputBox != null ? InputBox.value : "";
        StopCoroutine("createKnights");
        StartCoroutine(createKnights(guildName));
    }

    /// <summary>
    /// Runs in a fixed order: clear the cached guild, check the name locally, ask CanCreateGuild,
    /// then look for a guild with the same name. Any failure shows a dialog and stops there. Only
    /// success goes on to icon selection.
    /// </summary>
    private IEnumerator createKnights(string mName)
    {
        // The cached guild is cleared before validation, so it stays null even if the name is
        // rejected.
        ClientData.instance.UserData.KnightsGuild = null;
        if (string.IsNullOrEmpty(mName))
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_KnightsName_empty"));
            yield break;
        }
        if (mName.Length > ClientData.GetGuildSetting().Restricts.nameLen)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), string.Format(Caption.Get("error_KnightsName_Limit"), ClientData.GetGuildSetting().Restricts.nameLen));
            yield break;
        }

        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string, object> param = new Dictionary<string, object>();
        {
            param.Add("UID", ClientData.instance.UserData.UID);
        }
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("CanCreateGuild", param, SRO);
        while (call.MoveNext())
            yield return call.Current;

        if (SRO.IsFailed)
        {
            UnityEngine.Debug.LogWarning("CanCreateGuild failed!!!");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result);
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        // A reply longer than 5 characters that starts with "error" is treated as a caption key
        // and shown to the player.
        if (SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result));
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        param = new Dictionary<string, object>();
        {
            param.Add("guildName", mName);
        }
        SRO = new ServerResponseObject();
        call = ServerUtil.RESTCall("GetGuildList", param, SRO);
        while (call.MoveNext())
            yield return call.Current;

        if (SRO.IsFailed)
        {
            UnityEngine.Debug.LogWarning("CreateKnights failed!!!");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result);
            BaseLobbyMode.instance.CloseConnectingPage();
        }
        else
        {
            // An empty JSON array means no guild has this name. Any other reply means the name is
            // taken.
            if (SRO.Result != "[]")
            {
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_KnightsName_Exist"));
                BaseLobbyMode.instance.CloseConnectingPage();
            }
            else
            {
                selectIconPage.isCreating = true;
                // Setting this to 0 makes the next guild-page load skip its 30-second cache and
                // fetch from the server.
                KnightsTabPage.serverCoolDownTime = 0;
                if (knigthsTabPage != null)
                {
                    ((KnightsTabPage)knigthsTabPage).ChangeLocation(selectIconPage, URL);
                    ((KnightsTabPage)knigthsTabPage).ActiveTab = selectIconPage;
                }
                createButtonCtrl.OnIconClick();
            }
        }
    }

    /// <summary>
    /// Tints each direct child widget white when enabled or grey when disabled. Labels keep their
    /// own color. The collider and any UIButton are switched too, so a disabled control can't be
    /// clicked.
    /// </summary>
    private void ButtonSwitch(GameObject target, bool turnOn)
    {
        List<UIWidget> list = new List<UIWidget>();
        foreach (Transform child in target.transform)
        {
            UIWidget widget = child.GetComponent<UIWidget>();
            if (widget != null)
            {
                list.Add(widget);
            }
        }
        for (int i = 0; i < list.Count; ++i)
        {
            if (list[i].GetComponent<UILabel>() == null)
            {
                list[i].color = turnOn ? UnityEngine.Color.white : UnityEngine.Color.grey;
            }
        }
        target.collider.enabled = turnOn;
        // Only button
        UIButton mb = target.GetComponent<UIButton>();
        if (mb != null)
        {
            mb.enabled = turnOn;
        }
    }

    /// <summary>
    /// Switches the shared tab page to the invite list, passing this page's URL with it.
    /// </summary>
    public void OnClickInviteListButton()
    {
        ButtonSFX.ins.Open();

        if (knigthsTabPage != null)
        {
            ((KnightsTabPage)knigthsTabPage).ChangeLocation(knightsInviteViewPage, URL);
            ((KnightsTabPage)knigthsTabPage).ActiveTab = knightsInviteViewPage;
        }
    }

    public void OnClickListViewButton()
    {
        ButtonSFX.ins.Open();

        if (knigthsTabPage != null)
        {
            ((KnightsTabPage)knigthsTabPage).ChangeLocation(knightsListViewPage, URL);
            ((KnightsTabPage)knigthsTabPage).ActiveTab = knightsListViewPage;
        }
    }
}
