/*
 * Builds the stage list for one quest section and drives the stage detail panel beside it.
 * openList walks the section's quests from last to first, keeps those whose unlock rules pass,
 * creates one card per stage and selects the highest stage id shown. Selecting a card loads that
 * stage's enemy levels and first-clear rewards. That data sets up the reward icons and the
 * difficulty tabs, and Refresh then shows the recommended level for the current difficulty.
 * GoStage passes the chosen section, stage and difficulty to the deploy page, and OpenEventLog
 * replays the stage's story events one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class QuestStagePage : UIFramePage
{
    /// <summary>
    /// Section whose quests openList loads; set it first, through SetSectionID or the inspector.
    /// </summary>
    public int SectionID = 1;
    /// <summary>
    /// Stage of the selected card; SetActiveStageCard overwrites it and GoStage sends it on.
    /// </summary>
    public int StageID = 1;

    public QuestPanel.QuestTab questTab;

    public GameObject CardPrefab;
    public UIScrollView TheScrollView;
    public UIGrid TheGrid;
    public UILabel RecommandLvLabel;
    public ButtonController goStageButton;

    /// <summary>
    /// Deploy page that goStageButton's URL points to, looked up at the end of openList; GoStage
    /// does nothing while it is null.
    /// </summary>
    DeployPage preparePage;

    private List<QuestStageCard> StageLists = new List<QuestStageCard>();

    public UILabel RewardTitleLabel;
    public GameObject FirstRewardObj;
    public UIGrid RewardGrid;
    /// <summary>
    /// Selected difficulty, used as an index into diffSprite, enemyLevels and the reward slots: 0
    /// easy, 1 normal, 2 hard.
    /// </summary>
    public int DiffIdx;
    public UIButton[] RewardObjList;
    public UISprite[] diffSprite;
    public UISprite[] rewardSprite;
    public UILabel diff1Label;

    public QuestStageCard ActiveStageCard;

    public UILabel sectionLabel;
    public UnitsCard sectionUnit;

    public UIButton EventLogBtn;
    public UILabel emptyQuestLabel;
    public GameObject RightPanel;

    public UIPanel SharePanel;
    public GameObject ShareObj;

    public bool PVP;

    /// <summary>
    /// Recommended level for each difficulty of the selected stage, filled by InitialDiffSprite,
    /// which guarantees at least one entry.
    /// </summary>
    private List<int> enemyLevels;
    /// <summary>
    /// True from OnOpen until openList ends, so the automatic SelectEasy during list building plays
    /// no button sound.
    /// </summary>
    private bool isFirstTime;
    /// <summary>
    /// First-clear reward ids for each difficulty of the selected stage; InitialDiffSprite
    /// guarantees at least one entry, so the Count checks in SetActiveStageCard hold.
    /// </summary>
    private List<int> firstRewards;

    /// <summary>
    /// Shared by the loop in openList and by InitialDiffSprite, so it holds whatever quest was
    /// looked up last.
    /// </summary>
    private QuestObject thisQuestObj;
    /// <summary>
    /// Quest whose events OpenEventLog replays, set only by OpenEventLogBtn when the selected stage
    /// has been passed.
    /// </summary>
    private QuestObject EventQObj;

    void Start()
    {
    }

    void Update()
    {
        // Pressing A lays out the grid again and resets the scroll view.
        if (Input.GetKeyUp(KeyCode.A))
        {
            Reposition();
        }
    }

    public override void OnOpen(string[] param)
    {
        // Set before openList so that its SelectEasy call runs without the click sound.
        isFirstTime = true;
        openList();
        base.OnOpen(param);
    }

    public override void OnClose()
    {
        clearList();

        if (SharePanel != null)
        {
            SharePanel.gameObject.SetActive(false);
        }

        if (ShareObj != null)
        {
            ShareObj.SetActive(false);
        }

        base.OnClose();
    }

    public void openList()
    {
        if (TheScrollView != null)
        {
            TheScrollView.ResetPosition();
        }

        if (SharePanel != null)
        {
            SharePanel.gameObject.SetActive(true);
        }

        if (ShareObj != null)
        {
            ShareObj.SetActive(true);
        }

        // Destroys the previous cards so that reopening the page does not duplicate stages.
        clearList();

        QuestObject[] _qObjects = QuestObject.GetQuestObjects(SectionID);

        thisQuestObj = null;
        int lastStage = 0;

        int _listIndex = 0;

        int cIndex;
        // Walks backwards, so the grid gets the cards in reverse order of the quest array.
        for (cIndex = _qObjects.Length - 1; cIndex >= 0; cIndex--)
        {
            thisQuestObj = _qObjects[cIndex];

            if (thisQuestObj == null)
            {
                continue;
            }

            // forceSwitch 0 means the prerequisites decide, -1 always hides the stage, and any
            // other value shows it without checks.
            if (0 == thisQuestObj.forceSwitch)
            {
                // A null prerequisite list, or a first entry of -1, leaves the stage shown.
                if (null == thisQuestObj.prevQuests)
                {
                }
                else
                {
                    if (-1 == thisQuestObj.prevQuests[0])
                    {
                    }
                    else
                    {
                        // A first prerequisite of 0 means the quest just before it in the array
                        // must be passed; for the first array entry this check is skipped.
                        if (0 == thisQuestObj.prevQuests[0])
                        {
                            if (cIndex - 1 >= 0 && false == ClientData.instance.UserData.IsQuestPass(SectionID, _qObjects[cIndex - 1].id))
                            {
                                continue;
                            }
                        }

                        // Stage id 1 skips the list check; every other stage needs every listed
                        // prerequisite passed, otherwise it stays hidden.
                        if (_qObjects[cIndex].id > 1)
                        {
                            bool isPrevPass = true;

                            int prevIndex;
                            for (prevIndex = 0; prevIndex < thisQuestObj.prevQuests.Count; prevIndex++)
                            {
                                if (false == ClientData.instance.UserData.IsQuestPass(SectionID, thisQuestObj.prevQuests[prevIndex]))
                                {
                                    isPrevPass = false;
                                    break;
                                }
                            }

                            if (isPrevPass == false)
                            {
                                continue;
                            }
                        }
                    }
                }
            }
            else if (-1 == thisQuestObj.forceSwitch)
            {
                continue;
            }


            GameObject _go = Instantiate(CardPrefab) as GameObject;
            TheGrid.AddChild(_go.transform);
            MiscUtilities.ResetLocalTransformation(_go.transform);

            QuestStageCard _card = _go.GetComponent<QuestStageCard>();
            _card.stage = _qObjects[cIndex].id;
            _card.section = SectionID;
            _card.isPvP = false;
            _card.parent = this;

            // Card objects come from the prefab, so the reward list is cleared before it is filled
            // with the rarity of the first item of each reward.
            _card.firstReward.Clear();
            for (int fIdx = 0; fIdx < thisQuestObj.firstRewards.Count; fIdx++)
            {
                RewardInfo _reward = ClientData.GetRewardInfo(thisQuestObj.firstRewards[fIdx]);
                if (_reward != null && _reward.content != null && _reward.content.Count > 0)
                {
                    _card.firstReward.Add(_reward.content[0].GetRarity());
                }
            }

            Dictionary<string, int[]> questComplete = ClientData.instance.UserData.questComplete;

            // questComplete maps the section id as a string to an array indexed by stage id; a
            // missing key, a short array or a 0 leaves diffFinish at 0.
            if (questComplete != null && questComplete.ContainsKey(SectionID.ToString()) == true && questComplete[SectionID.ToString()].Length > _qObjects[cIndex].id && questComplete[SectionID.ToString()][_qObjects[cIndex].id] != 0)
            {
                _card.diffFinish = ClientData.instance.UserData.questComplete[SectionID.ToString()][_qObjects[cIndex].id];
            }
            else
            {
                _card.diffFinish = 0;
            }

            StageLists.Add(_card);

            // Selects the shown card with the highest id. lastStage starts at 0, so id 0 is never
            // selected. Example: ids 1, 2, 3 with 3 locked: 3 is skipped, 2 becomes active and 1
            // does not beat it.
            if (_qObjects[cIndex].id > lastStage)
            {
                lastStage = _qObjects[cIndex].id;
                SetActiveStageCard(_card);
            }

            _listIndex++;
        }

        if (emptyQuestLabel != null)
        {
            emptyQuestLabel.gameObject.SetActive(_listIndex <= 0);
        }

        Reposition();
        // Starts each list on easy and calls Refresh, which can hide RightPanel again when no
        // enemy level exists.
        SelectEasy();

        // With no visible stage the detail panel and share object are hidden.
        if (StageLists.Count <= 0)
        {
            RightPanel.SetActive(false);
            if (ShareObj != null)
            {
                ShareObj.SetActive(false);
            }
        }
        else
        {
            RightPanel.SetActive(true);
            if (ShareObj != null)
            {
                ShareObj.SetActive(true);
            }
        }

        UIFramePage _targetObj = UIFrameManager.GetPageFromURL(goStageButton.goURL);
        if (_targetObj != null)
        {
            preparePage = _targetObj.GetComponent<DeployPage>();
        }

        isFirstTime = false;
    }

    public void Reposition()
    {
        // repositionNow plus an immediate Reposition lays out the new children in this frame.
        TheGrid.repositionNow = true;
        TheGrid.Reposition();

        if (TheScrollView != null)
        {
            TheScrollView.ResetPosition();
        }
    }

    public void clearList()
    {
        foreach (QuestStageCard uLobby in StageLists)
        {
            Destroy(uLobby.gameObject);
        }

        StageLists.Clear();
    }

    public void SetDiffSprite(int idx)
    {
        // Plays the click sound only for selections made by the player, not the automatic one
        // during openList.
        if (isFirstTime == false)
        {
            ButtonSFX.ins.Ok();
        }

        // Out-of-range indexes are ignored and DiffIdx is left as it was.
        if (null == diffSprite || idx >= diffSprite.Length || 0 == diffSprite.Length)
        {
            return;
        }

        // Dims the old tab to half alpha before highlighting the new one, so only one tab looks
        // selected.
        if (DiffIdx < diffSprite.Length)
        {
            diffSprite[DiffIdx].alpha = 0.5f;
        }

        DiffIdx = idx;
        diffSprite[DiffIdx].alpha = 1f;

        Refresh();
    }

    public void SelectEasy()
    {
        SetDiffSprite(0);
    }

    public void SelectNormal()
    {
        SetDiffSprite(1);
    }

    public void SelectHard()
    {
        SetDiffSprite(2);
    }

    public void SetActiveStageCard(QuestStageCard target)
    {
        if (ActiveStageCard != null)
        {
            ActiveStageCard.DeselectThisCard();
        }

        ActiveStageCard = target;
        ActiveStageCard.SelectThisCard();

        StageID = ActiveStageCard.stage;

        // Must run before the reward loop, because it refreshes enemyLevels and firstRewards for
        // the new StageID.
        InitialDiffSprite();

        bool isQuestPassed = false;
        RewardTitleLabel.gameObject.SetActive(firstRewards.Count > 1);
        int rewardIdx;
        // Each reward slot stands for one difficulty, and slots beyond the number of first rewards
        // are hidden. A passed slot with a reward shows its chest, an unpassed one shows the
        // explanation icon, and one with no reward content shows no sprite.
        for (rewardIdx = 0; rewardIdx < RewardObjList.Length; rewardIdx++)
        {
            RewardObjList[rewardIdx].gameObject.SetActive(rewardIdx < firstRewards.Count);

            if (rewardIdx >= firstRewards.Count)
            {
                continue;
            }

            RewardInfo tempInfo = ClientData.GetRewardInfo(firstRewards[rewardIdx]);
            bool hasReward = tempInfo != null && tempInfo.content != null && tempInfo.content.Count > 0;
            bool isPass = ClientData.instance.UserData.QuestPassed(SectionID, StageID, rewardIdx);
            if (isPass == true)
            {
                isQuestPassed = true;
            }

            if (hasReward == true && isPass != false)
            {
                rewardSprite[rewardIdx].spriteName = QuestStageCard.GetChestByQuest(true, SectionID, StageID, rewardIdx);
            }
            else if (hasReward == true)
            {
                rewardSprite[rewardIdx].spriteName = "icon_explanation01";
            }
            else
            {
                rewardSprite[rewardIdx].spriteName = string.Empty;
            }

            RewardInfoTips info = RewardObjList[rewardIdx].GetComponent<RewardInfoTips>();
            if (info != null)
            {
                // The reward tip can only be opened after that difficulty has been passed.
                info.canWatchInfo = isPass;
            }
        }

        if (diff1Label != null)
        {
            Vector3 tempPos = RewardGrid.transform.localPosition;
            // With one reward the difficulty label is hidden and the grid sits at y -40; otherwise
            // the label appears a frame later and the grid sits at y -30.
            if (firstRewards.Count == 1)
            {
                diff1Label.gameObject.SetActive(false);
                tempPos.y = -40f;
            }
            else
            {
                CoroutineHub.GetInstance().StartCoroutine(delayOpenDiffLabel());
                tempPos.y = -30f;
            }

            RewardGrid.transform.localPosition = tempPos;
        }

        // Falls back to easy when the selected difficulty has no reward slot on this stage, e.g.
        // DiffIdx 2 on a stage with one reward. The sound and range check of SetDiffSprite are
        // bypassed.
        if (DiffIdx >= firstRewards.Count)
        {
            if (DiffIdx < diffSprite.Length)
            {
                diffSprite[DiffIdx].alpha = 0.5f;
            }

            DiffIdx = 0;
            diffSprite[DiffIdx].alpha = 1f;
        }

        RewardGrid.repositionNow = true;

        // The event log button is offered only if at least one difficulty of this stage was
        // passed.
        OpenEventLogBtn(isQuestPassed);

        Refresh();
    }

    private IEnumerator delayOpenDiffLabel()
    {
        // Waits one frame before showing the label.
        yield return null;
        diff1Label.gameObject.SetActive(true);
    }

    /// <summary>
    /// Stores the section id even when it then returns false; true means the section name label was
    /// filled.
    /// </summary>
    public bool SetSectionID(int id)
    {
        SectionID = id;

        if (sectionUnit != null)
        {
            sectionUnit.Setup(id, UnitCardType.onlyhead, false, false, string.Empty, null, null);
        }

        QuestGroupObject _group = QuestGroupObject.GetQuestArea(SectionID);
        if (sectionLabel != null && _group != null)
        {
            sectionLabel.text = LanguageLoader.GetInstance().GetCaption(_group.name);
            return true;
        }

        return false;
    }

    public void Refresh()
    {
        int recommendLv = 1;

        // Hides the detail panel when the difficulty has no recommended level. Example: levels [5,
        // 10] with DiffIdx 2 hides it, and DiffIdx 1 shows 10.
        if (null == enemyLevels || DiffIdx >= enemyLevels.Count || DiffIdx < 0)
        {
            RightPanel.SetActive(false);
            if (ShareObj != null)
            {
                ShareObj.SetActive(false);
            }

            return;
        }
        else
        {
            recommendLv = enemyLevels[DiffIdx];
            RightPanel.SetActive(true);
            if (ShareObj != null)
            {
                ShareObj.SetActive(true);
            }
        }

        RecommandLvLabel.text = recommendLv.ToString();
    }

    public void InitialDiffSprite()
    {
        // If no quest is found, the lists of the previously selected stage are kept.
        thisQuestObj = QuestObject.GetQuestObject(StageID, SectionID);
        if (thisQuestObj != null)
        {
            enemyLevels = thisQuestObj.levels;
            firstRewards = thisQuestObj.firstRewards;
        }

        if (null == enemyLevels)
        {
            enemyLevels = new List<int>();
        }

        // Defaults to level 1 and reward id 0 so that later code can always index entry 0.
        if (0 == enemyLevels.Count)
        {
            enemyLevels.Add(1);
        }

        if (null == firstRewards)
        {
            firstRewards = new List<int>();
        }

        if (0 == firstRewards.Count)
        {
            firstRewards.Add(0);
        }
    }

    public void GoStage()
    {
        if (preparePage == null)
        {
            return;
        }

        preparePage.Setup(SectionID, StageID, DiffIdx, PVP);
    }

    public void OpenEventLog()
    {
        if (EventQObj == null)
        {
            return;
        }

        // Stops a running replay before starting another.
        StopCoroutine("triggerEvent");
        StartCoroutine(triggerEvent(EventQObj.events));
    }

    private IEnumerator triggerEvent(List<QuestObject.Event> events)
    {
        if (events == null || events.Count == 0)
        {
            yield break;
        }

        BaseLobbyMode.instance.OpenConnectingPage();

        //get event
        foreach (QuestObject.Event mEvent in events)
        {
            if (mEvent == null || string.IsNullOrEmpty(mEvent.eventID))
            {
                continue;
            }

            Debug.LogWarning("Event : " + mEvent.eventID);

            // When asset bundles are enabled, each event's assets are preloaded first, and a
            // progress window is shown while the download progress is strictly between 0 and 1.
            if (SystemConfig.instance.global.ContainsKey("isUseAssetBundle") == true && SystemConfig.instance.global["isUseAssetBundle"] == "true")
            {
                // The preload enumerator is stepped by hand once per frame so that progress can be
                // reported between steps.
                for (IEnumerator preIe = AssetManager.GetInstance().PreLoadAllInEvent("Event/" + mEvent.eventID, false); true; )
                {
                    yield return null;

                    float dlProgress = AssetManager.GetInstance().GetDLProgress();
                    if (dlProgress > 0f && dlProgress < 1f && BaseLobbyMode.instance.isWindowOpen() == false)
                    {
                        BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
                    }

                    BaseLobbyMode.instance.SetWindowProgress(dlProgress);
                    BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());

                    if (false == preIe.MoveNext())
                    {
                        break;
                    }
                }

                if (BaseLobbyMode.instance.isWindowOpen() == true)
                {
                    BaseLobbyMode.instance.SetWindowProgress(1f);
                    BaseLobbyMode.instance.CloseWindowPage();
                }
            }

            // open event
            GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
            BaseLobbyMode.InitialEventMode(go, null);

            EventMode em = go.GetComponent<EventMode>();
            em.Load(mEvent.eventID);

            // EventMode destroys itself when the event ends, and Unity's null check then ends this
            // wait before the next event starts.
            while (em != null)
            {
                yield return null;
            }

            if (go != null)
            {
                go.SetActive(false);
                Destroy(go);
            }
        }

        //After event, init the Lobby BGM
        MusicManager.play("BGM/SystemLobby/base", 1.0f, 1f);

        BaseLobbyMode.instance.CloseConnectingPage();
        yield return null;
    }

    private void OpenEventLogBtn(bool isQuestPassed)
    {
        if (EventLogBtn == null)
        {
            return;
        }

        if (isQuestPassed == false)
        {
            EventLogBtn.gameObject.SetActive(isQuestPassed);
            return;
        }

        bool hasEventLog = false;

        // Only the first event is checked; the button appears if its text asset can be loaded.
        EventQObj = QuestObject.GetQuestObject(StageID, SectionID);
        if (EventQObj == null || EventQObj.events == null || EventQObj.events.Count == 0)
        {
        }
        else
        {
            TextAsset textAsset = AssetManager.GetInstance().LoadAsset("Event/" + EventQObj.events[0].eventID + ".txt", null) as TextAsset;
            hasEventLog = textAsset != null;
        }

        EventLogBtn.gameObject.SetActive(hasEventLog);
    }
}
