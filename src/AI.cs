using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class AI
{
    /// <summary>
    /// Behaviour profile stored on Unit.aiType; each intention node in SetupAIs tests for one of
    /// these values and sends the unit down its own branch of the tree.
    /// </summary>
    public enum AIType
    {
        Aggresive	= 0,
        Passive 	= 1,
        Driven 		= 2,
        HealerAttack= 3,
        HealerDefense=4,
        SkillByHPRate=5,
        EscapeCombo	= 6,
        /// <summary>
        /// At 99 this value lies outside the 0..6 range that AIRandom draws from, so a random
        /// reroll never yields it; it has to be assigned explicitly.
        /// </summary>
        ForAutoPlay	= 99,
    };
    
    /// <summary>
    /// Root of the behaviour tree assembled by SetupAIs; it stays null until SetupAIs has run.
    /// </summary>
    public static DecisionTree TestAI;
    public List<DecisionTree> AIs = new List<DecisionTree>();
    /// <summary>
    /// UnityEngine.Random.Range with int bounds excludes the upper bound, so 7 gives values 0..6,
    /// which are exactly Aggresive through EscapeCombo.
    /// </summary>
    private static int AITypeCount = 7;							// the number of AI stand for aiRandom calculation
    
    public static AINoteToSelf enemyNote = new AINoteToSelf();		// defend ground [targetCells] and VIP [targetUnits]
    public static AINoteToSelf allyNote = new AINoteToSelf();		// assassinate [targetUnits] and occupy [targetCells]
    public static AINoteToSelf neutralNote = new AINoteToSelf();		// not existing yet
    /// <summary>
    /// Every planning and scoring method reads or writes this note, so it must be non-null before
    /// any of them runs; SetupAIs creates one when it is missing.
    /// </summary>
    public static AINoteToSelf currentNote = null;						// pointing to a note for searching target use.
    
    /// <summary>
    /// Pairs a goal point with two A* searches: `path` is searched with the moving unit passed in,
    /// and `flyPath` is searched without a unit. MoveTowardGoalVer222 sorts these by `path` length
    /// and scans `flyPath` for units standing on the route.
    /// </summary>
    private class PredictCandidate
    {
        public Point candidate;
        public System.Collections.Generic.LinkedList<Grid> path;
        public System.Collections.Generic.LinkedList<Grid> flyPath;
    }
    /// <summary>
    /// Coroutine that carries out the plan held in currentNote, first the move and then the skill.
    /// Waiting is done by polling EnemyAI.unitIsActing one frame at a time, so the movement and
    /// action code must reset that flag for this coroutine to continue. Every path that reaches the
    /// end clears the flag and the note, so the next unit starts from an empty plan.
    /// </summary>
    public static IEnumerator ExecuteThought(Unit ego, bool skipAnims = false)
    {
        SceneController ctrl = SceneController.GetInstance();
        
        if (currentNote.HasMoveTarget())
        {
            EnemyAI.unitIsActing = true;
            // Instant variant: the unit is placed on the destination, a move command is baked with
            // the current turn count and queued, and the move is finalized without waiting for any
            // animation.
            if (skipAnims)
            {
                ctrl.SetUnitGridPos(ego, currentNote.moveTo);
                ctrl.EnqueueCommand(StageCommand.BakeMoveCommand(ego.initIdx, ref currentNote.moveTo,ctrl.gameState.TurnCount));
                ctrl.FinalizeMoveCmd();
            }
            else
            {
                // Animated variant: Move starts the walk and the loop below yields until
                // unitIsActing is false again; the flag was set to true just above, so this waits
                // for the walk to end.
                ego.Move(currentNote.moveTo);
                ctrl.FinalizeMoveCmd();
                
                while (EnemyAI.unitIsActing)
                {
                    yield return null;
                }
            }
            // Recording the post-move position as lastGridPos happens in both variants, before any
            // skill is prepared.
            ego.lastGridPos = ego.gridPos;
        }
        
        if (currentNote.HasSkillTarget() )
        {

            // The chosen target grid, acting unit and equipped skill are published on gameState
            // before PrepareAttack runs; skillToUseIndex must be a valid slot here or the list
            // lookup throws.
            ctrl.gameState.CurrentTargetGrid = MapContainer.GetInstance().GetGrid(currentNote.skillTarget);
            ctrl.gameState.CurrentUnit = ego;
            ctrl.gameState.CurrentSkill = ego.Skills[ currentNote.skillToUseIndex ];

            EnemyAI.unitIsActing = true;
            
            
            Grid targetCell = ctrl.gameState.CurrentTargetGrid;
            // GetGrid gives null when skillTarget is not a map cell; the skill is then skipped and
            // only the clean-up at the end runs.
            if (targetCell != null)
            {

                ego.PrepareAttack(currentNote.skillTarget);			
                                  
                // No effected grids after preparing means the skill would hit nothing, so the unit
                // is marked as having acted, the note and flag are reset, and the coroutine ends
                // without playing the action.
                if (ctrl.gameState.CurrentEffectedGrids.Count == 0)
                {
                    ego.IsActived = true; 
                    currentNote.Clear();   
                    EnemyAI.unitIsActing = false;
                    yield break;
                }
                // The action animation runs as a separate coroutine on the unit, and this loop
                // waits for it to clear unitIsActing.
                ego.StartCoroutine( ego.ActionCoroutine() );
                
                while (EnemyAI.unitIsActing)
                {
                    yield return null;
                }
      
            }							
        }
        else
        {
            // Without a skill target the unit has at most moved, so it is marked as having acted
            // here instead of by the action code.
            ego.IsActived = true; 
        }
               
        // Final reset reached after a move-only plan or a finished skill; clearing the note here
        // stops a later unit from reusing this plan.
        EnemyAI.unitIsActing = false;
        currentNote.Clear();
        
        yield break;
    }
    
    /// <summary>
    /// Fast heuristic score for casting slot skillId from `stand` at `target`, with no damage
    /// probe. It lists the cells the pattern covers and adds a weight per cell: the stand cell -2,
    /// own-team units -1.8, other friendly units -1.2, note target units +2, other units +1.
    /// Example: a BombAE of radius 1 centred on two plain enemies and one own-team unit gives 1 + 1
    /// - 1.8 = 0.2. Returns -1 for an off-map target or a LineAE target not in a straight line.
    /// </summary>
    public static float SkillAOEScore(Unit ego,int skillId,Point stand,Point target)
    {
        List<Point> affectedCells = new List<Point>();
        float score = 0f;

        // The -1 result loses to any score of zero or more in the callers' comparisons against
        // bestScore.
        if (!MapContainer.GetInstance().IsValidGridPos(target))
            return -1f;


        
        Skill skill =  ego.Skills[skillId].skill ;
        Point range = skill.GetRange();

        // Only Circle, BombAE, FlashAE and LineAE add cells here; any other pattern leaves the
        // list empty, so the result is 0.
        switch (skill.Pattern)
        {
            case Skill.AttackPattern.Circle:
                affectedCells.Add(target);
                break;
            // Diamond of Manhattan radius EffectedRange around the target. For radius 1: x = -1
            // gives one cell, x = 0 gives y from -1 to 1, x = 1 gives one cell, 5 cells in all.
            // These cells are not checked against the map edge.
            case Skill.AttackPattern.BombAE:
            {
                int aeRange = skill.EffectedRange;
                for (int xOffset = -aeRange; xOffset <= aeRange; xOffset++)
                {
                    int yOffset = aeRange - Mathf.Abs(xOffset);
                    for (int i = -yOffset; i <= yOffset; i++)
                    {
                        affectedCells.Add( target + new Point(xOffset, i) );
                    }
                }
                break;
            }
            // Ring centred on the caster's stand cell, not on the target: every offset whose
            // Manhattan distance lies between range.AbsMin and range.Max. With AbsMin 1 and Max 2
            // that is the 13-cell diamond minus its centre, 12 cells.
            case Skill.AttackPattern.FlashAE:
            {
                int maxRange = range.Max;
      
                Point src = new Point(0, 0);
                for (int xOffset = -maxRange; xOffset <= maxRange; xOffset++)
                {
                    int yOffset = maxRange - Mathf.Abs(xOffset);     
                    for (int yOff = -yOffset; yOff <= yOffset; yOff++)
                    {     
                        Point cross = new Point(xOffset, yOff);
                        if (cross.ManhattanDistance(src) < range.AbsMin)
                            continue;                                                               
                        affectedCells.Add( stand + cross );
                    } 
                }
                break;
            }
            case Skill.AttackPattern.LineAE:
            {
                Point vector = target - stand;
                // Accepts only a purely horizontal or vertical offset. X == Y rejects (0,0) and
                // diagonals such as (2,2), and "both non-zero" rejects (2,-2) and any other
                // off-axis offset.
                if (vector.X == vector.Y || vector.X == 0 && vector.Y == 0 || vector.X != 0 && vector.Y != 0)
                {
                    return -1f;
                }
                // Unit step along the non-zero axis; an offset of (0,-3) gives (0,-1) and (4,0)
                // gives (1,0).
                Point dir = (vector.X != 0) ? new Point((vector.X > 0) ? 1 : -1, 0) : new Point(0 , (vector.Y > 0) ? 1 : -1);
                // Cells from range.Min to range.Max steps away along that axis; Min 1 and Max 3
                // give stand+dir, stand+2dir and stand+3dir.
                for(int i = range.Min;i <= range.Max;i++)
                {                   
                    affectedCells.Add( stand + dir * i );
                }
                break;
            }      
            default:
                break;
                
                
        }


        // Weights every listed cell; cells can repeat only if the pattern produced duplicates, and
        // each occurrence is counted.
        for (int i = 0; i < affectedCells.Count; i++)
        {

            
            Unit aeUnit = SceneController.GetInstance().GetUnit(affectedCells[i]);

            
            // The stand cell is penalised before any unit lookup, so a pattern covering the
            // caster's own future cell scores -2 even when that cell is empty now.
            if(affectedCells[i] == stand)
            {
                score += - 2f;
                continue;
                
            }
            
            
            if (aeUnit == null)
                continue;
                        
            
            // Ego found on a cell other than `stand` is its present position while a different
            // stand is being evaluated, so it is not counted.
            if (aeUnit == ego)
            {
                continue;
            }
                
            
            // The same-team test comes first, so -1.2 applies only to units that are friendly but
            // on another team.
            if (ego.Team == aeUnit.Team)
            {
                score += -1.8f;
            }
            else
            {
                if (ego.IsFriendly(aeUnit))
                {
                    score += -1.2f;
                }
                else if (currentNote.IsTargetUnit(aeUnit))
                {
                    score += 2f;
                }
                else
                {
                    score += 1f;
                }

            }
            
     
            // A LineAE skill that also moves the caster stops counting after the first unit
            // scored. Stand and empty cells skip past this test via continue, and cells are listed
            // from range.Min outward, so only the nearest counted unit adds to the score.
            if(skill.Pattern == Skill.AttackPattern.LineAE && skill.SelfMove != 0)
            {
                break;
            }
        }
        
        return score;
        
    }

    /// <summary>
    /// Lists the cells a skill would affect when cast from `stand` at `target`. Null means the
    /// target is not a map cell or is not passable, even for skills that ignore geography, so
    /// callers must check for null. An empty list means the offset does not suit a line-based
    /// pattern. LineAE, ExtendAE, BombXAE and LineVAE stop at the map edge and, unless
    /// IgnoreGeoLimit is set, at impassable cells; Circle, BombAE and FlashAE cells are not
    /// clipped.
    /// </summary>
    public static List<Point> GetSkillAOEPosition(Skill skill, Point stand, Point target)
    {
        MapContainer mInstance = MapContainer.GetInstance();

        Grid targetGrid = mInstance.GetGrid(target);
        if (targetGrid == null)
            return null;

        if (!targetGrid.CanPass)
            return null;


        // Built fresh on each call, so callers may keep or alter the returned list.
        List<Point> affectedCells = new List<Point>();

        Point range = skill.GetRange();

        switch (skill.Pattern)
        {
            case Skill.AttackPattern.Circle:
                affectedCells.Add(target);
                break;
            case Skill.AttackPattern.BombAE:
            {
                int aeRange = skill.EffectedRange;
                for (int xOffset = -aeRange; xOffset <= aeRange; xOffset++)
                {
                    int yOffset = aeRange - Mathf.Abs(xOffset);
                    for (int i = -yOffset; i <= yOffset; i++)
                    {
                        affectedCells.Add( target + new Point(xOffset, i) );
                    }
                }
                break;
            }
            case Skill.AttackPattern.FlashAE:
            {
                int maxRange = range.Max;
      
                Point src = new Point(0, 0);
                for (int xOffset = -maxRange; xOffset <= maxRange; xOffset++)
                {
                    int yOffset = maxRange - Mathf.Abs(xOffset);     
                    for (int yOff = -yOffset; yOff <= yOffset; yOff++)
                    {     
                        Point cross = new Point(xOffset, yOff);
                        if (cross.ManhattanDistance(src) < range.AbsMin)
                            continue;                                                               
                        affectedCells.Add( stand + cross );
                    } 
                }
                break;
            }
            // LineAE: a band that runs forward from the stand cell, made of a centre line plus
            // parallel side rows.
            case Skill.AttackPattern.LineAE:
            {
                // check input are all right.
                
                Point vector = target - stand;
                
                // Same straight-line test as SkillAOEScore; a rejected offset leaves the list
                // empty.
                if (vector.X == vector.Y || vector.X == 0 && vector.Y == 0 || vector.X != 0 && vector.Y != 0)
                {
                    break;
                }

                Point dir = (vector.X != 0) ? new Point((vector.X > 0) ? 1 : -1, 0) : new Point(0 , (vector.Y > 0) ? 1 : -1);
                // Unit vector perpendicular to the firing direction, used to offset the side rows.
                Point dirQuad = (vector.X != 0) ? new Point(0, 1) : new Point(1, 0);
                
                
                Point effectedRange = skill.GetEffectRange();
                
                // Side rows sit at offsets 1..Y-1 on both sides, so the band is 2Y-1 cells wide.
                // With Y = 2 the rows are -1, 0 and 1; with Y of 1 or less only the centre row
                // exists.
                int maxCheckRange = effectedRange.Y;
                // Per-row stop flag: once a row meets the map edge or a blocking cell it adds
                // nothing further, so an obstacle shadows only the cells behind it in that row.
                Dictionary<int,bool> rowStop = new Dictionary<int,bool>();
                rowStop.Add(0,false);
                for(int row = 1; row < maxCheckRange; row ++)
                {
                    rowStop.Add(row,false);
                    rowStop.Add(-row,false);
                }
                
                Point cellPos =  dir;
                // Each step from range.Min to range.Max extends the centre row and then every side
                // row by one cell.
                for(int i = range.Min;i <= range.Max;i++)
                {                   
                    if(!rowStop[0])
                    {
                        cellPos = stand + dir * i;
                        
                        targetGrid = mInstance.GetGrid(cellPos);
                        if (targetGrid == null)
                        {
                            rowStop[0] = true;
                        }
                        else
                        {
                            // A missing grid always ends the row; an impassable one ends it only
                            // when the skill does not ignore geography.
                            if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
                            {
                                rowStop[0] = true;
                            }
                            else
                            {
                                affectedCells.Add( cellPos );
                            }
                        }
        
                    }
                    
                    // Side rows on both sides are walked in the same step, each with its own stop
                    // flag indexed by signed offset.
                    for(int offset = 1;offset < maxCheckRange;offset ++)
                    {
                        if(!rowStop[offset])
                        {
                            cellPos = stand + dirQuad * offset + dir * i ;
                            targetGrid = mInstance.GetGrid(cellPos);
                            if (targetGrid == null)
                            {
                                rowStop[offset] = true;
                            }

                            else
                            {

                                if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
                                {
                                    rowStop[offset] = true;
                                }
                                else
                                {
                                    affectedCells.Add( cellPos );                                    
                                }
                          
                            }

                        }
                        
                        if(!rowStop[-offset])
                        {
                            // Mirror of the row above, on the other side of the centre line.
                            cellPos = stand - dirQuad * offset + dir * i ;
                            targetGrid = mInstance.GetGrid(cellPos);
                            if (targetGrid == null)
                            {
                                rowStop[-offset] = true;
                            }

                            else
                            {
                                if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
                                {
                                    rowStop[-offset] = true;
                                }
                                else
                                {
                                
                                    affectedCells.Add( cellPos );                                    
                                }
                              
                            }

                        }

                    }
                    
                
                }
                     

                break;
            }
            
            	// ExtendAE: a bar through the target cell, perpendicular to the line from caster
            	// to target, reaching Y-1 cells to each side of the target.
            	case Skill.AttackPattern.ExtendAE:
		{
                Point vector = target - stand;
				
				
                // The straight-line test only checks where the target lies; the bar itself runs
                // across that line.
                if (vector.X == vector.Y || vector.X == 0 && vector.Y == 0 || vector.X != 0 && vector.Y != 0)
                {
                    break;
                }

                Point dirQuad = (vector.X != 0) ? new Point(0, 1) : new Point(1, 0);
                Point effectedRange = skill.GetEffectRange();
                int maxCheckRange = effectedRange.Y;
                   
               	Point cellPos =  target;
                
				// The target cell itself must be usable; otherwise the list stays empty and
				// nothing in the bar is added.
				targetGrid = mInstance.GetGrid(cellPos);
				if (targetGrid == null)
				{
					break;
				}
				else
				{
					if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
					{
						break;
					}
					affectedCells.Add( cellPos );                                    
				}
				               
                // Each half of the bar ends at its first missing or blocking cell, independently
                // of the other half.
                for(int offset = 1;offset < maxCheckRange;offset ++)
                {
					
                	cellPos =  target - dirQuad * offset ;
					targetGrid = mInstance.GetGrid(cellPos);
					if (targetGrid == null)
					{
						break;
					}
					else
					{
						if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
						{
							break;
						}
						affectedCells.Add( cellPos );                                    
					}
                }

                for(int offset = 1;offset < maxCheckRange;offset ++)
                {
					
                	cellPos =  target + dirQuad * offset ;
					targetGrid = mInstance.GetGrid(cellPos);
					if (targetGrid == null)
					{
						break;
					}
					else
					{
						if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
						{
							break;
						}
						affectedCells.Add( cellPos );                                    
					}
                }	


		break;
		}
		// BombXAE: the target cell plus four diagonal arms of offsets 1..EffectedRange-1. With
		// EffectedRange 3 that is at most 1 + 4×2 = 9 cells; each arm ends at its first missing or
		// blocking cell.
		case Skill.AttackPattern.BombXAE:
		{
                int aeRange = skill.EffectedRange;
                Point cellPos =  target ;

				// A missing or blocking target cell leaves the list empty.
				targetGrid = mInstance.GetGrid(cellPos);
				if (targetGrid == null)
				{
					break;
				}
				else
				{
					if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
					{
						break;
					}
					affectedCells.Add( cellPos );                                    
				}
				
				List<Point> dirs = new List<Point>();
				dirs.Add (new Point(1,1));
				dirs.Add (new Point(-1,1));
				dirs.Add (new Point(-1,-1));
				dirs.Add (new Point(1,-1));
				
				for(int dir = 0;dir < dirs.Count;dir++)
				{	
	                for(int offset = 1;offset < aeRange;offset ++)
	                {
	                	cellPos =  target + dirs[dir] * offset ;
						targetGrid = mInstance.GetGrid(cellPos);
						if (targetGrid == null)
						{
							break;
						}
						else
						{
							if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
							{
								break;
							}
							affectedCells.Add( cellPos );                                    
						}
                   
                    }
				}
				
                
		break;
		}

            // LineVAE: three rays from the stand cell, one straight ahead and two forward
            // diagonals.
            case Skill.AttackPattern.LineVAE:
            {
                // check input are all right.
                
                Point vector = target - stand;
                
                if (vector.X == vector.Y || vector.X == 0 && vector.Y == 0 || vector.X != 0 && vector.Y != 0)
                {
                    break;
                }

                Point dir = (vector.X != 0) ? new Point((vector.X > 0) ? 1 : -1, 0) : new Point(0 , (vector.Y > 0) ? 1 : -1);
                
	                List<Point> dirs = new List<Point>();
	                dirs.Add (dir);
	                // Swapping the components of an axis step gives its perpendicular, so a dir of
	                // (1,0) yields the rays (1,0), (1,1) and (1,-1).
	                dirs.Add (dir+new Point(dir.Y,dir.X));
	                dirs.Add (dir-new Point(dir.Y,dir.X));
					
                Point cellPos =  dir;
                for(int di = 0;di < dirs.Count;di++)
                {	
	                // Along each ray, steps range.Min..range.Max are taken, so a diagonal ray at
	                // step 2 reaches stand + (2,2). A ray ends at its first missing or blocking
	                // cell and the next ray starts.
	                for(int i = range.Min;i <= range.Max;i++)
	                {                   
	
	                        cellPos = stand + dirs[di] * i;
	                        
	                        targetGrid = mInstance.GetGrid(cellPos);
	                        if (targetGrid == null)
	                        {
	                            break;
	                        }
	                        else
	                        {
	                            if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
	                            {
	                                break;
	                            }
	                            else
	                            {
	                                affectedCells.Add( cellPos );
	                            }
	                        }
	
	                }
                }             
                     

                break;
            }      
            default:
                break;
                
                
        }
        // Cells may lie outside the map for the BombAE and FlashAE patterns, since those are not
        // clipped.
        return affectedCells;
    }
   
    /// <summary>
    /// Probed damage total for casting slot skillId from `stand` at `target`: each unit's
    /// ProbeResultValue is added for opponents and subtracted for own-team units, other friendly
    /// units and the caster itself. Units that the skill's usage flags exclude are skipped. Returns
    /// -1 when the target is not a valid grid position.
    /// </summary>
    public static int SkillAOEDamage(Unit ego,int skillId,Point stand,Point target)
    {
        if (!MapContainer.GetInstance().IsValidGridPos(target))
            return -1;
        
        Skill skill =  ego.Skills[skillId].skill ;
        
        // Affected cells come from the base skill, not from a switch skill.
        List<Point> affectedCells = GetSkillAOEPosition(skill,stand,target);
        
        int totalValue = 0;
        for (int i = 0; i < affectedCells.Count; i++)
        {
            Unit aeUnit;
            
            // The stand cell is treated as holding ego, since the caster is assumed to have moved
            // there before casting.
            if(affectedCells[i] == stand)
            {
            	aeUnit = ego;
                
            }
            else
            {
            	aeUnit = SceneController.GetInstance().GetUnit(affectedCells[i]);
            }
            
            if (aeUnit == null)
                continue;
            
            // Ego met at its present cell, when that differs from `stand`, is ignored because it
            // will not be there at cast time.
            if (aeUnit == ego && affectedCells[i] != stand)
            {
                continue;
            }
            
            
            // Friendly units count only when the skill's usage allows allies, and non-friendly
            // units only when it allows enemies.
            if ( aeUnit.IsFriendly(ego) && !Skill.UsageAlly (skill.usage) )
            {
                continue;
            }
            
            if ( !aeUnit.IsFriendly(ego) && !Skill.UsageEnemy (skill.usage) )
            {
                continue;
            }
            
            //evasion
            int evasion = (1000 - BattleLogic.ProbeEvasion(ego, aeUnit, skill)) / 10;
            // The value above is (1000 - ProbeEvasion) / 10, clamped to 0..100. A probe of 0 gives
            // 100, and the hit is then counted as 0; a probe of 400 gives 60 and the result
            // stands. Only the value 100 changes anything here.
            evasion = Mathf.Clamp(evasion, 0, 100);
            
            BattleLogic.BattleInfo damageInfo = null;
            
            // The probe places the caster at `stand` and the target at its current cell; the
            // battle info it returns is not used.
            int resultValue = BattleLogic.ProbeResultValue(ego, stand,aeUnit, aeUnit.gridPos, ego.Skills[skillId].Lv,skill, true,  out damageInfo);
            if (evasion == 100)
            {
                resultValue = 0;
            }
			   
            // The caster's own cell always subtracts, whichever team logic would otherwise apply.
            if(affectedCells[i] == stand)
            {
            	totalValue -= resultValue;
                continue;
            }
            

            if (ego.Team == aeUnit.Team)
            {
                totalValue -= resultValue;
            }
            else
            {
                if (ego.IsFriendly(aeUnit))
                {
                    totalValue -= resultValue;
                }
                else
                {
                    totalValue += resultValue;
                }
            }
            // Same rule as SkillAOEScore: a self-moving LineAE counts only its first scored unit.
            if(skill.Pattern == Skill.AttackPattern.LineAE && skill.SelfMove != 0)
            {
                break;
            }
        }
        return totalValue;
    }
	
	/// <summary>
	/// Sums probed results over an already chosen unit list, typically one value of
	/// GetUnitInSkillRange. It adds the result for opponents and subtracts it for the caster,
	/// own-team units and other friendly units, with no usage filtering and no early stop. Example:
	/// opponents probed at 30 and 20 plus an own-team unit at 10 give 30 + 20 - 10 = 40. The
	/// explicit skill level lets callers score a switch skill with the level of the slot it came
	/// from.
	/// </summary>
	public static int CalculateSkillDamageScore(Unit user,Point userPos,int skillLV,Skill skill,List<Unit> effectedUnits)
	{
		int score = 0 ;
		
        for (int i = 0; i < effectedUnits.Count; i++)
        {
			//evasion
			int evasion = (1000 - BattleLogic.ProbeEvasion(user, effectedUnits[i], skill)) / 10;
			evasion = Mathf.Clamp(evasion, 0, 100);
			
			BattleLogic.BattleInfo damageInfo = null;

			int resultValue = BattleLogic.ProbeResultValue(user,userPos, effectedUnits[i], effectedUnits[i].gridPos,skillLV, skill, true,  out damageInfo);
			// Same evasion rule as SkillAOEDamage: only a clamped value of exactly 100 turns the
			// probe into 0.
			if (evasion == 100)
			{
				resultValue = 0;
			}
			
			// The caster is tested first, so it always subtracts even though it would also match
			// the same-team test.
			if(effectedUnits[i] == user)
			{
				score -= resultValue;
			}
			else if (user.Team == effectedUnits[i].Team)
			{
				score -= resultValue;
			}
			else
			{
				if (user.IsFriendly(effectedUnits[i]))
				{
					score -= resultValue;
				}
				else
				{
					score += resultValue;
				}
			}

		}
		return score ;
	}
	
	
    /// <summary>
    /// Picks a reachable cell that balances combos the unit can set up against combos opponents
    /// could land on it there. For each free reachable cell it finds, over usable Circle damage
    /// skills that can trigger combos, the enemy target drawing the most allied combos, and it
    /// counts opponents that ComboTriggered reports for that cell. Cells where the own count is at
    /// least the opponents' count compete on the highest own count, then the fewest opponent
    /// combos; otherwise a fallback keeps the cell with the fewest opponent combos. Writes moveTo,
    /// skillTarget and skillToUseIndex.
    /// </summary>
    public static void AttackToEscapeCombo(Unit ego)
    {
        
        SceneController ctrl = SceneController.GetInstance();     
        MapContainer mInstance = MapContainer.GetInstance();
        
        // Old highlights are removed and the action is set to Move before the unit's reachable
        // cells are lit.
        ctrl.TurnOffCells();
        ctrl.gameState.CurrentAction  = GameState.Actions.Move;
        
        int bestAVGComboCount = -1;  //  the most combos a destination can trigger
        int bestMinComboCount = 999; //  how often that destination can be comboed by enemies
        int lastAVGComboCount = 999;  //  if no destination triggers enough combos, be comboed least
        int lastMinComboCount = -1; //  combos triggered by that fallback destination
        
        int lastAVGComboDestC = -1;
        int bestAVGComboDestC = -1;  //  the destination cell which can trigger most combo
		int bestSkill = -1;
		
		Point skillTargetPos = new Point();
		
		
        List<Unit> targetUnitList= new List<Unit>();
        
        // Range (0, MOV) lights the unit's reachable cells in MoveCell state; they are then
        // collected and cells held by other units are dropped, so the unit's own cell can stay.
        ctrl.LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
        List<Grid> moveCell = null;
        ctrl.GetCellsOfState(ref moveCell, Grid.FXState.MoveCell);
        moveCell.RemoveAll(
            (g) => {
                Unit u = ctrl.GetUnit(g.pos);
                return u != null && u != ego;
            }
        );


        // Opponent list used both for the empty check and for counting combos against each
        // candidate cell.
        targetUnitList = ctrl.GetUnitsExcluFac(ego.GetFaction());

        // With no opponents the move is cleared and skill fields are left as they were.
        if (targetUnitList.Count <= 0)
        {
			currentNote.ClearMove();
            Debug.LogWarning("No enemy");
            return;
        }
  
          // Active friendly units, used to count how many could follow up with a combo on a
          // target.
          List<Unit> allyList = new List<Unit>();

          foreach(Unit u in SceneController.GetInstance().Units)
          {
              if (ego.IsFriendly (u) && u.gameObject.activeSelf == true)
              {
                  allyList.Add (u);
              }
          }
          
        Grid selfCell = mInstance.GetGrid(ego.gridPos);  // get current cell

        Grid atkPosCell = selfCell;
        
        // Highlights are removed once the move cells are collected, so later lighting starts
        // clean.
        ctrl.TurnOffCells();

        // enumerate all cell which can use skill to trigger combo.
        for (int pos = 0; pos < moveCell.Count; pos++)
        {
            Grid tempDestCell = moveCell[pos];

            float standH = MapContainer.GetInstance().GetGridHeight(tempDestCell.pos);
            int potentialComboAVGCount = 0;
            int cellSkill = -1;
            Point cellTarget = new Point();
            
            // loop all skills
            for (int skillSeq = 0; skillSeq < ego.Skills.Count; skillSeq++)
            {
                Unit.EquipSkill eqsk = ego.Skills[skillSeq];
                Skill ski = eqsk.skill;
                // A slot qualifies only when it is castable, available, allowed for AI use, not
                // banned, has damage usage and can trigger a combo.
                if (!ego.CanSkillCast(ski.id) || !eqsk.IsAvailable || 
                    	  ( !AISkillUsageAllowed(ego, ego.Skills[skillSeq].skill.id, skillSeq))
                   	   || ego.SkillIsBanned(ski)
                    || !Skill.UsageDamage(ski.usage)    || !eqsk.skill.CanTriggerCombo)
                {

                    continue;
				}

                // Only Circle skills are considered, because the target cell is taken to be the
                // unit's own cell.
                if (ski.Pattern != Skill.AttackPattern.Circle)
                {
                    continue;
                }

	            // A size-3 unit reaches one cell further, and its offsets form a square rather
	            // than a diamond because offsetY is set to the full range for every X. With Range
	            // 2 that is range 3, a 7×7 square of offsets.
	            int skiRange = ski.Range;
	            if (ego.size == 3) skiRange = ski.Range + 1;
	                    
	            // each direction
	            for (int offsetX = -skiRange; offsetX <= skiRange; offsetX++)
	            {
	                int offsetY = skiRange - Mathf.Abs(offsetX);
	                if (ego.size == 3) offsetY = skiRange;
		                        
	                for (int offsetYTmp = -offsetY; offsetYTmp <= offsetY; offsetYTmp++)
	                {
	
	                    // The centre is skipped, and so is the adjacent ring for skills flagged
	                    // IsReduceMelee.
	                    if (offsetX == 0 && offsetYTmp == 0 || (ski.IsReduceMelee && Mathf.Abs(offsetX) + Mathf.Abs(offsetYTmp) <= 1))
	                        continue;
	                    // For size 3 the 3×3 body and the four (±2, ±2) corners are skipped.
	                    if (ego.size == 3 && (Mathf.Abs(offsetX) <= 1 && Mathf.Abs(offsetYTmp) <= 1 ||
	                        Mathf.Abs(offsetX) == 2 && Mathf.Abs(offsetYTmp) == 2))
	                        continue;
	
	                    // Targets more than 0.51 height units above the candidate stand cell are
	                    // dropped unless the skill ignores geography; lower targets always pass.
	                    Point gridPos = tempDestCell.pos + new Point(offsetX, offsetYTmp);
	                            
	                    // if ski ignore geo limit
	                    // check if target stand too high
	                    if (!ski.IgnoreGeoLimit && MapContainer.GetInstance().GetGridHeight(gridPos) - standH > 0.51f)
	                        continue;
	                            
	                    // check if anyone standing? and is he enemy unit?
	                    Unit tempUnit = ctrl.GetUnit(gridPos);
	                    // Only cells holding a non-friendly unit are possible targets.
	                    if (tempUnit == null || ego.IsFriendly(tempUnit))
	                        continue;
	
	                    // count the combos the allies can trigger on this target
		                int comboCount = 1;
		                // The count starts at 1 for the unit's own attack and adds one for each
		                // ally for which ComboTriggered is positive at the target's cell; two such
		                // allies give 3.
		                foreach(Unit u in allyList)
		                {
		                    if (ActionCutscene.ComboTriggered(u, ref tempUnit.gridPos) > 0)
		                    {
		                        comboCount ++;
		                    }
		                }
		                             
		                // The best count over all qualifying skills and offsets is kept for this
		                // cell, along with its skill slot and target; on ties the first one found
		                // stays.
		                if (comboCount > potentialComboAVGCount)
		                {
		                    potentialComboAVGCount = comboCount;
		                    cellSkill = skillSeq;
		                    cellTarget = tempUnit.gridPos;
		                }
	                }
	            }
			}
			
		// calculate how many enemies can trigger combo on this cell
		int aiVictimComboed = 0;
		// Each opponent counts once towards this cell when ComboTriggered for that opponent at the
		// candidate cell is positive. The opponent's move cells are lit first, and the scan over
		// them stops at the first hit.
		for(int tidx = 0;tidx < targetUnitList.Count;tidx++)
		{
			Unit enemyUnit = targetUnitList[tidx];
			
			if (enemyUnit == null)
			{
				Debug.LogWarning("enemyUnit is null?");
				continue;
			}

			ctrl.TurnOffCells();
			ctrl.gameState.CurrentAction  = GameState.Actions.Move;
			// The opponent's movement is lit with its own MOV and move flags but with ego's team
			// as the turn argument.
			ctrl.LightUpCells(enemyUnit.gridPos, new Point(0, enemyUnit.MOV), (GameState.Turn)ego.Team, enemyUnit.GetMoveOptionFlag(), Grid.FXState.MoveCell);
			List<Grid> enemysMoveCells = null;
			ctrl.GetCellsOfState(ref enemysMoveCells, Grid.FXState.MoveCell);
			enemysMoveCells.RemoveAll(
		            (g) => {
		                Unit u = ctrl.GetUnit(g.pos);
		                return u != null && enemyUnit != ego;
		        });

			ctrl.TurnOffCells();
			foreach(Grid atkGrid in enemysMoveCells)
			{
				if (ActionCutscene.ComboTriggered(enemyUnit,ref tempDestCell.pos) > 0)
				{
					aiVictimComboed ++;
					break;
				}
				
			}
		}
			
		// Example: cell A with own 3 and opponent 1 versus cell B with own 3 and opponent 0; B
		// replaces A on the tie-break. A cell with own 1 and opponent 2 goes to the fallback
		// branch instead.
		if (potentialComboAVGCount >= aiVictimComboed)
		{
			if (potentialComboAVGCount > bestAVGComboCount ||
			    (potentialComboAVGCount == bestAVGComboCount && aiVictimComboed < bestMinComboCount)
			   )
			{
				bestAVGComboCount = potentialComboAVGCount;
			    bestMinComboCount = aiVictimComboed;
			    bestAVGComboDestC = pos;
			    bestSkill = cellSkill;
			    skillTargetPos = cellTarget;
			}
		} 
		else if (aiVictimComboed < lastAVGComboCount ||
		         (aiVictimComboed == lastAVGComboCount && potentialComboAVGCount > lastMinComboCount))
		{
			// The fallback keeps the cell with the fewest opponent combos, breaking ties by the
			// larger own count; bestSkill and skillTargetPos are shared with the preferred branch,
			// so whichever branch updated them last is what gets written.
			lastMinComboCount = potentialComboAVGCount;
			lastAVGComboCount = aiVictimComboed;
			lastAVGComboDestC = pos;
			bestSkill = cellSkill;
			skillTargetPos = cellTarget;
		}

		}
		
		// Preference order for the destination: preferred branch, then fallback branch, then the
		// first move cell.
		if (bestAVGComboDestC > 0)
		{
		        currentNote.moveTo = moveCell[bestAVGComboDestC].pos;
		}
		else if (lastAVGComboDestC > 0)
		{
		        currentNote.moveTo = moveCell[lastAVGComboDestC].pos;
		}
		else
		{
		        Debug.LogWarning("???????????");
		        currentNote.moveTo = moveCell[0].pos;
		}

        currentNote.skillTarget = skillTargetPos; 
        currentNote.skillToUseIndex  = bestSkill;
        return;
    }
	
	/// <summary>
	/// Moves the unit to the reachable cell where the fewest opponents could land a combo, counting
	/// each opponent as in AttackToEscapeCombo. Only moveTo is written; skill fields are left as
	/// they were.
	/// </summary>
	public static void MoveToEscapeCombo(Unit ego)
	{
	        SceneController ctrl = SceneController.GetInstance();
	        MapContainer mInstance = MapContainer.GetInstance();
	        ctrl.TurnOffCells();
	        ctrl.gameState.CurrentAction  = GameState.Actions.Move;
	        
	        // Starting at 999 means the first candidate cell always replaces it.
	        int bestComboCount = 999;
	        int bestCellSeq = -1;
			List<Unit> targetUnitList= new List<Unit>();

	        ctrl.LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
	        List<Grid> moveCell = null;
	        ctrl.GetCellsOfState(ref moveCell, Grid.FXState.MoveCell);
	        // Cells held by other units are removed; the unit's own cell may remain as a
	        // candidate.
	        moveCell.RemoveAll(
	            (g) => {
	                Unit u = ctrl.GetUnit(g.pos);
	                return u != null && u != ego;
	            }
	        );
	
	
			targetUnitList = ctrl.GetUnitsExcluFac(ego.GetFaction());

	    if (targetUnitList.Count <= 0)
	    {
			currentNote.ClearMove();
	        Debug.LogWarning("No enemy");
	        return;
	    }
	
	        
	        Grid selfCell = mInstance.GetGrid(ego.gridPos);  // get current cell
	
	        Grid atkPosCell = selfCell;
	        
	        ctrl.TurnOffCells();
	
	        // find the cell on which the fewest enemies can trigger combo.

	        for (int pos = 0; pos < moveCell.Count; pos++)
	        {
	            Grid tempDestCell = moveCell[pos];
						
				int aiVictimComboed = 0;
				
					
				for(int tidx = 0;tidx < targetUnitList.Count;tidx++)
				{
					Unit enemyUnit = targetUnitList[tidx];
					
					if (enemyUnit == null)
					{
						Debug.LogWarning("enemyUnit is null?");
						continue;
					}

					ctrl.TurnOffCells();
					ctrl.gameState.CurrentAction  = GameState.Actions.Move;
					ctrl.LightUpCells(enemyUnit.gridPos, new Point(0, enemyUnit.MOV), (GameState.Turn)ego.Team, enemyUnit.GetMoveOptionFlag(), Grid.FXState.MoveCell);
					List<Grid> enemysMoveCells = null;
					ctrl.GetCellsOfState(ref enemysMoveCells, Grid.FXState.MoveCell);
					enemysMoveCells.RemoveAll(
				            (g) => {
				                Unit u = ctrl.GetUnit(g.pos);
				                return u != null && enemyUnit != ego;
				        });
					
					
				
					ctrl.TurnOffCells();
		
					foreach(Grid atkGrid in enemysMoveCells)
					{
						if (ActionCutscene.ComboTriggered(enemyUnit,ref tempDestCell.pos) > 0)
						{
							aiVictimComboed ++;
							break;
						}
						
					}
				}
				// Strict comparison keeps the earliest cell among equal minimum counts.
				if (aiVictimComboed < bestComboCount)
				{
	
						bestComboCount = aiVictimComboed;
				        bestCellSeq = pos;
				        
				}
	        }
	        
	        currentNote.moveTo = moveCell[bestCellSeq].pos;
	        return;
	    
	}

    /// <summary>
    /// Returns the slot index whose skill has the higher Power; when powers are equal it returns
    /// idx2. If either index is negative it returns the larger of the two, so (-1, 4) gives 4 and
    /// (-1, -1) gives -1. Callers use "best == GetStrongerSkillIdx(best, new)" to keep the current
    /// best only when it is strictly stronger.
    /// </summary>
    public static int GetStrongerSkillIdx(Unit u, int idx1, int idx2)
    {
        if (idx1 < 0 || idx2 < 0)
            return Mathf.Max(idx1,idx2);
        return u.Skills[idx1].skill.Power > u.Skills[idx2].skill.Power ? idx1 : idx2;
    }

    // called when unit is player side, and tries to check. If unit is enemy, of course return true.
    public static bool AISkillUsageAllowed(Unit unit, int skillID, int idx = -1)
    {
        if (unit == null || unit.Skills == null || skillID < 0)
            return false;

        if (unit.Team != (int)GameState.Turn.Player)
        {
            return true;
        }

        if (SceneController.GetInstance().autoUseSkill)
            return true;


        if (idx >= 0 && idx < unit.Skills.Count)
        {
            // The slot's own Num value decides here, and the unit-data lookup below is skipped.
            return (int)unit.Skills[idx].Num == -2;
        }
        else
        {
            // A unit with no unit data is refused.
            UnitDataObject unitData = ClientData.GetUnitData(unit.UnitID);
            if (unitData == null) return false;
            //If !fixedSkill.Contains(id) -> No use
            if (unitData.fixedSkill == null || !unitData.fixedSkill.Contains(skillID))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Chooses a skill and target from the planned stand cell, which is moveTo when set and
    /// otherwise the current cell. Circle skills record weakestUnit and give every enemy in reach a
    /// flat score of 1; BombAE, LineAE and FlashAE are scored with SkillAOEScore. When the best
    /// score is at most 1 and a weakest unit exists, that unit is attacked with its recorded skill
    /// if that skill is more powerful than the best-scoring one.
    /// </summary>
    public static void AttackEnemy(Unit ego)
    {
        SceneController ctrl = SceneController.GetInstance();

        ctrl.gameState.CurrentAction = GameState.Actions.Skill;


        int bestSkill = -1;
        float bestScore = -999f;
        Point resultCell = new Point();

        Point checkCell;

        if (currentNote.HasMoveTarget())
        {
            checkCell = currentNote.moveTo;
        }
        else
        {
            checkCell = ego.gridPos;
        }

        // Height of the stand cell, used to drop targets that stand too high above it.
        float standH = MapContainer.GetInstance().GetGridHeight(checkCell);
        for (int skillSeq = 0; skillSeq < ego.Skills.Count; skillSeq++)
        {
            Unit.EquipSkill eqsk = ego.Skills[skillSeq];
            Skill ski = eqsk.skill;
            // Damage skills only; a slot must be castable, available, allowed and not banned.
            if (!ego.CanSkillCast(ski.id) || !eqsk.IsAvailable || !AISkillUsageAllowed(ego, ego.Skills[skillSeq].skill.id, skillSeq)
				|| ego.SkillIsBanned(ski)
                || !Skill.UsageDamage(ski.usage))
            {
                continue;
            }
            switch (ski.Pattern)
            {
                case Skill.AttackPattern.Circle:
                {
                    int skiRange = ski.Range;

                    for (int offsetX = -skiRange; offsetX <= skiRange; offsetX++)
                    {
                        int offsetY = skiRange - Mathf.Abs(offsetX);
                        for (int offsetYTmp = -offsetY; offsetYTmp <= offsetY; offsetYTmp++)
                        {

                            if (offsetX == 0 && offsetYTmp == 0 || (ski.IsReduceMelee && Mathf.Abs(offsetX) + Mathf.Abs(offsetYTmp) <= 1))
                                continue;

                            // A size-3 unit does not target its own 3×3 body.
                            if (ego.size == 3 && Mathf.Abs(offsetX) <= 1 && Mathf.Abs(offsetYTmp) <= 1)
                                continue;

                            Point gridPos = checkCell + new Point(offsetX, offsetYTmp);


                            // Targets more than 0.51 above the stand are out of reach unless the
                            // skill ignores geography.
                            if (!ski.IgnoreGeoLimit && MapContainer.GetInstance().GetGridHeight(gridPos) - standH > 0.51f)
                                continue;
                            Unit tempUnit = ctrl.GetUnit(gridPos);

                            if (tempUnit == null || ego.IsFriendly(tempUnit))
                                continue;

                            // weakestUnit rules: a note target always beats a non-target;
                            // otherwise the lower HP ratio wins, and when ratios differ by 0.01 or
                            // less the lower Deffence wins. Ratios 0.40 and 0.55 pick the 0.40
                            // unit; ratios 0.50 and 0.505 fall back to Deffence.
                            if (currentNote.weakestUnit == null)
                            {
                                currentNote.weakestUnit = tempUnit;
                                currentNote.singleTargetSkillIndex = skillSeq;
                            }
                            else
                            {
                                bool formerTarget = currentNote.IsTargetUnit(currentNote.weakestUnit);
                                bool futureTarget = currentNote.IsTargetUnit(tempUnit);
                                // When only one of the two units is a note target, the comparison
                                // ends here and this cell is not scored below.
                                if (formerTarget != futureTarget)
                                {
                                    if (futureTarget)
                                    {
                                        currentNote.weakestUnit = tempUnit;
                                        currentNote.singleTargetSkillIndex = skillSeq;
                                    }
                                    continue;
                                }
                                float lastHpRatio = (currentNote.weakestUnit.HP / (float)currentNote.weakestUnit.MaxHP);
                                float currentHpRatio = (tempUnit.HP / (float)tempUnit.MaxHP);
                                if ((Mathf.Abs(lastHpRatio - currentHpRatio) <= 0.01 && currentNote.weakestUnit.Deffence > tempUnit.Deffence) ||
                                    (Mathf.Abs(lastHpRatio - currentHpRatio) > 0.01 && lastHpRatio > currentHpRatio))
                                {
                                    currentNote.weakestUnit = tempUnit;
                                    currentNote.singleTargetSkillIndex = skillSeq;
                                }
                            }

                            // Any enemy in reach scores the constant 1, so among Circle skills the
                            // choice comes down to the GetStrongerSkillIdx tie rule.
                            int resultValue = 1;
                            if (resultValue < bestScore)
                                continue;

                            // On an equal score the current best stays when it is the stronger
                            // skill.
                            if (resultValue == bestScore && bestSkill == GetStrongerSkillIdx(ego, bestSkill, skillSeq))
                                continue;

                            bestSkill = skillSeq;
                            bestScore = resultValue;
                            resultCell = gridPos;
                        }
                    }
                    continue;
                }
                case Skill.AttackPattern.BombAE:
                {
                    int skiRange = ski.Range;
                    // Size-3 units scan a square one cell wider, as in AttackToEscapeCombo.
                    if (ego.size == 3) skiRange = ski.Range + 1;

                    for (int offsetX = -skiRange; offsetX <= skiRange; offsetX++)
                    {
                        int offsetY = skiRange - Mathf.Abs(offsetX);
                        if (ego.size == 3) offsetY = skiRange;
                        for (int offsetYTmp = -offsetY; offsetYTmp <= offsetY; offsetYTmp++)
                        {

                            // Each offset is a possible bomb centre; SkillAOEScore returns -1 for
                            // off-map centres, which loses to any real score.
                            if (offsetX == 0 && offsetYTmp == 0)
                                continue;
                            if (ego.size == 3 && Mathf.Abs(offsetX) <= 1 && Mathf.Abs(offsetYTmp) <= 1)
                                continue;

                            Point gridPos = checkCell + new Point(offsetX, offsetYTmp);

                            float score = SkillAOEScore(ego, skillSeq, checkCell, gridPos);
                            if (score >= bestScore)
                            {
                                if (score == bestScore && bestSkill == GetStrongerSkillIdx(ego, bestSkill, skillSeq))
                                    continue;
                                bestScore = score;
                                bestSkill = skillSeq;
                                resultCell = gridPos;

                            }
                        }
                    }
                    continue;
                }
                case Skill.AttackPattern.LineAE:
                {
                    List<Point> potentialTargetPos = new List<Point>();

                    // A size-3 unit tries twelve cells around it (some listed twice); a normal
                    // unit tries the four orthogonal neighbours. SkillAOEScore gives -1 to the
                    // diagonal ones, since LineAE needs a straight offset.
                    if(ego.size == 3)
                    {
                        potentialTargetPos.Add( checkCell + new Point(1,0) );
                        potentialTargetPos.Add( checkCell + new Point(1,1) );
                        potentialTargetPos.Add( checkCell + new Point(1,-1));

                        potentialTargetPos.Add( checkCell + new Point(-1,0) );
                        potentialTargetPos.Add( checkCell + new Point(-1,1) );
                        potentialTargetPos.Add( checkCell + new Point(-1,-1) );

                        potentialTargetPos.Add( checkCell + new Point(0,1) );
                        potentialTargetPos.Add( checkCell + new Point(1,1) );
                        potentialTargetPos.Add( checkCell + new Point(-1,1));

                        potentialTargetPos.Add( checkCell + new Point(0,-1) );
                        potentialTargetPos.Add( checkCell + new Point(1,-1) );
                        potentialTargetPos.Add( checkCell + new Point(-1,-1) );
                    }
                    else
                    {

                        potentialTargetPos.Add( checkCell + new Point(1,0));
                        potentialTargetPos.Add( checkCell + new Point(-1,0) );
                        potentialTargetPos.Add( checkCell + new Point(0,1));
                        potentialTargetPos.Add( checkCell + new Point(0,-1) );
                    }
                    for (int i = 0; i < potentialTargetPos.Count; i++)
                    {
                        float score = SkillAOEScore(ego, skillSeq, checkCell, potentialTargetPos[i]);
                        if (score >= bestScore)
                        {
                            if (score == bestScore && bestSkill != GetStrongerSkillIdx(ego, bestSkill, skillSeq))
                                continue;
                            bestScore = score;
                            bestSkill = skillSeq;
                            resultCell = potentialTargetPos[i];
                        }
                    }

                    continue;

                }
                // FlashAE is centred on the caster, so the stand cell itself is the only target
                // tried.
                case Skill.AttackPattern.FlashAE:
                {
                    float score = SkillAOEScore(ego, skillSeq, checkCell, checkCell);
                    if (score >= bestScore)
                    {
                        if (score == bestScore && bestSkill == GetStrongerSkillIdx(ego, bestSkill, skillSeq))
                            continue;
                        bestScore = score;
                        bestSkill = skillSeq;
                        resultCell = checkCell;
                    }

                    continue;

                }


                // Any other pattern is logged and skipped; the loop goes on with the next slot.
                default:
                {
                    Debug.LogError("!!!!!!!!!!!!!!!!!!!!");

                    break;
                }

            }

        }

        // With no positive score and no single target, nothing is written and highlights are
        // cleared.
        if (bestScore <= 0 && currentNote.weakestUnit == null)
        {
            ctrl.TurnOffCells();
            Debug.LogWarning("No target!!");
            return;
        }

        // A flat Circle score of 1 or less lets the recorded weakest-unit skill take over when its
        // Power is higher than the best skill's.
        if (bestScore <= 1 && currentNote.weakestUnit != null)
        {
            Skill curSkill = ego.Skills[currentNote.singleTargetSkillIndex].skill;
            Skill switchSkill = ego.Skills[bestSkill].skill;
			
            if (curSkill.Power > switchSkill.Power)
            {
                currentNote.skillTarget = currentNote.weakestUnit.gridPos;
                currentNote.skillToUseIndex = currentNote.singleTargetSkillIndex;
                return;
            }
        }

        currentNote.skillTarget = resultCell; // the cell where I should attack
        currentNote.skillToUseIndex = bestSkill;
    }


    /// <summary>
    /// True when the unit can summon now: it takes the first allowed, castable, available summon
    /// slot within the checked window, and needs a vacant cell around the planned stand within that
    /// skill's range. SkillByHPRate units check a window that grows as HP drops: under 30% three
    /// slots, under 70% two, otherwise one, capped at the slot count. With HP at 50% slots 0 and 1
    /// are checked. The final test makes the answer true only on even turn counts.
    /// </summary>
    public static bool ConditionShouldSummon(Unit ego)
    {
        Unit.EquipSkill skill = null;
        int maxCheckIndex = ego.Skills.Count;
        if (ego.aiType == AI.AIType.SkillByHPRate)
        {
            // HP and MaxHP are cast to int before dividing, so a ratio like 59/100 gives 0.59.
            float hpRate = (int)ego.HP / (float)(int)ego.MaxHP;
            if (hpRate < 0.3f)
            {
                maxCheckIndex = 3;
            }
            else if (hpRate < 0.7f)
            {
                maxCheckIndex = 2;
            }
            else
            {
                maxCheckIndex = 1;

            }
            maxCheckIndex = Mathf.Min(maxCheckIndex, ego.Skills.Count);
        }
        int idx = -1;
        for (int i = 0; i < maxCheckIndex; i++)
        {
            if (ego.Skills[i].skill.skillType == Skill.Type.Summon &&
                AISkillUsageAllowed(ego, ego.Skills[i].skill.id, i) &&
                ego.CanSkillCast(ego.Skills[i].skill.id) &&
                ego.Skills[i].IsAvailable)

            {
                skill = ego.Skills[i];
                idx = i;
                break;
            }
        }
        if (skill == null)//There's no summon skill we can use now
        {
            return false;
        }
        SceneController ctrl = SceneController.GetInstance();
        Point standPos;
        // The planned destination is used when set, so the summon cell is checked from where the
        // unit will stand.
        if (currentNote.HasMoveTarget())
        {
            standPos = currentNote.moveTo;
        }
        else
        {
            standPos = ego.gridPos;
        }


        Point skilRange = skill.skill.GetRange();

        // Vacant cell between the skill's minimum and maximum range of the stand cell; null means
        // nowhere to place the summon.
        Grid smnPos = ctrl.GetVacantCellAroundPos(standPos, skilRange.Max, skilRange.Min);
        if (smnPos == null)
        {            
            return false;
        }

        // Even turn counts only, so a summon-capable unit alternates between summoning and its
        // other branch.
        return ctrl.gameState.TurnCount % 2 == 0;

    }

    /// <summary>
    /// Writes a summon plan: the first allowed summon slot and a vacant cell in its range around
    /// the planned stand. It uses the same HP-based slot window as ConditionShouldSummon, but the
    /// starting slot shifts with the turn count through MiscUtilities.WrapInt, so different summon
    /// slots can come first on different turns. When no slot or no free cell is found, the note is
    /// left unchanged.
    /// </summary>
    public static void SummonMinion(Unit ego)
    {
        SceneController ctrl = SceneController.GetInstance();
        ctrl.gameState.CurrentAction = GameState.Actions.Skill;

        Point standPos;
        if (currentNote.HasMoveTarget())
        {
            standPos = currentNote.moveTo;
        }
        else
        {
            standPos = ego.gridPos;
        }
        int maxCheckIndex = ego.Skills.Count;
        if (ego.aiType == AI.AIType.SkillByHPRate)
        {
            float hpRate = (int)ego.HP / (float)(int)ego.MaxHP;
            if (hpRate < 0.3f)
            {
                maxCheckIndex = 3;
            }
            else if (hpRate < 0.7f)
            {
                maxCheckIndex = 2;
            }
            else
            {
                maxCheckIndex = 1;

            }
            maxCheckIndex = Mathf.Min(maxCheckIndex, ego.Skills.Count);
        }
        int idx = -1;

        Unit.EquipSkill skill =null;
        int i;
        for (i = 0; i < maxCheckIndex; i++)
        {
            // The search starts at a turn-dependent slot and wraps within the first maxCheckIndex
            // slots.
            int checkIdx = MiscUtilities.WrapInt(ctrl.gameState.TurnCount + i, maxCheckIndex);


            skill = ego.Skills[checkIdx];

            if (skill.skill.skillType == Skill.Type.Summon &&
                AISkillUsageAllowed(ego, ego.Skills[checkIdx].skill.id, checkIdx) &&
                ego.CanSkillCast(ego.Skills[checkIdx].skill.id) &&
                ego.Skills[checkIdx].IsAvailable == true)
            {
                idx = checkIdx;
                break;
            }
        }

		if (idx < 0)
        {

            return;
        }

        Point skilRange = skill.skill.GetRange();

        Grid smnPos = ctrl.GetVacantCellAroundPos(standPos, skilRange.Max, skilRange.Min);
        if (smnPos == null)
        {

            return;
        }

        // The vacant cell found above becomes the skill target.
        currentNote.skillTarget = smnPos.pos;
        currentNote.skillToUseIndex = idx;
    }

    /// <summary>
    /// Moves toward opponents using only the damage skills in the HP-based slot window, and also
    /// sets the skill to cast. Each free reachable cell is scored with every usable skill, via
    /// GetUnitInSkillRange and CalculateSkillDamageScore; the cell with the best gain becomes
    /// moveTo. If no cell hits anything, A* paths toward the opponents choose a cell, and if none
    /// of those scores, the cell nearest the weakest opponent at or beyond minimum range is used.
    /// The skill target and slot are written unless nothing was found to hit.
    /// </summary>
    public static void MoveTowardEnemyByHPRate(Unit ego)
    {
        SceneController ctrl = SceneController.GetInstance();
        MapContainer mInstance = MapContainer.GetInstance();

        ctrl.TurnOffCells();
        ctrl.gameState.CurrentAction = GameState.Actions.Move;

        bool isAOE = false;
        bool isReduceMelee = false;
        List<int> skillSerial = new List<int>();
        bool attackMelee = false;
        Point explodeRange = new Point(1, 1);
        int maxCheckIndex = 0;
        // The window is three slots below 30% HP, two below 70%, and one otherwise; at 25% HP
        // slots 0..2 are checked.
        float hpRate = (int)ego.HP / (float)(int)ego.MaxHP;
        if (hpRate < 0.3f)
        {
            maxCheckIndex = 3;
        }
        else if (hpRate < 0.7f)
        {
            maxCheckIndex = 2;
        }
        else
        {
            maxCheckIndex = 1;

        }
        maxCheckIndex = Mathf.Min(maxCheckIndex, ego.Skills.Count);
        for (int i = 0; i < maxCheckIndex; i++)
        {
            Unit.EquipSkill skillE = ego.Skills[i];

            if (!ego.CanSkillCast(skillE.skill.id) || !skillE.IsAvailable || !  AISkillUsageAllowed(ego, ego.Skills[i].skill.id, i)
                || !Skill.UsageDamage(skillE.skill.usage))
            {
                continue;
            }
            // Any usable skill with maximum range 1 marks the unit as melee, which later shrinks
            // the path-scoring range to 1.
            if (skillE.skill.GetRange().Max == 1)
            {
                attackMelee = true;
            }
            skillSerial.Add(i);

        }
        if (skillSerial.Count == 0 || skillSerial.Count > maxCheckIndex)
        {
            Debug.LogWarning("No usable attack skill");
            currentNote.ClearMove();
            return;
        }
        List<Unit> targetUnitList = new List<Unit>();

        
        // Reachable cells are lit and collected, and cells held by other units are removed.
        ctrl.LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
        List<Grid> moveCell = null;
        ctrl.GetCellsOfState(ref moveCell, Grid.FXState.MoveCell);
        moveCell.RemoveAll(
            (g) =>
            {
                Unit u = ctrl.GetUnit(g.pos);
                return u != null && u != ego;
            }
        );

        targetUnitList = ctrl.GetUnitsExcluFac(ego.GetFaction());

        if (targetUnitList.Count <= 0)
        {
            currentNote.ClearMove();
            Debug.LogWarning("No enemy");
            return;
        }

        // Orders opponents by ascending HP ratio; ratios closer than 0.05 are ordered by ascending
        // Deffence. Index 0 is then the opponent treated as weakest.
        Comparison<Unit> compare = (a, b) =>
            {
                float aHpRate = ((int)a.HP / (float)(int)a.MaxHP);
                float bHpRate = ((int)b.HP / (float)(int)b.MaxHP);
                if (Mathf.Abs(aHpRate - bHpRate) < 0.05f)
                {
                    return a.Deffence.CompareTo(b.Deffence);
                }
                return aHpRate.CompareTo(bHpRate);
            };
        targetUnitList.Sort(compare);
        Grid selfCell = mInstance.GetGrid(ego.gridPos);  // get current cell

        Grid resultCell = selfCell;

        ctrl.TurnOffCells();

        // Fallback destination: the cell closest to the weakest opponent that still respects the
        // skill's minimum range.
        int bestDefIdx = -1;
        int bestDefScore = int.MaxValue;

        int bestDmgScore = 0;
        int bestDmgIdx = -1;
        int bestSKillID = -1;
        Point bestCell= new Point();
        // enumerate all cells to calculate score
        for (int pos = 0; pos < moveCell.Count; pos++)
        {
            for (int skillSeq = 0; skillSeq < skillSerial.Count; skillSeq++)
            {
                List<Unit> effectedUnits = null;
                Skill skill = ego.Skills[skillSerial[skillSeq]].skill;
                int skillLV = ego.Skills[skillSerial[skillSeq]].Lv;

                // explodeRange holds the last skill examined; BombAE widens its Y by the blast
                // radius, so a range Y of 3 with EffectedRange 1 becomes 4.
                explodeRange = skill.GetRange();

                isAOE = skill.IsAOE;
                // Line patterns are flagged so the path fallback can score cells in line with a
                // target instead of along a path.
                isReduceMelee = skill.Pattern == Skill.AttackPattern.LineAE || skill.Pattern == Skill.AttackPattern.LineVAE;
                if (skill.Pattern == Skill.AttackPattern.BombAE)
                {
                    explodeRange.Y += skill.EffectedRange;
                }

                Grid testCell = moveCell[pos];

                float standH = MapContainer.GetInstance().GetGridHeight(testCell.pos);
                
             
                int myGain = 0;
                
                // Maps each target cell reachable from this stand to the units the skill would
                // affect there; cells with no affected unit are absent.
                Dictionary<Point,List<Unit>> targetsInRange = GetUnitInSkillRange(ego,testCell.pos,skill);
                if (targetsInRange != null && targetsInRange.Count > 0)
                {
                    foreach(KeyValuePair<Point,List<Unit>> kvp in targetsInRange)
                    {
                        if(kvp.Value == null)
                        {
                            continue;
                        }
                        
                        // Circle targets also feed the weakest-unit record, with the same rules as
                        // AttackEnemy.
                        if (skill.Pattern == Skill.AttackPattern.Circle)
                        {
                            foreach(Unit u in kvp.Value)
                            {
                                if (ego.IsFriendly(u))
                                {
                                    continue;
                                }
                                if (currentNote.weakestUnit == null)
                                {
                                    currentNote.weakestUnit = u;
                                    currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                }
                                else
                                {
                                    bool formerTarget = currentNote.IsTargetUnit(currentNote.weakestUnit);
                                    bool futureTarget = currentNote.IsTargetUnit(u);
                                    if (formerTarget != futureTarget)
                                    {
                                        if (futureTarget)
                                        {
                                            currentNote.weakestUnit = u;
                                            currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                        }
                                        continue;
                                    }
                                    float lastHpRatio = (currentNote.weakestUnit.HP / (float)currentNote.weakestUnit.MaxHP);
                                    float currentHpRatio = (u.HP / (float)u.MaxHP);
                                    if ((Mathf.Abs(lastHpRatio - currentHpRatio) <= 0.01 && currentNote.weakestUnit.Deffence > u.Deffence) ||
                                        (Mathf.Abs(lastHpRatio - currentHpRatio) > 0.01 && lastHpRatio > currentHpRatio))
                                    {
                                        currentNote.weakestUnit = u;
                                        currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                    }
                                }
                            }
                        }
                        //read value in switch skill mode.
                        Skill switchSkill = Skill.GetSwitchSkill(skill,ego,testCell.pos,kvp.Key);
                        // The gain is scored with the switch skill GetSwitchSkill returns for this
                        // stand and target, using the level of the base slot.
                        myGain = CalculateSkillDamageScore(ego, testCell.pos, skillLV, switchSkill, kvp.Value);
                        

                        // bestDmgScore starts at 0 and uses >=, so a zero gain can still set a
                        // destination; equal gains keep the current skill only when it is the
                        // stronger one.
                        if (myGain >= bestDmgScore)
                        {
                            if (myGain == bestDmgScore && bestSKillID == GetStrongerSkillIdx(ego, bestSKillID, skillSerial[skillSeq]))
                                continue;
                            bestSKillID = skillSerial[skillSeq];
                            bestDmgScore = myGain;
                            bestCell = kvp.Key;
                            bestDmgIdx = pos;
                        }
                    }
                }


                // Manhattan distance to the weakest opponent; it must be at least
                // explodeRange.Min. With Min 2 and distances 1, 2 and 5 on offer, the distance-2
                // cell wins.
                int defesciveScore = testCell.pos.ManhattanDistance( targetUnitList[0].gridPos);

                if (defesciveScore < bestDefScore && defesciveScore >= explodeRange.Min)
                {
                    bestDefScore = defesciveScore;
                    bestDefIdx = pos;

                }
            }
        }


        ctrl.TurnOffCells();

        // No target means no positive gain and no weakest unit found.
        bool notTarget = bestDmgScore <= 0 && currentNote.weakestUnit == null;

        if (notTarget == false && bestDmgIdx >= 0 && bestDmgIdx < moveCell.Count)
        {
            currentNote.moveTo = moveCell[bestDmgIdx].pos;
        }
        else
        {
            // Path fallback: an A* search from the current cell to each opponent in weakest-first
            // order, then every move cell is scored against that path; the lowest score over all
            // opponents wins.
            SpatialAStar<Grid,Grid> aStar = new SpatialAStar<Grid, Grid>(mInstance.Grids);
            LinkedList<Grid> path = null;
            int bestPathScore = 999;

            for(int i = 0; i< targetUnitList.Count; i++)
            {
                path = aStar.Search(selfCell.pos, targetUnitList[i].gridPos, null, ego);

                if (path != null)
                {
                    // Melee units score with range 1 and never use line scoring.
                    int expRange = explodeRange.Max;
                    if (attackMelee)
                    {
                        expRange = 1;
                        isReduceMelee = false;
                    }

                    if (isReduceMelee)
                    {
                        //target cells around less test
                        Grid gridCheckRange = null;
                        for(int tmpRange = 1;tmpRange < expRange && isReduceMelee ;tmpRange++)
                        {
                            for(int offset = 0;offset < 4 && isReduceMelee ;offset++)
                            {
                                // Offsets 0..3 give ((offset-1)%2, (offset-2)%2) = (-1,0), (0,-1),
                                // (1,0), (0,1), since C# remainder keeps the sign; scaled by
                                // tmpRange 2 they become (-2,0), (0,-2), (2,0), (0,2). Any missing
                                // or blocked cell turns line scoring off, and the flag stays off
                                // for the opponents after this one.
                                gridCheckRange = mInstance.GetGrid(targetUnitList[i].gridPos + new Point((offset-1)%2 * tmpRange,(offset-2)%2 * tmpRange));
                                if (gridCheckRange == null)
                                {
                                    isReduceMelee = false;
                                }
                                else if (!gridCheckRange.CanPass)
                                {
                                    isReduceMelee = false;
                                }
                            }
                        }
                    }

                    for (int pos = 0; pos < moveCell.Count; pos++)
                    {
                        int score = int.MaxValue;
                        if (isReduceMelee)  //CheckLine
                        {
                            // Line scoring depends only on the cell and the target position; lower
                            // scores are better in both branches.
                            score = EnemyAI.CalculateScoreWithLineAE(moveCell[pos].pos, targetUnitList[i].gridPos,expRange);
                        }
                        else //normal circle
                        {
                            score = EnemyAI.CalculateScoreAdvPath(moveCell[pos].pos, path, expRange);
                        }

                        if (score < bestPathScore)
                        {
                            bestPathScore = score;
                            bestDmgIdx = pos;
                        }
                    }
                }
            }

            // 999 means no opponent was reachable, so the defensive cell is used, if there is one.
            if (bestPathScore < 999)
            {
                currentNote.moveTo = moveCell[bestDmgIdx].pos;
            }
            else if (bestDefIdx >= 0 && bestDefIdx < moveCell.Count)
            {
                currentNote.moveTo = moveCell[bestDefIdx].pos;
            }
        }

        // Without a target the unit still moves but no skill is written.
        if (notTarget)
        {
            ctrl.TurnOffCells();
            Debug.LogWarning("No target!!");
            return;
        }
        currentNote.skillTarget = bestCell; // the cell where I should attack
        currentNote.skillToUseIndex = bestSKillID;

    }
    
    /// <summary>
    /// Same cell and skill scoring as MoveTowardEnemyByHPRate, but over every usable damage slot,
    /// with move cells filtered by WillCollide and equal gains resolved toward the later cell
    /// without the skill-strength tie rule. It writes only moveTo; the skill is picked by a later
    /// node.
    /// </summary>
    public static void MoveTowardEnemyByDamage(Unit ego)
    {
        SceneController ctrl = SceneController.GetInstance();
        MapContainer mInstance = MapContainer.GetInstance();

        ctrl.TurnOffCells();
        ctrl.gameState.CurrentAction  = GameState.Actions.Move;
        
		
        bool isAOE = false;
        bool isReduceMelee = false;
        List<int> skillSerial = new List<int>();
        bool attackMelee = false;
        Point explodeRange = new Point(1, 1);
        for (int i = 0; i < ego.Skills.Count; i++)
        {
            Unit.EquipSkill skillE = ego.Skills[i];
            if (!ego.CanSkillCast(skillE.skill.id) || !skillE.IsAvailable || !AISkillUsageAllowed(ego, ego.Skills[i].skill.id ,i)
                || !Skill.UsageDamage( skillE.skill.usage) )
            {
                continue;
            }
            if(skillE.skill.GetRange().Max == 1)
            {
                attackMelee = true;
            }
            skillSerial.Add(i);

        }
        if (skillSerial.Count == 0 || skillSerial.Count > ego.Skills.Count)
        {
            Debug.LogWarning("No usable attack skill");
            currentNote.ClearMove();
            return;
        }
        List<Unit> targetUnitList= new List<Unit>();
     
        
        ctrl.LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
        List<Grid> moveCell = null;
        ctrl.GetCellsOfState(ref moveCell, Grid.FXState.MoveCell);
        // Cells where WillCollide reports a collision for this unit are removed, rather than only
        // cells already occupied.
        moveCell.RemoveAll(
	           (g) => { return ctrl.WillCollide(g.pos, ego)>0; } );
        
        targetUnitList = ctrl.GetUnitsExcluFac(ego.GetFaction()); 

        if (targetUnitList.Count <= 0)
        {
			currentNote.ClearMove();
            Debug.LogWarning("No enemy");
            return;
        }

        // Weakest-first ordering, as in MoveTowardEnemyByHPRate.
        Comparison<Unit> compare = (a,b) => 
            {
                float aHpRate = ((int)a.HP) / (float)( (int)a.MaxHP);
                float bHpRate = ((int)b.HP) / (float)( (int)b.MaxHP);
                if (Mathf.Abs(aHpRate - bHpRate) < 0.05f)
                {
                    return a.Deffence.CompareTo(b.Deffence);
                }                
                return aHpRate.CompareTo(bHpRate);
            };
        targetUnitList.Sort(compare);
        Grid selfCell = mInstance.GetGrid(ego.gridPos);  // get current cell

        Grid resultCell = selfCell;
        
        ctrl.TurnOffCells();

        int bestDefIdx = -1;
        int bestDefScore = int.MaxValue;

        int bestDmgScore = 0;
        int bestDmgIdx = -1;
        // enumerate all cells to calculate score
        for (int pos = 0; pos < moveCell.Count; pos++)
        {
            for (int skillSeq = 0; skillSeq < skillSerial.Count; skillSeq++)
            {
                List<Unit> effectedUnits = null;
                Skill skill =  ego.Skills[skillSerial [ skillSeq ]].skill ;
                int skillLV = ego.Skills[ skillSerial [ skillSeq ] ].Lv;

                explodeRange = skill.GetRange();

                isAOE = skill.IsAOE;
                isReduceMelee = skill.Pattern == Skill.AttackPattern.LineAE || skill.Pattern == Skill.AttackPattern.LineVAE;
                if (skill.Pattern == Skill.AttackPattern.BombAE)
                {
                    explodeRange.Y += skill.EffectedRange;
                }
                
                Grid testCell = moveCell[pos];

                float standH = MapContainer.GetInstance().GetGridHeight(testCell.pos);
                
             
                int myGain = 0;
                
                Dictionary<Point,List<Unit>> targetsInRange = GetUnitInSkillRange(ego,testCell.pos,skill);
                if (targetsInRange != null && targetsInRange.Count > 0)
                {
                    foreach(KeyValuePair<Point,List<Unit>> kvp in targetsInRange)
                    {
                        if(kvp.Value == null)
                        {
                            continue;
                        }
                        
                        if (skill.Pattern == Skill.AttackPattern.Circle)
                        {
                            foreach(Unit u in kvp.Value)
                            {
                                if (ego.IsFriendly(u))
                                {
                                    continue;
                                }
                                if (currentNote.weakestUnit == null)
                                {
                                    currentNote.weakestUnit = u;
                                    currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                }
                                else
                                {
                                    bool formerTarget = currentNote.IsTargetUnit(currentNote.weakestUnit);
                                    bool futureTarget = currentNote.IsTargetUnit(u);
                                    if (formerTarget != futureTarget)
                                    {
                                        if (futureTarget)
                                        {                                    
                                            currentNote.weakestUnit = u;
                                            currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                        }
                                        continue;
                                    }
                                    float lastHpRatio = (currentNote.weakestUnit.HP / (float)currentNote.weakestUnit.MaxHP);
                                    float currentHpRatio = (u.HP / (float)u.MaxHP);
                                    if ((Mathf.Abs(lastHpRatio - currentHpRatio) <= 0.01 && currentNote.weakestUnit.Deffence > u.Deffence) ||
                                        (Mathf.Abs(lastHpRatio - currentHpRatio) > 0.01 && lastHpRatio > currentHpRatio))
                                    {
                                        currentNote.weakestUnit = u;
                                        currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                    }
                                }
                            }
                        }
                        //read value in switch skill mode.
                        Skill switchSkill = Skill.GetSwitchSkill(skill,ego,testCell.pos,kvp.Key);
                        myGain = CalculateSkillDamageScore(ego, testCell.pos, skillLV, switchSkill, kvp.Value);          
                        
                        // Any gain at least as high as the best so far moves the choice to this
                        // cell.
                        if (myGain >= bestDmgScore)
                        {
                            bestDmgScore = myGain;
                            bestDmgIdx = pos;
                        }
                    }
                }
                
                
                // Defensive fallback distance to the weakest opponent, respecting the skill's
                // minimum range.
                int defesciveScore = testCell.pos.ManhattanDistance( targetUnitList[0].gridPos);

                if (defesciveScore < bestDefScore && defesciveScore >= explodeRange.Min )
                {
                    bestDefScore = defesciveScore;
                    bestDefIdx = pos;
                    
                }
            }
        }                    

        ctrl.TurnOffCells();
      
        bool notTarget = bestDmgScore<= 0 && currentNote.weakestUnit == null;

        // A positive gain or a recorded weakest unit lets the best-gain cell be the destination;
        // otherwise the path fallback runs.
        if (notTarget == false && bestDmgIdx >= 0 && bestDmgIdx < moveCell.Count)
        {
            currentNote.moveTo = moveCell[bestDmgIdx].pos;
        }
        else
        {
            SpatialAStar<Grid,Grid> aStar = new SpatialAStar<Grid, Grid>(mInstance.Grids);
            LinkedList<Grid> path = null;
            int bestPathScore = 999;

            for(int i = 0; i< targetUnitList.Count; i++)
            {
                path = aStar.Search(selfCell.pos, targetUnitList[i].gridPos, null, ego);

                if (path != null)
                {
                    int expRange = explodeRange.Max;
                    if (attackMelee)
                    {
                        expRange = 1;
                        isReduceMelee = false;
                    }

                    if (isReduceMelee)
                    {
                        //target cells around less test
                        Grid gridCheckRange = null;
                        for(int tmpRange = 1;tmpRange < expRange && isReduceMelee ;tmpRange++)
                        {
                            for(int offset = 0;offset < 4 && isReduceMelee ;offset++)
                            {
                                gridCheckRange = mInstance.GetGrid(targetUnitList[i].gridPos + new Point((offset-1)%2 * tmpRange,(offset-2)%2 * tmpRange));
                                if (gridCheckRange == null)
                                {
                                    isReduceMelee = false;
                                }
                                else if (!gridCheckRange.CanPass)
                                {
                                    isReduceMelee = false;
                                }
                            }
                        }
                    }

                    for (int pos = 0; pos < moveCell.Count; pos++)
                    {
                        int score = int.MaxValue;
                        if (isReduceMelee)  //CheckLine
                        {
                            score = EnemyAI.CalculateScoreWithLineAE(moveCell[pos].pos, targetUnitList[i].gridPos,expRange);
                        }
                        else //normal circle
                        {
                            score = EnemyAI.CalculateScoreAdvPath(moveCell[pos].pos, path, expRange);
                        }

                        if (score < bestPathScore)
                        {
                            bestPathScore = score;
                            bestDmgIdx = pos;
                        }
                    }
                }
            }

            if (bestPathScore < 999)
            {
                currentNote.moveTo = moveCell[bestDmgIdx].pos;
            }
            else if (bestDefIdx >= 0 && bestDefIdx < moveCell.Count)
            {
                currentNote.moveTo = moveCell[bestDefIdx].pos;
            }
        }
    }

    /// <summary>
    /// Chooses the skill and target cell from the planned stand cell (moveTo when set, otherwise
    /// the current cell) without moving. Every usable damage slot is checked against each target
    /// cell from GetUnitInSkillRange, scored with its switch skill, and the highest gain wins, with
    /// equal gains keeping the stronger skill. Circle targets also update weakestUnit.
    /// </summary>
    public static void AttackEnemyByDamage(Unit ego)
    {
        SceneController ctrl = SceneController.GetInstance();
        MapContainer mInstance = MapContainer.GetInstance();

        ctrl.TurnOffCells();
        ctrl.gameState.CurrentAction  = GameState.Actions.Move;
        
		
        bool isAOE = false;
        bool isReduceMelee = false;
        List<int> skillSerial = new List<int>();
        bool attackMelee = false;
        Point explodeRange = new Point(1, 1);
        List<Unit> targetUnitList = new List<Unit>();

  
        // Opponents are gathered only to bail out early when there are none.
        targetUnitList = ctrl.GetUnitsExcluFac(ego.GetFaction());


        if (targetUnitList.Count <= 0)
        {
            currentNote.ClearMove();
            Debug.LogWarning("No enemy");
            return;
        }

        Comparison<Unit> compare = (a,b) => 
            {
                float aHpRate = ((int)a.HP) / (float)( (int)a.MaxHP);
                float bHpRate = ((int)b.HP) / (float)( (int)b.MaxHP);
                if (Mathf.Abs(aHpRate - bHpRate) < 0.05f)
                {
                    return a.Deffence.CompareTo(b.Deffence);
                }                
                return aHpRate.CompareTo(bHpRate);
            };
        targetUnitList.Sort(compare);
        Grid selfCell = mInstance.GetGrid(ego.gridPos);  // get current cell

        Grid resultCell = selfCell;

        int bestDefScore = int.MaxValue;

        int bestDmgScore = 0;
        int bestDmgIdx = -1;
        int bestSKillID = -1;
        Point bestCell= new Point();
        Point checkCell = ego.gridPos;
        if (currentNote.HasMoveTarget())
        {
            checkCell = currentNote.moveTo;
        }

        List<Grid> moveCell = new List<Grid>();
        
        // enumerate all skill
        for (int skillSeq = 0; skillSeq < ego.Skills.Count; skillSeq++)
        {
            List<Unit> effectedUnits = null;
            Skill skill =  ego.Skills[skillSeq].skill ;
            int skillLV = ego.Skills[ skillSeq ].Lv;
            // The slot filter also rejects banned skills, unlike the movement scorers.
            if (!ego.CanSkillCast(skill.id) || 
                !ego.Skills[skillSeq].IsAvailable || 
                !AISkillUsageAllowed(ego, ego.Skills[skillSeq].skill.id, skillSeq)
                || !Skill.UsageDamage( ego.Skills[skillSeq].skill.usage)
				|| ego.SkillIsBanned(skill)
				)
            {
                continue;
            }
            
            // explodeRange, isAOE and isReduceMelee are set per slot here but are not used in the
            // choice below.
            if(ego.Skills[skillSeq].skill.GetRange().Max == 1)
            {
                attackMelee = true;
            }


            explodeRange = skill.GetRange();

                    
            isAOE = skill.IsAOE;
            isReduceMelee = skill.Pattern == Skill.AttackPattern.LineAE || skill.Pattern == Skill.AttackPattern.LineVAE;
            if (skill.Pattern == Skill.AttackPattern.BombAE)
            {
                explodeRange.Y += skill.EffectedRange;
            }

            float standH = MapContainer.GetInstance().GetGridHeight(checkCell);
                
             
            int myGain = 0;

            
            moveCell.Clear();
            // Targets are evaluated from the planned stand, so the plan must already hold its
            // destination when this runs.
            Dictionary<Point,List<Unit>> targetsInRange = GetUnitInSkillRange(ego,checkCell,skill);
            if (targetsInRange != null && targetsInRange.Count > 0)
            {
                foreach(KeyValuePair<Point,List<Unit>> kvp in targetsInRange)
                {
                    if(kvp.Value == null)
                    {
                        continue;
                    }
                    
                    if (skill.Pattern == Skill.AttackPattern.Circle)
                    {
                        foreach(Unit u in kvp.Value)
                        {
                            if (ego.IsFriendly(u))
                            {
                                continue;
                            }
                            if (currentNote.weakestUnit == null)
                            {
                                currentNote.weakestUnit = u;
                                currentNote.singleTargetSkillIndex = skillSeq;
                            }
                            else
                            {
                                bool formerTarget = currentNote.IsTargetUnit(currentNote.weakestUnit);
                                bool futureTarget = currentNote.IsTargetUnit(u);
                                if (formerTarget != futureTarget)
                                {
                                    if (futureTarget)
                                    {
                                        currentNote.weakestUnit = u;
                                        currentNote.singleTargetSkillIndex = skillSeq;
                                    }
                                    continue;
                                }
                                float lastHpRatio = (currentNote.weakestUnit.HP / (float)currentNote.weakestUnit.MaxHP);
                                float currentHpRatio = (u.HP / (float)u.MaxHP);
                                if ((Mathf.Abs(lastHpRatio - currentHpRatio) <= 0.01 && currentNote.weakestUnit.Deffence > u.Deffence) ||
                                    (Mathf.Abs(lastHpRatio - currentHpRatio) > 0.01 && lastHpRatio > currentHpRatio))
                                {
                                    currentNote.weakestUnit = u;
                                    currentNote.singleTargetSkillIndex = skillSeq;
                                }
                            }
                        }
                    }
                        
                    
                    //read value in switch skill mode.
                    Skill switchSkill = Skill.GetSwitchSkill(skill,ego,checkCell,kvp.Key);
                    
                    // A switch skill without damage usage is not scored for this target.
                    if ( !Skill.UsageDamage(switchSkill.usage) )
                    {
                         continue;
                    }
                    myGain = CalculateSkillDamageScore(ego, checkCell, skillLV, switchSkill, kvp.Value);                 
                    
 
                    if (myGain >= bestDmgScore)
                    {
                        
                        // An equal gain keeps the current slot only when it is the stronger one.
                        if(myGain == bestDmgScore && bestSKillID == GetStrongerSkillIdx(ego,bestSKillID,skillSeq)) continue;
                        bestSKillID = skillSeq;
                        bestDmgScore = myGain;
                        bestCell = kvp.Key;
                    }
                }
            }

        }
   

        ctrl.TurnOffCells();
     
        // Nothing is written without a positive gain or a weakest unit.
        bool notTarget = bestDmgScore<= 0 && currentNote.weakestUnit == null;
        if(notTarget)
        {
            ctrl.TurnOffCells();
            Debug.LogWarning("No target!!");
            return;
        }
        currentNote.skillTarget = bestCell; // the cell where I should attack
        currentNote.skillToUseIndex = bestSKillID;
    }
    
    
    /// <summary>
    /// Returns, for a caster at userPos, a map from each cell the skill could be aimed at to the
    /// units it would affect there; target cells that affect nobody are left out. Units are
    /// filtered by the base skill's ally and enemy usage, and the caster is included only when a
    /// pattern covers userPos. Circle and bomb skills take their aim cells from lit skill-range
    /// cells, line skills from the cells next to the caster, ExtendAE from rays out to its range,
    /// and FlashAE uses userPos alone. Lighting cells here turns every highlight off afterwards,
    /// including ones set by the caller.
    /// </summary>
    public static Dictionary<Point,List<Unit>> GetUnitInSkillRange(Unit user,Point userPos, Skill skill)
    {
		SceneController ctr = SceneController.GetInstance();                	
		List<Grid> effectArea= new List<Grid>();
		
		// Caster height, used by the Circle case and the line height walk.
		float standH = MapContainer.GetInstance().GetGridHeight(userPos);
		
		Dictionary<Point,List<Unit>> resultUnits = new Dictionary<Point,List<Unit>>();
		
		switch(skill.Pattern)
		{
		case Skill.AttackPattern.Circle:						
			 // A size-3 caster reaches one cell further.
			 Point skiRange = skill.GetRange();
             if (user.size == 3)
             {
             	 skiRange.Y += 1;
             }
			
			// The skill's range is lit around userPos and collected as candidate aim cells.
			ctr.LightUpCells(userPos, skiRange, (GameState.Turn)user.Team, skill.GetOptionFlag(), Grid.FXState.SkillCell);
                    ctr.GetCellsOfState(ref effectArea, Grid.FXState.SkillCell);    
                    ctr.TurnOffCells();
					int x,y;
					for (int cel = 0; cel < effectArea.Count; cel++)
                    {
                        x = effectArea[cel].pos.X;
                        y = effectArea[cel].pos.Y;

                        // A size-3 caster does not aim at its own 3×3 body.
                        if (user.size == 3 && Mathf.Abs(x - userPos.X) <= 1 && Mathf.Abs(y - userPos.Y) <= 1)
                            continue;
                            
                        Point gridPos = effectArea[cel].pos;
						// Each aim cell may give a different switch skill, and its pattern decides
						// which cells are hit.
						Skill switchSkill = Skill.GetSwitchSkill(skill,user,userPos,gridPos);
						List<Point> pattern = GetSkillAOEPosition(switchSkill, userPos,gridPos);
						// A null pattern means the aim cell is off-map or impassable. Targets more
						// than 0.51 above the caster are then dropped unless the skill ignores
						// geography.
						if (pattern == null) continue;

                        // if ski ignore geo limit
                        // check if target stand too high
                        if (!skill.IgnoreGeoLimit && MapContainer.GetInstance().GetGridHeight(gridPos) - standH > 0.51f)
                            continue;
                        
                        // check if any target exists in affected range
                        List<Unit> targetInRange = null;
                        for(int i = 0;i <pattern.Count;i++)
                        {
                        	Unit tempU;
                        	// The caster's cell is read as the caster itself, since userPos may be
                        	// a planned cell it has not reached yet.
                        	if (pattern[i] == userPos)
                        	{
								tempU = user;
                        		
                        	}
                        	else
                        	{	
                        		tempU = SceneController.GetInstance().GetUnit(pattern[i]);
							}	
							
                            if (tempU == null)
                                continue;
                
                            // The caster met at its present cell, away from userPos, is not
                            // counted.
                            if (tempU == user && pattern[i] != userPos)
                                continue;
                            
                            // Usage filtering uses the base skill, while the covered cells come
                            // from the switch skill.
                            if ( tempU.IsFriendly(user) && !Skill.UsageAlly (skill.usage) )
                            {
                                continue;
                            }
                            
                            if ( !tempU.IsFriendly(user) && !Skill.UsageEnemy (skill.usage) )
                            {
                                continue;
                            }
                            if (targetInRange == null)
                            	targetInRange = new List<Unit>();
                            targetInRange.Add(tempU);
                            // A self-moving LineAE stops at its first accepted unit.
                            if (switchSkill.Pattern == Skill.AttackPattern.LineAE && switchSkill.SelfMove != 0)
                            {
                                break;
                            }
                        }
                        if(targetInRange != null)
                        {
                        	resultUnits.Add(gridPos,targetInRange);
                        }
                    }
		break;
		// Bomb patterns use the same lit range as Circle, but this branch has no height check and
		// does not skip the body cells of a size-3 caster.
		case Skill.AttackPattern.BombAE:
		case Skill.AttackPattern.BombXAE:
			skiRange = skill.GetRange();
             if (user.size == 3)
             	skiRange.Y += 1;
			
			ctr.LightUpCells(userPos, skiRange, (GameState.Turn)user.Team, skill.GetOptionFlag(), Grid.FXState.SkillCell);
			ctr.GetCellsOfState(ref effectArea, Grid.FXState.SkillCell);
			ctr.TurnOffCells();
					for (int cel = 0; cel < effectArea.Count; cel++)
                    {
                        x = effectArea[cel].pos.X;
                        y = effectArea[cel].pos.Y;

                        if (user.size == 3 && Mathf.Abs(x - userPos.X) <= 1 && Mathf.Abs(y - userPos.Y) <= 1)
                        {
							
						}

                        Point gridPos = effectArea[cel].pos;
						Skill switchSkill = Skill.GetSwitchSkill(skill,user,userPos,gridPos);
						List<Point> pattern = GetSkillAOEPosition(switchSkill, userPos,gridPos);
                        
                        // check if any target exists in affected range
                        List<Unit> targetInRange = null;
                        for(int i = 0;i <pattern.Count;i++)
                        {
                        	Unit tempU;
                        	if (pattern[i] == userPos)
                        	{
								tempU = user;
                        		
                        	}
                        	else
                        	{	
                        		tempU = SceneController.GetInstance().GetUnit(pattern[i]);
							}	
							
                            if (tempU == null)
                                continue;
                
                            if (tempU == user && pattern[i] != userPos)
                                continue;
                            
                            if ( tempU.IsFriendly(user) && !Skill.UsageAlly (skill.usage) )
                            {
                                continue;
                            }
                            
                            if ( !tempU.IsFriendly(user) && !Skill.UsageEnemy (skill.usage) )
                            {
                                continue;
                            }
                            if (targetInRange == null)
                            	targetInRange = new List<Unit>();
                            targetInRange.Add(tempU);
                            if (switchSkill.Pattern == Skill.AttackPattern.LineAE && switchSkill.SelfMove != 0)
                            {
                                break;
                            }
                        }
                        if(targetInRange != null)
                        {
		                    resultUnits.Add(gridPos,targetInRange);                        	
                        }
                    }

		break;
		case Skill.AttackPattern.LineAE:
		case Skill.AttackPattern.LineVAE:	
		{
                            // Aim markers for line skills: the four orthogonal neighbours, or
                            // twelve neighbour entries for a size-3 caster, some of which repeat.
                            // When the switch skill is LineAE or LineVAE, a diagonal marker yields
                            // an empty pattern, so it never produces an entry.
                            List<Point> otherDirs = new List<Point>();

                            if(user.size == 3)
                    		{
								otherDirs.Add(userPos + new Point(1,0));
								otherDirs.Add(userPos + new Point(1,1));
								otherDirs.Add(userPos + new Point(1,-1));
	                    	
	                    			
	                   	 		otherDirs.Add(userPos + new Point(-1,0));
	                    		otherDirs.Add(userPos + new Point(-1,1));
	                    		otherDirs.Add(userPos + new Point(-1,-1));
	                    	
	                    		otherDirs.Add(userPos + new Point(0,1));
	                    		otherDirs.Add(userPos + new Point(1,1));
	                     		otherDirs.Add(userPos + new Point(-1,1));
	                    	
	                    	
	                   		 	otherDirs.Add(userPos + new Point(0,-1));
	                    		otherDirs.Add(userPos + new Point(1,-1));
	                    		otherDirs.Add(userPos + new Point(-1,-1));
				                    
                    		}
                    		else
                    		{
                    			otherDirs.Add(userPos + new Point(1,0));
	                    		otherDirs.Add(userPos + new Point(-1,0));
	                    		otherDirs.Add(userPos + new Point(0,1));
	                    		otherDirs.Add(userPos + new Point(0,-1));
                    		}
                    		
                    		
						// Height of the last cell passed on the walk toward a unit.
						float minimunUnitH = 0f;

                    		
                    		
                    		for(int dir = 0;dir < otherDirs.Count;dir++)
                            {
                            	// The switch skill decides both the covered cells and whether a
                            	// self-moving line stops at its first unit.
                            	Skill switchSkill = Skill.GetSwitchSkill(skill,user,userPos,otherDirs[dir]);
                            	List<Point> pattern = GetSkillAOEPosition(switchSkill,userPos,otherDirs[dir]);
								
								if (pattern == null)
								{
									continue;
								}
								
								List<Unit> targetInRange = null;
                       	 		for(int i = 0;i <pattern.Count;i++)
                       			{
                        			Unit tempU = SceneController.GetInstance().GetUnit(pattern[i]);
			                    	if (tempU == null)
			                    				continue;
									if (tempU == user && pattern[i] != userPos)
		                                continue;
		                            
		                            if ( tempU.IsFriendly(user) && !Skill.UsageAlly (skill.usage) )
		                            {
		                                continue;
		                            }
		                            
		                            if ( !tempU.IsFriendly(user) && !Skill.UsageEnemy (skill.usage) )
		                            {
		                                continue;
		                            }
		                            
		                            // Unless the skill ignores geography, each unit must be
		                            // reachable by stepping from the caster toward it. Each cell
		                            // passed must be standable and no more than 0.6 above the
		                            // previous cell, so heights 0, 0.5, 1.0 pass while 0 then 0.7
		                            // fails. The limit applies step by step, not to the total
		                            // climb.
		                            if(!skill.IgnoreGeoLimit)
		                            {
		                            	Point  diff = pattern[i] - userPos;

		                            	// Chebyshev distance to the unit bounds the walk, which
		                            	// checks at most moveDist + 2 cells before giving up.
		                            	int moveDist = Mathf.Max(Mathf.Abs(diff.X),Mathf.Abs(diff.Y));


		                            	// The step is the offset clamped to -1..1 per axis, so
		                            	// (3,0) walks by (1,0) and (2,2) by (1,1).
		                            	diff.X = Mathf.Clamp(diff.X,-1,1);
		                            	diff.Y = Mathf.Clamp(diff.Y,-1,1);
										minimunUnitH = standH;
			                            bool breakSkill = false;
										Point skillPos = userPos + diff;
		                            	while(true)
		                            	{
		                            		
			                            	float tempH  = MapContainer.GetInstance().GetGridHeight(skillPos);
		                            		if (!MapContainer.GetInstance().IsStandable(skillPos)  ||  tempH - minimunUnitH > 0.6f)
		                            		{
				                            	breakSkill = true;                            			
		                            			break;
		                            			
		                            		}
		                            		else
		                            		{
			                            		minimunUnitH = tempH;
		                            		}
		                            			
		                            		--moveDist;
		                            		if(moveDist < -1)
		                            			break;
		                            			
		                            		// The walk ends once it stands on the unit's own cell.
		                            		if ( skillPos == pattern[i])
		                            			break;
		                            		
		                            		skillPos = skillPos+diff;
		                            			
		                            	}
		                            	
		                            	// A unit behind a wall or a sharp climb is not added.
		                            	if(breakSkill == true)
		                            		continue;
		                            	
		                            }
		                            if (targetInRange == null)
		                            	targetInRange = new List<Unit>();
		                            targetInRange.Add(tempU);
		                            // Self-moving switch skills keep only the first accepted unit
		                            // on the line.
		                            if(switchSkill.SelfMove != 0)                            	
		                            {
		                            	break;
		                            }
                            	}
                            	// The key is the neighbour marker, which callers then use as the
                            	// skill target.
                            	if(targetInRange != null)
                            	{
                     	           resultUnits.Add(otherDirs[dir],targetInRange);
               	             	}
                              
                            }
                    

		break;
		}
		
		// ExtendAE aim cells lie along the four orthogonal rays from the caster, from range Min to
		// Max; a size-3 caster adds parallel rays offset one cell to each side. Each ray stops at
		// the map edge, or at an impassable cell unless the skill ignores geography.
		case Skill.AttackPattern.ExtendAE:
		{
                    List<Point> targets = new List<Point>();
                    List<Point> dirs = new List<Point>();
                    
                    
                    dirs.Add(new Point(1,0));
                    dirs.Add(new Point(-1,0));
                    dirs.Add(new Point(0,1));
                    dirs.Add(new Point(0,-1));
                    
					Point skilRange = skill.GetRange();

                    // Sideways start offsets: only 0 for a normal caster, plus 1 and -1 for a
                    // size-3 caster.
                    List<int> widthExpander = new List<int>();
                    
                    widthExpander.Add(0);
                    
                    if(user.size == 3)
                    {
                    	widthExpander.Add(1);
                    	widthExpander.Add(-1);
                    }
                   
                    MapContainer grids = MapContainer.GetInstance();
					
                    for(int dir = 0;dir < dirs.Count;dir ++)
                    {
						for(int i = 0;i < widthExpander.Count;i++)
                    	{
                    		// Get Start Pos First.
							Point tShotStart = userPos + widthExpander [i] * new Point(dirs[dir].Y,dirs[dir].X);         		

                    		for (int length = skilRange.Min; length <= skilRange.Max; length++)
                    		{
                    			Point target = tShotStart + dirs [dir] * (length);
                    		
                    			Grid targetGrid = grids.GetGrid (target);
                    			if (targetGrid == null)
                    			{           
                    			    break;
                    			}
			                    if (!targetGrid.CanPass && !skill.IgnoreGeoLimit)
			                    {
			                        break;
			                    }	
                    			targets.Add(target);
	                    	}
                    	}
                    }

                    // Each aim cell is expanded with the base skill's pattern; no switch skill is
                    // applied here.
                    for (int t = 0; t < targets.Count; t++)
                    {
						List<Point> pattern = GetSkillAOEPosition(skill,userPos,targets[t]);

						if (pattern == null)
						{
							continue;
						}
									
						List<Unit> targetInRange = null;
						for(int j = 0;j <pattern.Count;j++)
						{
							Unit tempU = SceneController.GetInstance().GetUnit(pattern[j]);
							if (tempU == null)
							   continue;
                            if (tempU == user && pattern[j] != userPos)
                                continue;

							if ( tempU.IsFriendly(user) && !Skill.UsageAlly (skill.usage) )
							{
								continue;
							}
										
							if ( !tempU.IsFriendly(user) && !Skill.UsageEnemy (skill.usage) )
							{
								continue;
							}
                            if (targetInRange == null)
                                targetInRange = new List<Unit>();
                            targetInRange.Add(tempU);
						}
                        if (targetInRange != null)
                        {
                            resultUnits.Add(targets[t],targetInRange);
                        }
                    }

		break;
		}
		// FlashAE has a single pattern around the caster, so the result holds at most one entry,
		// keyed by userPos.
		case Skill.AttackPattern.FlashAE:
		{
                List<Point> pattern = GetSkillAOEPosition(skill, userPos,userPos);
				List<Unit> targetInRange = null;
				Unit tempU;
				for(int i = 0;i < pattern.Count;i++)
				{
					if (pattern[i] == userPos)
					{
						tempU = user;
					}
					else
					{
						tempU = SceneController.GetInstance().GetUnit(pattern[i]);
					}	
					
					if (tempU == null)
					    continue;
		
					if (tempU == user && pattern[i] != userPos)
					    continue;
					
					if ( tempU.IsFriendly(user) && !Skill.UsageAlly (skill.usage) )
					{
						continue;
					}
					
					if ( !tempU.IsFriendly(user) && !Skill.UsageEnemy (skill.usage) )
					{
						continue;
					}
                    if (targetInRange == null)
                        targetInRange = new List<Unit>();
                    targetInRange.Add(tempU);
					// A self-moving FlashAE keeps only its first accepted unit.
					if (skill.SelfMove != 0)
					{
						break;
					}
				}
                if (targetInRange != null)
                {
                    resultUnits.Add(userPos,targetInRange);
                }
				break;
		}
		// Unlisted patterns are logged and give an empty map.
		default:
				Debug.LogError("!!!!!!!!!!!!!!!!!!!!");
        break;			
		}		
			
		return resultUnits;
    }

    /// <summary>
    /// True when a heal was planned. Heal-only slots are gathered, then active friendly units under
    /// 90% HP are tried from lowest HP ratio upward. For an ally, every free reachable cell and
    /// every heal slot and aim cell are scored as the probed value on friendly units minus that on
    /// others, and only choices that include that ally and net at least 0 count. The best such
    /// choice is written to moveTo, skillTarget and skillToUseIndex, and the search ends at the
    /// first ally that has one.
    /// </summary>
    public static bool ConditionShouldHeal(Unit ego)
    {
        int maxCheckIndex = -1;
        int idx = -1;
        List<int> healSlots = new List<int>();

        for (int i = 0; i < ego.Skills.Count; i++)
        {
            Skill skill = ego.Skills[i].skill;
            // A slot qualifies only when it heals and has no damage usage.
            if (!ego.CanSkillCast(skill.id) || !ego.Skills[i].IsAvailable || !AISkillUsageAllowed(ego, skill.id, i) || ego.SkillIsBanned(skill)
                || Skill.UsageDamage(skill.usage)	|| !Skill.UsageHeal(skill.usage))
            {
                continue;
            }
            healSlots.Add(i);
        }
        if (healSlots.Count == 0)
        {
            return false;
        }
        // The note is cleared only once heal slots exist, so from here a false result leaves an
        // empty plan.
        currentNote.Clear();
        List<Unit> healTarget = new List<Unit>();
        foreach (Unit u in SceneController.GetInstance().Units)
        {
            if (ego.IsFriendly(u) && u.gameObject.activeSelf == true)
            {
                // Allies at 90% HP or more are not healed; 85/100 qualifies and 90/100 does not.
                float hpRate = (float)(int)u.HP / (float)(int)u.MaxHP;
                if (hpRate < 0.90f)
                {
                    healTarget.Add(u);
                }
            }
        }
        if (healTarget.Count == 0)
        {
            return false;
        }
        // candidate is the same list as healTarget, so this sort also reorders healTarget for the
        // loop below.
        List<Unit> candidate = healTarget;
        candidate.Sort((a,b) => {
                float hpRate1 = (float)(int)a.HP / (float)(int)a.MaxHP;
                float hpRate2 = (float)(int)b.HP / (float)(int)b.MaxHP;
                return hpRate1.CompareTo(hpRate2);
								});
        SceneController.GetInstance().LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
        List<Grid> moveCells = null;
        SceneController.GetInstance().GetCellsOfState(ref moveCells, Grid.FXState.MoveCell);
        for (int p = 0; p < healTarget.Count; p++)
        {
            Point unitPos = healTarget[p].gridPos;
            bool inRange = false;
            int checkResult = -1;
            for (int c = 0; c < moveCells.Count; c++)
            {
                Point cellPos = moveCells[c].pos;
                Unit u = SceneController.GetInstance().GetUnit(cellPos);
                // Occupied cells are removed from the shared list while the first ally is scanned;
                // stepping c back keeps the next cell from being skipped.
                if (u != null && u != ego)
                {
                    moveCells.RemoveAt(c);
                    c--; continue;
                }
                for (int s = 0; s < healSlots.Count; s++)
                {
                    Skill cSkill = ego.Skills[healSlots[s]].skill;
                    int cSkillLV = ego.Skills[healSlots[s]].Lv;

                    // Aim cells and affected units for this heal slot from this stand cell.
                    Dictionary<Point,List<Unit>> units = GetUnitInSkillRange(ego, cellPos, cSkill);
                    
                    if (units != null && units.Count > 0)
                    {

				        foreach(KeyValuePair<Point,List<Unit>> kvp in units)
				        {
				            if(kvp.Value == null)
				            {
				                continue;
				            }
				            int tempResult = 0;
                    
                   		 	bool containsAllyTarget = false;
                    
				            for(int i = 0;i <kvp.Value.Count;i++) 
				            {
						        BattleLogic.BattleInfo damageInfo = null;
						
						        int resultValue = BattleLogic.ProbeResultValue(ego , cellPos, kvp.Value[i],kvp.Value[i].gridPos, cSkillLV, cSkill, true,  out damageInfo);
						
						
						        // Friendly units add their probed value and others subtract it, so
						        // a heal that also reaches an enemy is worth less.
						        if (kvp.Value[i].IsFriendly(ego))
						        {
						        	tempResult += resultValue;
						        }
						        else
						        {
						        	tempResult -= resultValue;
						        }
						        if (kvp.Value[i] == healTarget[p])
						        {
							        containsAllyTarget = true;
						        }
						        

				            }
				            // checkResult starts at -1, so a net value of 0 already qualifies;
				            // later choices must be strictly better.
				            if (containsAllyTarget && checkResult < tempResult)
				            {

				                inRange = true;
				                checkResult = tempResult;
				                currentNote.moveTo = cellPos;
				                currentNote.skillTarget = kvp.Key;
				                currentNote.skillToUseIndex = healSlots[s];
				            }
				        }
                    }

                }
            }
            // The first ally that can be reached ends the search, so a less injured ally is only
            // tried when a more injured one cannot be reached.
            if (inRange)
            {
                break;
            }
        }
        return currentNote.HasSkillTarget();
    }

    /// <summary>
    /// Criterion that also plans. It scores free reachable cells with every usable damage slot, as
    /// MoveTowardEnemyByDamage does, and sets moveTo to the best-gain cell when there is a target.
    /// It then runs AttackEnemyByDamage from that plan and reports whether a skill target resulted.
    /// There is no path fallback, so with nothing in reach the move is left as it was.
    /// </summary>
    public static bool EnemyInSightByDamage(Unit ego)
    {
        SceneController ctrl = SceneController.GetInstance();
        MapContainer mInstance = MapContainer.GetInstance();

        ctrl.TurnOffCells();
        ctrl.gameState.CurrentAction  = GameState.Actions.Move;
        
        bool isAOE = false;
        bool isReduceMelee = false;
        List<int> skillSerial = new List<int>();
        bool attackMelee = false;
        Point explodeRange = new Point(1, 1);

        for (int i = 0; i < ego.Skills.Count; i++)
        {
            Unit.EquipSkill skillE = ego.Skills[i];

            if (!ego.CanSkillCast(skillE.skill.id) || !skillE.IsAvailable || !AISkillUsageAllowed(ego, ego.Skills[i].skill.id ,i) 
                || !Skill.UsageDamage( skillE.skill.usage) )
            {
                continue;
            }

            if (skillE.skill.GetRange().Max == 1)
            {
                attackMelee = true;
            }
            skillSerial.Add(i);

        }

        if (skillSerial.Count == 0 || skillSerial.Count > ego.Skills.Count)
        {
            Debug.LogWarning("No usable attack skill");
            currentNote.ClearMove();
            return false;
        }

        List<Unit> targetUnitList = new List<Unit>();

        ctrl.LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
        List<Grid> moveCell = null;
        ctrl.GetCellsOfState(ref moveCell, Grid.FXState.MoveCell);
        // Cells where WillCollide reports a collision are removed from the candidates.
        moveCell.RemoveAll(
	           (g) => { return ctrl.WillCollide(g.pos, ego)>0; } );

        targetUnitList = ctrl.GetUnitsExcluFac(ego.GetFaction());

        if (targetUnitList.Count <= 0)
        {
            currentNote.ClearMove();
            Debug.LogWarning("No enemy");
            return false;
        }

        Comparison<Unit> compare = (a,b) => {
                float aHpRate = ((int)a.HP) / (float)((int)a.MaxHP);
                float bHpRate = ((int)b.HP) / (float)((int)b.MaxHP);
                if (Mathf.Abs(aHpRate - bHpRate) < 0.05f)
                {
                    return a.Deffence.CompareTo(b.Deffence);
                }
                return aHpRate.CompareTo(bHpRate);
                			};
        targetUnitList.Sort(compare);
        Grid selfCell = mInstance.GetGrid(ego.gridPos);  // get current cell

        Grid resultCell = selfCell;

        ctrl.TurnOffCells();

        int bestDefScore = int.MaxValue;

        int bestDmgScore = 0;
        int bestDmgIdx = -1;
        int bestSKillID = -1;
        for (int pos = 0; pos < moveCell.Count; pos++)
        {
            for (int skillSeq = 0; skillSeq < skillSerial.Count; skillSeq++)
            {
                List<Unit> effectedUnits = null;
                Skill skill =  ego.Skills[skillSerial [ skillSeq ]].skill ;
                int skillLV = ego.Skills[ skillSerial [ skillSeq ] ].Lv;

                explodeRange = skill.GetRange();

                isAOE = skill.IsAOE;
                isReduceMelee = skill.Pattern == Skill.AttackPattern.LineAE || skill.Pattern == Skill.AttackPattern.LineVAE;
                if (skill.Pattern == Skill.AttackPattern.BombAE)
                {
                    explodeRange.Y += skill.EffectedRange;
                }
                
                Grid testCell = moveCell[pos];

                float standH = MapContainer.GetInstance().GetGridHeight(testCell.pos);

                int myGain = 0;
                
                Dictionary<Point,List<Unit>> targetsInRange = GetUnitInSkillRange(ego,testCell.pos,skill);
                if (targetsInRange != null && targetsInRange.Count > 0)
                {
                    foreach(KeyValuePair<Point,List<Unit>> kvp in targetsInRange)
                    {
                        if(kvp.Value == null)
                        {
                            continue;
                        }
                        
                        if (skill.Pattern == Skill.AttackPattern.Circle)
                        {
                            foreach(Unit u in kvp.Value)
                            {
                                if (ego.IsFriendly(u))
                                {
                                    continue;
                                }
                                if (currentNote.weakestUnit == null)
                                {
                                    currentNote.weakestUnit = u;
                                    currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                }
                                else
                                {
                                    bool formerTarget = currentNote.IsTargetUnit(currentNote.weakestUnit);
                                    bool futureTarget = currentNote.IsTargetUnit(u);
                                    if (formerTarget != futureTarget)
                                    {
                                        if (futureTarget)
                                        {
                                            currentNote.weakestUnit = u;
                                            currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                        }
                                        continue;
                                    }
                                    float lastHpRatio = (currentNote.weakestUnit.HP / (float)currentNote.weakestUnit.MaxHP);
                                    float currentHpRatio = (u.HP / (float)u.MaxHP);
                                    if ((Mathf.Abs(lastHpRatio - currentHpRatio) <= 0.01 && currentNote.weakestUnit.Deffence > u.Deffence) ||
                                        (Mathf.Abs(lastHpRatio - currentHpRatio) > 0.01 && lastHpRatio > currentHpRatio))
                                    {
                                        currentNote.weakestUnit = u;
                                        currentNote.singleTargetSkillIndex = skillSerial[skillSeq];
                                    }
                                }
                            }
                        }
                            
                        
                        //read value in switch skill mode.
                        Skill switchSkill = Skill.GetSwitchSkill(skill,ego,testCell.pos,kvp.Key);

                        
                        myGain = CalculateSkillDamageScore(ego, testCell.pos, skillLV, switchSkill, kvp.Value);                 
                        

                        // The last cell reaching the best gain wins ties.
                        if (myGain >= bestDmgScore)
                        {
                            bestDmgScore = myGain;
                            bestDmgIdx = pos;
                        }
                    }
                }

            }
        }



        ctrl.TurnOffCells();

		
        bool notTarget = bestDmgScore<= 0 && currentNote.weakestUnit == null;
        // moveTo is only replaced when a target was found; otherwise AttackEnemyByDamage evaluates
        // from the existing moveTo or the current cell.
        if (notTarget == false && bestDmgIdx >= 0 && bestDmgIdx < moveCell.Count)
        {
            currentNote.moveTo = moveCell[bestDmgIdx].pos;
        }
        AttackEnemyByDamage(ego);
        return currentNote.HasSkillTarget();
    }

    /// <summary>
    /// Criterion that also plans, using one representative damage skill. It moves to the reachable
    /// cell whose lit skill range covers the best-ranked opponent, or for AOE skills the most
    /// opponents, then runs AttackEnemyByDamage and reports whether a skill target resulted.
    /// </summary>
    public static bool EnemyInSight(Unit ego)
    {
        SceneController ctrl = SceneController.GetInstance();
        MapContainer mInstance = MapContainer.GetInstance();

        ctrl.TurnOffCells();
        ctrl.gameState.CurrentAction  = GameState.Actions.Move;
        
        bool isAOE = false;
        int skillIdx = -1;

        bool attackMelee = false;
        
        Point explodeRange = new Point(1, 1);

        for (int i = 0; i < ego.Skills.Count; i++)
        {
            Unit.EquipSkill skillE = ego.Skills[i];

            if (!ego.CanSkillCast(skillE.skill.id) || !skillE.IsAvailable || !AISkillUsageAllowed(ego, ego.Skills[i].skill.id ,i)
                || !Skill.UsageDamage( skillE.skill.usage) )
            {
                continue;
            }

            if (skillE.skill.GetRange().Max == 1)
            {
                attackMelee = true;
            }
            
            // The first usable slot is taken, then replaced by any later one that ignores
            // geography or is AOE.
            if (skillIdx == -1 || skillE.skill.IgnoreGeoLimit ||  skillE.skill.IsAOE)
            {
            	skillIdx = i;
               explodeRange = skillE.skill.GetRange();

            }
            // A slot that both ignores geography and is AOE ends the search at once.
            if(skillE.skill.IgnoreGeoLimit && skillE.skill.IsAOE)
            	break;
        }
        
        if (skillIdx < 0 || skillIdx >= ego.Skills.Count )
        {
            Debug.LogWarning("No usable attack skill");
            currentNote.ClearMove();
            return false;
        }
        // The note is cleared only once a usable skill exists, so the plan built below starts
        // empty.
        currentNote.Clear();        
        List<Unit> targetUnitList = new List<Unit>();
		
        
        ctrl.LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
        List<Grid> moveCell = null;
        ctrl.GetCellsOfState(ref moveCell, Grid.FXState.MoveCell);
       
        // Cells held by other units are removed; the unit's own cell stays.
        moveCell.RemoveAll((g) => {
                Unit u = ctrl.GetUnit(g.pos);
                return u != null && u != ego;
            }   );

        targetUnitList = ctrl.GetUnitsExcluFac(ego.GetFaction());

        if (targetUnitList.Count <= 0)
        {
            currentNote.ClearMove();
            Debug.LogWarning("No enemy");
            return false;
        }

        Comparison<Unit> compare = (a,b) => 
            {
                float aHpRate = ((int)a.HP) / (float)( (int)a.MaxHP);
                float bHpRate = ((int)b.HP) / (float)( (int)b.MaxHP);
                if (Mathf.Abs(aHpRate - bHpRate) < 0.05f)
                {
                    return a.Deffence.CompareTo(b.Deffence);
                }                
                return aHpRate.CompareTo(bHpRate);
            };
        // Weakest-first ordering used by the rank score below.
        targetUnitList.Sort(compare);
        Grid selfCell = mInstance.GetGrid(ego.gridPos);  // get current cell

        Grid resultCell = selfCell;
        
        ctrl.TurnOffCells();
        int bestScore = 0;

        
        int bestDmgIdx = -1;
        List<Grid> unitCells= null;

        Skill skill = ego.Skills[skillIdx].skill;

        isAOE = skill.IsAOE;
        // BombAE widens explodeRange.Y by its blast radius before it is used as the lit range.
        if (skill.Pattern == Skill.AttackPattern.BombAE)
        {
            explodeRange.Y += skill.EffectedRange;
        }



        for (int pos = 0; pos < moveCell.Count; pos++)
        {
            Grid testCell = moveCell[pos];
	           Unit tempU = null;
	           ctrl.TurnOffCells();
	            // Each candidate cell lights the skill's range around itself and collects those
	            // cells.
	            ctrl.LightUpCells(testCell.pos, explodeRange, (GameState.Turn)ego.Team, skill.GetOptionFlag(), Grid.FXState.SkillCell);
	            ctrl.GetCellsOfState(ref unitCells, Grid.FXState.SkillCell);  	
            	
            	
                                
            int score = 0;
            unitCells.ForEach(
            	(g) =>
            	{
            		tempU = ctrl.GetUnit(g.pos);
            		if(tempU == null) return;
            		if (ego.IsFriendly(tempU)) return;
            		// AOE skills score one point per lit cell holding a non-friendly unit.
            		if (isAOE)
            		{
	            		score ++;
	            	}
            		else
            		{
            			
            			int idx = targetUnitList.FindIndex(
				                    (tempU2) => {
				                        return tempU == tempU2;
				                    }
								);
            			// Single-target skills score by rank: with 5 opponents, the one at index 1
            			// in the weakest-first list scores 5 - 1 = 4, and the cell keeps its best
            			// rank.
            			if (score < targetUnitList.Count - idx)
            			{
            				score = targetUnitList.Count - idx;
			            	}
	            	}
            	return;
            	}
            );
            
            // bestScore starts at 0 and the test is strict, so cells reaching no opponent never
            // become the destination.
            if (score > bestScore )
            {
               bestDmgIdx = pos;
               bestScore = score;
            }
        }               

        ctrl.TurnOffCells();

        if (bestDmgIdx >= 0 && bestDmgIdx < moveCell.Count)
        {
            currentNote.moveTo = moveCell[bestDmgIdx].pos;
		}
		
        // The skill is chosen from the planned destination, or from the current cell when no
        // destination was set.
        AttackEnemyByDamage(ego);
        return currentNote.HasSkillTarget();
    }

    /// <summary>
    /// Rerolls aiType only for units flagged random, to a value in 0..6.
    /// </summary>
    public static void AIRandom(Unit ego)
    {
        if (!ego.GetAIRandom())	return;
        ego.aiType = (AI.AIType)UnityEngine.Random.Range(0,AITypeCount);
    }

    /// <summary>
    /// Plans a song: takes the first song slot, checks it is usable, and skips when a friendly
    /// singer is already performing. Its target is the first globally lit cell holding any unit.
    /// skillToUseIndex is written before the target search, and ClearSkill undoes it when no unit
    /// is found.
    /// </summary>
    public static void StartSinging(Unit ego)
    {
        List<Unit.EquipSkill> skills = ego.Skills;
        int idx = skills.FindIndex((es) => {
                return es.skill.IsSong;
            });
        if (idx < 0) return;
        if (!ego.CanSkillCast(ego.Skills[idx].skill.id) || !ego.Skills[idx].IsAvailable
            || !AISkillUsageAllowed(ego, ego.Skills[idx].skill.id, idx) || ego.SkillIsBanned(ego.Skills[idx].skill))
        {
            return;
        }
        SceneController ctrl = SceneController.GetInstance();
        // A song already running from a non-friendly singer does not prevent this one.
        if (ctrl.AliveTactics.isSinging)
        {
            Unit newSng = ctrl.AliveTactics.UseUnit;
            if (newSng != null && ego.IsFriendly(newSng))
            {
                return;
            }
        }
        List<Grid> skillCell = null;
        Skill skill = ego.Skills[idx].skill;
        currentNote.skillToUseIndex = idx;

        // Song targets come from the whole map, lit according to the skill's usage.
        ctrl.LightUpGlobalCells(skill.usage, ego, Grid.FXState.SkillCell);
        ctrl.GetCellsOfState(ref skillCell, Grid.FXState.SkillCell);
        // The first lit cell with any unit on it becomes the target; friendliness is not checked
        // here.
        Grid targetGrid = skillCell.Find(
            (g) => {
                return ctrl.GetUnit(g.pos) != null;
            }
        );
        if (targetGrid == null)
        {
            currentNote.ClearSkill();
            return;
        }
        currentNote.skillTarget = targetGrid.pos;
    }

    /// <summary>
    /// Goal-driven move and attack for Driven units, using the note's targetCells and targetUnits.
    /// Candidate cells are the target cells plus free valid cells within attack range of each
    /// active target unit. For every candidate with an A* path the reachable cells are scored, and
    /// bestPathScore restarts for each candidate, so the last candidate with a path sets
    /// chosenDestination. Without one, the cell closest to the nearest goal by walking path length
    /// is used. A skill is then chosen from the destination, preferring hits on goal units, then on
    /// units along the flight path to the nearest goal, then anything.
    /// </summary>
    public static void MoveTowardGoalVer222(Unit ego)
    {
        // A unit with no goals keeps its existing plan.
        if (currentNote.targetCells.Count == 0 && currentNote.targetUnits.Count == 0)
        {
            return;
        }

        currentNote.ClearMove();

        bool useLine = false;
            int maxAtkRange = -1;
            int minAtkRange = 9999;
            // The attack range band comes from usable non-line damage skills; with Range 2 and 4
            // available the band is 2..4.
            for (int i = 0; i < ego.Skills.Count; i++)
            {
                Skill skill = ego.Skills[i].skill;
                if (!ego.CanSkillCast(skill.id) || !ego.Skills[i].IsAvailable
                    || !AISkillUsageAllowed(ego, ego.Skills[i].skill.id, i) || ego.SkillIsBanned(skill)
                    || skill.Pattern == Skill.AttackPattern.LineAE ||skill.Pattern == Skill.AttackPattern.LineVAE || !Skill.UsageDamage (skill.usage))
                {
                    continue;
                }
                minAtkRange = Mathf.Min(skill.Range, minAtkRange);
                maxAtkRange = Mathf.Max(skill.Range, maxAtkRange);
            }
            // With no such skill, a usable line skill supplies an exact range and restricts
            // candidates to cells in line with the target.
            if (minAtkRange >= 9999)
            {
                Unit.EquipSkill lineSkill = null;
                int lineIdx = ego.Skills.FindIndex(
                    (eqsk) =>
                    {
                        return eqsk.skill.Pattern == Skill.AttackPattern.LineAE || eqsk.skill.Pattern == Skill.AttackPattern.LineVAE;
                    }
                );
                if (lineIdx >= 0)
                {
                    lineSkill = ego.Skills[lineIdx];
                }
                if (lineSkill != null && lineSkill.IsAvailable
                     && AISkillUsageAllowed(ego, lineSkill.skill.id, lineIdx) 
                        && !ego.SkillIsBanned(lineSkill.skill) && Skill.UsageDamage(lineSkill.skill.usage))
                {
                    useLine = true;
                    minAtkRange = lineSkill.skill.Range;
                    maxAtkRange = lineSkill.skill.Range;

                }
            }
            

        SceneController ctrl = SceneController.GetInstance();
        ctrl.gameState.CurrentAction = GameState.Actions.Move;

        if (currentNote.targetUnits.Count > 0)
        {
            List<Unit> targets = currentNote.targetUnits;
            // The note's own targetUnits list is reordered by ascending HP, which also orders the
            // candidates and goals built below.
            targets.Sort((a, b) =>
                {
                    int aHp = (int)a.HP;
                    int bHp = (int)b.HP;
                    return aHp.CompareTo(bHp);
                });
        }

        List<Point> iters = new List<Point>(currentNote.targetCells);
        int priorCount = iters.Count;
        if (currentNote.targetUnits.Count != 0)
        {
            for (int unitIdx = 0; unitIdx < currentNote.targetUnits.Count; unitIdx++)
            {
                if (currentNote.targetUnits[unitIdx].gameObject.activeSelf == false)
                {
                    continue;
                }
                Point unitPos = currentNote.targetUnits[unitIdx].gridPos;
                // Positions between the band's minimum and maximum distance around the target
                // unit; invalid or occupied ones are dropped next.
                List<Point> tempCand = EnemyAI.GetRawPosInRange(unitPos, maxAtkRange, minAtkRange);
                if (tempCand != null)
                {
                    foreach (Point p in tempCand)
                    {
                        if (!MapContainer.GetInstance().IsValidGridPos(p)) continue;
                        if (SceneController.GetInstance().GetUnit(p) != null) continue;
                        // Line skills keep only cells sharing a row or column with the target.
                        if (useLine && p.X != unitPos.X && p.Y != unitPos.Y) continue;
                        iters.Add(p);
                    }
                }
            }
        }
        SpatialAStar<Grid,Grid> aStar = new SpatialAStar<Grid, Grid>(MapContainer.GetInstance().Grids);
        SceneController.GetInstance().LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
        List<Grid> moveCell = null;
        SceneController.GetInstance().GetCellsOfState(ref moveCell, Grid.FXState.MoveCell);
        // The current cell is put first among the move cells, so staying in place is always an
        // option.
        moveCell.Insert(0, MapContainer.GetInstance().Grids[ego.gridPos.X, ego.gridPos.Y]);

        // Sentinel checked with IsValid below to tell whether any destination was found.
        Point chosenDestination = new Point(-Int32.MaxValue, -Int32.MaxValue);
        for (int candIdx = 0; candIdx < iters.Count; candIdx++)
        {
            Point candidate = iters[candIdx];
            LinkedList<Grid> path = aStar.Search(ego.gridPos, candidate, null);
            if (path == null)
            {
                continue;
            }

            int bestPathScore = 9999;
            foreach (Grid dest in moveCell)
            {
                Unit u = SceneController.GetInstance().GetUnit(dest.pos);
                if (u != null && u != ego)
                {
                    continue;
                }
                int score = EnemyAI.CalculateScoreAdvPath(dest.pos, path, 0);
                if (score < bestPathScore)
                {
                    bestPathScore = score;
                    chosenDestination = new Point(dest.pos);
                }
            }
        }
        aStar = new SpatialAStar<Grid, Grid>(MapContainer.GetInstance().Grids);
        // Goals are the target cells plus the positions of active target units; each gets a
        // walking path and a flight path, and the list is sorted by walking path length with
        // unreachable goals last.
        List<PredictCandidate> finalDest = new List<PredictCandidate>();
        for (int idx = 0; idx < currentNote.targetCells.Count; idx++)
        {
            finalDest.Add( new PredictCandidate{candidate = currentNote.targetCells[idx]} );
        }
        for (int uIdx = 0; uIdx < currentNote.targetUnits.Count; uIdx++)
        {
            if (currentNote.targetUnits[uIdx].gameObject.activeSelf == false)
            {
                continue;
            }
            finalDest.Add( new PredictCandidate{candidate = currentNote.targetUnits[uIdx].gridPos} );
        }
        
        for (int foundIdx = 0; foundIdx < finalDest.Count; foundIdx++)
        {
            finalDest[foundIdx].path = aStar.Search(ego.gridPos, finalDest[foundIdx].candidate, null, ego);
            finalDest[foundIdx].flyPath = aStar.Search(ego.gridPos, finalDest[foundIdx].candidate, null);
        }

        finalDest.Sort(
            (a, b) =>
            {
                int aLen = a.path == null ? int.MaxValue : a.path.Count;
                int bLen = b.path == null ? int.MaxValue : b.path.Count;
                return aLen.CompareTo(bLen);
            }
        );
        // When no candidate produced a destination, the free move cell scoring best against the
        // nearest goal is chosen.
        if (!chosenDestination.IsValid())
        {
            if (currentNote.targetUnits.Count != 0 || currentNote.targetCells.Count != 0)
            {
                int bestScore = 9999;
                foreach (Grid dest in moveCell)
                {
                    Unit u = SceneController.GetInstance().GetUnit(dest.pos);
                    if (u != null && u != ego)
                    {
                        continue;
                    }
                    int score = EnemyAI.CalculateScoreAdv(dest.pos, finalDest[0].candidate, 0);
                    if (score < bestScore)
                    {
                        chosenDestination = dest.pos;
                        bestScore = score;
                    }
                }
            }
        }

        // Assign copies the point into the note's moveTo.
        currentNote.moveTo.Assign(chosenDestination);

        // below is: check if after move is it ok to use attack without combo? 

        Point bestWithComboTarg = new Point(-Int32.MaxValue, -Int32.MaxValue);
        int bestWithComboIdx = -1;
        
        Point bestWithLinesTarg = new Point(-Int32.MaxValue, -Int32.MaxValue);
        int bestWithLinesIdx = -1;
        
        Point bestNoComboTarg = new Point(-Int32.MaxValue, -Int32.MaxValue);
        int bestNoComboIdx = -1;
        
        List<int> skillSerial = new List<int>();
        // Damage skills that also heal are excluded from the attack choice.
        for(int i = 0;i < ego.Skills.Count;i++)
        {
            Skill skill = ego.Skills[i].skill;
            if (!ego.CanSkillCast(skill.id) || !ego.Skills[i].IsAvailable
                || !AISkillUsageAllowed(ego, ego.Skills[i].skill.id, i) || ego.SkillIsBanned(skill)
                || !Skill.UsageDamage (skill.usage)  || Skill.UsageHeal (skill.usage))
            {
                continue;
            }
            skillSerial.Add(i);

        }
        if (skillSerial.Count <= 0)
        {
            return;
		}
		int bestWithComboValue = 0 ;
		int bestWithLinesValue = 0 ;
		int noComboValue = 0;
        for (int skillSeq = 0; skillSeq < skillSerial.Count; skillSeq++)
        {
            List<Unit> effectedUnits = null;
            Skill skill =  ego.Skills[skillSerial[skillSeq]].skill ;
            int skillLV = ego.Skills[ skillSerial [ skillSeq ] ].Lv;

            // Aim cells and affected units as seen from the chosen destination.
            Dictionary<Point,List<Unit>> effects = GetUnitInSkillRange(ego,chosenDestination,skill);
            
            if (effects == null || effects.Count <= 0)
                continue;
            foreach(KeyValuePair<Point,List<Unit>> kvp in effects)
            {
                if(kvp.Value == null)
                {
                    continue;
                }
                int comboCount = 0;

                for (int p = 0; p < finalDest.Count; p++)
                {
                    if (skillLV <= comboCount && ego.size == 1 && p >= iters.Count)
                    {
                        break;
                    }
                    for(int eff = 0;eff < kvp.Value.Count;eff ++)
                    {
                        // A hit on a non-friendly unit standing on a goal position counts as a
                        // goal hit, bounded by the skill level unless the level is 0 or less.
                        if (kvp.Value[eff].gridPos == finalDest[p].candidate && !kvp.Value[eff].IsFriendly(ego) 
                            && (comboCount < skillLV || skillLV <= 0)
                            && comboCount>=bestWithComboValue)
                        {
                       	 	if (comboCount == bestWithComboValue && bestWithComboIdx == GetStrongerSkillIdx(ego,bestWithComboIdx,skillSerial[skillSeq]))
                            	break;
                            bestWithComboTarg = kvp.Key;          // where to use skill
                            bestWithComboIdx = skillSerial[skillSeq]; // which skill (Range)
                            bestWithComboValue = comboCount;         // high = more %, low = less %
                        }
                    }
                    // The nearest goal's flight path is walked node by node, and any non-friendly
                    // affected unit standing on it counts as a line hit.
                    if (finalDest.Count <= 0 || finalDest[0].flyPath == null)
                        continue;
                    var node = finalDest[0].flyPath.First;
                    for(int idx = 0;idx < finalDest[0].flyPath.Count;idx ++)
                    {
                        for(int eff = 0;eff < kvp.Value.Count;eff ++)
                        {

                            if (kvp.Value[eff].gridPos == node.Value.pos && !kvp.Value[eff].IsFriendly(ego)&& (comboCount < skillLV || skillLV <= 0)
                                && comboCount>=bestWithLinesValue)
                        	{
                       		 	if (comboCount == bestWithLinesValue && bestWithLinesIdx == GetStrongerSkillIdx(ego,bestWithLinesIdx,skillSerial[skillSeq]))
                            		break;
                                bestWithLinesTarg = kvp.Key;          // where to use skill
                                bestWithLinesIdx = skillSerial[skillSeq]; // which skill (Range)
                                bestWithLinesValue = comboCount;         // high = more %, low = less %
                            }
                        }
                        node = node.Next;
                    }                    
                }
                
                // Every aim cell with affected units is a fallback choice; equal values keep the
                // current slot when it is stronger.
                if (comboCount >= noComboValue)
                {
            	 	if (comboCount == noComboValue && bestNoComboIdx == GetStrongerSkillIdx(ego,bestNoComboIdx,skillSerial[skillSeq]))
                        continue;
                    noComboValue = comboCount;
                    bestNoComboTarg = kvp.Key;           // destination to use skill
                    bestNoComboIdx = skillSerial[skillSeq]; // good skill to kill target
                }
            }
        }
		// Goal hits are preferred, then flight-path hits, then the fallback choice.
		if(bestWithComboValue > 0)
		{
                currentNote.skillTarget = bestWithComboTarg;
                currentNote.skillToUseIndex = bestWithComboIdx;
        }
        else if (bestWithLinesValue > 0)
        {
                currentNote.skillTarget = bestWithLinesTarg;
                currentNote.skillToUseIndex = bestWithLinesIdx;
        }
        else
        {
                currentNote.skillTarget = bestNoComboTarg;
                currentNote.skillToUseIndex = bestNoComboIdx;
        }
    }
    
    
    /// <summary>
    /// Goal-driven move and attack, like MoveTowardGoalVer222, with three differences. Each
    /// candidate with a path first becomes the destination itself before the reachable cells are
    /// scored, so a found path always yields a valid destination. The fallback scores against
    /// iters[0] and needs at least one candidate. The attack choice excludes line skills and keeps
    /// the last aim cell of the last skill that affects anyone.
    /// </summary>
    public static void MoveTowardGoal(Unit ego)
    {
        // A unit with no goals keeps its existing plan.
        if (currentNote.targetCells.Count == 0 && currentNote.targetUnits.Count == 0)
        {
            return;
        }

        currentNote.ClearMove();

        bool useLine = false;
            int maxAtkRange = -1;
            int minAtkRange = 9999;
            // Same attack range band as in MoveTowardGoalVer222, with a line-skill fallback when
            // no non-line damage skill is usable.
            for (int i = 0; i < ego.Skills.Count; i++)
            {
                Skill skill = ego.Skills[i].skill;
                if (!ego.CanSkillCast(skill.id) || !ego.Skills[i].IsAvailable
                    || !AISkillUsageAllowed(ego, ego.Skills[i].skill.id, i) || ego.SkillIsBanned(skill) 
                    || skill.Pattern == Skill.AttackPattern.LineAE ||skill.Pattern == Skill.AttackPattern.LineVAE || !Skill.UsageDamage(skill.usage))
                {
                    continue;
                }
                minAtkRange = Mathf.Min(skill.Range, minAtkRange);
                maxAtkRange = Mathf.Max(skill.Range, maxAtkRange);
            }
            if (minAtkRange >= 9999)
            {
                Unit.EquipSkill lineSkill = null;
                int lineIdx = ego.Skills.FindIndex(
                    (eqsk) =>
                    {
                        return eqsk.skill.Pattern == Skill.AttackPattern.LineAE || eqsk.skill.Pattern == Skill.AttackPattern.LineVAE;
                    }
                );
                if (lineIdx >= 0)
                {
                    lineSkill = ego.Skills[lineIdx];
                }
                if (lineSkill != null && lineSkill.IsAvailable
                     && AISkillUsageAllowed(ego, lineSkill.skill.id, lineIdx) 
                        && !ego.SkillIsBanned(lineSkill.skill) && Skill.UsageDamage(lineSkill.skill.usage))
                {
                    useLine = true;
                    minAtkRange = lineSkill.skill.Range;
                    maxAtkRange = lineSkill.skill.Range;

                }
            }
            

        SceneController ctrl = SceneController.GetInstance();
        ctrl.gameState.CurrentAction = GameState.Actions.Move;

        if (currentNote.targetUnits.Count > 0)
        {
            List<Unit> targets = currentNote.targetUnits;
            targets.Sort((a, b) =>
                {
                    int aHp = (int)a.HP;
                    int bHp = (int)b.HP;
                    return aHp.CompareTo(bHp);
                });
        }

        // Target cells come first, followed by cells within range of each active target unit.
        List<Point> iters = new List<Point>(currentNote.targetCells);
        int priorCount = iters.Count;
        if (currentNote.targetUnits.Count != 0)
        {
            for (int unitIdx = 0; unitIdx < currentNote.targetUnits.Count; unitIdx++)
            {
                if (currentNote.targetUnits[unitIdx].gameObject.activeSelf == false)
                {
                    continue;
                }
                Point unitPos = currentNote.targetUnits[unitIdx].gridPos;
                List<Point> tempCand = EnemyAI.GetRawPosInRange(unitPos, maxAtkRange, minAtkRange);
                if (tempCand != null)
                {
                    foreach (Point p in tempCand)
                    {
                        if (!MapContainer.GetInstance().IsValidGridPos(p)) continue;
                        if (SceneController.GetInstance().GetUnit(p) != null) continue;
                        if (useLine && p.X != unitPos.X && p.Y != unitPos.Y) continue;
                        iters.Add(p);
                    }
                }
            }
        }
        SpatialAStar<Grid, Grid> aStar = new SpatialAStar<Grid, Grid>(MapContainer.GetInstance().Grids);
        SceneController.GetInstance().LightUpCells(ego.gridPos, new Point(0, ego.MOV), (GameState.Turn)ego.Team, ego.GetMoveOptionFlag(), Grid.FXState.MoveCell);
        List<Grid> moveCell = null;
        SceneController.GetInstance().GetCellsOfState(ref moveCell, Grid.FXState.MoveCell);
        moveCell.Insert(0, MapContainer.GetInstance().Grids[ego.gridPos.X, ego.gridPos.Y]);

        Point chosenDestination = new Point(-Int32.MaxValue, -Int32.MaxValue);
        for (int candIdx = 0; candIdx < iters.Count; candIdx++)
        {
            Point candidate = iters[candIdx];
            LinkedList<Grid> path = aStar.Search(ego.gridPos, candidate, null);
            if (path == null)
            {
                continue;
            }
            // The candidate is kept as the destination even when no move cell scores under 9999
            // for it.
            chosenDestination = candidate;
            int bestPathScore = 9999;
            foreach (Grid dest in moveCell)
            {
                Unit u = SceneController.GetInstance().GetUnit(dest.pos);
                if (u != null && u != ego)
                {
                    continue;
                }
                int score = EnemyAI.CalculateScoreAdvPath(dest.pos, path, 0);
                if (score < bestPathScore)
                {
                    bestPathScore = score;
                    chosenDestination = new Point(dest.pos);
                }
            }
        }

        // Only when no candidate had a path does the score fallback run.
        if (!chosenDestination.IsValid())
        {
            if ((currentNote.targetUnits.Count != 0 || currentNote.targetCells.Count != 0) && iters.Count > 0)
            {
					int bestScore = 9999;
                foreach (Grid dest in moveCell)
                {
                    Unit u = SceneController.GetInstance().GetUnit(dest.pos);
                    if (u != null && u != ego)
                    {
                        continue;
                    }
                    int score = EnemyAI.CalculateScoreAdv(dest.pos, iters[0], 0);
                    if (score < bestScore)
                    {
                        chosenDestination = dest.pos;
                        bestScore = score;
                    }
                }
            }
        }

        // The chosen destination is copied into the note even if it is still the invalid sentinel.
        currentNote.moveTo.Assign(chosenDestination);

        // below is: check if after move is it ok to use attack without combo? 

        Point bestNoComboTarg = new Point(-Int32.MaxValue, -Int32.MaxValue);
        int bestNoComboIdx = -1;

        List<int> skillSerial = new List<int>();
        for(int i = 0;i < ego.Skills.Count;i++)
        {
            Skill skill = ego.Skills[i].skill;
            if (!ego.CanSkillCast(skill.id) || !ego.Skills[i].IsAvailable
                || !AISkillUsageAllowed(ego, ego.Skills[i].skill.id, i) || ego.SkillIsBanned(skill)
                || skill.Pattern == Skill.AttackPattern.LineAE ||skill.Pattern == Skill.AttackPattern.LineVAE || !Skill.UsageDamage (skill.usage))
            {
                continue;
            }
            skillSerial.Add(i);

        }
        if (skillSerial.Count <= 0)
        {
            return;
		}
		int noComboValue = 0;
        // comboCount and noComboValue are both 0 here, so every aim cell passes the test and the
        // last one seen is kept.
        for (int skillSeq = 0; skillSeq < skillSerial.Count; skillSeq++)
        {
            Skill skill =  ego.Skills[skillSerial[skillSeq]].skill ;
            Dictionary<Point,List<Unit>> effects = GetUnitInSkillRange(ego,chosenDestination,skill);
            
            if (effects == null || effects.Count <= 0)
                continue;
                
            foreach(KeyValuePair<Point,List<Unit>> kvp in effects)
            {
                if(kvp.Value == null)
                {
                    continue;
                }
                int comboCount = 0;

                if (comboCount >= noComboValue)
                {

                    noComboValue = comboCount;
                    bestNoComboTarg = kvp.Key;           // destination to use skill
                    bestNoComboIdx = skillSerial[skillSeq]; // good skill to kill target
                }
            }
        }
        
		// The skill target and slot may still be the sentinel and -1 when no skill affected
		// anyone.
		currentNote.skillTarget = bestNoComboTarg;
        currentNote.skillToUseIndex = bestNoComboIdx;
 
    }

    /// <summary>
    /// Builds the behaviour tree and stores it in TestAI. It first ensures currentNote and its two
    /// lists exist, then clears the targets of the enemy, ally and neutral notes, so SetupAITargets
    /// has to run afterwards. The root sends units with no skills to the random leaf; otherwise the
    /// aiType tests are chained through their false branches: SkillByHPRate, Passive, the healer
    /// types, Aggresive, Driven, EscapeCombo and ForAutoPlay. Anything else ends at the random
    /// leaf.
    /// </summary>
    public static void SetupAIs()
    {
        DecisionTree testAI = new DecisionTree();

        // The note pointer is created only when missing; an existing note and its targets are
        // kept.
        if (AI.currentNote == null)
        {
            AI.currentNote = new AINoteToSelf();
        }
        if (AI.currentNote.targetUnits == null)
        {
            AI.currentNote.targetUnits = new List<Unit>();
        }
        if (AI.currentNote.targetCells == null)
        {
            AI.currentNote.targetCells = new List<Point>();
        }


        // Every criterion takes the acting unit and returns the branch to follow.
        EvaluationDelegate conditionEndIfNoSkill = (ego) => {
                return ego.Skills.Count == 0;
            };
        EvaluationDelegate conditionIsRandom = (ego) => {
            return ego.GetAIRandom();
            };
        EvaluationDelegate conditionIsAggresive = (ego) => {
                return ego.aiType == AI.AIType.Aggresive;
                };
        EvaluationDelegate conditionIsPassive = (ego) => {
                return ego.aiType == AI.AIType.Passive;
                };
        EvaluationDelegate conditionIsDriven = (ego) => {
                return ego.aiType == AI.AIType.Driven;
                };
        EvaluationDelegate conditionIsEscapeCombo = (ego) => {
                return ego.aiType == AI.AIType.EscapeCombo;
                };
        EvaluationDelegate conditionIsSkillByHpRate = (ego) => {
                return ego.aiType == AI.AIType.SkillByHPRate;
                };
        EvaluationDelegate conditionIsHealer = (ego) => {
            return ego.aiType == AI.AIType.HealerAttack || ego.aiType == AI.AIType.HealerDefense;
                };
        EvaluationDelegate conditionIsHealerDefense = (ego) => {
                return ego.aiType == AI.AIType.HealerDefense;
                };
        EvaluationDelegate conditionIsForAutoPlay = (ego) => {
                return ego.aiType == AI.AIType.ForAutoPlay;
                };
        // Quest targets are wiped here, so targets added before SetupAIs is called are lost.
        enemyNote.targetUnits.Clear();
        enemyNote.targetCells.Clear();

        allyNote.targetUnits.Clear();
        allyNote.targetCells.Clear();

        neutralNote.targetUnits.Clear();
        neutralNote.targetCells.Clear();


        // --------------- Leaf nodes ----------------
        // |---default (No available skill to use)
        DecisionTreeNode availableRandom = new DecisionTreeNode();
        // Shared end node that most branches reach last; for units flagged random it rerolls
        // aiType through AIRandom.
        availableRandom.criterion = conditionIsRandom;
        availableRandom.action = AIRandom;
        availableRandom.debugComment = "aiRandom"; 

        DecisionTreeNode intentionAggresive = new DecisionTreeNode();
        intentionAggresive.criterion = conditionIsAggresive;
        intentionAggresive.debugComment = "conditionIsAggresive";
        
        DecisionTreeNode intentionHp = new DecisionTreeNode();
        intentionHp.criterion = conditionIsSkillByHpRate;
        intentionHp.debugComment = "conditionIsSkillByHpRate";

        //|--intentionForAutobattle
        DecisionTreeNode intentionForAutobattle = new DecisionTreeNode();
        intentionForAutobattle.criterion = conditionIsForAutoPlay;
        intentionForAutobattle.debugComment = "conditionIsForAutoPlay";
        
        //  summon rule
        DecisionTreeNode summonF = new DecisionTreeNode();
        summonF.criterion = ConditionShouldSummon;
        summonF.debugComment = "ConditionShouldSummon";
        // Passive chain: summon when possible, else plan an attack with EnemyInSightByDamage, and
        // when that finds nothing, try a song.
        DecisionTreeNode act = new DecisionTreeNode();
        act.criterion = (a)=> {return true;};
        act.action = SummonMinion;
        act.debugComment = "SummonMinion";
        summonF.SetNode(act, true);
        act.SetNode(availableRandom, true);
        
        act = new DecisionTreeNode();
        act.criterion = EnemyInSightByDamage;
        act.debugComment = "EnemyInSightByDamage";
        summonF.SetNode(act, false);
        act.SetNode(availableRandom, true);
        
        DecisionTreeNode singE = new DecisionTreeNode();
        singE.criterion = (a)=>{return true;};
        singE.action = StartSinging;
        singE.debugComment = "StartSinging";
        
        act.SetNode(singE,false);
        singE.SetNode(availableRandom,true);

        //  | --untargetedMC (summon, otherwise move toward enemy by damage)
        DecisionTreeNode untargetedMC = new DecisionTreeNode();
        // Aggresive and healer-attack branch: this node's action plans a move toward enemies, and
        // its criterion then chooses between summoning and attacking from that plan.
        untargetedMC.criterion = ConditionShouldSummon;
        untargetedMC.action = MoveTowardEnemyByDamage;
        untargetedMC.debugComment = "MoveTowardEnemyByDamage";

        act = new DecisionTreeNode();
        act.criterion = (a)=>{return true;};
        act.action = AttackEnemyByDamage;
        act.debugComment = "AttackEnemyByDamage";
        untargetedMC.SetNode(act, false);
        act.SetNode(availableRandom, true);        

        act = new DecisionTreeNode();
        act.criterion = (a)=>{return true;};
        act.action = SummonMinion;
        act.debugComment = "SummonMinion";
        
        untargetedMC.SetNode(act, true);
        act.SetNode(availableRandom, true);  

        //  | --untargetedM (enemy in sight, else summon, heal or move)
        DecisionTreeNode untargetedM = new DecisionTreeNode();

        // ForAutoPlay chain: attack if an enemy can be hit, else summon, else heal, else plan a
        // move toward enemies.
        untargetedM.criterion = EnemyInSightByDamage;
        untargetedM.debugComment = "EnemyInSightByDamage";
        untargetedM.SetNode(availableRandom, true);

        DecisionTreeNode summonM = new DecisionTreeNode();
        summonM.criterion = ConditionShouldSummon;
        summonM.debugComment = "ConditionShouldSummon";
        untargetedM.SetNode(summonM, false);

        act = new DecisionTreeNode();
        act.criterion = (a)=> {return true;};
        act.action = SummonMinion;
        act.debugComment = "SummonMinion";
        summonM.SetNode(act, true);
        act.SetNode(availableRandom, true);

        // Heal attempt for auto-play when summoning is not possible; on failure the move planner
        // takes over.
        act = new DecisionTreeNode();
        act.criterion = ConditionShouldHeal;
        act.debugComment = "ConditionShouldHeal";
        summonM.SetNode(act,false);
        act.SetNode(availableRandom, true);
        
        DecisionTreeNode nodeT = new DecisionTreeNode();
        nodeT.criterion = (a)=>{return true;};
        nodeT.action = MoveTowardEnemyByDamage;
        nodeT.debugComment = "MoveTowardEnemyByDamage";
        act.SetNode(nodeT,false);
        nodeT.SetNode(availableRandom, true);


        // |--MoveTowardEnemyByHPRate
        DecisionTreeNode moveTG = new DecisionTreeNode();
        // SkillByHPRate branch: plans a move and skill by HP window; when a summon is possible the
        // summon plan is written over the skill fields.
        moveTG.criterion = ConditionShouldSummon;
        moveTG.action = MoveTowardEnemyByHPRate;
        moveTG.debugComment = "MoveTowardEnemyByHPRate";

        moveTG.SetNode(availableRandom, false);

        act = new DecisionTreeNode();
        act.criterion = (a)=>{return true;};
        act.action = SummonMinion;
        act.debugComment = "Summon minionByHPRate";
        moveTG.SetNode(act,true);
        act.SetNode(availableRandom, true);
        
        
        //  |--MoveTowardGoalVer222
        DecisionTreeNode moveTGv222 = new DecisionTreeNode();
        // Driven branch: always plans with MoveTowardGoalVer222 before the random leaf.
        moveTGv222.criterion = (a)=>{return true;};
        moveTGv222.action = MoveTowardGoalVer222;
        moveTGv222.debugComment = "MoveTowardGoal";

        moveTGv222.SetNode(availableRandom, true);


        //  |--escape combo
        DecisionTreeNode escapeCombo = new DecisionTreeNode();
        // EscapeCombo branch: with a summon available it moves away from combos and summons;
        // otherwise it picks a destination and skill that balance combos.
        escapeCombo.criterion = ConditionShouldSummon;
        escapeCombo.debugComment = "MoveToEscapeCombo-ConditionShouldSummon";
        act = new DecisionTreeNode();
        act.criterion = (a)=>{return true;};
        act.action = MoveToEscapeCombo;
        act.debugComment = "MoveToEscapeCombo";
        escapeCombo.SetNode(act, true);
        nodeT = new DecisionTreeNode();
        nodeT.criterion = (a)=>{return true;};
        nodeT.action = SummonMinion;
        nodeT.debugComment = "SummonMinion";
        act.SetNode(nodeT, true);
        nodeT.SetNode(availableRandom, true);
        act = new DecisionTreeNode();
        act.criterion = (a)=>{return true;};
        act.action = AttackToEscapeCombo;
        act.debugComment = "AttackToEscapeCombo";
        escapeCombo.SetNode(act, false);       
        act.SetNode(availableRandom, true);


        //  assemble the tree

        DecisionTreeNode rootNode = new DecisionTreeNode();
        rootNode.criterion = conditionEndIfNoSkill;
        rootNode.debugComment = "conditionEndIfNoSkill";
        // AttachNode links a node under a parent on the true or false branch; the root has no
        // parent.
        testAI.AttachNode(rootNode, null, true);

        testAI.AttachNode(availableRandom, rootNode, true);

        testAI.AttachNode(intentionHp, rootNode, false);
        testAI.AttachNode(moveTG, intentionHp, true);

        DecisionTreeNode intentionPassive = new DecisionTreeNode();
        intentionPassive.criterion = conditionIsPassive;
        intentionPassive.debugComment = "conditionIsPassive";

        testAI.AttachNode(intentionPassive, intentionHp, false);

        // summonF is shared between the Passive branch and the healer-defense branch.
        testAI.AttachNode(summonF, intentionPassive, true);
        DecisionTreeNode intentionHealer = new DecisionTreeNode();
        intentionHealer.criterion = conditionIsHealer;
        intentionHealer.debugComment = "conditionIsHealer";
        testAI.AttachNode(intentionHealer, intentionPassive, false);

        testAI.AttachNode(intentionAggresive, intentionHealer, false);
        
        DecisionTreeNode shouldHeal = new DecisionTreeNode();
        shouldHeal.criterion = new EvaluationDelegate(ConditionShouldHeal);
        shouldHeal.debugComment = "ConditionShouldHeal";
        // Healers try to heal first, and only when no heal is planned do they fall through to the
        // defense or attack split.
        testAI.AttachNode(shouldHeal, intentionHealer, true);

        testAI.AttachNode(availableRandom, shouldHeal, true);
        DecisionTreeNode healerDefense = new DecisionTreeNode();
        healerDefense.criterion = conditionIsHealerDefense;
        healerDefense.debugComment = "conditionIsHealerDefense";
        testAI.AttachNode(healerDefense, shouldHeal, false);

        // Healer-attack units that cannot heal use the aggressive subtree; healer-defense units
        // use the passive summon chain.
        testAI.AttachNode(untargetedMC, healerDefense, false);
        testAI.AttachNode(summonF, healerDefense, true);

        
        DecisionTreeNode intentionDriven = new DecisionTreeNode();
        intentionDriven.criterion = conditionIsDriven;
        intentionDriven.debugComment = "conditionIsDriven";
        testAI.AttachNode(intentionDriven, intentionAggresive, false);
        testAI.AttachNode(moveTGv222, intentionDriven, true);

        DecisionTreeNode intentionEscapeCombo = new DecisionTreeNode();
        intentionEscapeCombo.criterion = conditionIsEscapeCombo;
        intentionEscapeCombo.debugComment = "conditionIsEscapeCombo";
        testAI.AttachNode(intentionEscapeCombo, intentionDriven, false);

        testAI.AttachNode(escapeCombo, intentionEscapeCombo, true);
        testAI.AttachNode(intentionForAutobattle, intentionEscapeCombo, false);
        testAI.AttachNode(untargetedM, intentionForAutobattle, true);

        testAI.AttachNode(availableRandom, intentionForAutobattle, false);

        // Aggresive units share the same subtree as healer-attack units that cannot heal.
        testAI.AttachNode(untargetedMC, intentionAggresive, true);
        TestAI = testAI;
    }



    /// <summary>
    /// Fills the enemy and ally notes from the scene's quest conditions: DefendSpot adds target
    /// cells and DefendVIP adds target units to enemyNote, while Assassinate adds units and
    /// OccupySpot adds cells to allyNote. Entries are appended without clearing, so this belongs
    /// after SetupAIs and should be called once per setup.
    /// </summary>
    public static void SetupAITargets()
    {
        QuestCondition condition = SceneController.GetInstance().questConditions;
        if (condition == null)
        {
            Debug.LogError("Please setup quest conditions before calling SetupAIs");
            return;
        }
        for (int i = 0; i < condition.conditionCount; i++)
        {
            if (condition.conditionTypes[i] == QuestConditionType.DefendSpot)
            {
                // Spot conditions hold flat coordinate pairs, so [3,5,7,2] gives the cells (3,5)
                // and (7,2).
                for (int j = 0; j < condition.conditions[i].Count; j += 2)
                {
                    enemyNote.targetCells.Add(new Point(condition.conditions[i][j], condition.conditions[i][j + 1]));
                }
            }
            else if (condition.conditionTypes[i] == QuestConditionType.DefendVIP)
            {
                // Unit IDs are read from the even positions only, since the index steps by 2; the
                // odd entries are skipped.
                for (int j = 0; j < condition.conditions[i].Count; j += 2)
                {
                    int npcID = condition.conditions[i][j];
                    Unit temp = SceneController.GetInstance().GetUnitWithID(npcID);
                    // IDs with no matching unit in the scene are skipped.
                    if (temp != null)
                    {
                        enemyNote.targetUnits.Add(temp);
                    }
                }
            }
            else if (condition.conditionTypes[i] == QuestConditionType.Assassinate)
            {
                for (int j = 0; j < condition.conditions[i].Count; j += 2)
                {
                    int npcID = condition.conditions[i][j];
                    Unit temp = SceneController.GetInstance().GetUnitWithID(npcID);
                    if (temp != null)
                    {
                        allyNote.targetUnits.Add(temp);
                    }
                }
            }
            else if (condition.conditionTypes[i] == QuestConditionType.OccupySpot)
            {
                // Occupy spots use the same pair layout as defend spots but go to allyNote.
                for (int j = 0; j < condition.conditions[i].Count; j += 2)
                {
                    allyNote.targetCells.Add(new Point(condition.conditions[i][j], condition.conditions[i][j + 1]));
                }
            }

        }
    }  

}
