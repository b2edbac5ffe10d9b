/*
 * Drives the per-unit action menu of a turn-based grid battle. Choosing a skill lights up its
 * target cells, Back returns to action selection, Cancel undoes a pending move, and Stay commits
 * the move and then passes control to the next unit or ends the turn. Every method reads and
 * writes shared singletons, chiefly SceneController's game state, the input handler's focused unit
 * and BattlePanel.CurrentUnit. A song counter tracks repeated stay or stop actions so that a
 * singer that stays in place has its song stopped.
 */
using UnityEngine;
using System;

public class ActionList : MonoBehaviour {
    /// <summary>
    /// Counts StopSinging and Stay calls since the last reset in OnEnable or Cancel; Stay stops the
    /// current unit's song when the count reaches 2 while the singer is still on its song cell.
    /// </summary>
    int WatchSongBreak;

    // Use this for initialization
    void Start() {

    }
    void OnEnable()
    {
        WatchSongBreak = 0;
    }
    // Update is called once per frame
    void Update() {

    }

    /// <summary>
    /// Clicking an already selected skill button toggles it off: the button leaves cancel mode,
    /// Back(false) restores action selection without hiding this menu, and input returns to the
    /// team-member focus state.
    /// </summary>
    public void SelectSkill(ActionButton ab = null) {
        if (ab != null && ab.IsSelected()) {
            ab.SwitchCancelSkill(false);
            Back(false);
            StageInputHandler.GetInstance().ChangeState<FocusTeamMemberState>();
            return;
        }

        SceneController controller = SceneController.GetInstance ();
        Skill skill = controller.gameState.CurrentSkill.skill;

        controller.gameState.CurrentAction = GameState.Actions.Skill;

        Unit focusUnit = StageInputHandler.GetInstance().FocusedUnit;
        bool selfMove = skill.SelfMove > 0;
        // Only the clicked button enters cancel mode and every other skill button leaves it; with
        // a null argument, all of them leave it.
        Unit.actionButtons.ForEach ((ActionButton btn) => {
            if(btn.Actions == GameState.Actions.Skill) {
                btn.SwitchCancelSkill((btn == ab));
            }
        });

        // Songs light cells across the whole grid according to their usage; other skills light
        // cells within their range around the focused unit, filtered by its team and the skill's
        // option flag.
        if (skill.skillType == Skill.Type.Song) {
            controller.LightUpGlobalCells(skill.usage, focusUnit, Grid.FXState.SkillCell);
            return;
        } else {
            Point p = skill.GetRange();
            int flag = skill.GetOptionFlag();

            controller.LightUpCells(focusUnit.gridPos, p, (GameState.Turn)focusUnit.Team, flag, Grid.FXState.SkillCell);
        }
    }

    public void StopSinging ()
    {
        SceneController controller = SceneController.GetInstance ();
        WatchSongBreak += 1;
        controller.AliveTactics.StopSinging ();
        // The focused unit is read before the input state changes, so that the same unit can be
        // selected again directly afterwards.
        Unit focusUnit = StageInputHandler.GetInstance ().FocusedUnit;
        StageInputHandler.GetInstance ().ChangeState<InitialState> ();
        StageInputHandler.GetInstance ().SelectUnitBypass (focusUnit);
    }

    public void EndTurn ()
    {
        BattlePanel.CurrentUnit = null;

        StageInputHandler.GetInstance().ChangeState<DisabledState>();

        StageInputHandler.GetInstance().FocusedUnit = null;
        BattlePanel.CurrentUnit = null;

        SceneController.GetInstance().EndTrun();
    }

    public void Cancel() {
        SceneController controller = SceneController.GetInstance();
        StageInputHandler ih = StageInputHandler.GetInstance();
        WatchSongBreak = 0;
        Unit focusUnit = ih.FocusedUnit;

        // With no focused unit nothing is undone; otherwise the unit returns to its last grid
        // position and its pending move command is dropped.
        if (focusUnit == null)
            return;

        focusUnit.SetPosition(focusUnit.lastGridPos);
        controller.ClearMoveCmd();

        ih.ChangeState<InitialState>();
        return;
    }

    /// <summary>
    /// Rebuilds action selection for the game state's current unit; SelectSkill passes false so
    /// this menu stays open instead of being hidden and re-popped. A null current unit returns
    /// before any state changes.
    /// </summary>
    public void Back(bool rePopActions = true) {
        SceneController controller = SceneController.GetInstance();

        BattlePanel.CurrentUnit = controller.gameState.CurrentUnit;
        if (BattlePanel.CurrentUnit == null) {
            return;
        }

        // Read before the menu changes; a unit that has not moved yet also gets unit selection
        // enabled again.
        bool moved = BattlePanel.CurrentUnit.IsMoved;

        controller.gameState.CurrentState = GameState.State.SelectAction;
        controller.TurnOffCells();
        controller.SetGridCallback(null);
        if (rePopActions) {
            gameObject.SetActive(false);
            controller.gameState.CurrentUnit.PopActions();
        }
        controller.MainCamera.LookAt(BattlePanel.CurrentUnit.transform.position, false);

        if (!moved) {
            controller.SetUnitSelectMode(true);
        }
        return;
    }

    public void Stay() {
        SceneController controller = SceneController.GetInstance();

        WatchSongBreak += 1;
        // Example: the singer is still on its song cell and the counter has reached 2 through two
        // increments, so the song stops and the counter resets. Moving off the cell stops the song
        // at once, whatever the count.
        if (controller.AliveTactics.isSinging && controller.AliveTactics.UseUnit == controller.gameState.CurrentUnit) {
            if (controller.gameState.CurrentUnit.gridPos != controller.AliveTactics.UseUnitPoint) {
                controller.AliveTactics.StopSinging ();
            } else if (WatchSongBreak == 2) {
                controller.AliveTactics.StopSinging ();
                WatchSongBreak = 0;
            }
        }

        BattlePanel.CurrentUnit = null;
        gameObject.SetActive(false);
        controller.gameState.CurrentState = GameState.State.SelectUnit;
        controller.TurnOffCells();
        controller.SetGridCallback(null);


        // The move is committed and the focused unit is marked as acted before CheckTurnOver runs,
        // so that unit no longer counts as able to act.
        controller.FinalizeMoveCmd();
        if (StageInputHandler.GetInstance().FocusedUnit != null) {
            StageInputHandler.GetInstance ().FocusedUnit.IsActived = true;
        }

        if (!CheckTurnOver()) {
            controller.SelectNextUnit();
        }
    }

    /// <summary>
    /// Returns false at the first team-0 unit that is active and has not acted; if none is found,
    /// including when the unit list is empty, it ends the turn and returns true.
    /// </summary>
    public bool CheckTurnOver() {
        foreach (Unit u in SceneController.GetInstance().Units) {
            if (u.Team != 0)
                continue;
            if (u.IsActived || u.gameObject.activeSelf == false)
                continue;

            return false;
        }

        EndTurn();
        return true;
    }
}
