/*
 * Data types for saving a stage, setting up a shared multiplayer stage, recording commands and
 * logging a battle. UnitSaveData can capture a live Unit in its constructor and write that state
 * back with OverwriteUnit. It can also be built from a player's account data with
 * BakeFromUserData. StageSaveData groups the unit lists with stage-wide state such as the active
 * song. StageCommand holds one action that StageCmdExecutor replays, and SimpleBLogEntry packs a
 * log event into a short string.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

#region StageSaveDat
public class UnitSaveData
{
	public int ID;
	public int HP;
	public int Lv;
	public Point gridPos;
	public float[] eularAngle;
	public int team;
	public bool activated;
	public bool isDead;
	public bool isProp;
	public float height;
	public bool isBorrowed;
	public int aiType;
	public bool aiRandom;
	public bool isSinger;
	public int initIdx;
	public bool isSummoned;
	public AvatarObject ao = null;
	public QuestObject.UnitOverride ud = null;
	public string nameOverride = null;
	public WeaponObject wo = null;
	public int miscFlag = 0;
	public string ownerUID;
	public int UniqueBattleFieldID;
	public List<EquippedBuff> buffs;
	/// <summary>
	/// Both lists start empty, so the constructor, OverwriteUnit's source data and BakeFromUserData
	/// can add to them directly.
	/// </summary>
	public List<EquipSkillData> skillIDs = new List<EquipSkillData>();
	public List<Unit.CDSkill> mapSkillCoolDown = new List<Unit.CDSkill>();

	public class EquipSkillData
	{
		public int id;
		public int num;
		public int lv;
		public EquipSkillData()
		{
			// The parameterless defaults are -1 for id and count and -2 for level, the same level
			// that BakeFromUserData passes.
			id = -1;
			num = -1;
			lv = -2;
		}
		public EquipSkillData(int i, int n, int l=-2)
		{
			id = i;
			num = n;
			lv = l;
		}
	}

	public UnitSaveData()
	{
		
	}

	public UnitSaveData(Unit u, bool singingSong=false)
	{
		ID = u.UnitID;
		HP = u.HP;
		Lv = u.Lv;
		gridPos = u.gridPos;
		isSummoned = u.isSummoned;
		mapSkillCoolDown = u.mapSkillCoolDown;
		UniqueBattleFieldID = u.UniqueBattleFieldID;
		miscFlag = u.miscFlag;
		Vector3 rot = u.transform.rotation.eulerAngles;
		// Rotation is kept as three Euler angles (x, y, z), and OverwriteUnit rebuilds it only
		// when exactly three are present.
		eularAngle = new float[]{ rot.x, rot.y, rot.z };
		team = u.Team;
		activated = u.IsActived;
		buffs = u.buffs;
		// A unit counts as dead when its GameObject is inactive.
		isDead = !(u.gameObject.activeSelf);
		isProp = u.isProp;
		height = u.rawHeight;
		aiType = (int)(u.aiType);
		aiRandom = u.GetAIRandom();
		isBorrowed = u.isBorrowed;
		for(int i = 0; i < u.Skills.Count; i++){
			skillIDs.Add(new EquipSkillData(u.Skills[i].skill.id, u.Skills[i].Num, u.Skills[i].Lv));
		}
		isSinger = singingSong;
		ownerUID = u.ownerUID;
		initIdx = u.initIdx;
		ao = u.aoOverride;
		ud = u.udOverride;
		nameOverride = u.nameOverride;
		if(u.Weapon != null){
			wo = u.Weapon;
		}
	}

	public bool IsAI()
	{
		// A null or empty owner UID, or the literal "AI", counts as AI-controlled.
		return (string.IsNullOrEmpty(ownerUID) || ownerUID == "AI");
	}

	public void OverwriteUnit(Unit u)
	{
		u.HP = HP;
		u.Lv = Lv;
		u.buffs = buffs;
		u.IsActived = activated;
		u.isProp = isProp;
		u.Height = height;
		u.aiType = (AI.AIType)aiType;
		u.SetAIRandom(aiRandom);
		u.isBorrowed = isBorrowed;
		u.ownerUID = ownerUID;
		u.initIdx = initIdx;
		u.isSummoned = isSummoned;
		// Saved skills are appended to u.Skills without clearing it first, so a unit that already
		// has skills ends up with duplicates.
		foreach(var es in skillIDs){
			u.Skills.Add(new Unit.EquipSkill(es.id, es.num, es.lv));
		}
		// Dead units are deactivated and keep their current rotation; living ones get the saved
		// rotation.
		if(isDead){
			u.gameObject.SetActive(false);
		}else{
			if(eularAngle != null && eularAngle.Length == 3){
				u.transform.rotation = Quaternion.Euler(eularAngle[0], eularAngle[1], eularAngle[2]);
			}
		}
		u.miscFlag = miscFlag;
		u.nameOverride = nameOverride;
		u.aoOverride = ao;
		u.udOverride = ud;
		// The stat overrides are applied later through postInitAction, and -1 in a field keeps the
		// unit's own value; for example, maxHP 120 with mov -1 sets MaxHP to 120 and leaves MOV
		// unchanged. The delegate reads this record's ud when it runs.
		if(ud != null){
			u.postInitAction = delegate(Unit unit){
				if(ud.maxHP   != -1)unit.MaxHP     = ud.maxHP;
				if(ud.mov     != -1)unit.MOV       = ud.mov;
				if(ud.atk     != -1)unit.Attack    = ud.atk;
				if(ud.def     != -1)unit.Deffence  = ud.def;
				if(ud.magPow  != -1)unit.MagicPower= ud.magPow;
				if(ud.dodge   != -1)unit.Dodge     = ud.dodge;
				if(ud.hitR    != -1)unit.HitRate   = ud.hitR;
				if(ud.crit    != -1)unit.Critical  = ud.crit;
				if(ud.block   != -1)unit.Block     = ud.block;
				if(ud.counter != -1)unit.CounterAtk= ud.counter;
				if(ud.pSkill  != -1)unit.passiveSkills = PassiveSkill.GetPassive(ud.pSkill);
			};
		}
	}

	public void BakeFromUserData(UserDataObject udo, int id)
	{
		UnitDataObject udoUnit = ClientData.GetUnitData(id);
		UnitObject     udoUnitObj = udo.GetUnitObjByID(id);
		ID = id;
		// A level already set above zero is kept; otherwise it comes from the account. HP is then
		// recomputed from base max HP, growth curve and that level.
		if(Lv <= 0){
			Lv = udoUnitObj.GetLv();
		}
		HP = UnitNumericalData.getNewHp(udoUnit.maxHP, (UnitNumericalData.TalentType)udoUnit.curveHP, Lv);
		activated = false;
		buffs = new List<EquippedBuff>();
		isDead = false;
		isProp = false;
		aiType = 0;
		aiRandom = false;
		isBorrowed = false;
		if(udo != null){
			if(udoUnitObj != null){
				// Only team 0 gets skills: fixed skills first with count -2, then the three
				// equipped slots, skipping negative IDs and fixed ones, with the count taken from
				// owned skills or 0. For example, fixed {5}, slots {5, -1, 9}, owning 3 of skill 9
				// gives entries 5(-2) and 9(3).
				if(team == 0){
					for(int i = 0; i < udoUnit.fixedSkill.Count; i++){
						skillIDs.Add(new EquipSkillData(udoUnit.fixedSkill[i],-2, -2));
					}
					int[] eqStk = {udoUnitObj.skill1, udoUnitObj.skill2, udoUnitObj.skill3};
					foreach(var uoSkill in eqStk){
						int num = 0;
						if(uoSkill<0)continue;
						if(udoUnit.fixedSkill.Contains(uoSkill))continue;
						ObjectContainer oc = udo.skills.Find((ObjectContainer ocN)=>{return ocN.id == uoSkill;});
						if(oc!=null){
							num = oc.num;
						}
						skillIDs.Add(new EquipSkillData(uoSkill, num, -2));
					}
				}
			}
		}

		isSinger = false;

		ownerUID = udo.UID;
	}

}

public class StageSaveData
{
	public int    StageID;
	public int    AreaID;
	public string AreaName;
	public string BGM;
	public int    OpenedChest;
	public bool isPvP;
	public int  Width;
	public int  Height;
	public int  difficutly;
	public bool isDegradeLv;
	public bool allyIsFriend;
	public string allyUID = null;
	public AvatarObject  allyAvatar;
	public UserDataObject allyData;
	public AvatarObject  PvPAvatar;
	public RankingObject PvPRanking;
	public GameState gameState;
	public List<UnitSaveData> Units;
	public List<UnitSaveData> DeadUnits;
	public List<UnitSaveData> props;
	public List<ObjectContainer> skills;
	public List<Point> Chests;
	public List<QuestObject.UnitSlot> unitDep;
	public List<SceneController.Morale> Morales = new List<SceneController.Morale>();
	/// <summary>
	/// Saves the active song with the skill by ID together with the singer's cell and the start
	/// turn.
	/// </summary>
	public class AliveSongSave
	{
		public int SongSkill;
		public Point UseUnitPoint;
		public int ActiveTurn;
		public AliveSongSave(){}
	}
	public List<ZoneBuffObject> ZoneBuffs;
	public List<SimpleBLogEntry> log;
	public AliveSongSave AliveTactics;
	public int numNonEnemyDeath;
	public StageSaveData()
	{
	}
}
#endregion

#region MultiPlay
public class MultiPlayUserData{
	public string UID;
	public List<SkillObject> skillLvList;
	public List<ObjectContainer> skillNumList;
	public AvatarObject avatarData;
	public MultiPlayUserData()
	{
		skillLvList = new List<SkillObject>();
		skillNumList = new List<ObjectContainer>();
		avatarData = null;
	}
	public void BakeFromUserData(UserDataObject udo, int unitID)
	{
		// For a null account the lists stay empty.
		if(udo == null){
			UnityEngine.Debug.LogWarning("Invalid UserData!");
			return;
		}
		UnitObject uo = udo.GetUnitObjByID(unitID);
		int[] skillIDs = {uo.skill1, uo.skill2, uo.skill3};
		// A slot missing from either lookup is skipped only in that list, so the two lists can
		// differ in length and are not aligned by index.
		foreach(var skillID in skillIDs){
			SkillObject so = udo.skillObjs.Find((SkillObject skillobj)=>{return (skillobj.id == skillID);});
			ObjectContainer oc = udo.skills.Find((ObjectContainer skillpossession)=>{return (skillpossession.id == skillID);});
			if(so != null){
				skillLvList.Add(so);
			}
			if(oc != null){
				skillNumList.Add(oc);
			}
		}
	}
}

public class MultiPlayPackage{
	public enum type{
		StageSetting,
		StageCmd,
		StageSample,
		Ack,
		Msg,
		Invalid,
	}
	public string packData;
	/// <summary>
	/// packData is read according to packType, which starts as Invalid.
	/// </summary>
	public type packType = type.Invalid;
}
[Serializable]
public class StageSettingData{
	/// <summary>
	/// -1 marks these settings as not yet given.
	/// </summary>
	public int randTableSeed = -1;
	public int randTableSize = -1;
	public int areaID = -1;
	public int stageID = -1;
	public List<UnitSaveData> units;
	public List<MultiPlayUserData> playerData;
	public StageSettingData()
	{
		units = new List<UnitSaveData>();
		playerData = new List<MultiPlayUserData>();
	}
}
#endregion

#region STAGE_COMMAND

public class StageCommand{
	public enum CommandType
	{
		Move,
		Skill,
		Activated,
		ChangeTurn,
		PassiveSkill,
		Buff,
		RemoveUnit,
	}
	public CommandType type;
	public int objCellX;
	public int objCellY;
	public enum ExecTime
	{
		OnStageStart,
		OnTurnStart,
		OnAction,
		OnTurnEnd,
		OnActedUpon,
		Invalid,
	}
	public ExecTime time = ExecTime.Invalid;
	public int turn = -1;
	public int subUnitIdx = -1;
	public int sklID = -1;
	public int objUnitIdx = -1;

	/// <summary>
	/// Every Bake helper stamps the command OnAction; the Point passed by ref is only read.
	/// </summary>
	public static StageCommand BakeMoveCommand(int unitIdx, ref Point cell, int turn)
	{
		StageCommand cmd = new StageCommand();
		cmd.type = StageCommand.CommandType.Move;
		cmd.time = StageCommand.ExecTime.OnAction;
		cmd.subUnitIdx = unitIdx;
		cmd.objCellX = cell.X;
		cmd.objCellY = cell.Y;
		cmd.turn = turn;
		return cmd;
	}

	public static StageCommand BakeSkillCommand(int unitIdx, ref Point cell, int skillId, int turn)
	{
		StageCommand cmd = new StageCommand();
		cmd.type = StageCommand.CommandType.Skill;
		cmd.time = StageCommand.ExecTime.OnAction;
		cmd.subUnitIdx = unitIdx;
		cmd.objCellX = cell.X;
		cmd.objCellY = cell.Y;
		cmd.sklID = skillId;
		cmd.turn = turn;
		return cmd;
	}

	public static StageCommand BakeActivatedCommand(int unitIdx, int turn)
	{
		StageCommand cmd = new StageCommand();
		cmd.type = StageCommand.CommandType.Activated;
		cmd.time = StageCommand.ExecTime.OnAction;
		cmd.subUnitIdx = unitIdx;
		cmd.turn = turn;
		return cmd;
	}

}

public class PlayerCmdBatch{
	public string from;
	public string to;
	public List<StageCommand> cmds;

}

public class SimpleBLogEntry{
	/// <summary>
	/// Set narrows the IDs to short and the types to sbyte, so an ID out of range wraps; for
	/// example, 40000 becomes -25536.
	/// </summary>
	public sbyte inierT = -1;
	public short inier = INVALID;
	public sbyte actT = -1;
	public int   act  = INVALID;
	public sbyte subjT = -1;
	public short subj = INVALID;
	const sbyte  UNIT    = 0;
	const sbyte  BOSS    = 1;
	const sbyte  POV     = 2;
	const sbyte  OBJ     = 3;
	const sbyte  ACTION  = 0;
	const sbyte  HP      = 1;
	const sbyte  STATUS  = 2;
	const sbyte  BUFF    = 3;
	const short  INVALID = -1;
	const sbyte  TURN    = -2;
	public SimpleBLogEntry(){}
	public void Set(int casterType, int casterID, int actType, int action, int subjectType, int subjectID)
	{
		inierT = (sbyte)casterType;
		inier = (short)casterID;
		actT = (sbyte)actType;
		act = action;
		subjT = (sbyte)subjectType;
		subj = (short)subjectID;
	}

	public void SetTurn()
	{
		// Only the initiator type is changed; Serialize then writes "-" and ignores the other
		// fields.
		inierT = TURN;
	}

	string UTypeFromSByte(sbyte s)
	{
		switch(s){
		case UNIT: return "u";
		case BOSS: return "b";
		case POV : return "p";
		case OBJ : return "o";
		}
		// An unknown type code adds no letter, leaving only the number.
		return "";
	}

	string ATypeFromSByte(sbyte s)
	{
		switch(s){
		case ACTION: return "d";
		case HP    : return "h";
		case STATUS: return "s";
		case BUFF  : return "b";
		}
		return "";
	}

	/// <summary>
	/// The output is the initiator letter and ID, then the action letter and value, then the
	/// subject letter and ID unless the action is STATUS. For example, Set(0,3,1,-50,1,7) gives
	/// "u3h-50b7", and Set(1,2,2,4,0,0) gives "b2s4".
	/// </summary>
	public  string Serialize()
	{
		if(inierT == TURN)return "-";
		string str = "";
		str+=UTypeFromSByte(inierT);
		str+=inier.ToString();

		str+=ATypeFromSByte(actT);
		str+=act.ToString();

		if(actT != STATUS){
			str+=UTypeFromSByte(subjT);
			str+=subj.ToString();
		}

		return str;
	}

	public static string SerializeAll(List<SimpleBLogEntry> list)
	{
		if(list == null)return "";
		string substr = "", str = "";
		for(int i = 0; i < list.Count; i++){
			// Null entries are skipped, but a comma is added after every non-final index, so [a,
			// null] yields "a,".
			if(list[i]==null)continue;
			substr = list[i].Serialize();
			str += substr;
			if(i != list.Count-1){
				str += ",";
			}
		}
		return str;
	}
}
#endregion
