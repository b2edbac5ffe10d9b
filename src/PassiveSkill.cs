/*
 * Describes passive skills as lists of Effect records and answers battle queries against them.
 * Setup loads every PassiveSkill from a JSON text asset, replaces each name with a localized
 * caption, indexes the skills by id and bakes a description per id; GetPassive, GetDetailedDesc
 * and GetDetailedList read those static caches. Each Effect carries a faction, trigger time, type
 * and rate that the lookups match exactly, plus optional lists that narrow the match. The is*
 * queries roll the effect's occurrence chance through BattleLogic.GetRandRange, while the
 * Possible* queries count only effects whose occurrence is 1000 or more and never roll.
 */
using UnityEngine;
using System.Collections.Generic;

public class PassiveSkill
{
	/// <summary>
	/// When an effect fires; isRightEffect compares it exactly, so an effect left at the default
	/// Invalid matches only queries that ask for Invalid.
	/// </summary>
	public enum TriggerTime
	{
		Intermission, //戰鬥前
		StartOfTurn, //每回合開始
		Attacked, //被攻擊
		Countering, //反撃
		FatallyWounded, //死亡感知
		KillingBlow, //我方終結攻撃
		UsingSkill, ///使用技能
		InBattle, //戰鬥中持續發動的效果(不分回合也不點主體)
		UnitPresent, //捨身保護等
		AllyDead, //有友方被殺
		
		Invalid,
	}
	
	/// <summary>
	/// Broad category of an effect; getEffectByType, getSpecialEffect and the damage and element
	/// queries select effects by this value.
	/// </summary>
	public enum Type //效果效果
	{
		EquipSkill, //装備スキルの効果発動
		Property, //可组合 属性ID、行动比、加算值
		Element, //状態異常
		Buff, //状態强化能力
		Terrain, //地形効果
		Damage, //貫通・先制チャンス・攻撃回数
		Special, //特殊効果： 先制反撃・一閃・命運共同体
		Classes, //転職効果
		Loot, //掉落
		Morale,
        Heal,
        Counter,     //反撃属性(項目從繁砍成減法剩6种)
		
		Invalid,
	}
	
	/// <summary>
	/// Fourth key of the four-argument lookups; immunity queries ask for Damage with Immune, and
	/// heal-to-damage queries ask for Damage with Other.
	/// </summary>
	public enum TypeEffect
	{
		Immune, //免疫・回避・反射無効
		Increase, //耐性・カット率・倍率
		Decrease, //耐性・カット率・倍率
		Giving,//赋予
		Other,
		Invalid,
	}
	
	/// <summary>
	/// Stored as ints in Effect.param. Any is -1 and the next member counts from 0, so Sente is 0
	/// and Reflexo 1; getSpecialEffect treats any negative value as no filter.
	/// </summary>
	public enum Special //特殊効果
	{
        Any = -1,
		Sente, //先制反撃
		Reflexo, //一閃
		ChildOfDestiny, //命運共同体
		GodOfWar,	//戰太鼓（2回攻撃可能）
		Calm,		// 平常心（行動回数＋１、反撃不可）
		Analysis,	// 分析（移動數 ＋１、行動不可）
		Temptation,	// 魔の契約（行動回数－１、HP消費有り）
		TheWall,	// 万里の長城（防御部隊）
        TimeBackTrack, // 回軸
        NoKnockBack, // 擊退抗性 ( 被动 )
	}

    /// <summary>
    /// Key in idToSkill and part of both caption keys; Setup skips the name caption for id 0.
    /// </summary>
    public int id = 1;
    /// <summary>
    /// Holds the data name until Setup copies it into IDName and, for nonzero ids, overwrites it
    /// with the localized caption.
    /// </summary>
    public string name = "none";
    public string IDName = "none";
    /// <summary>
    /// Effects in data order; every single-effect lookup returns the first match in this order, and
    /// all lookups give null or false when the list is null.
    /// </summary>
    public List<Effect> property = null;
    public int rare = 1;

    /// <summary>
    /// One effect entry. Faction, timing, effectType and effectRate decide which queries see it;
    /// the lists narrow it further, and a null list makes its has* test return false.
    /// </summary>
    public class Effect
    {
        public int id;

        /// <summary>
        /// Chance out of 1000. At 1000 or more isProb is false and the Possible* queries accept the
        /// effect; at 250, only isOccurrence can accept it, when the draw from GetRandRange(0,
        /// 1000) is below 250.
        /// </summary>
        public int occurrence = 1000;
        public int power = 100;

        public Unit.Faction faction = Unit.Faction.Invalid;
        public PassiveSkill.TriggerTime timing = PassiveSkill.TriggerTime.Invalid;

        public PassiveSkill.Type effectType = PassiveSkill.Type.Invalid;
        public PassiveSkill.TypeEffect effectRate = PassiveSkill.TypeEffect.Invalid;

        /// <summary>
        /// Percentage; GetRatio divides by 100, so 150 gives 1.5 and the default 100 gives 1.0.
        /// </summary>
        public float propertyMultiplier = 100;
        public int propertyAdder = 0;

        public List<Unit.Element> factionElement { get; set; }
        public int factionGender { get; set; }
        public List<int> factionClass { get; set; }

        public List<Skill.Type> skillTypeList { get; set; }
		public List<Unit.Property> propList { get; set; }
		public List<Unit.Element> elemList { get; set; }
        /// <summary>
        /// Meaning depends on the effect: skill ids with -1 as any for hasTargetID, Special values
        /// for getSpecialEffect, and a Skill.Usage in the first slot for HealUsage.
        /// </summary>
        public List<int> param { get; set; }

        public int GetID()
        {
            return this.id;
        }

        
        public int GetOccurrence()
        {
            return this.occurrence;
        }

        public int GetPower()
        {
            return this.power;
        }

        public Unit.Faction GetTarget()
        {
            return this.faction;
        }

        public PassiveSkill.TriggerTime GetTime()
        {
            return this.timing;
        }

        public PassiveSkill.Type GetEffectType()
        {
            return this.effectType;
        }

        public PassiveSkill.TypeEffect GetEffectRate()
        {
            return this.effectRate;
        }

        public float GetRatio()
        {
            return this.propertyMultiplier / 100;
        }

        public int GetAdder()
        {
            return this.propertyAdder;
        }

        public List<Unit.Element> getFactionElem()
        {
            return this.factionElement;
        }
        public int getFactionGender()
        {
            return this.factionGender;
        }
        public List<int> getFactionClass()
        {
            return this.factionClass;
        }
        public List<Skill.Type> getSkTypeList()
        {
            return this.skillTypeList;
        }

		public List<Unit.Property> getPopList()
		{
			return this.propList;
		}
		
		public List<Unit.Element> getElemList()
		{
			return this.elemList;
		}

        /// <summary>
        /// Turns an empty list into null so callers need only a null check; HealUsage relies on
        /// this before reading index 0.
        /// </summary>
        public List<int> getParam()
        {
            if (null != this.param && 1 > this.param.Count)
                return null;

            return this.param;
        }

        /// <summary>
        /// Gives -1 when the list is null or idx is outside 0..Count-1; for param [5, 7], idx 1
        /// gives 7 and idx 2 gives -1.
        /// </summary>
        public int getTargetParam(int idx)
        {
            if (null == this.param)
                return -1;

            return (idx < this.param.Count && 0 <= idx) ? this.param[idx] : -1;
        }

        public bool isProb() // 不是機率
        {
            return GetOccurrence() < 1000;
        }

        /// <summary>
        /// Each call consumes one random draw; the effect fires when the draw is below occurrence.
        /// </summary>
        public bool isOccurrence()
        {
            int result = BattleLogic.GetRandRange(0, 1000);

            return (result < GetOccurrence());
        }

        /// <summary>
        /// Exact match on all four keys with no wildcard, so an effect answers only queries naming
        /// its own faction, timing, type and rate.
        /// </summary>
        public bool isRightEffect(Unit.Faction useObj, PassiveSkill.TriggerTime time, PassiveSkill.Type eType, PassiveSkill.TypeEffect eRate)
        {
            if (faction == useObj
                && timing == time
                && effectType == eType && effectRate == eRate)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ignores effectRate, which lets getPSEffects gather effects of every rate together.
        /// </summary>
        public bool isRightEffect(Unit.Faction useObj, PassiveSkill.TriggerTime time, PassiveSkill.Type eType)
        {
            if (faction == useObj
                && timing == time
                && effectType == eType)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Element.All in the list matches any element.
        /// </summary>
        public bool hasElement(Unit.Element uElem)
        {
            if (null != elemList)
            {
                if (elemList.Contains(uElem) || elemList.Contains(Unit.Element.All))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Matches a skill by its broad class (magic or physical), by its exact skillType, or
        /// through Skill.Type.All; a null or empty list never matches.
        /// </summary>
        public bool hasSkillType(Skill skill)
        {
			if (skillTypeList == null || skillTypeList.Count == 0)
                return false;

			// Alchemy counts as magic even when IsMagic is false. The value is cast from
			// BattleLogic.AtkType into Skill.Type, so the two tests below hold only when the
			// members of both enums share numeric values.
			Skill.Type magType2 = skill.IsMagic || skill.skillType == Skill.Type.Alchemy ?
					  (Skill.Type)BattleLogic.AtkType.MagicDamage : (Skill.Type)BattleLogic.AtkType.PhysicalDamage;
				
			if (magType2 == Skill.Type.MagicDamage && skillTypeList.Contains(Skill.Type.MagicDamage))
				return true;
			
			if (magType2 == Skill.Type.PhysicalDamage && skillTypeList.Contains(Skill.Type.PhysicalDamage))
				return true;
			
			if (skillTypeList.Contains(skill.skillType) || skillTypeList.Contains(Skill.Type.All))
				return true;

            return false;
        }
		
		/// <summary>
		/// Property.All in the list matches any property; the property-filtered getPSEffect relies
		/// on this.
		/// </summary>
		public bool hasUnitProp (Unit.Property uProp)
		{
			if (null != propList)
			{
				if (propList.Contains(uProp) || propList.Contains(Unit.Property.All))
					return true;
			}
			
			return false;
		}
		 

		/// <summary>
		/// A -1 in param matches every skill id.
		/// </summary>
		public bool hasTargetID (int targetID)
		{
			if (null != param)
			{
				if ( param.Contains(targetID) || param.Contains(-1) )
					return true;
			}
			
			return false;
		}
        public bool hasFactionElement(Unit.Element element)
        {
            if (null != factionElement)
            {
                if (factionElement.Contains(element) || factionElement.Contains(Unit.Element.All))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// A -1 in factionClass matches every class, the same wildcard rule as hasTargetID.
        /// </summary>
        public bool hasFactionClass(int classType)
        {
            if (null != factionClass)
            {
                if (factionClass.Contains(classType) || factionClass.Contains(-1))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// True when the first param, read as a Skill.Usage, is a heal usage by Skill.UsageHeal; a
        /// missing or empty param gives false through getParam.
        /// </summary>
        public bool HealUsage()
        {
            return (null != getParam() && Skill.UsageHeal((Skill.Usage)getParam()[0]));
        }
    }

    /// <summary>
    /// First effect matching all four keys, or null; later matches are ignored.
    /// </summary>
    public Effect getPSEffect(Unit.Faction faction, PassiveSkill.TriggerTime timing, PassiveSkill.Type type, PassiveSkill.TypeEffect rate)
    {
        if (null != property)
        {
            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].isRightEffect(faction, timing, type, rate))
                {
                    return property[i];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Every effect matching faction, timing and type whatever its rate, or null instead of an
    /// empty list, so callers test for null.
    /// </summary>
    public List<Effect> getPSEffects(Unit.Faction faction, PassiveSkill.TriggerTime timing, PassiveSkill.Type type)
    {
        if (null != property)
        {
            List<Effect> result = new List<Effect>();

            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].isRightEffect(faction, timing, type))
                {
                    result.Add(property[i]);
                }
            }

            return ((result.Count > 0) ? result : null);
        }
        return null;
    }

    public List<Effect> getPSEffects(Unit.Faction faction, PassiveSkill.TriggerTime timing, PassiveSkill.Type type, PassiveSkill.TypeEffect rate)
    {
        if (null != property)
        {
            List<Effect> result = new List<Effect>();

            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].isRightEffect(faction, timing, type, rate))
                {
                    result.Add(property[i]);
                }
            }

            return ((result.Count > 0) ? result : null);
        }
        return null;
    }

    /// <summary>
    /// Property.Max means no property filter. Otherwise an effect passing the three keys but
    /// lacking that property (and All) is skipped, so a later effect can still match.
    /// </summary>
    public Effect getPSEffect(Unit.Faction faction, PassiveSkill.TriggerTime timing, PassiveSkill.Type type, Unit.Property unitProperty = Unit.Property.Max) //默认为Max
    {
        if (null != property)
        {
            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].isRightEffect(faction, timing, type))
                {
					if ( unitProperty != Unit.Property.Max && !property[i].hasUnitProp(unitProperty) )
						continue;
					
					return property[i];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// First effect of the given type, ignoring faction, timing and rate.
    /// </summary>
    public Effect getEffectByType(PassiveSkill.Type type)
    {
        if (null != property)
        {
            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].GetEffectType() == type)
                {
                    return property[i];
                }
            }
        }
        return null;
    }

    public Effect getEffectById(int Id)
    {
        if (null != property)
        {
            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].GetID() == Id)
                {
                    return property[i];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// With Any or another negative value, returns the first Special effect; otherwise param must
    /// contain the Special value, so param [1] matches Reflexo.
    /// </summary>
    public Effect getSpecialEffect(PassiveSkill.Special specParam = PassiveSkill.Special.Any)
    {
        if (null != property)
        {
            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].GetEffectType() == PassiveSkill.Type.Special)
                {
                    if ((int)specParam < 0 || ( null != property[i].param && property[i].param.Contains((int)specParam)))
                        return property[i];
                }
            }
        }
        return null;
    }


    /// <summary>
    /// The list is created only when a Special effect is found, so the result is null, never empty,
    /// when there are none.
    /// </summary>
    public List<Effect> getSpecialEffects()
    {
        if (null == property) return null;

        List<Effect> lEffect = null;

        for (int i = 0; i < property.Count; ++i)
        {
            if (property[i].GetEffectType() == PassiveSkill.Type.Special)
            {
                if ( null == lEffect ) lEffect = new List<Effect>();
                lEffect.Add(property[i]);
            }
        }

        return lEffect;
    }
	
	/// <summary>
	/// ratio starts at 1 so callers can multiply by it even on false. Only the first
	/// Enemy/UsingSkill/Element effect is examined; the roll runs only after its element test
	/// passes, and a miss on either returns false without checking later effects.
	/// </summary>
	public bool isEnemyElementChange(Unit.Element elem, out float ratio)
	{
		ratio = 1;
		if ( null != property )
		{
			Effect effect = getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Element, Unit.Property.Max);
			
			if ( null != effect && effect.hasElement(elem) && effect.isOccurrence())
			{
				ratio = effect.GetRatio();
				return true;
			}
		}

		return false;
	}

    /// <summary>
    /// Deterministic form of isEnemyElementChange: the same first effect counts only when its
    /// occurrence is 1000 or more, and no random number is drawn.
    /// </summary>
    public bool PossibleEnemyElementChange(Unit.Element elem, out float ratio)
    {
        ratio = 1;
        if (null != property)
        {
            Effect effect = getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Element, Unit.Property.Max);

            if (null != effect && effect.hasElement(elem) && !effect.isProb())
            {
                ratio = effect.GetRatio();
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Same as isEnemyElementChange for the Player faction's element effect.
    /// </summary>
    public bool isMyElementChange(Unit.Element elem, out float ratio)
    {
        ratio = 1;
        if (null != property)
        {
            Effect effect = getPSEffect(Unit.Faction.Player, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Element, Unit.Property.Max);

            if (null != effect && effect.hasElement(elem) && effect.isOccurrence())
            {
                ratio = effect.GetRatio();
                return true;
            }
        }

        return false;
    }

    public bool PossibleMyElementChange(Unit.Element elem, out float ratio)
    {
        ratio = 1;
        if (null != property)
        {
            Effect effect = getPSEffect(Unit.Faction.Player, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Element, Unit.Property.Max);

            if (null != effect && effect.hasElement(elem) && !effect.isProb())
            {
                ratio = effect.GetRatio();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Visits every Enemy/UsingSkill/Damage effect in order and returns the ratio of the first that
    /// passes its roll and matches the skill. The roll comes before the match tests, so each effect
    /// visited uses a draw even if it is then skipped.
    /// </summary>
    public bool isEnemyDamageChange(Skill skill, out float ratio)
    {
        ratio = 1;
        if (null != property)
        {
            List<Effect> effects = getPSEffects(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Damage);
			
            if (null == effects)
                return false;

            foreach (Effect effect in effects)
            {
                if (effect != null && effect.isOccurrence())
                {
					bool isElement = effect.hasElement((Unit.Element)skill.Element);
					bool isSkillType = effect.hasSkillType(skill);
					bool isTargetID = effect.hasTargetID(skill.id);
					
					// An effect applies when it matches both skill type and element, lists the
					// skill id, or has one list empty while the other matches, so an empty list
					// means no filter on that side. Example: empty skillTypeList and elemList
					// holding the skill's element make the skip test false, so it applies; with
					// both lists empty it is skipped unless the id matches.
					if ( isSkillType && isElement ) {}
					else if ( isTargetID ) {}
					else if ( (effect.skillTypeList != null && effect.skillTypeList.Count != 0 || !isElement) && (effect.elemList != null && effect.elemList.Count != 0 || !isSkillType) ) 
						continue;
	
					ratio = effect.GetRatio();
					return true;
                }
            }
        }

        return false;
    }

    public bool PossibleEnemyDamageChange(Skill skill, out float ratio)
    {
        ratio = 1;
        if (null != property)
        {
            List<Effect> effects = getPSEffects(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Damage);

            if (null == effects)
                return false;

            foreach (Effect effect in effects)
            {
                // Only effects that cannot fail count, so the preview result is not random.
                if (effect != null && !effect.isProb())
                {
                    bool isElement = effect.hasElement((Unit.Element)skill.Element);
                    bool isSkillType = effect.hasSkillType(skill);
                    bool isTargetID = effect.hasTargetID(skill.id);

                    if (isSkillType && isElement) { }
                    else if (isTargetID) { }
                    else if ((effect.skillTypeList != null && effect.skillTypeList.Count != 0 || !isElement) && (effect.elemList != null && effect.elemList.Count != 0 || !isSkillType))
                        continue;

                    ratio = effect.GetRatio();
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Player-faction version of isEnemyDamageChange with the same order, roll and matching rules.
    /// </summary>
    public bool isMyDamageChange(Skill skill, out float ratio)
    {
        ratio = 1;
        if (null != property)
        {
            List<Effect> effects = getPSEffects(Unit.Faction.Player, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Damage);

            if (null == effects)
                return false;

            foreach (Effect effect in effects)
            {
                if (effect != null && effect.isOccurrence())
                {
					bool isElement = effect.hasElement((Unit.Element)skill.Element);
					bool isSkillType = effect.hasSkillType(skill);
					bool isTargetID = effect.hasTargetID(skill.id);
					
					if ( isSkillType && isElement ) {}
					else if ( isTargetID ) {}
					else if ( (effect.skillTypeList != null && effect.skillTypeList.Count != 0 || !isElement) && (effect.elemList != null && effect.elemList.Count != 0 || !isSkillType) ) 
						continue;
	
					ratio = effect.GetRatio();
					return true;
                }
            }
        }

        return false;
    }

    public bool PossibleMyDamageChange(Skill skill, out float ratio)
    {
        ratio = 1;
        if (null != property)
        {
			List<Effect> effects = getPSEffects(Unit.Faction.Player, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Damage);
			
			if ( null == effects )
				return false;
			
            foreach (Effect effect in effects)
            {
                if (effect != null && !effect.isProb())
                {
					bool isElement = effect.hasElement((Unit.Element)skill.Element);
					bool isSkillType = effect.hasSkillType(skill);
					bool isTargetID = effect.hasTargetID(skill.id);
					
					if ( isSkillType && isElement ) {}
					else if ( isTargetID ) {}
					else if ( (effect.skillTypeList != null && effect.skillTypeList.Count != 0 || !isElement) && (effect.elemList != null && effect.elemList.Count != 0 || !isSkillType) ) 
						continue;
	
					ratio = effect.GetRatio();
					return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Uses only the first Enemy/UsingSkill/Damage/Immune effect; when it matches by skill type or
    /// listed id, the result is that effect's single roll.
    /// </summary>
    public bool isImmuneEnemyDamage(Skill skill)
    {
        Effect effect = getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Damage, PassiveSkill.TypeEffect.Immune);

        if (null != effect)
        {
			if (effect.hasSkillType(skill) || effect.hasTargetID (skill.id) ) 
			{
				return effect.isOccurrence();
			}
        }

        // Runs only when the skill matched neither check above, so an immune effect gets one
        // draw on one call.
        if (null != effect && null != effect.getSkTypeList() && effect.isOccurrence())//新增 取得List
        {
            List<Skill.Type> skTypeList = effect.getSkTypeList();
            // A non-null but empty list arrives here after the roll; it is logged with this
            // passive skill's id and counts as no immunity.
            if (skTypeList == null || skTypeList.Count == 0)
            {
                Debug.LogError("PSkill " + id.ToString() + ", no skTypeList");
                return false;
            }
            // Only the first list entry is compared, against the skill's magic or physical class,
            // with Alchemy again counted as magic.
            BattleLogic.AtkType atkType = (skill.IsMagic || skill.skillType == Skill.Type.Alchemy) ? BattleLogic.AtkType.MagicDamage : BattleLogic.AtkType.PhysicalDamage;
            if (BattleLogic.AtkType.MagicDamage == atkType && skTypeList[0] == Skill.Type.MagicDamage)
                return true;
            if (BattleLogic.AtkType.PhysicalDamage == atkType && skTypeList[0] == Skill.Type.PhysicalDamage)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Same two checks without drawing: only an effect with occurrence 1000 or more counts. A
    /// matching but uncertain effect falls through to the second check, which also rejects it.
    /// </summary>
    public bool PossibleImmuneDamage(Skill skill)
    {
        Effect effect = getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Damage, PassiveSkill.TypeEffect.Immune);

        if (null != effect)
        {
            if (effect.hasSkillType(skill) || effect.hasTargetID(skill.id))
            {
                if (!effect.isProb())
                    return true;
            }
        }

        if (null != effect && null != effect.getSkTypeList() && !effect.isProb())//新增 取得List
        {
            List<Skill.Type> skTypeList = effect.getSkTypeList();
            if (skTypeList == null || skTypeList.Count == 0)
            {
                Debug.LogError("PSkill " + id.ToString() + ", no skTypeList");
                return false;
            }
            BattleLogic.AtkType atkType = (skill.IsMagic || skill.skillType == Skill.Type.Alchemy) ? BattleLogic.AtkType.MagicDamage : BattleLogic.AtkType.PhysicalDamage;
            if (BattleLogic.AtkType.MagicDamage == atkType && skTypeList[0] == Skill.Type.MagicDamage)
                return true;
            if (BattleLogic.AtkType.PhysicalDamage == atkType && skTypeList[0] == Skill.Type.PhysicalDamage)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true at the first Enemy/UsingSkill/Damage/Other effect with a heal usage whose roll
    /// succeeds; a failed roll moves on to the next such effect.
    /// </summary>
    public bool isHealGiveDamage(Skill skill)
    {
        if (null != property)
        {
            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].isRightEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Damage, PassiveSkill.TypeEffect.Other)
                    && property[i].HealUsage() )
                {
                    if (property[i].isOccurrence())
                        return true;
                }
            }
        }

        return false;
    }

    public bool PossibleHealGiveDamage(Skill skill)
    {
        if (null != property)
        {
            for (int i = 0; i < property.Count; ++i)
            {
                if (property[i].isRightEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Damage, PassiveSkill.TypeEffect.Other)
                    && property[i].HealUsage())
                {
                    if (!property[i].isProb())
                        return true;
                }
            }
        }

        return false;
    }

    #region property

    /// <summary>
    /// Setup assigns the deserialized list here, replacing the one it creates.
    /// </summary>
    private static List<PassiveSkill> protoPassiveSkills = null;
    private static Dictionary<int, PassiveSkill> idToSkill = null;


    #endregion

    /// <summary>
    /// Returns null for an unknown id. When the index is null it calls Skill.GetSkill(0) and then
    /// reads idToSkill directly, so that call must leave the index built.
    /// </summary>
    public static PassiveSkill GetPassive(int skillId)
    {
        // 取得被動技能資料 (資料庫實體與外部之間的介面)
        // Return passive skill data
        PassiveSkill toReturn = null;

        if (null == idToSkill) {Skill.GetSkill(0);}
        if (idToSkill.ContainsKey(skillId)) {toReturn = idToSkill[skillId];}

        return toReturn;
    }

	#region 敘述文字

	/// <summary>
	/// One description per passive skill id, baked by Setup; GetDetailedDesc runs Setup while this
	/// is null.
	/// </summary>
	private static Dictionary<int, string> detailedDescCache;
	
	/// <summary>
	/// An unknown id gives an empty string, not null.
	/// </summary>
	public static string GetDetailedDesc( int psid )
	{
		if (null == detailedDescCache)
		{
            Setup();
        }
		
		string descCache = string.Empty;
		if (detailedDescCache.TryGetValue( psid, out descCache ) == false)
		{
			return string.Empty;
		}
		return descCache;
	}

	/// <summary>
	/// Splits on ';', so A;B yields [A, B]; an empty or missing description gives null, not an
	/// empty list.
	/// </summary>
	public static List<string> GetDetailedList( int psid )
	{
        if (protoPassiveSkills == null)
            Setup();
		string desc = GetDetailedDesc(psid);
		if ( string.IsNullOrEmpty(desc) )
		{
			return null;
		}

        string[] td = desc.Split(';');
        System.Collections.Generic.List<string> wordRet = new System.Collections.Generic.List<string>(td);

		return wordRet;
	}
	
	#endregion 敘述文字


    /// <summary>
    /// Rebuilds every static cache. A repeat call logs warnings and clears the collections first,
    /// so it reloads rather than adding duplicates; Dictionary.Add throws if two entries share an
    /// id.
    /// </summary>
    public static void Setup()
    {
        if (null == protoPassiveSkills)
        {
            protoPassiveSkills = new List<PassiveSkill>();
        }
        else
        {
            Debug.LogWarning("!!!!!!!!!!!!!!!!!!!!!");
        }
        if (null == idToSkill)
        {
            idToSkill = new Dictionary<int, PassiveSkill>();
        }
        else
        {
            Debug.LogWarning("!!!!!!!!!!!!!!!!!!!!!");
        }
        protoPassiveSkills.Clear();
        idToSkill.Clear();

		if ( null == detailedDescCache )
		{
			detailedDescCache = new Dictionary<int, string>();
		}
		detailedDescCache.Clear();
		
		//////////////////

        string path = "StaticData/PassiveSkill.txt";

        string returnLoad;
        returnLoad = AssetManager.GetInstance().LoadTXT(path);

        protoPassiveSkills = LitJson.JsonMapper.ToObject<List<PassiveSkill>>(returnLoad);

        foreach (PassiveSkill skill in protoPassiveSkills)
        {
            // The data name is kept in IDName before the caption replaces it; id 0 keeps its data
            // name.
            skill.IDName = skill.name;
            if (skill.id != 0)
                skill.name = Caption.Get("P_Skill_" + skill.id);
            idToSkill.Add(skill.id, skill);
			
			// Descriptions are baked once per load, so later reads come from the cache without
			// another Caption call.
			detailedDescCache.Add( skill.id, skill.BakeDetailedDesc() );
        }
    }

    /// <summary>
    /// Only the TC setting produces text, from caption key P_Skill_Info_Desc_ plus id; JP, Eng and
    /// other settings return an empty string, which GetDetailedList turns into null.
    /// </summary>
    public string BakeDetailedDesc()
    {
        if (LanguageLoader.LanguageVer.Equals("TC"))
        {
            return BakeDetailedDescTC();
        }
        else if (LanguageLoader.LanguageVer.Equals("JP"))
        {
        }
        else if (LanguageLoader.LanguageVer.Equals("Eng"))
        {
        }
        return string.Empty;
    }

	private string BakeDetailedDescTC ()
	{
		string	descCache = string.Empty;

        descCache = Caption.Get("P_Skill_Info_Desc_" + id.ToString());
		
		return descCache;
	}
}
