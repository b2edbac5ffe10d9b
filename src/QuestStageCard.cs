/*
 * Fills one stage entry in a section's stage list: name, action-point cost after any active cost
 * multiplier, a "new" marker, and a row of first-clear reward icons. Start reads the stage's quest
 * data and the player's completion records. A press goes through SelectStage to the parent
 * QuestStagePage, which then drives SelectThisCard and DeselectThisCard to tint the background.
 * The static helpers GetChestByQuest and GetChestSpriteName map a reward's rarity to one of three
 * icon tiers. GetChestByQuest returns an icon only for cleared difficulties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;



public class QuestStageCard : MonoBehaviour
{
    public QuestStagePage parent;
    public UISprite BGSprite;
    public UILabel NameLabel;
    public UILabel CostLabel;
    public UISprite NewSprite;
    /// <summary>
    /// Reward icon slots. Start indexes slots 0 and 1 directly, so the list must hold at least two.
    /// </summary>
    public List<UISprite> DiffSprite;
    public int section;
    public int stage;
    public bool isPvP;
    public int Cost;
    /// <summary>
    /// Reward rarities, one per difficulty, read by index alongside diffFinish.
    /// </summary>
    public List<int> firstReward = new List<int>();
    /// <summary>
    /// Bit mask of cleared difficulties. Bit i set means difficulty i is done.
    /// </summary>
    public int diffFinish;
    private Color DeselectedColor = new Color(86f / 255f, 86f / 255f, 86f / 255f);
    private Color SelectedColor = new Color(255f / 255f, 255f / 255f, 255f / 255f);
    /// <summary>
    /// Icon for an uncleared difficulty, the tier-0 form of the names GetChestSpriteName builds.
    /// </summary>
    private string unCompleteName = "icon_accomplish00";

    // Use this for initialization
    void Start()
    {
        QuestObject stageinfo = QuestObject.GetQuestObject(stage, section);
        if (stageinfo != null && NameLabel != null)
        {
            Cost = stageinfo.cost;
            // Finds an active "stageApMul" activity that covers this stage. An empty stage list
            // covers every stage. Otherwise the first entry for this region decides: empty ids
            // cover the whole region, or else the stage must be listed.
            var act = ClientData.instance.GetActivityDataObject(data =>
            {
                if (data.type != "stageApMul")
                    return false;
                if (data.stage.Count == 0)
                    return true;
                foreach(var s in data.stage)
                {
                    if (s.region != section)
                        continue;
                    if (s.ids.Count == 0)
                        return true;
                    foreach(int jsstage in s.ids)
                    {
                        if (jsstage == stage)
                            return true;
                    }
                    return false;
                }
                return false;
            });
            if(null != act)
            {
                // The activity value is in thousandths. For example, cost 10 with value 500
                // becomes 5, while cost 1 becomes 0 and is then raised to the minimum of 1.
                Cost = Cost * act.value / 1000;
            }
            if (Cost < 1)
                Cost = 1;
            CostLabel.text = string.Format("{0} 行动值", Cost);
            var qName = Caption.Get(stageinfo.name);
            // A non-empty nameOR is shown as it is, in place of the captioned name.
            if(!String.IsNullOrEmpty(stageinfo.nameOR))
            {
                qName = stageinfo.nameOR;
            }
            NameLabel.text = qName;

            if (NewSprite != null)
            {
                // A stage counts as new when it has no completion record or its stored count is 0.
                bool isNewQuest = true;
                if (null != ClientData.instance.UserData.questComplete
                    && ClientData.instance.UserData.questComplete.ContainsKey(section.ToString())
                    && ClientData.instance.UserData.questComplete[section.ToString()].Length > stage)
                {
                    isNewQuest = ClientData.instance.UserData.questComplete[section.ToString()][stage] == 0;
                }

                NewSprite.gameObject.SetActive(isNewQuest);
            }

            DiffSprite[0].gameObject.SetActive(firstReward.Count > 0);
            DiffSprite[1].gameObject.SetActive(firstReward.Count > 1);
            for (int i = 0; i < firstReward.Count; i++)
            {
                if (i >= DiffSprite.Count)
                    continue;
                
                    // Shift binds tighter than &, so this tests bit i of diffFinish. For example,
                    // diffFinish = 2 shows difficulty 0 as uncleared and difficulty 1 with its
                    // reward-tier icon.
                    DiffSprite[i].spriteName = (1 << i & diffFinish) == 0 ? unCompleteName : GetChestSpriteName(firstReward[i], false);
            }
        }
    }
	
	// Update is called once per frame
	void Update () {
	
	}

    public void SelectStage()
    {
        // Does nothing without a parent page to report the selection to.
        if (parent == null){
            return;
		}
        ButtonSFX.ins.Ok();
        parent.SetActiveStageCard(this);
    }

    /// <summary>
    /// Here ch is the section and sec is the stage, matching how Start calls GetQuestObject. Rarity
    /// comes from the first item of that difficulty's first-clear reward, or 1 when the reward has
    /// no items. It stays 0 (tier 1) when the quest or difficulty is missing. Returns null unless
    /// bit dif is set in the stored completion value.
    /// </summary>
    public static string GetChestByQuest(bool isChest, int ch, int sec, int dif)
    {
        QuestObject qo = QuestObject.GetQuestObject(sec, ch);

        int diff = 0;
        if (null != qo && dif < qo.firstRewards.Count)
        {
            RewardInfo i = ClientData.GetRewardInfo(qo.firstRewards[dif]);
            diff = i.content == null || i.content.Count <= 0 ? 1 : i.content[0].GetRarity();
        }

        var qc = ClientData.instance.UserData.questComplete;
        if (null != qc && qc.ContainsKey(ch.ToString())
            && qc[ch.ToString()].Length > sec && (1 << dif & qc[ch.ToString()][sec]) != 0
            )
        {
            return GetChestSpriteName(diff, isChest);
        }
        return null;
        
    }    

    /// <summary>
    /// Groups rarity into tiers: 5 and above gives 3, 3–4 gives 2, and anything lower gives 1. For
    /// example, rarity 4 gives "icon_accomplish02", or "chest_2" when isChest is true.
    /// </summary>
    public static string GetChestSpriteName(int rare, bool isChest)
    {
        if (rare >= 5)
            rare = 3;
        else if (rare >= 3)
            rare = 2;
        else
            rare = 1;
        return !isChest ? "icon_accomplish0" + rare.ToString() : "chest_" + rare.ToString();
    }

    public void DeselectThisCard()
    {
        if (BGSprite != null)
        {
            BGSprite.color = DeselectedColor;
        }
    }

    public void SelectThisCard()
    {
        if (BGSprite != null)
        {
            BGSprite.color = SelectedColor;
        }
    }
}
