/*
 * Input state in which the stage preview takes no input: entering it calls Unit.ClearActionButtons
 * and SceneController's TurnOffCells, and reason and update do nothing.
 */
using UnityEngine;
using Prime31.StateKit;

public class StagePreviewDisabledState : SKState<StagePreviewInputHandler> {

    public override int GetStateEnum()
    {
        return (int)StagePreviewInputHandler.StageInputStates.DisabledState;
    }

    public override void begin()
    {
        Unit.ClearActionButtons();
        SceneController.GetInstance().TurnOffCells();
    }

    public override void reason()
    {
    }

    public override void update(float deltaTime)
    {
    }


}
