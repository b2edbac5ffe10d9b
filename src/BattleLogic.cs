/*
 * Resolves one attacker-versus-defender exchange and reports it in a BattleInfo, whose damage
 * amount exists only as a string made by DeEncode with Key. Two parallel chains exist. The Probe
 * methods forecast an outcome for given positions, mostly consult passive effects with an
 * occurrence of at least 1000 instead of rolling, and leave buff uses untouched. GetResult and the
 * Calculator methods roll hits, criticals, blocks and counters, test passive occurrence, and
 * update buff counters and lists. Every roll draws from the static randTable, so InitRTable must
 * run first, and the number and order of draws decide later outcomes.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class BattleLogic
{
	/// <summary>
	/// Each member reuses the numeric value of the matching Skill.Type, so the two enums can be
	/// cast into each other.
	/// </summary>
	public enum AtkType { PhysicalDamage = (int)Skill.Type.PhysicalDamage, MagicDamage = (int)Skill.Type.MagicDamage }
	/// <summary>
	/// Result record of one exchange, filled by ProbeResultValue, GetResult or
	/// GetSkillCounterResult. The subject is the acting unit A and the object is the target B.
	/// </summary>
	public class BattleInfo
	{
		/// <summary>
		/// Outcome kinds. The helper methods below group them: Knockback and AssaultAndKnock both
		/// count as knockback, and Assault and AssaultAndKnock both count as assault.
		/// </summary>
		public enum BattleResult
		{
			NoDamage,
			Damage,
			Flee,
			Block,
			Heal,
			Immune,
			Counter,
			SpecialCounter,
			LifeSteal,
			Knockback,
			Assault,
			SuddenDeath,
			Song,
			AssaultAndKnock,
		}

		/// <summary>
		/// Buff outcome of a skill. Buff is set for pure-buff and buff-zone skills, and CancelBuff
		/// when a skill clears debuffs.
		/// </summary>
		public enum BuffStatus
		{
			NoBuff,
			Buff,
			DeBuff,
			CancelBuff
		}

		/// <summary>
		/// Set by the element methods from the base element factor before passives: above 1 gives
		/// Overcome, below 1 gives Vulner, exactly 1 gives Balance.
		/// </summary>
		public enum ElementBalance
		{
			Balance,
			Overcome,
			Vulner
		}

		/// <summary>
		/// Set by the class bonus methods; it stays at its default when a class-immunity passive on
		/// the target applies.
		/// </summary>
		public enum ClassesBalance
		{
			Balance,
			Overcome,
			Vulner
		}

		/// <summary>
		/// Height comparison result written by the terrain methods; a terrain-immunity passive on
		/// the target resets it to Balance.
		/// </summary>
		public enum TerrainBalance
		{
			Balance,
			Overcome,
			Vulner
		}

		/// <summary>
		/// Says whose movement resolves first; only Self is assigned in this class.
		/// </summary>
		public enum TriggerOrder
		{	
			Same,
			Self,
			Target
		}

		/// <summary>
		/// Damage or heal amount, stored as the string returned by DeEncode.BattleEncryptFast with
		/// Key and read back with BattleDecryptFast. Every change decrypts, edits and re-encrypts
		/// it.
		/// </summary>
		public string Damage = string.Empty;
		public int Heal;
		public int StealHP;
		/// <summary>
		/// Ids of the attacker's and the defender's passive-skill sets. One is written whenever a
		/// passive effect on that side changes the outcome, so a later write replaces an earlier
		/// one.
		/// </summary>
		public int APassiveSkillId;
		public int BPassiveSkillId;
		/// <summary>
		/// Defaults to 1, but GetResult overwrites it with skill.MoraleAdd and TargetMorale with
		/// skill.TargetMoraleDesc.
		/// </summary>
		public int OwnMorale = 1;

		public int TargetMorale;
		/// <summary>
		/// Starts as Damage, so a record nobody classified still counts as dealing damage in
		/// isDealingDamage.
		/// </summary>
		public BattleResult Result = BattleResult.Damage;
		public BuffStatus BuffResult;
		public ElementBalance ElementResult;
		public ClassesBalance ClassesResult;
		public TerrainBalance TerrainResult;
		
		/// <summary>
		/// Scene indexes of A and B from SceneController.GetUnitIndex; -1 means not yet set.
		/// </summary>
		public int SubjectUnitIdx = -1;
		public int ObjectUnitIdx = -1;
		/// <summary>
		/// Cells the target and the attacker move, copied from skill.TargetMove and skill.SelfMove
		/// on non-blockable skills. targetMove is zeroed when the target's NoKnockBack passive
		/// fires.
		/// </summary>
		public int targetMove;
		public int selfMove;
		/// <summary>
		/// GetResult sets this to Self whenever a skill carries movement.
		/// </summary>
		public TriggerOrder moveOrder;
		
		/// <summary>
		/// Effect path set when a SkillAbsorb buff turns the hit into healing.
		/// </summary>
		public string extraFXName = string.Empty;
		
		public bool IsCriticalHit = false;		//是否為爆擊
		public bool IsCombo = false;			// 是否為連技

		/// <summary>
		/// Counter damage from DamageCalculateSkillCounter: the hit scaled by the counter buff's
		/// per-thousand multiplier, or 0 when no counter buff matched.
		/// </summary>
		public int skillCounterValue = 0;
		public int skillCounterBuffID = -1;	//發動技巧反擊的濾鏡ID
		
		/// <summary>
		/// Narrower than isDealingDamage: only the plain Damage result qualifies.
		/// </summary>
		public bool isDamageOnly ()
		{
			return Result == BattleResult.Damage;
		}
		
		/// <summary>
		/// True for every result that lowers HP, SuddenDeath included. Heal, Block, Flee, Song,
		/// NoDamage and Immune are excluded. GetResult runs its SkillCounter and SkillAbsorb buff
		/// pass only while this holds.
		/// </summary>
		public bool isDealingDamage ()
		{
			return (Result == BattleResult.Damage || 
					Result == BattleResult.Counter ||
					Result == BattleResult.SpecialCounter ||
					Result == BattleResult.Knockback ||
					Result == BattleResult.LifeSteal ||
					Result == BattleResult.Assault ||
					Result == BattleResult.AssaultAndKnock ||
					Result == BattleResult.SuddenDeath);
		}
		
		public bool isSuddenDeath ()
		{
			return Result == BattleResult.SuddenDeath;
		}

		public bool isKnockback ()
		{
			return Result == BattleResult.Knockback || Result == BattleResult.AssaultAndKnock;
		}

		public bool isAssult()
		{
			return Result == BattleResult.Assault || Result == BattleResult.AssaultAndKnock;
		}

		/// <summary>
		/// Unlike isDealingDamage, this excludes both counter kinds and SuddenDeath.
		/// </summary>
		public bool isComboable ()
		{
			return (Result == BattleResult.Damage || 
					Result == BattleResult.Knockback ||
					Result == BattleResult.Assault ||
					Result == BattleResult.AssaultAndKnock ||
					Result == BattleResult.LifeSteal);
		}
	}

#region Damage Calculator
	// c_att = 攻撃力定数
	public static float C_matk = 0.75f;
	
	// c_att = 攻撃力定数の上限値
	public static float C_matkBonus = 2.000f;

	// c_mdef = 防御力定数の上限値
	public static float C_mdefBounus = 3.000f;

	// c_mdef = 魔法防御定数
	public static float C_mdef = 0.5f;

	// c_block = ブロック定数
	public static float C_Mblock = 800.000f;

	// c_hubns = 回復UP上限値
	public static float C_healBounus = 1.600f;
	
	// c_heal = 回復力定数
	public static float C_heal = 0.7f;

	// c_rec = 回復技回復力定数
	public static float C_recover = 60f;

	// c_rdef = 回復防御定数の上限値
	public static float C_recDefBonus = 1.000f;

	/// <summary>
	/// Upper bound for GetDefRate, so at least 10% of the damage always gets through defence.
	/// </summary>
	public static float C_MaxDefRate = 0.9f;
	
	/// <summary>
	/// Tier widths for GetDefRate, not absolute thresholds. Each gate is compared with the defence
	/// left after the earlier tiers. That gives 0 to 364 at rate_1, 364 to 754 at rate_2, 754 to
	/// 1170 at rate_3, and everything above at rate_4.
	/// </summary>
	public static float reduceDmg_gate_1 = 364f;
	public static float reduceDmg_gate_2 = 390f;
	public static float reduceDmg_gate_3 = 416f;
	public static float reduceDmg_gate_4 = 442f;
	public static float reduceDmg_rate_1 = 0.0008f;
	public static float reduceDmg_rate_2 = 0.0005f;
	public static float reduceDmg_rate_3 = 0.0003f;
	public static float reduceDmg_rate_4 = 0.0001f;
	/// <summary>
	/// Used in HealCalculator as heal * healRate * (1 + recover / recoverRate). A recover power of
	/// 700 doubles the amount, and healRate 0.5 then halves it again.
	/// </summary>
	public static float recoverRate = 700.0f;
	public static float healRate = 0.50f;

	/// <summary>
	/// Key passed to every DeEncode encrypt and decrypt of BattleInfo.Damage in this class. Both
	/// directions must use the same value, or the amount reads back wrong.
	/// </summary>
	private const string Key = "BATTLE_ENCRYPTION_KEY";

	/// <summary>
	/// Shared random table, null until InitRTable runs. Each roll advances it, so adding or
	/// skipping a roll shifts every outcome after it.
	/// </summary>
	private static RandomTable randTable = null;

	// EffectList で特別扱いするスキル (SP =0) を記述する定数
	private static readonly List<string> specialSkills = new List<string>(){"a", "b"};

	// 固定値
	// 有利属性 (150%)
	private static int classBonusRate = 150;
	// 得意属性 (150%)
	private static int elemBonusRate = 150;
	// 地形優利 (150%)
	private static int heightBonusRate = 150;
	// 相性中立
	private static int neutralRatio = 100;
	// 不利属性 (100%)
	private static int classPenaltyRate = 100;
	// 苦手属性 (80%)
	private static int elemPenaltyRate = 80;
	// 地形劣利 (100%)
	private static int heightPenaltyRate = 100;
	// 属性魔法 (125%)
	private static int castBonusRate = 125;
	// 属性魔法吸収 (80%)
	private static int castPenaltyRate = 80;
	// 会心ダメージ係数(200%)
	private static int criticalRate = 200;

	// 相性比率
	public static float ClassesBonusRatio
	{
		// A server rate of -1 means not configured, so the local default is used instead. Rates
		// are per hundred, so 150 becomes 1.5. The ratio properties below follow the same rule,
		// each with its own key.
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("classBonus") == -1)
				return (float)classBonusRate / 100;
			else
				return (float)ClientData.GetBattleRate("classBonus") / 100;
		}
	}

	// 得意・苦手
	public static float ElementBonusRatio
	{
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("elemBonus") == -1)
				return (float)elemBonusRate / 100;
			else
				return (float)ClientData.GetBattleRate("elemBonus") / 100;
		}
	}

	// 地形利得
	public static float TerrainBonusRatio
	{
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("heightBonus") == -1)
				return (float)heightBonusRate / 100;
			else
				return (float)ClientData.GetBattleRate("heightBonus") / 100;
		}
	}

	// 相性中立
	public static float NeutralRatio
	{
		// Base factor when no cast bonus or penalty applies; getElementBalance also returns it for
		// neutral element pairs.
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("neutralBonus") == -1)
				return (float)neutralRatio / 100;
			else
				return (float)ClientData.GetBattleRate("neutralBonus") / 100;
		}
	}

	// 相性不利
	public static float ClassesPenaltyRatio
	{
		// Used when the attacker's class is weak against the target's class; the default 100
		// leaves damage unchanged.
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("classPenalty") == -1)
				return (float)classPenaltyRate / 100;
			else
				return (float)ClientData.GetBattleRate("classPenalty") / 100;
		}
	}

	// 相性苦手
	public static float ElementPenaltyRatio
	{
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("elemPenalty") == -1)
				return (float)elemPenaltyRate / 100;
			else
				return (float)ClientData.GetBattleRate("elemPenalty") / 100;
		}
	}

	// 地形不利
	public static float TerrainPenaltyRatio
	{
		// Used when the attacker stands lower than the target; the default 100 leaves damage
		// unchanged.
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("heightPenalty") == -1)
				return (float)heightPenaltyRate / 100;
			else
				return (float)ClientData.GetBattleRate("heightPenalty") / 100;
		}
	}

	// 属性魔術
	public static float CastBonusRatio
	{
		// Replaces NeutralRatio when the attacker's own element equals the skill's element; the
		// default gives 1.25.
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("castBonus") == -1)
				return (float)castBonusRate / 100;
			else
				return (float)ClientData.GetBattleRate("castBonus") / 100;
		}
	}

	// 属性魔術吸収
	public static float CastPenaltyRatio
	{
		// Replaces NeutralRatio when getElemBalanceEnum finds the attacker's element weak against
		// the skill's element; the default gives 0.8.
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("castPenalty") == -1)
				return (float)castPenaltyRate / 100;
			else
				return (float)ClientData.GetBattleRate("castPenalty") / 100;
		}
	}
	
	//會心傷害
	public static float CriticalRatio
	{
		// Multiplies damage on a critical hit in GetResult; the default 200 doubles it.
		get
		{
			// Server Side
			if (ClientData.GetBattleRate("criticalRatio") == -1)
				return (float)criticalRate / 100;
			else
				return (float)ClientData.GetBattleRate("criticalRatio") / 100;
		}
	}

	/// <summary>
	/// Replaces the shared table, so the sequence restarts from the new seed. The getters below let
	/// a caller record the seed, size and position, and SetCurrentRndIdx restores a recorded
	/// position.
	/// </summary>
	public static void InitRTable(int seed, int size = 2000)
	{
		randTable = new RandomTable(seed, size, RandomTable.Distribution.Uniform);
	}

	public static int GetCurrentRndSeed()
	{
		return randTable.Seed;
	}

	public static int GetCurrentRndSize()
	{
		return randTable.Size;
	}
	
	public static int GetCurrentRndIdx()
	{
		return randTable.Index;
	}
	
	/// <summary>
	/// Moves the table's read position, so later draws continue from idx.
	/// </summary>
	public static void SetCurrentRndIdx(int idx)
	{
		randTable.OverrideIdx(idx);
	}

	/// <summary>
	/// Public draw from the same table the battle rolls use, so calling it also advances their
	/// sequence.
	/// </summary>
	public static int GetRandRange(int min, int max)
	{
		if(randTable == null)
		{
			Debug.LogError("WTF?!?!?!?!");
		}

		return randTable.Range(min, max);
	}

	// Buff与BattleField上的Unit屬性加成計算
	// 附加Buff效果試算
	public static int BuffDamageCalculator(int pureDamage, Unit.Element elementA, Unit.Element elementB)
	{
		float damage = 1.0f;
		return (int)(damage * pureDamage);
	}

	public static int RegenerationCalculator(int MaxHp, float rate)
	{
		// Rounds to the nearest integer; for example, MaxHp 1200 at rate 0.05 gives 60.
		int damage = Mathf.RoundToInt(MaxHp * rate);
		return damage;
	}
	
	/// <summary>
	/// Maps a skill's element numbers 1 to 6 onto Unit.Element. 0 and any other number give None.
	/// </summary>
	private static Unit.Element getElementFromSkillType(int skillType)
	{
		Unit.Element element = Unit.Element.None;
		
		switch (skillType)
		{
		case 1: // light
			element = Unit.Element.Light;
			break;
		case 2: // darkness
			element = Unit.Element.Darkness;
			break;
		case 3: // earth
			element = Unit.Element.Earth;
			break;
		case 4: // water
			element = Unit.Element.Water;
			break;
		case 5: // fire
			element = Unit.Element.Fire;
			break;
		case 6: // wind
			element = Unit.Element.Wind;
			break;
		default:
			element = Unit.Element.None;
			break;
		}
		
		return element;
	}
	
	/// <summary>
	/// Forecast form of isElementImmune. Only an InBattle immunity effect with an occurrence of
	/// 1000 or more counts, so nothing is rolled.
	/// </summary>
	private static bool isElementPossibleImmune(Unit.Element elementA, Unit B, Skill skill, BattleInfo info)
	{
		bool isImmune = false;
		
		// A skill without its own element is treated as having the attacker's element.
		Unit.Element elementB = getElementFromSkillType(skill.Element);
		if (elementB == Unit.Element.None)
			elementB = elementA;
		
		PassiveSkill.Effect effect = B.passiveSkills.getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.InBattle, PassiveSkill.Type.Element, PassiveSkill.TypeEffect.Immune);
		if (effect != null && effect.hasElement(elementB) && effect.GetOccurrence() >= 1000)
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			isImmune = true;
		}
		
		return isImmune;
	}
	
	/// <summary>
	/// Tests the target's Attacked element-immunity effect through isOccurrence(). When
	/// isInSkillCounter is true, a skill without an element is not given the attacker's element, so
	/// only an effect covering Unit.Element.None can match.
	/// </summary>
	private static bool isElementImmune(Unit.Element elementA, Unit B, Skill skill, BattleInfo info, bool isInSkillCounter = false)
	{
		Unit.Element elementB = getElementFromSkillType(skill.Element);
		if (elementB == Unit.Element.None && !isInSkillCounter)
			elementB = elementA;

		PassiveSkill.Effect effect = B.passiveSkills.getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Element, PassiveSkill.TypeEffect.Immune);
		if (effect != null && effect.hasElement(elementB) && effect.isOccurrence())
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			return true;
		}
		
		return false;
	}
	
	/// <summary>
	/// Writes the shared reduceMultiplier. It is reset to 1, then each Attacked property-decrease
	/// effect covering All or the given property has isOccurrence() tried in list order. The first
	/// one that holds sets the multiplier to its ratio and returns true. getReduceBonus reads the
	/// multiplier right after this call.
	/// </summary>
	private static bool isPassiveReduceProp(PassiveSkill target, Unit.Property property)
	{
		reduceMultiplier = 1f;
		List<PassiveSkill.Effect> effects = target.getPSEffects(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Property, PassiveSkill.TypeEffect.Decrease);
		if (effects != null)
		{
			for (int i = 0; i < effects.Count; i++)
			{
				// An effect covering Unit.Property.All matches any property.
				if (effects[i].hasUnitProp(Unit.Property.All) || effects[i].hasUnitProp(property))
				{
					if (effects[i].isOccurrence())
					{
						reduceMultiplier = effects[i].GetRatio();
						return true;
					}
				}
			}
		}
		return false;
	}
	
	/// <summary>
	/// Same as isPassiveReduceProp, but only effects covering Unit.Property.All qualify, and
	/// isOccurrence() is only tried for them.
	/// </summary>
	private static bool isPassiveReduceAllProp(PassiveSkill target)
	{
		reduceMultiplier = 1f;
		List<PassiveSkill.Effect> effects = target.getPSEffects(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Property, PassiveSkill.TypeEffect.Decrease);
		if (effects != null)
		{
			for (int i = 0; i < effects.Count; i++)
			{
				if (effects[i].hasUnitProp(Unit.Property.All) &&
				    effects[i].isOccurrence())
				{
					reduceMultiplier = effects[i].GetRatio();
					return true;
				}
			}
		}
		return false;
	}
	
	/// <summary>
	/// Forecast counterpart of isPassiveReduceProp. Instead of testing occurrence, it skips effects
	/// below 1000, so only certain effects set reduceMultiplier.
	/// </summary>
	private static bool probeReduceProp(PassiveSkill target, Unit.Property property)
	{
		reduceMultiplier = 1f;
		List<PassiveSkill.Effect> effects = target.getPSEffects(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Property, PassiveSkill.TypeEffect.Decrease);
		if (effects != null)
		{
			for (int i = 0; i < effects.Count; i++)
			{
				if (effects[i].hasUnitProp(Unit.Property.All) || effects[i].hasUnitProp(property))
				{
					// Anything below 1000 could fail, so the forecast ignores it.
					if (effects[i].GetOccurrence() < 1000)
						continue;
					
					reduceMultiplier = effects[i].GetRatio();
					return true;
				}
			}
		}
		return false;
	}
	
	/// <summary>
	/// Forecast counterpart of isPassiveReduceAllProp, with the same 1000 occurrence cut.
	/// </summary>
	private static bool probeReduceAllProp(PassiveSkill target)
	{
		reduceMultiplier = 1f;
		List<PassiveSkill.Effect> effects = target.getPSEffects(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Property, PassiveSkill.TypeEffect.Decrease);
		if (effects != null)
		{
			for (int i = 0; i < effects.Count; i++)
			{
				if (effects[i].hasUnitProp(Unit.Property.All))
				{
					if (effects[i].GetOccurrence() < 1000)
						continue;
					
					reduceMultiplier = effects[i].GetRatio();
					return true;
				}
			}
		}
		return false;
	}
	
	/// <summary>
	/// Lowers a stat by the other unit's passive. With isAttacker true, value is A's stat and B's
	/// passives are checked; with false, value is B's stat and A's passives are checked. The scaled
	/// result is truncated, so 800 with ratio 0.75 gives 600. info may be null, as in ProbeEvasion,
	/// isOccurrence and handleBuffValue; then no passive id is recorded.
	/// </summary>
	private static int getReduceBonus(BattleInfo info, Unit A, Unit B, int value, bool isAttacker, Unit.Property property, bool isProbe = false)
	{
		int modifiedValue = value;
		if (isProbe)
		{
			if (isAttacker == false && probeReduceProp(A.passiveSkills, property))
			{
				if (info != null)
				{
					info.APassiveSkillId = A.passiveSkills.id;
				}
				// The check in the condition has just set reduceMultiplier, so it must be read
				// here before any other reduce check runs.
				modifiedValue = (int)((float)value * reduceMultiplier);
			}
			else if (isAttacker == true && probeReduceProp(B.passiveSkills, property))
			{
				if (info != null)
				{
					info.BPassiveSkillId = B.passiveSkills.id;
				}
				modifiedValue = (int)((float)value * reduceMultiplier);
			}
		}
		else
		{
			if (isAttacker == false && isPassiveReduceProp(A.passiveSkills, property))
			{
				if (info != null)
				{
					info.APassiveSkillId = A.passiveSkills.id;
				}
				modifiedValue = (int)((float)value * reduceMultiplier);
			}
			else if (isAttacker == true && isPassiveReduceProp(B.passiveSkills, property))
			{
				if (info != null)
				{
					info.BPassiveSkillId = B.passiveSkills.id;
				}
				modifiedValue = (int)((float)value * reduceMultiplier);
			}
		}
		return modifiedValue;
	}

	/// <summary>
	/// Probe form: only a class-immunity effect with an occurrence of 1000 or more cancels the
	/// class bonus, and nothing is rolled.
	/// </summary>
	private static bool isClassesPossibleAvoidBonus(Unit B)
	{
		PassiveSkill.Effect effect = B.passiveSkills.getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Classes, PassiveSkill.TypeEffect.Immune);
		if(effect != null && effect.GetOccurrence() >= 1000)
			return true;
		
		return false;
	}
	
	/// <summary>
	/// Form used by getClassesBonus; it checks isOccurrence() instead of requiring 1000.
	/// </summary>
	private static bool isClassesAvoidBonus(Unit B)
	{
		PassiveSkill.Effect effect = B.passiveSkills.getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Classes, PassiveSkill.TypeEffect.Immune);
		if (effect != null && effect.isOccurrence())
			return true;
		
		return false;
	}

	/// <summary>
	/// Probe form for terrain, used by ProbeTerrainBonus when incPassive is true.
	/// </summary>
	private static bool isTerrainPossibleAvoidBonus(Unit unit)
	{
		bool isImmune = false;

		PassiveSkill.Effect effect = unit.passiveSkills.getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Terrain, PassiveSkill.TypeEffect.Immune);
		if (effect != null && effect.GetOccurrence() >= 1000)
		{
			isImmune = true;
		}
		
		return isImmune;
	}
	
	/// <summary>
	/// Occurrence-tested form; getTerrainBonus only calls it when the two heights differ.
	/// </summary>
	private static bool isTerrainAvoidBonus(Unit unit)
	{
		PassiveSkill.Effect effect = unit.passiveSkills.getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Terrain, PassiveSkill.TypeEffect.Immune);
		if (effect != null && effect.isOccurrence())
			return true;

		return false;
	}
	
	private static bool isElementAvoidBonus(Unit B, BattleInfo info)
	{
		// Server Side process
		bool isImmune = false;
		return isImmune;
	}
	
	// normal skill : archery, spearTech, sneak
	private static bool isPhysicalSkill(Skill skill)
	{
		// Archery, SpearTech and Sneak are the only types counted as physical.
		bool isPhysical = false;
		
		if (skill.skillType == Skill.Type.Archery ||
			skill.skillType == Skill.Type.SpearTech ||
			skill.skillType == Skill.Type.Sneak)
		{
			isPhysical = true;
		}
		
		return isPhysical;
	}
	
	/// <summary>
	/// Forecast of ValueCalculator at the given positions Apos and Bpos. It uses the probe variants
	/// of stat reduction, element, skill level, terrain, damage change and reduce buffs, so no buff
	/// use is spent. isAI reaches the taunt step, where an AI attacker's taunt can replace the
	/// damage outright.
	/// </summary>
	private static int ValueProbe(Unit A, Point Apos, Unit B, Point Bpos, int skillLV, Skill skill, BattleInfo info, bool isReverse, bool isAI)
	{
		// buff & passive item process
		int I_atk = getReduceBonus(info, A, B, A.GetProperty(Unit.Property.SS_PAtk), true, Unit.Property.SS_PAtk, true) + 
						SkillAddPropertyCalculator(A, B, skill);
		
		// reverse damage = damage received by target = ex : mdef damages this
		// buff & passive item process
		int I_def = isReverse == false ? getReduceBonus(info, A, B, B.GetProperty(Unit.Property.SS_PDef), false, Unit.Property.SS_PDef, true) :
										 getReduceBonus(info, A, B, B.GetProperty(Unit.Property.SS_MagDef), false, Unit.Property.SS_MagDef, true);
		// element probe
		float C_element = ProbeElementBonus(A, B, skill, info, true);
		
		// skill probe
		float C_skill = ProbeSkillBonus(A, B, skillLV, skill, info);
		
		// terrain probe
		float C_terrain = ProbeTerrainBonus(A, Apos, B, Bpos, skill, info, true);
		
		// classes probe
		float C_classes = getClassesBonus(A, B, skill, info);

		// neutral ratio
		float C_neutral = NeutralRatio;
		
		// cast ratio
		if (((int)A.UnitElement) == skill.Element)
		{
			// Casting a skill of the unit's own element gives the cast bonus. Otherwise the
			// penalty applies only when the unit's element is weak against the skill's element;
			// everything else keeps NeutralRatio.
			C_neutral = CastBonusRatio;
		}
		else
		{
			BattleInfo.ElementBalance elemBalance = getElemBalanceEnum(A.UnitElement, (Unit.Element)skill.Element);
			if (elemBalance == BattleInfo.ElementBalance.Vulner)
			{
				C_neutral = CastPenaltyRatio;
			}
		}

		float dValue = I_atk * C_skill * C_terrain * C_element * C_classes * C_neutral;
		dValue *= (1.0f - GetDefRate(I_def));
		
		if (skill.multiHit > 1)
		{
			dValue /= skill.multiHit;
		}

		float multiplier = 1.0f;
		// The Possible checks report the passives for a forecast; ValueCalculator uses the
		// is-forms instead.
		if (B.passiveSkills.PossibleEnemyDamageChange(skill, out multiplier))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue *= multiplier;
		}

		if (A.passiveSkills.PossibleMyDamageChange(skill, out multiplier))
		{
			info.APassiveSkillId = A.passiveSkills.id;
			dValue *= multiplier;
		}

		// final damage
		dValue = DamageCalculateSkillReduce(A, B, skill, dValue, true);
		
		dValue = DamageCalculateTuant(A, B, dValue, isAI);
		
		// Damage never drops below 1 here, and a hit reduced to that minimum reports Balance. Only
		// a damage-immunity passive can still bring it to 0.
		if (dValue <= 0)
		{
			dValue = 1;
			info.ElementResult = BattleInfo.ElementBalance.Balance;
		}

		// Checked last, so immunity overrides the minimum of 1.
		if (B.passiveSkills.PossibleImmuneDamage(skill))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue = 0;
		}
		
		return (int)dValue;
	}

	// damage reduction rate from defense, tiered by the reduceDmg gates, capped at C_MaxDefRate
	private static float GetDefRate(float def)
	{
		// Example: defence 500 exceeds the first gate, adding 364 * 0.0008 = 0.2912. The remaining
		// 136 is under the second gate, adding 136 * 0.0005 = 0.068, for a rate of 0.3592, so
		// 64.08% of the damage passes. The 0.9 cap is reached near defence 4060. A negative
		// defence gives a negative rate, which raises damage.
		float defRate = 0f;
		float restDef = 0f;
		
		float curDef = def;
		if (curDef > reduceDmg_gate_1)
		{
			defRate += reduceDmg_gate_1 * reduceDmg_rate_1;
			restDef = curDef - reduceDmg_gate_1;
			
			if (restDef > reduceDmg_gate_2)
			{
				defRate += reduceDmg_gate_2 * reduceDmg_rate_2;
				restDef -= reduceDmg_gate_2;
				
				if (restDef > reduceDmg_gate_3)
				{
					defRate += reduceDmg_gate_3 * reduceDmg_rate_3;
					restDef -= reduceDmg_gate_3;
					
					defRate += restDef * reduceDmg_rate_4;
				}
				else
				{
					defRate += restDef * reduceDmg_rate_3;
				}
			}
			else
			{
				defRate += restDef * reduceDmg_rate_2;
			}
		}
		else
		{
			defRate += curDef * reduceDmg_rate_1;
		}
		
		if (defRate > C_MaxDefRate)
		{
			defRate = C_MaxDefRate;
		}
		
		return defRate;
	}

	// Attacker A, Defender B
	private static int ValueCalculator(Unit A, Unit B, int skillLV, Skill skill,  BattleInfo info, bool isReverse)
	{
		// buff & passive item process
		int I_atk = getReduceBonus(info, A, B, A.GetProperty(Unit.Property.SS_PAtk), true, Unit.Property.SS_PAtk) +
						SkillAddPropertyCalculator(A, B, skill);

		// reverse damage = damage received by target = ex : mdef damages this
		// buff & passive item process
		int I_def = isReverse == false ? getReduceBonus(info, A, B, B.GetProperty(Unit.Property.SS_PDef), false, Unit.Property.SS_PDef) :
										 getReduceBonus(info, A, B, B.GetProperty(Unit.Property.SS_MagDef), false, Unit.Property.SS_MagDef);

		// element math
		float C_element = getElementBonus(A, B, skill, info);
		
		// skill math
		float C_skill = getSkillBonus(A, B, skillLV, skill, info);
		
		// terrain math
		float C_terrain = getTerrainBonus(A, B, skill, info);
		
		// classes math
		float C_classes = getClassesBonus(A, B, skill, info);
		
		// neutral ratio
		float C_neutral = NeutralRatio;

		// cast ratio
		if (((int)A.UnitElement) == skill.Element)
		{
			// Same cast rule as in ValueProbe: own element gives the bonus, a weakness against the
			// skill's element gives the penalty.
			C_neutral = CastBonusRatio;
		}
		else
		{
			BattleInfo.ElementBalance elemBalance = getElemBalanceEnum(A.UnitElement, (Unit.Element)skill.Element);
			if (elemBalance == BattleInfo.ElementBalance.Vulner)
			{
				C_neutral = CastPenaltyRatio;
			}
		}

		// Physical damage is attack times the skill, terrain, element, class and cast factors,
		// then reduced by the defence rate. Example: attack 1000, skill power 120 and defence 500
		// with all other factors 1 give 1200 * (1 - 0.3592) = 768.96. A three-hit skill divides
		// that to 256.32 per hit, and the final cast gives 256. With isReverse, the target's magic
		// defence is used instead.
		float dValue = I_atk * C_skill * C_terrain * C_element * C_classes * C_neutral;
		dValue *= (1.0f - GetDefRate(I_def));
		
		// Multi-hit skills split the damage, so each hit carries one share.
		if (skill.multiHit > 1)
		{
			dValue /= skill.multiHit;
		}

		float multiplier = 1.0f;
		// The target's passive applies first, then the attacker's. Both only multiply, so their
		// order does not change the value.
		if (B.passiveSkills.isEnemyDamageChange(skill, out multiplier))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue *= multiplier;
		}
		
		if (A.passiveSkills.isMyDamageChange(skill, out multiplier))
		{
			info.APassiveSkillId = A.passiveSkills.id;
			dValue *= multiplier;
		}
	
		// final damage
		dValue = DamageCalculateSkillReduce(A, B, skill, dValue);

		// Order matters: SkillReduce buffs on the target come first, then Taunt buffs on the
		// attacker, then the minimum of 1 and finally the immunity check.
		dValue = DamageCalculateTuant(A, B, dValue);

		if (dValue <= 0)
		{
			dValue = 1;
			info.ElementResult = BattleInfo.ElementBalance.Balance;
		}

		// Immunity comes last and overrides the minimum of 1.
		if (B.passiveSkills.isImmuneEnemyDamage(skill))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue = 0;
		}
		
		return (int)dValue;
	}

	// 魔攻傷害
	private static int MagicProbe(Unit A, Point Apos, Unit B, Point Bpos, int skillLV, Skill skill, BattleInfo info, bool isReverse, bool isAI)
	{
		// element math
		float C_element = ProbeElementBonus(A, B, skill, info, true);
		
		// terrain math
		float C_terrain = ProbeTerrainBonus(A, Apos, B, Bpos, skill, info, true);

		// skill math
		float C_skill = getSkillBonus(A, B, skillLV, skill, info);
		
		// classes math
		float C_classes = getClassesBonus(A, B, skill, info);

		// neutral ratio
		float C_neutral = NeutralRatio;

		// reverse damage = damage received by target = ex : mdef damages this
		// buff & passive item process
		int I_def = isReverse == false ? getReduceBonus(info, A, B, B.GetProperty(Unit.Property.SS_MagDef), false, Unit.Property.SS_MagDef, true) : 
										 getReduceBonus(info, A, B, B.GetProperty(Unit.Property.SS_PDef), false, Unit.Property.SS_PDef, true);

		// cast ratio
		if (((int)A.UnitElement) == skill.Element)
		{
			// MagicProbe is the forecast of MagicCalculator with probe element and terrain
			// factors, so only certain reduce passives lower the magic attack and defence.
			C_neutral = CastBonusRatio;
		}
		else
		{
			BattleInfo.ElementBalance elemBalance = getElemBalanceEnum(A.UnitElement, (Unit.Element)skill.Element);
			if (elemBalance == BattleInfo.ElementBalance.Vulner)
			{
				C_neutral = CastPenaltyRatio;
			}
		}
		
		// buff & passive item process
		int I_atk = Mathf.Max(getReduceBonus(info, A, B, A.GetProperty(Unit.Property.SS_MagAtk), true, Unit.Property.SS_MagAtk, true) + 
								SkillAddPropertyCalculator(A, B, skill), 1);
		
		// final damage
		float dValue = Mathf.Round(I_atk * C_skill * C_terrain * C_classes * C_element * C_neutral);
		// The attack product is rounded before the defence rate applies; the value after it is
		// truncated by the final cast.
		dValue *= (1.0f - GetDefRate(I_def));
		
		float multiplier = 1.0f;
		if (A.passiveSkills.PossibleMyDamageChange(skill, out multiplier))
		{
			info.APassiveSkillId = A.passiveSkills.id;
			dValue *= multiplier;
		}
		
		if (B.passiveSkills.PossibleEnemyDamageChange(skill, out multiplier))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue *= multiplier;
		}

		dValue = DamageCalculateSkillReduce(A, B, skill, dValue, true);
		
		dValue = DamageCalculateTuant(A, B, dValue, isAI);

		if (dValue <= 0)
		{
			dValue = 1;
		}

		if (B.passiveSkills.isImmuneEnemyDamage(skill))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue = 0;
		}
		
		return (int)dValue;
	}

	// 魔攻傷害
	private static int MagicCalculator(Unit A, Unit B, int skillLV, Skill skill, BattleInfo info, bool isReverse)
	{
		// element math
		float C_element = getElementBonus(A, B, skill, info);
		
		// terrain math
		float C_terrain = getTerrainBonus(A, B, skill, info);
		
		// skill math
		float C_skill = getSkillBonus(A, B, skillLV, skill, info);

		// classes math
		float C_classes = getClassesBonus(A, B, skill, info);

		// neutral ratio
		float C_neutral = NeutralRatio;
		
		// reverse damage = damage received by target = ex : mdef damages this
		// buff & passive item process
		int I_def = isReverse == false ? getReduceBonus(info, A, B, B.GetProperty(Unit.Property.SS_MagDef), false, Unit.Property.SS_MagDef) : 
										 getReduceBonus(info, A, B, B.GetProperty(Unit.Property.SS_PDef), false, Unit.Property.SS_PDef);

		// cast ratio
		if (((int)A.UnitElement) == skill.Element)
		{
			// Magic damage uses magic attack floored at 1 and magic defence, or physical defence
			// when isReverse is set. Example: magic attack 800, skill power 150 and a cast bonus
			// of 1.25 give round(1500) = 1500. Magic defence 300 gives a rate of 300 * 0.0008 =
			// 0.24, so 1500 * 0.76 = 1140 before passives and buffs.
			C_neutral = CastBonusRatio;
		}
		else
		{
			BattleInfo.ElementBalance elemBalance = getElemBalanceEnum(A.UnitElement, (Unit.Element)skill.Element);
			if (elemBalance == BattleInfo.ElementBalance.Vulner)
			{
				C_neutral = CastPenaltyRatio;
			}
		}

		// buff & passive item process
		int I_atk = Mathf.Max(getReduceBonus(info, A, B, A.GetProperty(Unit.Property.SS_MagAtk), true, Unit.Property.SS_MagAtk) + 
								SkillAddPropertyCalculator(A, B, skill), 1);
		
		// final damage
		float dValue = Mathf.Round(I_atk * C_skill * C_terrain * C_classes * C_element * C_neutral);
		dValue *= (1.0f - GetDefRate(I_def));
		
		float multiplier = 1.0f;
		if (A.passiveSkills.isMyDamageChange(skill, out multiplier))
		{
			info.APassiveSkillId = A.passiveSkills.id;
			dValue *= multiplier;
		}
		
		if (B.passiveSkills.isEnemyDamageChange(skill, out multiplier))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue *= multiplier;
		}

		dValue = DamageCalculateSkillReduce(A, B, skill, dValue);
		
		dValue = DamageCalculateTuant(A, B, dValue);

		// Minimum of 1 before the immunity check, as in the physical path.
		if (dValue <= 0)
		{
			dValue = 1;
		}

		if (B.passiveSkills.isImmuneEnemyDamage(skill))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue = 0;
		}

		return (int)dValue;
	}
#endregion

#region Buff Calculator
	/// <summary>
	/// Matches each SkillCounter buff on the target against the skill by element, by skill type in
	/// invalidSkillType, or by skill id in paramList. Each match overwrites damageMult and
	/// damageAdd through handleBuffValue, so the last matching buff's values count. Uses are
	/// counted here, but spent buffs are removed by the caller. Example: a 400 hit with multiplier
	/// 500 gives skillCounterValue 200.
	/// </summary>
	private static bool DamageCalculateSkillCounter(Unit A, Unit B, Skill skill, ref BattleInfo info)
	{
		// Multipliers in these buff methods are per thousand: 1000 means times 1, and 500 means
		// half.
		float damageMult = 1000; // EquippedBuff*1000, 1000 is X1
		int damageAdd = 0;
		int hpEffect = 0;
		bool isCounter = false;

		EquippedBuff equippedBuff;
		for (int i = 0; i < B.buffs.Count; i++)
		{
			equippedBuff = B.buffs[i];
			if (Buff.GetType(equippedBuff.id) == Buff.Type.SkillCounter)
			{
				// affectedProperty is compared as a number with skill.Element; equal values match.
				isCounter = (int)equippedBuff.affectedProperty == skill.Element;
				if (!isCounter)
				{
					foreach (Skill.Type type in equippedBuff.invalidSkillType)
					{
						if (type == skill.skillType)
						{
							isCounter = true;
							break;
						}
					}
				}
				
				if (!isCounter && equippedBuff.paramList != null)
				{
					foreach (int skillID in equippedBuff.paramList)
					{
						if (skillID == skill.id)
						{
							isCounter = true;
							break;
						}
					}
				}
				
				if (isCounter)
				{
					// The matching buff's id is kept in the result alongside skillCounterValue.
					info.skillCounterBuffID = equippedBuff.id;
					handleBuffValue(A, B, equippedBuff.id, ref damageMult, ref damageAdd, ref hpEffect);

					// Only buffs with a use limit count uses. Removal happens in GetResult or
					// GetSkillCounterResult once timesUsed reaches activationTimes.
					if (equippedBuff.activationTimes > 0)
					{
						equippedBuff.timesUsed++;
					}
				}
			}
		}

		if (isCounter)
		{
			// Decrypts, scales and re-encrypts, so Damage stays in encoded form. The new Damage is
			// the hit times damageAdd per thousand.
			info.skillCounterValue = (int)(DeEncode.BattleDecryptFast(info.Damage, Key) * damageMult / 1000);
			info.Damage = DeEncode.BattleEncryptFast((int)(DeEncode.BattleDecryptFast(info.Damage, Key) * damageAdd / 1000f) , Key); 
		}
		else
		{
			info.skillCounterValue = 0;
		}
		
		return isCounter;
	}

	/// <summary>
	/// Same matching as DamageCalculateSkillCounter, but for SkillAbsorb buffs. The heal is damage
	/// * multiplier / 1000 + adder, so 300 damage with 500 and 20 gives 170. It is 0 when no buff
	/// matched.
	/// </summary>
	private static bool DamageCalculateSkillAbsorb(Unit A, Unit B, Skill skill, float damage, out float healValue)
	{
		float damageMult = 1000; // EquippedBuff*1000, 1000 is X1
		int damageAdd = 0;
		int hpEffect = 0;
		bool isAbsorb = false;
		
		EquippedBuff equippedBuff;
		for (int i = 0; i < B.buffs.Count; i++)
		{
			equippedBuff = B.buffs[i];
			if (Buff.GetType(equippedBuff.id) == Buff.Type.SkillAbsorb)
			{
				isAbsorb = (int) equippedBuff.affectedProperty == skill.Element;
				if (!isAbsorb)
				{
					foreach (Skill.Type type in equippedBuff.invalidSkillType)
					{
						if (type == skill.skillType)
						{
							isAbsorb = true;
							break;
						}
					}
				}
				
				if (!isAbsorb && equippedBuff.paramList != null)
				{
					foreach (int skillID in equippedBuff.paramList)
					{
						if (skillID == skill.id)
						{
							isAbsorb = true;
							break;
						}
					}
				}
				
				if (isAbsorb)
				{
					handleBuffValue(A, B, equippedBuff.id, ref damageMult, ref damageAdd, ref hpEffect);
					
					if(equippedBuff.activationTimes > 0)
					{
						equippedBuff.timesUsed++;
					}
				}
			}
		}

		healValue = damage * damageMult / 1000 + damageAdd;
		
		if (isAbsorb == false)
		{
			healValue = 0;
		}
		
		return isAbsorb;
	}

	/// <summary>
	/// Scales damage by the target's matching SkillReduce buffs, matched as in
	/// DamageCalculateSkillCounter. For example, 500 damage with multiplier 700 and adder -10 gives
	/// 340. Outside a probe, each match spends a use, and buffs that reach activationTimes are
	/// removed after the loop, so the list being iterated stays unchanged.
	/// </summary>
	private static float DamageCalculateSkillReduce(Unit A, Unit B, Skill skill, float damage, bool probe = false)
	{
		float damageMult = 1000;	// EquippedBuff*1000, 1000 is X1
		int damageAdd = 0;
		int hpEffect = 0;
		List<EquippedBuff> removeList = new List<EquippedBuff>();

		EquippedBuff equippedBuff;
		for (int i = 0; i < B.buffs.Count; i++)
		{
			equippedBuff = B.buffs[i];
			if (Buff.GetType(equippedBuff.id) == Buff.Type.SkillReduce)
			{
				bool isReduce = (int) equippedBuff.affectedProperty == skill.Element;
				if (!isReduce)
				{
					foreach (Skill.Type type in equippedBuff.invalidSkillType)
					{
						if (type == skill.skillType)
						{
							isReduce = true;
							break;
						}
					}
				}

				if (!isReduce && equippedBuff.paramList != null)
				{
					foreach (int skillID in equippedBuff.paramList)
					{
						if (skillID == skill.id)
						{
							isReduce = true;
							break;
						}
					}
				}

				if (isReduce)
				{
					handleBuffValue(A, B, equippedBuff.id, ref damageMult, ref damageAdd, ref hpEffect);

					// Only real calculations spend uses, so a forecast leaves the buff intact.
					if (!probe && equippedBuff.activationTimes > 0)
					{
						equippedBuff.timesUsed++;
						if(equippedBuff.timesUsed >= equippedBuff.activationTimes)
						{
							removeList.Add(equippedBuff);
						}
					}
				}
			}
		}

		if (probe == false)
		{
			foreach (EquippedBuff buff in removeList)
			{
				if (B.normalBuffsEffect.ContainsKey(buff.id))
				{
					// Closes the buff's visual effect before dropping its entry from
					// normalBuffsEffect and the buff list.
					B.normalBuffsEffect[buff.id].BuffFX.CloseBuff();
					B.normalBuffsEffect.Remove(buff.id);
				}

				B.buffs.Remove(buff);
			}
		}

		// With no match, damageMult stays 1000 and damageAdd 0, so the damage passes unchanged.
		return damage * damageMult / 1000 + damageAdd;
	}

	/// <summary>
	/// Applies Taunt buffs carried by the attacker A. For an AI attacker whose taunt came from B
	/// with a nonzero param, that param is returned as the damage itself. Otherwise handleBuffValue
	/// picks the factor: when the taunt came from a unit other than B, the buff's adder serves as
	/// the per-thousand multiplier. With several taunts, the last one's values count.
	/// </summary>
	private static float DamageCalculateTuant(Unit A, Unit B, float damage, bool isAI = false)
	{
		float damageMult = 1000; // EquippedBuff*1000, 1000 is X1
		int damageAdd = 0;
		int hpEffect = 0;
		
		EquippedBuff equippedBuff;
		for (int i = 0; i < A.buffs.Count; i++)
		{
			equippedBuff = A.buffs[i];
			if (Buff.GetType(equippedBuff.id) == Buff.Type.Taunt)
			{
				int param = Buff.GetParam(equippedBuff.id);
				if (param != 0)
				{
					// target ID
					if (isAI)
					{
						if (equippedBuff.UniqueBattleFieldIDFrom == B.UniqueBattleFieldID)
						{
							// AI Battle will use targetID force him to attack target. so don't change his damage!
							return param;
						}
					}
				}

				handleBuffValue(A, B, equippedBuff.id, ref damageMult, ref damageAdd, ref hpEffect);
			}
		}
		
		return damage * damageMult / 1000 + damageAdd;
	}
#endregion

#region Value Calculator
	/// <summary>
	/// Forecast heal: the healer's heal stat plus skill additions, times skill power, floored at 0.
	/// The result then becomes heal * healRate * (1 + recover / recoverRate), with the receiver's
	/// recover power floored at 0. Unlike HealCalculator, it skips the receiver's heal-decrease
	/// passive.
	/// </summary>
	private static int HealProbe(Unit A, Unit B, int skillLV, Skill skill, BattleInfo info)
	{
		// skill probe
		float C_skill = getSkillBonus(A, B, skillLV, skill, info);

		// Heal power comes from the healer A, recover power from the receiver B.
		int userSSHeal = ClientData.GetSS_Heal(null, A);
		int userSSRecover = ClientData.GetSS_Recover(null, B);

		// heal = (purW + eleW) * level * (heal_SS - rec_SS) * heal_Rate
		float dValue = ((getReduceBonus(info, A, B, userSSHeal, true, Unit.Property.SS_Heal, true) + 
							SkillAddPropertyCalculator(A, B, skill)) * C_skill);

		if (dValue < 0)
			dValue = 0;
		
		if (userSSRecover < 0)
			userSSRecover = 0;

		dValue = dValue * healRate * (1.0f + (userSSRecover / recoverRate));

		float multiplier = 1.0f;
		// Heals on friendly units ignore the damage-change passive.
		if (!A.IsFriendly(B) && B.passiveSkills.PossibleEnemyDamageChange(skill, out multiplier))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue *= multiplier;
		}

		return Mathf.RoundToInt(dValue);
	}

	/// <summary>
	/// Actual heal. The float overload below applies healRate, recover power and the receiver's
	/// heal-decrease passive. A hostile receiver's damage-change passive then scales the value.
	/// </summary>
	private static int HealCalculator(Unit A, Unit B, int skillLV, Skill skill, BattleInfo info)
	{
		// skill math
		float C_skill = getSkillBonus(A, B, skillLV, skill, info);
		
		int userSSHeal = ClientData.GetSS_Heal(null, A);
		int userSSRecover = ClientData.GetSS_Recover(null, B);
		
		float dValue = ((getReduceBonus(info, A, B, userSSHeal, true, Unit.Property.SS_Heal) + 
							SkillAddPropertyCalculator(A, B, skill)) * C_skill);
		
		dValue = HealCalculator(dValue, userSSRecover, B);

		float multiplier = 1.0f;
		if (!A.IsFriendly(B) && B.passiveSkills.isEnemyDamageChange(skill, out multiplier))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			dValue *= multiplier;
		}

		// Clamped after the passive, so the final heal is never negative.
		if (dValue < 0)
			dValue = 0;

		return Mathf.RoundToInt(dValue);
	}

	/// <summary>
	/// Example: heal 400 and recover 350 give 400 * 0.5 * (1 + 0.5) = 300. A heal-decrease effect
	/// with ratio 0.8 and adder 0 then leaves 240. The final cast truncates.
	/// </summary>
	public static int HealCalculator(float healPoint, int recoverPower, Unit target)
	{
		if (healPoint < 0)
			healPoint = 0;
		
		if (recoverPower < 0)
			recoverPower = 0;
		
		float recoverValue = healPoint * healRate * (1.0f + (recoverPower / recoverRate));
		
		PassiveSkill.Effect effect = target.passiveSkills.getPSEffect(Unit.Faction.Enemy, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Heal, PassiveSkill.TypeEffect.Decrease);
		if (effect != null)
		{
			recoverValue = recoverValue * effect.GetRatio() + effect.GetAdder();
		}

		return (int)recoverValue;
	}
#endregion

#region Bonus Calculator
	/// <summary>
	/// Terrain factor at the given positions. A higher attacker gets TerrainBonusRatio and
	/// Overcome, a lower one gets TerrainPenaltyRatio and Vulner, and equal heights give 1 and
	/// Balance. With incPassive, a certain terrain-immunity passive on B gives 1 and Balance
	/// without reading heights.
	/// </summary>
	public static float ProbeTerrainBonus(Unit A, Point Apos, Unit B, Point Bpos, Skill skill, BattleInfo info, bool incPassive = true)
	{
		float value = 1;
		// find how high is the difference between ground of A, and ground of B

		if(incPassive && isTerrainPossibleAvoidBonus(B))
		{
			value = 1;
			
			info.BPassiveSkillId = B.passiveSkills.id;
			info.TerrainResult = BattleInfo.TerrainBalance.Balance;
		}
		else
		{
			// Heights are read at the supplied positions, so a forecast can use a cell the
			// attacker does not stand on yet.
			float A_height = MapContainer.GetInstance().GetGridHeight(Apos);
			float B_height = MapContainer.GetInstance().GetGridHeight(Bpos);
			
			// is A higher than B, then there is terrain advantage
			if (A_height > B_height)
			{
				value = TerrainBonusRatio;
				info.TerrainResult = BattleInfo.TerrainBalance.Overcome;
			}
			else
			{
				if (A_height != B_height)
				{
					value = TerrainPenaltyRatio;
				}
				info.TerrainResult = A_height != B_height ? BattleInfo.TerrainBalance.Vulner : BattleInfo.TerrainBalance.Balance;
			}
		}
		
		return value;
	}
	
	/// <summary>
	/// Occurrence-tested form that uses the units' current gridPos. The immunity passive is checked
	/// only when heights differ, and it resets the factor to 1 and the result to Balance.
	/// </summary>
	private static float getTerrainBonus(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		float value = 1;
		// find how high is the difference between ground of A, and ground of B
		float A_height = MapContainer.GetInstance().GetGridHeight(A.gridPos);
		float B_height = MapContainer.GetInstance().GetGridHeight(B.gridPos);

		// is A higher than B, then there is terrain advantage
		if (A_height > B_height)
		{
			value = TerrainBonusRatio;
			info.TerrainResult = BattleInfo.TerrainBalance.Overcome;
		}
		else
		{
			if (A_height != B_height)
			{
				value = TerrainPenaltyRatio;
			}
			info.TerrainResult = A_height != B_height ? BattleInfo.TerrainBalance.Vulner : BattleInfo.TerrainBalance.Balance;
		}

		if (info.TerrainResult != BattleInfo.TerrainBalance.Balance)
		{
			if(isTerrainAvoidBonus(B))
			{
				value = 1;

				info.BPassiveSkillId = B.passiveSkills.id;
				info.TerrainResult = BattleInfo.TerrainBalance.Balance;
			}
		}
		
		return value;
	}

	/// <summary>
	/// Class factor. B's class data lists predator classes; if A's class is among them, A gets
	/// ClassesBonusRatio and Overcome. Otherwise, if A's class data lists B's class, A gets
	/// ClassesPenaltyRatio and Vulner. A certain class-immunity passive on B keeps the factor at 1
	/// and leaves ClassesResult unchanged.
	/// </summary>
	public static float ProbeClassesBonus(Unit A, Unit B, Skill skill, BattleInfo info, bool incPassive = true)
	{
		float value = 1;
		
		if(incPassive && isClassesPossibleAvoidBonus(B))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
		}
		else
		{
			ClassObject predator_A;	// B.Type = predator of A.Type
			UnitDataObject A_UnitData;
			ClassObject predator_B;	// A.Type = predator of B.Type
			UnitDataObject B_UnitData;
			
			// 判斷是否相剋
			predator_A = ClientData.instance.GetUnitClassData(B.UnitID);
			A_UnitData = ClientData.GetUnitData(A.UnitID);
			predator_B = ClientData.instance.GetUnitClassData(A.UnitID);
			B_UnitData = ClientData.GetUnitData(B.UnitID);
			
			// predator_A holds B's class data, so finding A's class among its predatorIDs means A
			// has the upper hand.
			if(predator_A.predatorIDs != null && predator_A.predatorIDs.Contains(A_UnitData._class))
			{
				value = ClassesBonusRatio;
				info.ClassesResult = BattleInfo.ClassesBalance.Overcome;
			}
			else if(predator_B.predatorIDs != null && predator_B.predatorIDs.Contains(B_UnitData._class))
			{
				value = ClassesPenaltyRatio;
				info.ClassesResult = BattleInfo.ClassesBalance.Vulner;
			}
			else
			{
				info.ClassesResult = BattleInfo.ClassesBalance.Balance;
			}
		}

		return value;
	}
	
	/// <summary>
	/// Same as ProbeClassesBonus, but the immunity passive is tested with isOccurrence(). Both
	/// probes and both Calculators use this form.
	/// </summary>
	private static float getClassesBonus(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		float value = 1;
		
		if(isClassesAvoidBonus(B))
		{
			info.BPassiveSkillId = B.passiveSkills.id;
		}
		else
		{
			ClassObject predator_A;	// B.Type = predator of A.Type
			UnitDataObject A_UnitData;
			ClassObject predator_B;	// A.Type = predator of B.Type
			UnitDataObject B_UnitData;
			
			// 判斷是否相剋
			predator_A = ClientData.instance.GetUnitClassData(B.UnitID);
			A_UnitData = ClientData.GetUnitData(A.UnitID);
			predator_B = ClientData.instance.GetUnitClassData(A.UnitID);
			B_UnitData = ClientData.GetUnitData(B.UnitID);
			
			if(predator_A.predatorIDs != null && predator_A.predatorIDs.Contains(A_UnitData._class))
			{
				value = ClassesBonusRatio;
				info.ClassesResult = BattleInfo.ClassesBalance.Overcome;
			}
			else if(predator_B.predatorIDs != null && predator_B.predatorIDs.Contains(B_UnitData._class))
			{
				value = ClassesPenaltyRatio;
				info.ClassesResult = BattleInfo.ClassesBalance.Vulner;
			}
			else
			{
				info.ClassesResult = BattleInfo.ClassesBalance.Balance;
			}
		}
		
		return value;
	}
	
	/// <summary>
	/// Element factor: 0 when B is immune. Otherwise it is the balance of the skill's element
	/// against B's element, or of the attacker's element when the skill has element 0; a Fire skill
	/// on a Wind unit gives ElementBonusRatio. With incPassive, the Possible element checks on both
	/// sides multiply it. A factor above 1 gains the guild element bonus per thousand, so 50 adds
	/// 0.05.
	/// </summary>
	public static float ProbeElementBonus(Unit A, Unit B, Skill skill, BattleInfo info, bool incPassive = true)
	{
		float elementBonus = 1;
		float ecol = 1;
		int eleType = (int)A.UnitElement;
		
		if (isElementPossibleImmune(A.UnitElement, B, skill, info) == true)	// Avoid Element
		{
			elementBonus = 0;
		}
		else if (isElementAvoidBonus(B, info) == true)
		{
			elementBonus = 1;
		}
		else	// Element benefit or Corrosion or Neutral
		{
			float skillBonus = getElementBalance(A.UnitElement, B.UnitElement);
			float exSkillBonus = getElementBalance((Unit.Element)skill.Element, B.UnitElement);
			
			Unit.Element ele;
			// A skill element of 0 means the attacker's own element drives the balance, the
			// passives and the guild bonus.
			if (skill.Element == 0)
			{
				elementBonus = skillBonus;
				ele = A.UnitElement;
			}
			else
			{
				eleType = skill.Element;
				elementBonus = exSkillBonus;
				ele = (Unit.Element)skill.Element;
			}

			ecol = elementBonus;
			if (incPassive)
			{
				float multiplier = 1.0f;
				if (B.passiveSkills.PossibleEnemyElementChange(ele, out multiplier))
				{
					info.BPassiveSkillId = B.passiveSkills.id;
					elementBonus *= multiplier;
				}
				if (A.passiveSkills.PossibleMyElementChange(ele, out multiplier))
				{
					info.APassiveSkillId = A.passiveSkills.id;
					elementBonus *= multiplier;
				}
			}
		}
		
		// Only favourable factors receive the guild bonus.
		if (elementBonus > 1)
		{
			if (ClientData.instance.UserData != null)
			{
				elementBonus += ClientData.instance.UserData.GetKnightGuildElementPowerBonus(eleType, A.Team) / 1000f;
			}
			
			info.ElementResult = BattleInfo.ElementBalance.Overcome;
		}
		else
		{
			info.ElementResult = elementBonus != 1 ? BattleInfo.ElementBalance.Vulner : BattleInfo.ElementBalance.Balance;
		}
		
		// This assignment replaces the one above and uses ecol, the factor before passives, so
		// ElementResult reports the base balance. An immune target keeps ecol at 1 and reports
		// Balance.
		if (ecol > 1)
		{
			info.ElementResult = BattleInfo.ElementBalance.Overcome;
		}
		else
		{
			info.ElementResult = ecol != 1 ? BattleInfo.ElementBalance.Vulner : BattleInfo.ElementBalance.Balance;
		}
		
		return elementBonus;
	}
	
	/// <summary>
	/// Form of ProbeElementBonus used by the Calculators, with the passives always checked through
	/// their is-forms.
	/// </summary>
	private static float getElementBonus(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		float elementBonus = 1;
		int eleType = (int)A.UnitElement;
		float ecol = 1;

		if (isElementImmune(A.UnitElement, B, skill, info) == true)
		{
			elementBonus = 0;
		}
		else if (isElementAvoidBonus(B, info) == true)
		{
			elementBonus = 1;
		}
		else // Element benefit or Corrosion or Neutral
		{
			float skillBonus = getElementBalance(A.UnitElement, B.UnitElement);
			float exSkillBonus = getElementBalance((Unit.Element)skill.Element, B.UnitElement);
			
			Unit.Element ele;
			if (skill.Element == 0)
			{
				elementBonus = skillBonus;
				ele = A.UnitElement;
			}
			else
			{
				eleType = skill.Element;
				elementBonus = exSkillBonus;
				ele = (Unit.Element)skill.Element;
			}
			ecol = elementBonus;

			float multiplier = 1.0f;
			if (B.passiveSkills.isEnemyElementChange(ele, out multiplier))
			{
				info.BPassiveSkillId = B.passiveSkills.id;
				elementBonus *= multiplier;
			}
			
			if (A.passiveSkills.isMyElementChange(ele, out multiplier))
			{
				info.APassiveSkillId = A.passiveSkills.id;
				elementBonus *= multiplier;
			}
		}
		
		if (elementBonus > 1)
		{
			if (ClientData.instance.UserData != null)
			{
				elementBonus += ClientData.instance.UserData.GetKnightGuildElementPowerBonus(eleType, A.Team) / 1000f;
			}
		}
		
		if (ecol > 1)
		{
			info.ElementResult = BattleInfo.ElementBalance.Overcome;
		}
		else
		{
			info.ElementResult = ecol != 1 ? BattleInfo.ElementBalance.Vulner : BattleInfo.ElementBalance.Balance;
		}

		return elementBonus;
	}
	
	/// <summary>
	/// Element factor for GetSkillCounterResult. Only the skill's own element is compared with the
	/// defender's, the immunity check does not fall back on the attacker's element, and only the
	/// defender's passive applies.
	/// </summary>
	private static float getElementReduceBonus(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		float elementBonus = 1;
		float ecol = 1;
		
		if (isElementImmune(A.UnitElement, B, skill, info, true) == true)
		{
			elementBonus = 0;
		}
		else if (isElementAvoidBonus(B, info) == true)
		{
			elementBonus = 1;
		}
		else // Element benefit or Corrosion or Neutral
		{
			Unit.Element eleType = (Unit.Element)skill.Element;
			elementBonus = getElementBalance(eleType, B.UnitElement);
			ecol = elementBonus;
			
			float multiplier = 1.0f;
			if (B.passiveSkills.isEnemyElementChange(eleType, out multiplier))
			{
				info.BPassiveSkillId = B.passiveSkills.id;
				elementBonus *= multiplier;
			}
		}
		
		if (ecol > 1)
		{
			info.ElementResult = BattleInfo.ElementBalance.Overcome;
		}
		else
		{
			info.ElementResult = ecol != 1 ? BattleInfo.ElementBalance.Vulner : BattleInfo.ElementBalance.Balance;
		}
		
		return elementBonus;
	}

	/// <summary>
	/// Maps getElemBalanceEnum to a ratio: Overcome gives ElementBonusRatio, Vulner gives
	/// ElementPenaltyRatio, and anything else gives NeutralRatio.
	/// </summary>
	private static float getElementBalance(Unit.Element A, Unit.Element B)
	{
		if (getElemBalanceEnum(A, B) == BattleInfo.ElementBalance.Overcome) {
			return ElementBonusRatio;
		} else if (getElemBalanceEnum(A, B) == BattleInfo.ElementBalance.Vulner) {
			return ElementPenaltyRatio;
		}
		
		return NeutralRatio;
	}

	/// <summary>
	/// Light and Darkness each overcome the other and are never weak. The other four form a cycle:
	/// Earth beats Water, Water beats Fire, Fire beats Wind and Wind beats Earth, and the reverse
	/// of each pair is Vulner. Any other pairing, None included, is Balance.
	/// </summary>
	private static BattleInfo.ElementBalance getElemBalanceEnum(Unit.Element A, Unit.Element B) {
		BattleInfo.ElementBalance elem = BattleInfo.ElementBalance.Balance;
		if(A == Unit.Element.Light)
		{
			elem = B == Unit.Element.Darkness ? BattleInfo.ElementBalance.Overcome : BattleInfo.ElementBalance.Balance;
		}
		else if(A == Unit.Element.Darkness)
		{
			elem = B == Unit.Element.Light ? BattleInfo.ElementBalance.Overcome : BattleInfo.ElementBalance.Balance;
		}
		else if(A == Unit.Element.Earth)
		{
			elem = B == Unit.Element.Water ? BattleInfo.ElementBalance.Overcome : B == Unit.Element.Wind ? BattleInfo.ElementBalance.Vulner : BattleInfo.ElementBalance.Balance;
		}
		else if(A == Unit.Element.Water)
		{
			elem = B == Unit.Element.Fire ? BattleInfo.ElementBalance.Overcome : B == Unit.Element.Earth ? BattleInfo.ElementBalance.Vulner : BattleInfo.ElementBalance.Balance;
		}
		else if(A == Unit.Element.Fire)
		{
			elem = B == Unit.Element.Wind ? BattleInfo.ElementBalance.Overcome : B == Unit.Element.Water ? BattleInfo.ElementBalance.Vulner : BattleInfo.ElementBalance.Balance;
		}
		else if(A == Unit.Element.Wind)
		{
			elem = B == Unit.Element.Earth ? BattleInfo.ElementBalance.Overcome : B == Unit.Element.Fire ? BattleInfo.ElementBalance.Vulner : BattleInfo.ElementBalance.Balance;
		}
		return elem;                                               
	}																			 

	/// <summary>
	/// Skill power at a level, read as a percentage, so power 150 gives 1.5; a negative level
	/// counts as 1. Combo skills take their level from the attacker's weapon. The local player's
	/// own team-0 units look up their weapon, other team-0 owners and non-AI team-1 owners use
	/// cached leader equipment, and anyone else uses A.Weapon when set.
	/// </summary>
	private static float getSkillBonus(Unit A, Unit B, int skillLV, Skill skill, BattleInfo info)
	{
		float bonusResult = 1;
		
		if (skillLV < 0)
		{
			skillLV = 1;
		}

		int bonusValue = skill.GetPowerByLv(skillLV);
		if (skill.id == Skill.ComboSkillIndex || skill.id == Skill.ComboShootSkillIndex) {
			if (A.Team == 0)
			{
				if (ClientData.instance.UserData != null && A.ownerUID == ClientData.instance.UserData.UID)
				{
					UnitObject aUnit = ClientData.instance.GetUnit(A.UnitID);
					if (aUnit != null)
					{
						string weapon = aUnit.weapon;
						if (!string.IsNullOrEmpty(weapon))
						{
							int comboLv = ClientData.instance.weaponSystem.GetComboLvByWeaponLv(weapon, A.UnitID);
							bonusValue = skill.GetPowerByLv(comboLv);
						}
					}
				}
				else
				{
					WeaponObject weapon = ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment(A.ownerUID, A.UnitID, null);
					int comboLv = ClientData.instance.weaponSystem.GetComboLvByWeaponLv(weapon);
					bonusValue = skill.GetPowerByLv(comboLv);
				}
			}
			else if (A.Team == 1 && A.ownerUID != "AI")
			{
				WeaponObject weapon = ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment(A.ownerUID, A.UnitID, null);
				int comboLv = ClientData.instance.weaponSystem.GetComboLvByWeaponLv(weapon);
				bonusValue = skill.GetPowerByLv(comboLv);
			}
			else if (A.Weapon != null)
			{
				int comboLv = ClientData.instance.weaponSystem.GetComboLvByWeaponLv(A.Weapon);
				bonusValue = skill.GetPowerByLv(comboLv);
			}
		}

		// The guild skill bonus is added to power before the division, for combo and other skills
		// alike.
		if (ClientData.instance.UserData != null)
		{
			bonusValue += ClientData.instance.UserData.GetKnightGuildSkillPowerBonus(skill, A.Team);
		}
		
		bonusResult = bonusValue * 0.01f;

		return bonusResult;
	}

	/// <summary>
	/// Forecast form. The level comes from the attacker's own skill list when the skill is in it,
	/// with the last match winning, and no combo weapon lookup is done.
	/// </summary>
	private static float ProbeSkillBonus(Unit A, Unit B, int skillLV, Skill skill, BattleInfo info)
	{
		float bonusResult = 1;
		
		// use the unit's own level of this skill
		for (var i = 0; i < A.Skills.Count; i++)
		{
			if (A.Skills[i].skill.id == skill.id)
			{
				skillLV = (int)A.Skills[i].Lv;
			}
		}

		if (skillLV < 0)
		{
			skillLV = 1;
		}

		int bonusValue = skill.GetPowerByLv(skillLV);
	
		if (ClientData.instance.UserData != null)
		{
			bonusValue += ClientData.instance.UserData.GetKnightGuildSkillPowerBonus(skill, A.Team);
		}
	
		bonusResult = bonusValue * 0.01f;
	
		return bonusResult;
	}
#endregion

	/// <summary>
	/// A heal with no damage usage counts as healing; a heal with damage usage counts as life
	/// steal.
	/// </summary>
	private static bool isHealing(Skill skill)
	{
		return (Skill.UsageHeal(skill.usage) && !Skill.UsageDamage(skill.usage));
	}

	private static bool isLifeSteal(Skill skill)
	{
		return (Skill.UsageHeal(skill.usage) && Skill.UsageDamage(skill.usage));
	}
	
	private static bool isPureBuff(Skill skill)
	{
		// non damage, non heal, affect target state or zone state
		if ((Skill.UsageBuff(skill.usage) || 
			Skill.UsageDebuff(skill.usage)) && 
			!Skill.UsageDamage(skill.usage)
		 )
		{
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// Magic and song skills never crit. The threshold is A's crit rate after B's reduce passive,
	/// plus the adder of A's crit-raising passive when it fits this skill type and its
	/// isOccurrence() holds. It is compared with a draw from randTable.Range(0, 1000).
	/// </summary>
	private static bool isCritical(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		if (skill.IsMagic || skill.IsSong)
			return false;
		
		int criThreshold = getReduceBonus(info, A, B, A.GetProperty(Unit.Property.SS_CriRate), true, Unit.Property.SS_CriRate);
		
		PassiveSkill.Effect effect = A.passiveSkills.getPSEffect(Unit.Faction.Player, PassiveSkill.TriggerTime.UsingSkill, PassiveSkill.Type.Property, PassiveSkill.TypeEffect.Increase);
		if (effect != null && effect.hasUnitProp(Unit.Property.Critical) && effect.hasSkillType(skill) && effect.isOccurrence())
		{
			info.APassiveSkillId = A.passiveSkills.id;
			criThreshold += effect.GetAdder();
		}
		
		int randResult = randTable.Range(0, 1000);
		return randResult < criThreshold;
	}

	// is attack
	private static bool isNonBlockSkill(Skill skill)
	{
		// Moving, magic and song skills skip the block and counter rolls in GetResult, so those
		// draws are never taken for them.
		return (skill.SelfMove > 0 || skill.TargetMove != 0 || skill.IsMagic || skill.IsSong);
	}
	
	/// <summary>
	/// B's block stat, after A's reduce passive, is compared with a draw from Range(0, 1000).
	/// </summary>
	private static bool isBlock(BattleInfo info, Unit A, Unit B, Skill skill)
	{
		int randResult = randTable.Range(0, 1000);
		return randResult < getReduceBonus(info, A, B, B.Block, false, Unit.Property.Block);
	}

	/// <summary>
	/// Returns 0 when counter cannot answer an attack from target, 1 for a counter that passes the
	/// height check, and 2 for a counter skill that ignores height. Combo-capable skills are tried
	/// in list order with their maximum range widened by CounterRange modifiers. The first in-range
	/// skill that ignores height or passes the height check decides. For example, distance 2
	/// against a 1-to-2 range qualifies.
	/// </summary>
	public static int CounterTriggered(Unit counter, Point target)
	{
		MapContainer map = MapContainer.GetInstance();
		Point skillRange;
		int distance = counter.gridPos.ManhattanDistance(target);

		foreach ( Unit.EquipSkill skill in counter.Skills )
		{
			if ( skill.skill.CanTriggerCombo )
			{
				skillRange = skill.skill.GetRange();
				int range = counter.CalcBuffAndPSkill(skillRange.Max, Unit.Property.CounterRange);
				if (distance <= range && distance >= skillRange.Min)
				{
					if (!skill.skill.IgnoreGeoLimit)
					{
						float a = map.GetGridHeight(target);
						float c = map.GetGridHeight(counter.lastGridPos);
						// Height is measured from the counter's lastGridPos; the attacker may
						// stand at most 0.51 above it.
						float heightDiff = a - c;
						if (heightDiff <= 0.51f)
							return 1;
					}
					else
						return 2;
				}
			}
		}
		
		// Plain counter fallback: base range 1, widened by CounterRange modifiers, with the same
		// height rule.
		if (distance <= counter.CalcBuffAndPSkill(1, Unit.Property.CounterRange))
		{
			float a = map.GetGridHeight(target);
			float c = map.GetGridHeight(counter.lastGridPos);
			float heightDiff = a - c;
			if (heightDiff <= 0.51f)
				return 1;
		}

		return 0;
	}

	/// <summary>
	/// No counter happens inside a counter battle, so counters never chain, and none happens when B
	/// has no class data. The roll uses B's counter stat after A's reduce passive.
	/// </summary>
	private static bool isCounterAttack(BattleInfo info, Unit A, Unit B, Skill skill)
	{
		ClassObject defenderType = ClientData.instance.GetUnitClassData(B.UnitID);
		if (isCounterBattle || defenderType == null)
			return false;

		if (CounterTriggered(B, A.gridPos) > 0 && skill.CanTriggerCounter)
		{
			int randResult = randTable.Range(0, 1000);
			return randResult < getReduceBonus(info, A, B, B.CounterAtk, false, Unit.Property.Counter);
		}

		return false;
	}

	/// <summary>
	/// True when B has the Sente special effect and its occurrence holds.
	/// </summary>
	private static bool isSpecialCounter(Unit B)
	{
		// 玄反 特殊反擊
		PassiveSkill.Effect effect = B.passiveSkills.getSpecialEffect(PassiveSkill.Special.Sente);
		
		return (effect != null && effect.isOccurrence() && effect.isOccurrence());
	}

	/// <summary>
	/// Grid neighbours are cells at Manhattan distance exactly 1, so diagonals are excluded.
	/// </summary>
	private static bool isNeighbor(Unit A, Unit B)
	{
		bool isNeighbor = false;
		
		if ((Mathf.Abs (A.gridPos.X - B.gridPos.X) + Mathf.Abs (A.gridPos.Y - B.gridPos.Y)) == 1)
		{
			isNeighbor = true;
		}
		
		return isNeighbor;
	}

	/// <summary>
	/// GetResult sets this from isCounter before anything reads it. isCounterAttack and the Reflexo
	/// step in both final-damage methods depend on it.
	/// </summary>
	private static bool isCounterBattle = false;
	/// <summary>
	/// Flags which side escapes an all-property reduction. Both flags are cleared first; a certain
	/// All decrease on A sets isReduceB, otherwise one on B sets isReduceA. The checks also
	/// overwrite reduceMultiplier.
	/// </summary>
	private static void probePriority(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		isReduceA = false;
		isReduceB = false;
		
		if(probeReduceAllProp(A.passiveSkills))
		{
			isReduceB = true;	// attacker damage is reduced, defender will attack, not reduced
			info.APassiveSkillId = A.passiveSkills.id;
		}
		else if (probeReduceAllProp(B.passiveSkills))
		{
			isReduceA = true;	// attacker damage is not reduced, attacker first in battle, not reduced
			info.BPassiveSkillId = B.passiveSkills.id;
		}
	}
	
	private static bool isReduceA = false;
	private static bool isReduceB = false;
	/// <summary>
	/// Scratch value shared through static state. Each of the four reduce checks writes it and
	/// getReduceBonus reads it immediately afterwards, so no other reduce check may run in between.
	/// </summary>
	private static float reduceMultiplier = 1.0f;
	/// <summary>
	/// Form of probePriority that tests occurrence instead of requiring 1000.
	/// </summary>
	private static void handlePriority(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		isReduceA = false;
		isReduceB = false;
		
		if(isPassiveReduceAllProp(A.passiveSkills))
		{
			isReduceB = true;	// attacker damage is reduced, defender will attack, not reduced
			info.APassiveSkillId = A.passiveSkills.id;
		}
		else if (isPassiveReduceAllProp(B.passiveSkills))
		{
			isReduceA = true;	// attacker damage is not reduced, attacker first in battle, not reduced
			info.BPassiveSkillId = B.passiveSkills.id;
		}
	}
	
	/// <summary>
	/// Forecast of handleFinalDamage. It uses only effects for which isProb() is false, tests no
	/// occurrence, and has no totalDamage.
	/// </summary>
	private static void probeFinalDamage(Unit A, Unit B, BattleInfo info)
	{
		int damageValue;
		PassiveSkill.Effect effect = B.passiveSkills.getSpecialEffect(PassiveSkill.Special.TheWall);
		if (effect != null && !effect.isProb() && info.Result != BattleInfo.BattleResult.Heal)
		{
			damageValue = Mathf.RoundToInt((int) B.MaxHP * effect.GetRatio());
			
			if (DeEncode.BattleDecryptFast(info.Damage, Key) > damageValue)
			{
				info.BPassiveSkillId = B.passiveSkills.id;
				info.Damage = DeEncode.BattleEncryptFast(damageValue, Key);
			}
		}

		effect = B.passiveSkills.getSpecialEffect(PassiveSkill.Special.ChildOfDestiny);
		if (effect != null && !effect.isProb() && info.Result != BattleInfo.BattleResult.Heal && DeEncode.BattleDecryptFast(info.Damage, Key) >= (int)B.HP && (int) B.HP > 1)
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			info.Damage = DeEncode.BattleEncryptFast((int) B.HP - 1, Key);
		}

		effect = A.passiveSkills.getSpecialEffect(PassiveSkill.Special.Reflexo);
		if (effect != null && !effect.isProb() && isCounterBattle)
		{
			info.APassiveSkillId = A.passiveSkills.id;
			info.Damage = DeEncode.BattleEncryptFast(Mathf.RoundToInt((DeEncode.BattleDecryptFast(info.Damage, Key) * effect.GetRatio())), Key);
		}

		effect = A.passiveSkills.getSpecialEffect(PassiveSkill.Special.Temptation);
		if (effect != null && !effect.isProb() && effect.getFactionGender() == B.gender)
		{
			info.APassiveSkillId = A.passiveSkills.id;
			info.Damage = DeEncode.BattleEncryptFast(Mathf.RoundToInt((DeEncode.BattleDecryptFast(info.Damage, Key) * effect.GetRatio())), Key);
		}
	}
	
	/// <summary>
	/// Final adjustments from special passives, in this order. TheWall caps damage at a share of
	/// B's MaxHP, for example 2000 * 0.3 = 600. ChildOfDestiny lets B survive with 1 HP. Reflexo
	/// scales A's damage in a counter battle, and Temptation scales it when B's gender matches. The
	/// two multipliers act on the capped value; TheWall and ChildOfDestiny skip heals.
	/// </summary>
	private static void handleFinalDamage(Unit A, Unit B, BattleInfo info, int totalDamage = 0)
	{
		int damageValue;
		PassiveSkill.Effect effect = B.passiveSkills.getSpecialEffect(PassiveSkill.Special.TheWall);
		if (effect != null && effect.isOccurrence() && info.Result != BattleInfo.BattleResult.Heal)
		{
			damageValue = Mathf.RoundToInt((int) B.MaxHP * effect.GetRatio());
			
			if (DeEncode.BattleDecryptFast(info.Damage, Key) > damageValue)
			{
				info.BPassiveSkillId = B.passiveSkills.id;
				info.Damage = DeEncode.BattleEncryptFast(damageValue, Key);
			}
		}
		
		effect = B.passiveSkills.getSpecialEffect(PassiveSkill.Special.ChildOfDestiny);
		// totalDamage is damage already counted against B. HP 500, totalDamage 300 and a 250 hit
		// become 199, leaving 1 HP. Nothing changes when B has 1 HP or less left after
		// totalDamage.
		if (effect != null && effect.isOccurrence() && info.Result != BattleInfo.BattleResult.Heal && DeEncode.BattleDecryptFast(info.Damage, Key) >= (int) B.HP - totalDamage && (int) B.HP - totalDamage > 1)
		{
			info.BPassiveSkillId = B.passiveSkills.id;
			info.Damage = DeEncode.BattleEncryptFast((int) B.HP - totalDamage - 1, Key);
		}

		effect = A.passiveSkills.getSpecialEffect(PassiveSkill.Special.Reflexo);
		if (effect != null && effect.isOccurrence() && isCounterBattle)
		{
			info.APassiveSkillId = A.passiveSkills.id;
			info.Damage = DeEncode.BattleEncryptFast(Mathf.RoundToInt((DeEncode.BattleDecryptFast(info.Damage, Key) * effect.GetRatio())), Key);
		}
		
		effect = A.passiveSkills.getSpecialEffect(PassiveSkill.Special.Temptation);
		if (effect != null && effect.isOccurrence() && effect.getFactionGender() == B.gender)
		{
			info.APassiveSkillId = A.passiveSkills.id;
			info.Damage = DeEncode.BattleEncryptFast(Mathf.RoundToInt((DeEncode.BattleDecryptFast(info.Damage, Key) * effect.GetRatio())), Key);
		}
	}
	
	/// <summary>
	/// Forecast hit chance per thousand. A skill with a fixed occurrence returns it. Otherwise the
	/// chance is 950 plus A's hit rate minus B's dodge rate, each after the other side's certain
	/// reduce passive; hit 100 and dodge 80 give 970. Teams above 1 use the level-1 occurrence,
	/// others the level ClientData reports for the skill.
	/// </summary>
	public static int ProbeEvasion(Unit A, Unit B, Skill skill)
	{
		int occur = A.Team > 1 ? skill.GetOccurrenceByLv(1) : skill.GetOccurrenceByLv(ClientData.instance.GetSkill(skill.id).GetLv());
		
		if (occur == 0)
		{
			// get the occurrence
			int okThreshold = getReduceBonus(null, A, B, A.GetProperty(Unit.Property.SS_HitRate), true, Unit.Property.SS_HitRate, true) - 
									getReduceBonus(null, A, B, B.GetProperty(Unit.Property.SS_DodgeRate), false, Unit.Property.SS_DodgeRate, true);
									
			return okThreshold + 950;
		}
		else
		{
			return occur;
		}
	}
	
	// determine if this attack will hit target
	private static bool isOccurrence(BattleInfo info, Unit A, Unit B, Skill skill)
	{
		// Same rule as ProbeEvasion, but rolled. An occurrence of exactly 1000 hits without
		// drawing, so it does not advance randTable; any other nonzero value is compared with one
		// draw.
		int R = 0;
		int occur = A.Team > 1 ? skill.GetOccurrenceByLv(1) : skill.GetOccurrenceByLv(ClientData.instance.GetSkill(skill.id).GetLv());
		
		if (occur == 0)
		{
			// get the occurrence
			R = randTable.Range(0, 1000);
			int okThreshold = getReduceBonus(null, A, B, A.GetProperty(Unit.Property.SS_HitRate), true, Unit.Property.SS_HitRate) - 
									getReduceBonus(null, A, B, B.GetProperty(Unit.Property.SS_DodgeRate), false, Unit.Property.SS_DodgeRate);
									
			// Example: a draw of 960 against 950 + 100 - 80 = 970 hits.
			return R < okThreshold + 950;
		}
		else if (occur == 1000)
		{
			return true;
		}
		
		R = randTable.Range(0, 1000);
		return R < occur;
	}

    /// <summary>
    /// Returns only the HP effect that handleBuffValue computes for this buff. For an HP-over-time
    /// buff with value 1050 this is 50, negated for a debuff.
    /// </summary>
    public static int SongBuffHPEffect(Unit caster, Unit subject, int buffID)
    {
        float buffMult = 0;
        int buffAdd = 0;
        int hpEffect = 0;

        handleBuffValue(caster, subject, buffID, ref buffMult, ref buffAdd, ref hpEffect);
        return hpEffect;
    }

	/// <summary>
	/// Applies a buff outside a skill unless the subject's buff-immunity passive holds. The
	/// temporary BattleInfo only receives the passive id.
	/// </summary>
	public static void HandleBuff(Unit caster, Unit subject, int buffID)
	{
		float buffMult = 0;
		int buffAdd = 0;
		int hpEffect = 0;

		BattleInfo tempInfo = new BattleInfo();
		if (isPassiveImmuneBuff(subject.passiveSkills, buffID, tempInfo))
		{
			return;
		}

		handleBuffValue(caster, subject, buffID, ref buffMult, ref buffAdd, ref hpEffect);

		subject.ApplyBuff(caster, buffID, buffMult, buffAdd, hpEffect, Unit.AddBuffType.Normal, 0);
	}
	
	// count = 1 by default this skill effect one time
	// count = x where x can be accessed by A or B buff LV
	private static void handleApplyBuff(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		// Applies each of the skill's target buffs to B, skipping buffs B is immune to.
		// GetSkillBuffCount decides how many times each is applied. When a probability exists,
		// each application rolls on its own against the per-thousand value.
		float buffMult = 0;
		int buffAdd = 0;
		int hpEffect = 0;
		
		for (int i = 0; i < skill.buffIDs.Count; i++)
		{
			if (isPassiveImmuneBuff(B.passiveSkills, skill.buffIDs[i], info) == true)
			{
				continue;
			}
			
			// The probability list may be shorter than buffIDs; buffs past its end are applied
			// without a roll.
			if (skill.buffProb != null && i < skill.buffProb.Count)
			{
				int cntBuff = GetSkillBuffCount(A, skill, i, Skill.AffectType.buff);
				for (int j = 0; j < cntBuff; j++)
				{
					int randResult = randTable.Range(0, 1000);
					if (randResult < skill.buffProb[i])
					{
						handleBuffValue(A, B, skill.buffIDs[i], ref buffMult, ref buffAdd, ref hpEffect);
						
						B.ApplyBuff(A, skill.buffIDs[i], buffMult, buffAdd, hpEffect, Unit.AddBuffType.Normal, 0);
					}
				}
			}
			else
			{
				int cntBuff = GetSkillBuffCount(A, skill, i, Skill.AffectType.buff);
				for (int j = 0; j < cntBuff; j++)
				{
					handleBuffValue(A, B, skill.buffIDs[i], ref buffMult, ref buffAdd, ref hpEffect);
					
					B.ApplyBuff(A, skill.buffIDs[i], buffMult, buffAdd, hpEffect, Unit.AddBuffType.Normal, 0);
				}
			}
		}
	}

	/// <summary>
	/// Number of times to apply a buff: 1, unless the skill's affectType entry at this index
	/// matches. In that case it is the user's property times affectValue per thousand, truncated:
	/// 25 with 200 gives 5, while 4 with 200 gives 0 and applies nothing. Missing or short lists
	/// and a negative property log a warning and return 1.
	/// </summary>
	private static int GetSkillBuffCount(Unit user, Skill skill, int buffIndex, Skill.AffectType affectType)
	{
		if (affectType == Skill.AffectType.None)
		{
			return 1;
		}

		if (skill.affectType != null)
		{
			if (skill.affectType.Count > buffIndex)
			{
				if (skill.affectType[buffIndex] == affectType || skill.affectType[buffIndex] == Skill.AffectType.both)
				{
					if (skill.affectProperty != null && skill.affectValue != null)
					{
						if (skill.affectProperty.Count > buffIndex && skill.affectValue.Count > buffIndex)
						{
							int v = user.GetProperty(skill.affectProperty[buffIndex]);
							if (v > -1)
							{
								return (int) (v * (skill.affectValue[buffIndex] / 1000f));
							}
							else
							{
								Debug.LogWarning ("skillID:" + skill.id + " affectProperty is all");
							}
						}
						else
						{
							Debug.LogWarning ("skillID:" + skill.id + " affectProperty.Count:" + skill.affectProperty.Count + " buffIndex:" + buffIndex);
							Debug.LogWarning ("skillID:" + skill.id + " affectValue.Count:" + skill.affectValue.Count + " buffIndex:" + buffIndex);
						}
					}
					else
					{
						Debug.LogWarning ("skillID:" + skill.id + " affectProperty or affectValue is null");
					}
				}
			}
			else
			{
				Debug.LogWarning ("skillID:" + skill.id + " affectType.Count:" + skill.affectType.Count + " buffIndex:" + buffIndex);
			}
		}

		return 1;
	}
	
	
	/// <summary>
	/// Removes target buffs. Probabilities above 1000 have 1000 subtracted, so 1300 becomes 300,
	/// and a missing probability removes the buff unconditionally. GetResult calls this after
	/// damage.
	/// </summary>
	private static void handleRemoveBuff(Unit A, Unit B, Skill skill, BattleInfo info)
	{
		for (int i = 0; i < skill.canRemoveBuffIDs.Count; i++)
		{
			if (skill.canRemoveBuffProb != null && i < skill.canRemoveBuffProb.Count)
			{
				int prob = skill.canRemoveBuffProb[i] <= 1000 ? skill.canRemoveBuffProb[i] : skill.canRemoveBuffProb[i] - 1000;
				int randResult = randTable.Range(0, 1000);
				if (randResult < prob)
				{
					B.RemoveBuff(skill.canRemoveBuffIDs[i]);
				}
			}
			else
			{
				B.RemoveBuff(skill.canRemoveBuffIDs[i]);
			}
		}
	}
	
	// count = 1 by default this skill effect one time
	// count = x where x can be accessed by A buff LV
	private static void handleApplySBuff(Unit A, Skill skill, BattleInfo info, bool beforeCalc)
	{
		// Self-buffs are split between two calls from GetResult. A probability up to 1000 is
		// rolled in the call before damage; one above 1000 is rolled in the call after damage with
		// 1000 removed, so 1250 rolls at 250. Without a probability, the buff is applied only
		// before damage and without a roll.
		float buffMult = 0;
		int buffAdd = 0;
		int hpEffect = 0;
		
		for (int i = 0; i < skill.sBuffIDs.Count; i++)
		{
			if (isPassiveImmuneBuff(A.passiveSkills, skill.sBuffIDs[i], info) == true)
			{
				continue;
			}

			// probabilities above 1000 are applied after the calculation
			if (skill.sBuffProb != null && i < skill.sBuffProb.Count)
			{
				// Each probability belongs to exactly one of the two calls, so no self-buff is
				// rolled twice.
				if ((beforeCalc && skill.sBuffProb[i] > 1000) || (!beforeCalc && skill.sBuffProb[i] <= 1000))
				{
					continue;
				}

				int cntBuff = GetSkillBuffCount(A, skill, i, Skill.AffectType.sbuff);
				for (int j = 0; j < cntBuff; j++)
				{
					int sbuffProb = skill.sBuffProb[i] <= 1000 ? skill.sBuffProb[i] : skill.sBuffProb[i] - 1000;
					int randResult = randTable.Range(0, 1000);
					if (randResult < sbuffProb)
					{
						handleBuffValue(A, A, skill.sBuffIDs[i], ref buffMult, ref buffAdd, ref hpEffect);
						
						A.ApplyBuff(A, skill.sBuffIDs[i], buffMult, buffAdd, hpEffect, Unit.AddBuffType.Normal, 0);
					}
				}
			}
			else if (beforeCalc)//the default way if notBuffProp, ony before
			{
				int cntBuff = GetSkillBuffCount(A, skill, i, Skill.AffectType.sbuff);
				for (int j = 0; j < cntBuff; j++)
				{
					handleBuffValue(A, A, skill.sBuffIDs[i], ref buffMult, ref buffAdd, ref hpEffect);
					
					A.ApplyBuff(A, skill.sBuffIDs[i], buffMult, buffAdd, hpEffect, Unit.AddBuffType.Normal, 0);
				}
			}
		}
	}
	
	/// <summary>
	/// Self-buff removal uses the same before-and-after split, except that without a probability
	/// the removal happens only after damage.
	/// </summary>
	private static void handleRemoveSBuff(Unit A, Skill skill, BattleInfo info, bool beforeCalc)
	{
		for(int i = 0; i < skill.canRemoveSBuffIDs.Count; i++)
		{
			if (skill.canRemoveSBuffProb != null && i < skill.canRemoveSBuffProb.Count)
			{
				if ((beforeCalc && skill.canRemoveSBuffProb[i] > 1000) || (!beforeCalc && skill.canRemoveSBuffProb[i] <= 1000))
				{
					continue;
				}

				int prob = skill.canRemoveSBuffProb[i] <= 1000 ? skill.canRemoveSBuffProb[i] : skill.canRemoveSBuffProb[i] - 1000;
				int randResult = randTable.Range(0, 1000);
				if (randResult < prob)
				{
					A.RemoveBuff(skill.canRemoveSBuffIDs[i]);
				}
			}
			else if (!beforeCalc)
			{
				A.RemoveBuff(skill.canRemoveSBuffIDs[i]);
			}
		}
	}
	
	/// <summary>
	/// Reads a buff's multiplier, adder and HP effect and overwrites the ref outputs, so values
	/// never accumulate across buffs. For HP-over-time and countdown buffs the HP value has three
	/// modes, and a debuff makes the result negative.
	/// </summary>
	private static void handleBuffValue(Unit A, Unit B, int buffId, ref float propMult, ref int propAdd, ref int hpEffValue)
	{
		float mult = Buff.GetPropertyMultitpier(buffId);
		int add = Buff.GetPropertyAdder(buffId);
		int hp = Buff.GetHpEffectValue(buffId);
		
		switch (Buff.GetType(buffId))
		{
		case Buff.Type.AffectHPOverTime:
		case Buff.Type.Countdown:
			// A non-positive value means a share of B's MaxHP: the multiplier per thousand times
			// the ratio of A's to B's magic power (at least 1), capped at param per thousand, plus
			// the adder scaled the same way. Example: multiplier 100 with magic 300 against 149
			// gives 0.1 * 300 / 150 = 0.2; param 150 caps it at 0.15, so MaxHP 1000 gives 150.
			if (hp <= 0) {
				// The + 1 keeps the divisor above zero when B's magic power is 0.
				float magDefTw = getReduceBonus (null, A, B, B.MagicPower, false, Unit.Property.MagicPower) + 1;
				// A: remember to x 1.0, or else it'll underflow
				float percent = Mathf.Min (1.0f * Buff.GetPropertyMultitpier (buffId) / 1000 *
					Mathf.Max (
					getReduceBonus (null, A, B, A.MagicPower, true, Unit.Property.MagicPower) / magDefTw,
					1), 
					Buff.GetParam (buffId) / 1000f);

				float addv = 1.0f * Buff.GetPropertyAdder (buffId) * Mathf.Max (
					getReduceBonus (null, A, B, A.MagicPower, true, Unit.Property.MagicPower) / magDefTw,
					1);

				hp = (int)((int)B.MaxHP * percent);
				hp += (int)(addv);
			} else if (hp <= 1000) {
				// A value from 1 to 1000 is a share of MaxHP per thousand, so 50 is 5%. Above
				// 1000, the rest is a flat amount, so 1200 gives 200.
				hp = (int)((int)B.MaxHP * (hp / 1000f));
			} else {
				hp -= 1000;
			}

			hp *= (Buff.GetEffType (buffId) == Buff.EffectType.debuff ? -1 : 1);
			break;
			
		case Buff.Type.ModifyProperty:
			break;
			
		case Buff.Type.Taunt:
			{
				EquippedBuff equippedBuff;
				for (int i = 0; i < A.buffs.Count; i++)
				{
					equippedBuff = A.buffs[i];
					if (equippedBuff.id == buffId)
					{
						// if buffFromTargetID is different from B, then its a debuff
						// otherwise use its buff!
						mult = equippedBuff.UniqueBattleFieldIDFrom != B.UniqueBattleFieldID ? add : mult;
						add = 0;
					}
				}
			}
			break;
			
		case Buff.Type.SkillReduce:
			break;
		}
		
		propMult = mult;
		propAdd = add;
		hpEffValue = hp;
	}

	/// <summary>
	/// Buff immunity from passives, with isOccurrence() tested per effect in order. An effect with
	/// a property list covers buffs on those properties: raising buffs (multiplier above 100 or
	/// adder above 0) when it lists target id 0 or 2, and lowering buffs when it lists 1 or 2. A
	/// buff with multiplier exactly 100 and adder 0 matches neither. An effect without a property
	/// list names buff ids directly.
	/// </summary>
	private static bool isPassiveImmuneBuff(PassiveSkill passive, int buffId, BattleInfo info)
	{
		List<PassiveSkill.Effect> effects = passive.getPSEffects(Unit.Faction.Enemy, PassiveSkill.TriggerTime.Attacked, PassiveSkill.Type.Buff, PassiveSkill.TypeEffect.Immune);
		if (effects != null)
		{
			for (int i = 0; i < effects.Count; i++)
			{
				if (effects[i].isOccurrence())
				{
					if (effects[i].propList != null && effects[i].propList.Count > 0)
					{
						Buff buff = Buff.GetBuff(buffId);
						if (effects[i].hasUnitProp(buff.affectedProperty))
						{
							bool isImmune = false;
							
							if (buff.propertyMultiplier > 100 || buff.propertyAdder > 0)
							{
								isImmune = effects[i].hasTargetID(0) || effects[i].hasTargetID(2);
							}
							else if (buff.propertyMultiplier < 100 || buff.propertyAdder < 0)
							{
								isImmune = effects[i].hasTargetID(1) || effects[i].hasTargetID(2);
							}
							
							if (isImmune)
							{
								info.BPassiveSkillId = passive.id;
								return true;
							}
						}
					}
					else if (effects[i].hasTargetID(buffId))
					{
						info.BPassiveSkillId = passive.id;
						return true;
					}
				}
			}
		}
		
		return false;
	}

	/// <summary>
	/// Forecast for targeting. After trigger-skill substitution, the skill is classified in a fixed
	/// order: life steal, healing, probability death, debuff clearing, pure buff, song, buff zone,
	/// then damage. No hit, critical, block or counter roll is made. Returns the decrypted damage
	/// and hands the record out through info.
	/// </summary>
	public static int ProbeResultValue(Unit A, Point Apos, Unit B, Point Bpos, int skillLV, Skill skill, bool isAI, out BattleInfo info)
	{
		BattleInfo B_info = new BattleInfo();
		SceneController sceneController = SceneController.GetInstance();
		B_info.SubjectUnitIdx = sceneController.GetUnitIndex(A);
		B_info.ObjectUnitIdx = sceneController.GetUnitIndex(B);

		// May replace skill with the skill a buff triggers, so everything below uses the
		// substitute.
		Skill.GetTriggerSkillByBuff (ref skill, A, B);
		
		if (isLifeSteal(skill))
		{
			int dmg = !skill.IsMagic && skill.skillType != Skill.Type.Alchemy ? 
							ValueProbe(A, Apos, B, Bpos, skillLV, skill, B_info, skill.IsReverseDamage, isAI) : 
							MagicProbe(A, Apos, B, Bpos, skillLV, skill, B_info, skill.IsReverseDamage, isAI);
			// Every branch stores its amount through DeEncode, even when it is 0.
			B_info.Damage = DeEncode.BattleEncryptFast(dmg, Key);
			B_info.Result = BattleInfo.BattleResult.LifeSteal;
		}
		else if (isHealing(skill))
		{
			int regen = HealCalculator(A, B, skillLV, skill, B_info);
			B_info.Damage = DeEncode.BattleEncryptFast(regen, Key);
			// A passive on B can turn a heal into damage, while the amount stays the heal value.
			if (B.passiveSkills.PossibleHealGiveDamage(skill))
			{
				B_info.BPassiveSkillId = B.passiveSkills.id;
				B_info.Result = BattleInfo.BattleResult.Damage;
			}
			else
			{
				B_info.Result = BattleInfo.BattleResult.Heal;
			}
		}
		else if (Skill.UsageProbDeath(skill.usage))
		{
			// A forecast of a sudden-death skill reports 0, while GetResult stores 99999.
			B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
			B_info.Result = BattleInfo.BattleResult.SuddenDeath;
		}
		else if (Skill.UsageClearDebuff(skill.usage))
		{
			B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
			B_info.Result = BattleInfo.BattleResult.NoDamage;
			B_info.BuffResult = BattleInfo.BuffStatus.CancelBuff;
		}
		else if (isPureBuff(skill))
		{
			B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
			B_info.Result = BattleInfo.BattleResult.NoDamage;
			B_info.BuffResult = BattleInfo.BuffStatus.Buff;
		}
		else if (skill.IsSong)
		{
			B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
			B_info.Result = BattleInfo.BattleResult.Song;
		}
		else if (skill.IsBuffZone)
		{
			B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
			B_info.Result = BattleInfo.BattleResult.NoDamage;
			B_info.BuffResult = BattleInfo.BuffStatus.Buff;
		}
		else
		{
			int dmg = !skill.IsMagic && skill.skillType != Skill.Type.Alchemy ? 
							ValueProbe(A, Apos, B, Bpos, skillLV, skill, B_info, skill.IsReverseDamage, isAI) : 
							MagicProbe(A, Apos, B, Bpos, skillLV, skill, B_info, skill.IsReverseDamage, isAI);
			B_info.Damage = DeEncode.BattleEncryptFast(dmg, Key);
			B_info.Result = BattleInfo.BattleResult.Damage;
		}

		// Forecast final passives never take totalDamage into account.
		probeFinalDamage(A, B, B_info);

		info = B_info;
		return DeEncode.BattleDecryptFast(B_info.Damage, Key);
	}
	
	/// <summary>
	/// Resolves a counter skill's follow-up damage. counterDamage is scaled by the factor from
	/// getElementReduceBonus, B's damage-change passive and SkillReduce buffs, and kept at least 1
	/// unless B is immune. It then runs the same counter and absorb buff pass as GetResult.
	/// </summary>
	public static BattleInfo GetSkillCounterResult(Unit A, Unit B, Skill skill, bool isCounter = false, bool cannnotCounter = false, int counterDamage = 0)
	{
		BattleInfo B_info = new BattleInfo();
		SceneController sceneController = SceneController.GetInstance();
		B_info.SubjectUnitIdx = sceneController.GetUnitIndex(A);
		B_info.ObjectUnitIdx = sceneController.GetUnitIndex(B);
		
		//math on res by element
		float raw_damage = counterDamage;
		// An element factor of 0 for an immune target makes the raw damage 0, but the floor below
		// raises it back to 1.
		float eleBonus = getElementReduceBonus(A, B, skill, B_info);
		raw_damage *= eleBonus;
		
		float multiplier = 1.0f;
		if (B.passiveSkills.isEnemyDamageChange(skill, out multiplier))
		{
			B_info.BPassiveSkillId = B.passiveSkills.id;
			raw_damage *= multiplier;
		}
		
		// final damage
		raw_damage = DamageCalculateSkillReduce(A, B, skill, raw_damage);
		
		if (raw_damage <= 0) 
		{
			raw_damage = 1;
			B_info.ElementResult = BattleInfo.ElementBalance.Balance;
		}

		if (B.passiveSkills.isImmuneEnemyDamage(skill))
		{
			B_info.BPassiveSkillId = B.passiveSkills.id;
			raw_damage = 0;
		}

		B_info.Damage = DeEncode.BattleEncryptFast((int)raw_damage, Key);
		B_info.Result = BattleInfo.BattleResult.Damage;

		// Spent buffs are collected and removed after the loop, so the indexes into B.buffs stay
		// valid while iterating.
		List<EquippedBuff> removeList = new List<EquippedBuff>();
		// DamageCalculateSkillCounter goes through all of B's counter buffs, so it runs once.
		bool skillCounterDone = false;
		for(int i = 0; i < B.buffs.Count; i++)
		{
			if (B_info.isDealingDamage())
			{
				if (Buff.GetType(B.buffs[i].id) == Buff.Type.SkillCounter)
				{
					if (!skillCounterDone)
						DamageCalculateSkillCounter(A, B, skill, ref B_info);
					skillCounterDone = true;
				}
				else if (Buff.GetType(B.buffs[i].id) == Buff.Type.SkillAbsorb)
				{
					float healValue;
					// The absorb works on the currently stored Damage. If a SkillCounter buff
					// earlier in the list already rewrote it, that rewritten value is used.
					if (DamageCalculateSkillAbsorb(A, B, skill, DeEncode.BattleDecryptFast(B_info.Damage, Key), out healValue))
					{
						B_info.Damage = DeEncode.BattleEncryptFast((int)healValue, Key);
						if (B.passiveSkills.isHealGiveDamage(skill))
						{
							B_info.BPassiveSkillId = B.passiveSkills.id;
							B_info.Result = BattleInfo.BattleResult.Damage;
						}
						else
						{
							B_info.Result = BattleInfo.BattleResult.Heal;
						}
						
						B_info.extraFXName = "FX/Skill/Heal4";
					}
				}
				
				if(B.buffs[i].activationTimes > 0 && B.buffs[i].timesUsed >= B.buffs[i].activationTimes)
				{
					removeList.Add(B.buffs[i]);
				}
			}
		}

		foreach (EquippedBuff buff in removeList)
		{
			if (B.normalBuffsEffect.ContainsKey(buff.id))
			{
				B.normalBuffsEffect[buff.id].BuffFX.CloseBuff();
				B.normalBuffsEffect.Remove(buff.id);
			}
			B.buffs.Remove(buff);
		}

		// A counter follow-up passes 0 as the damage already taken.
		handleFinalDamage(A, B, B_info, 0);
		
		return B_info;
	}
	
	/// <summary>
	/// Resolves a skill use with every roll. The steps, each drawing in turn, are: the hit, target
	/// buffs and before-damage self buffs, the damage kind, then critical, block and counter for
	/// plain damage. After that come B's SkillCounter and SkillAbsorb buffs, removal of spent
	/// buffs, final-damage passives, morale, after-damage self buffs, target buff removal and stack
	/// cleanup. Reordering changes which draw each roll gets.
	/// </summary>
	public static BattleInfo GetResult(Unit A, Unit B, int skillLV, Skill skill, bool isCounter = false, bool cannnotCounter = false, int totalDamage = 0, bool isCombo = false)
	{
		BattleInfo B_info = new BattleInfo();
		// Must be set before isCounterAttack and handleFinalDamage run.
		isCounterBattle = isCounter;
		SceneController sceneController = SceneController.GetInstance();
		B_info.SubjectUnitIdx = sceneController.GetUnitIndex(A);
		B_info.ObjectUnitIdx = sceneController.GetUnitIndex(B);
		
		// Keeps the skill as passed, since the next call may replace skill; its stack-buff fields
		// are used at the end.
		Skill B_skill = skill;

		bool isTriggerSkill = Skill.GetTriggerSkillByBuff (ref skill, A, B);
		
		// A miss skips every effect inside this block and becomes Flee with 0 damage.
		if(isOccurrence(B_info, A, B, skill))
		{
			// apply buff before damage output because no reverse damage flag
			handleApplyBuff(A, B, skill, B_info);
			handleApplySBuff(A, skill, B_info, true);
			handleRemoveSBuff(A, skill, B_info, true);
			if (isLifeSteal(skill))
			{
				int dmg = !skill.IsMagic && skill.skillType != Skill.Type.Alchemy ? 
						  ValueCalculator(A, B, skillLV, skill, B_info, skill.IsReverseDamage) : 
				  		  MagicCalculator(A, B, skillLV, skill, B_info, skill.IsReverseDamage);
				B_info.Damage = DeEncode.BattleEncryptFast(dmg, Key);
				B_info.Result = BattleInfo.BattleResult.LifeSteal;
			}
			else if (isHealing(skill))
			{
				int regen = HealCalculator(A, B, skillLV, skill, B_info);
				B_info.Damage = DeEncode.BattleEncryptFast(regen, Key);
				if (B.passiveSkills.isHealGiveDamage(skill))
				{
					B_info.BPassiveSkillId = B.passiveSkills.id;
					B_info.Result = BattleInfo.BattleResult.Damage;
				}
				else
				{
					B_info.Result = BattleInfo.BattleResult.Heal;
				}
			}
			else if (Skill.UsageProbDeath(skill.usage))
			{
				// Sudden death stores 99999 as its damage.
				B_info.Damage = DeEncode.BattleEncryptFast(99999, Key);
				B_info.Result = BattleInfo.BattleResult.SuddenDeath;
			}
			else if (Skill.UsageClearDebuff(skill.usage))
			{
				B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
				// Debuffs are cleared immediately, during the hit itself.
				B.RemoveAllDebuff();
				B_info.Result = BattleInfo.BattleResult.NoDamage;
				B_info.BuffResult = BattleInfo.BuffStatus.CancelBuff;
			}
			else if (isPureBuff(skill))
			{
				B_info.Result = BattleInfo.BattleResult.NoDamage;
				B_info.BuffResult = BattleInfo.BuffStatus.Buff;
			}
			else if (skill.IsSong)
			{
				B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
				B_info.Result = BattleInfo.BattleResult.Song;
			}
			else
			{
				int dmg = !skill.IsMagic && skill.skillType != Skill.Type.Alchemy ? 
						  ValueCalculator(A, B, skillLV, skill, B_info, skill.IsReverseDamage) : 
				  		  MagicCalculator(A, B, skillLV, skill, B_info, skill.IsReverseDamage);
				
				// A combo hit is only flagged here; its damage is not changed.
				if(isCombo)
				{
					B_info.IsCombo = isCombo;
				}

				// A critical multiplies the computed damage, so 256 with the default CriticalRatio
				// of 2.0 becomes 512.
				if (isCritical(A, B, skill, B_info))
				{
					dmg = (int)(dmg * CriticalRatio);
					B_info.IsCriticalHit = true;
				}
				
				// Skills that move either side are classified by movement: both moves give
				// AssaultAndKnock, a self move alone gives Assault, and a target move alone gives
				// Knockback. Magic or song without movement stays Damage.
				if (isNonBlockSkill(skill))
				{
					B_info.Damage = DeEncode.BattleEncryptFast(dmg, Key);
					
					if (Skill.UsageClearDebuff(skill.usage))
					{
						B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
						B.RemoveAllDebuff();
						B_info.Result = BattleInfo.BattleResult.NoDamage;
						B_info.BuffResult = BattleInfo.BuffStatus.CancelBuff;
					}
					else if (skill.SelfMove > 0 && skill.TargetMove != 0)
					{
						B_info.Result = BattleInfo.BattleResult.AssaultAndKnock;
					}
					else if (skill.SelfMove > 0)
					{
						B_info.Result = BattleInfo.BattleResult.Assault;
					}
					else if (skill.TargetMove != 0)
					{
						B_info.Result = BattleInfo.BattleResult.Knockback;
					}

					B_info.targetMove = skill.TargetMove;
					B_info.selfMove = skill.SelfMove;
					// B's NoKnockBack passive cancels only the target's move and downgrades the
					// result: Knockback becomes Damage and AssaultAndKnock becomes Assault.
					PassiveSkill.Effect effect = B.passiveSkills.getSpecialEffect(PassiveSkill.Special.NoKnockBack);
					if (effect != null && effect.isOccurrence())
					{
						B_info.targetMove = 0;
						if (B_info.Result == BattleInfo.BattleResult.Knockback)
						{
							B_info.Result = BattleInfo.BattleResult.Damage;
						}
						else if (B_info.Result == BattleInfo.BattleResult.AssaultAndKnock)
						{
							B_info.Result = BattleInfo.BattleResult.Assault;
						}

						B_info.BPassiveSkillId = B.passiveSkills.id;
					}

					B_info.moveOrder = BattleInfo.TriggerOrder.Self;
				}
				else if (isBlock(B_info, A, B, skill))
				{
					// A block stores 0 damage. A Block result does not count as dealing damage, so
					// the buff pass below does nothing.
					B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
					B_info.Result = BattleInfo.BattleResult.Block;
				}
				else if (cannnotCounter == false && isCounterAttack(B_info, A, B, skill))
				{
					// A counter still delivers the full damage; only the result kind changes, to
					// SpecialCounter when B's Sente passive fires.
					B_info.Damage = DeEncode.BattleEncryptFast(dmg, Key);
					B_info.Result = BattleInfo.BattleResult.Counter;
					if (isSpecialCounter(B))
					{
						B_info.BPassiveSkillId = B.passiveSkills.id;
						B_info.Result = BattleInfo.BattleResult.SpecialCounter;
					}
				}
				else
				{
					B_info.Damage = DeEncode.BattleEncryptFast(dmg, Key);
					B_info.Result = BattleInfo.BattleResult.Damage;
				}
			}
		}
		else
		{
			B_info.Result = BattleInfo.BattleResult.Flee;
			B_info.Damage = DeEncode.BattleEncryptFast(0, Key);
		}
		
		
		List<EquippedBuff> removeList = new List<EquippedBuff>();
		// DamageCalculateSkillCounter goes through all of B's counter buffs, so it runs once.
		bool skillCounterDone = false;
		// Runs only while the result deals damage. A SkillAbsorb match turns the result into Heal
		// unless B's passive makes heals deal damage, and a Heal result ends the pass for the
		// remaining buffs. The SkillCounter calculation runs at most once.
		for(int i = 0; i < B.buffs.Count; i++)
		{
			if (B_info.isDealingDamage())
			{
				if (Buff.GetType(B.buffs[i].id) == Buff.Type.SkillCounter)
				{
					if (!skillCounterDone)
						DamageCalculateSkillCounter(A, B, skill, ref B_info);
					skillCounterDone = true;
				}
				else if (Buff.GetType(B.buffs[i].id) == Buff.Type.SkillAbsorb)
				{
					float healValue;
					if (DamageCalculateSkillAbsorb(A, B, skill, DeEncode.BattleDecryptFast(B_info.Damage, Key), out healValue))
					{
						B_info.Damage = DeEncode.BattleEncryptFast((int)healValue, Key);
						if (B.passiveSkills.isHealGiveDamage(skill))
						{
							B_info.BPassiveSkillId = B.passiveSkills.id;
							B_info.Result = BattleInfo.BattleResult.Damage;
						}
						else
						{
							B_info.Result = BattleInfo.BattleResult.Heal;
						}
						
						B_info.extraFXName = "FX/Skill/Heal4";
					}
				}
				
				// Buffs whose counted uses reached activationTimes are collected for removal.
				if(B.buffs[i].activationTimes > 0 && B.buffs[i].timesUsed >= B.buffs[i].activationTimes)
				{
					removeList.Add(B.buffs[i]);
				}
			}
		}
		foreach (EquippedBuff buff in removeList)
		{
			if (B.normalBuffsEffect.ContainsKey(buff.id))
			{
				B.normalBuffsEffect[buff.id].BuffFX.CloseBuff();
				B.normalBuffsEffect.Remove(buff.id);
			}
			B.buffs.Remove(buff);
		}

		// totalDamage lets ChildOfDestiny account for damage already counted against B.
		handleFinalDamage(A, B, B_info, totalDamage);
		
		// Morale changes come from the substituted skill when a substitution happened.
		B_info.OwnMorale = skill.MoraleAdd;
		B_info.TargetMorale = skill.TargetMoraleDesc;
		
		// The after-damage self-buff pass runs even after a miss, as do buff removal and stack
		// cleanup.
		handleApplySBuff(A, skill, B_info, false);
		handleRemoveSBuff(A, skill, B_info, false);
		handleRemoveBuff(A, B, skill, B_info);
		// When GetTriggerSkillByBuff reported a substitution and the original skill's
		// triggerSkillProbe is above 0, its stack buff is spent: the self stack buff on A if set,
		// otherwise the target stack buff on B.
		if (isTriggerSkill && B_skill.triggerSkillProbe > 0)
		{
			if (B_skill.sStackBuff > -1)
				A.RemoveBuff(B_skill.sStackBuff);
			else if (B_skill.stackBuff > -1)
				B.RemoveBuff(B_skill.stackBuff);
		}
		
		return B_info;
	}
	
	/// <summary>
	/// Extra attack or heal taken from a unit's properties: the enemy's or the user's, depending on
	/// propertyAddType. Each property is multiplied by its ratio, negative properties count as 0,
	/// and the sum is floored. Example: ratio 0.5 on 300 plus ratio 0.2 on -50 gives 150.
	/// </summary>
	private static int SkillAddPropertyCalculator(Unit a, Unit b, Skill skill)
	{
		Unit target = null;
		
		switch (skill.propertyAddType)
		{
		case Skill.PropertyAdditionType.None:
			return 0;
		case Skill.PropertyAdditionType.Enemy:
			target = b;
			break;
		case Skill.PropertyAdditionType.Self:
			target = a;
			break;
		default:
			return 0;
		}
		
		float effect = 0;
		foreach (KeyValuePair<Unit.Property, float> property in skill.refPropertyAndRatio)
		{
			float skillProperty = target.GetProperty(property.Key);
			effect += skillProperty < 0 ? 0 * property.Value : skillProperty * property.Value;
		}
		
		return Mathf.FloorToInt(effect);
	}

	/// <summary>
	/// Logs both grid positions, their heights and the skill name.
	/// </summary>
	private static void debugInfo(Unit A, Unit B, Skill skill)
	{
		Point Apos = A.gridPos;
		Point Bpos = B.gridPos;
		float grid_Apos = MapContainer.GetInstance().GetGridHeight (Apos);
		float grid_Bpos = MapContainer.GetInstance().GetGridHeight (Bpos);
		Debug.Log (Apos.ToString () + " " + Bpos.ToString () + " " + grid_Apos + " " + grid_Bpos + " " + skill.Name);
	}
}
