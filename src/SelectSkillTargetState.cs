/*
 * Entered after a skill button press. It only sets the game state to action-target selection, and
 * logs an error when the previous state was not FocusTeamMemberState, though the transition still
 * stands.
 */
using JsonFx.Json;
using UnityEngine;
using Prime31.StateKit;

public class SelectSkillTargetState : SKState<StageInputHandler>
{
    public override int GetStateEnum()
    {
        return (int)StageInputHandler.StageInputStates.SelectSkillTargetState;
    }

    public override void begin()
    {
        StageInputHandler.StageInputStates prevState = _context.GetPreviousState();
        if (
            prevState != StageInputHandler.StageInputStates.FocusTeamMemberState
            )
        {
            Debug.LogError("Something's wrong!! Transit from " + prevState + " to " + GetStateEnum());
        }
        SceneController.GetInstance().gameState.CurrentState = GameState.State.SelectActionTarget;
    }

    public override void reason()
    {
		
	}

	public override void update(float deltaTime)
	{

	}
}
