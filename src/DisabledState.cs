/*
 * Idle state, also the machine's starting state and entered while a unit walks: it clears all
 * action buttons and turns off every lit cell.
 */
using JsonFx.Json;
using UnityEngine;
using Prime31.StateKit;

public class DisabledState : SKState<StageInputHandler>
{
    public override int GetStateEnum()
    {
        return (int)StageInputHandler.StageInputStates.DisabledState;
    }

    public override void begin()
    {
        Unit.ClearActionButtons();
        SceneController sc = SceneController.GetInstance();
        sc.TurnOffCells();
	}

    public override void reason()
    {
		
	}
	
	public override void update(float deltaTime)
	{

	}
}
