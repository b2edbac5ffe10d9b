/*
 * Holds one unit's static data and derives values from it: the prefab path, the voice folder path,
 * the KP value with an optional activity multiplier, whether a skill may be equipped, and stats.
 * The stats are computed by UnitNumericalData from each maximum value and its curve type. Static
 * helpers classify unit ids by numeric range, and GetModelPath relies on IsMyMainUnit to pick a
 * built-in avatar. GetKP, CanEquipSkill, GetMoveType and GetHp all read ClientData tables, so
 * those tables must be loaded first.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Unit data object.
/// </summary>
public class UnitDataObject
{
    public int id { get; set; }

    public string name { get; set; }

    public bool isEpic { get; set; }

    #region Class and Role
    public int _class { get; set; }
    #endregion

    public int rare { get; set; }

    public int levelCap { get; set; }

    public int gender { get; set; }

    public int passiveSkill { get; set; }

    public int element { get; set; }

    public int Height { get; set; }   
    public int move { get; set; } 
    public int curveHP { get; set; }
    public int curveAtk { get; set; }
    public int curveDef { get; set; }
    public int curveMag { get; set; }
    public int curveDod { get; set; }
    public int curveHit { get; set; }
    public int curveCri { get; set; }
    public int curveExp { get; set; }
    public int maxHP { get; set; }
    public int maxAtk { get; set; }
    public int maxDef { get; set; }
    public int maxMag { get; set; }
    public int maxDod { get; set; }
    public int maxHit { get; set; }
    public int maxCri { get; set; }
    public int block { get; set; }
    public int counter { get; set; }

    /// <summary>
    /// Fixed Skill Id
    /// </summary>
    public List<int> fixedSkill { get; set; }

    //3D Model
    public string model { get; set; }
    public bool isProp;
    public object extraModel { get; set; }
    public object extraFunction { get; set; }
    public bool noTurn;
    public int CV { get; set; }

    public int image { get; set; }
    public int size { get; set; }

    //WeaponModel
    public int weapon { get; set; }

	public List<int> weapon_type { get; set; }

    public bool dismiss;

    /// <summary>
    /// Ids 0 through 1999 are main units; 1999 returns true, while 2000 or any negative id returns
    /// false.
    /// </summary>
    public static bool IsMyMainUnit(int unit_id)
    {
        if (unit_id >= 2000) return false;
        if (unit_id < 0) return false;
        return true;
    }

    //Generic / template unit
    public static bool IsGenericUnit(int unit_id)
    {
        return unit_id >= 5000 && unit_id < 6000;
    }

    //Normal or boss monster
    public static bool IsMonster(int unit_id)
    {
        // Ids 4000–4999 and every id from 6000 up count as monsters. An id such as 2500 or 5500
        // does not; 5500 is generic instead.
        return (unit_id >= 4000 && unit_id < 5000)
            || unit_id >= 6000
            ;
    }

    /// <summary>
    /// Predicate for ClientData's activity lookup that matches only entries whose type is
    /// dismissKPMul; GetKP uses it to find a KP multiplier.
    /// </summary>
    private static ClientData.ActivityDataObjectPred avo = delegate (ClientData.ActivityDataObject data)
    {
        if (data.type != "dismissKPMul") return false;
        return true;
    };

	public static bool CanDismiss(int id)
	{
		// Unknown ids return false; otherwise the result is the dismiss flag of the unit
		// ClientData holds for that id, not this instance's flag.
		UnitDataObject un = ClientData.GetUnitData (id);
		if (un == null)
			return false;
		return un.dismiss;
	}

	/// <summary>
	/// Negative ids give null. Props use model as given plus .prefab, without the Unit/ prefix.
	/// Main units ignore model: id 1200 maps to the male avatar and id 800 to the female one. Other
	/// units use model, or the fixed name 3003 when it is empty, under Unit/.
	/// </summary>
	public string GetModelPath()
    {
        //Invalid id
        if (id < 0) return null;

        string model_path = string.Empty;

        if (isProp) model_path = model + ".prefab";
        else
        {
            //Main unit
            if (IsMyMainUnit(id))
            {
                //male
                if (id >= 1000) model_path = "Unit/_builtin/AvatarUnit_Male.prefab";
                else model_path = "Unit/_builtin/AvatarUnit_Female.prefab";
            }
            else
            {
                model_path = !string.IsNullOrEmpty(model) ? model : "3003";
                model_path = "Unit/" + model_path + ".prefab";
            }
        }

        return model_path;
    }

    public string GetCVPath()
    {
        // Returns null when id or CV is negative; CV 12 gives Unit/CV/12/, a folder path with a
        // trailing slash.
        if (id < 0 || this.CV < 0) return null;
        return "Unit/CV/" + CV.ToString() + "/";
    }

    /// <summary>
    /// 取得這個角色的KP
    /// </summary>
    /// <param name="lv">經驗等級</param>
    /// <param name="limit">突破等級</param>
    /// <returns></returns>
    public int GetKP(int lv, int limit = 0)
    {
        LevelInfoObject levelObj = ClientData.GetLevelInfo(lv);
        // Example: with rare 3, a level-row rare[2] of 100, a level-1 rare[2] of 20 and limit 2,
        // the result is 100 + 2 * 20 = 140.
        int basicValue = levelObj.rare[this.rare - 1] + limit * ClientData.GetLevelInfo(1).rare[this.rare - 1];

        //活動調整KP
        var data = ClientData.instance.GetActivityDataObject(avo);
        if (data != null)
        {
            Debug.LogWarning(" activity : dismissKPMul");
            // The activity value is in thousandths, and multiplying first means integer division
            // truncates only once: 140 * 1500 / 1000 = 210.
            basicValue = basicValue * data.value / 1000;
        }
        return basicValue;
    }

    //this unit can equip the skill with skillID or not
    public bool CanEquipSkill(int skillID)
    {
        Skill skill = Skill.GetSkill(skillID);
        PassiveSkill pSkill = PassiveSkill.GetPassive(this.passiveSkill);
        ClassObject cs = ClientData.instance.GetClassData(_class);
        bool equip = false;

        if (cs == null || skill == null)
        {
            Debug.LogWarning("Bad unit data: " + id);
            return false;
        }

        // A non-empty equipedUnits list overrides every other rule: only the ids it names can
        // equip the skill, regardless of class or passive skill.
        if (skill.equipedUnits == null || skill.equipedUnits.Count <= 0)
        {
            //can equip skill by role (usual case)
            if (cs.skill.Contains((int)(skill.skillType))) equip = true;

            //can equip skill by passive skill
            if (pSkill != null)
            {
                PassiveSkill.Effect effect = pSkill.getEffectByType(PassiveSkill.Type.EquipSkill);
                if (effect != null)
                {
                    // The passive EquipSkill effect grants equipping when it matches either the
                    // skill's type or its exact id.
                    if (effect.hasSkillType(skill) || effect.hasTargetID(skillID))
                        equip = true;
                }
            }
        }
        //can equip skill by unit itself (special case)
        else
        {
            if (skill.equipedUnits.Contains(id)) equip = true;
        }

        return equip;
    }
    
    #region numerical				
    public int GetElement()
    {
        return element;
    }

    /// <summary>
    /// Fixed at 1, so every stat getter below returns level-1 values.
    /// </summary>
    public int GetLv()
    {
        return 1;
    }

    public int GetAttack()
    {
        return UnitNumericalData.getNewAtk(maxAtk, (UnitNumericalData.TalentType)curveAtk, GetLv());
    }

    public int GetDefence()
    {
        return UnitNumericalData.getNewDef(maxDef, (UnitNumericalData.TalentType)curveDef, GetLv());
    }

    public int GetHitRate()
    {
        return UnitNumericalData.getNewHit(maxHit, (UnitNumericalData.TalentType)curveHit, GetLv());
    }

    public int GetDodge()
    {
        return UnitNumericalData.getNewDod(maxDod, (UnitNumericalData.TalentType)curveDod, GetLv());
    }

    public int GetCritHit()
    {
        return UnitNumericalData.getNewCrt(maxCri, (UnitNumericalData.TalentType)curveCri, GetLv());
    }

    public int GetMagicPower()
    {
        return UnitNumericalData.getNewMp(maxMag, (UnitNumericalData.TalentType)curveMag, GetLv());
    }

    public int GetMove()
    {
        return this.move;
    }

    public int GetClass()
    {
        return this._class;
    }

    public int GetMoveType()
    {
        int cs = this.GetClass();
        if (cs < 0 || cs >= ClientData.instance.StaticClassData.Length)
            return -1;
        return ClientData.instance.StaticClassData[cs].type;
    }

    public int GetHp()
    {
        // Reads maxHP and curveHP from the object ClientData.GetUnitData returns for this id,
        // rather than from this instance's own fields.
        UnitDataObject unitData = ClientData.GetUnitData(this.id);
        return UnitNumericalData.getNewHp(unitData.maxHP, (UnitNumericalData.TalentType)unitData.curveHP, this.GetLv());
    }

    /// <summary>
    /// Unknown names return -1, the same value GetMoveType returns for an out-of-range class. Level
    /// is always 1 and LimitBreak is always 0 here.
    /// </summary>
    public int GetPropertyByStr(string str)
    {
        if (str == "Level") return 1;
        if (str == "UnitClass") return GetClass();
        if (str == "UnitElem") return GetElement();
        if (str == "Dodge") return GetDodge();
        if (str == "Attack") return GetAttack();
        if (str == "Defence") return GetDefence();
        if (str == "MagicPower") return GetMagicPower();
        if (str == "Accuracy") return GetHitRate();
        if (str == "CriticalHit") return GetCritHit();
        if (str == "Move") return GetMove();
        if (str == "LimitBreak") return 0;
        if (str == "MoveType") return GetMoveType();
        if (str == "HP") return GetHp();
        if (str == "Rare") return this.rare;
        return -1;
    }

    public int GetMaxLv()
    {
        // Starts at 30 and adds 10 for each of rarities 3, 4 and 5 reached: rare 2 gives 30, rare
        // 4 gives 50, and rare 5 or higher gives 60.
        int baseLv = 30;
        if (this.rare >= 3) baseLv += 10;
        if (this.rare >= 4) baseLv += 10;
        if (this.rare >= 5) baseLv += 10;
        return baseLv;
    }
    #endregion numerical
}
