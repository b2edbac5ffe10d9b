/*
 * Prepares a commandable unit for its action. It lights the cells the unit can move to from
 * lastGridPos, then previews a default attack skill from every reachable empty cell. That preview
 * fills cellsMapping, which StageInputHandler reads when a lit skill cell is tapped, to know where
 * the unit must walk before attacking. A unit that has already acted gets only its move cells.
 * Otherwise the song or normal action buttons are shown and the game state moves to action
 * selection.
 */
using JsonFx.Json;
using UnityEngine;
using System.Collections.Generic;
using Prime31.StateKit;

public class FocusTeamMemberState : SKState<StageInputHandler>
{
    /// <summary>
    /// Maps each lit skill cell to the first move cell from which the default attack reaches it;
    /// begin clears it each time.
    /// </summary>
    public Dictionary<Grid, Grid> cellsMapping = new Dictionary<Grid, Grid>();

    public override int GetStateEnum()
    {
        return (int)StageInputHandler.StageInputStates.FocusTeamMemberState;
    }

    public override void begin()
    {
        // Top panel
        BattleThumbnail.SetAllGlow(false);
        SceneController sc = SceneController.GetInstance();
        if (sc == null)
        {
            Debug.LogError("SceneController missing!!");
            return;
        }
        cellsMapping.Clear();

        SkillBoard.Close();

        Unit u = StageInputHandler.GetInstance().FocusedUnit;
        
        if (u == null)
        {
            StageInputHandler.GetInstance().ChangeState<InitialState>();
            return;
        }

        // Top panel glow
        BattleThumbnail.SetGlow(u, true);


        bool isSongUnit = sc.AliveTactics.isSinging && sc.AliveTactics.UseUnit == u;
        BattlePanel.CurrentUnit = u;

        sc.TurnOffCells();

        int Option = u.GetMoveOptionFlag();

        // A singing unit gets 0 in place of MOV as the second component, so its move cells are lit
        // as if it had no movement.
        sc.LightUpCells(u.lastGridPos, 
                        new Point(0, isSongUnit == false ? u.MOV : 0),
                        (GameState.Turn)u.Team,
                        Option,
                        Grid.FXState.MoveCell);

        // A unit that already acted stops here, with no attack preview, no action buttons and no
        // game state change.
        if (u.IsActived)
        {
            return;
        }

        // The cached default attack is kept only while it exists, is not banned, is available and
        // can be cast; otherwise it is chosen again below.
        if (u.defAtkSkill == null ||
            u.SkillIsBanned(u.defAtkSkill.skill) ||
            u.defAtkSkill.IsAvailable == false ||
            u.CanSkillCast(u.defAtkSkill.skill.id) == false)
        {
            u.defAtkSkill = null;
            UnitDataObject udo = ClientData.GetUnitData(u.UnitID);
            foreach (Unit.EquipSkill skill in u.Skills)
            {
                if (!Skill.UsageDamage(skill.skill.usage))
                {
                    continue;
                }
                if (skill.skill.IsAOE)
                {
                    continue;
                }
                if (!udo.fixedSkill.Contains(skill.skill.id))
                {
                    continue;
                }
                if (u.SkillIsBanned(skill.skill))
                {
                    continue;
                }
                if (u.CanSkillCast(skill.skill.id) == false)
                {
                    continue;
                }
                if (skill.skill.skillType == Skill.Type.Song)
                {
                    continue;
                }
                // Among damaging, single-target, fixed, castable, non-song skills the largest
                // Range wins; on equal Range the first one found stays.
                if (u.defAtkSkill == null)
                {
                    u.defAtkSkill = skill;
                }
                else if (u.defAtkSkill.skill.Range < skill.skill.Range)
                {
                    u.defAtkSkill = skill;
                }
            }
        }

        if (u.defAtkSkill != null)
        {
            Point dp = u.defAtkSkill.skill.GetRange();
            int flag = u.defAtkSkill.skill.GetOptionFlag();
            List<Grid> toRunAway = null;
            List<Grid> toAttack = null;
            sc.GetCellsOfState(ref toRunAway, Grid.FXState.MoveCell);
            // Attack range is previewed only from move cells that are empty or hold the focused
            // unit itself.
            foreach (Grid cell in toRunAway)
            {
                Unit cellu = sc.GetUnit(cell.pos);
                if (cellu == null)
                {
                    cellu = sc.GetProp(cell.pos);
                }
                if (cellu != null && cellu != u)
                {
                    continue;
                }

                sc.LightUpCells(cell.pos,
                                dp,
                                (GameState.Turn)u.Team,
                                flag,
                                Grid.FXState.SkillCell);

                sc.GetCellsOfState(ref toAttack, Grid.FXState.SkillCell);

                // ContainsKey keeps the first move cell recorded for a skill cell, so later move
                // cells never replace it.
                toAttack.ForEach((sCell) =>
                {
                    if (!cellsMapping.ContainsKey(sCell))
                    {
                        cellsMapping.Add(sCell, cell);
                    }
                });
            }

            // Skill lighting can overwrite move cells, so empty and friendly-occupied cells go
            // back to MoveCell. A hostile-occupied cell still marked MoveCell becomes Inactive,
            // while one marked SkillCell stays attackable.
            toRunAway.ForEach((g) =>
            {
                Unit tempu = sc.GetUnit(g.pos);
                if (tempu == null)
                {
                    tempu = sc.GetProp(g.pos);
                }
                if (tempu == null)
                {
                    g.FXGridState = Grid.FXState.MoveCell;
                }
                else
                {
                    if (tempu.IsFriendly(u))
                    {
                        g.FXGridState = Grid.FXState.MoveCell;
                    }
                    else
                    {
                        if (g.FXGridState == Grid.FXState.MoveCell)
                        {
                            g.FXGridState = Grid.FXState.Inactive;
                        }
                    }
                }
            });
        }

        if (isSongUnit)
        {
            u.PopSongActions();
        }
        else
        {
            u.PopNormalActions();
        }

        sc.gameState.CurrentState = GameState.State.SelectAction;
    }

    public override void reason()
	{
		
	}
    /// <summary>
    /// Removes the thumbnail glow that begin set on the focused unit.
    /// </summary>
    public override void end()
    {
        BattleThumbnail.SetAllGlow(false);
    }




    public override void update(float deltaTime)
	{

	}
}
