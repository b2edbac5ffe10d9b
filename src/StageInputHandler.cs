/*
 * Singleton MonoBehaviour that routes taps on action buttons, units and grid cells through a
 * StateKit machine of six input states, and turns touch gestures into camera pan, rotation and
 * zoom. Unit and cell taps pass Block checks, wait cellDelay, and are checked again, so a gesture
 * or button press that starts meanwhile drops them. A button press sets buttonHandling for
 * btnFDelay seconds, blocking cell and unit taps in that window. Start builds the machine in
 * DisabledState. CellClickImplement then picks each transition from the current state and the FX
 * state of the tapped cell.
 */
using UnityEngine;
using System.Collections.Generic;
using Prime31.StateKit;

public class StageInputHandler : MonoBehaviour
{
    public delegate void CellClickCallback(Point p);
    /// <summary>
    /// One-shot handler: when set, the next accepted cell tap passes it the cell position instead
    /// of reaching the state machine, and it is cleared after that call.
    /// </summary>
    public StageInputHandler.CellClickCallback cccallback;

    private enum UIFocusLockFlag
    {
        Button, Cell, Unit, None
    }

    /// <summary>
    /// Each state's GetStateEnum returns its member cast to int, which GetCurrentState and
    /// GetPreviousState cast back; Invalid marks a missing previous state.
    /// </summary>
    public enum StageInputStates
    {
        InitialState,
        FocusEnemyState,
        FocusTeamMemberState,
        SelectSkillTargetState,
        ConfirmTargetState,
        DisabledState,
        Invalid
    };

    public enum UnitControlState
    {
        LostFocus,
        SelectMoveCell,
        SelectSkillCell,
        ConfirmTarget,
        ShowRanges
    };

    /// <summary>
    /// Copy of the current state refreshed by ChangeState; it stays Invalid until the first
    /// ChangeState call.
    /// </summary>
    public StageInputStates debugState = StageInputStates.Invalid;

    /// <summary>
    /// Pan compares the squared length of the accumulated pan vector, rotate the accumulated
    /// degrees and pinch the accumulated distance; Start may replace the pan and rotate values from
    /// ClientData.inputConfig.
    /// </summary>
    public float panSqrThreshold = 0.001f;
    public float rotateThreshold = 15.0f;
    public float pinchThreshold = 0.1f;

    /// <summary>
    /// Seconds buttonHandling stays set after a button press, and seconds a unit or cell tap waits
    /// before it runs.
    /// </summary>
    public float btnFDelay = 0.2f;
    public float cellDelay = 0.05f;

    static StageInputHandler instance;
    SceneController sceneCtrl;

    SKStateMachine<StageInputHandler> stateMachine;
    
    Unit focusedUnit;
    Unit targetedUnit;
    Grid targetedCell;

    private bool buttonHandling;
    public bool scrollHandling;

    Vector2 panVec = Vector2.zero;
    bool cameraPanning;
    bool cameraRotating;
    bool cameraZooming;

    float rotateDegree;
    float pinchDist;

    UIFocusLockFlag focusFlag = UIFocusLockFlag.None;

    void Awake()
    {
        // A second handler destroys its whole game object, so the first instance stays the one
        // GetInstance returns.
        if (instance != null && instance != this)
        {
            Destroy(this.gameObject);
            return;
        }
        else if (instance == null)
        {
            instance = this;
        }

        cameraPanning = false;
        cameraRotating = false;
        cameraZooming = false;
    }

    public static StageInputHandler GetInstance()
    {
        return instance;
    }

    public StageInputStates GetCurrentState()
    {
        return (StageInputStates)stateMachine.currentState.GetStateEnum();
    }

    /// <summary>
    /// Returns Invalid when the machine is not built yet or has no previous state.
    /// </summary>
    public StageInputStates GetPreviousState()
    {
        if (stateMachine == null || stateMachine.previousState == null)
        {
            return StageInputStates.Invalid;
        }
        return (StageInputStates)stateMachine.previousState.GetStateEnum();
    }

    /// <summary>
    /// Every transition goes through here so that debugState follows the machine.
    /// </summary>
    public R ChangeState<R>() where R : SKState<StageInputHandler>
    {
        var t = stateMachine.changeState<R>();
        debugState = GetCurrentState();
        return t;
    }

    public Unit FocusedUnit
    {
        get { return focusedUnit; }
        set { focusedUnit = value; }
    }

    public Unit TargetedUnit
    {
        get { return targetedUnit; }
    }

    public Grid TargetedCell
    {
        get { return targetedCell; }
    }

    bool cameraIsMoving
    {
        get { return cameraPanning || cameraRotating || cameraZooming; }
    }

    // Use this for initialization
    void Start()
    {
        sceneCtrl = SceneController.GetInstance();

        // Pan and rotation recognizers feed their deltas to Panning and Rotating, and reset the
        // accumulators through EndPanning and EndRotation when the gesture completes.
        var panRecognizer = new TKPanRecognizer();
        panRecognizer.gestureRecognizedEvent += (r) =>
        {
            Panning(r.deltaTranslation);
        };
        panRecognizer.gestureCompleteEvent += (r) =>
        {
            EndPanning();
        };

        TouchKit.addGestureRecognizer(panRecognizer);

        var rotateRecognizer = new TKRotationRecognizer();
        rotateRecognizer.gestureRecognizedEvent += (r) =>
        {
            Rotating(r.deltaRotation);
        };
        rotateRecognizer.gestureCompleteEvent += (r) =>
        {
            EndRotation();
        };

        TouchKit.addGestureRecognizer(rotateRecognizer);
        
        // Unit and cell taps return early in DisabledState, so they do nothing until another state
        // is entered.
        stateMachine = new SKStateMachine<StageInputHandler>(this, new DisabledState());

        stateMachine.addState(new InitialState());
        stateMachine.addState(new FocusEnemyState());
        stateMachine.addState(new FocusTeamMemberState());
        stateMachine.addState(new SelectSkillTargetState());
        stateMachine.addState(new ConfirmTargetState());


        // Each config string that parses as a float replaces its default; a missing or unparsable
        // value keeps the current one.
        if (ClientData.inputConfig != null)
        {
            float tempThrdSqr;
            if (float.TryParse(ClientData.inputConfig.buttonFlagDelay, out tempThrdSqr))
            { btnFDelay = tempThrdSqr; }
            if (float.TryParse(ClientData.inputConfig.cellClickDelay, out tempThrdSqr))
            { cellDelay = tempThrdSqr; }
            if (float.TryParse(ClientData.inputConfig.panningThres, out tempThrdSqr))
            { panSqrThreshold = tempThrdSqr; }
            if (float.TryParse(ClientData.inputConfig.rotateThres, out tempThrdSqr))
            { rotateThreshold = tempThrdSqr; }
        }
    }

	// Update is called once per frame
	void Update()
    {
        if (sceneCtrl == null)
        {
            sceneCtrl = SceneController.GetInstance();
        }
        // While panning, the accumulated vector shrinks to 0.5% each frame. A length of 10 becomes
        // 0.05 (squared 0.0025, above the default 0.001) and panning goes on, while a length of 1
        // becomes 0.005 (squared 0.000025) and EndPanning resets it.
        if (cameraPanning)
        {
            panVec = panVec * 0.005f;
        }
        if (panVec.sqrMagnitude < panSqrThreshold)
        {
            EndPanning();
        }
	}

    #region Cell/Button/Icon click

    /// <summary>
    /// Shared gate: a camera gesture in progress, event mode, stage end or UI scrolling blocks
    /// every kind of tap.
    /// </summary>
    public bool BlockAllGameplayInput()
    {
        return cameraIsMoving || sceneCtrl.inEventMode || sceneCtrl.stageEnded || scrollHandling;
    }

    /// <summary>
    /// Cells are also blocked during the button window, but not while co-op is waiting.
    /// </summary>
    public bool BlockCellClick()
    {
        return buttonHandling || BlockAllGameplayInput();
    }

    /// <summary>
    /// Buttons ignore the button window but are blocked while co-op is waiting.
    /// </summary>
    public bool BlockButtonClick()
    {
        return BlockAllGameplayInput() || sceneCtrl.CoOpIsWaiting;
    }

    /// <summary>
    /// Units combine both: blocked by the button window and by everything that blocks buttons.
    /// </summary>
    public bool BlockUnitClick()
    {
        return buttonHandling || BlockButtonClick();
    }

    /// <summary>
    /// Opens the button window without a button; CellClickImplement calls it after cancelling the
    /// action list.
    /// </summary>
    public void ExButtonClickFlag()
    {
        buttonHandling = true;
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(btnFDelay, () =>
        {
            buttonHandling = false;
        }));
    }

    /// <summary>
    /// Same gates and button window as ButtonClicked, but the button's action is not run.
    /// </summary>
    public void ButtonClickedByPassed(ActionButton button)
    {
        if (BlockButtonClick())
        {
            return;
        }
        if (sceneCtrl.autoPlay || sceneCtrl.IsInAutoPlay)
        {
            return;
        }

        focusFlag = UIFocusLockFlag.Button;
        buttonHandling = true;
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(btnFDelay, () =>
        {
            buttonHandling = false;
        }));
    }

    public void ButtonClicked(ActionButton button)
    {
        if (BlockButtonClick())
        {
            return;
        }
        // Under auto play the tap is dropped before any lock is set.
        if (sceneCtrl.autoPlay || sceneCtrl.IsInAutoPlay)
        {
            return;
        }

        focusFlag = UIFocusLockFlag.Button;
        buttonHandling = true;
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(btnFDelay, () =>
        {
            buttonHandling = false;
        }));

        ButtonClickImplement(button);
    }

    /// <summary>
    /// Cancel and Back behave the same: the action list steps back and, from a target-selection
    /// state, the machine returns to FocusTeamMemberState.
    /// </summary>
    void ButtonClickImplement(ActionButton button)
    {
        GameState.Actions currentAction = button.Actions;
        ActionList actionList = SceneController.GetInstance().panelInfo.actionList;
        GameState gamestate = SceneController.GetInstance().gameState;
        if (button.Actions == GameState.Actions.End)
        {
            actionList.StopSinging();
        }
        else if (button.Actions == GameState.Actions.Move)
        {
            Debug.LogWarning("Move button removed!!");
        }
        else if (currentAction == GameState.Actions.EndTurn)
        {
            actionList.EndTurn();
        }
        else if (button.Actions == GameState.Actions.Cancel)
        {
            actionList.Back(true);
            StageInputStates state = GetCurrentState();
            if (state == StageInputStates.SelectSkillTargetState || state == StageInputStates.ConfirmTargetState)
            {
                ChangeState<FocusTeamMemberState>();
            }
        }
        else if (button.Actions == GameState.Actions.Back)
        {
            actionList.Back(true);
            StageInputStates state = GetCurrentState();
            if (state == StageInputStates.SelectSkillTargetState || state == StageInputStates.ConfirmTargetState)
            {
                ChangeState<FocusTeamMemberState>();
            }
        }
        else if (button.Actions == GameState.Actions.Stay || currentAction == GameState.Actions.KeepSinging)
        {
            // Stay and KeepSinging share one path: the focused unit checks its place buffs before
            // actionList.Stay runs.
            focusedUnit.CheckPlaceBuff();
            actionList.Stay();
        }
        else if (button.Actions == GameState.Actions.Skill)
        {
            // Cells are turned off and SelectSkillTargetState is entered before the checks below.
            // A non-fixed skill with Num of 0 or less, or a banned skill, then returns without a
            // current skill being set.
            SceneController.GetInstance().TurnOffCells();
            ChangeState<SelectSkillTargetState>();
            gamestate.CurrentUnit = focusedUnit;
            if (!button.IsFixedSkill && button.equippedSkill.Num <= 0)
            {
                return;
            }
            if (gamestate == null
                || gamestate.CurrentUnit == null
                || gamestate.CurrentUnit.SkillIsBanned(button.equippedSkill.skill))
            {
                return;
            }
            gamestate.CurrentSkill = button.equippedSkill;
            actionList.SelectSkill(button);

            SkillBoard.Show(-1);
        }
        else if (button.Actions == GameState.Actions.OK)
        {
            // OK replays targetedCell through CellClickImplement; in ConfirmTargetState that same
            // cell takes the confirm branch.
            CellClickImplement(targetedCell);
        }
    }

    public void UnitClicked(Unit unit)
    {
        if (unit == null)
        {
            Debug.LogError("WTF?!");
            return;
        }

        if (BlockUnitClick())
        {
            return;
        }
        if (sceneCtrl.autoPlay || sceneCtrl.IsInAutoPlay)
        {
            return;
        }

        // Gates are checked now and again after cellDelay, so a pan, rotation or button press that
        // starts within the delay drops the tap.
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(cellDelay, () =>
        {
            if (BlockUnitClick())
            {
                return;
            }

            UnitClickImplement(unit);
        }));
    }

    /// <summary>
    /// Runs the tap logic at once, skipping every gate, the auto-play check and the delay.
    /// </summary>
    public void SelectUnitBypass(Unit unit)
    {
        UnitClickImplement(unit);
    }

    void UnitClickImplement(Unit unit)
    {
        StageInputStates state = GetCurrentState();
        if (state == StageInputStates.DisabledState)
        {
            return;
        }

        // In the three browsing states a tap refocuses. The old unit's collider is disabled and,
        // for a different unit, the old one is put back on lastGridPos. InitialState is entered
        // before focusedUnit is assigned, because InitialState.begin clears FocusedUnit.
        if (state == StageInputStates.InitialState || state == StageInputStates.FocusEnemyState || state == StageInputStates.FocusTeamMemberState)
        {
            if (focusedUnit != null)
                focusedUnit.colliderCache.enabled = false;

            if (focusedUnit != unit)
            {
                if (focusedUnit != null)
                {
                    focusedUnit.SetPosition(focusedUnit.lastGridPos);
                }
                ChangeState<InitialState>();
                focusedUnit = unit;
            }

            // Only a player-team unit on the player turn, owned here in co-op and on this client's
            // turn, opens FocusTeamMemberState; any other unit only has its move range shown
            // through FocusEnemyState.
            if (unit.Team == (int)GameState.Turn.Player && sceneCtrl.gameState.CurrentTurn == (int)GameState.Turn.Player && unit.IsOwnUnitInCoOp() && sceneCtrl.IsMyTurn())
            {
                ChangeState<FocusTeamMemberState>();

                focusedUnit.colliderCache.enabled = false;
            }

            else
            {
                ChangeState<FocusEnemyState>();
            }
        }
        else if (state == StageInputStates.SelectSkillTargetState || state == StageInputStates.ConfirmTargetState)
        {
            // While a target is being picked, tapping a unit counts as tapping its cell, which
            // goes through CellClicked's gates and delay again.
            Grid grid = MapContainer.GetInstance().GetGrid(unit.gridPos);
            CellClicked(grid);
        }
    }

    public void CellClicked(Grid cell)
    {
        if (cell == null)
        {
            Debug.LogError("WTF?!");
            return;
        }

        if (BlockCellClick())
        {
            return;
        }
        if (sceneCtrl.autoPlay || sceneCtrl.IsInAutoPlay)
        {
            return;
        }

        // A pending callback takes the position at once, skipping the delay and the state machine,
        // and is cleared so it fires only once.
        if (cccallback != null)
        {
            cccallback(cell.pos);
            cccallback = null;
            return;
        }

        StartCoroutine(MiscUtilities.DelayedLambda0Arg(cellDelay, () =>
        {
            if (BlockCellClick())
            {
                return;
            }

            CellClickImplement(cell);
        }));
    }

	void CellClickImplement(Grid cell)
    {
        StageInputStates state = GetCurrentState();
        SceneController sc = SceneController.GetInstance();
        if (state == StageInputStates.DisabledState)
        {
            return;
        }

        if (cell == null)
        {
            return;
        }

        // A prop counts as the occupant when no unit stands on the cell.
        Unit unit = sc.GetUnit(cell.pos);
        if (unit == null)
        {
            unit = sc.GetProp(cell.pos);
        }
        // In InitialState and FocusEnemyState, tapping the cell of another unit or prop refocuses
        // through UnitClicked.
        if (state == StageInputStates.InitialState || state == StageInputStates.FocusEnemyState)
        {
            if (unit != null && focusedUnit != unit)
            {
                UnitClicked(unit);
                return;
            }
        }
        // For a team member the redirect is skipped on SkillCell cells, so tapping a highlighted
        // target attacks it instead of focusing it.
        if (state == StageInputStates.FocusTeamMemberState)
        {
            if (cell.FXGridState != Grid.FXState.SkillCell)
            {
                if (unit != null && focusedUnit != unit)
                {
                    UnitClicked(unit);
                    return;
                }
            }
        }
        // Tapping elsewhere while viewing a non-commandable unit drops the focus; a cell with
        // buffs then lights its buff zone, with !cell.isActive as the light flag.
        if (state == StageInputStates.FocusEnemyState)
        {
            ChangeState<InitialState>();

            if (cell.GridBuffs.Count != 0)
            {
                LightBuffZone(cell, !cell.isActive);
            }
        }

        else if (state == StageInputStates.FocusTeamMemberState)
        {
            if (focusedUnit == null)
            {
                ChangeState<InitialState>();
                return;
            }
            // Inactive cells and units that have already acted ignore the tap.
            if (!cell.isActive || focusedUnit.IsActived)
            {
                return;
            }
            // Tapping the focused unit itself does nothing when it stands on the tapped cell;
            // otherwise the action list is cancelled, the button window opened and focus dropped.
            if (focusedUnit == unit)
            {
                if (unit.gridPos == cell.pos)
                {
                    return;
                }
                sc.panelInfo.actionList.Cancel();
                ExButtonClickFlag();

                ChangeState<InitialState>();
            }
            else
            {
                Point move = cell.pos;
                bool skipEvent = false;
                // A move cell walks the unit there, and when the action ends FocusTeamMemberState
                // is entered again.
                if (cell.FXGridState == Grid.FXState.MoveCell)
                {
                    focusedUnit.actionEndingCallback = () =>
                    {
                        ChangeState<FocusTeamMemberState>();
                    };
                }
                else if (cell.FXGridState == Grid.FXState.SkillCell)
                {
                    // A skill cell means attacking with the default skill. The range is relit from
                    // the unit's gridPos; if the target is already inside, skipEvent attacks
                    // without moving. Otherwise cellsMapping gives the move cell to walk to first,
                    // and an unmapped cell returns.
                    if (unit == null || focusedUnit.defAtkSkill == null)
                    {
                        return;
                    }
                    Point dp = focusedUnit.defAtkSkill.skill.GetRange();
                    int flag = focusedUnit.defAtkSkill.skill.GetOptionFlag();
                    List<Grid> skillCells = null;

                    sc.TurnOffCells();

                    sc.LightUpCells(focusedUnit.gridPos,
                                    dp,
                                    (GameState.Turn)focusedUnit.Team,
                                    flag,
                                    Grid.FXState.SkillCell);

                    sc.GetCellsOfState(ref skillCells, Grid.FXState.SkillCell);
                    if (skillCells.Contains(cell))
                    {
                        skipEvent = true;
                    }
                    else
                    {
                        FocusTeamMemberState ftms = (FocusTeamMemberState)stateMachine.currentState;
                        Grid moveCell = null;
                        if (!ftms.cellsMapping.TryGetValue(cell, out moveCell))
                        {
                            return;
                        }
                        move = moveCell.pos;
                    }

                    GameState gs = sc.gameState;
                    gs.CurrentSkill = focusedUnit.defAtkSkill;
                    SkillBoard.Show(-1);

                    // Runs after the move, or at once when skipEvent is set: stores the target,
                    // lights the skill's effect area around it and enters ConfirmTargetState.
                    focusedUnit.actionEndingCallback = () =>
                    {
                        if (focusedUnit == null || gs.CurrentSkill.skill == null)
                        {
                            return;
                        }
                        gs.CurrentUnit = focusedUnit;
                        targetedCell = cell;
                        sc.gameState.CurrentAction = GameState.Actions.Skill;
                        sc.LightUpEffectCells(focusedUnit, cell.pos, gs.CurrentSkill.GetAffectSkill(focusedUnit, cell.pos));
                        ChangeState<ConfirmTargetState>();
                    };
                }

                // DisabledState makes taps return while the unit acts; actionEndingCallback then
                // chooses the next state.
                ChangeState<DisabledState>();

                if (skipEvent)
                {
                    focusedUnit.actionEndingCallback();
                }
                else
                {
                    focusedUnit.Move(move);
                }
            }
        }
        else if (state == StageInputStates.SelectSkillTargetState)
        {
            if (cell.FXGridState != Grid.FXState.SkillCell)
            {
                return;
            }
            targetedCell = cell;
            Skill currSkill = sc.gameState.CurrentSkill.GetAffectSkill(focusedUnit, targetedCell.pos);
            // A song lights its global effect cells from the unit and always moves on to
            // confirmation; other skills move on, with the tip sound, only when LightUpEffectCells
            // returns true.
            if (currSkill.skillType == Skill.Type.Song)
            {
                sc.LightUpGlobalCells(currSkill.usage, focusedUnit, Grid.FXState.EffectCell);

                ChangeState<ConfirmTargetState>();
            }
            else
            {
                if (sc.LightUpEffectCells(focusedUnit, targetedCell.pos, currSkill))
                {
                    ChangeState<ConfirmTargetState>();
                    SystemSFX.GetInstance().Play("SFX/System/tip");
                }
            }
        }
        else if (state == StageInputStates.ConfirmTargetState)
        {
            // isActiveSkill is true only for Song skills; their target is never changed here, so a
            // tap either confirms on an EffectCell or is ignored.
            Skill currSkill = sc.gameState.CurrentSkill.GetAffectSkill(focusedUnit, cell.pos);
            bool isActiveSkill = currSkill.skillType == Skill.Type.Song;
            // A new cell for a non-song skill retargets. Cells are turned off and the action
            // list's skill selection cleared; if the cell still reports SkillCell, its effect area
            // is relit and check actions shown, and a failed relight clears targetedCell.
            if (targetedCell != cell && !isActiveSkill)
            {
                targetedCell = cell;
                sc.TurnOffCells();
                sc.panelInfo.actionList.SelectSkill(null);
                if (targetedCell.FXGridState == Grid.FXState.SkillCell)
                {
                    if (!sc.LightUpEffectCells(focusedUnit, targetedCell.pos, currSkill))
                    {
                        targetedCell = null;
                        return;
                    }
                    FocusedUnit.PopCheckActions();
                    SystemSFX.GetInstance().Play("SFX/System/tip");
                }
            }
            else
            {
                // Same cell again, or a song: the ok sound plays, and the skill is used with
                // targetedCell as target grid only when the tapped cell is an EffectCell.
                if (isActiveSkill && cell.FXGridState != Grid.FXState.EffectCell)
                {
                    return;
                }
                SystemSFX.GetInstance().Play("SFX/System/ok");
                if (cell.FXGridState == Grid.FXState.EffectCell)
                {
                    sc.gameState.CurrentTargetGrid = targetedCell;
                    focusedUnit.UseSkill();
                }
            }
        }
        else
        {
            // InitialState ends up here, because DisabledState returned earlier; only cells with
            // buffs react, by resetting input and lighting their buff zone.
            if (cell.GridBuffs.Count != 0)
            {
                ChangeState<InitialState>();
                LightBuffZone(cell, !cell.isActive);
            }
        }
    }

	/// <summary>
	/// For each center buff on the cell, every grid is switched off and then set to bLight if any
	/// of its buffs shares that buff's unitPlaceId, so a second center buff overwrites the first
	/// pass. Grids is indexed [row, column], with GetLength(0) as the height.
	/// </summary>
	public void LightBuffZone(Grid cell, bool bLight)
    {
		for(int i=0;i< cell.GridBuffs.Count;i++)
        {
			if(cell.GridBuffs[i].isCenter)
            {
				MapContainer mapCont = MapContainer.GetInstance();
				Grid g;
				Grid[,] grids = mapCont.Grids;
				int height = grids.GetLength(0);
				int width = grids.GetLength(1);
				for(int j=0;j< height;j++)
                {
					for(int k=0;k< width;k++)
                    {
						g = grids[j, k];
						if (g != null)
						{
							g.LitSwitch(false);
							for (int l = 0; l < g.GridBuffs.Count; l++)
							{
								if (g.GridBuffs[l].unitPlaceId == cell.GridBuffs[i].unitPlaceId)
								{
									g.LitSwitch(bLight);
									break;
								}
							}
						}
					}
				}
			}
		}
	}
    #endregion

    #region Touch Gesture
    /// <summary>
    /// Panning is blocked by an active rotation or zoom, by UI scrolling, and by everything that
    /// blocks rotation.
    /// </summary>
    public bool BlockPanning()
    {
        return cameraRotating || cameraZooming || scrollHandling || BlockRotating();
    }
    public bool BlockRotating()
    {
        return sceneCtrl.inEventMode || sceneCtrl.stageEnded;
    }

    public void Panning(Vector2 delta)
    {
        if (BlockPanning())
        {
            return;
        }

        // Deltas add up until the squared length passes panSqrThreshold. With the default 0.001,
        // two deltas of (0.02, 0) give 0.0004 and then 0.0016, so only the second one pans. From
        // then on Grid.fireGridClick is cleared and the camera moves by the delta times -0.01.
        panVec = panVec + delta;
        if (panVec.sqrMagnitude > panSqrThreshold)
        {
            cameraPanning = true;
            Grid.fireGridClick = false;
        }
        else
        {
            cameraPanning = false;
            return;
        }

        AutoCamara.instance.ConfinedPanning(delta * -0.01f);
    }

    public void EndPanning()
    {
        cameraPanning = false;
        panVec = Vector2.zero;
    }

    public void Rotating(float degree)
    {
        if (BlockRotating())
        {
            return;
        }

        // Past rotateThreshold (15 by default) the camera tumbles by the negated delta and the
        // total decays by 1% per applied step; deltas of 10 then 8 degrees reach 18, so the second
        // one turns the camera.
        rotateDegree += degree;
        if (Mathf.Abs(rotateDegree) > rotateThreshold)
        {
            cameraRotating = true;
            Grid.fireGridClick = false;
        }
        else
        {
            cameraRotating = false;
            return;
        }

        if (cameraZooming)
        {
            return;
        }

        AutoCamara.instance.Tumble(degree * -1.0f);

        rotateDegree = rotateDegree * 0.99f;
    }

    public void EndRotation()
    {
        cameraRotating = false;
        rotateDegree = 0.0f;
    }

    /// <summary>
    /// Like Rotating, but with pinchThreshold (0.1 by default) and a zoom of ten times the delta; a
    /// rotation in progress takes priority.
    /// </summary>
    public void Pinching(float delta)
    {
        pinchDist += delta;
        if (Mathf.Abs(pinchDist) > pinchThreshold)
        {
            cameraZooming = true;
            Grid.fireGridClick = false;
        }
        else
        {
            cameraZooming = false;
            return;
        }

        if (cameraRotating)
        {
            return;
        }
        AutoCamara.instance.Zooming(delta * 10.0f, true);
    }

    public void EndPinch()
    {
        cameraZooming = false;
        pinchDist = 0.0f;
    }
    #endregion
}
