/*
 * Entered once a skill target is picked: shows the skill board, sets the game state to
 * action-target selection and pops the focused unit's check actions; reason and update do nothing.
 */
using JsonFx.Json;
using UnityEngine;
using Prime31.StateKit;

public class ConfirmTargetState : SKState<StageInputHandler>
{
    public override int GetStateEnum()
    {
        return (int)StageInputHandler.StageInputStates.ConfirmTargetState;
    }

    public override void begin()
    {
        SkillBoard.Show(-1);
        GameState gs = SceneController.GetInstance().gameState;
        gs.CurrentState = GameState.State.SelectActionTarget;
        StageInputHandler.GetInstance().FocusedUnit.PopCheckActions();
    }

    public override void reason()
    {
	
	}

    public override void update(float deltaTime)
    {

    }
}
