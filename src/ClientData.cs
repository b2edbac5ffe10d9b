using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LitJson;

/// <summary>
/// The game's central state: the signed-in player, the static data read at the start, the caches
/// filled by the pages, and the helpers that fetch other players from the server.
/// Static tables are read by SetupMasterData, the client configuration by SetupConfig.
/// </summary>
public partial class ClientData
{
	public static ClientData instance = new ClientData();

	#region static data paths
	// Every table is a LitJson array of its row objects, read through AssetManager.LoadTXT.
	const string UnitDataPath = "StaticData/Unit.txt";
	const string PropDataPath = "StaticData/Prop.txt";
	const string ClassDataPath = "StaticData/Class.txt";
	const string ClassConfigPath = "StaticData/ClassConfig.txt";
	const string ItemDataPath = "StaticData/Item.txt";
	const string SpellDataPath = "StaticData/Spell.txt";
	const string PromotionDataPath = "StaticData/UnitPromotion.txt";
	const string LevelInfoPath = "StaticData/LevelInfo.txt";
	const string SkillLevelInfoPath = "StaticData/SkillLevelInfo.txt";
	const string ThemesDataPath = "StaticData/Themes.txt";
	const string GiftBoxDataPath = "StaticData/GiftBox.txt";
	const string AchievementTitlePath = "StaticData/AchievementTitle.txt";
	const string GuildSettingPath = "StaticData/GuildSetting.txt";
	const string GuildLevelUpPath = "StaticData/GuildLevelUp.txt";
	const string GuildBuildingPath = "StaticData/GuildBuilding.txt";
	const string GuildAchievementPath = "StaticData/GuildAchievement.txt";
	const string RewardInfoPath = "StaticData/QuestData/RewardInfo.txt";
	const string WeaponDesignPath = "StaticData/WeaponDesign.txt";
	const string WeaponCostDesignPath = "StaticData/WeaponCostDesign.txt";
	const string WeaponLvUpDesignPath = "StaticData/WeaponLvUpDesign.txt";
	const string ConstDesignPath = "StaticData/ConstDesign.txt";
	const string GuildDungeonDesignPath = "StaticData/GuildDungeonDesign.txt";
	// A JSON object whose keys are read by SetupConfig.
	const string ClientConfigPath = "StaticData/ConfigData/ClientConfig.txt";
	// Local file (LocalFileHandler) that keeps the player's volume and push choices.
	const string SystemSettingFile = "systemSetting";
	#endregion

	#region static members
	public static AvatarColors avatarColors;
	public static ExtIconsMap extIconsMap;
	public static InputConfig inputConfig;
	public static List<LoginRewardObject> loginRewards;
	public static List<BillInventory> billInventories;

	static UnitDataObject[] unitDatas = new UnitDataObject[0];
	static UnitDataObject[] propDatas = new UnitDataObject[0];
	static UnitPromotionObject[] promotionDatas = new UnitPromotionObject[0];
	static LevelInfoObject[] levelInfos = new LevelInfoObject[0];
	static SkillLevelInfoObj[] skillLevelInfos = new SkillLevelInfoObj[0];
	static ThemesObject[] themesDatas = new ThemesObject[0];
	static GiftBoxContent[] giftBoxContents = new GiftBoxContent[0];
	static List<AchievementTitle> achievementTitles = new List<AchievementTitle>();
	static KnightsGuildSetting guildSetting;
	static List<KnightsGuildLevelUp> guildLevelUps = new List<KnightsGuildLevelUp>();
	static List<GuildBuilding> guildBuildings = new List<GuildBuilding>();
	static List<GuildAchievement> guildAchievements = new List<GuildAchievement>();
	static List<RewardInfo> rewardInfos = new List<RewardInfo>();
	static RaidBuffObject[] raidBuffObjects = new RaidBuffObject[0];
	static KnightGVGPageSettings gvgPageSettings;
	static MasterDataSwitcher masterDataSwitcher;
	static Dictionary<string, int> battleRates = new Dictionary<string, int>();

	/// <summary>
	/// The server keeps its wall clock in UTC+8; its tables and date strings use that zone.
	/// </summary>
	public const int ServerZoneHours = 8;
	static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	// AP potions are the first three item ids (the AP recover page lists them).
	static readonly int[] potionItemIDs = new int[] { 0, 1, 2 };
	#endregion

	#region player and caches
	public UserDataObject UserData;
	public AvatarObject AvatarData;
	public LocalDataCacheObject LocalDataCache = new LocalDataCacheObject();
	public GHomeInfo gHomeInfo = new GHomeInfo();
	public ClientInfo clientInfo;
	public SystemSetting systemSetting = new SystemSetting();
	public PushDataObject pushDataObject;
	public string cacheBetaCode = string.Empty;
	public string TransferID = string.Empty;
	public string saveString = string.Empty;
	// The stage started and not yet committed: the user data's (ContinueStage reads it there after a restart).
	public StageCache stageCache { get { return UserData == null ? null : UserData.stageCache; } set { if (UserData != null) UserData.stageCache = value; } }

	// Backing stores of UserDataObject's guild and title properties, kept across user-data refreshes.
	public List<KnightsGuildBuilding> guildBuildings_ = new List<KnightsGuildBuilding>();
	public KnightsGuildObject knightsGuild_;
	public List<AchievementTitleStatus> titleStatus_;

	public AvatarObject[] FetchAvatarCache;
	public UserDataObject[] FetchUserDataCache;
	public List<AvatarObject> friendAvatarCache;
	public List<UserDataObject> friendUserDataCache;
	public AvatarObject allyAvatarCache;
	public UserDataObject allyUserCache;
	public List<AvatarObject> raidAvatarCache;
	public List<UserDataObject> raidUserDataCache;
	public SocketUtil.RoomObject raidCache;
	public Dictionary<int, RaidDataObject[]> raidDataList = new Dictionary<int, RaidDataObject[]>();
	public List<RaidBuffCache> raidBuffInfoCaches;
	public List<RaidBuff> raidBuffs;

	public List<AvatarObject> PvPAvatarData;
	public int PvPAvatarObjIndex;
	public List<RankingObject> PvPRankingDataList;
	public int PvPRankingObjIndex;
	public PVPScore pvpScore;

	public ShopItem[] shopContent;
	public ShopItem[] kpShopContent;
	public ActivityStoreZone[] activityZone;
	public ActivityStoreContent[] activityContent;
	public List<ActivityDataObject> activityData;
	public List<LotteryListObject> lotteryListObject;
	public List<GiftsListsObject> giftslistsObj;

	public ActivityInfo[] activityInfos = new ActivityInfo[0];
	public MarqueeInfo[] marqueeInfos = new MarqueeInfo[0];
	public Dictionary<string, string> webAnnoURLs = new Dictionary<string, string>();
	public Dictionary<string, string> StaticRuleConfig = new Dictionary<string, string>();

	public WebImgCache loadScrCache = new WebImgCache();
	public GM Gm = new GM();
	public WeaponSystem weaponSystem = new WeaponSystem();
	public KnightGuildArena kgArena = new KnightGuildArena();
	public KnightGuildDungeon guildDungeon = new KnightGuildDungeon();
	#endregion

	#region static data
	public ClassObject[] StaticClassData = new ClassObject[0];
	public ClassConfig[] StaticClassConfigData;
	public AdvAnimMap StaticAnimSetting;
	public ItemDataObject[] staticItemData = new ItemDataObject[0];
	public SpellObject[] StaticSpellData = new SpellObject[0];

	public WeaponDesignTable weaponDesignTable = WeaponDesignTable.ParseDesignData("[]");
	public WeaponCostDesignTable weaponCostDesignTable = WeaponCostDesignTable.ParseDesignData("[]");
	public WeaponLvUpDesignTable weaponLvUpDesignTable = WeaponLvUpDesignTable.ParseDesignData("[]");
	public ConstDesignTable constDesignTable = ConstDesignTable.ParseDesignData("[]");
	public GuildDungeonDesignTable guildDungeonDesignTable = GuildDungeonDesignTable.ParseDesignData("[]");

	// Baked class configs by class id, valid for the StaticClassConfigData they were baked from.
	Dictionary<int, ClassConfig> bakedClassConfigs = new Dictionary<int, ClassConfig>();
	ClassConfig[] bakedFrom;
	#endregion

	#region setup
	static string LoadText(string path)
	{
		string text = AssetManager.GetInstance().LoadTXT(path);
		return string.IsNullOrEmpty(text) ? null : text;
	}

	/// <summary>
	/// Reads a table; a missing or empty file gives an empty array.
	/// </summary>
	static T[] LoadTable<T>(string path)
	{
		string text = LoadText(path);
		if (text == null) return new T[0];
		T[] rows = JsonMapper.ToObject<T[]>(text);
		return rows ?? new T[0];
	}

	static T LoadObject<T>(string path) where T : class
	{
		string text = LoadText(path);
		if (text == null) return null;
		return JsonMapper.ToObject<T>(text);
	}

	/// <summary>
	/// Reads every static table. Quest tables are read by QuestObject itself and are left alone.
	/// </summary>
	public void SetupMasterData()
	{
		unitDatas = LoadTable<UnitDataObject>(UnitDataPath);
		propDatas = LoadTable<UnitDataObject>(PropDataPath);
		foreach (UnitDataObject prop in propDatas)
			prop.isProp = true;

		// Class rows are indexed by class id, so the file lists them in id order from 0.
		StaticClassData = LoadTable<ClassObject>(ClassDataPath);
		StaticClassConfigData = LoadTable<ClassConfig>(ClassConfigPath);
		staticItemData = LoadTable<ItemDataObject>(ItemDataPath);
		StaticSpellData = LoadTable<SpellObject>(SpellDataPath);

		promotionDatas = LoadTable<UnitPromotionObject>(PromotionDataPath);
		levelInfos = LoadTable<LevelInfoObject>(LevelInfoPath);
		skillLevelInfos = LoadTable<SkillLevelInfoObj>(SkillLevelInfoPath);
		themesDatas = LoadTable<ThemesObject>(ThemesDataPath);
		giftBoxContents = LoadTable<GiftBoxContent>(GiftBoxDataPath);
		achievementTitles = new List<AchievementTitle>(LoadTable<AchievementTitle>(AchievementTitlePath));

		guildSetting = LoadObject<KnightsGuildSetting>(GuildSettingPath) ?? new KnightsGuildSetting();
		guildLevelUps = new List<KnightsGuildLevelUp>(LoadTable<KnightsGuildLevelUp>(GuildLevelUpPath));
		guildBuildings = new List<GuildBuilding>(LoadTable<GuildBuilding>(GuildBuildingPath));
		guildAchievements = new List<GuildAchievement>(LoadTable<GuildAchievement>(GuildAchievementPath));
		rewardInfos = new List<RewardInfo>(LoadTable<RewardInfo>(RewardInfoPath));

		weaponDesignTable = WeaponDesignTable.ParseDesignData(LoadText(WeaponDesignPath) ?? "[]");
		weaponCostDesignTable = WeaponCostDesignTable.ParseDesignData(LoadText(WeaponCostDesignPath) ?? "[]");
		weaponLvUpDesignTable = WeaponLvUpDesignTable.ParseDesignData(LoadText(WeaponLvUpDesignPath) ?? "[]");
		constDesignTable = ConstDesignTable.ParseDesignData(LoadText(ConstDesignPath) ?? "[]");
		guildDungeonDesignTable = GuildDungeonDesignTable.ParseDesignData(LoadText(GuildDungeonDesignPath) ?? "[]");

		bakedClassConfigs.Clear();
	}

	/// <summary>
	/// Reads the client configuration (colours, icons, input, web pages, activities, rules, battle
	/// rates, feature switches) and the saved system setting.
	/// </summary>
	public void SetupConfig()
	{
		string text = LoadText(ClientConfigPath);
		JsonData config = text == null ? null : JsonMapper.ToObject(text);

		avatarColors = ReadConfig<AvatarColors>(config, "avatarColors") ?? new AvatarColors();
		if (avatarColors.skinColor == null) avatarColors.skinColor = new List<JsonColor>();
		if (avatarColors.otherColor == null) avatarColors.otherColor = new List<JsonColor>();
		extIconsMap = ReadConfig<ExtIconsMap>(config, "extIconsMap") ?? new ExtIconsMap();
		inputConfig = ReadConfig<InputConfig>(config, "inputConfig");
		webAnnoURLs = ReadConfig<Dictionary<string, string>>(config, "webAnnoURLs") ?? new Dictionary<string, string>();
		activityInfos = ReadConfig<ActivityInfo[]>(config, "activityInfos") ?? new ActivityInfo[0];
		marqueeInfos = ReadConfig<MarqueeInfo[]>(config, "marqueeInfos") ?? new MarqueeInfo[0];
		StaticRuleConfig = ReadConfig<Dictionary<string, string>>(config, "ruleConfig") ?? new Dictionary<string, string>();
		battleRates = ReadConfig<Dictionary<string, int>>(config, "battleRate") ?? new Dictionary<string, int>();
		masterDataSwitcher = ReadConfig<MasterDataSwitcher>(config, "masterDataSwitcher") ?? new MasterDataSwitcher();
		gvgPageSettings = ReadConfig<KnightGVGPageSettings>(config, "gvgPageSettings");

		if (LocalFileHandler.instance.FileExsist(SystemSettingFile))
		{
			string saved = LocalFileHandler.instance.Load(SystemSettingFile);
			if (!string.IsNullOrEmpty(saved))
				systemSetting = JsonMapper.ToObject<SystemSetting>(saved);
		}
	}

	static T ReadConfig<T>(JsonData config, string key) where T : class
	{
		if (config == null || !config.IsObject || !config.ContainsKey(key) || config[key] == null)
			return null;
		return JsonMapper.ToObject<T>(config[key].ToJson());
	}

	/// <summary>
	/// Keeps the volume and push choices in the local file that SetupConfig reads back.
	/// </summary>
	public void SaveSystemSetting()
	{
		LocalFileHandler.instance.Save(JsonMapper.ToJson(systemSetting), SystemSettingFile);
	}

	public static MasterDataSwitcher GetMasterData()
	{
		return masterDataSwitcher;
	}
	#endregion

	#region units and classes
	public static UnitDataObject GetUnitData(int id)
	{
		for (int i = 0; i < unitDatas.Length; i++)
			if (unitDatas[i].id == id) return unitDatas[i];
		return null;
	}

	public static UnitDataObject[] GetUnitDataList()
	{
		return unitDatas;
	}

	public static UnitDataObject GetPropData(int id)
	{
		for (int i = 0; i < propDatas.Length; i++)
			if (propDatas[i].id == id) return propDatas[i];
		return null;
	}

	/// <summary>
	/// Units a player can own: not a main avatar unit, a generic unit or a monster.
	/// </summary>
	public static bool IsRecruitableUnitID(int id)
	{
		return !UnitDataObject.IsMyMainUnit(id) && !UnitDataObject.IsGenericUnit(id) && !UnitDataObject.IsMonster(id);
	}

	public static int GetRecruitableUnitCount()
	{
		return unitDatas.Count(u => IsRecruitableUnitID(u.id));
	}

	public static UnitPromotionObject GetPromotionObject(int unitID)
	{
		return Array.Find(promotionDatas, p => p.id == unitID);
	}

	public static LevelInfoObject GetLevelInfo(int level)
	{
		return Array.Find(levelInfos, l => l.Level == level);
	}

	public static SkillLevelInfoObj GetSkillLevelInfo(int level)
	{
		return Array.Find(skillLevelInfos, l => l.Level == level);
	}

	public UnitObject GetUnit(int unitID)
	{
		if (UserData == null || UserData.units == null) return null;
		return UserData.units.Find(u => u.id == unitID);
	}

	public ClassObject GetClassData(int classID)
	{
		return Array.Find(StaticClassData, c => c.id == classID);
	}

	public ClassObject GetUnitClassData(int unitID)
	{
		UnitDataObject unitData = GetUnitData(unitID);
		if (unitData == null) return null;
		return GetClassData(unitData._class);
	}

	/// <summary>
	/// The class's animation and sound config laid over the default entry (id -1): keys and
	/// sounds the class leaves out come from the default.
	/// </summary>
	public ClassConfig BakeClassConfig(int classID)
	{
		if (StaticClassConfigData == null)
			StaticClassConfigData = LoadTable<ClassConfig>(ClassConfigPath);

		ClassConfig baseConf = Array.Find(StaticClassConfigData, c => c.id == -1);
		ClassConfig classConf = Array.Find(StaticClassConfigData, c => c.id == classID);

		ClassConfig baked = new ClassConfig();
		baked.id = classID;
		baked.animation = new Dictionary<string, string>();
		baked.sfx = new ClassConfig.SfxConfig();
		foreach (ClassConfig conf in new ClassConfig[] { baseConf, classConf })
		{
			if (conf == null) continue;
			if (conf.animation != null)
				foreach (var kv in conf.animation)
					baked.animation[kv.Key] = kv.Value;
			if (conf.sfx != null)
				baked.sfx.Overlay(conf.sfx);
		}
		return baked;
	}

	public ClassConfig GetClassConfig(int classID)
	{
		if (StaticClassConfigData == null || bakedFrom != StaticClassConfigData)
		{
			bakedClassConfigs.Clear();
			if (StaticClassConfigData == null)
				StaticClassConfigData = LoadTable<ClassConfig>(ClassConfigPath);
			bakedFrom = StaticClassConfigData;
		}

		ClassConfig conf;
		if (!bakedClassConfigs.TryGetValue(classID, out conf))
		{
			conf = BakeClassConfig(classID);
			bakedClassConfigs[classID] = conf;
		}
		return conf;
	}

	/// <summary>
	/// Owned unit ids ordered by sortingKey ("Seniority" = order of acquisition, "ID", or any
	/// UnitObject.GetPropertyByStr key, largest first); members of the current team come first.
	/// normalTeam picks the ordinary team, otherwise the guild team of editMode.
	/// </summary>
	public List<int> SortUnit(string sortingKey, SelectListPage.Filter filter = null, bool normalTeam = false, EditKnightTeamPage.editMode editMode = EditKnightTeamPage.editMode.GVE)
	{
		List<int> result = new List<int>();
		if (UserData == null || UserData.units == null) return result;

		List<int> team;
		if (normalTeam)
			team = UserData.GetTeamList();
		else if (editMode == EditKnightTeamPage.editMode.GVE)
			team = UserData.GetKnightGVETeamList(-1);
		else
			team = UserData.GetKnightGVGTeamAllList();
		if (team == null) team = new List<int>();

		foreach (UnitObject uo in UserData.units)
		{
			if (filter != null && !filter(uo.id)) continue;
			result.Add(uo.id);
		}

		return result.OrderBy(id => UnitSortIndex(id, sortingKey, team)).ToList();
	}

	/// <summary>
	/// Smaller sorts first. The index is shifted by one so 0 and a miss (-1) stay apart.
	/// </summary>
	int UnitSortIndex(int unitID, string sortingKey, List<int> team)
	{
		int sortIdx;
		if (sortingKey == "Seniority")
			sortIdx = UserData.units.FindIndex(uo => uo.id == unitID);
		else if (sortingKey == "ID")
			sortIdx = unitID;
		else
		{
			UnitObject uo = UserData.GetUnitObjByID(unitID);
			if (uo == null) return 999999;
			sortIdx = uo.GetPropertyByStr(sortingKey);
		}
		sortIdx++;
		// These keys run smallest first, the stat keys largest first.
		if (sortingKey == "UnitElem" || sortingKey == "Seniority" || sortingKey == "ID")
			sortIdx = 999999 - sortIdx;
		if (team.Contains(unitID))
			sortIdx = 999999 + sortIdx;
		return 999999 - sortIdx;
	}

	/// <summary>
	/// Recruitable unit ids of the library, ordered by sortingKey: "ID", "Seniority" and "Level"
	/// by id, "UnitElem" smallest first, other UnitDataObject keys largest first.
	/// </summary>
	public List<int> SortUnitLibrary(string sortingKey)
	{
		bool byID = sortingKey == "ID" || sortingKey == "Seniority" || sortingKey == "Level";
		List<int> ids = unitDatas.Where(u => IsRecruitableUnitID(u.id)).Select(u => u.id).ToList();
		return ids.OrderBy(id =>
		{
			int index = byID ? id : GetUnitData(id).GetPropertyByStr(sortingKey);
			index++;
			if (sortingKey == "UnitElem" || byID)
				index = 999999 - index;
			return 999999 - index;
		}).ToList();
	}

	/// <summary>
	/// True when the unit is left out by the filter: its rarity or element is not among the chosen
	/// ones, or noShowMaxLv is set and it has reached its maximum level. An unknown unit is kept.
	/// </summary>
	public bool IsBeFilteredUnit(int unitID, List<int> rares, List<int> elems, bool noShowMaxLv)
	{
		UnitObject uo = UserData == null ? null : UserData.GetUnitObjByID(unitID);
		UnitDataObject ud = GetUnitData(unitID);
		if (uo == null || ud == null) return false;
		if (rares != null && !rares.Contains(ud.rare)) return true;
		if (elems != null && !elems.Contains(uo.GetElement())) return true;
		if (noShowMaxLv && uo.GetLv() >= uo.GetMaxLv()) return true;
		return false;
	}

	public List<int> FilterUnits(List<int> unitIDs, List<int> rares, List<int> elems, bool noShowMaxLv)
	{
		return unitIDs.FindAll(id => !IsBeFilteredUnit(id, rares, elems, noShowMaxLv));
	}
	#endregion

	#region show-score stats
	// The show-score stats (Unit.Property.SS_*) the battle formulas and the detail panel read: the
	// unit's own stat plus any weapon attribute given for that score. A battle Unit is read when
	// given, otherwise the owned UnitObject.
	static int GetSS(UnitObject uo, Unit unit, Unit.Property score)
	{
		int atk, def, mag, hit, dod, cri;
		Dictionary<int, int> weaponAttr = null;
		if (unit != null)
		{
			atk = unit.Attack; def = unit.Deffence; mag = unit.MagicPower;
			hit = unit.HitRate; dod = unit.Dodge; cri = unit.Critical;
			if (unit.Weapon != null)
				weaponAttr = instance.weaponSystem.GetWeaponAttr(unit.Weapon);
		}
		else if (uo != null)
		{
			atk = uo.GetAttack(); def = uo.GetDefence(); mag = uo.GetMagicPower();
			hit = uo.GetHitRate(); dod = uo.GetDodge(); cri = uo.GetCritHit();
		}
		else
		{
			return 0;
		}

		int value;
		switch (score)
		{
			case Unit.Property.SS_PAtk: value = atk; break;
			case Unit.Property.SS_PDef: value = def; break;
			case Unit.Property.SS_MagAtk: value = mag; break;
			case Unit.Property.SS_MagDef: value = (def + mag) / 2; break;
			case Unit.Property.SS_Heal: value = mag; break;
			case Unit.Property.SS_Recover: value = mag / 2; break;
			case Unit.Property.SS_HitRate: value = hit; break;
			case Unit.Property.SS_DodgeRate: value = dod; break;
			case Unit.Property.SS_CriRate: value = cri; break;
			default: value = 0; break;
		}

		if (unit == null)
			value += uo.GetWeaponValue(score);
		else if (weaponAttr != null && weaponAttr.ContainsKey((int)score))
			value += weaponAttr[(int)score];
		return value;
	}

	public static int GetSSPAtk(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_PAtk); }
	public static int GetSS_PDef(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_PDef); }
	public static int GetSS_MagAtk(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_MagAtk); }
	public static int GetSS_MagDef(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_MagDef); }
	public static int GetSS_Heal(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_Heal); }
	public static int GetSS_Recover(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_Recover); }
	public static int GetSS_HitRate(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_HitRate); }
	public static int GetSS_DodgeRate(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_DodgeRate); }
	public static int GetSS_CriRate(UnitObject uo, Unit unit = null) { return GetSS(uo, unit, Unit.Property.SS_CriRate); }

	/// <summary>
	/// A battle rate from the configuration in percent, or -1 when it is not configured.
	/// </summary>
	public static int GetBattleRate(string key)
	{
		int rate;
		if (battleRates != null && battleRates.TryGetValue(key, out rate))
			return rate;
		return -1;
	}
	#endregion

	#region items, skills, spells
	public static ItemDataObject GetItemData(int id)
	{
		return Array.Find(instance.staticItemData, i => i.id == id);
	}

	public int GetItemNum(int itemID)
	{
		if (UserData == null || UserData.items == null) return 0;
		ObjectContainer oc = UserData.items.Find(o => o.id == itemID);
		return oc == null ? 0 : oc.num;
	}

	public int GetSkillNum(int skillID)
	{
		if (UserData == null || UserData.skills == null) return 0;
		ObjectContainer oc = UserData.skills.Find(o => o.id == skillID);
		return oc == null ? 0 : oc.num;
	}

	/// <summary>
	/// The owned skill's level record; a skill with no record yet has no experience.
	/// </summary>
	public SkillObject GetSkill(int skillID)
	{
		SkillObject so = null;
		if (UserData != null && UserData.skillObjs != null)
			so = UserData.skillObjs.Find(s => s.id == skillID);
		if (so == null)
		{
			so = new SkillObject();
			so.id = skillID;
		}
		return so;
	}

	/// <summary>
	/// Uses one of the player's copies of a skill in battle; returns how many are left.
	/// </summary>
	public int ConsumeSkill(int skillID)
	{
		if (UserData == null || UserData.skills == null) return 0;
		ObjectContainer oc = UserData.skills.Find(o => o.id == skillID);
		if (oc == null) return 0;
		if (oc.num > 0) oc.num--;
		return oc.num;
	}

	public bool HasPotion()
	{
		foreach (int id in potionItemIDs)
			if (GetItemNum(id) > 0) return true;
		return false;
	}

	/// <summary>
	/// The player's amount of a cost or reward type: "item" and "skill" by id, "gem", "gold" and
	/// "karma" as currencies (id unused).
	/// </summary>
	public int GetAnyNum(string type, int id)
	{
		if (UserData == null) return 0;
		switch (type)
		{
			case "item": return GetItemNum(id);
			case "skill": return GetSkillNum(id);
			case "gem": return UserData.gem;
			case "gold": return UserData.gold;
			case "karma": return UserData.karma;
		}
		return 0;
	}

	/// <summary>
	/// Sets the player's amount of a type as GetAnyNum reads it; a new item or skill is added.
	/// </summary>
	public void SetAnyNum(string type, int id, int num)
	{
		if (UserData == null) return;
		switch (type)
		{
			case "item":
				if (UserData.items == null) UserData.items = new List<ObjectContainer>();
				SetContainerNum(UserData.items, id, num);
				break;
			case "skill":
				if (UserData.skills == null) UserData.skills = new List<ObjectContainer>();
				SetContainerNum(UserData.skills, id, num);
				break;
			case "gem": UserData.gem = num; break;
			case "gold": UserData.gold = num; break;
			case "karma": UserData.karma = num; break;
		}
	}

	static void SetContainerNum(List<ObjectContainer> list, int id, int num)
	{
		ObjectContainer oc = list.Find(o => o.id == id);
		if (oc == null)
		{
			oc = new ObjectContainer();
			oc.id = id;
			list.Add(oc);
		}
		oc.num = num;
	}

	/// <summary>
	/// Caption key of a cost or reward type, e.g. "item" gives "Item"; items and skills append
	/// "_" and their id to it.
	/// </summary>
	public static string GetCaptionKeyByType(string type)
	{
		if (string.IsNullOrEmpty(type)) return string.Empty;
		return char.ToUpperInvariant(type[0]) + type.Substring(1);
	}

	/// <summary>
	/// Display name of a reward: the caption of the type, with "_id" for things that have ids.
	/// </summary>
	public string GetAnyName(string type, int id)
	{
		string lower = type == null ? string.Empty : type.ToLowerInvariant();
		if (lower == "gem" || lower == "gold" || lower == "karma")
			return Caption.Get(GetCaptionKeyByType(lower));
		return Caption.Get(GetCaptionKeyByType(lower) + "_" + id);
	}

	public SpellObject GetSpellDataWithID(int id)
	{
		if (StaticSpellData == null) return null;
		return Array.Find(StaticSpellData, s => s.id == id);
	}

	public SpellObject GetSpellDataWithIdx(int idx)
	{
		if (StaticSpellData == null || idx < 0 || idx >= StaticSpellData.Length) return null;
		return StaticSpellData[idx];
	}

	public static GiftBoxContent GetGiftBoxContent(int id)
	{
		return Array.Find(giftBoxContents, g => g.id == id);
	}

	public static RewardInfo GetRewardInfo(int id)
	{
		return rewardInfos.Find(r => r.id == id);
	}

	public static ThemesObject[] GetThemesDataList()
	{
		return themesDatas;
	}

	public static ThemesObject GetThemesDate(int id)
	{
		return Array.Find(themesDatas, t => t.id == id);
	}

	public static List<AchievementTitle> GetAchievementTitles()
	{
		return achievementTitles;
	}

	public static AchievementTitle GetAchievementTitle(int titleID)
	{
		return achievementTitles.Find(t => t.titleID == titleID);
	}
	#endregion

	#region shop and activities
	public ShopItem GetShopContent(ShopItemType type, int id)
	{
		if (shopContent == null) return null;
		return Array.Find(shopContent, s => s.type == type && s.id == id);
	}

	public ShopItem GetKPShopContent(ShopItemType type, int id)
	{
		if (kpShopContent == null) return null;
		return Array.Find(kpShopContent, s => s.type == type && s.id == id);
	}

	public ActivityStoreContent GetShopTradeContent(ShopItemType type, int id)
	{
		if (activityContent == null) return null;
		return Array.Find(activityContent, s => s.shopType == (int)type && s.shopID == id);
	}

	/// <summary>
	/// The first running activity the predicate accepts, or null.
	/// </summary>
	public ActivityDataObject GetActivityDataObject(ActivityDataObjectPred pred)
	{
		if (activityData == null) return null;
		foreach (ActivityDataObject data in activityData)
			if (data != null && pred(data)) return data;
		return null;
	}
	#endregion

	#region guild
	public static KnightsGuildSetting GetGuildSetting()
	{
		if (guildSetting == null) guildSetting = new KnightsGuildSetting();
		return guildSetting;
	}

	public static List<KnightsGuildLevelUp> GetGuildLevelUp()
	{
		return guildLevelUps;
	}

	public static GuildBuilding GetGuildBuilding(int id)
	{
		return guildBuildings.Find(b => b.id == id);
	}

	public static GuildBuilding GetGuildBuilding(int buildingID, int lv)
	{
		return guildBuildings.Find(b => b.building_id == buildingID && b.lv == lv);
	}

	public static GuildBuilding GetGuildBuildingStaticData(Predicate<GuildBuilding> match)
	{
		return guildBuildings.Find(match);
	}

	public static List<GuildAchievement> GetGuildAchievement()
	{
		return guildAchievements;
	}

	public static GuildAchievement GetGuildAchievement(int id)
	{
		return guildAchievements.Find(a => a.id == id);
	}

	public static KnightGVGPageSettings GetGVGPageSettings()
	{
		return gvgPageSettings;
	}

	public static RaidBuffObject[] GetRaidBuffObject()
	{
		return raidBuffObjects;
	}

	public static RaidBuffObject GetRaidBuffObject(int id)
	{
		return Array.Find(raidBuffObjects, b => b.id == id);
	}
	#endregion

	#region server time
	/// <summary>
	/// The server's current time as the local clock estimates it. serverZone gives the server's
	/// own wall clock (UTC+8, the zone its tables use, e.g. 1970-01-01 08:00 plus a timestamp),
	/// otherwise local time, comparable with ServerTimeToLocalTime.
	/// </summary>
	public static DateTime GetApproxServerTime(bool serverZone = false)
	{
		DateTime utc = DateTime.UtcNow;
		if (serverZone)
			return DateTime.SpecifyKind(utc.AddHours(ServerZoneHours), DateTimeKind.Unspecified);
		return utc.ToLocalTime();
	}

	/// <summary>
	/// A server timestamp (seconds since 1970-01-01 UTC) as local time.
	/// </summary>
	public static DateTime ServerTimeToLocalTime(long serverSec)
	{
		return Epoch.AddSeconds(serverSec).ToLocalTime();
	}
	#endregion

	#region other players
	public UserDataObject GetUserDataWithUID(string uid)
	{
		if (string.IsNullOrEmpty(uid)) return null;
		if (UserData != null && UserData.UID == uid) return UserData;
		UserDataObject found = null;
		if (FetchUserDataCache != null) found = Array.Find(FetchUserDataCache, u => u != null && u.UID == uid);
		if (found == null && friendUserDataCache != null) found = friendUserDataCache.Find(u => u != null && u.UID == uid);
		if (found == null && raidUserDataCache != null) found = raidUserDataCache.Find(u => u != null && u.UID == uid);
		if (found == null && allyUserCache != null && allyUserCache.UID == uid) found = allyUserCache;
		return found;
	}

	public AvatarObject GetAvatarWithUID(string uid)
	{
		if (string.IsNullOrEmpty(uid)) return null;
		AvatarObject found = null;
		if (FetchAvatarCache != null) found = Array.Find(FetchAvatarCache, a => a != null && a.UID == uid);
		if (found == null) found = GetAvatarFromListWithUID(friendAvatarCache, uid);
		if (found == null) found = GetAvatarFromListWithUID(raidAvatarCache, uid);
		if (found == null) found = GetAvatarFromListWithUID(PvPAvatarData, uid);
		if (found == null && allyAvatarCache != null && allyAvatarCache.UID == uid) found = allyAvatarCache;
		if (found == null && AvatarData != null && AvatarData.UID == uid) found = AvatarData;
		return found;
	}

	public static AvatarObject GetAvatarFromListWithUID(List<AvatarObject> list, string uid)
	{
		if (list == null) return null;
		return list.Find(a => a != null && a.UID == uid);
	}

	public IEnumerator FetchAvatar(List<string> uids, ServerResponseObject sro)
	{
		return FetchAvatar(uids, null, sro);
	}

	/// <summary>
	/// Downloads the avatars of the given players into FetchAvatarCache and hands them to onDone
	/// (null when the call fails). The sources do not name this call; it is named after the member.
	/// </summary>
	public IEnumerator FetchAvatar(List<string> uids, Action<List<AvatarObject>> onDone, ServerResponseObject sro)
	{
		if (sro == null) sro = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UIDs", uids == null ? new List<string>() : uids);
		IEnumerator e = ServerUtil.RESTCall("FetchAvatar", param, sro);
		while (e.MoveNext())
			yield return e.Current;

		List<AvatarObject> result = null;
		if (!sro.IsFailed && !string.IsNullOrEmpty(sro.Result))
		{
			FetchAvatarCache = JsonMapper.ToObject<AvatarObject[]>(sro.Result);
			result = new List<AvatarObject>(FetchAvatarCache);
		}
		if (onDone != null)
			onDone(result);
	}

	public IEnumerator FetchUserData(List<string> uids, string[] ignoreArr)
	{
		return FetchUserData(uids, null, null, ignoreArr);
	}

	/// <summary>
	/// Downloads the data of the given players, without the parts named in ignoreArr, into
	/// FetchUserDataCache and hands them to onDone (null when the call fails). useCache lets the
	/// server answer from its cache. The sources do not name this call; it is named after the member.
	/// </summary>
	public IEnumerator FetchUserData(List<string> uids, Action<List<UserDataObject>> onDone, ServerResponseObject sro, string[] ignoreArr, bool useCache = false)
	{
		if (sro == null) sro = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UIDs", uids == null ? new List<string>() : uids);
		param.Add("ignoreArr", ignoreArr == null ? new string[0] : ignoreArr);
		param.Add("useCache", useCache ? 1 : 0);
		IEnumerator e = ServerUtil.RESTCall("FetchUserData", param, sro);
		while (e.MoveNext())
			yield return e.Current;

		List<UserDataObject> result = null;
		if (!sro.IsFailed && !string.IsNullOrEmpty(sro.Result))
		{
			FetchUserDataCache = JsonMapper.ToObject<UserDataObject[]>(sro.Result);
			result = new List<UserDataObject>(FetchUserDataCache);
		}
		if (onDone != null)
			onDone(result);
	}

	/// <summary>
	/// Reads the player's PvP score into pvpScore. Named after the member (not named in the sources).
	/// </summary>
	public IEnumerator GetPvPScore()
	{
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("GetPvPScore", new Dictionary<string, object>(), sro);
		while (e.MoveNext())
			yield return e.Current;
		if (!sro.IsFailed && !string.IsNullOrEmpty(sro.Result))
			pvpScore = JsonMapper.ToObject<PVPScore>(sro.Result);
		if (pvpScore == null)
			pvpScore = new PVPScore();
	}

	/// <summary>
	/// Reads the login-reward calendar into loginRewards. Named after the member (not named in the sources).
	/// </summary>
	public static IEnumerator GetDailyRewardList()
	{
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("GetDailyRewardList", new Dictionary<string, object>(), sro);
		while (e.MoveNext())
			yield return e.Current;
		if (!sro.IsFailed && !string.IsNullOrEmpty(sro.Result))
			loginRewards = JsonMapper.ToObject<List<LoginRewardObject>>(sro.Result);
	}

	/// <summary>
	/// Reads the raid bosses of a region into raidDataList; a failed call leaves an empty entry.
	/// Named after the member (not named in the sources).
	/// </summary>
	public static IEnumerator AcquireRaidData(int regionID)
	{
		ServerResponseObject sro = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("areaID", regionID);
		IEnumerator e = ServerUtil.RESTCall("AcquireRaidData", param, sro);
		while (e.MoveNext())
			yield return e.Current;

		RaidDataObject[] data = null;
		if (!sro.IsFailed && !string.IsNullOrEmpty(sro.Result))
			data = JsonMapper.ToObject<RaidDataObject[]>(sro.Result);
		instance.raidDataList[regionID] = data ?? new RaidDataObject[0];
	}

	/// <summary>
	/// Reads the raid buffs on sale (GetRaidBuffObject). Named after the member (not named in the sources).
	/// </summary>
	public static IEnumerator UpdatingRaidBuffList()
	{
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("UpdatingRaidBuffList", new Dictionary<string, object>(), sro);
		while (e.MoveNext())
			yield return e.Current;
		if (!sro.IsFailed && !string.IsNullOrEmpty(sro.Result))
			raidBuffObjects = JsonMapper.ToObject<RaidBuffObject[]>(sro.Result) ?? new RaidBuffObject[0];
	}

	/// <summary>
	/// Reads the store's product prices into billInventories. Named after the member (not named in
	/// the sources).
	/// </summary>
	public static IEnumerator UpdatingBillInventories()
	{
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("UpdatingBillInventories", new Dictionary<string, object>(), sro);
		while (e.MoveNext())
			yield return e.Current;
		if (!sro.IsFailed && !string.IsNullOrEmpty(sro.Result))
			billInventories = JsonMapper.ToObject<List<BillInventory>>(sro.Result);
		if (billInventories == null)
			billInventories = new List<BillInventory>();
	}
	#endregion
}
