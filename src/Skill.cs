using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Static skill definition, loaded once from StaticData/Skill.txt (a JSON list, the same records
/// that SkillDataObject reads, ids running from 0 so an id is also its place in the list). The
/// JSON keys are the lower-case fields below; the capitalised members are what the battle reads.
/// Loading the skills also loads the buff and passive-skill tables they refer to.
/// </summary>
public class Skill
{
    /// <summary>
    /// Kind of skill: its attack formula and weapon family. All stands for every type in lists
    /// of types (passive skills).
    /// </summary>
    public enum Type
    {
        All = -1,
        PhysicalDamage = 0,
        MagicDamage,
        Archery,
        SpearTech,
        Sneak,
        Tactical,
        Alchemy,
        Song,
        Summon,
    }

    /// <summary>
    /// Shape of the cells a skill hits. Melee and Circle hit the target cell; BombAE a diamond of
    /// EffectedRange around it; BombXAE its diagonals; FlashAE a ring around the caster; LineAE,
    /// LineVAE and ExtendAE lines from the caster. None needs no unit on the target cell.
    /// </summary>
    public enum AttackPattern
    {
        None = -1,
        Melee = 0,
        Circle,
        BombAE,
        BombXAE,
        FlashAE,
        LineAE,
        LineVAE,
        ExtendAE,
    }

    /// <summary>
    /// What a skill does and to whom; the Usage* tests below sort them.
    /// </summary>
    public enum Usage
    {
        Damage = 0,        // hurts enemies
        Heal,              // heals allies
        Buff,              // buffs allies
        Debuff,            // debuffs enemies
        DamageDebuff,      // hurts and debuffs enemies
        HealBuff,          // heals and buffs allies
        ClearDebuff,       // removes allies' debuffs
        DamageAll,         // hurts whoever stands in the area
        ProbDeath,         // may kill an enemy outright
        UseHP,             // hurts enemies at the cost of the caster's HP
    }

    /// <summary>
    /// For each entry of buffIDs/sBuffIDs, which list repeats it by a property of the user:
    /// buff (target buffs), sbuff (self buffs), both, or None.
    /// </summary>
    public enum AffectType
    {
        None = 0,
        buff,
        sbuff,
        both,
    }

    /// <summary>
    /// Whose properties refProperty/propertyRatio add to the skill's effect.
    /// </summary>
    public enum PropertyAdditionType
    {
        None = 0,
        Self,
        Enemy,
    }

    private static List<Skill> protoSkills;
    private static Dictionary<int, Skill> idToSkill;

    // ---- data (JSON keys) ----
    public int id = -1;
    public string name = string.Empty;
    public int rare = 1;
    public int maxLevel = 1;
    public Type type = Type.PhysicalDamage;
    public AttackPattern pattern = AttackPattern.Melee;
    public int power = 100;
    public int powerGrowth = 0;
    public int range = 1;
    public int effectedRange = 0;
    public int element = 0;
    public Usage usage = Usage.Damage;
    public float delay = 0f;              // seconds before the effect lands
    public int occurrence = 0;            // 0: the hit roll uses hit and dodge rates
    public int occurrenceGrowth = 0;
    public int selfMove = 0;
    public int targetMove = 0;
    public string hitFX = string.Empty;
    public string targetFX = string.Empty;
    public string songFX = string.Empty;
    public string songBGM = string.Empty;
    public List<string> hitFXList;
    public List<string> targetFXList;
    public List<string> songFXList;
    public string animName = "Attack";
    public string cutscene = string.Empty;
    public int uniqueFXAnimationTime = 0;
    public bool isReduceMelee = false;
    public bool isReduceSelf = false;
    public bool isReverseDamage = false;
    public bool isMagic = false;
    public bool isBuffZone = false;
    public bool ignoreGeoLimit = false;
    public bool canTriggerCombo = true;
    public bool canTriggerCounter = true;
    public PropertyAdditionType propertyAddType = PropertyAdditionType.None;
    public List<int> refProperty = new List<int>();
    public List<int> propertyRatio = new List<int>();   // percent per property
    public List<int> sbuffIDs = new List<int>();
    public List<int> sbuffProb = new List<int>();
    public List<int> buffIDs = new List<int>();
    public List<int> buffProb = new List<int>();
    public List<int> canRemoveBuffIDs = new List<int>();
    public List<int> canRemoveBuffProb = new List<int>();
    public List<int> canRemoveSBuffIDs = new List<int>();
    public List<int> canRemoveSBuffProb = new List<int>();
    public int stackBuff = -1;
    public int sStackBuff = -1;
    public int requireStack = 1;
    public int triggerSkill = -1;
    public int triggerSkillProbe = 0;
    public List<int> switchSkills;        // [near, far]: the skill used on an adjacent target, and on any other
    public List<int> equipedUnits;
    public int multiHit = 1;
    public List<AffectType> affectType = new List<AffectType>();
    public List<Unit.Property> affectProperty = new List<Unit.Property>();
    public List<int> affectValue = new List<int>();
    public int CDTime = 0;
    public int MoraleAdd = 1;
    public int MoraleCost = 0;
    public int TargetMoraleDesc = 0;
    public List<float> extra = new List<float>();

    // ---- read by the battle ----
    public string IDName { get; private set; }
    public string Name { get; private set; }
    public int Rare { get { return rare; } }
    public Type skillType { get { return type; } }
    public AttackPattern Pattern { get { return pattern; } }
    /// <summary>
    /// Percent of the formula's value; for Summon skills the unit id summoned.
    /// </summary>
    public int Power { get { return power; } }
    public int Range { get { return range; } }
    public int EffectedRange { get { return effectedRange; } }
    public int Element { get { return element; } }
    public int SelfMove { get { return selfMove; } }
    public int TargetMove { get { return targetMove; } }
    public string SongBGMName { get { return songBGM; } }
    public int UniqueFXAnimationTime { get { return uniqueFXAnimationTime; } }
    public List<int> sBuffIDs { get { return sbuffIDs; } }
    public List<int> sBuffProb { get { return sbuffProb; } }
    public bool IsReduceMelee { get { return isReduceMelee; } }
    public bool IsReduceSelf { get { return isReduceSelf; } }
    public bool IsReverseDamage { get { return isReverseDamage; } }
    public bool IsMagic { get { return isMagic || type == Type.MagicDamage; } }
    public bool IsSong { get { return type == Type.Song; } }
    public bool IsBuffZone { get { return isBuffZone; } }
    public bool IgnoreGeoLimit { get { return ignoreGeoLimit; } }
    public bool CanTriggerCombo { get { return canTriggerCombo; } }
    public bool CanTriggerCounter { get { return canTriggerCounter; } }

    /// <summary>
    /// Hits more than the one target cell.
    /// </summary>
    public bool IsAOE
    {
        get
        {
            return pattern != AttackPattern.Melee && pattern != AttackPattern.Circle && pattern != AttackPattern.None
                || effectedRange > 0;
        }
    }

    /// <summary>
    /// Each referenced property with its ratio (propertyRatio is in percent).
    /// </summary>
    public Dictionary<Unit.Property, float> refPropertyAndRatio
    {
        get
        {
            Dictionary<Unit.Property, float> d = new Dictionary<Unit.Property, float>();
            for (int i = 0; i < refProperty.Count && i < propertyRatio.Count; i++)
                d[(Unit.Property)refProperty[i]] = propertyRatio[i] * 0.01f;
            return d;
        }
    }

    public static int ComboSkillIndex { get { return FindIDByName("Combo Attack"); } }
    public static int ComboShootSkillIndex { get { return FindIDByName("Support Shot"); } }

    // ---- table ----

    /// <summary>
    /// -1 until the table is loaded (GetSkill loads it).
    /// </summary>
    public static int GetSkillCount()
    {
        return protoSkills == null ? -1 : protoSkills.Count;
    }

    /// <summary>
    /// The skill with this id, or null; the first call loads the tables.
    /// </summary>
    public static Skill GetSkill(int id)
    {
        if (protoSkills == null)
            Setup();

        Skill s;
        if (idToSkill.TryGetValue(id, out s))
            return s;
        return null;
    }

    private static void Setup()
    {
        protoSkills = new List<Skill>();
        idToSkill = new Dictionary<int, Skill>();

        string json = AssetManager.GetInstance().LoadTXT("StaticData/Skill.txt");
        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                protoSkills = LitJson.JsonMapper.ToObject<List<Skill>>(json) ?? new List<Skill>();
            }
            catch (Exception e)
            {
                Debug.LogError("[Skill] " + e.Message);
                protoSkills = new List<Skill>();
            }
        }

        foreach (Skill s in protoSkills)
        {
            // The data's name is kept as IDName (the battle matches on it); Name is the caption.
            s.IDName = s.name ?? string.Empty;
            s.Name = Caption.Get("Skill_" + s.id);
            idToSkill[s.id] = s;
        }

        // Skills refer to buffs and passive skills by id, so their tables load with them.
        Buff.Setup(string.Empty);
        PassiveSkill.Setup();
    }

    private static int FindIDByName(string idName)
    {
        if (protoSkills == null)
            Setup();
        foreach (Skill s in protoSkills)
        {
            if (s.IDName == idName)
                return s.id;
        }
        return -1;
    }

    private static Skill FindByName(string idName)
    {
        int sid = FindIDByName(idName);
        return sid < 0 ? null : GetSkill(sid);
    }

    /// <summary>
    /// The follow-up attack of a combo: the support shot for ranged comboers, else the combo
    /// attack.
    /// </summary>
    public static Skill GetComboSkill(Unit comboer, bool shoot)
    {
        return FindByName(shoot ? "Support Shot" : "Combo Attack");
    }

    public static Skill GetCounterSkill(Unit counterer)
    {
        return FindByName("Counter Attack");
    }

    public bool IsSwitchSkill()
    {
        return switchSkills != null && switchSkills.Count >= 2;
    }

    /// <summary>
    /// The skill that really fires from a cell at a target: a switch skill turns into its near
    /// skill on an adjacent target and its far skill otherwise; any other skill is itself.
    /// </summary>
    public static Skill GetSwitchSkill(Skill skill, Unit user, Point from, Point target)
    {
        if (skill == null || !skill.IsSwitchSkill() || from == null || target == null)
            return skill;

        int sid = from.ManhattanDistance(target) <= 1 ? skill.switchSkills[0] : skill.switchSkills[1];
        Skill s = GetSkill(sid);
        return s ?? skill;
    }

    /// <summary>
    /// A skill with a triggerSkill turns into it once enough stacks of its stack buff are on the
    /// user (sStackBuff) or on the target (stackBuff). No roll is made, so a probe and the real
    /// attack agree. Returns whether the skill was replaced.
    /// </summary>
    public static bool GetTriggerSkillByBuff(ref Skill skill, Unit user, Unit target)
    {
        if (skill == null || skill.triggerSkill < 0)
            return false;

        int stacks = 0;
        if (skill.sStackBuff > -1 && user != null)
            stacks = user.GetBuffStack(skill.sStackBuff);
        else if (skill.stackBuff > -1 && target != null)
            stacks = target.GetBuffStack(skill.stackBuff);
        else
            return false;

        if (stacks < Mathf.Max(1, skill.requireStack))
            return false;

        Skill triggered = GetSkill(skill.triggerSkill);
        if (triggered == null)
            return false;

        skill = triggered;
        return true;
    }

    // ---- usage tests ----

    public static bool UsageAlly(Usage u)
    {
        return u == Usage.Heal || u == Usage.Buff || u == Usage.HealBuff || u == Usage.ClearDebuff || u == Usage.DamageAll;
    }

    public static bool UsageEnemy(Usage u)
    {
        return u == Usage.Damage || u == Usage.Debuff || u == Usage.DamageDebuff || u == Usage.DamageAll
            || u == Usage.ProbDeath || u == Usage.UseHP;
    }

    public static bool UsageDamage(Usage u)
    {
        return u == Usage.Damage || u == Usage.DamageDebuff || u == Usage.DamageAll || u == Usage.ProbDeath || u == Usage.UseHP;
    }

    public static bool UsageHeal(Usage u)
    {
        return u == Usage.Heal || u == Usage.HealBuff;
    }

    public static bool UsageBuff(Usage u)
    {
        return u == Usage.Buff || u == Usage.HealBuff;
    }

    public static bool UsageDebuff(Usage u)
    {
        return u == Usage.Debuff || u == Usage.DamageDebuff;
    }

    public static bool UsageClearDebuff(Usage u)
    {
        return u == Usage.ClearDebuff;
    }

    public static bool UsageProbDeath(Usage u)
    {
        return u == Usage.ProbDeath;
    }

    public static bool UsageUseHP(Usage u)
    {
        return u == Usage.UseHP;
    }

    // ---- per-skill values ----

    public int GetMaxLv()
    {
        return Mathf.Max(1, maxLevel);
    }

    /// <summary>
    /// Power in percent at a level: powerGrowth more for each level above 1.
    /// </summary>
    public int GetPowerByLv(int lv)
    {
        return power + powerGrowth * (Mathf.Clamp(lv, 1, GetMaxLv()) - 1);
    }

    /// <summary>
    /// Hit chance out of 1000 at a level, or 0 when the roll uses hit and dodge rates.
    /// </summary>
    public int GetOccurrenceByLv(int lv)
    {
        if (occurrence == 0)
            return 0;
        return occurrence + occurrenceGrowth * (Mathf.Clamp(lv, 1, GetMaxLv()) - 1);
    }

    /// <summary>
    /// Cells the skill can be aimed at, as distances from the caster: (nearest, farthest). A skill
    /// of range 0 is aimed at the caster's own cell. A new Point each call.
    /// </summary>
    public Point GetRange()
    {
        return new Point(range <= 0 ? 0 : 1, range);
    }

    /// <summary>
    /// Cells hit around the aimed cell, as distances: (0, EffectedRange). For line skills Y is the
    /// width of the line. A new Point each call.
    /// </summary>
    public Point GetEffectRange()
    {
        return new Point(0, effectedRange);
    }

    /// <summary>
    /// SceneController.GridSelectionFlag bits for lighting the skill's range: units never stop
    /// the range and a cell the range cannot step onto (a cliff) is still lit at the end; line
    /// skills go straight; IgnoreGeoLimit skills go over any height.
    /// </summary>
    public int GetOptionFlag()
    {
        SceneController.GridSelectionFlag f = SceneController.GridSelectionFlag.IgnoreEnemy
            | SceneController.GridSelectionFlag.IncludeEndPoint;

        if (ignoreGeoLimit)
            f |= SceneController.GridSelectionFlag.IgnoreGeoLimit;

        if (pattern == AttackPattern.LineAE || pattern == AttackPattern.LineVAE || pattern == AttackPattern.ExtendAE)
            f |= SceneController.GridSelectionFlag.IsLine;

        return (int)f;
    }

    public string GetHitFX(int lv)
    {
        return PickFX(hitFXList, hitFX, lv);
    }

    public string GetTargetFX(int lv)
    {
        return PickFX(targetFXList, targetFX, lv);
    }

    public string GetSongFX(int lv)
    {
        return PickFX(songFXList, songFX, lv);
    }

    /// <summary>
    /// A list gives one effect per level (the last one for higher levels); a level below 1, or
    /// no list, gives the single effect.
    /// </summary>
    private static string PickFX(List<string> list, string single, int lv)
    {
        if (list != null && list.Count > 0 && lv >= 1)
            return list[Mathf.Min(lv, list.Count) - 1];
        return single ?? string.Empty;
    }

    /// <summary>
    /// Sort key for the skill lists; -1 for a key the skill has no value for.
    /// </summary>
    public int GetPropertyByStr(string key)
    {
        switch (key)
        {
            case "ID": return id;
            case "Rare": return rare;
            case "SkillType": return (int)type;
            case "Element": return element;
            case "Power": return power;
            case "Range": return range;
            case "CDTime": return CDTime;
            case "MoraleCost": return MoraleCost;
        }
        return -1;
    }

    public override string ToString()
    {
        return IDName + "(" + id + ")";
    }
}
