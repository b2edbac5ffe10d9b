using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tells the AI's GridUnitController where to move to and/or where to target a skill.
/// </summary>
public class AINoteToSelf
{
	public Unit		weakestUnit;
	/// <summary>
	/// Default is (int.MinValue + 1, int.MinValue + 1), this represents no destination has been set.
	/// </summary>
	public Point 	moveTo = new Point( int.MinValue + 1, int.MinValue + 1);
	/// <summary>
	/// Uses the same no-target sentinel as moveTo; ClearSkill restores it.
	/// </summary>
	public Point 	skillTarget = new Point( int.MinValue + 1, int.MinValue + 1);
	public int		skillToUseIndex = -1;
    public int      singleTargetSkillIndex = -1;
	public List<Point> targetCells=new List<Point>();
	public List<Unit> targetUnits=new List<Unit>();

    public bool IsTargetUnit(Unit u)
    {
        // Matches by UnitID, not reference; u must be non-null whenever the list has entries.
        if(targetUnits!=null && targetUnits.Count>0)
        {
            for(int i=0; i<targetUnits.Count; i++)
            {
                if(targetUnits[i].UnitID==u.UnitID)
                {
                    return true;
                }
            }
        }
        return false;
    }

	public bool HasMoveTarget()
	{
		return moveTo.IsValid();
	}
	
	public bool HasSkillTarget()
	{
		// A skill needs both a valid cell and an index; either alone counts as none.
		return skillTarget.IsValid() && skillToUseIndex >= 0;
	}

	public void ClearMove()
	{
		moveTo.X = 
        moveTo.Y = int.MinValue + 1;
	}

	public void ClearSkill()
	{
		skillTarget.X = 
        skillTarget.Y = int.MinValue + 1;
		skillToUseIndex = -1;
		weakestUnit=null;
        singleTargetSkillIndex = -1;
	}

	public void Clear()
	{
		// Resets move and skill, but leaves targetCells and targetUnits untouched.
		ClearMove();
		ClearSkill();
	}
}
