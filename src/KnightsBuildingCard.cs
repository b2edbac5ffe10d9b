/*
 * Shows one guild building as a card with its current effect, its next-level effect and its
 * donation requirements, and tints the donate button by whether it can be used. Setup looks up the
 * building's level data and the next level's data, builds the texts through GetInfoString and
 * GetRequirementString, and checks the next level's two unlock conditions with IsReachCondition.
 * ShowCondition turns the same conditions into text for a message box. For type 10 buildings,
 * Update redraws a reward countdown every frame through GetBuildingRestTime, which reads the level
 * data stored by Setup.
 */
using UnityEngine;
using System;
using System.Collections.Generic;


public class KnightsBuildingCard : MonoBehaviour {
    public UISprite buildingIcon;
    public UILabel buildingNameLabel;
    /// <summary>
    /// Setup writes indexes 0 to 2 (current effect, next-level effect, requirements), so the list
    /// needs at least three entries.
    /// </summary>
    public List<UILabel> buildingInfoLabel;

    public UIButton donateButton;

    public GameObject disableObj;
    /// <summary>
    /// Result of Setup: true when the next level's conditions are met or when the building has
    /// click_on set.
    /// </summary>
    public bool canDonate = false;
    public UILabel donateButtonLabel;

    public KnightsGuildBuilding buildingData = null;

    /// <summary>
    /// Static, captured from the first card's icon and shared by every instance as the fallback
    /// atlas.
    /// </summary>
    private static UIAtlas defaultItemAtlas = null;

    /// <summary>
    /// Level data of the current building, read by GetBuildingRestTime on every refresh.
    /// </summary>
    private GuildBuilding gbData;

    /// <summary>
    /// Set by GetInfoString for type 10 buildings and cleared by Clear; while it is true, Update
    /// rewrites the first info label every frame.
    /// </summary>
    private bool isNeedRefreshInfo = false;

    private void Awake()
    {
        if (defaultItemAtlas == null)
        {
            defaultItemAtlas = buildingIcon.atlas;
        }
    }

    public void Clear()
    {
        buildingData = null;
        isNeedRefreshInfo = false;
    }
    public void Setup(KnightsGuildBuilding building)
    {
        canDonate = false;//預設
        Clear();
        buildingData = building;
        if (buildingData == null)
        {
            Debug.LogWarning("KnightsGuildBuilding is null!!");
            return;
        }

        // Level 0 hides the card entirely and skips all lookups.
        if (buildingData.lv == 0)
        {
            gameObject.SetActive(false);
            return;
        }
        GuildBuilding gb = ClientData.GetGuildBuilding(buildingData.id);
        if (gb == null)
        {
            Debug.LogWarning("GuildBuilding is null!! id:" + buildingData.id.ToString());
            return;
        }
        gbData = gb;
        // The next level is looked up by building_id and level plus one; a null result means there
        // is no higher level.
        GuildBuilding gbNext = ClientData.GetGuildBuilding(gb.building_id, gb.lv + 1);
        

        string path;
        string spriteName;
        // Uses the external atlas when the building is mapped and the atlas loads; otherwise it
        // uses the default atlas with the building's Look sprite.
        if (ClientData.extIconsMap.GetPathAndName(IconType.Building, gb.id, out path, out spriteName))
        {
            buildingIcon.atlas = AssetManager.GetInstance().LoadTextureAtlas(path);
            buildingIcon.spriteName = spriteName;
            if (buildingIcon.atlas == null)
            {
                buildingIcon.atlas = defaultItemAtlas;
                buildingIcon.spriteName = gb.Look;
            }
        }
        else
        {
            buildingIcon.atlas = defaultItemAtlas;
            buildingIcon.spriteName = gb.Look;
        }
        buildingNameLabel.text = Caption.Get(gb.name);
        string infoStr = GetInfoString(gb);
        string nInfoStr = string.Empty;
        string requirementStr = string.Empty;

            // With no next level, or one that is not available, both texts show None and donating
            // is off.
            if (gbNext == null || gbNext.available == 0)
            {
                nInfoStr = Caption.Get("None");
                requirementStr = Caption.Get("None");
                canDonate = false;
            }
            else
            {
                nInfoStr = GetInfoString(gbNext);
                // A Material1_Type of "0" means no materials. Materials 2 and 3 are appended on
                // new lines only when their type is not "0".
                if (gbNext.Material1_Type == "0")
                {
                    requirementStr = Caption.Get("None");
                }
                else
                {
                    requirementStr = GetRequirementString(gbNext.Material1_Type, gbNext.Material1, gbNext.Material1_num);
                    if (gbNext.Material2_Type != "0")
                    {
                        requirementStr += "\n" + GetRequirementString(gbNext.Material2_Type, gbNext.Material2, gbNext.Material2_num);
                    }
                    if (gbNext.Material3_Type != "0")
                    {
                        requirementStr += "\n" + GetRequirementString(gbNext.Material3_Type, gbNext.Material3, gbNext.Material3_num);
                    }
                }

                // Both conditions must pass; a condition of type 0 always passes.
                bool reachCondition = IsReachCondition(gbNext.Condition1_Type, gbNext.Condition1_p1, gbNext.Condition1_p2)
                    && IsReachCondition(gbNext.Condition2_Type, gbNext.Condition2_p1, gbNext.Condition2_p2);
                canDonate = reachCondition;
            }
        // A click_on of 1 turns the button on regardless of the checks above and switches its
        // caption to UseGuildBuild.
        if (gb.click_on == 1)
        {
            canDonate = true;
        }
        // ButtonSwitch only recolours the button and its children.
        ButtonSwitch(donateButton.gameObject, canDonate);
        buildingInfoLabel[0].text = infoStr;
        buildingInfoLabel[1].text = nInfoStr;
        buildingInfoLabel[2].text = requirementStr;
        donateButtonLabel.text = Caption.Get(gb.click_on == 1?"UseGuildBuild":"donate");
        // The object is renamed to the building id padded to eight digits; for example, 42 becomes
        // 00000042.
        gameObject.name = building.id.ToString("D8");
    }
    public void ShowCondition()
    {
        // Relies on buildingData from an earlier Setup.
        GuildBuilding gb = ClientData.GetGuildBuilding(buildingData.id);
        if (gb == null)
        {
            Debug.LogWarning("GuildBuilding is null!! id:" + buildingData.id.ToString());
            return;
        }
        GuildBuilding gbNext = ClientData.GetGuildBuilding(gb.building_id, gb.lv + 1);

        string conditionStr;
        string stepStr;
        // Only available == 1 leads to the condition text; a missing next level or any other value
        // shows the level-max message.
        if (gbNext != null && gbNext.available == 1)
        {
            conditionStr = string.Empty;
            stepStr = string.Empty;
            stepStr = GetConditionString(gbNext.Condition1_Type, gbNext.Condition1_p1, gbNext.Condition1_p2);
            conditionStr = stepStr;
            stepStr = GetConditionString(gbNext.Condition2_Type, gbNext.Condition2_p1, gbNext.Condition2_p2);
            // A newline separates the two texts only when the first one is non-empty.
            conditionStr += ((conditionStr.Length <= 0) ? string.Empty : "\n") + stepStr;
            BaseLobbyMode.instance.OpenFixedMsg(Caption.Get("BuildingCondition"), conditionStr);
        }
        else
        {
             BaseLobbyMode.instance.OpenFixedMsg(Caption.Get("donate"), Caption.Get("LevelUpMax"));
        }
    }

    private string GetConditionString(int type, int p1, int p2)
    {
        // Type 0 means no condition and gives an empty text; without a guild, every condition text
        // is empty.
        if (type == 0)
        {
            return string.Empty;
        }
        if (ClientData.instance.UserData.KnightsGuild == null)
        {
            return string.Empty;
        }

        // Types: 1 is guild level p2, 2 is achievement p1, 3 is building p1 at level p2, and 4 is
        // contribution p2. These match the checks in IsReachCondition.
        switch (type)
        {
            case 1:
                return Caption.Get("BuildingCondition_1", p2.ToString());
            case 2:
                GuildAchievement ga = ClientData.GetGuildAchievement(p1);
                if (ga == null)
                {
                    Debug.LogWarning("GuildAchievement is null!! id:" + p1.ToString());
                    return string.Empty;
                }
                return Caption.Get("BuildingCondition_2", ga.name);
            case 3:
                GuildBuilding gb = ClientData.GetGuildBuilding(p1, p2);
                if (gb == null)
                {
                    Debug.LogWarning("GuildBuilding is null!! id:" + p1.ToString());
                    return string.Empty;
                }
                return Caption.Get("BuildingCondition_3", Caption.Get(gb.name));
            case 4:
                return Caption.Get("BuildingCondition_4", p2.ToString());
        }
        return string.Empty;
    }

    private void ButtonSwitch(GameObject target, bool turnOn)
    {
        List<UIWidget> sprites = new List<UIWidget>() {};

        foreach (Transform child in target.transform)
        {
            UIWidget widget = child.GetComponent<UIWidget>();
            if (widget != null)
            {
                sprites.Add(widget);
            }
        }
        
        // Labels keep their colour. Every other direct child widget is tinted white when on and
        // grey when off; the transform loop visits only direct children.
        for (int i = 0; i < sprites.Count; i++)
        {
            if (sprites[i].GetComponent<UILabel>() == null)
            {
                sprites[i].color = turnOn ? Color.white : Color.grey;
            }
        }
        

        UIButton button = target.GetComponent<UIButton>();
        if (button != null)
        {
            // The pressed and hover colours follow the same tint, so feedback matches the greyed
            // look.
            button.pressed = turnOn ? Color.white : Color.grey;
            button.hover = turnOn ? Color.white : Color.grey;
        }
    }
    private bool IsReachCondition(int type, int p1, int p2)
    {
        if (type == 0)
        {
            return true;
        }
        // Without a guild, every non-zero condition fails.
        if (ClientData.instance.UserData.KnightsGuild == null)
        {
            return false;
        }
        switch (type)
        {
            case 1:
                return ClientData.instance.UserData.KnightsGuild.level >= p2;
            case 2:
                int i;
                // Type 2 passes only when an achievement with id p1 is present and active.
                for (i = 0; i < ClientData.instance.UserData.KnightsGuild.achievements.Length; i++)
                {
                    if (ClientData.instance.UserData.KnightsGuild.achievements[i].active
                        && ClientData.instance.UserData.KnightsGuild.achievements[i].id == p1)
                    {
                        return true;
                    }
                }
                return false;
            case 3:
                if (ClientData.instance.UserData.GuildBuildings == null)
                {
                    return false;
                }
                int k;
                // Type 3 passes when any owned building with id p1 has reached level p2; for
                // example, p1 5 and p2 3 is met by that building at level 4.
                for (k = 0; k < ClientData.instance.UserData.GuildBuildings.Count; k++)
                {
                    if (ClientData.instance.UserData.GuildBuildings[k].building_id == p1
                        && ClientData.instance.UserData.GuildBuildings[k].lv >= p2)
                    {
                        return true;
                    }
                }
                return false;
            case 4:
                return ClientData.instance.UserData.KnightsGuild.contribution >= p2;
        }
        // Unknown types fail.
        return false;
    }

    /// <summary>
    /// 建築類型敘述
    /// </summary>
    private string GetInfoString(GuildBuilding gb)
    {
        string infoStr = string.Empty;
        // Types 2 and 3 show parameter1 in tenths (25 shows 2.5), type 10 turns on the per-frame
        // refresh, and other types use a caption keyed by the level id.
        switch (gb.type)
        {
            case 2:
                infoStr = Caption.Get("BuildingTypeInfo_2", Caption.Get("Skill_Type_" + gb.target1), (gb.parameter1 / 10.0f).ToString("F1"));
                break;
            case 3:
                infoStr = Caption.Get("BuildingTypeInfo_3", Caption.Get("Elem_" + gb.target1), (gb.parameter1 / 10.0f).ToString("F1"));
                break;
            case 10:
                isNeedRefreshInfo = true;
                infoStr = GetBuildingRestTime();
                break;
            default:
                infoStr = Caption.Get("BuildingTypeInfo_" + gb.id);
                break;
        }
        return infoStr;
    }

    private string GetRequirementString(string type, int id, int maxRequirement)
    {
        string requirement = string.Empty;
        switch(type)
        {
            case "item":
                requirement = Caption.GetItemCaption(ShopItemType.Item, id, CaptionType.Name)
                    + " " + GetRequirement(type, id, maxRequirement);
                break;
            case "gold":
                requirement = Caption.Get("Gold") 
                    + " " + GetRequirement(type, id, maxRequirement);
                break;
            case "gem":
                requirement = Caption.Get("Gem")
                    + " " + GetRequirement(type, id, maxRequirement);
                break;
            // This type string is compared and shown as it stands, without a caption lookup.
            case "缘分币":
                requirement = "缘分币 "
                    + GetRequirement(type, id, maxRequirement);
                break;
        }
        return requirement;
    }

    private int GetRequirement(string type, int id, int maxRequirement)
    {
        // The remaining amount is the maximum minus what was donated for the same type and id, so
        // 100 with 30 donated gives 70. With no matching donation the full maximum is needed, and
        // if several entries match, the last one wins.
        int requirement = maxRequirement;
        for (int i = 0; i < buildingData.resource.Count; i++)
        {
            if (buildingData.resource[i].type == type
                && buildingData.resource[i].id == id)
            {
                requirement = maxRequirement - buildingData.resource[i].num;
            }
        }

        return requirement;
    }

    private string GetBuildingRestTime()
    {
        string infoStr = string.Empty;
        string timeStr = string.Empty;

        // Splits parameter1 seconds into days, hours, minutes and seconds: 90061 gives 1, 1, 1 and
        // 1. Zero parts are left out, so 3600 shows only hours.
        int days = Mathf.FloorToInt(gbData.parameter1 / (60 * 60 * 24));
        int hours = Mathf.FloorToInt((gbData.parameter1 - (days * (60 * 60 * 24))) / (60 * 60));
        int minutes = Mathf.FloorToInt((gbData.parameter1 - (days * (60 * 60 * 24)) - (hours * (60 * 60)))/60);
        int seconds = Mathf.FloorToInt((gbData.parameter1 - (days * (60 * 60 * 24))- (hours * (60 * 60))- (minutes * 60)));
        if (days > 0)
        {
            timeStr += days.ToString() + Caption.Get("timeDays");
        }
        if (hours > 0)
        {
            timeStr += hours.ToString() + Caption.Get("timeHours");
        }
        if (minutes > 0)
        {
            timeStr += minutes.ToString() + Caption.Get("timeMins");
        }
        if (seconds > 0)
        {
            timeStr += seconds.ToString() + Caption.Get("timeSecs");
        }

        infoStr = Caption.Get("BuildingTypeInfo_10", timeStr);
        infoStr += "\n\n";

        string date = ClientData.instance.UserData.buildingDate500;
        // With no recorded reward time, the gift shows as receivable now.
        if (date == null || date == string.Empty)
        {
            infoStr += Caption.Get("CanReceiveBuildingGift");
            return infoStr;
        }

        DateTime rewardTime = new DateTime();
        DateTime now = ClientData.GetApproxServerTime();
        // If parsing fails, rewardTime is DateTime.MinValue, so the next reward time lies in the
        // past and the gift shows as receivable.
        DateTime.TryParseExact(date, "ddd MMM dd yyyy HH:mm:ss 'GMT+0800 (CST)'", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal, out rewardTime);
        DateTime nextRewardTime = rewardTime.AddSeconds(gbData.parameter1);
        long diffTicks = nextRewardTime.Ticks - now.Ticks;
        TimeSpan diff = new TimeSpan(diffTicks);
        if (diffTicks <= 0)
        {
            infoStr += Caption.Get("CanReceiveBuildingGift");
        }
        else
        {
            // Shows the Hours and Minutes components when the Minutes component is at least 1, and
            // otherwise only the Seconds component; whole days are not included.
            if (diff.Minutes >= 1)
            {
                infoStr += Caption.Get("ReceiveBuildingNextTime") + "\n" + diff.Hours.ToString() + Caption.Get("timeHours") + diff.Minutes.ToString() + Caption.Get("timeMins");
            }
            else
            {
                infoStr += Caption.Get("ReceiveBuildingNextTime") + "\n" + diff.Seconds.ToString() + Caption.Get("timeSecs");
            }
        }

        return infoStr;
    }

    // Use this for initialization
    void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
        // Redraws the countdown every frame, but only after Setup has met a type 10 building.
        if (isNeedRefreshInfo)
        {
            buildingInfoLabel[0].text = GetBuildingRestTime();
        }
	}
}
