/*
 * Runs one grid-based tactics battle as a scene singleton. Awake stores the instance and creates
 * the unit lists; then Setup, SetupFromJSON (after LoadQuestObject) or SetupFromStageSetting
 * builds the map, props, units and chests, and StageStart opens the player's turn. Units,
 * DeadUnits and CurrentTurnDeadUnits form the shared roster that lookups, respawns, saves and the
 * AI all read, while props are kept on the MapContainer singleton. Ending the player turn starts
 * MainAI, which runs CheckEvent and AITurns for teams 1, 2 and 3, advances TurnCount, ticks buffs,
 * saves and hands control back. Update drives the time limit and auto play, and
 * CheckWinLoseCondition leads into TriggerEndGame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DeEncode = CodeStage.AntiCheat.ObscuredTypes.DeEncode;
using System;
using LitJson;//2014.11.21串接Json
using System.Linq;

public class SceneController : MonoBehaviour
{

    #region Refine
    [HideInInspector]
    public AutoCamara MainCamera;

    /// <summary>
    /// Set by the first Awake only. GetInstance returns it, and SetUnitPanelVisbility acts on its
    /// layers rather than on this. A second controller never creates its own unit and chest lists,
    /// so code that uses those lists must run on this instance.
    /// </summary>
    private static SceneController ins;

    [HideInInspector]
    public GameState gameState;

    /// <summary>
    /// Signature for a per-cell callback. SetGridCallback replaces the single stored delegate, and
    /// CallGridCallback invokes it with the cell's x and y, doing nothing while none is set.
    /// </summary>
    public delegate void GridCallbackFunc(int x, int y);
    private GridCallbackFunc GridCallback;

    [HideInInspector]
    public PanelInfomation panelInfo;

    /// <summary>
    /// Units on the field, in creation order unless RespawnUnit appends one or a restart re-sorts
    /// by initIdx. Positions in this list serve as unit indices, for example in battle info from
    /// HandleBuffPSDamage. A unit with HP at or below zero can stay listed until RemoveUnit moves
    /// it, so many lookups also test HP or activeSelf.
    /// </summary>
    [HideInInspector]
    public List<Unit> Units;
    /// <summary>
    /// Units moved here by RemoveUnit, each at most once. RespawnUnit takes them back into Units,
    /// and SaveToJSON writes them out separately.
    /// </summary>
    public List<Unit> DeadUnits;

    /// <summary>
    /// Chest markers on the board. Both placement paths track used cells, so a cell holds at most
    /// one chest, and CheckChest removes and destroys the chest on a cell when that cell is
    /// reached.
    /// </summary>
    private List<Chest> Chests;

    /// <summary>
    /// Units that died this turn and may still be animating. WaitAllDyingUnits waits until all
    /// their GameObjects are inactive before clearing the list, and WaitAllDyingUnitsNoAnim
    /// destroys them after a second instead.
    /// </summary>
    [HideInInspector]
    public List<Unit> CurrentTurnDeadUnits;

    public GameObject PopupLayer;

    public Transform BGParent;

    public GameObject UnitPanelLayer;

    private int reinforceTurn;

    [HideInInspector]
    public Unit gvEBoss;
    /// <summary>
    /// Song state. Every setup path replaces it with a fresh LiveTactics, and SaveToJSON and
    /// HandleBuffAndPassive read it.
    /// </summary>
    [HideInInspector]
    public LiveTactics AliveTactics;

    /// <summary>
    /// Morale per team, looked up by force. SetMorale keeps values within 0 to 100, and
    /// LoadQuestObject replaces the whole list with the saved one when a battle is continued.
    /// </summary>
    private List<Morale> listMorale = new List<Morale>();

    [HideInInspector]
    public QuestCondition questConditions;

    /// <summary>
    /// Filled by LoadQuestObject on the continue path and read by SetupFromJSON, which clears it at
    /// the end, so LoadQuestObject(true, ...) must succeed before SetupFromJSON is called.
    /// </summary>
    public StageSaveData loadedStageSaveData;

    [HideInInspector]
    public QuestObject quest;

    /// <summary>
    /// Copy of the account's skill id and count pairs, taken in Setup and SetupFromJSON.
    /// RestartQuest rebuilds UserData.skills from it, so skill uses spent in the battle come back
    /// on a restart.
    /// </summary>
    List<ObjectContainer> originalSkills;
    /// <summary>
    /// Slots whose turn is above zero are held here instead of being spawned. CheckEvent adds them
    /// when their turn and team come up, and SaveToJSON keeps the pending ones in the save.
    /// </summary>
    [HideInInspector]
    public List<QuestObject.UnitSlot> unitsToDeploy;

    /// <summary>
    /// Set once a borrowed ally is on the field, either restored from a save or spawned by the
    /// reinforcement event.
    /// </summary>
    [HideInInspector]
    public bool allyShowedUp;
    /// <summary>
    /// Set by CheckWinLoseCondition when the quest is decided. MainAI and AITurns stop at their
    /// checks while it is set, and SaveBattleStatus writes nothing.
    /// </summary>
    [HideInInspector]
    public bool stageEnded;
    [HideInInspector]
    public int numNonEnemyDeath;

    /// <summary>
    /// Tag stored as unitPlaceId on each GridBuff that StageStart replays, incremented once per
    /// zone. RemovePlaceBuff with a matching id removes that zone's buff from the cells.
    /// </summary>
    public int unitPlaceBuffId = 0;

    /// <summary>
    /// Forwards to the MapContainer singleton's list, so props belong to the current map, and
    /// AddUnit with isProp adds to that list rather than to Units.
    /// </summary>
    [HideInInspector]
    public List<Unit> props
    {
        get { return MapContainer.GetInstance().props; }
        set { MapContainer.GetInstance().props = value; }
    }

    /// <summary>
    /// Real-time start of the time limit. The initial -1 keeps the check in Update off until
    /// StartTimer sets a value.
    /// </summary>
    private float startTime = -1;

    /// <summary>
    /// Starts the stage's time limit. In a guild dungeon battle, the quest's limit is first
    /// overwritten with the dungeon's remaining time, and a negative limit leaves the timer off.
    /// Update then compares the elapsed real time against quest.timeLimitSec.
    /// </summary>
    public void StartTimer()
    {
        if (quest == null)
            return;

        if (ClientData.instance.guildDungeon.IsInDungeonBattle())
            quest.timeLimitSec = (int)ClientData.instance.guildDungeon.GetCurBattleLeftTime();

        if (quest.timeLimitSec < 0)
            return;

        // realtimeSinceStartup ignores Time.timeScale, so speeding up or slowing the battle does
        // not change how fast the limit runs out.
        startTime = Time.realtimeSinceStartup;
        StageMode.instance.TimeBoard.gveMode = true;
        StageMode.instance.TimeBoard.Show(string.Empty, quest.timeLimitSec, string.Empty);
    }

    /// <summary>
    /// Prefabs keyed by asset path. Awake creates the cache through PreCacheVFX. Before that,
    /// GetVFXPrefab returns null, while AddVFXCacheEntry and ReleaseVFXCache expect the cache to
    /// exist.
    /// </summary>
    private Dictionary<string, GameObject> VFXCache;

    public Transform battleThumbParent = null;
    public Transform raidCommBtnParent = null;
    public GameObject raidCommSwitch = null;

    /// <summary>
    /// Zone buffs taken from a save in SetupFromJSON. StageStart redraws them onto the grid and
    /// then sets this to null. While it is still set, SaveToJSON writes this list instead of
    /// scanning the grid.
    /// </summary>
    List<ZoneBuffObject> ContinueZoneBuff = null;

    public List<int> CutSceneHistory = new List<int>();

    public bool skipStory = false;

    #endregion

    #region AutoPlay

    /// <summary>
    /// Set by a successful unlock or restored from the stage cache on continue. autoPlay can only
    /// become true while this is set, and CanAutoPlay also reports false in co-op.
    /// </summary>
    private bool canAutoPlay = false;
    public bool CanAutoPlay { get { return canAutoPlay && !IsCoOp; } }

    /// <summary>
    /// Toggle read by Update each frame. When it is set on the player's turn and no unit, event,
    /// turn change or ending is in progress, Update starts the AutoPlay coroutine.
    /// </summary>
    public bool autoPlay = false;
    /// <summary>
    /// Guard held for the whole run of AutoPlay, so Update does not start a second run while one is
    /// moving units.
    /// </summary>
    private bool isInAutoPlay;
    public bool IsInAutoPlay { get { return isInAutoPlay; } }

    public bool autoUseSkill = false;

    /// <summary>
    /// The request is combined with canAutoPlay, so asking to turn auto play on while it is still
    /// locked leaves autoPlay false.
    /// </summary>
    public void SwitchAutoPlay(bool autoP)
    {
        autoPlay = autoP && canAutoPlay;
    }

    public void ToggleAutoPlay()
    {
        SwitchAutoPlay(!autoPlay);
    }

    public void ToggleAutoUseSkill()
    {
        autoUseSkill = !autoUseSkill;
    }

    /// <summary>
    /// Unlock path for auto play. Co-op and tutorial stop here. With no account data, auto play is
    /// unlocked locally and toggled at once. With an account and auto play still locked, a confirm
    /// box starts AutoPlayRequest. When auto play is already unlocked and account data exists,
    /// nothing happens here.
    /// </summary>
    public void UnlockAutoPlay()
    {
        if (IsCoOp || GlobalStates.tutorial)
            return;

        if (ClientData.instance.UserData == null)
        {
            canAutoPlay = true;
            SwitchAutoPlay(!autoPlay);
            AutoPlayButton.GetInstance().Check();
            return;
        }

        if (!canAutoPlay)
        {
            StageMode.instance.MsgBox.Show(Caption.Get("AutoPlayMsg_Title"), Caption.Get("AutoPlayMsg_Confirm"),
                delegate(GameObject go)
                {
                    // Stopping by name before starting by name keeps at most one AutoPlayRequest
                    // running if the confirm is pressed again. StopCoroutine with a string only
                    // affects coroutines that were started with a string.
                    StopCoroutine("AutoPlayRequest");
                    StartCoroutine("AutoPlayRequest");
                    StageMode.instance.CloseMenu();
                }
                , null);
        }
    }

    /// <summary>
    /// Asks the server to commit auto battle. It first waits for StageMode to finish its AP
    /// consumption, then runs the REST call inline. Success needs a response that has not failed
    /// and whose result does not begin with "error_". On failure, the result text is used as a
    /// caption key. The auto play button is refreshed in both cases.
    /// </summary>
    IEnumerator AutoPlayRequest()
    {
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);

        while (StageMode.instance.waitForAPConsume)
            yield return null;

        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("CommitAutoBattle", param, SRO);
        // Driving the inner enumerator by hand and yielding its Current lets the server call's own
        // waits run inside this coroutine.
        while (e.MoveNext())
            yield return e.Current;

        if (!SRO.IsFailed && !SRO.Result.StartsWith("error_"))
        {
            canAutoPlay = true;
            SwitchAutoPlay(true);

            // The local count of item id 9 goes down by one, then the quest menu's count text is
            // refreshed. Nothing changes when the user holds no such item.
            ObjectContainer scroll = ClientData.instance.UserData.items.Find(oc => oc.id == 9);
            if (scroll != null)
                scroll.num--;

            #region update UI here
            QuestMenu.instance.SetScrollNumText();
            #endregion
        }
        else
        {
            // Default caption key, used when the response carries no result text.
            string err = "error_BadRequest";
            #region error handling codes
            if (!string.IsNullOrEmpty(SRO.Result))
            {
                err = SRO.Result;
            }
            StageMode.instance.MsgBox.Show(Caption.Get("AutoPlayMsg_Title"), Caption.Get(err), null, false);
            #endregion
        }
        AutoPlayButton.GetInstance().Check();
    }

    /// <summary>
    /// Plays the player's team automatically. It is skipped when a run is already active, the game
    /// is ending, it is not the player's turn, or the game is co-op. Team 0 units that have not
    /// acted are gathered, starting from the focused unit's list position and wrapping around. Each
    /// is then driven through MoveAIUnit with input disabled, one second apart. The run stops when
    /// autoPlay is switched off, the game is ending or the turn changes.
    /// </summary>
    IEnumerator AutoPlay()
    {

        if (isInAutoPlay || gameIsEnding || gameState.CurrentTurn != 0)
            yield break;

        if (IsCoOp)
        {
            Debug.LogWarning("AutoPlay unavailable in co-op mode!");
            yield break;
        }

        isInAutoPlay = true;

        int idx = 0;

        int baseIdx = 0;

        bool driven = false;

        // Any open action menu is cancelled first, so the player's half-finished choice does not
        // linger while units are driven.
        panelInfo.actionList.Cancel();

        Unit u = sih.FocusedUnit;

        if (u != null)
        {
            baseIdx = GetUnitIndex(u);

            if (baseIdx < 0)
            {
                Debug.LogError("Unit "+u.gameObject.name+" malfunctioned!!");
            }
        }

        List<Unit> autoPlayUnits = new List<Unit>();

        // WrapInt keeps the index in range, so the scan starts at the focused unit and wraps; for
        // example, with five units and baseIdx 3 the order is 3, 4, 0, 1, 2.
        for (int i = 0; i < Units.Count; i++)
        {
            idx = MiscUtilities.WrapInt(baseIdx + i, Units.Count, 0);

            if (Units[idx].Team != 0)
                continue;

            if (!Units[idx].IsActived)
            {
                autoPlayUnits.Add(Units[idx]);
            }
        }

        // Units are checked again here because earlier moves in this loop may have killed or
        // finished them.
        for (int i = 0; i < autoPlayUnits.Count; i++)
        {
            if (autoPlayUnits[i] == null ||
                autoPlayUnits[i].IsActived ||
                (int)autoPlayUnits[i].HP <= 0)
            {
                continue; 
            }

            // Input is disabled before each move, so the player cannot act on the board while the
            // AI drives this unit.
            sih.ChangeState<DisabledState>();

            //把所有被行動的ally都切換成ForAutoPlay，用來區分一般的戰鬥及自動戰鬥
            autoPlayUnits[i].aiType = AI.AIType.ForAutoPlay;

            // Ally notes are selected for the AI before the move, the same way AITurns picks notes
            // by faction.
            AI.currentNote = AI.allyNote;

            IEnumerator e = MoveAIUnit(autoPlayUnits[i]);
            while (e.MoveNext())
                yield return null;

            yield return new WaitForSeconds(1.0f);

            // Turning auto play off ends the run after the current unit and gives input back to
            // the player.
            if (!autoPlay)
            {
                sih.ChangeState<InitialState>();
                break;
            }

            if (gameIsEnding || gameState.CurrentTurn != 0)
                break;

            // If the unit still has not acted, i is stepped back so the same unit is tried again
            // on the next pass; the check at the top of the loop skips it once it is dead or done.
            if (!autoPlayUnits[i].IsActived)
            {
                i--;
            }
        }

        yield return new WaitForSeconds(1.0f);

        // Unit.CheckEveryThing runs only when it is still the player's turn and no turn change or
        // ending has begun.
        if (gameState.CurrentTurn == 0 && !panelInfo.turnChanging && !gameIsEnding)
        {
            Unit.CheckEveryThing(null);
        }

        isInAutoPlay = false;

        yield break;
    }

    #endregion

    #region MultiPlay

    /// <summary>
    /// Derived from mode. The setter only switches mode to CoOp, so assigning false leaves the mode
    /// as it was.
    /// </summary>
    [SerializeField]
    public bool IsCoOp
    {
        get
        {
            return mode == GameMode.CoOp;
        }
        set
        {
            if (value)
                mode = GameMode.CoOp;
        }
    }
    public bool CoOpIsWaiting { get { return coOpWaiting; } }

    public bool recording;
    public bool playback;

    private int playerSN = 0;
    private int tokenHolder = 0;

    /// <summary>
    /// True from StageStart in co-op until WaitCoOpStart reports that every player has loaded.
    /// </summary>
    private bool coOpWaiting = false;

    /// <summary>
    /// Setting data for co-op and command playback, set by AssignSettingData,
    /// ParseSettingAndLoadQuest or BakeStageSetting. Methods that need it log an error and return
    /// while it is null.
    /// </summary>
    private StageSettingData stageSetting;
    /// <summary>
    /// Buffered stage commands. Recording and co-op append to it through EnqueueCommand, co-op
    /// sends and clears it, and playback reads it in order using currentCmdIndex.
    /// </summary>
    private List<StageCommand> stageCommands;
    /// <summary>
    /// The latest Move command, kept out of stageCommands until it is confirmed. A newer move
    /// replaces it, FinalizeMoveCmd appends it, and ClearMoveCmd drops it.
    /// </summary>
    private StageCommand moveCmdCache = null;
    private StageCmdExecutor cmdExecutor = null;

    [HideInInspector]
    public bool isKnockEnemy = false;

    [HideInInspector]
    public bool isClearEventEnd = false;

    /// <summary>
    /// Reports whether any unit in the 5 by 5 square around home, excluding the centre, is the
    /// NewOwner of a Popup under StageMode's UI parent. Off-map cells are skipped before GetUnit is
    /// called, and the first match returns true.
    /// </summary>
    bool isNeighborSpeak(Point home)
    {
        Unit u;
        for (int i = -2; i <= 2; i++)
        {
            for (int j = -2; j <= 2; j++)
            {
                if ((i == 0 && j == 0) || !MapContainer.GetInstance().IsValidGridPos(home.X+i, home.Y+j))
                    continue;

                u = GetUnit(home.X + i, home.Y + j);

                if (u != null)
                {
                    // The popup list is fetched again for each occupied cell, so the cost grows
                    // with the number of neighbouring units.
                    Popup[] upa = StageMode.instance.UIParent.GetComponentsInChildren<Popup>();
                    for (int pi = 0; pi < upa.Length; pi++)
                    {
                        if (upa[pi] != null && upa[pi].NewOwner == u.transform)
                            return true;
                    }
                }
            }
        }

        return false;
    }

    #endregion

    /// <summary>
    /// Shows or hides the singleton's popup layer and unit panel layer together.
    /// </summary>
    public void SetUnitPanelVisbility(bool v)
    {
        ins.PopupLayer.SetActive(v);
        ins.UnitPanelLayer.SetActive(v);
    }

    /// <summary>
    /// Position of u in Units by reference, or -1 when it is not listed, for example after
    /// RemoveUnit has moved it to DeadUnits.
    /// </summary>
    public int GetUnitIndex(Unit u)
    {
        return Units.FindIndex(unit_i => { return unit_i == u; });
    }

    /// <summary>
    /// Searches Units first, then DeadUnits only when includeDead is set. The first unit with that
    /// UniqueBattleFieldID is returned, or null when none matches.
    /// </summary>
    public Unit GetUnitFromUniqueBattleFeildID(int uid, bool includeDead = false)
    {
        Unit u;

        for (int i = 0; i < Units.Count; i++)
        {
            u = Units[i];

            if (u.UniqueBattleFieldID == uid)
            {
                return u;
            }
        }

        if (includeDead)
        {
            for (int i = 0; i < DeadUnits.Count; i++)
            {
                u = DeadUnits[i];

                if (u.UniqueBattleFieldID == uid)
                {
                    return u;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Picks a random starting index and scans forward with wrap-around, returning the first
    /// non-null unit with HP above zero and a Speaker. A unit that follows a run of non-speakers is
    /// therefore more likely to be chosen. With an empty list the loop does not run and null is
    /// returned.
    /// </summary>
    public Unit RandomSpeakingUnit()
    {
        int randIdx = UnityEngine.Random.Range(0, Units.Count);
        for (int i = 0; i < Units.Count; i++)
        {
            int idx = MiscUtilities.WrapInt((randIdx + i), Units.Count, 0);
            if (Units[idx] != null && (int)Units[idx].HP > 0 && Units[idx].Speaker != null)
            {
                return Units[idx];
            }
        }
        return null;
    }

    /// <summary>
    /// Creates the cache on first use, empties it, then loads a fixed set of prefabs. Awake calls
    /// this.
    /// </summary>
    public void PreCacheVFX()
    {
        if (VFXCache == null)
            VFXCache = new Dictionary<string, GameObject>();

        VFXCache.Clear();

        AddVFXCacheEntry("FX/GetItem");
        AddVFXCacheEntry("FX/Dead");
        AddVFXCacheEntry("FX/TeamRing");
        AddVFXCacheEntry("UI/Prefab/UnitPanel");
        AddVFXCacheEntry("FX/FX_Grid");
    }

    /// <summary>
    /// Adds the target and hit effects of every skill on every listed unit, at that skill's level.
    /// A skill's cutscene prefab is added under Cutscene/ when one is named. AddVFXCacheEntry skips
    /// empty effect names.
    /// </summary>
    public void CacheVFX()
    {
        foreach (var u in Units)
        {
            if (u == null)
                continue;

            foreach (var es in u.Skills)
            {
                AddVFXCacheEntry(es.skill.GetTargetFX((int)es.Lv));
                AddVFXCacheEntry(es.skill.GetHitFX((int)es.Lv));
                
                if (!string.IsNullOrEmpty(es.skill.cutscene))
                    AddVFXCacheEntry("Cutscene/"+es.skill.cutscene);
            }
        }
    }

    /// <summary>
    /// Returns the cached prefab, or loads and caches it. A failed load is stored as null too, so
    /// later lookups of that key return null without trying again. Requires the cache to exist,
    /// which PreCacheVFX ensures.
    /// </summary>
    GameObject AddVFXCacheEntry(string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;

        GameObject go = null;
        if (!VFXCache.TryGetValue(key, out go))
        {
            go = AssetManager.GetInstance().LoadVFX(key);

            VFXCache.Add(key, go);
        }

        return go;
    }

    /// <summary>
    /// Lookup used by spawning code. An empty key or a missing cache gives null, and a key that is
    /// not cached yet is loaded through AddVFXCacheEntry.
    /// </summary>
    public GameObject GetVFXPrefab(string keyStr)
    {
        if (string.IsNullOrEmpty(keyStr))
            return null;

        if (VFXCache == null)
            return null;

        GameObject go = null;

        if (VFXCache.TryGetValue(keyStr, out go))
            return go;

        return AddVFXCacheEntry(keyStr);
    }

    /// <summary>
    /// Empties the cache; each entry is loaded again on its next GetVFXPrefab call.
    /// </summary>
    public void ReleaseVFXCache()
    {
        VFXCache.Clear();
    }

    /// <summary>
    /// Events a unit can speak on. UnitSpeak has no case for CVAttack or none, so those produce no
    /// popup.
    /// </summary>
    public enum SpeakEvent
    {
        stage,
        CVAttack,
        beforeAttack,
        afterAttack,
        beenAttacked,
        knockEnemy,
        allyKnockEnemy,
        retreat,
        buff,
        receiveBuff,
        receiveDebuff,
        victory,
        defeat,
        mainCharacterRetreat,
        overLimitTurn,
        reachGoalPoint,
        none
    }

    /// <summary>
    /// Unit id excluded from untargeted allyKnockEnemy speech. RandomUnitSpeak resets it to -1 when
    /// the unit now acting has a different id.
    /// </summary>
    [HideInInspector]
    public int SpeakerID_BeforeAtk = -1;

    /// <summary>
    /// Shows one dialog line for speakEvent above speaker. The line comes from
    /// BattleSpeaker.GetDialog on the matching list in the speaker's dialog data, so
    /// speaker.Speaker must not be null; the callers check this. The popup title is the caption for
    /// the unit id, and nothing is shown if no line was picked.
    /// </summary>
    public IEnumerator UnitSpeak(Unit speaker, SpeakEvent speakEvent)
    {
        string SaySomething = string.Empty;
        switch (speakEvent)
        {
            case SpeakEvent.stage:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.stage);
                break;
            case SpeakEvent.beforeAttack:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.beforeAttack);
                break;
            case SpeakEvent.afterAttack:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.afterAttack);
                break;
            case SpeakEvent.beenAttacked:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.beenAttacked);
                break;
            case SpeakEvent.knockEnemy:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.knockEnemy);
                break;
            case SpeakEvent.allyKnockEnemy:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.allyKnockEnemy);
                break;
            case SpeakEvent.retreat:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.retreat);
                break;
            case SpeakEvent.buff:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.buff);
                break;
            case SpeakEvent.receiveBuff:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.receiveBuff);
                break;
            case SpeakEvent.receiveDebuff:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.receiveDebuff);
                break;
            case SpeakEvent.victory:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.victory);
                break;
            case SpeakEvent.defeat:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.defeat);
                break;
            case SpeakEvent.mainCharacterRetreat:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.mainCharacterRetreat);
                break;
            case SpeakEvent.overLimitTurn:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.overLimitTurn);
                break;
            case SpeakEvent.reachGoalPoint:
                SaySomething = BattleSpeaker.GetDialog(speaker.Speaker.DialogData.reachGoalPoint);
                // For reachGoalPoint, the line is held back until isClearEventEnd becomes true,
                // checked every 0.47 seconds.
                while (!isClearEventEnd)
                {
                    yield return new WaitForSeconds(0.47f);
                }
                break;
            default:
                SaySomething = string.Empty;
                break;
        }

        yield return new WaitForSeconds(0.01f);

        Popup.isBattleSpeaker = true;
        // Popups last 6 seconds, except retreat lines, which last 2.
        float liveSecond = 6f;
        if (speakEvent == SpeakEvent.retreat)
            liveSecond = 2f;

        // The caption key is built from the unit id; for example, unit 3001 gives "unit_3001".
        if (!string.IsNullOrEmpty(SaySomething))
            Popup.Show(Caption.Get("unit_" + speaker.UnitID.ToString()), SaySomething, speaker.transform, PopupLayer.transform, liveSecond);

        yield break;
    }

    /// <summary>
    /// Makes a random unit speak. Candidates are units with a Speaker, minus the unit in
    /// SpeakerID_BeforeAtk for untargeted allyKnockEnemy. With TargetUnitID -1, units on the team
    /// whose turn it is are preferred, and up to four random draws look for one with UnitID of at
    /// least 2000. If all four draws miss, nobody speaks. Otherwise, the first candidate with that
    /// UnitID speaks, if there is one.
    /// </summary>
    public IEnumerator RandomUnitSpeak(SpeakEvent speakEvent, int TargetUnitID = -1, int dialogIndex = -1)
    {
        List<Unit> MapUnit = new List<Unit>();

        // The stored id is kept only while it still names the unit that is acting now.
        if (gameState.CurrentUnit != null && SpeakerID_BeforeAtk != gameState.CurrentUnit.UnitID)
            SpeakerID_BeforeAtk = -1;

        for (int i = 0; i < Units.Count; i++)
        {
            if (TargetUnitID == -1 && speakEvent == SpeakEvent.allyKnockEnemy)
            {
                if (SpeakerID_BeforeAtk == Units[i].UnitID)
                    continue;
            }

            if (Units[i].Speaker != null)
                MapUnit.Add(Units[i]);
        }

        if (MapUnit.Count > 0)
        {
            int rand = UnityEngine.Random.Range(0, 100);

            int RandSpeekUnit = -1;

            if (TargetUnitID == -1)
            {
                List<int> mapUnitIdx = new List<int>();

                for (int idx = 0; idx < MapUnit.Count; idx++)
                {
                    if (MapUnit[idx].Team != gameState.CurrentTurn)
                        continue;

                    mapUnitIdx.Add(idx);
                }

                // A draw that lands on a unit id below 2000 is discarded. For example, if the only
                // same-team speaker has id 1500, all four draws miss and RandSpeekUnit ends at -1.
                for (int i = 0; i < 4; i++)
                {
                    if (mapUnitIdx.Count > 0)
                    {
                        int randIdx = UnityEngine.Random.Range(0, mapUnitIdx.Count);
                        RandSpeekUnit = mapUnitIdx[randIdx];
                    }
                    else
                        RandSpeekUnit = UnityEngine.Random.Range(0, MapUnit.Count);

                    if (MapUnit[RandSpeekUnit].UnitID >= 2000)
                        break;

                    RandSpeekUnit = -1;
                }
            }
            else
                RandSpeekUnit = MapUnit.FindIndex(uo => { return (uo.UnitID == TargetUnitID); });

            if (RandSpeekUnit >= 0 && MapUnit[RandSpeekUnit].Speaker != null)
            {
                IEnumerator e = UnitSpeak(MapUnit[RandSpeekUnit], speakEvent);
                while (e.MoveNext())
                    yield return e.Current;
            }
        }
    }

    /// <summary>
    /// Fast path used when the AI turn is skipped. After one second, the GameObjects of this turn's
    /// dead units are destroyed and the list is cleared, without waiting for death animations.
    /// </summary>
    public void WaitAllDyingUnitsNoAnim()
    {
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(1.0f, () =>
        {
            foreach (Unit u in CurrentTurnDeadUnits)
            {
                Destroy(u.gameObject);
            }
        
            CurrentTurnDeadUnits.Clear();
        }));
    }

    /// <summary>
    /// Polls every 0.01 seconds until every unit in CurrentTurnDeadUnits has an inactive
    /// GameObject, then clears the list; with an empty list it waits once and clears. A listed unit
    /// that is still active with HP above zero only triggers a warning and keeps the wait going.
    /// </summary>
    public IEnumerator WaitAllDyingUnits()
    {
        bool isOK = false;
        while (!isOK)
        {
            isOK = true;
            foreach (Unit u in CurrentTurnDeadUnits)
            {
                if (u.gameObject.activeSelf)
                {
                    isOK = false;
                    if ((int)u.HP > 0)
                        Debug.LogWarning("!!!!!!");
                }
            }
            yield return new WaitForSeconds(0.01f);
        }
        CurrentTurnDeadUnits.Clear();
    }

    public void SetUnitSelectMode(bool sw)
    {

    }

    /// <summary>
    /// Clears IsMoved and IsActived on every unit of the team so it can act again. AITurns calls
    /// this for the team that just moved, and MainAI calls it for team 0.
    /// </summary>
    public void SetTeamMemberActive(int team)
    {
        foreach (Unit u in Units)
        {
            if (u.Team != team)
                continue;

            u.IsMoved = false;
            u.IsActived = false;
        }
    }

    /// <summary>
    /// Moves u from Units to DeadUnits without adding a duplicate there, and returns whether it was
    /// in Units; null returns true. In co-op, a unit owned by a human also moves its owner UID from
    /// the live player list into the dead one.
    /// </summary>
    public bool RemoveUnit(Unit u)
    {
        if (u == null)
            return true;

        if (IsCoOp && u.ownerUID != "AI")
        {
            MultiplayController mc = MultiplayController.GetInstance();

            if (!mc.deadPlayerUIDs.Contains(u.ownerUID))
                mc.deadPlayerUIDs.Add(u.ownerUID);

            mc.playerUIDs.Remove(u.ownerUID);
        }

        if (!DeadUnits.Contains(u))
            DeadUnits.Add(u);

        return Units.Remove(u);
    }

    public bool RemoveProp(Unit p)
    {
        return props.Remove(p);
    }

    /// <summary>
    /// Works in two modes over every grid cell. With -1, each grid buff loses one turn and is
    /// removed at zero or below, hiding the object on a centre cell; for example, buffTurn 1
    /// becomes 0 and is removed. With an id, the first buff on each cell tagged with that
    /// unitPlaceId is removed. Afterwards, the unit standing on each cell rechecks its place buffs.
    /// </summary>
    public void RemovePlaceBuff(int UnitPlaceBuffId = -1)
    {
        MapContainer mc = MapContainer.GetInstance();

        if (mc != null && mc.Grids != null)
        {
            Grid g;

            Grid[,] gs = mc.Grids;
            int xLen = gs.GetLength(0);
            int yLen = gs.GetLength(1);

            for (int xi = 0; xi < xLen; xi++)
            {
                for (int yi = 0; yi < yLen; yi++)
                {
                    g = gs[xi, yi];

                    if (g != null)
                    {
                        for (int bi = 0; bi < g.GridBuffs.Count; bi++)
                        {
                            if (UnitPlaceBuffId == -1)
                            {
                                g.GridBuffs[bi].buffTurn--;
                                if (g.GridBuffs[bi].buffTurn <= 0)
                                {
                                    if (g.GridBuffs[bi].isCenter)
                                        g.GridBuffs[bi].obj.SetActive(false);

                                    // bi is stepped back after RemoveAt, so the buff that shifted
                                    // into this slot is not skipped.
                                    g.GridBuffs.RemoveAt(bi);
                                    bi--;
                                }
                            }
                            else
                            {
                                if (g.GridBuffs[bi].unitPlaceId == UnitPlaceBuffId)
                                {
                                    if (g.GridBuffs[bi].isCenter)
                                        g.GridBuffs[bi].obj.SetActive(false);

                                    g.GridBuffs.RemoveAt(bi);
                                    // The search on this cell stops after the first buff with the
                                    // matching id is removed.
                                    break;
                                }
                            }
                        }
                    }

                    Unit u = GetUnit(g.pos);
                    if (u == null)
                        continue;

                    u.CheckPlaceBuff();
                }
            }
        }
    }

    /// <summary>
    /// Convenience overload of GetUnit(Point).
    /// </summary>
    public Unit GetUnit(int X, int Y)
    {
        return GetUnit(new Point(X, Y));
    }

    /// <summary>
    /// Returns the first active unit with HP above zero whose footprint covers p. The test compares
    /// AbsMax of the offset from the unit's gridPos with size / 2 in integer division, so size 1
    /// and size 2 both give a limit of 0, while size 3 gives 1. Dead or hidden units never block a
    /// cell here.
    /// </summary>
    public Unit GetUnit(Point p)
    {
        foreach (Unit u in Units)
        {
            if (u.gameObject.activeSelf == false || (int)u.HP <= 0)
                continue;

            if ((u.gridPos - p).AbsMax <= u.size / 2)
                return u;
        }

        return null;
    }

    /// <summary>
    /// Returns the morale of the first entry for team, or 0 when the team has no entry.
    /// </summary>
    public int GetMorale(int team)
    {
        foreach (Morale morale in listMorale)
        {
            if (morale.force == team)
            {
                return morale.morale;
            }
        }
        return 0;
    }

    /// <summary>
    /// Sets morale for team, clamped to 0..100. Every entry with that force is updated, or a new
    /// entry is added when none exists; for example, a current 95 plus a passive's 10 is stored as
    /// 100.
    /// </summary>
    public void SetMorale(int team, int value)
    {
        bool hasSetMorale = false;

        foreach (Morale morale in listMorale)
        {
            if (morale.force == team)
            {
                morale.morale = value;
                if (morale.morale > 100)
                    morale.morale = 100;

                if (morale.morale < 0)
                    morale.morale = 0;

                hasSetMorale = true;
            }
        }

        if (!hasSetMorale)
        {
            Morale tempMorale = new Morale();
            tempMorale.force = team;
            tempMorale.morale = value;
            if (tempMorale.morale > 100)
                tempMorale.morale = 100;

            if (tempMorale.morale < 0)
                tempMorale.morale = 0;

            listMorale.Add(tempMorale); 
        }
    }

    /// <summary>
    /// Bounds-checked index into Units; an index out of range gives null.
    /// </summary>
    public Unit GetUnitWithIdx(int idx)
    {
        if (idx < 0 || idx >= Units.Count)
            return null;

        return Units[idx];
    }

    /// <summary>
    /// Finds a listed unit by initIdx. AddUnit numbers non-prop units from 1 with a pre-incremented
    /// counter, and negative values are rejected early.
    /// </summary>
    public Unit GetUnitWithInitIdx(int iIdx)
    {
        if (iIdx < 0)
            return null;

        return Units.Find(delegate(Unit u)
            {
                return u.initIdx == iIdx;
            });
    }

    /// <summary>
    /// Same lookup over DeadUnits. EnqueueCommand falls back to it when the acting unit has already
    /// died.
    /// </summary>
    public Unit GetDeadUnitWithInitIdx(int iIdx)
    {
        if (iIdx < 0)
            return null;

        return DeadUnits.Find(delegate(Unit u)
            {
                return u.initIdx == iIdx;
            });
    }

    /// <summary>
    /// Finds the nearest free, standable cell around p by Manhattan distance. Rings run from minRad
    /// to maxRad, or to width plus height when maxRad is 0 or less. On ring r, c goes from 0 to r
    /// and the offsets p±(c, r−c) are tried, then the mirrored p±(−c, r−c) when both parts are
    /// non-zero. For r = 1 the order is (0,1), (0,-1), (1,0), (-1,0). An invalid p, or no free
    /// cell, gives null.
    /// </summary>
    public Grid GetVacantCellAroundPos(Point p, int maxRad = -1, int minRad = 0)
    {
        MapContainer mc = MapContainer.GetInstance();

        if (mc == null || !mc.IsValidGridPos(p))
            return null;

        // The min and max check only applies when an upper radius is given; with maxRad -1, any
        // minRad is accepted.
        if (maxRad != -1 && minRad > maxRad)
        {
            Debug.LogWarning("min:" + minRad + ", max:" + maxRad);
            return null;
        }

        // With minRad 0 the centre is tried first. When the centre is occupied, the r = 0 pass
        // adds nothing, since that offset is skipped below.
        if (minRad == 0 && GetUnit(p) == null && mc.IsStandable(p))
        {
            return mc.GetGrid(p);
        }

        Point adjust = p;
        Point temp;
        temp = new Point();

        // Width plus height is larger than any Manhattan distance on the map, so the default
        // search covers every cell.
        int maxSquareExpandLength = (maxRad <= 0) ? (mc.Grids.GetLength(0) + mc.Grids.GetLength(1)) : maxRad;
        for (int r = minRad; r <= maxSquareExpandLength; r++)
        {
            for (int c = 0; c <= r; c++)
            {
                if (r == 0 && c == 0)
                    continue;

                temp.X = c;
                temp.Y = (r - c);

                adjust = p + temp;
                if (GetUnit(adjust) == null && mc.IsStandable(adjust))
                    return mc.GetGrid(adjust);

                adjust = p - temp;
                if (GetUnit(adjust) == null && mc.IsStandable(adjust))
                    return mc.GetGrid(adjust);

                // When one component is zero, the mirrored pair would repeat cells already tried,
                // so it is skipped.
                if (temp.X == 0 || temp.Y == 0)
                    continue;

                temp.X = temp.X * -1;

                adjust = p + temp;
                if (GetUnit(adjust) == null && mc.IsStandable(adjust))
                    return mc.GetGrid(adjust);

                adjust = p - temp;
                if (GetUnit(adjust) == null && mc.IsStandable(adjust))
                    return mc.GetGrid(adjust);
            }
        }

        return null;
    }

    /// <summary>
    /// Brings a unit back from DeadUnits; any other unit is ignored. HP is refilled, the object and
    /// panel are reactivated, materials are restored from the unit's caches, and the unit moves to
    /// the nearest free cell around lastGridPos. It is then appended to Units, dropped from both
    /// dead lists and has its thumbnail enabled. In co-op, a human owner's UID goes back to the
    /// live player list.
    /// </summary>
    public void RespawnUnit(Unit u)
    {
        if (u == null || !DeadUnits.Contains(u))
            return;

        u.HP = u.MaxHP;

        u.gameObject.SetActive(true);

        // When the unit has no panel, HP is set again a tenth of a second later through
        // CoroutineHub.
        if (u.panel != null)
            u.panel.gameObject.SetActive(true);
        else
            CoroutineHub.GetInstance().StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.1f, () =>
            {
                u.HP = u.MaxHP;
            }));

        u.PlayAnimation("Idle", 0.3f);

        // Cached materials are matched to renderers by index, so each cache must follow the order
        // that GetComponentsInChildren returns.
        if (u.meshMatCaches != null && u.meshMatCaches.Count > 0)
        {
            MeshRenderer[] mr = u.GetComponentsInChildren<MeshRenderer>();

            for (int i = 0; i < mr.Length; i++)
            {
                mr[i].material = u.meshMatCaches[i];
            }
        }
        if (u.skinMeshMatCaches != null && u.skinMeshMatCaches.Count > 0)
        {
            SkinnedMeshRenderer[] smr = u.GetComponentsInChildren<SkinnedMeshRenderer>();

            for (int i = 0; i < smr.Length; i++)
            {
                smr[i].material = u.skinMeshMatCaches[i];
            }
        }

        Grid vacantCell;

        // If no free cell is found, the unit stays at its current position.
        vacantCell = GetVacantCellAroundPos(u.lastGridPos, -1, 0);

        if (vacantCell != null)
        {
            u.SetPosition(vacantCell.pos);
            u.lastGridPos = vacantCell.pos;
        }

        u.IsActived = false;
        // Appending changes the unit's place in Units; RestartQuest and RestartCoOpGame sort by
        // initIdx afterwards to restore creation order.
        Units.Add(u);
        DeadUnits.Remove(u);
        CurrentTurnDeadUnits.Remove(u);

        BattleThumbnail.Enable(u);

        if (IsCoOp && u.ownerUID != "AI")
        {
            MultiplayController mc = MultiplayController.GetInstance();
            mc.deadPlayerUIDs.Remove(u.ownerUID);
            mc.playerUIDs.Add(u.ownerUID);
        }
    }

    /// <summary>
    /// Respawns the unit that was added to DeadUnits most recently; nothing happens when the list
    /// is empty.
    /// </summary>
    public void TestRespawnLastVictim()
    {
        if (DeadUnits.Count == 0)
            return;

        Unit u = DeadUnits[DeadUnits.Count - 1];

        RespawnUnit(u);
    }

    /// <summary>
    /// When no dead unit has that initIdx, null is passed on and RespawnUnit ignores it.
    /// </summary>
    public void RespawnUnitByInitIdx(int iIdx)
    {
        Unit u = DeadUnits.Find(unit => { return unit.initIdx == iIdx; });

        RespawnUnit(u);
    }

    /// <summary>
    /// Finds an active unit whose start-of-turn position, lastGridPos, equals p. A unit that has
    /// moved this turn but not yet finished acting is skipped, so the result is a unit that has
    /// already acted or has not moved.
    /// </summary>
    public Unit GetUnitForCombo(Point p)
    {
        foreach (Unit u in Units)
        {
            if (u.lastGridPos.Equal(p) && u.gameObject.activeSelf)
            {
                if (!u.IsActived && u.lastGridPos != u.gridPos)
                    continue;

                return u;
            }
        }

        return null;
    }

    /// <summary>
    /// Predicate for GetUnitWithCondition, called once per listed unit in list order.
    /// </summary>
    public delegate bool UnitSearchFilter(Unit u);

    /// <summary>
    /// Get the first Unit found which satisfied the condition.
    /// </summary>
    /// <param name="filter"></param>
    /// <returns> a Unit object or null if not found. </returns>
    public Unit GetUnitWithCondition(UnitSearchFilter filter)
    {
        // Units is scanned in list order, so with several matches the earliest listed unit is
        // returned.
        foreach (Unit u in Units)
        {
            if (filter(u))
                return u;
        }
        return null;
    }

    // 0 - no, 1 - unit, 2 - PropGrid, 3 - wall, 4 - raised, 5 - unstandable
    public int WillCollide(Point p, Unit u)
    {
        // Tests whether u could stand at p and returns the code of the first failing check, in the
        // order units, props, then map cells. A size-1 unit only checks the single cell p. Larger
        // units are checked over the 3 by 3 square around p. Any other listed unit or prop whose
        // gridPos lies within one cell of p collides. Every cell of that square must then be on
        // the map, not an obstacle, and at the same height as u's own gridPos.
        if (u == null)
            return 0;

        Unit checkUnit;

        if (u.size == 1) // for unit who size is 1
        {
            checkUnit = GetUnit(p);
            if (checkUnit != null && checkUnit != u)
                return 1;

            if (GetProp(p) != null)
                return 2;

            return 0;
        }

        //target is floor, and the target's size is big than 1
        float unitHeight = MapContainer.GetInstance().GetGridHeight(u.gridPos);

        // The height reference comes from u.gridPos, not p. AddUnit sets gridPos to the target
        // cell before calling, so there the two are the same.
        Point checkPoint;
      
        // This pass does not test HP or activeSelf, unlike GetUnit, so any listed unit counts.
        for (int ui = 0; ui < Units.Count; ui++)
        {
            if (Units[ui] == null || Units[ui] == u)
                continue;

            checkPoint = p - Units[ui].gridPos;
            if (Math.Abs(checkPoint.X) <= 1 && Math.Abs(checkPoint.Y) <= 1)
                return 1;
        }

        for (int pj = 0; pj < props.Count; pj++)
        {
            if (props[pj] == null)
                continue;

            checkPoint = p - props[pj].gridPos;
            if (Math.Abs(checkPoint.X) <= 1 && Math.Abs(checkPoint.Y) <= 1)
                return 2;
        }

        for (int i = -1; i <= 1; i++)
        {
            for (int j = -1; j <= 1; j++)
            {
                checkPoint = p;
                checkPoint.X += i;
                checkPoint.Y += j;

                if (!MapContainer.GetInstance().IsValidGridPos(checkPoint))
                    return 5;

                if (MapContainer.GetInstance().IsObstacle(checkPoint))
                    return 3;

                if (unitHeight != MapContainer.GetInstance().GetGridHeight(checkPoint))
                    return 4;
            }
        }

        return 0;
    }

    /// <summary>
    /// True when any cell within size / 2 of p differs in height from p by more than 0.2; for size
    /// 3 that is the 3 by 3 square. Units of size 1 always give false.
    /// </summary>
    public bool WillCollideWithFloor(Point p, Unit u)
    {
        bool ret = false;

        if (u.size > 1)
        {
            int range = u.size / 2;

            for (int i = -range; i <= range; i++)
            {
                for (int j = -range; j <= range; j++)
                {
                    if (Mathf.Abs(MapContainer.GetInstance().GetGridHeight(p.X, p.Y) - MapContainer.GetInstance().GetGridHeight(p.X + i, p.Y + j)) > 0.2f)
                    {
                        ret = true;
                    }
                }
            }
        }

        return ret;
    }


    public Unit GetProp(int X, int Y)
    {
        return GetProp(new Point(X, Y));
    }

    /// <summary>
    /// Returns the prop whose gridPos equals pos exactly; props are not given a footprint here.
    /// </summary>
    public Unit GetProp(Point pos)
    {
        if (props != null)
        {
            foreach (Unit p in props)
            {
                if (p.gridPos.Equal(pos))
                    return p;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first listed unit with the given UnitID, whatever its HP.
    /// </summary>
    public Unit GetUnitWithID(int id)
    {
        foreach (Unit u in Units)
        {
            if (u.UnitID == id)
                return u;
        }

        return null;
    }

    /// <summary>
    /// Maps a grid cell to world space with X as x, Y as z and the cell's Height as y. Off-map
    /// cells give (-100, -100, -100) as a marker.
    /// </summary>
    public Vector3 GetCell3DPos(Point cellPos)
    {
        if (!MapContainer.GetInstance().IsValidGridPos(cellPos))
            return new Vector3(-100f, -100f, -100f);

        return new Vector3(cellPos.X, MapContainer.GetInstance().Grids[cellPos.X, cellPos.Y].Height, cellPos.Y);
    }

    /// <summary>
    /// Same mapping, but the y value comes from MapContainer.GetGridHeight instead of the cell's
    /// Height field.
    /// </summary>
    public Vector3 GetCell3DPosWithProps(Point cellPos)
    {
        if (!MapContainer.GetInstance().IsValidGridPos(cellPos))
            return new Vector3(-100f, -100f, -100f);

        return new Vector3(cellPos.X, MapContainer.GetInstance().GetGridHeight(cellPos), cellPos.Y);
    }

    /// <summary>
    /// Moves u onto cellPos. Nothing happens when that grid entry is null or another unit's
    /// footprint already covers the cell.
    /// </summary>
    public void SetUnitGridPos(Unit u, Point cellPos)
    {
        Grid g = MapContainer.GetInstance().Grids[cellPos.X, cellPos.Y];
        if (g == null)
            return;

        Unit alreadyExisted = GetUnit(cellPos);
        if (alreadyExisted != null && u != alreadyExisted)
            return;

        u.transform.position = GetCell3DPosWithProps(cellPos);
        u.gridPos = cellPos;
    }

    /// <summary>
    /// Spawns the unit for a quest slot. Option 1 first shifts the position to the nearest free
    /// cell, as CheckEvent does for deferred units. The level comes from the slot's per-difficulty
    /// levels, then the quest's, then quest.levels[0]; for example, at difficulty 2 with slot
    /// levels of length 2, the quest list is used. Team 0 units are owned by the player's UID and
    /// others by "AI". Slot overrides are applied last.
    /// </summary>
    public Unit AddUnit(QuestObject.UnitSlot us, int option)
    {

        Point adjustedGridPos = new Point(us.x, us.y);
        Grid vacantCell;

        if (option == 1)
        {
            vacantCell = null;
            vacantCell = GetVacantCellAroundPos(adjustedGridPos, -1, 0);
            adjustedGridPos = vacantCell.pos;
        }

        Unit u = AddUnit(us.id, adjustedGridPos.X, adjustedGridPos.Y, us.dir, us.team, us.ad, false, us.wo);

        int LV = 1;

        if (us.levels != null && QuestPassData.difficulty < us.levels.Length)
            LV = us.levels[QuestPassData.difficulty];
        else if (quest.levels != null && QuestPassData.difficulty < quest.levels.Count)
            LV = quest.levels[QuestPassData.difficulty];
        else
            LV = quest.levels[0];

        u.Lv = LV;
        u.aiType = (AI.AIType)us.aiType;
        u.SetAIRandom(us.aiRandom);

        if (u.Team == 0)
            u.ownerUID = ClientData.instance.UserData.UID;
        else
            u.ownerUID = "AI";

        OverrideUnitStuffs(u, us, QuestPassData.difficulty);

        return u;
    }

    /// <summary>
    /// Creates a unit or prop from its data id at (X, Y). It returns null when the data id is
    /// unknown or the grid cell is null, and for a prop also when its model fails to load; a unit
    /// whose model fails falls back to a fixed prefab path. The instance is configured, registered
    /// and enabled, then added to the CV manager's list.
    /// </summary>
    public Unit AddUnit(int id, int X, int Y, int Front, int Team, AvatarObject avatarData = null, bool isProp = false, WeaponObject wo = null)
    {
        UnitDataObject udo;
        udo = isProp ? ClientData.GetPropData(id) : ClientData.GetUnitData(id);

        if (udo == null)
        {
            Debug.Log("invalid model id " + id);
            return null;
        }

        if (MapContainer.GetInstance().Grids[X, Y] == null)
        {
            return null;
        }

        string unitPath = udo.GetModelPath();

        // Prop models are themed: the path is built under Tiles/<theme>/Object/ using the quest's
        // theme.
        if (isProp)
            unitPath = "Tiles/" + quest.theme + "/Object/" + unitPath;

        UnityEngine.Object uObj = AssetManager.GetInstance().LoadAsset(unitPath);

        if (uObj == null)
        {
            Debug.LogWarning("invalid model path " + unitPath);

            if (!isProp)
                unitPath = "Unit/3003.prefab";
            else
                return null;

            uObj = AssetManager.GetInstance().LoadAsset(unitPath);
        }

        GameObject obj = Instantiate(uObj, Vector3.zero, Quaternion.identity) as GameObject;

        if (obj == null)
        {
            StageMode.instance.MsgBox.Show("錯誤", Caption.GetUnitName(id) + " 有點奇怪", delegate(GameObject go1)
            {
                Application.LoadLevel("UISystem");
            }, false);
        }

        // The object is kept inactive while its Unit fields, position and look are set, and is
        // enabled again just before it is added to the CV manager.
        obj.SetActive(false);
        Unit script = obj.GetComponent<Unit>();
        if (script == null)
            script = obj.AddComponent<Unit>();
        script.UnitID = id;
        script.gridPos = new Point(X, Y);
        script.lastGridPos = script.gridPos;
        script.Team = Team;
        script.Weapon = wo;

        if (udo != null)
            script.size = udo.size;
        else
            script.size = 1;

        // Both placement checks only log; the unit is still placed where asked.
        if (script.size > 1 && WillCollideWithFloor(new Point(X, Y), script))
        {
            Debug.LogError("[Floor] (" + script.name + ") is too big to place.");
        }

        if (WillCollide(new Point(X, Y), script) != 0)
        {
            Debug.LogError("[Unit ] (" + script.name + ") or unit's neighbor is too big to place.");
        }

        Vector3 v = new Vector3(X, MapContainer.GetInstance().GetGridHeight(X, Y), Y);
        obj.transform.position = v;
        script.isProp = isProp;

        // Props go to the map's props list. Units go to Units and get the next initIdx; Setup,
        // SetupFromStageSetting and SetupTestStage reset the counter so numbering starts at 1.
        if (isProp)
        {
            script.Height = udo.Height;
            props.Add(script);
        }
        else
        {
            script.initIdx = ++unitHeadCount;
            Units.Add(script);
        }

        float magn = 1.15f;
        // Every unit and prop is scaled to 1.15 times its prefab's scale.
        script.transform.localScale = script.transform.localScale * magn;

        AvatarConfig AC = obj.GetComponent<AvatarConfig>();
        if (AC != null && !isProp)
        {
            // A main unit's look is rebuilt from the passed avatar, or from the local player's
            // avatar when none is passed.
            if (UnitDataObject.IsMyMainUnit(id))
            {
                CharactorGen cg = new CharactorGen();
                if (avatarData == null)
                    avatarData = ClientData.instance.AvatarData;

                cg.HairID = avatarData.hairID;
                cg.FaceID = avatarData.faceID;
                cg.HairColorID = avatarData.hairColorID;
                cg.EyesColorID = avatarData.eyesColorID;
                cg.SkinColorID = avatarData.skinColorID;

                CharactorGen.MyUnitRefresh(script.gameObject, cg);
            }
            AC.Refresh();
            AC.SetGlobalLighting(1.0f);
        }

        if (isProp)
        {
            // Props get an absolute euler rotation with X at 270 and the direction on Z, while
            // units are turned about Y relative to their prefab rotation.
            script.transform.localEulerAngles = new Vector3(270, 0, RotationFromDir(Front));
        }
        else
            script.transform.Rotate(0, RotationFromDir(Front), 0);

        obj.SetActive(true);

        CVManager.GetInstance().AddUnitToCVList(script);

        return script;
    }

    // HACK: see overrideUnitStuff
    private bool GetSkillParams(int[] skillparams, int diff, out int id, out int count, out int lv)
    {
        // Reads one skill entry for difficulty diff from a flat array of id, count and level
        // triples, where index diff*3 holds the id. For example, difficulty 1 in a six-entry array
        // reads indices 3, 4 and 5. When the array is null, empty or too short, false is returned
        // with id 0, count -2 and level 0.
        id = 0;
        lv = 0;
        count = -2;

        int idx = diff * 3;
        if (skillparams == null || skillparams.Length == 0 || idx + 2 >= skillparams.Length)
            return false;

        id = skillparams[idx];
        count = skillparams[idx + 1];
        lv = skillparams[idx + 2];

        return true;
    }

    /// <summary>
    /// Applies a quest slot's per-difficulty overrides to a newly added unit: up to three extra
    /// skills (each also sets bit 1 of miscFlag), a fixed HP, the name and avatar overrides, and
    /// stat overrides. A null unit or slot leaves the unit untouched.
    /// </summary>
    public void OverrideUnitStuffs(Unit u, QuestObject.UnitSlot us, int diffIdx)
    {
        if (u == null || us == null)
            return;

        int id, lv, cnt;

        //HACK: to add custom skills
        if (GetSkillParams(us.skill1, diffIdx, out id, out cnt, out lv))
        {
            u.Skills.Add(new Unit.EquipSkill(id, cnt, lv));
            u.miscFlag |= 1;
        }
        if (GetSkillParams(us.skill2, diffIdx, out id, out cnt, out lv))
        {
            u.Skills.Add(new Unit.EquipSkill(id, cnt, lv));
            u.miscFlag |= 1;
        }
        if (GetSkillParams(us.skill3, diffIdx, out id, out cnt, out lv))
        {
            u.Skills.Add(new Unit.EquipSkill(id, cnt, lv));
            u.miscFlag |= 1;
        }

        // HP is only overridden when the slot lists a value for this difficulty.
        if (us.hp != null && us.hp.Length > diffIdx)
            u.HP = us.hp[diffIdx];

        u.nameOverride = us.name;

        u.aoOverride = us.ad;

        if (us.ud != null && us.ud.Length > diffIdx)
        {
            u.udOverride = us.ud[diffIdx];
            // The stat overrides are stored as a delegate on the unit rather than applied now. The
            // delegate reads us.ud[diffIdx] when it runs, and each field set to -1 keeps the
            // unit's own value.
            u.postInitAction = delegate(Unit unit)
            {
                if (us.ud[diffIdx].maxHP != -1)
                    unit.MaxHP = us.ud[diffIdx].maxHP;
                if (us.ud[diffIdx].mov != -1)
                    unit.MOV = us.ud[diffIdx].mov;
                if (us.ud[diffIdx].atk != -1)
                    unit.Attack = us.ud[diffIdx].atk;
                if (us.ud[diffIdx].def != -1)
                    unit.Deffence = us.ud[diffIdx].def;
                if (us.ud[diffIdx].magPow != -1)
                    unit.MagicPower = us.ud[diffIdx].magPow;

                if (us.ud[diffIdx].dodge != -1)
                    unit.Dodge = us.ud[diffIdx].dodge;
                if (us.ud[diffIdx].hitR != -1)
                    unit.HitRate = us.ud[diffIdx].hitR;
                if (us.ud[diffIdx].crit != -1)
                    unit.Critical = us.ud[diffIdx].crit;
                if (us.ud[diffIdx].block != -1)
                    unit.Block = us.ud[diffIdx].block;
                if (us.ud[diffIdx].counter != -1)
                    unit.CounterAtk = us.ud[diffIdx].counter;

                if (us.ud[diffIdx].pSkill != -1)
                    unit.passiveSkills = PassiveSkill.GetPassive(us.ud[diffIdx].pSkill);
            };
        }
    }

    /// <summary>
    /// Turns a rotation into a direction index by taking the first table entry within 15 degrees of
    /// the yaw; for example, a yaw of 90 gives 2 and 135 gives 1. No match gives -1.
    /// </summary>
    public static int DirFromRotation(Quaternion r)
    {
        float[] dirMapping = { -45, 135, 90, 45, -180, -45, 0, -135, -90};

        float euler = r.eulerAngles.y;
        int result = -1;
        for (int i = 0; i < dirMapping.Length; i++)
        {
            if (Mathf.Abs(euler - dirMapping[i]) <= 15f)
            {
                result = i;
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// The direction is taken modulo 9 and mapped to a yaw in degrees, so 11 gives 2 and thus 90. A
    /// negative direction leaves a negative remainder, matches no case and yields 0.
    /// </summary>
    public static int RotationFromDir(int dirNumber)
    {
        int d = 0;

        switch (dirNumber % 9)
        {
            case 0:
                d = -45;
                break;
            case 1:
                d = 135;
                break;
            case 2:
                d = 90;
                break;
            case 3:
                d = 45;
                break;
            case 4:
                d = -180;
                break;
            case 5:
                d = -45;
                break;
            case 6:
                d = 0;
                break;
            case 7:
                d = -135;
                break;
            case 8:
                d = -90;
                break;
        }

        return d;
    }

    public void SetGridCallback(GridCallbackFunc p)
    {
        GridCallback = p;
    }

    public void CallGridCallback(int x, int y)
    {
        if (GridCallback != null)
            GridCallback(x, y);
    }

    /// <summary>
    /// Only the first controller stores itself and creates the unit and chest lists. Every instance
    /// fetches the input handler and precaches effects.
    /// </summary>
    void Awake()
    {
        if (ins == null)
        {
            Chests = new List<Chest>();
            Units = new List<Unit>();
            DeadUnits = new List<Unit>();
            CurrentTurnDeadUnits = new List<Unit>();

            ins = this;
        }

        if (sih == null)
            sih = StageInputHandler.GetInstance();

        PreCacheVFX();
    }

    /// <summary>
    /// Input handler used to switch input states and to read the focused unit; Update fetches it
    /// again while it is null.
    /// </summary>
    private StageInputHandler sih;

    /// <summary>
    /// Battle log entries added by LogBattle, written into saves and restored by SetupFromJSON.
    /// </summary>
    private List<SimpleBLogEntry> log = new List<SimpleBLogEntry>();

    /// <summary>
    /// Bit flags combined into the option int used by the cell lighting code and tested through
    /// FlagIsSet; for example, 6 means IgnoreEnemy together with IncludeEndPoint.
    /// </summary>
    public enum GridSelectionFlag
    {
        Ordinary = 0,
        IgnoreGeoLimit = 1,
        IgnoreEnemy = 2,
        IncludeEndPoint = 4,
        ExcludeFriendly = 8,
        IsLine = 16,
        IsUnitBlockable = 32,
        IgnoreObstacle = 64,
        IsPropBlockable = 128
    }


    /// <summary>
    /// Appends one entry, creating the list first if a loaded save left it null.
    /// </summary>
    public void LogBattle(int casterType, int casterID, int actType, int action, int subjectType, int subjectID)
    {
        if (log == null)
            log = new List<SimpleBLogEntry>();

        SimpleBLogEntry logEntry = new SimpleBLogEntry();
        logEntry.Set(casterType, casterID, actType, action, subjectType, subjectID);
        log.Add(logEntry);
    }

    /// <summary>
    /// Builds the log text as "&lt;json&gt;;&lt;entries&gt;". The part before the semicolon is the
    /// JSON of the ally's cached skill objects when present, and empty otherwise; the part after is
    /// every entry serialised by SimpleBLogEntry.
    /// </summary>
    public string GetLogStr()
    {
        if (log == null)
            return string.Empty;
        string str = ";";

        if (ClientData.instance.allyUserCache != null && ClientData.instance.allyUserCache.skillObjs != null)
            str = LitJson.JsonMapper.ToJson(ClientData.instance.allyUserCache.skillObjs) + ";";

        return str + SimpleBLogEntry.SerializeAll(log);
    }

    public static SceneController GetInstance()
    {
        return ins;
    }

    public void ShowCoOpCommButtons()
    {
        if (IsCoOp)
            RaidCommButton.Show();
    }

    private void OnDestroy()
    {
        RaidCommButton.Clear();
    }

    /// <summary>
    /// Creates a fresh game state and sets the parents for thumbnails and co-op buttons. In
    /// playback mode it also creates the command executor, loads the stage setting that
    /// BakeStageSetting saved, and hands the executor the command list saved when a recorded run
    /// ended.
    /// </summary>
    void Start()
    {

        gameState = new GameState();

        AudioListener.volume = SystemSFX.GetInstance().getSFXVolume();

        BattleThumbnail.parent = battleThumbParent;
        RaidCommButton.parent = raidCommBtnParent;
        RaidCommButton.parentPanel = raidCommBtnParent.GetComponent<UIPanel>();

        CutSceneHistory = new List<int>();

        if (playback)
        {
            if (cmdExecutor == null)
            {
                GameObject ceT = new GameObject("CmdExec");
                cmdExecutor = ceT.AddComponent<StageCmdExecutor>();
            }

            ParseSettingAndLoadQuest(LocalFileHandler.instance.Load("TestTest123.txt"));
            string json = LocalFileHandler.instance.Load("TempCmdList.txt");
            List<StageCommand> commands = JsonMapper.ToObject<List<StageCommand>>(json);

            cmdExecutor.SetCommands(commands);
        }
    }

    /// <summary>
    /// Consumes the chest on (X, Y): it is removed from the list, its object is destroyed and true
    /// is returned. Returns false when no chest is there.
    /// </summary>
    public bool CheckChest(int X, int Y)
    {
        Chest c;
        for (int i = 0; i < Chests.Count; i++)
        {
            c = Chests[i];
            if (c.X == X && c.Y == Y)
            {
                Chests.Remove(c);
                GameObject.Destroy(c.gameObject);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Chooses the quest. On continue, the JSON save is parsed, its morale list is adopted, and the
    /// quest and stage ids are taken from it; empty or unparsable input logs an error and leaves
    /// quest unchanged with no save data loaded. Otherwise, the quest comes from the ids already in
    /// QuestPassData.
    /// </summary>
    public void LoadQuestObject(bool shouldContinue, string jsonStr = null)
    {
        if (shouldContinue)
        {
            if (jsonStr == null || jsonStr.Length == 0)
            {
                Debug.LogError("Failed to load save file!!");
                return;
            }

            loadedStageSaveData = null;

            try
            {
                loadedStageSaveData = JsonMapper.ToObject<StageSaveData>(jsonStr);
            }
            catch (Exception e)
            {
                Debug.LogWarning(jsonStr);
                Debug.LogError(e.Message);
                return;
            }

            if (loadedStageSaveData == null)
                return;

            listMorale = loadedStageSaveData.Morales;
            quest = QuestObject.GetQuestObject(loadedStageSaveData.StageID, loadedStageSaveData.AreaID);
            QuestPassData.StageID = loadedStageSaveData.StageID;
            QuestPassData.AreaID = loadedStageSaveData.AreaID;
        }
        else
        {
            quest = QuestObject.GetQuestObject(QuestPassData.StageID, QuestPassData.AreaID);
        }
    }

    public string SaveToJSON()
    {
        //因為是test (stage不存在)，不儲存json
        if (QuestPassData.AreaID < 0)
            return string.Empty;

        // Builds a full snapshot: morale, difficulty, game state, song state, live and dead units,
        // pending deployments, props, skill counts, stage and ally data, chests, PvP opponent,
        // zone buffs and the log. Any exception while converting to JSON is logged and an empty
        // string is returned.
        StageSaveData save = new StageSaveData();

        save.Morales = listMorale;

        save.difficutly = QuestPassData.difficulty;

        save.gameState = gameState.Clone();
        // The references to the current action are cleared on the saved game state.
        save.gameState.CurrentEffectedGrids = null;
        save.gameState.CurrentTargetGrid = null;
        save.gameState.CurrentTargetUnit = null;
        save.gameState.CurrentUnit = null;
        save.gameState.CurrentSkill = null;

        save.isDegradeLv = BaseLobbyMode.wantDegradateLevel;

        // With no active song, -1 fills the singer point, turn and skill, so SetupFromJSON can
        // tell that nothing was singing.
        if (save.AliveTactics == null)
            save.AliveTactics = new StageSaveData.AliveSongSave();

        if (AliveTactics == null)
        {
            save.AliveTactics.UseUnitPoint = new Point(-1, -1);
            save.AliveTactics.ActiveTurn = -1;
            save.AliveTactics.SongSkill = -1;
        }
        else
        {
            save.AliveTactics.UseUnitPoint = AliveTactics.UseUnitPoint;
            save.AliveTactics.ActiveTurn = AliveTactics.ActiveTurn;

            if (AliveTactics.SongSKill == null)
                save.AliveTactics.SongSkill = -1;
            else
                save.AliveTactics.SongSkill = AliveTactics.SongSKill.id;
        }

        if (save.Units == null)
            save.Units = new List<UnitSaveData>();

        if (save.DeadUnits == null)
            save.DeadUnits = new List<UnitSaveData>();
        
        save.Units.Clear();
        save.DeadUnits.Clear();

        if (unitsToDeploy != null && unitsToDeploy.Count > 0)
            save.unitDep = new List<QuestObject.UnitSlot>(unitsToDeploy);

        // The unit doing the current song is saved with the singer flag, so SetupFromJSON can
        // restart the song on it.
        for (int i = 0; i < Units.Count; i++)
        {
            if (AliveTactics.UseUnit == Units[i])
            {
                save.Units.Add(new UnitSaveData(Units[i], true));
            }
            else
            {
                save.Units.Add(new UnitSaveData(Units[i], false));
            }
        }

        for (int i = 0; i < DeadUnits.Count; i++)
        {
            save.DeadUnits.Add(new UnitSaveData(DeadUnits[i], false));
        }

        save.numNonEnemyDeath = GetInstance().numNonEnemyDeath;

        if (save.props == null) save.props = new List<UnitSaveData>();

        save.props.Clear();

        for (int i = 0; i < props.Count; i++)
        {
            save.props.Add(new UnitSaveData(props[i], false));
        }

        save.skills = ClientData.instance.UserData.skills;

        save.AreaID = QuestPassData.AreaID;
        save.AreaName = QuestPassData.AreaName;
        save.BGM = QuestPassData.BGM;
        save.OpenedChest = QuestPassData.OpenedChest;
        save.StageID = QuestPassData.StageID;
        save.Width = QuestPassData.Width;
        save.Height = QuestPassData.Height;
        save.isPvP = QuestPassData.IsPvP;

        save.allyIsFriend = QuestPassData.allyIsFriend;
        save.allyUID = QuestPassData.allyUID;
        save.allyAvatar = ClientData.instance.allyAvatarCache;
        save.allyData = ClientData.instance.allyUserCache;

        if (save.Chests == null) save.Chests = new List<Point>();

        save.Chests.Clear();
        for (int i = 0; i < Chests.Count; i++)
        {
            save.Chests.Add(new Point(Chests[i].X, Chests[i].Y));
        }

        if (QuestPassData.IsPvP)
        {
            save.PvPAvatar = ClientData.instance.PvPAvatarData[ClientData.instance.PvPAvatarObjIndex];
            save.PvPRanking = ClientData.instance.PvPRankingDataList[ClientData.instance.PvPRankingObjIndex];
        }

        // A save made after continuing but before StageStart redraws the zones reuses the loaded
        // list; otherwise the grid is scanned for zone centres.
        if (ContinueZoneBuff != null)
        {
            //如果是讀檔則複製同一份
            save.ZoneBuffs = ContinueZoneBuff;
        }
        else
        {
            //如果是新的寫入
            //把全地圖的Buff查詢一次
            save.ZoneBuffs = new List<ZoneBuffObject>();
            MapContainer mc = MapContainer.GetInstance();
            Grid[,] gs = mc.Grids;
            int xLen = gs.GetLength(0);
            int yLen = gs.GetLength(1);
            for (int xi = 0; xi < xLen; xi++)
            {
                for (int yi = 0; yi < yLen; yi++)
                {
                    var g = gs[xi, yi];

                    if (g.GridBuffs.Count != 0)
                    {
                        for (int bi = 0; bi < g.GridBuffs.Count; bi++)
                        {
                            // Only centre-cell buffs with a non-zero zoneId are saved, with during
                            // set to buffTurn minus CurrentTurn; for example, buffTurn 4 with
                            // CurrentTurn 0 saves 4.
                            if (g.GridBuffs[bi].isCenter && g.GridBuffs[bi].zoneId != 0)
                            {
                                ZoneBuffObject zbo = new ZoneBuffObject();
                                zbo.buffId = g.GridBuffs[bi].zoneId;
                                zbo.during = g.GridBuffs[bi].buffTurn - gameState.CurrentTurn;
                                zbo.x = g.pos.X;
                                zbo.y = g.pos.Y;
                                save.ZoneBuffs.Add(zbo);
                            }
                        }
                    }
                }
            }
        }

        save.log = log;

        string json = string.Empty;

        try
        {
            json = JsonMapper.ToJson(save);
            // The stage cache id goes on the first line, and the JSON follows after the newline.
            json = ClientData.instance.stageCache.id + "\n" + json;
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
        }

        return json;
    }

    /// <summary>
    /// Writes the encrypted save unless the stage has ended or the game is co-op. For tutorials,
    /// test quests, quest id 0 and quests with bit 2 of miscFlag set, both save slots are emptied
    /// instead. Otherwise the JSON is encrypted and stored in RC_TacticsSave, and its MD5 hash,
    /// taken from the encrypted text, is stored in RC_TacticsSaveKey.
    /// </summary>
    public void SaveBattleStatus()
    {
        string json = string.Empty;

        //finish stage = clear save data !
        if (stageEnded || IsCoOp)
            return;

        // tutorial = no save // free battle = no save // savable = false = no save
        if (GlobalStates.tutorial || quest == null || quest.id == 0 || MiscUtilities.BitFlagAnd(quest.miscFlag, 2))
        {
            LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
            LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSaveKey");
            return;
        }

        json = SaveToJSON();
        json = DeEncode.EncryptString(json, "ENCRYPTION_KEY_PLACEHOLDER", "ENCRYPTION_IV_PLACEHOLDER");
        string key = DeEncode.GetMd5Hash(json);
        LocalFileHandler.instance.Save(json, "RC_TacticsSave");
        LocalFileHandler.instance.Save(key, "RC_TacticsSaveKey");
    }

    /// <summary>
    /// Rebuilds the battle from the loaded save. An exception with a message empties both save
    /// slots and returns to the Title scene, so the same save is not loaded again.
    /// </summary>
    public void ContinueStage(string jsonString)
    {
        try
        {
            SetupFromJSON(jsonString);
        }
        catch (System.Exception e)
        {
            if (e.Message != null)
            {
                Debug.LogError(e.Message);
                LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
                LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSaveKey");
                Application.LoadLevel("Title");
            }
        }
    }

    /// <summary>
    /// Builds the map for the quest. A negative StageID gets an empty QuestObject and a default
    /// map; otherwise the map is generated from the stage and area ids. A background name that is
    /// neither empty nor "0" replaces everything under BGParent. The turn limit, a turn count of 1
    /// and the quest's conditions are then set.
    /// </summary>
    public void SetupMap(MapContainer map)
    {
        Chests.Clear();

        if (quest == null && QuestPassData.StageID < 0)
        {
            quest = QuestObject.GetQuestObject(QuestPassData.StageID, QuestPassData.AreaID);
        }

        if (QuestPassData.StageID < 0)
        {
            quest = new QuestObject();
            map.GenMap();
        }
        else
        {
            map.GenMap(QuestPassData.StageID, QuestPassData.AreaID);
        }

        if (quest.BG != null)
        {
            if (!string.IsNullOrEmpty(quest.BG) && !quest.BG.Equals("0"))
            {
                //Destroy old BG
                foreach (Transform child in BGParent)
                {
                    Destroy(child.gameObject);
                }
                
                //new bg
                NGUITools.AddChild(BGParent.gameObject, 
                    AssetManager.GetInstance().LoadAsset("UI/BAT_BG/" + quest.BG + ".prefab", typeof(GameObject)) as GameObject);
            }
        }

        gameState.TurnLimit = quest.MaxTurn;
        gameState.TurnCount = 1;

        questConditions = quest.GenerateConditions();
    }

    /// <summary>
    /// Restores a saved battle from loadedStageSaveData, so LoadQuestObject(true, ...) must run
    /// first; the jsonStr argument is not read. The order is: stage data and caches, then the map,
    /// props, live units, dead player units, skill counts, deployments, chests, AI targets, song
    /// and buff effects, zone buffs and the log.
    /// </summary>
    public void SetupFromJSON(string jsonStr)
    {
        loadedStageSaveData.gameState.CurrentEffectedGrids = new List<Grid>();

        gameState = loadedStageSaveData.gameState;

        QuestPassData.AreaID = loadedStageSaveData.AreaID;
        QuestPassData.AreaName = loadedStageSaveData.AreaName;
        QuestPassData.BGM = loadedStageSaveData.BGM;
        QuestPassData.OpenedChest = loadedStageSaveData.OpenedChest;
        QuestPassData.StageID = loadedStageSaveData.StageID;
        QuestPassData.IsPvP = loadedStageSaveData.isPvP;
        QuestPassData.difficulty = loadedStageSaveData.difficutly;

        QuestPassData.allyIsFriend = loadedStageSaveData.allyIsFriend;
        QuestPassData.allyUID = loadedStageSaveData.allyUID;
        ClientData.instance.allyAvatarCache = loadedStageSaveData.allyAvatar;
        ClientData.instance.allyUserCache = loadedStageSaveData.allyData;

        // Auto play availability comes from the account's stage cache rather than from the save.
        canAutoPlay = ClientData.instance.UserData.stageCache.auto;
        AutoPlayButton.GetInstance().Check();

        BaseLobbyMode.wantDegradateLevel = loadedStageSaveData.isDegradeLv;


        //setup pvp -----------------------------
        AvatarObject enemyAvatar = null;
        AvatarObject allyAvatar = loadedStageSaveData.allyAvatar;

        if (QuestPassData.IsPvP)
        {
            if (ClientData.instance.PvPAvatarData == null)
                ClientData.instance.PvPAvatarData = new List<AvatarObject>();

            if (ClientData.instance.PvPRankingDataList == null)
                ClientData.instance.PvPRankingDataList = new List<RankingObject>();

            ClientData.instance.PvPAvatarData.Clear();
            ClientData.instance.PvPRankingDataList.Clear();

            // The saved opponent becomes the only PvP entry, and both indexes are reset to 0 so
            // that GetAvatarObject and SaveToJSON find it.
            ClientData.instance.PvPAvatarData.Add(loadedStageSaveData.PvPAvatar);
            ClientData.instance.PvPRankingDataList.Add(loadedStageSaveData.PvPRanking);

            ClientData.instance.PvPAvatarObjIndex = 0;
            ClientData.instance.PvPRankingObjIndex = 0;

            enemyAvatar = ClientData.instance.PvPAvatarData[0];
        }

        //------------------------------------

        for (int i = 0; i < QuestPassData.OpenedChest; i++)
        {
            // Opened chests are redrawn in the panel using the rarity of the cached drop at the
            // same index.
            DropItem item = ClientData.instance.stageCache.chest[i];
            int rarity = item.GetRarity();
            panelInfo.AddChest(i, rarity);
        }

        MapContainer map;
        map = gameObject.AddComponent<MapContainer>();

        // SetupMap resets TurnCount to 1, so the saved count is kept aside and put back
        // afterwards.
        int turnCount = loadedStageSaveData.gameState.TurnCount;

        SetupMap(map);

        gameState.TurnCount = turnCount;

        AI.SetupAIs();

        for (int i = 0; i < loadedStageSaveData.props.Count; i++)
        {
            UnitSaveData us = loadedStageSaveData.props[i];

            Unit u = AddUnit(us.ID, us.gridPos.X, us.gridPos.Y, 6, us.team, null, true);
            us.OverwriteUnit(u);
        }

        numNonEnemyDeath = loadedStageSaveData.numNonEnemyDeath;

        Unit singer = null;
        for (int i = 0; i < loadedStageSaveData.Units.Count; i++)
        {
            UnitSaveData us = loadedStageSaveData.Units[i];
            Unit u;

            // Borrowed units get the ally's avatar and, on team 0, helper thumbnail style 2. Other
            // units get the PvP avatar, which is null outside PvP. Non-borrowed team 0 units get
            // thumbnail style 1 when they are the account leader and style 0 otherwise.
            if (us.isBorrowed)
            {
                u = AddUnit(us.ID, us.gridPos.X, us.gridPos.Y, 6, us.team, allyAvatar, false, us.wo);
                allyShowedUp = true;

                if (us.team == 0)
                    BattleThumbnail.Create(u, 2);
            }
            else
            {
                u = AddUnit(us.ID, us.gridPos.X, us.gridPos.Y, 6, us.team, enemyAvatar, false, us.wo);
                u.mapSkillCoolDown = us.mapSkillCoolDown;
                u.UniqueBattleFieldID = us.UniqueBattleFieldID;

                if (us.team == 0)
                {
                    if (ClientData.instance.UserData != null && ClientData.instance.UserData.GetLeader().id == us.ID)
                        BattleThumbnail.Create(u, 1);
                    else
                        BattleThumbnail.Create(u, 0);
                }
            }

            us.OverwriteUnit(u);
            u.mapSkillCoolDown = us.mapSkillCoolDown;
            u.UniqueBattleFieldID = us.UniqueBattleFieldID;
            if (us.isSinger)
                singer = u;
        }

        for (int i = 0; i < loadedStageSaveData.DeadUnits.Count; i++)
        {
            UnitSaveData us = loadedStageSaveData.DeadUnits[i];
            // Only dead player-team units are rebuilt; dead enemies are left out of the restored
            // battle.
            if (us.team != 0)
                continue;

            Unit u = AddUnit(us.ID, us.gridPos.X, us.gridPos.Y, 6, us.team, enemyAvatar, false, us.wo);

            if (ClientData.instance.UserData != null && ClientData.instance.UserData.GetLeader().id == us.ID)
                BattleThumbnail.Create(u, 1);
            else
                BattleThumbnail.Create(u, 0);

            us.OverwriteUnit(u);
            u.mapSkillCoolDown = us.mapSkillCoolDown;
            u.UniqueBattleFieldID = us.UniqueBattleFieldID;
            Unit u2 = u;
            // The rebuilt unit is killed again without animation and its thumbnail is disabled, so
            // it shows as fallen.
            u.DeathNoAnim(u2);
            BattleThumbnail.Disable(u2);
        }

        if (ClientData.instance.UserData != null)
        {
            // The account's current counts are copied before the saved in-battle counts replace
            // them, so RestartQuest returns to the copied counts.
            originalSkills = new List<ObjectContainer>();

            //這裡是存每個人的ID及個數
            for (int i = 0; i < ClientData.instance.UserData.skills.Count; i++)
            {
                ObjectContainer tempContainer = new ObjectContainer();
                tempContainer.id = ClientData.instance.UserData.skills[i].id;
                tempContainer.num = ClientData.instance.UserData.skills[i].num;
                originalSkills.Add(tempContainer);
            }
        }

        //讀取上一個遊戲時候保存的Skill個數
        ClientData.instance.UserData.skills = loadedStageSaveData.skills;

        if (loadedStageSaveData.unitDep != null && loadedStageSaveData.unitDep.Count > 0)
            unitsToDeploy = new List<QuestObject.UnitSlot>(loadedStageSaveData.unitDep);

        List<Grid> chestCells = new List<Grid>();

        int chestNum = loadedStageSaveData.Chests.Count;
        for (int i = 0; i < chestNum; i++)
        {

            Point cp = loadedStageSaveData.Chests[i];
            int x, y;
            x = cp.X;
            y = loadedStageSaveData.Chests[i].Y;

            Grid g = map.Grids[x, y];

            // A saved chest is skipped when its cell is missing, cannot be passed, or already
            // holds a chest.
            if (g != null && g.CanPass && !chestCells.Contains(g))
            {
                GameObject go = Instantiate(GetVFXPrefab("FX/Item"), Vector3.zero, Quaternion.identity) as GameObject;

                Chest c = go.GetComponent<Chest>();

                c.X = x;
                c.Y = y;

                c.transform.position = new Vector3(x, g.rawHeight, y);

                Chests.Add(c);

                chestCells.Add(g);
            }
        }


        AI.SetupAITargets();
        PlaceTargetIcon();

        GetInstance().AliveTactics = new LiveTactics();
        // Restarts the song from the saved skill id, singer, point and turn; these are -1 or null
        // when nothing was singing.
        GetInstance().AliveTactics.StartSinging(Skill.GetSkill(loadedStageSaveData.AliveTactics.SongSkill), singer, loadedStageSaveData.AliveTactics.UseUnitPoint, loadedStageSaveData.AliveTactics.ActiveTurn);

        if (GetInstance().AliveTactics.isSinging)
        {
            LiveTactics lt = GetInstance().AliveTactics;

            Unit singerUnit = lt.UseUnit;
            Skill sk = lt.SongSKill;

            Unit.EquipSkill es = singerUnit.Skills.Find(a => a.skill.id == sk.id);

            int skLv = -1;
            if (es != null)
                skLv = es.Lv;

            string songFX = sk.GetSongFX(skLv);

            if (!string.IsNullOrEmpty(songFX))
            {
                lt.CreateSkillFX(
                    Instantiate(GetVFXPrefab(songFX)) as GameObject,
                    sk.SongBGMName,
                    singerUnit.transform);
            }

            for (int i = 0; i < sk.buffIDs.Count; i++)
            {
                int s = sk.buffIDs[i];

                // A song buff with no effect name gets a default path assigned through
                // Buff.GetBuff before its effect is created.
                if (Buff.GetBuff(s).buffFX == null || Buff.GetBuff(s).buffFX == string.Empty)
                    Buff.GetBuff(s).buffFX = "FX/Skill/Song4";

                for (int j = 0; j < GetInstance().Units.Count; j++)
                {
                    Unit u = GetInstance().Units[j];

                    if (sk.IsReduceSelf && u == singerUnit)
                        continue;

                    // A skill usable on both sides reaches every unit. Otherwise, enemy-only
                    // skills skip the singer's friends and ally-only skills skip everyone else.
                    if (Skill.UsageAlly(sk.usage) && Skill.UsageEnemy(sk.usage))
                    { }
                    else
                    {
                        if (Skill.UsageEnemy(sk.usage) && u.IsFriendly(singerUnit))
                            continue;

                        if (Skill.UsageAlly(sk.usage) && !u.IsFriendly(singerUnit))
                            continue;
                    }

                    if (Buff.GetBuff(s) != null)
                    {
                        BuffEffect buffFX = new BuffEffect((GameObject)GameObject.Instantiate(GetVFXPrefab(Buff.GetBuff(s).buffFX)), u.transform);
                        u.songBuffsEffect.Add(sk.buffIDs[i], buffFX);
                    }
                }
            }
        }

        // Buff effects are recreated once per buff id, which the ContainsKey check ensures. Buffs
        // without an effect name use the same default path as songs.
        foreach (Unit u in Units)
        {
            for (int buffEffectIndex = 0; buffEffectIndex < u.buffs.Count; buffEffectIndex++)
            {
                if (u.normalBuffsEffect.ContainsKey(u.buffs[buffEffectIndex].id))
                    continue;

                BuffEffect buffFX = null;
                if (u.buffs[buffEffectIndex].BuffFX == null || u.buffs[buffEffectIndex].BuffFX == string.Empty)
                    buffFX = new BuffEffect((GameObject)GameObject.Instantiate(GetVFXPrefab("FX/Skill/Song4")), u.transform);
                else
                    buffFX = new BuffEffect((GameObject)GameObject.Instantiate(GetVFXPrefab(u.buffs[buffEffectIndex].BuffFX)), u.transform);

                u.normalBuffsEffect.Add(u.buffs[buffEffectIndex].id, buffFX);
            }
        }

        ContinueZoneBuff = loadedStageSaveData.ZoneBuffs;
        log = loadedStageSaveData.log;
        loadedStageSaveData = null;
    }

    /// <summary>
    /// Avatar data of a co-op player by UID; null outside co-op or when no player in the stage
    /// setting has that UID.
    /// </summary>
    public AvatarObject GetCoOpAvatarObjWithUID(string uid)
    {
        if (!IsCoOp)
            return null;

        AvatarObject ao = null;

        MultiPlayUserData mpud = stageSetting.playerData.Find(ud => { return uid == ud.UID; });

        if (mpud != null)
            ao = mpud.avatarData;

        return ao;
    }

    /// <summary>
    /// Returns the avatar for a main unit, and null for any other unit. The order of precedence is:
    /// the owner's data in co-op, then the ally cache for borrowed units, then the slot's avatar
    /// override, then the local avatar for team 0 or the selected PvP avatar for other teams.
    /// </summary>
    public AvatarObject GetAvatarObject(Unit u)
    {
        if (u == null || !UnitDataObject.IsMyMainUnit(u.UnitID))
            return null;

        AvatarObject ao = null;

        if (IsCoOp)
        {
            MultiPlayUserData mpud = stageSetting.playerData.Find(ud => { return u.ownerUID == ud.UID; });

            if (mpud != null)
                ao = mpud.avatarData;
        }
        else if (u.isBorrowed)
        {
            ao = ClientData.instance.allyAvatarCache;
        }
        else if (u.aoOverride != null)
        {
            ao = u.aoOverride;
        }
        else
        {
            ao = (u.Team != 0) ? ClientData.instance.PvPAvatarData[ClientData.instance.PvPAvatarObjIndex] : ClientData.instance.AvatarData;
        }

        return ao;
    }

    /// <summary>
    /// Outside co-op it is always the local player's turn; in co-op the multiplayer controller
    /// decides.
    /// </summary>
    public bool IsMyTurn()
    {
        if (!IsCoOp)
            return true;

        return MultiplayController.GetInstance().IsMyTurn();
    }

    /// <summary>
    /// Sets the stage setting directly, without parsing, and loads its quest.
    /// </summary>
    public void AssignSettingData(StageSettingData data)
    {
        stageSetting = data;
        quest = QuestObject.GetQuestObject(stageSetting.stageID, stageSetting.areaID);
    }

    /// <summary>
    /// Parses the stage setting JSON and loads its quest. On a parse error the setting stays null
    /// and the quest is not changed; later calls that need the setting report this.
    /// </summary>
    public void ParseSettingAndLoadQuest(string settingStr)
    {
        stageSetting = null;

        try
        {
            stageSetting = JsonMapper.ToObject<StageSettingData>(settingStr);
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            return;
        }

        if (stageSetting == null)
            return;

        quest = QuestObject.GetQuestObject(stageSetting.stageID, stageSetting.areaID);
    }

    /// <summary>
    /// Returns the unit data ids from the stage setting in listed order, or null when no setting is
    /// loaded.
    /// </summary>
    public List<int> GetCoOpUnitIDs()
    {
        if (stageSetting == null)
        {
            Debug.LogError("Call ParseSettingLoadQuest first!");
            return null;
        }

        List<int> res = new List<int>();

        stageSetting.units.ForEach(usd => { res.Add(usd.ID); });

        return res;
    }

    /// <summary>
    /// Co-op skill counts are kept per player in the stage setting. The unit's multiPlayDataIdx
    /// selects the player's list, and the result is the entry for skillID, or null.
    /// </summary>
    public ObjectContainer GetSkillCountObjCoOp(Unit u, int skillID)
    {
        if (!IsCoOp)
            return null;

        if (u.multiPlayDataIdx < 0 || u.multiPlayDataIdx >= stageSetting.playerData.Count)
        {
            Debug.LogError("Bad stageSetting data!!");
            return null;
        }

        List<ObjectContainer> res = stageSetting.playerData[u.multiPlayDataIdx].skillNumList;


        ObjectContainer obj = res.Find(oc => { return oc.id == skillID; });
            
        return obj;
    }
    /// <summary>
    /// Remaining uses of a skill in co-op. Skills fixed on the unit's data report the NOLIMIT level
    /// value instead of a count.
    /// </summary>
    public int GetSkillCountCoOp(Unit u, int skillID)
    {
        if (!IsCoOp)
            return 0;

        UnitDataObject udo = ClientData.GetUnitData(u.UnitID);

        if (udo.fixedSkill.Contains(skillID))
            return (int)Unit.EquipSkill.Level.NOLIMIT;

        ObjectContainer obj = GetSkillCountObjCoOp(u, skillID);

        return obj.num;
    }

    /// <summary>
    /// Consumes one use of a co-op skill and returns the new count; for example, 3 becomes 2.
    /// Counts are kept per player, so units with the same owner share them. Fixed skills return
    /// NOLIMIT without consuming a use. Outside co-op, or when the entry is missing, -1 is
    /// returned.
    /// </summary>
    public int ComsumeSkillCoOp(Unit u, int skillID)
    {
        if (!IsCoOp)
            return -1;

        UnitDataObject udo = ClientData.GetUnitData(u.UnitID);

        if (udo.fixedSkill.Contains(skillID))
            return (int)Unit.EquipSkill.Level.NOLIMIT;

        ObjectContainer obj = GetSkillCountObjCoOp(u, skillID);

        if (obj == null)
            return -1;

        return --obj.num;
    }

    /// <summary>
    /// Builds a co-op or playback stage from the stage setting. The battle random table is seeded
    /// from the setting's seed and size first. Then the map, props and units are created, each unit
    /// taking its owner's avatar and storing its owner's index in playerData. Up to 16 raid command
    /// buttons are created, stopping at the first failed Create.
    /// </summary>
    public void SetupFromStageSetting()
    {
        if (stageSetting == null)
        {
            Debug.LogError("Call ParseSettingLoadQuest first!");
            return;
        }

        BattleLogic.InitRTable(stageSetting.randTableSeed, stageSetting.randTableSize);

        QuestPassData.AreaID = stageSetting.areaID;
        QuestPassData.StageID = stageSetting.stageID;

        MapContainer map;
        map = gameObject.AddComponent<MapContainer>();
        SetupMap(map);
        AI.SetupAIs();

        QuestPassData.BGM = quest.BGM;
        QuestPassData.Width = quest.width;
        QuestPassData.Height = quest.height;


        unitHeadCount = 0;

        //add props
        if (quest.props != null && quest.props.Count > 0)
        {
            for (int i = 0; i < quest.props.Count; i++)
            {
                QuestObject.UnitSlot p = quest.props[i];
                Unit prop = AddUnit(p.id, p.x, p.y, p.dir, 2, null, true);
                
                if (p.levels != null && (0 < p.levels.Length))
                    prop.Lv = p.levels[0];

                prop.Lv = 1;
                OverrideUnitStuffs(prop, p, 0);
            }
        }

        for (int i = 0; i < stageSetting.units.Count; i++)
        {
            UnitSaveData usd = stageSetting.units[i];

            // An owner missing from playerData gives -1, which GetSkillCountObjCoOp then rejects.
            int dataIdx = stageSetting.playerData.FindIndex(mpud => { return usd.ownerUID == mpud.UID; });

            AvatarObject ao = null;

            if (dataIdx >= 0)
                ao = stageSetting.playerData[dataIdx].avatarData;

            Unit u = AddUnit(usd.ID, usd.gridPos.X, usd.gridPos.Y, 6, usd.team, ao, false, usd.wo);
            
            usd.OverwriteUnit(u);
            u.multiPlayDataIdx = dataIdx;
        }

        AI.SetupAITargets();
        PlaceTargetIcon();

        AliveTactics = new LiveTactics();

        for (int i = 0; i < 16; i++)
        {
            if (!RaidCommButton.Create())
                break;
        }
    }

    /// <summary>
    /// Loads the recorded command list from the local file that TriggerEndGame writes while
    /// recording.
    /// </summary>
    public void LoadStageCmds()
    {
        string json = LocalFileHandler.instance.Load("TempCmdList.txt");
        stageCommands = JsonMapper.ToObject<List<StageCommand>>(json);
    }

    /// <summary>
    /// Captures the current battle as a stage setting and writes it locally for playback. It stores
    /// the random seed and size, every listed unit, and one player entry per owner UID, holding
    /// avatar data for main units plus skill level and count lists. Start reads this file back in
    /// playback mode.
    /// </summary>
    public void BakeStageSetting()
    {
        stageSetting = new StageSettingData();
        stageSetting.randTableSeed = BattleLogic.GetCurrentRndSeed();
        stageSetting.randTableSize = BattleLogic.GetCurrentRndSize();

        for (int i = 0; i < Units.Count; i++)
        {
            UnitSaveData usd = new UnitSaveData(Units[i], false);
            stageSetting.units.Add(usd);

            MultiPlayUserData uData = null;

            int uDataIdx = stageSetting.playerData.FindIndex(m => { return usd.ownerUID == m.UID; });

            if (uDataIdx < 0)
            {
                uData = new MultiPlayUserData();
                uData.UID = usd.ownerUID;
                stageSetting.playerData.Add(uData);
            }
            else
            {
                uData = stageSetting.playerData[uDataIdx];
            }

            if (UnitDataObject.IsMyMainUnit(usd.ID))
            {
                if (Units[i].isBorrowed)
                {
                    uData.avatarData = ClientData.instance.allyAvatarCache;
                }
                else
                {
                    uData.avatarData = ClientData.instance.AvatarData;
                }
            }

            foreach (Unit.EquipSkill es in Units[i].Skills)
            {
                // same skill for different unit is unnecessary to be repeated
                if (uData.skillLvList.Find(sObj => { return sObj.id == es.skill.id; }) != null)
                    continue;

                // Only the first unit of an owner with a given skill adds it, so that skill's
                // count comes from this unit's Num.
                SkillObject so = new SkillObject();
                SkillObject temp = null;
                so.id = es.skill.id;

                // Levels come from the account's skill objects for team 0 units only; any other
                // unit gets level 1 and no experience.
                if (Units[i].Team == 0 && ClientData.instance.UserData != null && ClientData.instance.UserData.skillObjs != null)
                    temp = ClientData.instance.UserData.skillObjs.Find(so3 => { return so3.id == so.id; });

                if (temp != null)
                {
                    so.lv = temp.lv;
                    so.exp = temp.exp;
                }
                else
                {
                    so.lv = 1;
                    so.exp = 0;
                }

                uData.skillLvList.Add(so);

                // counts for all
                ObjectContainer countOC = new ObjectContainer();
                countOC.id = so.id;
                countOC.num = es.Num;

                uData.skillNumList.Add(countOC);
            }

            stageSetting.areaID = QuestPassData.AreaID;
            stageSetting.stageID = QuestPassData.StageID;
        }

        string json = JsonMapper.ToJson(stageSetting);
        LocalFileHandler.instance.Save(json, "TestTest123.txt");
    }

    /// <summary>
    /// Accepts a command only while recording or in co-op; Move commands are cached instead of
    /// queued. In co-op, the acting unit is found by initIdx among live or dead units. When it is
    /// not this client's turn and it is not hosting, own-team commands are kept with a warning,
    /// while commands for other teams discard the buffer. Activated and Skill commands stop the
    /// countdown, send the buffer with the UID that acts next, then clear it.
    /// </summary>
    public bool EnqueueCommand(StageCommand cmd)
    {
        if (!recording && !IsCoOp)
            return false;

        if (cmd == null || (IsCoOp && MultiplayController.GetInstance().CmdDontRec))
            return false;

        if (stageCommands == null)
            stageCommands = new List<StageCommand>();

        if (cmd.type == StageCommand.CommandType.Move)
        {
            moveCmdCache = cmd;
        }
        else
        {
            stageCommands.Add(cmd);
        }

        
        if (IsCoOp)
        {
            MultiplayController mc = MultiplayController.GetInstance();

            Unit u = GetUnitWithInitIdx(cmd.subUnitIdx);

            if (u == null)
                u = GetDeadUnitWithInitIdx(cmd.subUnitIdx);

            if (u == null)
            {
                Debug.LogError("Invalid initIdx: " + cmd.subUnitIdx);
                return false;
            }

            if (!mc.IsMyTurn() && !mc.IsHosting())
            {
                if (u.Team == 0)
                {
                    Debug.LogWarning("You should not be able to send command now!!!");
                }
                else
                {
                    stageCommands.Clear();
                    return false;
                }
            }

            if (cmd.type == StageCommand.CommandType.Activated || cmd.type == StageCommand.CommandType.Skill)
            {
                mc.StopCountDown();

                // The next UID defaults to the local UID, so after a Skill command the turn token
                // stays with the sender.
                string nextUID = ClientData.instance.UserData.UID;

                if (cmd.type == StageCommand.CommandType.Activated)
                {
                    StageMode.instance.TimeBoard.Close();

                    // After an Activated command, the token passes to the owner of the first
                    // listed unit on the same team that can still act and is controlled by a
                    // player.
                    int nextIdx = Units.FindIndex(unit =>
                    {
                        return (unit.Team == u.Team && !unit.IsActived && (int)unit.HP > 0 && !unit.aiTakeOver && !unit.ownerUID.Equals("AI"));
                    });

                    // When there is no such unit, a host during a non-player turn keeps the token
                    // unless the host UID is no longer available, in which case the first
                    // available UID gets it; in every other case the token goes to the host.
                    if (nextIdx < 0)
                    {
                        if (mc.IsHosting() && !mc.IsPlayerTurn())
                        {
                            if (!mc.IsAvailableUID(mc.hostUID))
                                nextUID = mc.GetFirstAvailableUID();
                        }
                        else
                        {
                            nextUID = mc.hostUID;
                        }
                    }
                    else
                    {
                        nextUID = Units[nextIdx].ownerUID;
                    }
                }

                mc.SendCmds(stageCommands, nextUID);
                stageCommands.Clear();
            }



        }

        return true;
    }

    public void ClearMoveCmd()
    {
        moveCmdCache = null;
    }

    /// <summary>
    /// Commits the cached move so it lands in the buffer before the next command; nothing happens
    /// when no move is cached.
    /// </summary>
    public void FinalizeMoveCmd()
    {
        if (moveCmdCache != null)
        {
            stageCommands.Add(moveCmdCache);
            moveCmdCache = null;
        }
    }

    /// <summary>
    /// Playback position in stageCommands, kept between StageCmdExecLoop calls and starting at 0.
    /// </summary>
    int currentCmdIndex;

    /// <summary>
    /// Replays recorded commands from currentCmdIndex. It stops as soon as the next command's unit
    /// belongs to another team, leaving the index for that team's call. After each command it waits
    /// in one-second steps while EnemyAI.unitIsActing is set. A command whose unit is not found is
    /// executed anyway.
    /// </summary>
    public IEnumerator StageCmdExecLoop(int team)
    {
        if (currentCmdIndex < 0 || gameIsEnding)
            yield break;

        while (currentCmdIndex < stageCommands.Count)
        {
            if (gameIsEnding)
                yield break;

            Unit u = GetUnitWithInitIdx(stageCommands[currentCmdIndex].subUnitIdx);

            if (u != null && u.Team != team)
                yield break;

            Debug.LogWarning(currentCmdIndex + " / " + stageCommands.Count);

            cmdExecutor.ExecuteCommand(stageCommands[currentCmdIndex++]);

            
            while (EnemyAI.unitIsActing)
            {
                yield return new WaitForSeconds(1.0f);
            }
        }
    }

    /// <summary>
    /// Counter behind initIdx; AddUnit pre-increments it for each non-prop unit.
    /// </summary>
    private int unitHeadCount;

    /// <summary>
    /// Builds a new stage from quest data; without a quest, a fixed test stage is built instead.
    /// Otherwise the map, skill snapshot and AI come first, then props, then enemies or the PvP
    /// opponent's team, quest units, allies and chests. AI targets, objective markers and the song
    /// state come last.
    /// </summary>
    public void Setup()
    {
        // just a testing stage used by QuestMenu and CN scene
        if (quest == null)
        {
            SetupTestStage();
            return;
        }

        unitHeadCount = 0;

        MapContainer map = gameObject.AddComponent<MapContainer>();

        SetupMap(map);

        //防止處於Ally在死亡狀態而無法在次開始關卡
        if (ClientData.instance.UserData != null)
        {
            originalSkills = new List<ObjectContainer>();

            //這裡是存每個人的ID及個數
            for (int i = 0; i < ClientData.instance.UserData.skills.Count; i++)
            {
                ObjectContainer tempContainer = new ObjectContainer();
                tempContainer.id = ClientData.instance.UserData.skills[i].id;
                tempContainer.num = ClientData.instance.UserData.skills[i].num;
                originalSkills.Add(tempContainer);
            }
        }

        AI.SetupAIs();

        QuestPassData.BGM = quest.BGM;
        QuestPassData.Width = quest.width;
        QuestPassData.Height = quest.height;

        int eventListLen = 0;

        //add props
        if (quest.props != null && quest.props.Count > 0)
        {
            // Props are created on team 2 and receive the slot overrides for the current
            // difficulty.
            for (int i = 0; i < quest.props.Count; i++)
            {
                QuestObject.UnitSlot p = quest.props[i];
                Unit prop = AddUnit(p.id, p.x, p.y, p.dir, 2, null, true);
     
                if (p.levels != null && QuestPassData.difficulty < p.levels.Length)
                    prop.Lv = p.levels[QuestPassData.difficulty];

                prop.Lv = 1;
                OverrideUnitStuffs(prop, p, QuestPassData.difficulty);
            }
        }

        if (!QuestPassData.IsPvP)
        {
            // add enemies
            eventListLen = quest.enemys.Count;

            // Every enemy slot is put on team 3. Slots with a later turn wait in unitsToDeploy for
            // CheckEvent.
            for (int i = 0; i < eventListLen; i++)
            {
                QuestObject.UnitSlot us = quest.enemys[i];
                us.team = 3;

                if (us.turn > 0)
                {
                    if (unitsToDeploy == null)
                        unitsToDeploy = new List<QuestObject.UnitSlot>();

                    unitsToDeploy.Add(us);
                }
                else
                {
                    Unit u = AddUnit(us, 0);
                }
            }
        }
        else
        {
            // In PvP, the selected opponent's team fills the quest's enemy positions in order, up
            // to the length of the shorter list, using the opponent's avatar.
            if (ClientData.instance.PvPRankingDataList == null || ClientData.instance.PvPRankingDataList.Count == 0)
            {
                Debug.LogWarning("No PvP opponent!!!!!");
            }
            
            int SelectUserIndex = ClientData.instance.PvPRankingObjIndex;
            var SelectAvatarObjIndex = ClientData.instance.PvPAvatarObjIndex;

            RankingObject _RankingObjUserTemp;
            _RankingObjUserTemp = ClientData.instance.PvPRankingDataList[SelectUserIndex];
            AvatarObject _avatarUserTemp = ClientData.instance.PvPAvatarData[SelectAvatarObjIndex];

            if (_avatarUserTemp == null)
            {
                Debug.LogError("No corresponding avatar data!!!!!!!!!!!!!!");
                return;
            }

            for (int i = 0; i<_RankingObjUserTemp.team.Count && i<quest.enemys.Count; i++)
            {
                var _enmId = _RankingObjUserTemp.team[i];
                int _enmLv = 1;

                var createdTmp = AddUnit(_enmId, quest.enemys[i].x, quest.enemys[i].y, quest.enemys[i].dir, 3, _avatarUserTemp);

                // Each enemy takes the level listed for its id in the opponent's units, or 1 when
                // the id is not listed.
                for (int j = 0; j < _RankingObjUserTemp.units.Count; j++)
				{
					if( _RankingObjUserTemp.units[j].id == _enmId)
					{
                        _enmLv = _RankingObjUserTemp.units[j].lv;
						break;
					}
				}

                createdTmp.Lv = _enmLv;
                createdTmp.ownerUID = _RankingObjUserTemp.UID;
            }
        }


		if (quest.units != null && quest.units.Count > 0)
		{
			eventListLen = quest.units.Count;

			for (int i = 0; i < eventListLen; i++)
			{
				// any unit testing of variable positioner
				if (quest.units[i].turn > 0)
				{
					// Quest units with a later turn are deferred like enemies; the rest are
					// spawned at once with their slot's own team.
					if (unitsToDeploy == null)
						unitsToDeploy = new List<QuestObject.UnitSlot>();

					unitsToDeploy.Add(quest.units[i]);
				}
				else
				{
					AddUnit(quest.units[i], 0);
				}
			}
		}



        // add allies
        eventListLen = quest.allies.Count;

        // The team list comes from the guild dungeon team, the arena team or the normal team,
        // depending on the mode. A null list sends the player back to UISystem.
        int allyTeamSize = 0;
        int teamCounter = 0;
        int borrowCount = 0;
        List<UnitObject> uObj = new List<UnitObject>();
        List<int> teamMapping = new List<int>();

        if (!GlobalStates.tutorial && ClientData.instance.UserData != null)
        {
            List<int> temp;
            if (ClientData.instance.guildDungeon.IsInDungeonBattle())
            {
                temp = ClientData.instance.UserData.GetKnightGVETeamList(-1);
            }
            else if (ClientData.instance.kgArena.IsBattling())
            {
                temp = ClientData.instance.UserData.GetKnightGVGTeamList(-1);
            }
            else
            {
                temp = ClientData.instance.UserData.GetTeamList(-1);
            }

            if (temp == null)
            {
                Application.LoadLevel("UISystem");
                return;
            }

            allyTeamSize = temp.Count;

            List<UnitObject> allyUnits = ClientData.instance.UserData.units;

            uObj = allyUnits;
            teamMapping = temp;
        }

        List<int> addedAllyIDs = new List<int>();

        for (int i = 0; i < eventListLen; i++)
        {
            QuestObject.UnitSlot us = quest.allies[i];

            if (UnitDataObject.IsMyMainUnit(us.id))
            {
                //用account中設定的大頭照
                UnitObject uOut = uObj.Find(uObj2 => UnitDataObject.IsMyMainUnit(uObj2.id));
                // A main-unit slot is rewritten to the account's own main unit id, taken from the
                // account's units.
                us.id = uOut.id;
            }

            if (us.id == -1)
            {
                // A slot with id -1 takes the next team member not yet placed. teamCounter only
                // moves past members that were already added, so with a team list of [5, 7, 5] the
                // first slot takes 5, the second takes 7, and a third finds no one left and is
                // skipped.
                if (teamCounter >= allyTeamSize)
                    continue;

                #region create allies and pass to CreateLeaderBoard

                UnitObject uOut = null;

                while (teamCounter < allyTeamSize)
                {
                    uOut = uObj.Find(uObj3 => uObj3.id == teamMapping[teamCounter]);

                    if (!addedAllyIDs.Contains(uOut.id))
                        break;

                    teamCounter++;
                }

                if (teamCounter >= allyTeamSize)
                    continue;

                UnitDataObject umd = ClientData.GetUnitData(uOut.id);

                if (umd == null || (umd.isEpic && addedAllyIDs.Contains(uOut.id)))
                    continue;

                addedAllyIDs.Add(uOut.id);

                Unit u = AddUnit(uOut.id, us.x, us.y, us.dir, 0);

                // Slot levels for the current difficulty are used when present; otherwise the
                // account unit's own level is used.
                if (us.levels != null && QuestPassData.difficulty < us.levels.Length)
                    u.Lv = us.levels[QuestPassData.difficulty];
                else
                    u.Lv = uOut.lv;

                u.ownerUID = ClientData.instance.UserData.UID;

				if(BaseLobbyMode.wantDegradateLevel)
				{
					DegradateAllyUnitLevel(quest, u);
				}

                // Thumbnail style 1 marks the first unit in the team list; other team members get
                // style 0.
                int bIdx = (u.UnitID == teamMapping[0]) ? 1 : 0;
                BattleThumbnail.Create(u, bIdx);

                #endregion
            }
            else if (us.id == -2) //幫手版本
            {
                // A slot with id -2 is the borrowed helper: there is at most one, and only when an
                // ally UID was chosen. A non-friend helper only needs cached data here and queues
                // a reinforcementHasArrived event for RunEventAsyc. A friend helper is looked up
                // in the friend caches, which then become the ally caches, and its leader is
                // spawned at once on team 0 with its weapon.
                if (QuestPassData.allyUID == string.Empty || borrowCount >= 1)
                    continue;

                borrowCount++;
                reinforceTurn = 2;
                UserDataObject allyUserData = null;
                UnitObject uOut = null;
                AvatarObject ao = null;
                int team = 0;
                if (QuestPassData.allyIsFriend == false)
                {
                    if (ClientData.instance.allyUserCache == null)
                        continue;

                    if (ClientData.instance.allyAvatarCache == null)
                        continue;

                    quest.events.Add(new QuestObject.Event("reinforcementHasArrived", 2));
                }
                else
                {
                    ClientData.instance.allyUserCache = null;
                    ClientData.instance.allyAvatarCache = null;
                    team = 0;
                    for (int fi = 0; fi < ClientData.instance.friendUserDataCache.Count; fi++)
                    {
                        if (ClientData.instance.friendUserDataCache[fi].UID == QuestPassData.allyUID)
                        {
                            allyUserData = ClientData.instance.friendUserDataCache[fi];
                            break;
                        }
                    }
                    if (allyUserData == null)
                        continue;

                    for (int ai = 0; ai < ClientData.instance.friendAvatarCache.Count; ai++)
                    {
                        if (ClientData.instance.friendAvatarCache[ai].UID == QuestPassData.allyUID)
                        {
                            ao = ClientData.instance.friendAvatarCache[ai];
                        }
                    }

                    if (ao == null)
                        continue;

                    ClientData.instance.allyUserCache = allyUserData;
                    ClientData.instance.allyAvatarCache = ao;
                    uOut = allyUserData.GetLeader();

                    Unit friendUnit;

                    WeaponObject friendWeapon = ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment(uOut.userID, uOut.id, null);

					if(UnitDataObject.IsMyMainUnit(uOut.id))
					{
						friendUnit = AddUnit(uOut.id, us.x, us.y, us.dir, team, ao, false, friendWeapon);
					}
					else
					{
						friendUnit = AddUnit(uOut.id, us.x, us.y, us.dir, team, null, false, friendWeapon);
					}

                    SetupAllyUnit(friendUnit, uOut, true);
                    
                    friendUnit.aiType = (AI.AIType)us.aiType;
                    friendUnit.SetAIRandom(us.aiRandom);
                    if (friendUnit.Team == 0)
                        friendUnit.ownerUID = ClientData.instance.allyAvatarCache.UID;
                    else
                        friendUnit.ownerUID = "AI";

                    BattleThumbnail.Create(friendUnit, 2);
                }
            }
            else
            {
                // Fixed ally slots with team -1 join team 0, and an epic unit that is already
                // placed is not added again.
                if (us.team == -1)
                    us.team = 0;

                UnitDataObject umd = ClientData.GetUnitData(us.id);

                if (umd == null || (umd.isEpic && addedAllyIDs.Contains(us.id)))
                    continue;

                addedAllyIDs.Add(us.id);

                if (us.turn > 0)
                {
                    if (unitsToDeploy == null)
                        unitsToDeploy = new List<QuestObject.UnitSlot>();

                    unitsToDeploy.Add(us);
                }
                else
                {
                    Unit u = AddUnit(us.id, us.x, us.y, us.dir, us.team);

                    if (us.levels != null && QuestPassData.difficulty < us.levels.Length)
                        u.Lv = us.levels[QuestPassData.difficulty];
                    else if (quest.levels != null && QuestPassData.difficulty < quest.levels.Count)
                        u.Lv = quest.levels[QuestPassData.difficulty];
                    else
                        u.Lv = quest.levels[0];

                    u.aiType = (AI.AIType)us.aiType;
                    u.SetAIRandom(us.aiRandom);

                    if (u.Team == 0)
                    {
                        // In a tutorial, or without account data, the unit keeps its default owner
                        // UID.
                        if (!GlobalStates.tutorial && ClientData.instance.UserData != null)
                            u.ownerUID = ClientData.instance.UserData.UID;

                        BattleThumbnail.Create(u, 0);
                    }
                    else
                        u.ownerUID = "AI";

                    OverrideUnitStuffs(u, us, QuestPassData.difficulty);
                }
            }
        }

        #region place chests

        // Each cached chest drop gets a random free cell. Up to 50 tries look for an existing,
        // passable cell with no unit and no other chest. A chest whose tries all fail is not
        // placed, so the board can show fewer chests than there are drops.
        if (!GlobalStates.tutorial && ClientData.instance.UserData != null)
        {
            List<Grid> chestCells = new List<Grid>();

            if (ClientData.instance.stageCache == null)
            {
                Debug.LogWarning("stage cache is null!!! (" + QuestPassData.AreaID + "," + QuestPassData.StageID + "): " + JsonMapper.ToJson(ClientData.instance.stageCache));
            }

            if (ClientData.instance.stageCache.chest == null)
            {
                Debug.LogWarning("chest is null!!! (" + QuestPassData.AreaID + "," + QuestPassData.StageID + "): " + JsonMapper.ToJson(ClientData.instance.stageCache));
            }

            int chestCount = ClientData.instance.stageCache.chest.Count;
            for (int i = 0; i < chestCount; i++)
            {
                Point temp;
                temp = new Point(0, 0);
                Grid g = null;

                int tryy = 0;
                while (g == null && tryy++ < 50)
                {
                    temp.X = UnityEngine.Random.Range(0, map.Grids.GetLength(0));
                    temp.Y = UnityEngine.Random.Range(0, map.Grids.GetLength(1));

                    g = map.GetGrid(temp);

                    if (g == null || !g.CanPass || GetUnit(temp) != null || chestCells.Contains(g))
                    {
                        g = null;
                    }
                }

                if (g == null)
                    continue;

                GameObject go = Instantiate(GetVFXPrefab("FX/Item"), Vector3.zero, Quaternion.identity) as GameObject;
                Chest c = go.GetComponent<Chest>();
                c.X = temp.X; c.Y = temp.Y;
                c.transform.position = new Vector3(temp.X, g.rawHeight, temp.Y);
                Chests.Add(c);
                chestCells.Add(g);
            }
        }

        #endregion

        AI.SetupAITargets();
        PlaceTargetIcon();

        AliveTactics = new LiveTactics();
    }

    /// <summary>
    /// Attaches a quest marker to a unit: Target2 for a VIP to defend, Target otherwise. Any
    /// existing marker on the unit is closed first, and the new one is parented to the unit and
    /// raised by 0.3 times its vertical scale.
    /// </summary>
    public void PlaceTargetIconUnit(Unit VIP, QuestConditionType qType)
    {
        String targetName = "FX/Target";
        switch (qType)
        {
            case QuestConditionType.DefendVIP:
                targetName = "FX/Target2";
                break;
            case QuestConditionType.Assassinate:
                targetName = "FX/Target";
                break;
        }

        GameObject go = ((GameObject)Instantiate(Resources.Load(targetName)));

        if (VIP.questGoal != null)
            VIP.questGoal.CloseBuff();

        VIP.questGoal = go.GetComponent<SongController>();
        if (VIP.questGoal == null) VIP.questGoal = go.AddComponent<SongController>();
        VIP.questGoal.CreateBuff();

        VIP.questGoal.transform.parent = VIP.transform;
        VIP.questGoal.transform.position = VIP.transform.position + new Vector3(0, 0.3f * VIP.transform.localScale.y, 0);
    }

    /// <summary>
    /// Places objective markers for each quest condition. Conditions and types are parallel lists.
    /// VIP conditions list unit ids, and spot conditions list x, y pairs, so a list of [2, 3, 5, 6]
    /// marks cells (2, 3) and (5, 6). Spot markers are not parented and sit 0.5 above the cell
    /// height.
    /// </summary>
    public void PlaceTargetIcon(bool restart = false)
    {
        if (quest.conditions != null && quest.conditionTypes != null)
        {
            String targetName = "FX/Target";
            for (int i = 0; i < quest.conditionTypes.Count; i++)
            {
                QuestConditionContent targetGoal = quest.conditions[i];
                QuestConditionType qType = (QuestConditionType)quest.conditionTypes[i];

                if (qType == QuestConditionType.DefendVIP ||  qType == QuestConditionType.Assassinate)
                {
                    int countList = 0;
                    while(countList < targetGoal.list.Count)
                    {
                        Unit VIP = Units.Find(u => { return u.UnitID == targetGoal.list[countList]; });
                        if (VIP == null)
                        {
                            Debug.LogWarning("place VIP failed!! q(" + quest.id + ") units:" + JsonMapper.ToJson(Units) + ", targetGoal:" + JsonMapper.ToJson(targetGoal)); 
                        }
                        PlaceTargetIconUnit(VIP, qType);
                        countList++;
                    }
                }
                else if (qType == QuestConditionType.DefendSpot || qType == QuestConditionType.OccupySpot)
                {
                    for (int j = 0; j < targetGoal.list.Count; j += 2)
                    {
                        switch (qType)
                        {
                            case QuestConditionType.DefendSpot:
                                targetName = "FX/Target4";
                                break;
                            case QuestConditionType.OccupySpot:
                                targetName = "FX/Target3";
                                break;
                        }

                        GameObject go = ((GameObject)Instantiate(Resources.Load(targetName)));

                        SongController battleGoal = go.GetComponent<SongController>();
                        if (battleGoal == null) battleGoal = go.AddComponent<SongController>();
                        battleGoal.CreateBuff();

                        Vector3 _tPosition = MapContainer.GetInstance().Grids[targetGoal.list[j], targetGoal.list[j + 1]].transform.position;
                        battleGoal.transform.position
                            = new Vector3(_tPosition.x, MapContainer.GetInstance().GetGridHeight(targetGoal.list[j], targetGoal.list[j + 1]) + 0.5f, _tPosition.z);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fixed 8 by 8 test battle with three team 3 units and three team 0 units. AreaID is set to
    /// -1, which makes SaveToJSON return an empty string for it.
    /// </summary>
    public void SetupTestStage()
    {
        unitHeadCount = 0;

        MapContainer map;
        map = gameObject.AddComponent<MapContainer>();
        Chests.Clear();

        QuestPassData.BGM = "Boss";

        TableCreator.Create(8, 8);

        quest = new QuestObject();
        quest.width = 8;
        quest.height = 8;
        quest.enemys = new List<QuestObject.UnitSlot>();
        quest.allies = new List<QuestObject.UnitSlot>();

        questConditions = quest.GenerateConditions();

        AI.SetupAIs();

        map.GenMap();

        Unit u;

        u = AddUnit(4999, 4, 5, 1, 3);
        u.Lv = 40;

        u = AddUnit(4214, 3, 6, 1, 3);
        u.Lv = 40;
        u = AddUnit(4214, 5, 6, 1, 3);
        u.Lv = 40;

        u = AddUnit(3001, 4, 1, 0, 0);
        u.Lv = 50;

        u = AddUnit(3002, 3, 1, 0, 0);
        u.Lv = 50;

        u = AddUnit(3003, 3, 0, 0, 0);
        u.Lv = 50;

        AI.SetupAITargets();

        QuestPassData.AreaID = -1;

        AliveTactics = new LiveTactics();
    }

    /// <summary>
    /// Sets up a borrowed unit from another player's unit data. The level is capped at the highest
    /// level in the player's own team, with a minimum of 1; for example, a level 50 helper with a
    /// best team member at 35 plays at 35. Skills are rebuilt from skill1 to skill3, each with 10
    /// uses, or NOLIMIT when fixed. Returns false on null input or when there is no team list.
    /// </summary>
    public bool SetupAllyUnit(Unit u, UnitObject uo, bool isFriendAlly = false)
    {
        if (u == null || uo == null)
            return false;

        u.isBorrowed = true;

        int maxLv = 1;

        List<int> teamIDs = ClientData.instance.UserData.GetTeamList(-1);

        if (teamIDs == null)
            return false;

        teamIDs.ForEach(id =>
            {
                UnitObject _UnitObject = ClientData.instance.GetUnit(id);

                maxLv = Math.Max(maxLv, _UnitObject.lv);
            });

        if (uo.GetLv() > maxLv)
            u.Lv = maxLv;
        else
            u.Lv = uo.GetLv();

        UnitDataObject udo = ClientData.GetUnitData(uo.id);

        if (u.Skills == null)
            u.Skills = new List<Unit.EquipSkill>();

        u.Skills.Clear();

        int withdrawLv = -2;

        List<SkillObject> skillObjs = ClientData.instance.UserData.skillObjs;

        if (isFriendAlly && ClientData.instance.allyUserCache.skillObjs != null)
            skillObjs = ClientData.instance.allyUserCache.skillObjs;

        // For a friend helper, the level comes from the matching skill object when one is found;
        // otherwise -2 is passed as the level.
        if (uo.skill1 >= 0)
        {
            if (isFriendAlly)
            {
                SkillObject so = skillObjs.Find(sk => { return sk.id == uo.skill1; });

                if (so != null)
                    withdrawLv = so.GetLv();
            }

            u.Skills.Add(new Unit.EquipSkill(
                uo.skill1,
                (!udo.fixedSkill.Contains(uo.skill1)) ? 10 : (int)Unit.EquipSkill.Level.NOLIMIT,
                withdrawLv));
        }
        if (uo.skill2 >= 0)
        {
            if (isFriendAlly)
            {
                SkillObject so = skillObjs.Find(sk => { return sk.id == uo.skill2; });

                if (so != null)
                    withdrawLv = so.GetLv();
            }

            u.Skills.Add(new Unit.EquipSkill(
                uo.skill2,
                (!udo.fixedSkill.Contains(uo.skill2)) ? 10 : (int)Unit.EquipSkill.Level.NOLIMIT,
                withdrawLv));
        }
        if (uo.skill3 >= 0)
        {
            if (isFriendAlly)
            {
                SkillObject so = skillObjs.Find(sk => { return sk.id == uo.skill3; });

                if (so != null)
                    withdrawLv = so.GetLv();
            }

            u.Skills.Add(new Unit.EquipSkill(
                uo.skill3,
                (!udo.fixedSkill.Contains(uo.skill3)) ? 10 : (int)Unit.EquipSkill.Level.NOLIMIT,
                withdrawLv));
        }

        return true;
    }

    /// <summary>
    /// Caps the unit's level at the quest's threshold for the current difficulty, loading the quest
    /// by id when none is given. Returns false when the quest has no threshold for this difficulty.
    /// </summary>
    public bool DegradateAllyUnitLevel(QuestObject qo, Unit u)
    {
		if(qo == null)
		{
			qo = QuestObject.GetQuestObject(QuestPassData.StageID, QuestPassData.AreaID);
		}

    	if(u == null || qo == null || qo.levelBonusThres == null || QuestPassData.difficulty >= qo.levelBonusThres.Count)
			return false;

		int maxLevel = qo.levelBonusThres[QuestPassData.difficulty];
		
		if (u.Lv > maxLevel)
			u.Lv = maxLevel;

    	return true;
    }

    /// <summary>
    /// Collects the units whose passive skills should show at stage start, then runs them one
    /// second later. Master data switches can exclude non-player passives and the passives of
    /// borrowed allies. Outside co-op, when a leader is known, the leader's passive is the only one
    /// counted among player units. Each passive id is used once, by the first unit found with it.
    /// </summary>
    public void PSkillActive()
    {
        List<Unit> pUnits = new List<Unit>();

        int _leaderID = -1;
        if (ClientData.instance.UserData != null)
        {
            List<int> lstMyTeam;
            if (ClientData.instance.guildDungeon.IsInDungeonBattle())
                lstMyTeam = ClientData.instance.UserData.GetKnightGVETeamList(-1);
            else
                lstMyTeam = ClientData.instance.UserData.GetTeamList(-1);

            if (lstMyTeam.Count >= 1)
                _leaderID = lstMyTeam[0];
        }

        ClientData.MasterDataSwitcher _MasterDataSwitcher = ClientData.GetMasterData();
        foreach (Unit u in Units)
        {
            if (u == null || u.passiveSkills == null)
                continue;

            if (_MasterDataSwitcher.noEnemyPassive && (int)u.GetFaction() != (int)Unit.Faction.Player)
                continue;

            if (_MasterDataSwitcher.noFriendPassive && (int)u.GetFaction() == (int)Unit.Faction.Player && u.isBorrowed == true)
                continue;

            if ((int)u.GetFaction() == (int)Unit.Faction.Player && IsCoOp == false && _leaderID != -1 && u.UnitID != _leaderID)
                continue;

            if (u.passiveSkills.id > 0)
            {
                int existed = pUnits.FindIndex(listedUnit =>
                {
                    return listedUnit.passiveSkills.id == u.passiveSkills.id;
                });
                if (existed >= 0)
                    continue;

                pUnits.Add(u);
            }
        }

        StartCoroutine(MiscUtilities.DelayedLambda0Arg(1.0f,
            () =>
            {
                StartCoroutine(TriggerPSkillForAll(pUnits));
            }));
    }

    public BossHPBar gvEBossHPUI;

    int gvEBossHP_Origin = -1;

    /// <summary>
    /// Finds the guild dungeon boss among enemy units using the dungeon design's boss id and shows
    /// its HP bar. Without account data the id stays -1, so the bar is hidden. The boss's HP at
    /// this moment becomes the base for accumulated damage.
    /// </summary>
    public void SetupGvEUI()
    {
        if (gvEBossHPUI == null)
            return;

        int bossID = -1;
        gvEBoss = null;

        if (ClientData.instance.UserData != null)
        {
            if (!ClientData.instance.guildDungeon.IsInDungeonBattle())
                return;

            GuildDungeonDesignData gddd = ClientData.instance.guildDungeon.GetCurDungeonDesignDataForBattle();

            if (gddd == null)
                return;

            bossID = gddd.Boss_id;
        }

        if (bossID >= 0)
        {
            for (int i = 0; i < Units.Count; i++)
            {
                if (Units[i].UnitID == bossID && Units[i].Team == (int)Unit.Faction.Enemy)
                {
                    gvEBoss = Units[i];
                    break;
                }
            }
        }

        if (gvEBoss == null)
        {
            gvEBossHPUI.gameObject.SetActive(false);
            Debug.LogWarning("GvE Boss not found!! UnitID:" + bossID);
            return;
        }

        gvEBossHP_Origin = (int)gvEBoss.HP;

        UpdateGvEUI(true);

        gvEBossHPUI.gameObject.SetActive(true);
    }

    /// <summary>
    /// Refreshes the boss bar text, fill and damage dealt. For example, with a starting HP of
    /// 10000, MaxHP 10000 and current HP 7500, the fill is 0.75 and the damage shows 2500. Unless
    /// blindUpdate is set, a hidden bar is not updated.
    /// </summary>
    public void UpdateGvEUI(bool blindUpdate = false)
    {
        if (gvEBossHPUI == null || gvEBoss == null)
            return;

        if (!blindUpdate && !gvEBossHPUI.gameObject.activeSelf)
            return;

        gvEBossHPUI.HP.text = gvEBoss.HP + "/" + gvEBoss.MaxHP;
        gvEBossHPUI.ProgessBar.value = (float)((int)gvEBoss.HP) / (int)gvEBoss.MaxHP;
        gvEBossHPUI.accuDmg.text = (gvEBossHP_Origin - (int)gvEBoss.HP).ToString();
    }

    /// <summary>
    /// Waits up to 45 real seconds for every co-op player to finish loading, checking every quarter
    /// second and showing how many are still loading. On timeout it shows a failure, fades out and
    /// returns to UISystem; otherwise the callback runs.
    /// </summary>
    private IEnumerator WaitCoOpStart(Action endingCallback)
    {
        bool ended = false;

        MultiplayController mc = MultiplayController.GetInstance();

        StageMode.instance.UpdateWindowObject.Title(Caption.Get("RaidWaitingForPlayerTitle"));

        float startTime = Time.realtimeSinceStartup, countDown = 45;

        while (!ended && Time.realtimeSinceStartup - startTime <= countDown)
        {
            float timeRemain = countDown - (Time.realtimeSinceStartup - startTime);

            if (timeRemain < 0)
            {
                ended = mc.AllDoneLoading();
                break;
            }

            string msg = string.Format(Caption.Get("RaidWaitingForPlayerMsg"), mc.PlayerOnHaltCount(), Mathf.RoundToInt(timeRemain));

            StageMode.instance.UpdateWindowObject.Message(msg, -1);

            mc.Wait(false);

            yield return new WaitForSeconds(0.25f);

            ended = mc.AllDoneLoading();
        }

        if (!ended)
        {
            StageMode.instance.UpdateWindowObject.Message(string.Format(Caption.Get("ConnectRaidFail"), "Timeout"), -1);
            yield return new WaitForSeconds(3.0f);
            StageMode.instance.transition.FadeOut(false);
            yield return new WaitForSeconds(1.0f);
            Application.LoadLevel("UISystem");
        }
        else
        {
            mc.Wait(false);
            endingCallback.Invoke();
        }
    }

    /// <summary>
    /// Opens the battle. The turn is set to in progress and then changed to the player, scene buff
    /// props are placed, music starts and the end flags are cleared. Saved zone buffs are redrawn.
    /// With account data, stage-start passives run on a new stage, or on a continue that is still
    /// on turn 1. Co-op then waits for all players, and playback starts replaying five seconds
    /// later.
    /// </summary>
    public void StageStart()//Stage Start
    {
        gameState.CurrentTurn = (int)GameState.Turn.InProgress;

        gameState.ChangeTurn(0);

        MapContainer.GetInstance().SetPlaceSceneBuffProp();

        if (!string.IsNullOrEmpty(QuestPassData.BGM))
        {
            MusicManager.play("BGM/" + QuestPassData.BGM, 1f, 1f);
        }
        else
        {
            MusicManager.play("BGM/SystemStage/ally", 1f, 1f);
        }

        MusicManager.getMusicPlayer().audio.ignoreListenerVolume = true;

        stageEnded = false;
        mainAIRunning = false;
        gameIsEnding = false;

        if (ContinueZoneBuff != null)
        {
            string themeString = "Tiles/" + quest.theme;

            for (int i = 0; i < ContinueZoneBuff.Count; i++)
            {
                //叫第一個Grid Effect進來，以第一個Unit為圓心點做出圓型
                Grid uGirdIndex = MapContainer.GetInstance().GetGrid(new Point(ContinueZoneBuff[i].x, ContinueZoneBuff[i].y));

                // Pattern 0 uses range 0 and pattern 2 uses range 1; other patterns use the zone's
                // own range.
                int zoneShape = ZoneBuff.GetPattern(ContinueZoneBuff[i].buffId);
                int LightArea = ZoneBuff.GetRange(ContinueZoneBuff[i].buffId);

                if (zoneShape == 0)
                    LightArea = 0;
                else if (zoneShape == 2)
                    LightArea = 1;

                LightUpCells(
                    uGirdIndex.pos,
                    new Point(0, LightArea),
                    GameState.Turn.Player,
                    ZoneBuff.GetPattern(ContinueZoneBuff[i].buffId),
                    Grid.FXState.EffectCell);

                Grid[,] gs = MapContainer.GetInstance().Grids;
                int xLen = gs.GetLength(0);
                int yLen = gs.GetLength(1);
                for (int xi = 0; xi < xLen; xi++)
                {
                    for (int yi = 0; yi < yLen; yi++)
                    {
                        var g = gs[xi, yi];

                        // Each cell lit by LightUpCells receives a buff tagged with
                        // unitPlaceBuffId. Only the saved centre cell gets isCenter and the zone's
                        // prop object, which RemovePlaceBuff hides when the buff ends.
                        if (g.isActive)
                        {
                            GridBuff gb = new GridBuff();
                            gb.isCenter = false;
                            gb.unitPlaceId = unitPlaceBuffId;
                            gb.buffId = ZoneBuff.GetBuffs(ContinueZoneBuff[i].buffId);
                            gb.buffTurn = ContinueZoneBuff[i].during;
                            gb.objId = ZoneBuff.GetObjId(ContinueZoneBuff[i].buffId);

                            if (g.pos.X == ContinueZoneBuff[i].x && g.pos.Y == ContinueZoneBuff[i].y)
                            {
                                gb.isCenter = true;
                                gb.obj = MapContainer.GetInstance().PlaceSceneBuffProp(
                                    themeString,
                                    ZoneBuff.GetObjId(ContinueZoneBuff[i].buffId),
                                    ContinueZoneBuff[i].x,
                                    ContinueZoneBuff[i].y,
                                    MapContainer.GetInstance().TileRoot);
                            }

                            g.GridBuffs.Add(gb);

                            Unit u = GetUnit(g.pos);

                            if (u != null)
                                u.CheckPlaceBuff();

                            // Each cell is switched off after it takes its buff, before the next
                            // zone is lit and scanned.
                            g.LitSwitch(false);
                        }
                    }
                }

                unitPlaceBuffId++;
            }
            ContinueZoneBuff = null;
        }

        List<Unit> pUnits = new List<Unit>();

        if (ClientData.instance.UserData != null)
        {
            if (StageMode.instance.shouldContinue == false || gameState.TurnCount == 1)
            {
                PSkillActive();
            }
        }

        if (IsCoOp)
        {
            MultiplayController mc = MultiplayController.GetInstance();

            mc.hostUID = ClientData.instance.raidCache.hostID;
            mc.SetupUIDLists();

            coOpWaiting = true;

            mc.AllStartWaiting();

            StageMode.instance.UpdateWindowObject.Open(false);

            StartCoroutine(WaitCoOpStart(() =>
            {
                coOpWaiting = false;

                StageMode.instance.UpdateWindowObject.Close();

                mc.StartCmdLoop();

                mc.FocusToUnitOfPlayer(mc.hostUID);

                if (mc.IsHosting())
                {
                    mc.StartCountDown(false);
                    StageMode.instance.TimeBoard.Show(ClientData.instance.AvatarData.name, mc.thinkTimeThres, mc.hostUID);
                }
            }));

            waitForCoOpRetry = 0;
        }
        else if (playback)
        {
            StartCoroutine(MiscUtilities.DelayedLambda0Arg(5.0f,
                () =>
                {
                    StartCoroutine(StageCmdExecLoop(0));
                }));
        }

        AssetManager.GetInstance().PurgeTileBundle();
    }

    /// <summary>
    /// Shows each collected passive in turn, with 0.2 seconds between them, while the table is
    /// frozen, then lets a random unit speak its stage line.
    /// </summary>
    IEnumerator TriggerPSkillForAll(List<Unit> list)
    {
        if (list == null || list.Count <= 0)
            yield break;

        TableCreator.Freeze(true);

        IEnumerator e = null;

        for (int i = 0; i < list.Count; i++)
        {
            e = TriggerPSkill(list[i]);

            while (e.MoveNext())
                yield return e.Current;

            yield return new WaitForSeconds(0.2f);
        }

        TableCreator.Freeze(false);

        e = RandomUnitSpeak(SpeakEvent.stage);

        while (e.MoveNext())
            yield return e.Current;

        yield break;
    }

    /// <summary>
    /// Rebuilds avatar data from a unit's AvatarConfig so the passive banner can draw a main unit.
    /// Gender "g" maps to girl and anything else to boy. Returns null when there is no
    /// AvatarConfig.
    /// </summary>
    private AvatarObject GetMyUnityAO(Unit u)
    {
        AvatarConfig AC = u.GetComponent<AvatarConfig>();
        AvatarObject ao = null;
        if (AC != null)
        {
            ao = new AvatarObject();
            CharactorGen cg = new CharactorGen();
            ao.gender = (int)CharactorGen.charGender.BOY;
            if (AC.Gender == "g")
                ao.gender = (int)CharactorGen.charGender.GIRL;
            else
                ao.gender = (int)CharactorGen.charGender.BOY;

            ao.faceID = AC.HeadID;
            ao.hairID = AC.HairID;
            ao.hairColorID = cg.ColorToID(AC.HairColor);
            ao.skinColorID = cg.SkinColorToID(AC.SkinColor);
            ao.eyesColorID = cg.ColorToID(AC.EyeColor);
        }

        return ao;
    }

    /// <summary>
    /// Applies a unit's intermission passives in four groups: buffs to friendly units, buffs to
    /// enemy units, morale for its own team and morale for the opposing team. A buff group only
    /// affects units matching the effect's element or class, and negative buff ids are skipped. The
    /// banner is shown for the first group that applies and not again.
    /// </summary>
    IEnumerator TriggerPSkill(Unit u)
    {
        if (u == null || u.passiveSkills == null)
            yield break;

        int psid = u.passiveSkills.id;

        List<int> buffIDs = null;

        IEnumerator e = null;

        List<PassiveSkill.Effect> comps;

        comps = u.passiveSkills.getPSEffects(
            Unit.Faction.Neutral,
            PassiveSkill.TriggerTime.Intermission,
            PassiveSkill.Type.Buff,
            PassiveSkill.TypeEffect.Giving);

        if (comps != null)
        {
            for (int i = 0; i < comps.Count; i++)
            {
                PassiveSkill.Effect psComponent = comps[i];

                if (psComponent != null)
                {
                    buffIDs = psComponent.getParam();

                    if (buffIDs == null || buffIDs.Count <= 0)
                        continue;

                    AvatarObject ao = null;
                    if (UnitDataObject.IsMyMainUnit(u.UnitID))
                        ao = GetMyUnityAO(u);

                    // e stays non-null after this, and the later groups use that to skip showing
                    // the banner again.
                    e = panelInfo.pSkillActive.Show(u.UnitID, psid, ao);

                    while (e.MoveNext())
                        yield return e.Current;

                    foreach (Unit uInMap in Units)
                    {
                        if (!u.IsFriendly(uInMap))
                            continue;

                        if (!psComponent.hasFactionElement(uInMap.UnitElement)
                            && !psComponent.hasFactionClass(uInMap.UnitClass))
                            continue;

                        for (int j = 0; j < buffIDs.Count; j++)
                        {
                            if (buffIDs[j] < 0)
                                continue;

                            BattleLogic.HandleBuff(u, uInMap, buffIDs[j]);
                        }
                    }
                        
                }
            }
        }

        comps = u.passiveSkills.getPSEffects(
            Unit.Faction.Enemy,
            PassiveSkill.TriggerTime.Intermission,
            PassiveSkill.Type.Buff,
            PassiveSkill.TypeEffect.Giving);

        if(comps != null)
        {
            for (int i = 0; i < comps.Count; i++)
            {
                PassiveSkill.Effect psComponent = comps[i];

                if (psComponent != null)
                {
                    buffIDs = psComponent.getParam();

                    if (buffIDs == null || buffIDs.Count <= 0)
                        continue;

                    AvatarObject ao = null;
                    if (UnitDataObject.IsMyMainUnit(u.UnitID))
                        ao = GetMyUnityAO(u);

                    if( e == null)
                    {
                        e = panelInfo.pSkillActive.Show(u.UnitID, psid, ao);

                        while (e.MoveNext())
                            yield return e.Current;
                    }

                    foreach (Unit uInMap in Units)
                    {
                        if (u.IsFriendly(uInMap))
                            continue;

                        if (!psComponent.hasFactionElement(uInMap.UnitElement)
                            && !psComponent.hasFactionClass(uInMap.UnitClass))
                            continue;

                        for (int j = 0; j < buffIDs.Count; j++)
                        {
                            if (buffIDs[j] < 0)
                                continue;

                            BattleLogic.HandleBuff(u, uInMap, buffIDs[j]);
                        }
                    }

                }
            }
        }


        comps = u.passiveSkills.getPSEffects(
            Unit.Faction.Neutral,
            PassiveSkill.TriggerTime.Intermission,
            PassiveSkill.Type.Morale,
            PassiveSkill.TypeEffect.Increase);

        if (comps != null)
        {
            for (int i = 0; i < comps.Count; i++)
            {
                PassiveSkill.Effect psComponent = comps[i];

                if (psComponent != null)
                {
                    AvatarObject ao = null;
                    if (UnitDataObject.IsMyMainUnit(u.UnitID))
                        ao = GetMyUnityAO(u);

                    if(e == null)
                    {
                        e = panelInfo.pSkillActive.Show(u.UnitID, psid, ao);

                        while (e.MoveNext())
                            yield return e.Current;
                    }

                    GetInstance().SetMorale(
                        u.Team,
                        GetInstance().GetMorale(u.Team) + psComponent.propertyAdder);

                }
            }
        }

        comps = u.passiveSkills.getPSEffects(
            Unit.Faction.Enemy,
            PassiveSkill.TriggerTime.Intermission,
            PassiveSkill.Type.Morale,
            PassiveSkill.TypeEffect.Increase);

        if (comps != null)
        {
            for (int i = 0; i < comps.Count; i++)
            {
                PassiveSkill.Effect psComponent = comps[i];

                if (psComponent != null)
                {
                    AvatarObject ao = null;

                    if (UnitDataObject.IsMyMainUnit(u.UnitID))
                        ao = GetMyUnityAO(u);

                    if(e == null)
                    {
                        e = panelInfo.pSkillActive.Show(u.UnitID, psid, ao);

                        while (e.MoveNext())
                            yield return e.Current;
                    }

                    // The opposing team is 0 for a team 3 unit and 3 for a unit on any other team;
                    // for example, a team 0 unit's effect raises team 3's morale.
                    int team = u.Team;
                    if (team == 3)
                        team = 0;
                    else
                        team = 3;

                    GetInstance().SetMorale(team, GetInstance().GetMorale(team) + psComponent.propertyAdder);
                }
            }
        }
    }

    /// <summary>
    /// Points the camera at the first player unit that is active and has not acted; the camera does
    /// not move when there is none.
    /// </summary>
    public void LookAtNext()
    {
        Unit nextActorUnit = null;

        // find the 1st not actived unit
        foreach (Unit u in Units)
        {
            if (u.Team == (int)Unit.Faction.Player && u.IsActived == false && u.gameObject.activeSelf == true)
            {
                nextActorUnit = u;
                MainCamera.LookAt(nextActorUnit.transform.position, false);
                break;
            }
        }
    }

    /// <summary>
    /// Starts the round of AI turns that follows the player's turn.
    /// </summary>
    public void EndTrun()
    {
        StartCoroutine(MainAI());
    }

    public void BreakGame()
    {
        StopCoroutine("MainAI");
    }

    /// <summary>
    /// Static guard against overlapping MainAI runs. Being static, it is shared beyond this
    /// controller, so StageStart and both restart paths set it back to false.
    /// </summary>
    static bool mainAIRunning = false;

    /// <summary>
    /// Runs one AI team's turn. It sets the current turn, does nothing when no unit of the team is
    /// ready, waits for dying units, and plays the turn banner unless skipping. It then either
    /// replays recorded commands or moves ready units one at a time. In co-op, a non-host only
    /// waits in half-second steps for remote commands to finish the units. Lit cells and the team's
    /// flags are reset at the end.
    /// </summary>
    IEnumerator AITurns(int team)
    {
        IEnumerator e;

        if (stageEnded)
        {
            mainAIRunning = false;
            yield break;
        }

        gameState.CurrentTurn = team;

        int count = 0;

        foreach (Unit u in GetInstance().Units)
        {
            if (u.Team == team && !u.IsActived)
            {
                count++;
            }
        }

        if (count <= 0)
            yield break;

        if (skipAITurn)
        {
            WaitAllDyingUnitsNoAnim();
        }
        else
        {
            e = WaitAllDyingUnits();
            while (e.MoveNext())
            {
                yield return e.Current;
            }
        }

        if (stageEnded)
        {
            mainAIRunning = false;
            yield break;
        }


        if (skipAITurn)
        {
            gameState.ChangeTuntWithoutAnim((int)GameState.Turn.InProgress);
        }
        else
        {
            gameState.ChangeTurn((int)GameState.Turn.InProgress);
            FX.DarkScene(0.5f);

            panelInfo.ActionCaption.transform.parent.gameObject.SetActive(false);

            yield return new WaitForSeconds(1.5f);

            FX.LightScene(0.5f);

            yield return new WaitForSeconds(1.0f);

            panelInfo.ActionCaption.transform.parent.gameObject.SetActive(true);
        }

        if (playback)
        {
            e = StageCmdExecLoop(team);
            while (e.MoveNext())
            {
                yield return null;
            }
        }
        else
        {
            Unit.Faction faction = Unit.ConvertToFaction(gameState.CurrentTurn);

            if (faction == Unit.Faction.Enemy)
			{
				AI.currentNote = AI.enemyNote;
			}
			else if (faction == Unit.Faction.Player)
			{
				AI.currentNote = AI.allyNote;
			}
			else
			{
				AI.currentNote = AI.neutralNote;
			}

            bool aiTurnEnded = false;
            while(!aiTurnEnded)
            {
                Unit u = null;
                int i = 0;

                for (i = 0; i < Units.Count; i++)
                {
                    if (Units[i].Team == team && Units[i].IsActived == false && Units[i].gameObject.activeSelf == true)
                    {
                        u = Units[i];
                        break;
                    }
                }

                // Reaching the end of the list means no ready, active unit of the team is left.
                if (i == Units.Count)
                {
                    aiTurnEnded = true;
                    break;
                }

                if (IsCoOp && !MultiplayController.GetInstance().IsHosting())
                {
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }
                else
                {
                    e = MoveAIUnit(u);

                    while (e.MoveNext())
                    {
                        yield return null;
                    }

                    if (stageEnded)
                    {
                        mainAIRunning = false;
                        yield break;
                    }

                    if (!skipAITurn)
                        yield return new WaitForSeconds(0.6f);

                    BattlePanel.CurrentUnit = null;
                }
            }
        }

        // 保險都清一次
        TurnOffCells();
        SetTeamMemberActive(team);
    }

    /// <summary>
    /// Acts with a unit one or more times. Team 0 units use their own active-times count, other
    /// units with an occurring TimeBackTrack passive act as many times as its power, and everything
    /// else acts once. For a count of 2 the loop runs twice, and when that passive exists its
    /// banner shows on the last pass. Each pass clears IsActived and lets the AI evaluate and carry
    /// out its plan; the loop stops early if the unit dies.
    /// </summary>
    public IEnumerator MoveAIUnit(Unit u)
    {
        IEnumerator e = null;

        PassiveSkill.Effect uPSProp = u.passiveSkills.getSpecialEffect(PassiveSkill.Special.TimeBackTrack);

        int timeWarps = 1;

        if (u.Team == 0)
            timeWarps = u.BypassGetActiveTimes();
        else if (uPSProp != null && uPSProp.isOccurrence())
            timeWarps = uPSProp.GetPower();

        while (--timeWarps >= 0 && u != null && (int)u.HP > 0)
        {
            if (uPSProp != null && timeWarps == 0)
                panelInfo.SetPassiveSkills(u.passiveSkills.id, -1);

            u.IsActived = false;

            BattlePanel.CurrentUnit = u;

            AI.TestAI.Evaluate(u);

            e = AI.ExecuteThought(u, skipAITurn);

            while (e.MoveNext())
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Runs one full round after the player's turn. Events and turns run for teams 1, 2 and 3, with
    /// a stop check after each, then the turn count rises and win or loss is checked. For the
    /// player phase, start positions are recorded, cooldowns ticked, buffs and passives applied,
    /// units at zero HP killed, the battle saved, input restored and turn 0 events run. Co-op then
    /// syncs, and playback resumes.
    /// </summary>
    private IEnumerator MainAI()
    {
        if (stageEnded || mainAIRunning)
            yield break;

        mainAIRunning = true;

        TableCreator.Freeze(true);

        IEnumerator e;

        e = WaitAllDyingUnits();

        while (e.MoveNext())
        {
            yield return e.Current;
        }

        e = CheckEvent(1);

        while (e.MoveNext())
        {
            yield return e.Current;
        }

        e = AITurns(1);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        if (stageEnded)
        {
            mainAIRunning = false;
            yield break;
        }

        // Player units are reset after team 1's turn so they can act again next turn.
        GetInstance().SetTeamMemberActive(0);

        if (string.IsNullOrEmpty(QuestPassData.BGM) && !AliveTactics.isSinging)
            MusicManager.play("BGM/SystemStage/enemy", 1f, 1f);


        e = CheckEvent(2);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        e = AITurns(2);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        if (stageEnded)
        {
            mainAIRunning = false;
            yield break;
        }

        e = CheckEvent(3);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        e = AITurns(3);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        if (stageEnded)
        {
            mainAIRunning = false;
            yield break;
        }

        if (string.IsNullOrEmpty(QuestPassData.BGM) && !AliveTactics.isSinging)
            MusicManager.play("BGM/SystemStage/ally", 1f, 1f);

        gameState.TurnCount++;

        CheckWinLoseCondition();

        if (skipAITurn)
        {
            yield return new WaitForSeconds(0.6f);
            StageMode.instance.transition.FadeIn(true, 0.35f);

            skipAITurn = false;
        }

        TableCreator.Freeze(true);

        gameState.ChangeTurn((int)GameState.Turn.Player);

        // Team 0 units record their position at the start of the player turn; GetUnitForCombo
        // compares against it.
        foreach (Unit u in Units)
        {
            if (u != null && u.Team != 0)
                continue;

            u.lastGridPos.Assign(u.gridPos);
        }

        foreach (Unit u in Units)
        {
            if (u != null)
                u.ExcuteCD();
        }

        FX.DarkScene(0.5f);
        GetInstance().panelInfo.ActionCaption.transform.parent.gameObject.SetActive(false);

        yield return new WaitForSeconds(2f);

        FX.LightScene(0.3f);
        GetInstance().panelInfo.ActionCaption.transform.parent.gameObject.SetActive(true);

        e = HandleBuffAndPassive();
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        bool waitFlag = true;
        // The delayed lambda kills units left at zero HP, sets the rest to idle and checks the
        // result again; waitFlag holds this coroutine until the lambda has run.
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.51f, () =>
        {
            for (int i = Units.Count - 1; i >= 0; i--)
            {
                Unit u = Units[i];

                if (u != null)
                {
                    if ((int)u.HP <= 0)
                        u.Death(u);
                    else
                        u.PlayAnimation("Idle", 0.3f);
                }
            }
            CheckWinLoseCondition();

            waitFlag = false;
        }));

        while (waitFlag)
            yield return null;

        gameState.CurrentState = GameState.State.SelectUnit;

        if (!playback && !IsCoOp)
            SaveBattleStatus();

        if(!playback)
            sih.ChangeState<InitialState>();

        e = CheckEvent(0);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        mainAIRunning = false;
        TableCreator.Freeze(false);

        if (IsCoOp)
        {
            if (MultiplayController.GetInstance().IsHosting())
            {
                MultiplayController.GetInstance().SendSyncInfo();
            }
            else
            {
                e = MultiplayController.GetInstance().SyncStage();
                while (e.MoveNext())
                    yield return e.Current;
            }

            MultiplayController.GetInstance().FocusFirstPlayerUnit();
        }
        else if (playback)
        {
            StartCoroutine(StageCmdExecLoop(0));
        }

        FX.LightSceneInstantly();

        yield return null;
    }

    /// <summary>
    /// Start-of-player-turn upkeep. Zone buffs tick down first. For each unit, the active song's
    /// HP-over-time buffs apply for three turns from the song's start, then the song stops. Expired
    /// buffs are removed, and countdown HP buffs fire as they end. Lasting HP-over-time buffs tick,
    /// and Disable buffs mark the unit as done. A start-of-turn regeneration passive may then heal
    /// the unit.
    /// </summary>
    private IEnumerator HandleBuffAndPassive()
    {
        if (gameIsEnding)
            yield break;


        RemovePlaceBuff();

        foreach (Unit u in Units)
        {
            if (AliveTactics.isSinging)
            {
                // For example, a song started on turn 4 applies on turns 4, 5 and 6 and is stopped
                // on turn 7.
                if (gameState.TurnCount - AliveTactics.ActiveTurn < 3)
                {
                    bool canApply = CheckSkillUsage(AliveTactics.SongSKill, u, AliveTactics.UseUnit);
                    if (canApply && AliveTactics.SongSKill.buffIDs != null)
                    {
                        for (int BuffIndex = 0; BuffIndex < AliveTactics.SongSKill.buffIDs.Count; BuffIndex++)
                        {
                            int BuffIDs = AliveTactics.SongSKill.buffIDs[BuffIndex];
                            if (Buff.GetBuff(BuffIDs).type == Buff.Type.AffectHPOverTime)
                            {
                                int affectHP = BattleLogic.SongBuffHPEffect(AliveTactics.UseUnit, u, BuffIDs);

                                if (affectHP < 0)
                                    u.PlayAnimation("Wound", 0.3f);

                                IEnumerator eDamageNum = HandleBuffPSDamage(u, affectHP, BuffIDs);

                                while (eDamageNum.MoveNext())
                                    yield return eDamageNum.Current;
                            }
                        }
                    }
                }
                else
                {
                    AliveTactics.StopSinging();
                }
            }

            for (int buffIndex = 0; buffIndex < u.buffs.Count; buffIndex++)
            {
                EquippedBuff currentBuff = u.buffs[buffIndex];


                // Buffs with a duration of zero or less never expire through this loop and have no
                // per-turn effect here.
                if (currentBuff.durationTurns <= 0)
                    continue;

                // A buff has expired once the turns since its activation reach its duration as
                // adjusted by the unit's passives; for example, activation turn 3 with duration 2
                // ends on turn 5.
                if (gameState.TurnCount - currentBuff.activationTurn >= currentBuff.getDuration(u.passiveSkills))
                {
                    if (u.normalBuffsEffect.ContainsKey(u.buffs[buffIndex].id))
                    {
                        u.normalBuffsEffect[u.buffs[buffIndex].id].BuffFX.CloseBuff();
                        u.normalBuffsEffect.Remove(u.buffs[buffIndex].id);
                    }

                    if (u.buffs[buffIndex].type == Buff.Type.Countdown)
                    {
                        switch (u.buffs[buffIndex].affectedProperty)
                        {
                            case Unit.Property.HP:
                                int affectHP = BattleLogic.BuffDamageCalculator(currentBuff.hpEffectValue, currentBuff.hPEffectElement, u.UnitElement);

                                // A countdown buff's final hit uses a minimum HP of 0, so it can
                                // kill, while the per-turn effects below leave at least 1 HP.
                                IEnumerator eDamageNum = HandleBuffPSDamage(u, affectHP, currentBuff.id, true , 0);

                                while (eDamageNum.MoveNext())
                                    yield return eDamageNum.Current;
                                break;
                        }
                    }

                    // buffIndex is stepped back after removal, so the next buff, which shifts into
                    // this slot, is still processed.
                    u.buffs.RemoveAt(buffIndex);

                    buffIndex--;
                }
                else
                {
                    switch (currentBuff.type)
                    {
                        case Buff.Type.AffectHPOverTime:
                            {
                                int affectHP = BattleLogic.BuffDamageCalculator(
                                    currentBuff.hpEffectValue,
                                    currentBuff.hPEffectElement,
                                    u.UnitElement);

                                IEnumerator eDamageNum = HandleBuffPSDamage(u, affectHP, currentBuff.id);

                                while (eDamageNum.MoveNext())
                                    yield return eDamageNum.Current;
                            }
                            break;
                        case Buff.Type.Disable:
                            // A disabled unit is marked as already acted, so it cannot act this
                            // turn.
                            u.IsActived = true;
                            break;
                    }
                }
            }
            PassiveSkill.Effect psComponent = u.passiveSkills.getPSEffect(
                    Unit.Faction.Player,
                    PassiveSkill.TriggerTime.StartOfTurn,
                    PassiveSkill.Type.Property,
                    PassiveSkill.TypeEffect.Increase);
            
            if (psComponent != null && psComponent.hasUnitProp(Unit.Property.HP) && psComponent.isOccurrence())
            {
                int affectHP = BattleLogic.RegenerationCalculator((int)u.MaxHP, psComponent.GetRatio());

                IEnumerator eDamageNum = HandleBuffPSDamage(u, affectHP, u.passiveSkills.id, false);

                while (eDamageNum.MoveNext())
                    yield return eDamageNum.Current;

                panelInfo.SetPassiveSkills(u.passiveSkills.id, -1);
            }
        }
    }

    /// <summary>
    /// True when the skill's usage covers the target's side relative to the caster: both sides,
    /// enemies of the caster, or friends of the caster.
    /// </summary>
    private bool CheckSkillUsage(Skill skill, Unit target, Unit caster)
    {
        if (Skill.UsageEnemy(skill.usage) && Skill.UsageAlly(skill.usage))
        {
            return true;
        }

        if (Skill.UsageEnemy(skill.usage) && !target.IsFriendly(caster))
        {
            return true;
        }

        if (Skill.UsageAlly(skill.usage) && target.IsFriendly(caster))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Spawns a pooled damage number under the UI camera, tied to unit u. Returns false when the
    /// pool gives nothing, which callers use to skip the HP change.
    /// </summary>
    public bool PopDamageDisplay(Unit u, BattleLogic.BattleInfo info)
    {
        GameObject DamageTrash = null;
        DamageDisplay Display = null;

        DamageTrash = TrashMan.spawn(DamageDisplay.GetPrefabRef());
        if (DamageTrash == null)
            return false;

        DamageTrash.transform.parent = GetInstance().panelInfo.UICamera.transform;
        Display = DamageTrash.GetComponent<DamageDisplay>();
        Display.Owner = u;
        Display.Camera = GetInstance().MainCamera.camera;
        Display.Info = info;
        Display.Init();

        return true;
    }

    /// <summary>
    /// Shows and applies an HP change from a buff or passive. A heal-to-damage passive turns
    /// positive values negative. After the number shows and 0.25 seconds pass, HP becomes current
    /// plus change, clamped between minHp and MaxHP; for example, 30 HP with -50 ends at 1 with the
    /// default minHp, or at 0 with minHp 0. The change is logged as coming from a buff (1) or a
    /// passive (2), with 0 for damage and 1 for heal.
    /// </summary>
    public IEnumerator HandleBuffPSDamage(Unit u, int affectHP, int buffPSID = -1, bool isbuff = true, int minHp = 1)
    {
        if (u.passiveSkills.isHealGiveDamage(null) && affectHP > 0)
        {
            affectHP = -affectHP;
        }

        int affectedHP = (int)u.HP + affectHP;

        BattleLogic.BattleInfo info = new BattleLogic.BattleInfo();
        info.SubjectUnitIdx = -2;
        info.ObjectUnitIdx = GetUnitIndex(u);
        // The displayed amount is stored encoded with DeEncode and decoded again when it is
        // logged.
        info.Damage = DeEncode.BattleEncryptFast(System.Math.Abs(affectHP), "ENCRYPTION_KEY_PLACEHOLDER");
        info.Result = (affectHP >= 0) ? BattleLogic.BattleInfo.BattleResult.Heal : BattleLogic.BattleInfo.BattleResult.Damage;

        if (!PopDamageDisplay(u, info))
            yield break;

        yield return new WaitForSeconds(0.25f);

        u.HP = Mathf.Clamp(affectedHP, minHp, (int)u.MaxHP);

        LogBattle(
            (!isbuff) ? 2 : 1,
            buffPSID,
            (affectHP < 0) ? 0 : 1,
            DeEncode.BattleDecryptFast(info.Damage, "ENCRYPTION_KEY_PLACEHOLDER"),
            0,
            u.UnitID);
    }


    /// <summary>
    /// Runs what is due for team at the current turn count. Deferred units of that team spawn at
    /// their turn and, when rec is above zero, every rec turns after that; for example, turn 3 with
    /// rec 2 spawns on 3, 5 and 7. A negative rec spawns once and is removed from the list, while
    /// rec 0 spawns once but stays listed. Quest events whose turn and team match run in order and
    /// are then removed.
    /// </summary>
    public IEnumerator CheckEvent(int team = 0)
    {
        int i;

        if (unitsToDeploy != null && unitsToDeploy.Count > 0)
        {
            for (i = 0; i < unitsToDeploy.Count; i++)
            {
                if (unitsToDeploy[i] == null || unitsToDeploy[i].team != team)
                    continue;

                if (gameState.TurnCount < unitsToDeploy[i].turn)
                    continue;

                if (unitsToDeploy[i].turn != gameState.TurnCount)
                {
                    if (unitsToDeploy[i].rec <= 0)
                        continue;
                    else
                    {
                        int tDiff = gameState.TurnCount - unitsToDeploy[i].turn;
                        if (tDiff % unitsToDeploy[i].rec != 0)
                            continue;
                    }
                }

                Debug.LogWarning(JsonMapper.ToJson(unitsToDeploy[i]));

                Grid vacantCell = null;
                vacantCell = GetVacantCellAroundPos(new Point(unitsToDeploy[i].x, unitsToDeploy[i].y), -1, 0);

                AddUnit(unitsToDeploy[i], 1);

                if (unitsToDeploy[i].rec < 0)
                    unitsToDeploy.RemoveAt(i--);
            }
        }

        if (quest == null || quest.events == null)
            yield break;

        for (i = 0; i < quest.events.Count; )
        {
            if (i < 0 || i >= quest.events.Count)
            {
                Debug.LogWarning("WTF?!");
                break;
            }

            QuestObject.Event ee = quest.events[i];

            if (ee.onTurn == gameState.TurnCount && ee.team == team)
            {
                IEnumerator e = RunEventAsyc(ee.eventID);

                while (e.MoveNext())
                {
                    yield return e.Current;
                }

                // i is not incremented after a removal because the next event has shifted into
                // index i.
                quest.events.RemoveAt(i);
            }
            else
            {
                ++i;
            }
        }

        yield return null;
    }

    /// <summary>
    /// Runs the events set for turn 0, then drops every remaining quest event.
    /// </summary>
    public IEnumerator ClearEvent()
    {
        if (quest == null || quest.events == null)
            yield break;

        foreach (QuestObject.Event ee in quest.events)
        {
            if (ee.onTurn == 0)
            {
                IEnumerator e = RunEventAsyc(ee.eventID);

                while (e.MoveNext())
                {
                    yield return e.Current;
                }
            }
        }
        quest.events.Clear();
        yield return null;
    }

    void Update()
    {
        if (sih == null)
            sih = StageInputHandler.GetInstance();

        if (startTime > 0.0f && !gameIsEnding)
        {
            // Elapsed time keeps counting while enemies act; only this check waits until no enemy
            // is acting, unless bit 1 of the quest's miscFlag makes it check anyway.
            if (!EnemyAI.unitIsActing || MiscUtilities.BitFlagAnd(quest.miscFlag, 1))
            {
                float timeFloat = Time.realtimeSinceStartup - startTime;
                // Whole seconds elapsed plus one must exceed the limit. With a 60 second limit,
                // 59.5 seconds gives 60 and play continues, while 60.0 gives 61 and ends the stage
                // as a loss. TriggerEndGame ignores repeats once ending has begun.
                if (((int)timeFloat) + 1 > quest.timeLimitSec)
                {
                    Debug.LogWarning("Time's up!");
                    StartCoroutine(TriggerEndGame(false));
                }
            }
        }

        // Auto play starts only on the player's turn, with nothing else running and input not
        // disabled; isInAutoPlay keeps it to one run at a time.
        if (autoPlay && !EnemyAI.unitIsActing && !isInAutoPlay && !inEventMode && !gameIsEnding && !panelInfo.turnChanging &&
            gameState.CurrentTurn == 0 && sih.GetCurrentState() != StageInputHandler.StageInputStates.DisabledState)
        {
            StartCoroutine(AutoPlay());
        }
    }


    /// <summary>
    /// Sends a co-op tactic command. Values above 5 go out at once without a cell; lower values
    /// first ask the player to pick a cell.
    /// </summary>
    public void SendCoOpComm(int i)
    {
        if (!IsCoOp || commCellSelecting)
            return;

        if (i > 5) //5 = Vacant 
        {
            MultiplayController.GetInstance().SendComm((MultiplayController.TacticCommType)i, -1, -1);

            RaidCommButton.Hide();
        }
        else
        {
            StartCoroutine(SelectCommCell(i));
        }
    }

    public bool commCellSelecting = false;

    /// <summary>
    /// Registers a callback on the input handler that sends the command with the picked cell. It
    /// then waits up to 5 real seconds for a pick before removing the callback and hiding the
    /// buttons.
    /// </summary>
    private IEnumerator SelectCommCell(int i)
    {
        float timeout = 5.0f;

        if (commCellSelecting)
            yield break;

        MultiplayController mc = MultiplayController.GetInstance();

        bool waiting = true;

        float startTime = Time.realtimeSinceStartup;

        sih.cccallback = (p) => {
            mc.SendComm((MultiplayController.TacticCommType)i, p.X, p.Y);
            waiting = false;
        };

        while (waiting && Time.realtimeSinceStartup - startTime < timeout)
        {
            yield return null;
        }

        sih.cccallback = null;

        RaidCommButton.Hide();

        commCellSelecting = false;
    }

    /// <summary>
    /// Fills cells, creating the list when null, with every grid whose effect state equals state,
    /// scanning by x and then by y.
    /// </summary>
    public void GetCellsOfState(ref List<Grid> cells, Grid.FXState state)
    {
        if (cells == null)
            cells = new List<Grid>();

        cells.Clear();

        Grid[,] gs = MapContainer.GetInstance().Grids;
        Grid g;

        int xLen = gs.GetLength(0);
        int yLen = gs.GetLength(1);

        for (int xi = 0; xi < xLen; xi++)
        {
            for (int yi = 0; yi < yLen; yi++)
            {
                g = gs[xi, yi];

                if (g == null || g.FXGridState != state)
                    continue;

                cells.Add(g);
            }
        }
    }

    /// <summary>
    /// Offers to end the player's turn early; co-op ignores it. Input is disabled and a confirm box
    /// shows how many team 0 units have not acted. Confirming runs SkipPlayerTurn, and cancelling
    /// returns input to the initial state.
    /// </summary>
    public void SkipTurn()
    {
        if (IsCoOp)
            return;

        if (gameState.CurrentTurn == 0 && sih.GetCurrentState() == StageInputHandler.StageInputStates.DisabledState)
            return;

        ActionList actList = GetInstance().panelInfo.actionList;

        if (actList != null && sih.FocusedUnit != null)
        {
            actList.Cancel();
        }

        sih.ChangeState<DisabledState>();

        if (gameState.CurrentTurn == 0)
        {
            int count = 0;
            for (int i = 0; i < Units.Count; i++)
            {
                if (Units[i].Team != 0 || Units[i].IsActived == true)
                    continue;

                count++;
            }

            if (count == 0)
                return;

            string msg = Caption.Get("SkipPlayerTurnDesc");

            msg = string.Format(msg, count);

            StageMode.instance.MsgBox.Show(
                Caption.Get("SkipPlayerTurnTitle"),
                msg,
                SkipPlayerTurn,
                delegate(GameObject go) { sih.ChangeState<InitialState>(); });
        }
    }

    /// <summary>
    /// Marks every remaining team 0 unit as done, clears the action buttons and ends the turn
    /// through the action list.
    /// </summary>
    public void SkipPlayerTurn(GameObject go)
    {
        for (int i = 0; i < Units.Count; i++)
        {
            if (Units[i].Team != 0 || Units[i].IsActived == true)
                continue;

            Units[i].IsActived = true;

        }

        Unit.ClearActionButtons();
        GetInstance().panelInfo.actionList.EndTurn();
    }

    [HideInInspector]
    public bool skipAITurn = false;

    /// <summary>
    /// Sets the skip flag that AITurns and MainAI read to drop animations and waits for the rest of
    /// the round. MainAI clears the flag and fades back in before the player's turn.
    /// </summary>
    public void SkipAITurn()
    {
        skipAITurn = true;
        StageMode.instance.transition.FadeOut(true);
    }

    /// <summary>
    /// True while RunEventAsyc is running an event; Update does not start auto play meanwhile.
    /// </summary>
    [HideInInspector]
    public bool inEventMode = false;

    /// <summary>
    /// Runs one named quest event; nothing happens during auto play. For reinforcementHasArrived,
    /// it finds a free cell around the position of the last helper slot, shows the arrival window,
    /// and then spawns the cached ally's leader on team 1. Other names load a story event, except
    /// in co-op. The coroutine waits while the event component exists, then finishes any ally
    /// spawn.
    /// </summary>
    public IEnumerator RunEventAsyc(string eventName)
    {
        if (autoPlay)
            yield break;

        inEventMode = true;

        GameObject go = Instantiate(GetVFXPrefab("UI/Prefab/EventMode")) as GameObject;
        go.transform.parent = panelInfo.TurnCaption.transform.parent.transform.parent;
        go.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
        go.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        EventMode em = go.GetComponent<EventMode>();
        em.gameObject.SetActive(false);

        bool addAlly = false;
        Grid vacantCell = null;
        int dir = 0;

        if (eventName.Equals("reinforcementHasArrived"))
        {
            for (int i = 0; i < quest.allies.Count; i++)
            {
                QuestObject.UnitSlot us = quest.allies[i];

                if (us.id != -2)
                    continue;

                vacantCell = GetVacantCellAroundPos(new Point(us.x, us.y), -1, 0);
                dir = us.dir;
            }

            if (vacantCell != null)
            {
                List<EventNode> eventNodes = new List<EventNode>();
                List<int> uList = new List<int>(ClientData.instance.UserData.GetTeamList(-1));

                if (uList != null)
                {
                    MiscUtilities.RandomShuffle(uList);

                    int id = uList[0];
                    int i = 0;
                    while (i < uList.Count)
                    {
                        id = uList[i++];
                    }

                    em = null;

                    StopCoroutine("AllyArrivedWindow");
                    StartCoroutine(AllyArrivedWindow());

                    addAlly = true;
                }
            }
            else
            {
                em = null;
                addAlly = false;
            }
        }
        else if (!IsCoOp) // no store event in co-op mode
        {

            em.gameObject.SetActive(true);

            em.Load(eventName);
            addAlly = false;
        }

        if (IsCoOp)
        {
            Destroy(em);
            em = null;
        }

        //----------

        while (em != null)
        {
            // Unity reports a destroyed object as equal to null, so this loop ends when the event
            // component is destroyed or when em has been set to null, as the reinforcement and
            // co-op paths do.
            yield return null;
        }

        if (addAlly)
        {
            UserDataObject allyUserData = ClientData.instance.allyUserCache;
            AvatarObject ao = ClientData.instance.allyAvatarCache;
            WeaponObject wo = null;
            UnitObject unitDatum = null;

            if (allyUserData == null || ao == null)
            {
                inEventMode = false;
                yield break;
            }

            // The ally's leader takes its owner's UID, which the weapon lookup below uses to find
            // its cached equipment.
            unitDatum = allyUserData.GetLeader();
            unitDatum.userID = allyUserData.UID;

            if (unitDatum == null)
            {
                Debug.LogWarning("Bad ally user data!!");
                inEventMode = false;
                yield break;
            }

            Unit u = null;

			if(UnitDataObject.IsMyMainUnit(unitDatum.id))
			{
				// The reinforcement ally is added to team 1, with the ally's avatar only when it
				// is a main unit.
				u = AddUnit(unitDatum.id, vacantCell.pos.X, vacantCell.pos.Y, dir, 1, ao);
			}
			else
			{
				u = AddUnit(unitDatum.id, vacantCell.pos.X, vacantCell.pos.Y, dir, 1);
			}

            wo = ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment(unitDatum.userID, unitDatum.id, unitDatum.weapon);
            u.Weapon = wo;

            SetupAllyUnit(u, unitDatum);

            CVManager.GetInstance().CVSpeak(SpeakEvent.stage, u, string.Empty);

            allyShowedUp = true;

            // A save right after the ally arrives keeps the ally in a continued battle.
            if (!playback && !IsCoOp)
                SaveBattleStatus();
        }

        inEventMode = false;

        yield break;
    }

    private IEnumerator AllyArrivedWindow()
    {
        SystemSFX.GetInstance().Play("SFX/System/tip");
        yield return new WaitForSeconds(0.4f);

        #region open ally arrived window here
        StageMode.instance.AllyArriveWindow.Open();
        #endregion

        yield return new WaitForSeconds(2.0f);

        #region close ally arrived window here
        StageMode.instance.AllyArriveWindow.Close();
        #endregion
    }

    /// <summary>
    /// Returns the living units that are not in faction, over the whole list or only over the given
    /// cells. In the cell form, a unit covering several of the cells is added once per cell.
    /// </summary>
    public List<Unit> GetUnitsExcluFac(Unit.Faction faction, List<Grid> area = null)
    {
        List<Unit> result = new List<Unit>();

        Action<Unit> action = delegate(Unit u)
        {
            if (u != null && u.GetFaction() != faction && (int)u.HP > 0)
            {
                result.Add(u);
            }
        };

        if (area == null)
        {
            Units.ForEach(action);
        }
        else
        {
            area.ForEach(g =>
            {
                Unit u = GetUnit(g.pos);
                action(u);
            });
        }

        return result;
    }

    /// <summary>
    /// Switches off every cell's highlight; nothing happens when no map is loaded.
    /// </summary>
    public void TurnOffCells()
    {
        MapContainer mc = MapContainer.GetInstance();

        if (mc == null || mc.Grids == null)
            return;

        Grid g;

        Grid[,] gs = mc.Grids;
        int xLen = gs.GetLength(0);
        int yLen = gs.GetLength(1);

        for (int xi = 0; xi < xLen; xi++)
        {
            for (int yi = 0; yi < yLen; yi++)
            {
                g = gs[xi, yi];

                if (g != null)
                {
                    g.LitSwitch(false);
                }
            }
        }
    }

    private bool FlagIsSet(int option, GridSelectionFlag flag)
    {
        return MiscUtilities.BitFlagAnd(option, (int)flag);
    }

    /// <summary>
    /// Decides whether a step from one cell into the next is allowed. Both cells must be on the
    /// map. Unless geography is ignored, climbing more than 0.6 is refused and the target must be
    /// standable; for example, a step from height 1.0 to 1.7 fails, while any drop is allowed.
    /// Obstacles block unless ignored. Empty cells pass; otherwise the blockable flags apply, and
    /// unless enemies are ignored, props and units of another faction block.
    /// </summary>
    public bool LightCellsCondition(Point from, Point to, GameState.Turn team, int option)
    {
        MapContainer mc = MapContainer.GetInstance();
        
        if (!mc.IsValidGridPos(from) || !mc.IsValidGridPos(to))
            return false;

        if (!FlagIsSet(option, GridSelectionFlag.IgnoreGeoLimit))
        {
            float diff = mc.GetGridHeightRaw(to) - mc.GetGridHeightRaw(from);

            // 慨方格高度差超過0.6時，不能移動到該方格
            if (diff > 0.6f)
                return false;

            if (!mc.IsStandable(to.X, to.Y))
                return false;
        }

        // 該格為障礙物，不能選取
        if (!FlagIsSet(option, GridSelectionFlag.IgnoreObstacle) && mc.IsObstacle(to))
            return false;

        Unit u = GetUnit(to);

        if (u == null)
            u = GetProp(to);

        if (u == null)
            return true;

        // 不讓選的是Unit但是該格為Unit時
        if (FlagIsSet(option, GridSelectionFlag.IsUnitBlockable) && !u.isProp)
            return false;

        if (FlagIsSet(option, GridSelectionFlag.IsPropBlockable) && u.isProp)
            return false;

        // 不讓選敵人，但是該格的Unit為敵人
        if (!FlagIsSet(option, GridSelectionFlag.IgnoreEnemy))
        {
            if (u.isProp)
                return false;

            if (u.GetFaction() != Unit.ConvertToFaction((int)team))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Breadth-first lighting: o is the current layer and isDone holds the cells already handled.
    /// Layer cells that are not yet done are painted once range.Min is 0 or less; otherwise they
    /// are only marked done. range drops by (1, 1) per layer, and the search ends when range.Max
    /// falls below 0. For range (0, 2), the origin and the reachable cells at distances 1 and 2 are
    /// painted, and the call with (-3, -1) stops.
    /// </summary>
    private void LightCellsRecursion(List<Point> o, List<Point> isDone, Point range, GameState.Turn team, int option, Grid.FXState state)
    {
        if (range.Max < 0)
            return;

        if (range.Min <= 0)
        {
            for (int i = 0; i < o.Count; i++)
            {
                Grid g = MapContainer.GetInstance().GetGrid(o[i]);

                if (g == null)
                    continue;

                bool stuck = false;
                foreach (Point p in isDone)
                {
                    if (p.Equal(o[i]))
                    {
                        stuck = true;
                        break;
                    }
                }

                if (!stuck)
                {
                    // ExcludeFriendly leaves cells holding a unit of team's faction unpainted, but
                    // those cells still count as done and the search continues through them.
                    if (FlagIsSet(option, GridSelectionFlag.ExcludeFriendly))
                    {
                        Unit u = GetUnit(o[i]);

                        if (u == null || u.GetFaction() != Unit.ConvertToFaction((int)team))
                        {
                            g.FXGridState = state;
                        }
                    }
                    else
                    {
                        g.FXGridState = state;
                    }
                    isDone.Add(o[i]);
                }
            }
        }
        else
        {
            for (int i = 0; i < o.Count; i++)
            {
                bool stuck = false;
                foreach (Point p in isDone)
                {
                    if (p.Equal(o[i]))
                    {
                        stuck = true;
                        break;
                    }
                }

                if (!stuck)
                {
                    isDone.Add(o[i]);
                }
            }
        }

        List<Point> nn = new List<Point>();
        nn.Add(new Point(0, 1));
        nn.Add(new Point(1, 0));
        nn.Add(new Point(0, -1));
        nn.Add(new Point(-1, 0));

        List<Point> no = new List<Point>();

        range += new Point(-1, -1);

        foreach (Point p in o)
        {
            foreach (Point n in nn)
            {
                if (!LightCellsCondition(p, p + n, team, option))
                {
                    // With IncludeEndPoint, a blocked neighbour is painted too when the reduced
                    // range still covers this distance.
                    if (FlagIsSet(option, GridSelectionFlag.IncludeEndPoint))
                    {
                        Grid g = MapContainer.GetInstance().GetGrid(p + n);

                        if (g != null && range.Max >= 0 && range.Min <= 0)
                        {
                            g.FXGridState = state;
                        }
                    }
                }
                else
                {
                    // Each allowed neighbour is added to the next layer only once.
                    bool stuck = true;

                    foreach (var ppp in no)
                    {
                        if (ppp.Equal(p + n))
                            stuck = false;
                    }

                    if (stuck)
                        no.Add(p + n);
                }
            }
        }

        LightCellsRecursion(no, isDone, range, team, option, state);

        // Layer cells that cannot be passed are set back to inactive after the deeper layers
        // finish.
        foreach (Point p in o)
        {
            Grid g = MapContainer.GetInstance().GetGrid(p);

            if (!g.CanPass)
            {
                g.FXGridState = Grid.FXState.Inactive;
            }
        }
    }

    /// <summary>
    /// Depth-first lighting along the allowed step directions in propStep. Each step drops the
    /// reverse of the direction just taken, so the walk never steps straight back. One direction
    /// gives a straight line, forward plus two sides gives a fan, and null paints only o. Painting
    /// follows the same range rules as the breadth-first version, and cells are not deduplicated.
    /// </summary>
    private void LightCellsRecursionOld(Point o, List<Point> propStep, Point range, GameState.Turn team, int option, Grid.FXState state)
    {
        Grid oGrid = MapContainer.GetInstance().GetGrid(o);

        if (oGrid == null)
            return;

        if (range.Max < 0)
            return;

        if (range.Min <= 0)
        {
            if (FlagIsSet(option, GridSelectionFlag.ExcludeFriendly))
            {
                Unit u = GetUnit(o);

                if (u == null)
                    u = GetProp(o);

                if (u == null || u.GetFaction() != Unit.ConvertToFaction((int)team))
                {
                    oGrid.FXGridState = state;
                }
            }
            else
            {
                oGrid.FXGridState = state;
            }
        }

        if (propStep == null)
            return;

        range += new Point(-1, -1);

        foreach (Point p in propStep)
        {
            if (!LightCellsCondition(o, o + p, team, option))
            {

                if (FlagIsSet(option, GridSelectionFlag.IncludeEndPoint))
                {
                    Grid g = MapContainer.GetInstance().GetGrid(o + p);

                    if (g != null && g.CanPass && range.Max >= 0 && range.Min <= 0)
                    {
                        g.FXGridState = state;
                    }
                }
            }
            else
            {
                List<Point> left = new List<Point>();

                for (int i = 0; i < propStep.Count; i++)
                {
                    if (propStep[i].Equal(p * -1))
                        continue;

                    left.Add(propStep[i]);
                }


                LightCellsRecursionOld(o + p, left, range, team, option, state);
            }
        }

        if (!oGrid.CanPass)
        {
            oGrid.FXGridState = Grid.FXState.Inactive;
        }
    }


    /// <summary>
    /// Highlights the cells of every living unit that the usage can target from the caster's side,
    /// enemy or friendly.
    /// </summary>
    public void LightUpGlobalCells(Skill.Usage usage, Unit caster, Grid.FXState state)
    {
        MapContainer mc = MapContainer.GetInstance();

        foreach (Unit u in Units)
        {
            if ((int)u.HP <= 0)
                continue;

            Grid g = mc.GetGrid(u.gridPos);

            if (g == null)
            {
                Debug.LogError("WTF?!");
                continue;
            }

            if (Skill.UsageEnemy(usage) && !caster.IsFriendly(u)
                || Skill.UsageAlly(usage) && caster.IsFriendly(u))
            {
                g.FXGridState = state;
            }
        }
    }


    /// <summary>
    /// Lights cells around origin within range. With IsLine, the origin is painted and a straight
    /// ray is cast in each of the four directions, honouring IncludeEndPoint at the first step.
    /// Otherwise, the breadth-first recursion lights every reachable cell within range.
    /// </summary>
    public void LightUpCells(Point origin, Point range, GameState.Turn team, int option, Grid.FXState state)
    {
        if (range.Max < 0)
            return;

        MapContainer mc = MapContainer.GetInstance();

        if (!mc.IsValidGridPos(origin) || (mc.GetGrid(origin) == null))
            return;

        List<Point> nn = new List<Point>();
        nn.Add(new Point(0, 1));
        nn.Add(new Point(1, 0));
        nn.Add(new Point(0, -1));
        nn.Add(new Point(-1, 0));

        bool isLine = FlagIsSet(option, GridSelectionFlag.IsLine);

        if (isLine)
        {
            LightCellsRecursionOld(origin, null, range, team, option, state);

            range += new Point(-1, -1);

            List<List<Point>> no = new List<List<Point>>();
            for (int i = 0; i < 4; i++)
            {
                no.Add(new List<Point>());

                if (isLine)
                {
                    no[i].Add(nn[i]);
                }
                else
                {
                    for (int j = i - 1; j < i + 2; j++)
                    {
                        no[i].Add(nn[MiscUtilities.WrapInt(j, 4, 0)]);
                    }
                }

                if (!LightCellsCondition(origin, origin + nn[i], team, option))
                {
                    if (FlagIsSet(option, GridSelectionFlag.IncludeEndPoint))
                    {
                        Grid g = MapContainer.GetInstance().GetGrid(origin + nn[i]);

                        if (g != null && g.CanPass && range.Max >= 0 && range.Min <= 0)
                        {
                            g.FXGridState = state;
                        }
                    }
                }
                else
                {
                    LightCellsRecursionOld(origin + nn[i], no[i], range, team, option, state);
                }
            }
        }
        else
        {
            List<Point> sss = new List<Point>();
            sss.Add(origin);
            List<Point> superT = new List<Point>();

            LightCellsRecursion(sss, superT, range, team, option, state);
        }

    }

    /// <summary>
    /// Older lighting: four fans from origin, or four straight rays with IsLine. For the direction
    /// (0, 1), the fan uses WrapInt over the neighbour list to allow (-1, 0), (0, 1) and (1, 0).
    /// </summary>
    public void LightUpCellsOld(Point origin, Point range, GameState.Turn team, int option, Grid.FXState state)
    {
        if (range.Max < 0)
            return;

        MapContainer mc = MapContainer.GetInstance();

        if (!mc.IsValidGridPos(origin) || (mc.GetGrid(origin) == null))
            return;

        LightCellsRecursionOld(origin, null, range, team, option, state);

        List<Point> nn = new List<Point>();
        nn.Add(new Point(0, 1));
        nn.Add(new Point(1, 0));
        nn.Add(new Point(0, -1));
        nn.Add(new Point(-1, 0));

        bool isLine = FlagIsSet(option, GridSelectionFlag.IsLine);

        range += new Point(-1, -1);

        List<List<Point>> no = new List<List<Point>>();
        for (int i = 0; i < 4; i++)
        {
            no.Add(new List<Point>());

            if (isLine)
            {
                no[i].Add(nn[i]);
            }
            else
            {
                for (int j = i - 1; j < i + 2; j++)
                {
                    no[i].Add(nn[MiscUtilities.WrapInt(j, 4, 0)]);
                }
            }

            if (!LightCellsCondition(origin, origin + nn[i], team, option))
            {
                if (FlagIsSet(option, GridSelectionFlag.IncludeEndPoint))
                {
                    Grid g = MapContainer.GetInstance().GetGrid(origin + nn[i]);

                    if (g != null && range.Max >= 0 && range.Min <= 0)
                    {
                        g.FXGridState = state;
                    }
                }
            }
            else
            {
                LightCellsRecursionOld(origin + nn[i], no[i], range, team, option, state);
            }
        }
    }

    /// <summary>
    /// Lights the effect area of skill aimed at target, by pattern. Songs light nothing here. Line
    /// patterns need target in a straight line from the caster. BombXAE casts four diagonal rays
    /// from the target. Other patterns check the target first (Summon needs an empty cell, Melee a
    /// unit or prop), then light the effect range, with FlashAE centred on the caster. A large unit
    /// touched by the area then has its whole 3 by 3 lit.
    /// </summary>
    public bool LightUpEffectCells(Unit caster, Point target, Skill skill)
    {
        if (skill == null)
        {
            Debug.LogError("No skill selected");
            return false;
        }

        if (caster == null)
        {
            Debug.LogError("No unit focused");
            return false;
        }

        int option = skill.GetOptionFlag();

        if (skill.skillType == Skill.Type.Song)
        {
        }
        else if (skill.Pattern == Skill.AttackPattern.LineAE ||
            skill.Pattern == Skill.AttackPattern.ExtendAE ||
            skill.Pattern == Skill.AttackPattern.LineVAE)
        {
            // The offset is reduced to its sign on each axis, so a target three cells to the right
            // gives direction (1, 0).
            Point direction = target - caster.gridPos;

            if (direction.X != 0 && direction.Y != 0)
            {
                Debug.LogError("Wrong target!!");
                return false;
            }

            direction.X = Math.Sign(direction.X);
            direction.Y = Math.Sign(direction.Y);

            List<Point> backRight = new List<Point>();


            Point range = skill.GetRange(), effectRange = skill.GetEffectRange();

            //area extend is like AoE
            if (skill.Pattern == Skill.AttackPattern.ExtendAE)
            {
                // The perpendicular of direction swaps the absolute components: direction (0, 1)
                // gives (1, 0), and (-1, 0) gives (0, 1).
                Point Line = direction;
                int t = Math.Abs(direction.X);
                Line.X = Math.Abs(direction.Y);
                Line.Y = t;

                backRight.Add(Line);
                backRight.Add(Line * -1);

                LightCellsRecursionOld(target, backRight, effectRange, (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
            }
            else if (skill.Pattern == Skill.AttackPattern.LineAE)
            {
                backRight.Add(direction);

                LightCellsRecursionOld(caster.gridPos, backRight, range, (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);

                // Extra parallel lines widen the beam by effectRange.Y minus 1 on each side; for
                // example, 3 adds lines at offsets 1 and 2, for a width of 5.
                if (effectRange.Y > 1)
                {
                    Point Line = direction;
                    int t = Math.Abs(direction.X);
                    Line.X = Math.Abs(direction.Y);
                    Line.Y = t;

                    for (int i = 1; i < effectRange.Y; i++)
                    {
                        LightCellsRecursionOld(caster.gridPos + Line * i, backRight, range, (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
                        LightCellsRecursionOld(caster.gridPos - Line * i, backRight, range, (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
                    }
                }
            }
            else if (skill.Pattern == Skill.AttackPattern.LineVAE)
            {
                // Three rays from the caster: straight ahead and the two forward diagonals.
                backRight.Add(direction);

                Point Line = direction;
                int t = Math.Abs(direction.X);
                Line.X = Math.Abs(direction.Y);
                Line.Y = t;

                LightCellsRecursionOld(caster.gridPos, backRight, range, (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
                backRight.Clear();
                backRight.Add(direction + Line);
                LightCellsRecursionOld(caster.gridPos, backRight, range, (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
                backRight.Clear();
                backRight.Add(direction - Line);
                LightCellsRecursionOld(caster.gridPos, backRight, range, (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
            }
        }
        else if (skill.Pattern == Skill.AttackPattern.BombXAE)
        {
            Point effectRange = skill.GetEffectRange();
            List<Point> back = new List<Point>();
            back.Add(new Point(1, 1));
            LightCellsRecursionOld(target, back, effectRange,
                (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);

            back.Clear();
            back.Add(new Point(-1, 1));
            LightCellsRecursionOld(target, back, effectRange,
                (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
           
            back.Clear();
            back.Add(new Point(1, -1));
            LightCellsRecursionOld(target, back, effectRange,
               (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);

            back.Clear();
            back.Add(new Point(-1, -1));
            LightCellsRecursionOld(target, back, effectRange,
                (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
        }
        else
        {
            // unit location condition
            if (skill.skillType == Skill.Type.Summon)
            {
                // A summon needs an empty target cell, as judged by GetUnit.
                if(GetUnit(target) != null)
                {
                    return false;
                }
            }
            else
            {
                if (skill.Pattern == Skill.AttackPattern.Melee)
                {
                    if (GetUnit(target) == null && GetProp(target) == null)
                        return false;
                }
                else if (skill.Pattern == Skill.AttackPattern.FlashAE)
                {
                    target = caster.gridPos;
                }
            }

            Point effectRange = skill.GetEffectRange();
            LightUpCells(target, effectRange, (GameState.Turn)caster.Team, option, Grid.FXState.EffectCell);
        }

        List<Grid> cells = null;

        GetCellsOfState(ref cells, Grid.FXState.EffectCell);

        // A large unit touched by the area has its whole 3 by 3 lit where passable, except that,
        // for LineAE, cells belonging to a large caster are unlit.
        for (int i = 0; i < cells.Count; i++)
        {
            Unit u = GetUnit(cells[i].pos);

            if (u == null || u.size <= 1)
                continue;
            else if (u == caster && skill.Pattern == Skill.AttackPattern.LineAE && caster.size > 1)
            {
                cells[i].FXGridState = Grid.FXState.Inactive;
            }
            else
            {
                for (int j = -1; j <= 1; j++)
                {
                    for (int l = -1; l <= 1; l++)
                    {
                        Point np = u.gridPos + new Point(j, l);
                        Grid g = MapContainer.GetInstance().GetGrid(np);

                        if (g != null && g.CanPass)
                            g.FXGridState = Grid.FXState.EffectCell;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A point breaks a line when it is off the map or holds a unit.
    /// </summary>
    private bool CheckBreakPoint(Point p)
    {
        bool isBreak = false;

        if (!MapContainer.GetInstance().IsValidGridPos(p) || GetInstance().GetUnit(p) != null)
            isBreak = true;

        return isBreak;
    }

    private float timeOutThresSec = 8.0f;

    /// <summary>
    /// Game mode; IsCoOp reads this.
    /// </summary>
    public GameMode mode = GameMode.Invalid;

    /// <summary>
    /// Set once TriggerEndGame begins. It blocks a second ending and stops auto play, the time
    /// limit check and buff handling.
    /// </summary>
    [HideInInspector]
    public bool gameIsEnding;

    [HideInInspector]
    public int waitForCoOpRetry;

    public bool coopWaitRetryFlag;

    /// <summary>
    /// Ends the stage once. Input is disabled and final lines are spoken. In a guild dungeon or
    /// arena, the result is reported with remaining HP and the battle log, and sent again after an
    /// error if the player chooses. A co-op loss offers a retry. A recorded command list is saved,
    /// and the clear panel shows after a second.
    /// </summary>
    private IEnumerator TriggerEndGame(bool playerWon)//animation
    {
        if (gameIsEnding)
            yield break;

        gameIsEnding = true;

        StageMode.instance.TimeBoard.Close();

        //abandon all button processing
        sih.ChangeState<DisabledState>();

        Vector3 center = new Vector3(quest.width / 2f, 1f, quest.height / 2f);

        SpeakFinalDialog(playerWon);

        IEnumerator eBattleEnd = null;

        KnightGuildDungeonResponseObject kgdro = null;
        KnightGuildArenaResponseObject kgaro = null;

        List<StageClearPanel.RemainedHP> hpList = StageClearPanel.GetAllRemainedHPList();

        string battleLog = GetLogStr();

        bool inArena = false;
        bool retry = true;

        while (retry)
        {
            retry = false;

            if (ClientData.instance.guildDungeon.IsInDungeonBattle())
            {
                kgdro = new KnightGuildDungeonResponseObject();

                eBattleEnd = ClientData.instance.guildDungeon.BattleEnd(kgdro, hpList, battleLog);

                // The first MoveNext starts the request; the rest runs after a two second pause.
                eBattleEnd.MoveNext();
            }
            else if (ClientData.instance.kgArena.IsBattling())
            {
                kgaro = new KnightGuildArenaResponseObject();

                eBattleEnd = ClientData.instance.kgArena.GvGBattleEnd(kgaro, hpList,battleLog );

                eBattleEnd.MoveNext();
            }

            if (eBattleEnd != null)
            {
                yield return new WaitForSeconds(2.0f);

                while (eBattleEnd.MoveNext())
                {
                    yield return eBattleEnd.Current;
                }

                // On an error, the message box's choice sets retry: confirming sends the result
                // again and cancelling moves on. The 101 or Retry case is still settled by the
                // box.
                if ((kgdro != null && kgdro.ErrorCode != 0) ||
                   (kgaro != null && !kgaro.Success))
                {
                    if ((kgdro != null && kgdro.ErrorCode == 101) ||
                        (kgaro != null && kgaro.Retry == true))
                    {
                        retry = true;
        			    yield return null;
                    }

                    bool waitUI = true;

                    string message = string.Empty;

                    if (kgdro != null)
                    {
                        message = kgdro.ToMessage;
                    }
                    else if (kgaro != null)
                    {
                        message = kgaro.ToMessage;
                    }
                    else
                    {
                        message = Caption.Get("BattleError_unknown");
                    }

                    //output error result summary
                    StageMode.instance.MsgBox.Show(Caption.Get("Error"), message,
                        (g1) => { retry = true; waitUI = false; },
                        (g) => { retry = false; waitUI = false; });

                    while (waitUI)
                        yield return null;
                }
                else if (kgaro != null)
                {
                    inArena = true;
                }
            }
        }

        MainCamera.LookAt(center, false);

        // On a co-op loss, the host can retry or give up within 30 seconds, and a client can give
        // up within 45. The loop also ends once waitForCoOpRetry becomes non-zero in any other
        // way, and running out of time counts as giving up.
        if (!playerWon && IsCoOp)
        {
            yield return new WaitForSeconds(1.0f);

            MultiplayController mc = MultiplayController.GetInstance();

            string retryMsg = (!mc.IsHosting()) ? Caption.Get("RaidRestartClient") : Caption.Get("RaidRestartHost");

            float countDownFinal = Time.realtimeSinceStartup;
            countDownFinal += (!mc.IsHosting()) ? 45.0f : 30.0f;


            if (mc.IsHosting())
            {
                StageMode.instance.MsgBox.Show(Caption.Get("Tip"), retryMsg,
                    delegate(GameObject g) { waitForCoOpRetry = 1; },
                    delegate(GameObject g) { waitForCoOpRetry = -1; });
            }
            else
            {
                StageMode.instance.MsgBox.Show(Caption.Get("Tip"), retryMsg,
                    delegate(GameObject g) { waitForCoOpRetry = -1; },
                    true);
            }


            float countdown = 0;

            while (waitForCoOpRetry == 0)
            {
                countdown = countDownFinal - Time.realtimeSinceStartup;

                if (countdown < 0)
                {
                    waitForCoOpRetry = -1;
                    break;
                }

                StageMode.instance.MsgBox.ChangeTexts(null, retryMsg + "\n" + Mathf.FloorToInt(countdown));
                yield return null;
            }

            if (waitForCoOpRetry == 1)
            {
                waitForCoOpRetry = 0;


                if (mc.IsHosting())
                {
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    ServerResponseObject sro = new ServerResponseObject();
                    // The retry asks the server for the room's next continue number. On success,
                    // the room cache and gem count are replaced before the co-op restart.
                    param.Add("continueNum", ClientData.instance.raidCache.continueNum + 1);
                    param.Add("roomUID", ClientData.instance.raidCache.roomUID);

                    IEnumerator e = ServerUtil.RESTCall("ContinueRaid", param, sro);

                    while (e.MoveNext())
                        yield return e.Current;

                    if (sro.IsFailed)
                    {
                        StageMode.instance.MsgBox.Show(Caption.Get("Error"), Caption.Get("error_WithCode", sro.Result),
                            (g) => { }, false);
                        mc.Retry(-1);
                    }
                    else
                    {
                        var res = JsonMapper.ToObject<ContinueRaidResult>(sro.Result);

                        if (!string.IsNullOrEmpty(res.msg))
                        {
                            StageMode.instance.MsgBox.Show(Caption.Get("Error"), Caption.Get(res.msg),
                                (g) => { }, false);
                            mc.Retry(-1);
                        }
                        else
                        {
                            mc.Retry(1);
                            ClientData.instance.raidCache = res.roomData;
                            ClientData.instance.UserData.gem = res.gem;

                            RestartCoOpGame();
                            yield break;
                        }
                    }
                }
                else
                {
                    StageMode.instance.MsgBox.Close();
                    RestartCoOpGame();
                    yield break;
                }
            }
            else
            {
                if (mc.IsHosting())
                    mc.Retry(-1);
            }
        }


        waitForCoOpRetry = 0;

        // A recorded run saves its commands to the file that playback and LoadStageCmds read.
        if (recording)
        {
            try
            {
                string testCmdData = LitJson.JsonMapper.ToJson(stageCommands);
                LocalFileHandler.instance.Save(testCmdData, "TempCmdList.txt");
            }
            catch(Exception e)
            {
                Debug.LogError(e.Message);
            }
        }

        yield return new WaitForSeconds(1.0f);

        StageMode.instance.StageClearPanel.inArena = inArena;
        StageMode.instance.StageClearPanel.Show(playerWon);
    }

    /// <summary>
    /// Restarts a single-player stage in place. Flags and camera are reset, the account's skill
    /// counts are restored from the snapshot, and fallen player units that were not summoned are
    /// respawned. All buffs are removed, and team 0 is refilled in HP and skill uses. Units are
    /// re-sorted by initIdx, objective markers and spots are fixed, and the battle is saved with
    /// passives rerun after 0.2 seconds.
    /// </summary>
    public void RestartQuest()
    {
        if (IsCoOp)
        {
            Debug.LogError("Call RestartCoOpGame() instead");
            Application.LoadLevel("UISystem");
            return;
        }

        MainCamera.Zoom(0.0f);

        Vector3 center = new Vector3(quest.width / 2f, 1f, quest.height / 2f);

        MainCamera.LookAt(center, false);

        gameState.TurnCount = 1;

        gameIsEnding = false;
        EnemyAI.unitIsActing = false;
        TableCreator.Freeze(false);
        gameState.CurrentState = GameState.State.SelectUnit;
        mainAIRunning = false;

        stageEnded = false;

        // Teams 3 and 2 are reset here; team 0 is refilled below.
        GetInstance().SetTeamMemberActive(3);
        GetInstance().SetTeamMemberActive(2);

        if (ClientData.instance.UserData != null && originalSkills != null)
        {
            ClientData.instance.UserData.skills = new List<ObjectContainer>();
            for (int i = 0; i < originalSkills.Count; i++)
            {
                ObjectContainer tempContainer = new ObjectContainer();
                tempContainer.id = originalSkills[i].id;
                tempContainer.num = originalSkills[i].num;
                ClientData.instance.UserData.skills.Add(tempContainer);
            }
        }

        gameState.ChangeTurn((int)GameState.Turn.Player);

        List<Unit> tbR = new List<Unit>();

        for (int di = 0; di < DeadUnits.Count; di++)
        {
            if (DeadUnits[di] != null && Unit.ConvertToFaction(DeadUnits[di].Team) == Unit.Faction.Player && !DeadUnits[di].isSummoned)
            {
                tbR.Add(DeadUnits[di]);
            }
        }

        tbR.ForEach(u =>
        {
            RespawnUnit(u);
        });

        for (int i = 0; i < Units.Count; i += 1)
        {
            Units[i].RemoveAllBuff();

            if (Units[i].Team != 0)
                continue;

            Units[i].HP = Units[i].MaxHP;
            Units[i].IsActived = false;

            for (int j = 0; j < Units[i].Skills.Count; j += 1)
            {
                if ((int)Units[i].Skills[j].Num == (int)Unit.EquipSkill.Level.NOLIMIT)
                    continue;

                // Borrowed units go back to 10 uses. Own units take the slot's custom count for
                // their first three skills when the quest slot defines one, and otherwise the
                // account's count for that skill.
                int count = 10;

                if (!Units[i].isBorrowed)
                {
                    QuestObject.UnitSlot unitSlot = null;

                    if (quest.allies != null)
                    {
                        for (int ai = 0; ai < quest.allies.Count; ai++)
                        {
                            if (quest.allies[ai].id == Units[i].UnitID)
                            {
                                unitSlot = quest.allies[ai];
                                break;
                            }
                        }
                    }

                    if (unitSlot == null && quest.units != null)
                    {
                        for (int ui = 0; ui < quest.units.Count; ui++)
                        {
                            if (quest.units[ui].id == Units[i].UnitID)
                            {
                                unitSlot = quest.units[ui];
                                break;
                            }
                        }
                    }

                    int id, cnt, lv;

                    if (unitSlot != null && j == 0 && GetSkillParams(unitSlot.skill1, QuestPassData.difficulty, out id, out cnt, out lv))
                    {
                        count = cnt;
                    }
                    else if (unitSlot != null && j == 1 && GetSkillParams(unitSlot.skill2, QuestPassData.difficulty, out id, out cnt, out lv))
                    {
                        count = cnt;
                    }
                    else if (unitSlot != null && j == 2 && GetSkillParams(unitSlot.skill3, QuestPassData.difficulty, out id, out cnt, out lv))
                    {
                        count = cnt;
                    }
                    else
                    {
                        ObjectContainer oc = ClientData.instance.UserData.skills.Find(a => a.id == Units[i].Skills[j].skill.id);

                        if (oc != null)
                        {
                            count = oc.num;
                        }
                        else
                        {
                            Debug.LogError("Skill num not found: skill_" + Units[i].Skills[j].skill.id);
                        }
                    }
                }

                Units[i].Skills[j].Num = count;
            }
        }

        Units.Sort((a, b) => a.initIdx.CompareTo(b.initIdx));

        if (quest.conditions != null && quest.conditionTypes != null)
        {
            for (int i = 0; i < quest.conditionTypes.Count; i++)
            {
                QuestConditionContent targetGoal = quest.conditions[i];
                QuestConditionType qType = (QuestConditionType)quest.conditionTypes[i];

                // A VIP found among the dead is respawned and refilled. If it exists nowhere, the
                // player is sent back to UISystem.
                if (qType == QuestConditionType.DefendVIP)
                {
                    int countList = 0;
                    while (countList < targetGoal.list.Count)
                    {
                        Unit VIP = tbR.Find(u => { return u.UnitID == targetGoal.list[countList]; });

                        if (VIP == null)
                        {
                            VIP = DeadUnits.Find(u => { return u.UnitID == targetGoal.list[countList]; });

                            if (VIP == null)
                            {
                                VIP = Units.Find(u => { return u.UnitID == targetGoal.list[countList]; });
                            }
                            else
                            {
                                RespawnUnit(VIP);
                                VIP.HP = VIP.MaxHP;
                            }

                            if (VIP == null)
                            {
                                Debug.LogError("Missing VIP: " + targetGoal.list[countList]);
                                Application.LoadLevel("UISystem");
                                return;
                            }
                        }

                        PlaceTargetIconUnit(VIP, qType);

                        countList++;
                    }
                }
                else if (qType == QuestConditionType.DefendSpot)
                {
                    List<Point> l = new List<Point>();

                    for (int j = 0; j < targetGoal.list.Count; j += 2)
                    {
                        l.Add(new Point(targetGoal.list[j], targetGoal.list[j + 1]));
                    }

                    // A unit standing on a spot to defend is moved to a free cell at least one
                    // step away that is not itself a spot, or killed when no such cell is found.
                    for (int j = 0; j < l.Count; j++)
                    {
                        Unit u = GetUnit(l[j]);

                        if (u != null)
                        {
                            Grid vacantGrid = GetVacantCellAroundPos(u.gridPos, -1, 1);

                            if (vacantGrid != null && !l.Contains(vacantGrid.pos))
                            {
                                u.SetPosition(vacantGrid.pos);
                                u.lastGridPos = vacantGrid.pos;
                            }
                            else
                            {
                                u.Death(u);
                            }
                        }
                    }
                }
            }
        }

        panelInfo.ReEnableChestSprites(QuestPassData.OpenedChest);
        sih.ChangeState<InitialState>();

        BattleSpeedUp.GetInstance().gameObject.SetActive(true);

        BattleSpeedUp.GetInstance().SetTimeScale();

        if (!string.IsNullOrEmpty(QuestPassData.BGM))
        {
            MusicManager.play("BGM/" + QuestPassData.BGM, 1f, 1f);
        }
        else
        {
            MusicManager.play("BGM/SystemStage/ally", 1f, 1f);
        }

        MusicManager.getMusicPlayer().audio.ignoreListenerVolume = true;

        AutoPlayButton.GetInstance().Check();

        // Saving and passives run a moment later through CoroutineHub.
        CoroutineHub.GetInstance().StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.2f,
            () =>
            {
                SaveBattleStatus();
                PSkillActive();
            }));
    }

    /// <summary>
    /// Restarts a lost co-op stage. All player UIDs are revived, and human-owned player units not
    /// taken over by AI are respawned. Team 0 HP is refilled, units are sorted by initIdx, and
    /// flags are reset before focus moves to the first player unit.
    /// </summary>
    public void RestartCoOpGame()
    {
        if (!IsCoOp)
        {
            Debug.LogError("Call RestartQuest() instead");
            Application.LoadLevel("UISystem");
            return;
        }

        GetInstance().SetTeamMemberActive(3);
        GetInstance().SetTeamMemberActive(2);
        gameState.ChangeTurn((int)GameState.Turn.Player);

        MultiplayController.GetInstance().ReviveAllUID();

        List<Unit> tbR = new List<Unit>();

        for (int di = 0; di < DeadUnits.Count; di++)
        {
            if (DeadUnits[di] != null && DeadUnits[di].Team == (int)Unit.Faction.Player && DeadUnits[di].ownerUID != "AI" && DeadUnits[di].aiTakeOver == false)
            {
                tbR.Add(DeadUnits[di]);
            }
        }

        tbR.ForEach(u =>
        {
            RespawnUnit(u);
        });

        for (int i = 0; i < Units.Count; i += 1)
        {
            if (Units[i].Team != 0)
                continue;

            Units[i].HP = Units[i].MaxHP;
        }

        Units.Sort((a, b) => a.initIdx.CompareTo(b.initIdx));

        gameState.TurnCount = 1;

        gameIsEnding = false;
        EnemyAI.unitIsActing = false;
        TableCreator.Freeze(false);
        gameState.CurrentState = GameState.State.SelectUnit;
        mainAIRunning = false;

        stageEnded = false;
        sih.ChangeState<InitialState>();

        MultiplayController.GetInstance().FocusFirstPlayerUnit();

        if (!string.IsNullOrEmpty(QuestPassData.BGM))
        {
            MusicManager.play("BGM/" + QuestPassData.BGM, 1f, 1f);
        }
        else
        {
            MusicManager.play("BGM/SystemStage/ally", 1f, 1f);
        }

        MusicManager.getMusicPlayer().audio.ignoreListenerVolume = true;
    }

    /// <summary>
    /// Picks one random unit id per side: units not of the enemy faction on one side, enemy units
    /// on the other. The winning side's id speaks a victory line and the losing side's a defeat
    /// line; a side with no units gives id 0.
    /// </summary>
    public void SpeakFinalDialog(bool playerWon)
    {
        List<int> PlayerUnitID = new List<int>();
        List<int> EnemyUnitId = new List<int>();

        for (int i = 0; i < Units.Count; i++)
        {
            if (Units[i].GetFaction() != Unit.Faction.Enemy)
            {
                PlayerUnitID.Add(Units[i].UnitID);
            }
            else
            {
                EnemyUnitId.Add(Units[i].UnitID);
            }
        }

        int UnitID = (PlayerUnitID == null || PlayerUnitID.Count <= 0) ? 0 : GetGroupID(PlayerUnitID);
        int EnemyID = (EnemyUnitId == null || EnemyUnitId.Count <= 0) ? 0 : GetGroupID(EnemyUnitId);

        StartCoroutine(RandomUnitSpeak(SpeakEvent.victory, (!playerWon) ? EnemyID : UnitID));

        StartCoroutine(RandomUnitSpeak(SpeakEvent.defeat, (playerWon) ? EnemyID : UnitID));
    }

    /// <summary>
    /// Returns a random element of g; g must not be empty.
    /// </summary>
    public int GetGroupID(List<int> g)
    {
        int GroupID = 0;

        GroupID = g[UnityEngine.Random.Range(0, g.Count)];
        return GroupID;
    }

    /// <summary>
    /// Counts listed units on the team, including any still listed with zero HP.
    /// </summary>
    public int CountUnitsOfTeam(int team)
	{
		int result = 0;

		Units.ForEach(delegate(Unit u)
		{
			if (u.Team == team)
				++result;
		});

		return result;
	}

    public bool CheckVitalOfUnit(int unitID)
    {
        for (int i = 0; i < Units.Count; i++)
        {
            if (Units[i].UnitID == unitID && (int)Units[i].HP >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scans forward from u1 with wrap-around for the next unit on its team that has not acted and
    /// has HP above zero, returning its index or -1.
    /// </summary>
    public int GetNextUnitIdxOfSameTeam(Unit u1)
    {
        int currI = GetUnitIndex(u1);

        Unit next = null;

        for (int i = MiscUtilities.WrapInt(currI + 1, Units.Count, 0); i != currI; i = MiscUtilities.WrapInt(i + 1, Units.Count, 0))
        {
            next = Units[i];

            if (u1 == next)
                break;

            if (next.Team != u1.Team)
                continue;

            if (next.IsActived == false && (int)next.HP > 0)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Moves the selection to the next alive team 0 unit after the focused one that has not acted,
    /// wrapping around the list. Nothing happens after the stage ends or when it is not the
    /// player's turn.
    /// </summary>
    public void SelectNextUnit()
    {
        if (stageEnded || gameState.CurrentTurn != 0)
            return;

        sih.ExButtonClickFlag();

        int curr = 0;

        Unit u = sih.FocusedUnit;
        if (u != null)
        {
            curr = Units.FindIndex(u2 => { return u2 == u; });
        }

        for (int i = MiscUtilities.WrapInt(curr + 1, Units.Count, 0); i != curr; i = MiscUtilities.WrapInt(i + 1, Units.Count, 0))
        {
            u = Units[i];

            if (u.Team != 0)
                continue;

            if (u.IsActived == false && (int)u.HP > 0)
            {
                sih.SelectUnitBypass(u);
                return;
            }
        }
    }

    /// <summary>
    /// Calls ResetGodOfWar on every active unit with HP above zero.
    /// </summary>
    public void UpdatePassive()
    {
        foreach (Unit u in Units)
        {
            if (!u.gameObject.activeSelf || (int)u.HP <= 0)
                continue;

            u.ResetGodOfWar();
        }
    }

    /// <summary>
    /// Removes Taunt buffs whose source unit, looked up by UniqueBattleFieldID among listed units
    /// only, no longer exists. Ids are collected first and removed afterwards, so the buff list is
    /// not changed while it is being enumerated.
    /// </summary>
    public void UpdateBuff()
    {
        foreach (Unit u in Units)
        {
            if (!u.gameObject.activeSelf || (int)u.HP <= 0)
                continue;

            List<int> removeBuffs = new List<int>();

            foreach (EquippedBuff ebuff in u.buffs)
            {
                if (Buff.GetType(ebuff.id) == Buff.Type.Taunt)
                {
                    Unit Targetghost = GetUnitFromUniqueBattleFeildID(ebuff.UniqueBattleFieldIDFrom);
                    if (Targetghost == null || !u.gameObject.activeSelf || (int)u.HP <= 0)
                    {
                        removeBuffs.Add(ebuff.id);
                    }
                }
            }

            foreach (int id in removeBuffs)
            {
                u.RemoveBuff(id);
            }
        }
    }

    /// <summary>
    /// Checks the quest conditions. Any status other than InProgress stops the AI and sets
    /// stageEnded, which the turn loops check. It also fades the transition in when its collider is
    /// enabled, and ends the game as a win only on Succeeded.
    /// </summary>
    public void CheckWinLoseCondition()
    {
        var status = questConditions.CheckConditions();

        if (status == QuestStatusType.InProgress)
        {
            stageEnded = false;
        }
        else
        {
            BreakGame();

            stageEnded = true;

            if (StageMode.instance.transition.Collider.enabled)
                StageMode.instance.transition.FadeIn(false, 0.35f);

            StartCoroutine(TriggerEndGame(status == QuestStatusType.Succeeded));
        }
    }

    /// <summary>
    /// Morale entry for one team, keyed by force.
    /// </summary>
    public class Morale
    {
        public int force = 0;

        public int morale = 0;
    }

    /// <summary>
    /// Server reply to a co-op continue. A non-empty msg is shown as an error and the restart does
    /// not happen; otherwise the room data and gem count are used.
    /// </summary>
    public class ContinueRaidResult
    {
        public string msg = null;
        public int gem = 0;
        public SocketUtil.RoomObject roomData = null;
    }
}
