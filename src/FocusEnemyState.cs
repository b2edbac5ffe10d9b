/*
 * Shows the movement range of a focused unit the local player cannot command right now, such as an
 * enemy or a unit seen off-turn. begin lights move cells from the unit's current gridPos, then
 * sets the game state back to unit selection. For units of size 3 or more it first drops cells
 * where the unit would collide and then widens each remaining cell into its 3x3 footprint. reason
 * and update are empty.
 */
using JsonFx.Json;
using UnityEngine;
using System.Collections.Generic;
using Prime31.StateKit;

public class FocusEnemyState : SKState<StageInputHandler>
{
    SceneController sc;
    MapContainer mc;

    public override int GetStateEnum()
    {
        return (int)StageInputHandler.StageInputStates.FocusEnemyState;
    }

    public override void begin()
    {
        if (sc == null)
        {
            sc = SceneController.GetInstance();
        }
        // Entering from either skill-target state is logged as an error, but begin still runs to
        // the end.
        StageInputHandler.StageInputStates prevState = _context.GetPreviousState();
        if (
            prevState == StageInputHandler.StageInputStates.SelectSkillTargetState ||
            prevState == StageInputHandler.StageInputStates.ConfirmTargetState
            )
        {
            Debug.LogError("Something's wrong!! Transit from "+prevState+" to "+GetStateEnum());
        }
        SkillBoard.Close();
        Unit u = StageInputHandler.GetInstance().FocusedUnit;
        BattlePanel.CurrentUnit = u;

        sc.TurnOffCells();

        int Option = u.GetMoveOptionFlag();

        sc.LightUpCells(u.gridPos, new Point(0, u.MOV),
            (GameState.Turn)u.Team, Option, Grid.FXState.MoveCell);

        // Blocked cells are set Inactive first, then each kept cell lights its whole 3x3
        // neighbourhood, so a kept cell next to a removed one can relight it.
        if (u.size >= 3)
        {
            if (mc == null)
            {
                mc = MapContainer.GetInstance();
            }

            List<Grid> c = null, toRemove = null;
            sc.GetCellsOfState(ref c, Grid.FXState.MoveCell);
            toRemove = c.FindAll((Grid g) =>
            {
                return sc.WillCollide(g.pos, u) > 0;
            });

            toRemove.ForEach((Grid g) => 
            {
                g.FXGridState = Grid.FXState.Inactive;
            });

            for (int i = 0; i < c.Count; i++)
            {
                Point m = c[i].pos;
                if (!toRemove.Contains(c[i]))
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        for (int k = -1; k <= 1; k++)
                        {
                            m = c[i].pos + new Point(j, k);
                            if (!mc.IsValidGridPos(m))
                            {
                                // A neighbour outside the map is logged and skipped; the other
                                // neighbours of that cell are still lit.
                                Debug.LogError("3x3 unit movement is buggy! " + m);
                                continue;
                            }
                            mc.GetGrid(m).FXGridState = Grid.FXState.MoveCell;
                        }
                    }
                }
            }
        }

        sc.gameState.CurrentState = GameState.State.SelectUnit;
    }

    public override void reason()
	{
		
	}
	
	public override void update(float deltaTime)
	{

	}
}
