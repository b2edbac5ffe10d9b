/*
 * Fills the in-stage quest menu from the current scene's quest conditions. Start builds three
 * texts from the SceneController's parallel lists of condition types and their contents. The win
 * line holds the turn count, then the non-defense goals joined with a localized Or. The lose line
 * holds a turn limit or the defense failures, plus the default death condition. Up to two
 * challenge lines show the level and turn bonuses at the chosen difficulty. SetScrollNumText runs
 * on every enable, showing the auto-play scroll count and enabling the auto-play buttons only when
 * some are held and the quest allows them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class QuestMenu : MonoBehaviour
{
    public UILabel winCondText = null;
    public GameObject challengeCondObject;
    public UILabel[] challengeCondText;
    public UILabel loseCondText = null;
    public UILabel scrollCountText;
    public UIButton[] autoplayUnlockBtns;

    /// <summary>
    /// Set in Start to the latest started menu, so other code can reach it.
    /// </summary>
    public static QuestMenu instance;

	void Start()
	{
        instance = this;

        SceneController sceneController = SceneController.GetInstance();
        // conditionTypes and conditions are read by the same index; each content's list holds the
        // numbers for that condition, such as unit ids or a turn count.
        List<QuestConditionType> conditionTypes = sceneController.questConditions.conditionTypes;
        List<QuestConditionContent> conditions = sceneController.questConditions.conditions;
        string text;
        string text2 = string.Empty;
        bool isSurviveCondition = true;

        int numTurns = sceneController.gameState.TurnLimit;
        Queue<string> textQueue = new Queue<string>();

        // 1. Win Condition ---------------------------------------------
        int n = conditionTypes.FindIndex(t => t == QuestConditionType.SurviveTurns);
        // A SurviveTurns condition replaces the scene's turn limit with its first value and clears
        // isSurviveCondition, so the lose line below does not lead with a turn limit.
        if (n >= 0)
        {
            numTurns = conditions[n].list[0];
            isSurviveCondition = false;
        }

        for (int i = 0; i < conditionTypes.Count; i++)
        {
            // (part 1: STAGE LIMIT CONDITION => text)
            text2 = Caption.Get(conditionTypes[i].ToString() + "_QC");
            // Defense conditions are failure conditions, so they are left for the lose line below.
            if (conditionTypes[i]==QuestConditionType.DefendVIP || conditionTypes[i]==QuestConditionType.DefendSpot)
            {
                // skip if fail condition
                continue;
            }
            // Assassinate goals append their target unit names after the caption, separated by
            // commas: ids 5 and 7 give the caption followed by both names joined with ', '.
            if(conditionTypes[i]==QuestConditionType.Assassinate || conditionTypes[i]==QuestConditionType.DefendVIP)
            {
                // add vip names....
                text2 += Caption.GetUnitName(conditions[i].list[0]);
                for (int j = 1; j < conditions[i].list.Count; j++)
                {
                    text2 += ", " + Caption.GetUnitName(conditions[i].list[j]);
                }
            }

            textQueue.Enqueue(text2);
        }

        // part 2: ADD SINGLE CONDITION
        text = string.Format(Caption.Get("Turns_QC"), numTurns);
        winCondText.text = text;
        // The first goal is appended right after the turn text with no separator, and the rest are
        // joined by the localized Or caption. Example: queue [A, B, C] gives turns+A Or B Or C.
        winCondText.text += textQueue.Dequeue();

        // part 3: JOIN WITH "OR"
        while (textQueue.Count > 0)
        {
            winCondText.text += " " + Caption.Get("Or") + " " + textQueue.Dequeue();
        }

        // 2. FAIL Condition ---------------------------------------------
        text = string.Empty;
        // isSurviveCondition is true only when no SurviveTurns condition exists.
        if (isSurviveCondition)
        {
            // if WinCondition is "Survive" => LoseCondition is "turn:0"

            text = string.Format(Caption.Get("Turns_QC_Fail"), numTurns);
        }

        // Set only for DefendVIP; when it is set, the generic death condition is left out.
        bool hasDefenseCondition = false;
        for (int i = 0; i < conditionTypes.Count; i++)
        {
            // (part 1: STAGE LIMIT CONDITION => text)
            if (conditionTypes[i] == QuestConditionType.DefendSpot ||
                conditionTypes[i] == QuestConditionType.DefendVIP)
            {
                // Each defense failure is the VIP names, if any, followed by the type's _QC_Fail
                // caption; DefendSpot gets the caption alone.
                text2 = string.Empty;
                if (conditionTypes[i] == QuestConditionType.DefendVIP)
                {
                    // add vip names....
                    text2 += Caption.GetUnitName(conditions[i].list[0]);
                    for (int j = 1; j < conditions[i].list.Count; j++)
                    {
                        text2 += ", " + Caption.GetUnitName(conditions[i].list[j]);
                    }

                    hasDefenseCondition = true;
                }

                text2 += Caption.Get(conditionTypes[i].ToString() + "_QC_Fail");
                textQueue.Enqueue(text2);
            }
        }

        if(!hasDefenseCondition)
        {
            // part 1-2: ADD PLAYER DEATH CONDITION as part of FailLimit => text
            textQueue.Enqueue(Caption.Get("QC_Fail"));
        }

        // part 2: ADD SINGLE CONDITION
        if(isSurviveCondition)
        {
            // With a turn limit, the lose line starts from it and every queued failure follows.
            // Otherwise the first queued failure starts the line.
            loseCondText.text = string.Format(Caption.Get("Turns_QC_Fail"), numTurns);
        }
        else
            loseCondText.text = textQueue.Dequeue();

        // part 3: JOIN WITH "OR"
        while(textQueue.Count > 0)
        {
            // Remaining failures are appended with the literal word or, not the Or caption used in
            // the win line.
            loseCondText.text += " or " + textQueue.Dequeue();
        }

        // 3. Challenge Condition ---------------------------------------------
        // PART 1: LEVEL,TURNS CONDITION
        QuestObject quest = sceneController.quest;
        int Idx = 0;

        // Both challenge slots start hidden, and Idx is the next free slot, so a turn bonus on its
        // own takes slot 0.
        challengeCondText[0].gameObject.SetActive(false);
        challengeCondText[1].gameObject.SetActive(false);

        // A bonus shows only when both lists exist, both reach the chosen difficulty, and its
        // threshold there is positive. Example: at difficulty 1, levelBonusThres [0, 30] shows a
        // level-30 condition, while [30] shows nothing.
        if (quest.levelBonusThres!=null && quest.levelBonusRewardIDs!=null &&
            QuestPassData.difficulty < quest.levelBonusThres.Count &&
            QuestPassData.difficulty < quest.levelBonusRewardIDs.Count &&
            quest.levelBonusThres[QuestPassData.difficulty] > 0)
        {
            // program ensures that [QuestPassData.difficulty] is in valid range
            int numLevel = quest.levelBonusThres[QuestPassData.difficulty];

            challengeCondText[Idx].text = string.Format(Caption.Get("LevelBonusCondition_QC"), numLevel);
            challengeCondText[Idx].gameObject.SetActive(true);
            Idx++;
        }

        if (quest.turnBonusThres!=null && quest.turnBonusRewardIDs!=null &&
            QuestPassData.difficulty < quest.turnBonusThres.Count &&
            QuestPassData.difficulty < quest.turnBonusRewardIDs.Count &&
            quest.turnBonusThres[QuestPassData.difficulty] > 0)
        {
            // The turn bonus reuses the Turns_QC caption for its count and appends the
            // wipe-enemies caption.
            challengeCondText[Idx].text = string.Format(Caption.Get("Turns_QC"), quest.turnBonusThres[QuestPassData.difficulty]) + Caption.Get("WipeEnemyInTurns_QC");
            challengeCondText[Idx].gameObject.SetActive(true);
            Idx++;
        }

        // With neither bonus, slot 0 shows None so the section is never blank.
        if (Idx == 0)
        {
            challengeCondText[Idx].text = Caption.Get("None");
            challengeCondText[Idx].gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Counts the ScrollAuto items held, clamped to 0–99999. With no UserData the label is not
    /// activated, but its text is still set to x0 and the buttons are disabled.
    /// </summary>
    public void SetScrollNumText()
    {
        int num = 0;
        if (ClientData.instance.UserData != null)
        {
            scrollCountText.gameObject.SetActive(true);
            ObjectContainer itemObject = ClientData.instance.UserData.items.Find(oc => oc.id == ((int)eItems.ScrollAuto));
            if (itemObject != null)
            {
                num = Mathf.Clamp(itemObject.num, 0, 99999);
            }
        }
        scrollCountText.text = "x" + num.ToString();

        bool enableScrollMode = num > 0;
        // The quest's DisableScroll bit in miscFlag turns auto-play off even when scrolls are
        // held.
        enableScrollMode &= !MiscUtilities.BitFlagAnd(SceneController.GetInstance().quest.miscFlag, (int)eQuestMiscFlag.DisableScroll);

        foreach (UIButton btn in autoplayUnlockBtns)
        {
            // Unassigned entries in the button array are skipped.
            if (btn == null)
                continue;
            btn.isEnabled = enableScrollMode;
        }
    }

    /// <summary>
    /// Runs on each enable, so the count and the button states are refreshed every time the menu
    /// opens.
    /// </summary>
    private void OnEnable()
    {
        SetScrollNumText();
    }

    // Update is called once per frame
    void Update()
    {

    }
}
