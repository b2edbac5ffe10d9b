/*
 * Runs the end-of-battle flow: Show plays music, zooms the camera and animates a banner, then
 * either goes straight to a scene for negative area IDs or starts _show, which fills the battle
 * result UI on a win or picks a defeat path on a loss. Quit hides the stage UI children and runs
 * CommitingQuitResult, which posts the result with CommitResult outside tutorial and co-op and
 * then runs EndingSequence, which plays the clear event, may offer to add the ally as a friend,
 * and calls LoadNextStage. The win flag is held encoded in IsWon and decoded against BattleKey
 * wherever it is tested; revert and inArena steer which scene LoadNextStage loads.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using Holoville.HOTween;
using Holoville.HOTween.Plugins;

using LitJson;

public class StageClearPanel : MonoBehaviour
{
    private const string BattleKey = "YOUR_BATTLE_KEY";

	public UILabel Label;
    public GameObject ClearObject;
    public GameObject FailObject;
	public UISprite BgSprite;
    public UILabel failCostLabel;
    public GameObject stageFailWindow;
    public AudioSource AS;
	public UIButton retryButton;

    /// <summary>
    /// Encoded win flag written by Show; decoding it with BattleKey yields 1 for a win.
    /// </summary>
    public string IsWon;
    /// <summary>
    /// Set by Retry and cleared by Quit or a server error; sent as the retry flag on a loss, and
    /// makes LoadNextStage reload the stage scene while set.
    /// </summary>
    public bool revert;
    public bool inArena = false;
	void Start () 
	{
	
	}
	void OnEnable()
	{
	}
	// Update is called once per frame
	void Update () 
	{
	}
	[ContextMenu("Show")]
	public void Show(bool isWon)
	{
        // The bool is encoded once here; every later win test decodes it and compares the result
        // with 1.
        IsWon = DeEncode.BattleEncryptFast(isWon, BattleKey);
		gameObject.SetActive(true);


        if (!isWon)
        {
            MusicManager.play("BGM/SystemStage/gameover");
        }
        else
        {
            MusicManager.play("BGM/SystemStage/victory");
            MusicManager.setLoop(false);
        }

		FailObject.SetActive(!isWon);
		ClearObject.SetActive(isWon);

        SceneController.GetInstance().MainCamera.Zoom(SceneController.GetInstance().MainCamera.OriginalFoV + 10);


		
        TableCreator.Freeze(true);

		// Label and background start flattened to zero height and grow to full height over 0.5 s;
		// the label's extra 0.5 s delay lets the background open first.
		Label.alpha = 1f;
		Label.transform.localScale = new Vector3(1f, 0f, 1f);
		BgSprite.transform.localScale = new Vector3(1f, 0f, 1f);
		TweenParms tp = new TweenParms();
		tp.Ease(EaseType.EaseOutCubic);
		tp.Prop("localScale", new PlugVector3Y(1f));
		tp.Delay(0.5f);
		HOTween.To(Label.transform, 0.5f, tp);
		tp = new TweenParms();
		tp.Ease(EaseType.EaseOutCubic);
		tp.Prop("localScale", new PlugVector3Y(1f));
		HOTween.To(BgSprite.transform, 0.5f, tp);

        // A negative area ID skips the result screen: the local save is cleared and after 2 s
        // LoadNextStage runs, which then loads Op because the ID is at most 0.
        if (QuestPassData.AreaID < 0)
        {
            LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
            StageMode.instance.StartCoroutine(MiscUtilities.DelayedLambda0Arg(2f, () =>
            {
                LoadNextStage(null);
            }));
        }
        else
        {

            StageMode.instance.StartCoroutine(_show());
        }
	}
	public void Close()
	{
		gameObject.SetActive(false);
        stageFailWindow.SetActive(false);
	}

    // A separate function because of the callback.
    private void ChestReward(GameObject g)
    {
        // Builds one line per opened chest, the caption followed by " x " and the amount; drop
        // types other than skill and item get only the amount.
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < QuestPassData.OpenedChest; ++i)
        {
            DropItem drop = ClientData.instance.stageCache.chest[i];
            if (drop.type == "skill")
            {
                sb.Append(LanguageLoader.GetInstance().GetCaption("Skill_" + drop.value));
            }
            if (drop.type == "item")
            {
                sb.Append(LanguageLoader.GetInstance().GetCaption("Item_" + drop.value));
            }
            sb.Append(" x " + drop.amount);
            sb.Append("\n");
        }
        // With no opened chests the message box is skipped and Quit runs at once; otherwise Quit
        // runs when the box is dismissed after a 0.2 s pause.
        if (QuestPassData.OpenedChest == 0)
        {
            Quit(g);
        }
        else
        {
            StageMode.instance.StartCoroutine(_Next(sb.ToString()));
        }
    }

    IEnumerator _Next(string msg)
    {
        yield return new WaitForSeconds(0.2f);
        StageMode.instance.MsgBox.Show(Caption.Get("StageOpenedChest"), msg, Quit, false);
    }

    // IMPORTANT: Always assign the required variables first before calling this function.
    private void OpenAddFriendPanel()
    {
        // Reads the ally avatar and user caches, so both must be loaded before this runs;
        // finishing the panel calls LoadNextStage.
        if (StageMode.instance.addFriendPanel == null) { return; }

        StageMode.instance.addFriendPanel.isLobbyMode = false;
        StageMode.instance.addFriendPanel.TargetName = ClientData.instance.allyAvatarCache.name;
        StageMode.instance.addFriendPanel.TargetUID = QuestPassData.allyUID;
        StageMode.instance.addFriendPanel.TargetLv = ClientData.instance.allyUserCache.GetLeader().lv;
        StageMode.instance.addFriendPanel.doneCallback = LoadNextStage;
        StageMode.instance.addFriendPanel.gameObject.SetActive(true);
    }

    public void Quit(GameObject g)
    {
        // Issue: Closing the UI manually (without disabling it as a whole).
        UnityEngine.Transform uic = StageMode.instance.StageUI.transform;
        // The UI tree is expected to be a root with exactly one camera child; every panel under
        // that child except TransitionFade is hidden, and StageUI itself is then made active.
        if (uic.childCount != 1)
            Debug.LogError("UIRoot should only have one child (UICamera)!!");
        else
        {
            UnityEngine.Transform child = uic.GetChild(0);
            foreach (UnityEngine.Transform element in child)
            {
                if (element.name != "TransitionFade")
                    element.gameObject.SetActive(false);
            }
        }

        StageMode.instance.StageUI.SetActive(true);


        // Clearing revert marks this as a plain exit, so a loss is sent with retry false.
        revert = false;
        StageMode.instance.StartCoroutine(CommitingQuitResult());
    }

    IEnumerator CommitingQuitResult()
    {
        // Tutorial and co-op battles skip the server commit and go straight to the ending
        // sequence; otherwise the ending waits for the commit to finish.
        if (!GlobalStates.tutorial && !SceneController.GetInstance().IsCoOp)
            yield return StageMode.instance.StartCoroutine(CommitResult());
        yield return StageMode.instance.StartCoroutine(EndingSequence());
    }

    IEnumerator EndingSequence()
    {
        StageMode.instance.BattleResultUI.SetActive(false);
        // The clear event plays on a win or in the tutorial.
        if (DeEncode.BattleDecryptFast(IsWon, BattleKey) == 1 || GlobalStates.tutorial)
            yield return StageMode.instance.StartCoroutine(EndingEvent());


        if (DeEncode.BattleDecryptFast(IsWon, BattleKey) == 1 && !GlobalStates.tutorial)
        {
            // The add-friend offer needs a non-PvP, non-co-op win with an ally who is not yet a
            // friend, has a UID and actually appeared in battle; in that case the panel, not this
            // coroutine, triggers LoadNextStage.
            bool addMeMaybe = !QuestPassData.IsPvP &&
                              !SceneController.GetInstance().IsCoOp &&
                              !QuestPassData.allyIsFriend &&
                              !string.IsNullOrEmpty(QuestPassData.allyUID) &&
                              SceneController.GetInstance().allyShowedUp;

            if (addMeMaybe)
            {
                OpenAddFriendPanel();
                yield break;  // We do not want to go to the next stage automatically.
            }
        }
        LoadNextStage(null);
        yield break;
    }

    IEnumerator EndingEvent()
    {
        SceneController sc = SceneController.GetInstance();
        // NOTE: For now, we don't want to scribble on PvP or have clear event on PvP, but who knows when the inspector asks for this.
        if (DeEncode.BattleDecryptFast(IsWon, BattleKey) == 1 &&
            !QuestPassData.IsPvP || GlobalStates.tutorial)
        {
            yield return StageMode.instance.StartCoroutine(sc.ClearEvent());
        }

        // Set on both paths, including when ClearEvent is skipped.
        sc.isClearEventEnd = true;
    }

    IEnumerator _show()
    {
        // Autoplay is turned off first; the 1.75 s wait lets the banner tweens started by Show,
        // which end after 1 s, finish before the result screen takes over.
        SceneController.GetInstance().SwitchAutoPlay(false);
        yield return new WaitForSeconds(1.75f);
        StageMode.instance.BattleResultUI.SetActive(false);
        // Perform HOTweens.
        TweenParms tp = new TweenParms();
        tp.Ease(EaseType.EaseOutCubic);
        // The background collapses back to zero height after a 0.5 s delay while the label fades
        // out over 0.55 s.
        tp.Prop("localScale", new PlugVector3Y(0));
        tp.Delay(0.5f);
        HOTween.To(BgSprite.transform, 0.5f, tp);
        tp = new TweenParms();
        tp.Ease(EaseType.EaseOutCubic);
        tp.Prop("alpha", 0);
        HOTween.To(Label, 0.55f, tp);

        UIBattleResult UIBR = StageMode.instance.BattleResultUI.GetComponent<UIBattleResult>();

        yield return new WaitForSeconds(1.5f);
        StageMode.instance.StageUI.SetActive(false);
        
        // Without user data or in the tutorial nothing is displayed and the flow jumps straight to
        // Quit.
        if (GlobalStates.tutorial || ClientData.instance.UserData == null)
        {
            Quit(null);
            yield break;
        }

        // Setup callbacks etc.
        StageCache stageCahe = ClientData.instance.stageCache;
        SceneController sc = SceneController.GetInstance();
        // Closing the result UI calls Quit, which commits the result and ends the stage.
        UIBR.CBBack = Quit;
        UIBR.IsNoFirend = true;
        if (DeEncode.BattleDecryptFast(IsWon, BattleKey) == 1)
        {
            StageMode.instance.BattleResultUI.SetActive(true);

            QuestObject qo = sc.quest;
            string str = string.Empty;
            int i;

            // 1. Gold & Rewards & Picked Chests
            if (stageCahe == null)
            {
                // Without a stage cache, gold and exp show as zero and every reward and
                // picked-item label is blanked.
                Debug.LogError("Missing stage cache!!");
                UIBR.IncommingGold = 0;
                for (i = 0; i < UIBR.LabelPickedItem.Length; i++)
                    UIBR.LabelPickedItem[i].text =  string.Empty;
                for (i = 0; i < UIBR.LabelRewardItem.Length; i++)
                    UIBR.LabelRewardItem[i].text =  string.Empty;
                UIBR.expBonus = false;
                UIBR.IncommingExp = 0;
            }
            else
            {
                UIBR.IncommingGold = stageCahe.gold;
		        // Writes the caption for a drop into the captured str, which the loop reads right
		        // after calling it; an unknown type leaves only the amount, such as "   x 3".
		        System.Action<DropItem> BuildRewardStr = it => {
				    str = string.Empty;
				    if(it.type == "skill") {
				      str = Caption.Get("Skill_"+it.value);
				    } else if(it.type == "item") {
				      str = Caption.Get("Item_"+it.value);
				    } else if(it.type == "gold") {
				      str = Caption.Get("Gold");
				    } else if (it.type == "unit") {
				      str = Caption.Get("Unit_Treasure");
				    }
				    str += "   x "+it.amount;
			    };


                for (i = 0; i < UIBR.LabelRewardItem.Length; ++i)
                {

                    // Slots past the reward count are blanked and their item objects hidden; with
                    // 2 rewards and 4 slots, slots 2 and 3 are hidden.
                    if(i >= stageCahe.reward.Count) {
                        UIBR.LabelRewardItem[i].text = string.Empty;
				        UIBR.RewardItemObject[i].gameObject.SetActive(false);
                        continue;
                    }

				    DropItem di = stageCahe.reward[i];
				    BuildRewardStr(di);
                    UIBR.LabelRewardItem[i].text = str;
                    UIBR.RewardItemObject[i].SetupData(di);
                }

                for (i = 0; i < UIBR.LabelPickedItem.Length; i++)
                {
				
                    // A chest slot is filled only if the chest exists and was opened; with 3
                    // cached chests and OpenedChest 1, only slot 0 is filled.
                    if (i >= stageCahe.chest.Count || i >= QuestPassData.OpenedChest)
                    {
                        UIBR.LabelPickedItem[i].text =  string.Empty;
                        continue;
                    }


                    DropItem di = stageCahe.chest[i];

                    UIBR.LabelPickedItem[i].text = Caption.Get("StageOpenedChest");

                    int rare = stageCahe.chest[i].GetRarity();

                    // Rarity is bucketed into three chest sprites: 5 or more gives chest_3, 3 or 4
                    // gives chest_2, anything lower chest_1, so rarity 4 picks chest_2.
                    if (rare >= 5)
                        rare = 3;
                    else if (rare >= 3)
                        rare = 2;
                    else
                        rare = 1;

                    // Each filled slot overwrites pickReward and the sprite, so the last filled
                    // chest is the one displayed.
                    UIBR.pickReward = di;

                    UIBR.pickRewardSprite.spriteName = "chest_" + rare;

                    
                    UIBR.pickRewardSprite.gameObject.SetActive(true);


                }

                // 2. Bonus (Challenges)
                // 2.1 Level
                if (qo.levelBonusThres != null && qo.levelBonusRewardIDs != null &&
                    QuestPassData.difficulty < qo.levelBonusThres.Count &&
                    QuestPassData.difficulty < qo.levelBonusRewardIDs.Count &&
                    qo.levelBonusThres[QuestPassData.difficulty] > 0)
                {
                    // Determine if Party meets criteria.
                    List<int> teamUnitIDs = ClientData.instance.UserData.GetTeamList();
                    // Reached only when both bonus lists cover the difficulty index and that
                    // threshold is above 0; otherwise the no-bonus caption is shown.
                    int levelThres = qo.levelBonusThres[QuestPassData.difficulty];
                    bool noBonus = false;
                    // Any team unit above the threshold forfeits the bonus, so threshold 20 with
                    // levels 18 and 21 loses it; a set wantDegradateLevel restores it.
                    noBonus = teamUnitIDs.Exists(id => {
                        int unitLv = ClientData.instance.UserData.GetUnitObjByID(id).GetLv();
                        return unitLv > levelThres;
                        });
                    if (noBonus)
                        noBonus = !BaseLobbyMode.wantDegradateLevel;

                    // Inform UIBattleResult to display appropriate info.
                    if (!noBonus)
                    {
                        Debug.LogWarning("Lv Bonus: " + qo.levelBonusRewardIDs[QuestPassData.difficulty]);
                        UIBR.SetBonusReward(string.Format(Caption.Get("LevelBonusCondition_QC"), levelThres), qo.levelBonusRewardIDs[QuestPassData.difficulty]);
                    }
                    else
                    {
                        // When the condition fails, -5 is passed in place of the quest's reward
                        // ID.
                        UIBR.SetBonusReward(string.Format(Caption.Get("LevelBonusCondition_QC"), levelThres), -5);
                    }

                }
                else
                {
                    UIBR.SetBonusReward(Caption.Get("NoLevelBonusCondition_QC"), -5);
                }

                // 2.2 Number of Turns (endturncount == turns)
                if (qo.turnBonusThres != null && qo.turnBonusRewardIDs != null &&
                    QuestPassData.difficulty < qo.turnBonusThres.Count &&
                    QuestPassData.difficulty < qo.turnBonusRewardIDs.Count &&
                    qo.turnBonusThres[QuestPassData.difficulty] > 0)
                {
                    // Finishing within the threshold keeps the bonus: threshold 10 with TurnCount
                    // 10 earns it, 11 loses it.
                    bool noBonus = sc.gameState.TurnCount > qo.turnBonusThres[QuestPassData.difficulty];

                    if (!noBonus)
                    {
                        Debug.LogWarning("Turn Bonus: " + qo.turnBonusRewardIDs[QuestPassData.difficulty]);
                        UIBR.SetBonusReward(string.Format(Caption.Get("Turns_QC"), qo.turnBonusThres[QuestPassData.difficulty]) + Caption.Get("WipeEnemyInTurns_QC"), qo.turnBonusRewardIDs[QuestPassData.difficulty]);
                    }
                    else
                    {
                        UIBR.SetBonusReward(string.Format(Caption.Get("Turns_QC"), qo.turnBonusThres[QuestPassData.difficulty]) + Caption.Get("WipeEnemyInTurns_QC"), -5);
                    }


                }
                else
                {
                    UIBR.SetBonusReward(Caption.Get("NoTurns_QC"), -5);
                }
                
                // 3. Exp
                // NOTE: For double exp.
                // NOTE: This is the remaining local units system used by PvP / Community Courts.
                bool isAllAlive = sc.numNonEnemyDeath == 0;

                // Store all exp first.
                int allexp = 0;
                // The exps list only guards the difficulty index; the amount itself comes from the
                // stage cache.
                if (QuestPassData.difficulty >= qo.exps.Count)
                    Debug.LogError("Bad exps array");
                else
                    allexp = stageCahe.exp;

                UIBR.expBonus = false;
                // With no non-enemy deaths the exp is doubled and flagged, then split by integer
                // division across the team: 300 exp, all alive, 4 units gives 600 / 4 = 150 each.
                if (isAllAlive)
                {
                    allexp *= 2;
                    UIBR.expBonus = true;
                }
                
                // Dispurse equally between our Team.
                UIBR.IncommingExp = allexp / ClientData.instance.UserData.GetTeamList().Count;
            }
        }
        else
        {
            // A loss brings StageUI back, then picks a path: PvP shows a message that quits on
            // dismissal, co-op or bit 1 of the quest's misc flags quits at once, and anything else
            // shows the retry window.
            StageMode.instance.StageUI.SetActive(true);
            if (QuestPassData.IsPvP)
            {
				string defeatInfo = Caption.Get("StagePvPScoreLost");
				if(defeatInfo.Length > 0) {
 				  // The caption is formatted only when non-empty, filling its placeholder with the
 				  // value shown.
 				  defeatInfo = string.Format(defeatInfo,"1");
			    }
                
				StageMode.instance.MsgBox.Show(Caption.Get("Defeated"), defeatInfo, Quit, false);
            }
            // Added handing for co-op.
            else if (sc.IsCoOp || MiscUtilities.BitFlagAnd(sc.quest.miscFlag, 1))
            {
                Quit(null);
            }
            else
			{
            	string defeatInfo = Caption.Get("StageFailedRetryCost3");
				  if(defeatInfo.Length > 0) {
					// Fills the currency caption and the amount into the retry-cost caption.
					defeatInfo = string.Format(defeatInfo,Caption.Get("Gem"),"1");
				  }

                failCostLabel.text = defeatInfo;
                tp = new TweenParms();
                tp.Prop("alpha", 0f);
                tp.Ease(EaseType.Linear);
                HOTween.To(stageFailWindow, 0.35f, tp);
                BgSprite.gameObject.SetActive(false);
                stageFailWindow.SetActive(true);
                tp = new TweenParms();
                tp.Prop("alpha", 1f);
                tp.Ease(EaseType.Linear);
                HOTween.To(stageFailWindow, 0.35f, tp);
                // The panel starts at 0.75 scale and eases out to full size over 0.35 s while the
                // fail window is shown and the background sprite hidden.
                transform.localScale = new Vector3(0.75f, 0.75f, 0.75f);
                tp = new TweenParms();
                tp.Prop("localScale", new Vector3(1f, 1f, 1f));
                tp.Ease(EaseType.EaseOutExpo);
                HOTween.To(transform, 0.35f, tp);
            }
        }
    }
    public void Retry(GameObject go)
    {
        // Retry sets revert before committing, so a loss is sent with retry true and any
        // LoadNextStage call reloads the stage scene while it stays set.
        revert = true;
        Close();
        StageMode.instance.StartCoroutine(CommitResult());
    }

    // Note: Since Unit 0 is valid, we can't rely on last GetRemainedHP maybe.
    // NOTE: An alternative way is to make every time we change stage clears the hash table.
    public class RemainedHP
    {
        /// <summary>
        /// -1 in both fields marks an entry holding no data.
        /// </summary>
        public int UnitID = -1;
        public int HP = -1;
        public RemainedHP()
        {
            UnitID = -1; HP = -1;
        }
        public RemainedHP(int uid, int hp)
        {
            UnitID = uid; HP = hp;
        }
    }

    public static List<RemainedHP> GetAllRemainedHPList()
    {
        SceneController sc = SceneController.GetInstance();
        List<RemainedHP> rhlist = new List<RemainedHP>();
        // Null slots in the unit list are skipped and HP is truncated to an int, so 37.8 becomes
        // 37.
        for (int i = 0; i < sc.Units.Count; ++i)
        {
            if (sc.Units[i] == null)
                continue;
            rhlist.Add(new RemainedHP(sc.Units[i].UnitID, (int)sc.Units[i].HP));
        }
        return rhlist;
    }

    IEnumerator CommitResult()
    {
        SceneController sc = SceneController.GetInstance();

        // Without user data nothing is sent and the coroutine ends without loading a scene.
        if (ClientData.instance.UserData != null)
        {
            // Populate the parameters.
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("UID", ClientData.instance.UserData.UID);
            param.Add("openedCount", QuestPassData.OpenedChest);  // Chests
            // The skill inventory is sent serialized to JSON with LitJson.
            param.Add("skillLog", JsonMapper.ToJson(ClientData.instance.UserData.skills));

            if (DeEncode.BattleDecryptFast(IsWon, BattleKey) == 1)
            {
                param.Add("result", "true");

                // NOTE: Not a good way of doing this. But since we only store the last progress...
                int areaProgress = 0;
                Dictionary<string, int> progress = ClientData.instance.UserData.questProgress;
                if (progress == null)
                {
                    progress = new Dictionary<string, int>();
                    ClientData.instance.UserData.questProgress = progress;
                }
                if (!progress.TryGetValue(QuestPassData.AreaID.ToString(), out areaProgress))
                    areaProgress = 0;

                param.Add("areaID", QuestPassData.AreaID);

                param.Add("areaProgress", QuestPassData.StageID);

                // Remove before Add keeps one entry per area, since Add throws on an existing key;
                // the stored value becomes the stage just cleared.
                progress.Remove(QuestPassData.AreaID.ToString());
                progress.Add(QuestPassData.AreaID.ToString(), QuestPassData.StageID);
                ClientData.instance.UserData.questProgress = progress;

                param.Add("difficulty", QuestPassData.difficulty);
            }
            else
            {
                param.Add("result", "false");
                // On a loss the server also learns whether this commit comes from Retry.
                param.Add("retry", revert ? "true" : "false");
            }

            param.Add("allyUID", QuestPassData.allyUID);

            // Populate the Details.
            param.Add("turnCount", sc.gameState.TurnCount);
            param.Add("endTurn", sc.gameState.CurrentTurn);
            param.Add("numNonEnemyDeath", sc.numNonEnemyDeath);
            param.Add("isDegradationLevel", BaseLobbyMode.wantDegradateLevel);
            // Current HP of every present unit at the end of battle.
            param.Add("hpList", GetAllRemainedHPList());

            param.Add("btlog", sc.GetLogStr());


            string battleLogComp = sc.GetLogStr();

            // The compressed log is only measured against the plain log for the warning below; the
            // plain log is what is sent as btlog.
            battleLogComp = "=" + GZip.CompressString(sc.GetLogStr());

            Debug.LogWarning("btLog Len:" + sc.GetLogStr().Length + " btLogComp Len:" + battleLogComp.Length);

            // Make the call.
            ServerResponseObject SRO = new ServerResponseObject();
            // Waits for the REST call to finish; SRO then carries the failure flag and the raw
            // reply.
            yield return StageMode.instance.StartCoroutine(ServerUtil.RESTCall("CommitBattleResult", param, SRO));


            // Commit the result.
            if (!SRO.IsFailed)
            {
                // An empty object changes no data; only the local save entries are cleared below.
                if (SRO.Result == "{}")
                {
                }
                else if (SRO.Result.StartsWith("error_"))
                {
                    // A server error clears revert and both save entries, shows the error caption
                    // keyed by the reply, and loads the next scene when dismissed.
                    revert = false;
                    LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
                    LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSaveKey");

                    StageMode.instance.MsgBox.Show(Caption.Get("Error"), Caption.Get(SRO.Result), (GameObject g) =>
                    {
                        LoadNextStage(null);
                    }, false);

                }
                else
                {
                    // Any other reply is the updated user data; outside co-op the quest restarts
                    // and the coroutine exits before the save entries below are cleared.
                    ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);
                    if (!sc.IsCoOp)
                    {
                        sc.RestartQuest();
                        yield break;
                    }
                    // Return to main.
                    LoadNextStage(null);
                }

                LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
                LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSaveKey");
            }
            else
            {
                // A failed connection shows an error, leaves the save entries untouched, and loads
                // the next scene when dismissed.
                StageMode.instance.MsgBox.Show(Caption.Get("Error"), Caption.Get("errorConnectFail"), (GameObject g) =>
                {
                    LoadNextStage(null);
                }, false);
            }
        }
    }
    // NOTE: name as it suggests, it loads the next stage, the function should be retitled.
    private void LoadNextStage(GameObject go)
    {
        // Fades out, then after 1 s loads a scene: Op for area IDs up to 0 or the tutorial,
        // GuildArena in arena, the stage scene on revert, else UISystem; every non-Op path reloads
        // the area's quests first.
        StageMode.instance.transition.FadeOut(false);
        StageMode.instance.StartCoroutine(MiscUtilities.DelayedLambda0Arg(1f, () =>
        {
            if (QuestPassData.AreaID <= 0 || GlobalStates.tutorial)
            {
                Application.LoadLevel("Op");
            }
            else
            {
                if (inArena)
                {
                    QuestObject.ForceLoadQuests(QuestPassData.AreaID);
                    Application.LoadLevel("GuildArena");
                }
                else if (revert)
                {
                    QuestObject.ForceLoadQuests(QuestPassData.AreaID);
                    InitPrefab.GoStageScene();
                }
				else 
				{
                	QuestObject.ForceLoadQuests(QuestPassData.AreaID);
                	Application.LoadLevel("UISystem");
				}
            }
        }));
    }
}
