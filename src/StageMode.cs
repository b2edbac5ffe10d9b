/*
 * Runs a battle stage. On enable it loads the quest (co-op settings, a saved battle to continue,
 * or a fresh start) and waits for pre-downloads while driving a progress window. It then sets the
 * stage up, plays the opening events, confirms the stage with the server and starts the timer.
 * During play it shows the menu, buff and passive-skill overlays with HOTween fades. Retreating
 * runs backToBase, which reports guild dungeon or arena battle ends, commits a lost result and
 * loads the next scene; that commit waits on waitForAPConsume, which Enter clears only after the
 * stage confirmation call returns.
 */
using Holoville.HOTween;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class StageMode : MonoBehaviour {
    public GameObject StageUI;
    public GameObject BattleResultUI;
    public Window UpdateWindowObject;
    public GameObject UIMenuObject;
    public GameObject UIMenuChildObject;
    public GameObject UIBuffViewObject;
    public GameObject UIBuffRelationObject;
    public UIThinkingTime TimeBoard;
    public GameObject UIParent;
    public Transition transition;
    public MessageBox MsgBox;
    public StageClearPanel StageClearPanel;
    public AddFriendPanel addFriendPanel;
    public LoadingFreeze loadingFreeze;
    public bool shouldContinue;
    public TipsHintBox Tips;
    public Window AllyArriveWindow;

    public UIAtlas SkillAtlas;

    /// <summary>
    /// Set by the first StageMode that is enabled and never cleared here; later ones leave it
    /// pointing at the first.
    /// </summary>
    public static StageMode instance = null;

    private UIPanel uiMenuPanel = null;
    private UIPanel uiMenuChildPanel = null;
    private UIPanel uiBuffViewPanel = null;
    private UIPanel uiBuffRelationPanel = null;

    //menu animation : local position
    private Vector3 uiMenuClosePos = new Vector3(-718f, 370f, 0);
    /// <summary>
    /// Taken from the child panel's scene position in OnEnable; OpenMenu tweens toward it and
    /// CloseMenu tweens back to uiMenuClosePos.
    /// </summary>
    private Vector3 uiMenuOpenPos;

    /// <summary>
    /// Set by ConsumeAP: true when the stage is entered as a guild dungeon battle, false otherwise.
    /// </summary>
    public static bool IsKnightStage;

    //KnightGuild Dungeon ... 
    public bool waitForAPConsume = true;

    void OnEnable()
    {
        if (instance == null)
        {
            instance = this;
        }
        GlobalStates.CurrentMode = GlobalStates.Mode.StageMode;
        // A non-empty save string means an interrupted battle is resumed; Enter then loads both
        // the quest and the stage from it.
        shouldContinue = ClientData.instance.saveString != string.Empty;
        // Enter runs at once up to its first yield and then resumes later, so the panel lookups
        // below are done before it continues.
        StartCoroutine(Enter());

        uiMenuPanel = UIMenuObject.GetComponent<UIPanel>();
        if (uiMenuPanel == null)
        {
            Debug.LogWarning("UIMenuObject doesn't have UIPanel!!");
        }

        uiMenuChildPanel = UIMenuChildObject.GetComponent<UIPanel>();
        if (uiMenuChildPanel == null)
        {
            Debug.LogWarning("UIMenuChildObject doesn't have UIPnale!!");
        }
        else
        {
            // The child panel's position as placed in the scene becomes the open position for
            // every later open tween.
            uiMenuOpenPos = uiMenuChildPanel.transform.localPosition;
        }

        uiBuffViewPanel = UIBuffViewObject.GetComponent<UIPanel>();
        if (uiBuffViewPanel == null)
        {
            Debug.LogWarning("UIBuffViewObject doesn't have UIPanel!!");
        }

        uiBuffRelationPanel = UIBuffRelationObject.GetComponent<UIPanel>();
        if (uiBuffRelationPanel == null)
        {
            Debug.LogWarning("uiBuffRelationObject doesn't have UIPanel!!");
        }
    }

    void Awake()
    {
        // The screen stays on for the whole stage; OnDestroy restores the system setting.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        GlobalInputHandler.GetInstance();
        //to preload BattleResult Level earlier
        Application.LoadLevelAdditive("BattleResult");

        // Held true until Enter has finished ConsumeAP, so backToBase cannot commit a result
        // before the stage was confirmed.
        waitForAPConsume = true;
    }

    // Use this for initialization
    void Start()
    {
        TimeBoard.Close();

        // If the root of the additively loaded result scene is found, it is hidden and kept as
        // BattleResultUI; otherwise the inspector value stays.
        var go = GameObject.Find("UIBattleResultScene");
        if (go != null)
        {
            go.SetActive(false);
            BattleResultUI = go;
        }
		UpdateWindowObject.gameObject.SetActive(false);
    }

    public void OnPSkillButton()
    {
        // Nothing is shown without a selected unit, or when that unit has no passive skill.
        if (BattlePanel.CurrentUnit == null)
        {
            return;
        }

        PassiveSkill pSkill = BattlePanel.CurrentUnit.passiveSkills;

        if (pSkill == null)
        {
            return;
        }

        StageInputHandler.GetInstance().ExButtonClickFlag();

        // Caption keys are built from the skill ID; for example, ID 12 reads P_Skill_12 for the
        // name and P_Skill_Info_12 for the text.
        string id = pSkill.id.ToString();

        Tips.NameLabel.text = Caption.Get("P_Skill_"+ id);
        Tips.InfoLabel.text = Caption.Get("P_Skill_Info_"+ id);
        
        //detail
        var detailDataList = PassiveSkill.GetDetailedList(pSkill.id);

        if (detailDataList != null && Tips != null)
        {
            if (Tips.DetailSC != null)
            {
                Tips.DetailSC.ResetPosition();
            }

            // Each detail string gets a copy of the Tips.DetailObj template, which is parented
            // under DetailTable and registered with Tips. A row is skipped when the template, the
            // table or the copy's label is missing.
            for (int i = 0; i < detailDataList.Count; i++)
            {
                if (Tips.DetailObj == null || Tips.DetailTable == null)
                {
                    continue;
                }

                var childObj = Instantiate(Tips.DetailObj) as GameObject;

                if (childObj == null)
                {
                    continue;
                }

                childObj.SetActive(true);

                UILabel label = childObj.GetComponentInChildren<UILabel>();
                if (label == null)
                {
                    continue;
                }
                childObj.transform.parent = Tips.DetailTable.transform;
                Tips.AddDetailObjIntoList(childObj);
                label.text = detailDataList[i];
                // Called after reparenting, so the reset applies in the table's local space.
                MiscUtilities.ResetLocalTransformation(childObj.transform);
            }

            //reset detail skill table and scroll view position
            if (Tips.DetailTable != null)
            {
                // The table is only flagged for repositioning here, so the scroll view is reset
                // once more a frame later by ResetTipsDetailSCPosition, after the table has had a
                // frame to act on the flag.
                Tips.DetailTable.repositionNow = true;
            }
        
            if (Tips.DetailSC != null)
            {
                // Stopping by name first leaves at most one pending reset.
                this.StopCoroutine("ResetTipsDetailSCPosition");
                this.StartCoroutine("ResetTipsDetailSCPosition");
            }
        
      }
      
      Tips.gameObject.SetActive(true);
      // Alpha is set to 1 so the tip appears at full opacity whatever its panel alpha was before.
      Tips.GetComponent<UIPanel>().alpha = 1f;
      
    }
    
    IEnumerator ResetTipsDetailSCPosition ()
  {
      if (Tips != null && Tips.DetailSC != null)
      {
          yield return null;
          Tips.DetailSC.ResetPosition();
          yield return null;
      }
  }
    
    void Update()
    {
        // Escape opens or closes the menu depending on its active flag; after CloseMenu the object
        // stays active until the 0.25 s fade ends.
        if (Input.GetKeyUp(KeyCode.Escape))
        {
            if (UIMenuObject.activeSelf == true)
            {
                CloseMenu();
            }
            else
            {
                OpenMenu();
            }
        }
    }

    void OnDisable()
    {
        // The save is read back from local storage each time the stage is disabled, so the next
        // OnEnable sets shouldContinue from the stored state.
        ClientData.instance.saveString = DeEncode.Decrypt(LocalFileHandler.instance.Load("RC_TacticsSave"), "ENCRYPTION_KEY_PLACEHOLDER", "ENCRYPTION_IV_PLACEHOLDER");
    }

    void OnDestroy()
    {
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }

    public void BackToBase(GameObject go)
    {
        // Confirm callback of the retreat box: it drops queued reinforcementHasArrived events,
        // closes the menu (which also unfreezes TableCreator), plays a defeat line alongside
        // backToBase, then destroys the TrashMan object if one exists.
        var sc = SceneController.GetInstance();

        if (sc.quest != null && sc.quest.events != null)
        {
            sc.quest.events.RemoveAll(e => e.eventID.Equals("reinforcementHasArrived"));
        }

        CloseMenu();
        this.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.defeat));
        this.StartCoroutine(backToBase());

        if (TrashMan.instance != null && TrashMan.instance.gameObject != null)
        {
            Destroy(TrashMan.instance.gameObject);
        }
    }

    /// <summary>
    /// Cancel callback of the retreat box; it takes no action.
    /// </summary>
    public void DoNotExit(GameObject go)
    {
    }

    public void Exit()
    {
        // TableCreator is frozen while the retreat question is shown; the confirm path unfreezes
        // it through CloseMenu.
        TableCreator.Freeze(true);
        MsgBox.Show(Caption.Get("RetreatTitle"),
                     Caption.Get("RetreatMsg"),
                         new MessageBox.Callback(BackToBase),
                             new MessageBox.Callback(DoNotExit));
    }

    public void OpenMenu()
    {
        TableCreator.Freeze(true);
        SystemSFX.GetInstance().Play("SFX/System/tip");

        //init to close state
        uiMenuPanel.alpha = 0;
        // The menu is reset to its closed state (transparent, scale 0, at uiMenuClosePos) before
        // it is activated, so each opening starts from the same place. Over 0.5 s the alpha then
        // rises linearly to 1 while the child grows to full size and slides to uiMenuOpenPos.
        uiMenuChildPanel.transform.localScale = new Vector3(0, 0, 0);
        uiMenuChildPanel.transform.localPosition = uiMenuClosePos;

        UIMenuObject.SetActive(true);

        TweenParms tp1 = new TweenParms();
        tp1.Ease(EaseType.Linear);
        tp1.Prop("alpha", 1f);

        TweenParms tp2 = new TweenParms();
        tp2.Ease(EaseType.EaseOutQuint);
        tp2.Prop("localScale", new Vector3(1, 1, 1));
        tp2.Prop("localPosition", uiMenuOpenPos);

        HOTween.To(uiMenuPanel, 0.5f, tp1);
        HOTween.To(uiMenuChildPanel.transform, 0.5f, tp2);
    }

    public void CloseMenu()
    {
        TableCreator.Freeze(false);
        SystemSFX.GetInstance().Play("SFX/System/cancel");

        TweenParms tp1 = new TweenParms();
        tp1.Ease(EaseType.Linear);
        tp1.Prop("alpha", 0f);

        TweenParms tp2 = new TweenParms();
        tp2.Ease(EaseType.EaseOutQuint);
        tp2.Prop("localScale", new Vector3(0, 0, 0));
        tp2.Prop("localPosition", uiMenuClosePos);

        // When the fade ends, the menu is deactivated and its alpha is restored to 1, and the
        // child is put back at full scale at the closed position; OpenMenu resets both again
        // before its next tween.
        tp1.OnComplete(() =>
        {
            UIMenuObject.SetActive(false);
            uiMenuPanel.alpha = 1;
        });

        tp2.OnComplete(() =>
        {
            uiMenuChildPanel.transform.localScale = new Vector3(1, 1, 1);
            uiMenuChildPanel.transform.localPosition = uiMenuClosePos;
        });

        HOTween.To(uiMenuPanel, 0.25f, tp1);
        HOTween.To(uiMenuChildPanel.transform, 0.25f, tp2);
    }

    public void OpenBuffRelation()
    {
        TableCreator.Freeze(true);
        SystemSFX.GetInstance().Play("SFX/System/tip");

        // The alpha is not reset before this 0.3 s fade-in, so the fade starts from the panel's
        // current alpha, which is 0 after CloseBuffRelation.
        uiBuffRelationPanel.gameObject.SetActive(true);

        TweenParms tp = new TweenParms();
        tp.Prop("alpha", 1f);
        tp.Ease(EaseType.EaseInOutExpo);
        HOTween.To(uiBuffRelationPanel, 0.3f, tp);
    }

    public void CloseBuffRelation()
    {
        TableCreator.Freeze(false);
        SystemSFX.GetInstance().Play("SFX/System/cancel");

        TweenParms tp = new TweenParms();
        tp.Prop("alpha", 0f);
        tp.Ease(EaseType.EaseInOutExpo);

        tp.OnComplete(() =>
        {
            uiBuffRelationPanel.gameObject.SetActive(false);

        });

        HOTween.To(uiBuffRelationPanel, 0.3f, tp);
    }

    /// <summary>
    /// Both buff view entry points share OpenBuffView's fade-in and then tell BuffViewPanel which
    /// view to fill.
    /// </summary>
    public void OpenUnitBuffView()
    {
        OpenBuffView();
        UIBuffViewObject.GetComponent<BuffViewPanel>().OpenUnitBuffView();
    }

    public void OpenTotalBuffView()
    {
        OpenBuffView();
        UIBuffViewObject.GetComponent<BuffViewPanel>().OpenTotalBuffView();
    }

    void GoBaseScene()
    {
        Application.LoadLevel("UISystem");
    }

    void OpenBuffView()
    {
        TableCreator.Freeze(true);
        SystemSFX.GetInstance().Play("SFX/System/tip");

        // Alpha goes to 0 before activation, then fades linearly to 1 in 0.2 s; CloseBuffView
        // fades out in 0.25 s and restores alpha 1 after deactivating.
        uiBuffViewPanel.alpha = 0;
        UIBuffViewObject.SetActive(true);

        TweenParms tp = new TweenParms();
        tp.Prop("alpha", 1f);
        tp.Ease(EaseType.Linear);
        HOTween.To(uiBuffViewPanel, 0.2f, tp);
    }

    public void CloseBuffView()
    {
        TableCreator.Freeze(false);
        SystemSFX.GetInstance().Play("SFX/System/cancel");

        TweenParms tp = new TweenParms();
        tp = new TweenParms();
        tp.Prop("alpha", 0f);
        tp.Ease(EaseType.Linear);

        tp.OnComplete(() =>
        {
            UIBuffViewObject.SetActive(false);
            uiBuffViewPanel.alpha = 1;
        });

        HOTween.To(uiBuffViewPanel, 0.25f, tp);
    }

    IEnumerator backToBase()
    {
        var sc = SceneController.GetInstance();
        // In the tutorial no result is reported: events are cleared, the screen fades out, the
        // area's quests are reloaded and the Op scene is loaded.
        if (GlobalStates.tutorial)
        {
            var e = sc.ClearEvent();
            while (e.MoveNext()) yield return e.Current;

            transition.FadeOut(false);
            yield return new WaitForSeconds(1);

            QuestObject.ForceLoadQuests(QuestPassData.AreaID);

            sc.ReleaseVFXCache();
            InitPrefab.Close();
            Application.LoadLevel("Op");
        }
        else
        {
            // eBattleEnd stays null outside guild dungeon and arena battles, so in that case the
            // loop below makes one pass that does nothing.
            IEnumerator eBattleEnd = null;

            KnightGuildDungeonResponseObject kgdro = null;
            KnightGuildArenaResponseObject kgaro = null;

            var hpList = StageClearPanel.GetAllRemainedHPList();
            var battleLog = sc.GetLogStr();

            bool retry = true;
            bool inArena = false;

            // Each pass reports the battle end again. Only the error box can set retry, so the
            // loop ends after a success or when the second button is chosen.
            while (retry)
            {
                retry = false;

                if (ClientData.instance.guildDungeon.IsInDungeonBattle())
                {
                    kgdro = new KnightGuildDungeonResponseObject();
                    // The first MoveNext runs the call's opening step right away; the rest runs
                    // after the 2 second wait below.
                    eBattleEnd = ClientData.instance.guildDungeon.BattleEnd(kgdro, hpList, battleLog);
                    eBattleEnd.MoveNext();
                }
                else if (ClientData.instance.kgArena.IsBattling())
                {
                    kgaro = new KnightGuildArenaResponseObject();
                    eBattleEnd = ClientData.instance.kgArena.GvGBattleEnd(kgaro, hpList, battleLog);
                    eBattleEnd.MoveNext();
                }

                if (eBattleEnd != null)
                {
                    yield return new WaitForSeconds(2);

                    //to show loading ...
                    while (eBattleEnd.MoveNext())
                    {
                        yield return eBattleEnd.Current;
                    }

                    // ErrorCode 101 from the dungeon or Retry from the arena sets retry, but the
                    // error box then overwrites it either way: the first button retries and the
                    // second gives up.
                    if ((kgdro != null && kgdro.ErrorCode != 0) || (kgaro != null && !kgaro.Success))
                    {
                        if ((kgdro != null && kgdro.ErrorCode == 101) || (kgaro !=null && kgaro.Retry ))
                        {
                            retry = true;
                            yield return null;
                        }
                        
                        bool waitUI = true;
                        // Only one response object is created per pass, so a null kgdro means the
                        // arena response holds the message.
                        string message = kgdro == null? kgaro.ToMessage: kgdro.ToMessage;
                        instance.MsgBox.Show(Caption.Get("Error"), message,
                            new MessageBox.Callback((go) =>
                            {
                                retry = true;
                                waitUI = false;
                            }),
                            new MessageBox.Callback((go2) =>
                            {
                                retry = false;
                                waitUI = false;
                            }));
                        
                        while (waitUI)
                        {
                            yield return null;
                        }
                    }
                    else if (kgaro != null) // we know ensured that kgaro.Success. so no need to check again
                    {
                        // inArena sends the player to GuildArena instead of the base scene once
                        // the result is committed.
                        inArena = true;
                    }
                }
            } //while;

            transition.FadeOut(false);

            // The skill atlas reference and unused assets are released, the non-unit bundles are
            // purged and a collection is forced before the result is sent.
            SkillAtlas = null;
            Resources.UnloadUnusedAssets();
            AssetManager.GetInstance().PurgeAllWithoutUnit();
            System.GC.Collect();
            QuestObject.ForceLoadQuests(QuestPassData.AreaID);

            if (ClientData.instance.UserData != null)
            {
                // The commit always reports a loss with zero opened count and zero turns, along
                // with the skills, ally, non-enemy deaths, remaining HP and battle log.
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("UID", ClientData.instance.UserData.UID);
                param.Add("openedCount", 0);
                param.Add("result", "false"); // false == lose
                param.Add("turnCount", 0);

                var str = LitJson.JsonMapper.ToJson(ClientData.instance.UserData.skills);

                param.Add("skillLog", str);
                param.Add("allyUID", QuestPassData.allyUID);
                param.Add("numNonEnemyDeath", sc.numNonEnemyDeath);

                string battleLogComp = sc.GetLogStr();
                // The log is sent GZip-compressed, behind an = prefix.
                battleLogComp = "=" + GZip.CompressString(sc.GetLogStr());

                param.Add("hpList", StageClearPanel.GetAllRemainedHPList());
                param.Add("btlog", battleLogComp);

                // Waits until Enter has finished ConsumeAP, so a retreat during stage entry still
                // commits only after the stage was confirmed.
                while (waitForAPConsume)
                {
                    yield return null;
                }

                ServerResponseObject SRO = new ServerResponseObject();
                var eee = ServerUtil.RESTCall("CommitBattleResult", param, SRO);
                while (eee.MoveNext())
                {
                    yield return eee.Current;
                }

                // Both outcomes clear the stored battle save. On failure, closing the error box
                // releases VFX and loads scene index 0; on success, GuildArena or the base scene
                // loads after 2 seconds.
                if (SRO.IsFailed)
                {
                    LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
                    yield return new WaitForSeconds(2);
                    instance.MsgBox.Show(Caption.Get("Error"), Caption.Get("error_WithCode", SRO.Result), delegate(GameObject go)
                        {
                            SceneController.GetInstance().ReleaseVFXCache();
                            InitPrefab.Close();
                            Application.LoadLevel(0);
                        }, false);
                }
                else
                {
                    LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
                    yield return new WaitForSeconds(2);

                    SceneController.GetInstance().ReleaseVFXCache();

                    if (inArena)
                    {
                        Application.LoadLevel("GuildArena");
                    }
                    else
                    {
                        GoBaseScene();
                    }

                    yield return null;
                }
            }
            else
            {
                // Without user data nothing is sent; the stage returns to the base scene after 2
                // seconds.
                yield return new WaitForSeconds(2);
                SceneController.GetInstance().ReleaseVFXCache();
                GoBaseScene();
                yield return null;
            }
        }//GlobalStates.tutorial else
    }

    IEnumerator Enter()
    {
        transition.gameObject.SetActive(true);

        // The mask starts fully opaque and is only lifted by transition.FadeIn near the end of
        // Enter.
        var mask = transition.Mask;
        mask.alpha = 1.0f;
        yield return new WaitForSeconds(0.1f);

        AssetManager.GetInstance().PurgeAllWithoutUnit();

        SceneController sc = SceneController.GetInstance();
        EnemyAI.unitIsActing = false;

        // Co-op stages take their settings from QuestPassData.multiData; other stages load the
        // quest, using the save string when continuing.
        sc.IsCoOp = QuestPassData.IsCoOp;
        if (sc.IsCoOp)
        {
            sc.AssignSettingData(QuestPassData.multiData);
            sc.raidCommSwitch.SetActive(true);

        }
        else
        {
            if (shouldContinue)
            {
                sc.LoadQuestObject(shouldContinue, ClientData.instance.saveString);
            }
            else
            {
                sc.LoadQuestObject(shouldContinue, null);
            }
            sc.raidCommSwitch.SetActive(false);
        }
        Resources.UnloadUnusedAssets();

        bool passed = false;

        // Co-op stages never count as passed, so they keep their events and show the opening menu.
        if (ClientData.instance.UserData != null && !sc.IsCoOp)
        {
            passed = ClientData.instance.UserData.QuestPassed(QuestPassData.AreaID, QuestPassData.StageID, -1);
        }

        if (passed && sc.quest != null && sc.quest.events != null)
        {	//Clean up all debug event on 2nd time
            sc.quest.events.Clear();
        }

        if (sc.IsCoOp)
        {
            var ids = sc.GetCoOpUnitIDs();
            CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadUnits(ids));
            CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadStageMode());
        }
        else
        {
            CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadStageMode());
        }
		UpdateWindowObject.Title(Caption.Get("pre_download_data"));
		UpdateWindowObject.Open(true);

        // f is a time-based bonus that grows by 0.03 every 0.1 s until it reaches 0.4, and the bar
        // shows (download progress + f) * 0.8; for example, progress 0.5 with f 0.21 gives 0.568.
        // The loop exits only once loading is done and f exceeds 0.31, which takes at least 11
        // ticks (about 1.1 s).
        float f = 0;
        while (true)
        {
            yield return new WaitForSeconds(.1f);
            if (f < 0.4f)
            {
                f += 0.03f;
            }

            float comp = AssetManager.GetInstance().GetDLProgress() + f;

            UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), comp * 0.8f);
            if (AssetManager.GetInstance().DoneLoading())
            {
                if (f > 0.31f)
                {
                    UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), 0.81f);
                    SkillAtlas = AssetManager.GetInstance().LoadTextureAtlas("extAtlas0/SkillIcon0");
                    AssetManager.GetInstance().PurgeLobbyBundles();
                    break;
                }
            }
        }

        TimeBoard.Close();

        // Co-op and playback rebuild the stage from stored stage settings, and playback also loads
        // its recorded commands. A normal stage seeds BattleLogic's random table from the clock,
        // then either continues the saved battle or sets up a fresh one.
        if (sc.IsCoOp)
        {
            sc.SetupFromStageSetting();
        }
        else if (sc.playback)
        {
            sc.SetupFromStageSetting();
            sc.LoadStageCmds();
        }
        else
        {
            System.DateTime now = System.DateTime.Now;
            // The seed is Millisecond * 10 + Second; for example, 345 ms and 12 s give 3462, so it
            // ranges from 0 to 10049.
            BattleLogic.InitRTable(now.Millisecond * 10 + now.Second, 2000);
            if (shouldContinue)
            {
                sc.ContinueStage(ClientData.instance.saveString);
            }
            else
            {
                sc.Setup();
            }
        }
        UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), 0.91f);
        sc.LookAtNext();

        yield return null;

        UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), 1.0f);
        AssetManager.GetInstance().PurgeLobbyBundles();

        yield return new WaitForSeconds(0.3f);

        // The starting status is saved only for solo battles that are not playback and have user
        // data.
        if (!sc.playback && !sc.IsCoOp && ClientData.instance.UserData != null)
        {
            sc.SaveBattleStatus();
        }

        // Recording runs call BakeStageSetting; playback runs use SetupFromStageSetting above.
        if (sc.recording)
        {
            sc.BakeStageSetting();
        }

        sc.CacheVFX();

        UpdateWindowObject.Close();
        transition.FadeIn(false, 2);

        // The camera is aimed at the map centre; for example, a 10 x 8 quest gives (5, 1, 4).
        Vector3 center = new Vector3(sc.quest.width / 2f, 1f, sc.quest.height / 2f);
        sc.MainCamera.LookAt(center, false);

        // Events checked with 0 play to the end before the menu or input appears.
        var eEvent = sc.CheckEvent(0);
        while (eEvent.MoveNext())
        {
            yield return eEvent.Current;
        }

        // On a stage not yet passed, the menu opens and closes itself after 4 s unless it was
        // already closed, and the stage waits until it is inactive.
        if (!passed)
        {
            OpenMenu();
            this.StartCoroutine(MiscUtilities.DelayedLambda0Arg(4f, new System.Action(() =>
           {
               if (UIMenuObject.activeSelf == true)
               {
                   CloseMenu();
               }
           })));

            while (UIMenuObject.activeSelf == true)
            {
                yield return null;
            }
        }

        // A stage already passed skips its story.
        sc.skipStory = passed;

        if (sc.playback)
        {
            StageInputHandler.GetInstance().ChangeState<DisabledState>();
        }
        else
        {
            StageInputHandler.GetInstance().ChangeState<InitialState>();
        }

        Popup.Init(sc.MainCamera.GetComponent<Camera>(), StageMode.instance.UIParent.GetComponent<Camera>(), 2);

        sc.StageStart();

        // ConsumeAP runs only with user data, but waitForAPConsume is cleared in both cases.
        if (ClientData.instance.UserData != null)
        {
            var e = ConsumeAP();

            while (e.MoveNext())
            {
                yield return e.Current;
            }
        }

        waitForAPConsume = false;

        sc.StartTimer();

        yield return null;

    }

    IEnumerator ConsumeAP()
    {
        ServerResponseObject SRO = new ServerResponseObject();
        Dictionary<string, object> param = new Dictionary<string, object>();

        IEnumerator e = ServerUtil.RESTCall("ConfirmCreateStage", param, SRO);
        while (e.MoveNext()) yield return e.Current;

        // Result strings that start with error are caption keys and are translated; any other
        // result is shown as is.
        string err = string.Empty;
        if (SRO.IsFailed)
        {
            if (SRO.Result.StartsWith("error"))
            {
                err = Caption.Get(SRO.Result);
            }
            else
            {
                err = SRO.Result;
            }

            // Closing this box returns to the base scene, but the guild dungeon step below still
            // runs.
            MsgBox.Show(Caption.Get("Error"), err, delegate(GameObject go1)
            {
                GoBaseScene();
            }, false);
        }
        else
        {
            Debug.LogWarning("AP consumed!");
        }

        //GuildDungeon: started battle
        if(ClientData.instance.guildDungeon.IsInDungeonBattle())
        {
            IsKnightStage = true;

            var kgro = new KnightGuildDungeonResponseObject();
            var eUpdatePlayerEndTime = ClientData.instance.guildDungeon.UpdatePlayerEndTime(kgro);
            while (eUpdatePlayerEndTime.MoveNext())
            {
                yield return eUpdatePlayerEndTime.Current;
            }

            while (!kgro.IsDone)
            { 
                yield return null;
            }
            
            if (kgro.ErrorCode == 0)
            {
                
            }
            else
            {
                MsgBox.Show(Caption.Get("Error"), kgro.ToMessage, delegate(GameObject go1)
                {
                    Application.LoadLevel("UISystem");
                }, false);
            }
        }     
        else
        {
            IsKnightStage = false;
        }
    }
}
