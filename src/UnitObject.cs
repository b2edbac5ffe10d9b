/*
 * A unit record whose stats are computed on demand from its id, lv, exp, limit and weapon. Static
 * unit data from ClientData supplies base values and growth curves. Each stat getter derives the
 * level from exp via GetLv, which also overwrites lv, and then adds a weapon bonus from
 * GetWeaponValue. Level math sums per-level expType entries from the level table up to a fixed cap
 * of 90, and the fractional-level helpers build on those thresholds. GetPropertyByStr maps stat
 * names to these getters.
 */
using System;

[Serializable]
public class UnitObject
{
	

	public int id { get; set; }

	/// <summary>
	/// Cached level. GetLv overwrites it from exp, while GetExp and GetKP read it as stored.
	/// </summary>
	public int lv { get; set; }

	public string name { get; set; }

	public int skill1 { get; set; }

	public int skill2 { get; set; }

	public int skill3 { get; set; }

	public string userID { get; set; }

	/// <summary>
	/// Adds 5 to the max level per point in GetMaxLv and is passed to the unit data's GetKP.
	/// </summary>
	public int limit { get; set; }

	/// <summary>
	/// Cumulative exp counted from level 1, compared against cumulative thresholds in GetLevel.
	/// GetExp derives the part earned within the current level.
	/// </summary>
	public int exp { get; set; }

	public bool locked { get; set; }

	/// <summary>
	/// Passed to weaponSystem.GetWeaponAttr only for the local user's units; null or empty means no
	/// weapon bonus.
	/// </summary>
	public string weapon { get; set; }

	public UnitObject()
	{
	}

    /// <summary>
    /// Uses the stored lv rather than one derived from exp, so it reflects the last GetLv call or
    /// the deserialized value.
    /// </summary>
    public int GetKP()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return unitData.GetKP(this.lv, this.limit);
    }

    /// <summary>
    /// Returns -1 when fixedSkill has no entry at idx; with two entries, idx 2 gives -1.
    /// </summary>
    public int GetDefaultSkill(int idx)
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        if (unitData.fixedSkill.Count <= 0 || unitData.fixedSkill.Count < idx + 1)
        {
            return -1;
        }
        return unitData.fixedSkill[idx];
    }

    /// <summary>
    /// Cumulative exp needed to reach lv, summed from expType[curveExp] for levels 1 through lv −
    /// 1. If levels 1 and 2 each need 100 on this curve, GetLevelExp(3) is 200. Any lv of 1 or
    /// below gives 0.
    /// </summary>
    public int GetLevelExp(int lv)
    {
        if (lv == 1)
        {
            return 0;
        }
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        int num = 0;
        for (int i = 1; i < lv; i++)
        {
            LevelInfoObject levelInfo = ClientData.GetLevelInfo(i);
            num += levelInfo.expType[unitData.curveExp];
        }
        return num;
    }

    /// <summary>
    /// Integer level plus progress toward the next level; level 5 halfway to 6 gives 5.5.
    /// </summary>
    public float GetRationalLv(int r_exp)
    {
        return (float)this.GetLevel(r_exp) + this.GetExpRatio(r_exp);
    }

    /// <summary>
    /// Exp needed to go from lv to lv + 1, for example 300 − 200 = 100.
    /// </summary>
    public int GetExpGapToNextLv(int lv)
    {
        return this.GetLevelExp(lv + 1) - this.GetLevelExp(lv);
    }

    /// <summary>
    /// Returns the highest level up to 90 whose threshold does not exceed r_exp. Negative r_exp
    /// gives 0, because level 1's threshold is 0. It does not consult GetMaxLv, and each step
    /// recomputes GetLevelExp from scratch, so the work grows with the square of the level.
    /// </summary>
    public int GetLevel(int r_exp)
    {
        for (int i = 1; i <= 90; i++)
        {
            if (this.GetLevelExp(i) > r_exp)
            {
                return i - 1;
            }
        }
        return 90;
    }

    /// <summary>
    /// Divides the exp earned past the current level's threshold by the gap to the next level. A
    /// threshold of 200, a gap of 100 and r_exp of 250 give 0.5.
    /// </summary>
    public float GetExpRatio(int r_exp)
    {
        int level = this.GetLevel(r_exp);
        int levelExp = this.GetLevelExp(level);
        return (float)(r_exp - levelExp) / (float)this.GetExpGapToNextLv(level);
    }

    /// <summary>
    /// Operands evaluate left to right, so GetExp uses lv as stored before GetLv refreshes it. The
    /// two agree once lv already matches exp.
    /// </summary>
    public float GetExpAsRatio()
    {
        return (float)this.GetExp() / (float)this.GetExpGapToNextLv(this.GetLv());
    }

    /// <summary>
    /// Fractional levels gained by adding addedExp to the current exp; going from 5.5 to 6.25 gives
    /// 0.75.
    /// </summary>
    public float GetLvDiffRatio(int addedExp)
    {
        return this.GetRationalLv(addedExp + this.exp) - this.GetRationalLv(this.exp);
    }

    public int GetElement()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return unitData.element;
    }

	/// <summary>
	/// Derives the level from exp and stores it in lv, so every stat getter that calls it updates
	/// lv as a side effect.
	/// </summary>
	public int GetLv()
	{
        int level = this.GetLevel(this.exp);
        this.lv = level;
        return level;
	}

    /// <summary>
    /// Base 30, plus 10 each for rare of at least 3, 4 and 5, plus 5 per limit. Rare 4 with limit 2
    /// gives 30 + 10 + 10 + 2×5 = 60.
    /// </summary>
    public int GetMaxLv()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        int num = 30;
        if (unitData.rare >= 3)
        {
            num += 10;
        }
        if (unitData.rare >= 4)
        {
            num += 10;
        }
        if (unitData.rare >= 5)
        {
            num += 10;
        }
        return num + this.limit * 5;
    }

	/// <summary>
	/// Exp earned beyond the threshold of the stored lv; it matches exp only after GetLv has
	/// refreshed lv.
	/// </summary>
	public int GetExp()
	{
        return this.exp - this.GetLevelExp(this.lv);
	}

	/// <summary>
	/// For the unit IsMyMainUnit accepts, returns the local avatar's name. Otherwise it looks up
	/// the caption key "unit_" plus id, such as unit_12.
	/// </summary>
	public string GetLocalName()
	{
        if (UnitDataObject.IsMyMainUnit(this.id))
        {
            return ClientData.instance.AvatarData.name;
        }
        return Caption.Get("unit_" + this.id.ToString());
	}

	/// <summary>
	/// Same lookup, but takes the name from the given avatar; a null avatar falls back to the
	/// caption key.
	/// </summary>
	public string GetLocalName(AvatarObject ao)
	{
        if (UnitDataObject.IsMyMainUnit(this.id) && ao != null)
        {
            return ao.name;
        }
        return Caption.Get("unit_" + this.id.ToString());
	}

    /// <summary>
    /// Shared pattern of the stat getters: growth from the unit's max value and curve at the level
    /// derived from exp, plus the weapon bonus for the matching property.
    /// </summary>
    public int GetAttack()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return UnitNumericalData.getNewAtk(unitData.maxAtk, (UnitNumericalData.TalentType)unitData.curveAtk, this.GetLv()) + this.GetWeaponValue(Unit.Property.Attack);
    }

    public int GetDefence()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return UnitNumericalData.getNewDef(unitData.maxDef, (UnitNumericalData.TalentType)unitData.curveDef, this.GetLv()) + this.GetWeaponValue(Unit.Property.Deffence);
    }

    public int GetHitRate()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return UnitNumericalData.getNewHit(unitData.maxHit, (UnitNumericalData.TalentType)unitData.curveHit, this.GetLv()) + this.GetWeaponValue(Unit.Property.HitRate);
    }

    public int GetDodge()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return UnitNumericalData.getNewDod(unitData.maxDod, (UnitNumericalData.TalentType)unitData.curveDod, this.GetLv()) + this.GetWeaponValue(Unit.Property.Dodge);
    }

    public int GetCritHit()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return UnitNumericalData.getNewCrt(unitData.maxCri, (UnitNumericalData.TalentType)unitData.curveCri, this.GetLv()) + this.GetWeaponValue(Unit.Property.Critical);
    }

    public int GetMagicPower()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return UnitNumericalData.getNewMp(unitData.maxMag, (UnitNumericalData.TalentType)unitData.curveMag, this.GetLv()) + this.GetWeaponValue(Unit.Property.MagicPower);
    }

    /// <summary>
    /// Unlike the other stats, move comes straight from unit data with no level curve, plus the
    /// weapon MOV bonus.
    /// </summary>
    public int GetMove()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return unitData.move + this.GetWeaponValue(Unit.Property.MOV);
    }

    public int GetClass()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return unitData._class;
    }

    public int GetClassCluster()
    {
        ClassObject unitClassData = ClientData.instance.GetUnitClassData(this.id);
        return unitClassData.cluster;
    }

    /// <summary>
    /// Returns -1 when the class index lies outside StaticClassData, for example class 7 with 5
    /// entries. Otherwise it returns that class entry's type.
    /// </summary>
    public int GetMoveType()
    {
        int num = this.GetClass();
        if (num < 0 || num >= ClientData.instance.StaticClassData.Length)
        {
            return -1;
        }
        return ClientData.instance.StaticClassData[num].type;
    }

    public int GetHp()
    {
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return UnitNumericalData.getNewHp(unitData.maxHP, (UnitNumericalData.TalentType)unitData.curveHP, this.GetLv()) + this.GetWeaponValue(Unit.Property.MaxHP);
    }

    /// <summary>
    /// Chooses the weapon attribute map by owner. For the local user's unit it reads the attributes
    /// of the weapon string, or uses an empty map when there is none. For another user's unit it
    /// uses the cached leader equipment for that user and unit, or an empty map when nothing is
    /// cached. A property missing from the map adds 0.
    /// </summary>
    public int GetWeaponValue(Unit.Property type)
    {
        System.Collections.Generic.Dictionary<int, int> dictionary;
        if (this.userID == ClientData.instance.UserData.UID)
        {
            if (string.IsNullOrEmpty(this.weapon))
            {
                dictionary = new System.Collections.Generic.Dictionary<int, int>();
            }
            else
            {
                dictionary = ClientData.instance.weaponSystem.GetWeaponAttr(this.weapon, this.id);
            }
        }
        else
        {
            WeaponObject userCacheLeaderEquipment = ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment(this.userID, this.id, null);
            if (userCacheLeaderEquipment == null)
            {
                dictionary = new System.Collections.Generic.Dictionary<int, int>();
            }
            else
            {
                dictionary = ClientData.instance.weaponSystem.GetWeaponAttr(userCacheLeaderEquipment);
            }
        }
        // Map keys are the integer values of Unit.Property.
        if (!dictionary.ContainsKey((int)type))
        {
            return 0;
        }
        return dictionary[(int)type];
    }

    /// <summary>
    /// Matches exact, case-sensitive names. Unknown names return -1, as does Rare when unit data is
    /// missing, so -1 cannot be told apart from GetMoveType's own -1. Level, MoveType and the stat
    /// names refresh lv through GetLv, while LimitBreak returns limit directly.
    /// </summary>
    public int GetPropertyByStr(string str)
    {
        if (str == "Level")
        {
            return this.GetLv();
        }
        if (str == "UnitClass")
        {
            return this.GetClassCluster();
        }
        if (str == "UnitElem")
        {
            return this.GetElement();
        }
        if (str == "Dodge")
        {
            return this.GetDodge();
        }
        if (str == "Attack")
        {
            return this.GetAttack();
        }
        if (str == "Defence")
        {
            return this.GetDefence();
        }
        if (str == "MagicPower")
        {
            return this.GetMagicPower();
        }
        if (str == "Accuracy")
        {
            return this.GetHitRate();
        }
        if (str == "CriticalHit")
        {
            return this.GetCritHit();
        }
        if (str == "Move")
        {
            return this.GetMove();
        }
        if (str == "LimitBreak")
        {
            return this.limit;
        }
        if (str == "MoveType")
        {
            return this.GetMoveType();
        }
        if (str == "HP")
        {
            return this.GetHp();
        }
        if (str == "Rare")
        {
            UnitDataObject unitData = ClientData.GetUnitData(this.id);
            if (unitData == null)
            {
                return -1;
            }
            return unitData.rare;
        }
        return -1;
    }
}
