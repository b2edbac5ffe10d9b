/*
 * Resets input to no selection: closes the skill board, clears the focused unit, the panel unit
 * and all action buttons, turns off every cell and sets the game state to unit selection.
 */
using JsonFx.Json;
using UnityEngine;
using Prime31.StateKit;

public class InitialState : SKState<StageInputHandler>
{
    public override int GetStateEnum()
    {
        return (int)StageInputHandler.StageInputStates.InitialState;
    }

    public override void begin()
    {
        StageInputHandler.StageInputStates prevState = _context.GetPreviousState();

        // Top panel
        SkillBoard.Close();

        StageInputHandler.GetInstance().FocusedUnit = null;
        BattlePanel.CurrentUnit = null;
        Unit.ClearActionButtons();

        SceneController.GetInstance().TurnOffCells();
        SceneController.GetInstance().gameState.CurrentState = GameState.State.SelectUnit;
    }

    public override void reason()
    {
		
	}
	
	public override void update(float deltaTime)
	{

	}
}
