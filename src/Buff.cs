/*
 * Static table of buff prototypes, loaded by Setup from a JSON text asset and then read by id
 * through static getters. GetBuff treats an id as a list index when it is in range, and otherwise
 * scans for an entry whose id field matches. Most getters dereference its result directly, so an
 * unknown id throws. Duration and activation counts fall back to durationMultiplier while their
 * own fields stay at -1, and the fallback depends on durationUnit. Setup must run before any
 * lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Buff
{
    public enum DurationUnit
    {
        Turns,
        Times,
        Empty
    }

    public enum EffectType
    {
        buff,
        debuff
    }

    public enum Type
    {
        ModifyProperty,
        InvalidateSkillType,
        AffectHPOverTime,
        Disable,
        ElementReverse,
        ElementNullify,
        Decorative,
        Max,
        PSkill,
        Taunt,
        Countdown,
        SkillReduce,
        SkillAbsorb,
        SkillCounter
    }

    /// <summary>
    /// Null until Setup runs, so GetBuff returns null for every id before that.
    /// </summary>
    private static List<Buff> protoBuffs;

    public EffectType effectType;

    public Type type;

    public string name = string.Empty;

    /// <summary>
    /// Defaults to Unit.Property.Max when the JSON entry leaves it out.
    /// </summary>
    public Unit.Property affectedProperty = Unit.Property.Max;

    public List<Skill.Type> invalidSkillType;

    public Unit.Element HPEffectElement;

    public int id = -1;

    public int HPEffectValue = -3;

    public int maxStackCount;

    /// <summary>
    /// -1 means not set, and GetDurationTurns then derives a value from durationMultiplier and
    /// durationUnit.
    /// </summary>
    public int durationTurns = -1;

    /// <summary>
    /// -1 means not set, and GetActivationTimes then derives a value from durationMultiplier when
    /// durationUnit is Times.
    /// </summary>
    public int activationTimes = -1;

    public int durationMultiplier = 1;

    public DurationUnit durationUnit = DurationUnit.Empty;

    /// <summary>
    /// Stored on a 100-based scale. EquippedBuff.propertyMultiplier divides it by 100, so the
    /// default of 100 becomes a factor of 1.
    /// </summary>
    public float propertyMultiplier = 100f;

    public int priorityAscending;

    public int propertyAdder;

    public int iconID = -1;

    public string buffFX = string.Empty;

    public int param;

    public List<int> paramList;

    public Buff()
    {
    }

    /// <summary>
    /// An in-range idx returns that list position whatever its id field holds. With 10 entries,
    /// GetBuff(3) returns element 3 even if its id is 57, while GetBuff(57) scans from the end and
    /// returns the last-listed entry whose id is 57.
    /// </summary>
    public static Buff GetBuff(int idx)
    {
        if (Buff.protoBuffs == null)
        {
            return null;
        }
        if (idx >= Buff.protoBuffs.Count || idx < 0)
        {
            for (int i = Buff.protoBuffs.Count - 1; i >= 0; i--)
            {
                if (Buff.protoBuffs[i].id == idx)
                {
                    return Buff.protoBuffs[i];
                }
            }
            return null;
        }
        return Buff.protoBuffs[idx];
    }

    public static int GetBuffCount()
    {
        return Buff.protoBuffs.Count;
    }

    public static int GetMaxStackCount(int id)
    {
        return Buff.GetBuff(id).maxStackCount;
    }

    /// <summary>
    /// Traces: durationTurns -1, unit Turns and multiplier 3 gives 3. Unit Empty with no derived
    /// activation count gives the multiplier, 1 by default. Unit Times keeps -1, because that buff
    /// counts activations instead of turns.
    /// </summary>
    public static int GetDurationTurns(int id)
    {
        int num = Buff.GetBuff(id).durationTurns;
        if (num == -1)
        {
            int num2 = Buff.GetDurationMultiplier(id);
            Buff.DurationUnit durationUnit = Buff.GetDurationUnit(id);
            if (durationUnit == Buff.DurationUnit.Turns && num2 > 0)
            {
                return num2;
            }
            if (durationUnit == Buff.DurationUnit.Empty && Buff.GetActivationTimes(id) == -1)
            {
                return num2;
            }
        }
        return num;
    }

    /// <summary>
    /// With activationTimes -1, unit Times and multiplier 2, this gives 2. Every other combination
    /// returns the stored value, -1 by default.
    /// </summary>
    public static int GetActivationTimes(int id)
    {
        int num = Buff.GetBuff(id).activationTimes;
        if (num == -1)
        {
            int num2 = Buff.GetDurationMultiplier(id);
            if (Buff.GetDurationUnit(id) == Buff.DurationUnit.Times && num2 > 0)
            {
                return num2;
            }
        }
        return num;
    }

    public static int GetDurationMultiplier(int id)
    {
        return Buff.GetBuff(id).durationMultiplier;
    }

    public static Buff.DurationUnit GetDurationUnit(int id)
    {
        return Buff.GetBuff(id).durationUnit;
    }

    /// <summary>
    /// A missing id logs a warning and returns 1 instead of throwing. A found buff returns the raw
    /// stored value (100 by default), not divided by 100 as EquippedBuff.propertyMultiplier does.
    /// </summary>
    public static float GetPropertyMultitpier(int id)
    {
        Buff buff = Buff.GetBuff(id);
        if (buff == null)
        {
            UnityEngine.Debug.LogWarning("buff " + id + " not found!!!");
            return 1f;
        }
        return Buff.GetBuff(id).propertyMultiplier;
    }

    public static int GetPropertyAdder(int id)
    {
        return Buff.GetBuff(id).propertyAdder;
    }

    public static int GetHpEffectValue(int id)
    {
        return Buff.GetBuff(id).HPEffectValue;
    }

    public static Buff.Type GetType(int id)
    {
        return Buff.GetBuff(id).type;
    }

    public static Buff.EffectType GetEffType(int id)
    {
        return Buff.GetBuff(id).effectType;
    }

    public static string GetName(int id)
    {
        return Buff.GetBuff(id).name;
    }

    public static int GetIconID(int id)
    {
        return Buff.GetBuff(id).iconID;
    }

    public static int GetParam(int id)
    {
        return Buff.GetBuff(id).param;
    }

    public static List<int> GetParamList(int id)
    {
        return Buff.GetBuff(id).paramList;
    }

    /// <summary>
    /// A second call logs a warning and rebuilds the table. The table is cleared before parsing, so
    /// if the asset fails to parse, the list stays empty rather than null, and the lobby is asked
    /// to show a debug message.
    /// </summary>
    public static void Setup(string jsonString)
    {
        if (Buff.protoBuffs == null)
        {
            Buff.protoBuffs = new List<Buff>();
        }
        else
        {
            UnityEngine.Debug.LogWarning("!!!!!!!!!!!!!!!!!!!!!");
        }
        Buff.protoBuffs.Clear();
        String path = "StaticData/Buff.txt";
        String jsonBuff = AssetManager.GetInstance().LoadTXT(path);
        try
        {
            // Replaces the list wholesale with the parsed one; entries come in the asset's order,
            // and that order is what in-range indexes in GetBuff refer to.
            Buff.protoBuffs = LitJson.JsonMapper.ToObject<List<Buff>>(jsonBuff);
        }
        catch(Exception e)
        {
            UnityEngine.Debug.LogError(e.Message);
            BaseLobbyMode.instance.OpenDebugMsg("Buff");
        }
    }
}
