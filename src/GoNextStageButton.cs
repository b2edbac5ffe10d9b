/*
 * Shows a button that jumps to the next stage the player has not cleared, derived from quest
 * progress. When the player's AP covers the stage cost, clicking it opens the difficulty panel for
 * that stage. Each enable recomputes AreaID and StageID in GetLastStage and hides the button when
 * no stage qualifies.
 */
using UnityEngine;
using System.Collections.Generic;

public class GoNextStageButton : MonoBehaviour {

    public UILabel CaptionText;
    public QuestDiffPanel DifficultyPanel;

    /// <summary>
    /// Set by the first instance to run Start; later instances leave it unchanged.
    /// </summary>
    private static GoNextStageButton instance = null;

    private int AreaID;
    private int StageID;


	void Start ()
    {
        if(instance == null)
        {
            instance = this;
        }
	}
	
	void Update () {
	}

    void OnEnable()
    {
        // Activating the panel and deactivating it at once runs its activation callbacks while
        // leaving it hidden.
        if (QuestDiffPanel.GetInstance() == null)
        {
            DifficultyPanel.gameObject.SetActive(true);//default value
            DifficultyPanel.gameObject.SetActive(false);
        }

        if(GetLastStage() == false)
        {
            gameObject.SetActive(false);
        }

        // Runs even when the button was just hidden; for example, area 2, stage 4 gives the
        // GoNextStage caption followed by 2-4.
        CaptionText.text = Caption.Get("GoNextStage") + " " + AreaID + "-" + StageID;
	}

    public static GoNextStageButton GetInstance()
    {
        return instance;
    }

    /// <summary>
    /// Walks progress keys "1", "2" and so on until one is missing; the last area found, and its
    /// cleared count plus one, give the target. Example: {"1": 10, "2": 3} gives area 2, stage 4,
    /// and if area 2 has only 3 quests it rolls over to area 3, stage 1. Returns false when area
    /// data is missing, when groupCondition is 0 or below, or when any prerequisite area number is
    /// above the target.
    /// </summary>
    private bool GetLastStage()
    {
        //get initial lastAreaID, lastStageID
        Dictionary<string, int> questProgress = ClientData.instance.UserData.questProgress;
        int stageQty = 0;

        if (questProgress == null)
            return false;

        for (int i = 1; i <= questProgress.Count; i++)
        {
            if (!questProgress.TryGetValue(i.ToString(), out stageQty))
                break;
            AreaID = i;
            StageID = stageQty + 1;
        }

        QuestObject[] areaQuestInfo = QuestObject.GetQuestObjects(AreaID);
        if (areaQuestInfo == null)
            return false;

        if (StageID > areaQuestInfo.Length)
        {
            //this stage is not exist so go to the next area
            AreaID++;
            StageID = 1;
        }

        QuestGroupObject areaInfo = QuestGroupObject.GetQuestArea(AreaID);
        if (areaInfo == null || areaInfo.groupCondition <= 0)
        {
            //not found => don't open
            return false;
        }

        //if exist then compare to curArea's limited.
        if (areaInfo.prevQuests.Count > 0 && areaInfo.prevQuests.Exists(preQArea =>
        {
            return preQArea > AreaID;
        }))
        {
            return false;
        }

        return true;
    }

    void OnClick()
    {
        GoNextStage();
    }

    private void GoNextStage()
    {
        QuestObject thisQuestInfo = QuestObject.GetQuestObject(StageID, AreaID);
        if (thisQuestInfo == null)
        {
            Debug.LogWarning(" [go next stage button] get quset fail.");
            return;
        }
        // Too little AP hands off to the lobby's not-enough-AP handler instead of opening the
        // panel.
        if (ClientData.instance.UserData.GetAP() - thisQuestInfo.cost < 0)
        {
            LobbyMode.instance.handleNotEnoughAP(AreaID, StageID);
            return;
        }

        DifficultyPanel.gameObject.SetActive(true);
        DifficultyPanel.Setup(AreaID, StageID, false);
    }
}
