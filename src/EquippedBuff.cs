/*
 * A buff as applied to a unit, holding its prototype id plus per-instance counters. Every other
 * property reads the Buff table again through Buff.GetBuff(id) on each access, so the table must
 * be loaded and the id must resolve or those getters throw. getLeftTimes subtracts timesUsed from
 * the derived activation count. getDuration shortens debuffs when a passive skill's Calm effect
 * occurs, never below one turn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EquippedBuff
{
    /// <summary>
    /// Starts at -1. Because -1 is never a valid index, GetBuff resolves it only by scanning for an
    /// entry with that id.
    /// </summary>
    public int id = -1;
    public int activationTurn = -1;
    public long applyTime = -1L;
    public int hpEffectValue;
    /// <summary>
    /// Counted against the derived activation count in getLeftTimes.
    /// </summary>
    public int timesUsed;
    public int UniqueBattleFieldIDFrom;

    public int priority
    {
        get
        {
            return Buff.GetBuff(id).priorityAscending;
        }
    }

    public int maxStackCount
    {
        get
        {
            return Buff.GetBuff(id).maxStackCount;
        }
    }

    public Buff.Type type
    {
        get
        {
            return Buff.GetBuff(id).type;
        }
    }

    public Unit.Property affectedProperty
    {
        get
        {
            return Buff.GetBuff(id).affectedProperty;
        }
    }

    /// <summary>
    /// Converts the 100-based stored value to a factor, so 150 becomes 1.5.
    /// </summary>
    public float propertyMultiplier
    {
        get
        {
            return Buff.GetBuff(id).propertyMultiplier / 100f;
        }
    }

    public float propertyAdder
    {
        get
        {
            return Buff.GetBuff(id).propertyAdder;
        }
    }

    public int durationTurns
    {
        get
        {
            return Buff.GetDurationTurns(id);
        }
    }

    public int activationTimes
    {
        get
        {
            return Buff.GetActivationTimes(id);
        }
    }

    public Unit.Element hPEffectElement
    {
        get
        {
            return Buff.GetBuff(id).HPEffectElement;
        }
    }

    public List<Skill.Type> invalidSkillType
    {
        get
        {
            return Buff.GetBuff(id).invalidSkillType;
        }
    }

    public List<int> paramList
    {
        get
        {
            return Buff.GetBuff(id).paramList;
        }
    }

    public Buff.EffectType effectType
    {
        get
        {
            return Buff.GetBuff(id).effectType;
        }
    }

    public int iconID
    {
        get
        {
            return Buff.GetBuff(id).iconID;
        }
    }

    public string BuffFX
    {
        get
        {
            return Buff.GetBuff(id).buffFX;
        }
    }


    /// <summary>
    /// When no activation count is derived (-1), the result is negative: with timesUsed 2 it is -1
    /// - 2 = -3.
    /// </summary>
    public int getLeftTimes()
    {
        return this.activationTimes - this.timesUsed;
    }

    /// <summary>
    /// Calls pskill.getSpecialEffect, so pskill must be non-null. For a debuff whose Calm effect
    /// occurs, it subtracts the effect's adder and updates the info panel for that skill. For
    /// example, 3 turns minus an adder of 2 gives 1, and minus 5 clamps to 1.
    /// </summary>
    public int getDuration(PassiveSkill pskill)
    {
        int num = this.durationTurns;
        PassiveSkill.Effect specialEffect = pskill.getSpecialEffect(PassiveSkill.Special.Calm);
        if (this.effectType == Buff.EffectType.debuff && specialEffect != null && specialEffect.isOccurrence())
        {
            num = this.durationTurns - specialEffect.GetAdder();
            SceneController.GetInstance().panelInfo.SetPassiveSkills(pskill.id, -1);
        }
        // The clamp also turns an underived duration of -1 into 1.
        if (num < 1)
        {
            num = 1;
        }
        return num;
    }
}
