/*
 * Holds one player's state (units, three team dictionaries, quest progress and completion flags,
 * items, skills, weapons, guild membership) and offers lookups and edits over it. Team getters
 * turn an index into a string key ("t", "kt" or "gt" plus the index) and store an empty list when
 * the key is missing; the leader, AP and skill-supply helpers build on those getters. Achievement
 * titles, guild buildings and the guild object live in ClientData.instance rather than in this
 * object, so every instance reads and writes the same copies. The Update methods are IEnumerator
 * coroutines that step ServerUtil.RESTCall to its end, then hand an error string to a callback or
 * replace the shared data with parsed JSON.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using LitJson;

public class UserDataObject
{
    public int titleID = -1;
    public RaidPoint raidPoint;
    public int loginRewardCounter;
    public string langDiff;

    /// <summary>
    /// Returns the seconds left on the cooldown for the first entry whose allyUID matches, or 0
    /// when none matches. The stored server time is converted to local time and the approximate
    /// server time is subtracted from it, then the configured base is added. For example, with a
    /// stored time 60 seconds before now and a base of 300, the result is -60 + 300 = 240. The
    /// value is not clamped, so it goes to zero and then negative as time passes.
    /// </summary>
    public int GetAllyCoolDownSec(string allyUID)
    {
        foreach (AllyCoolDownSecObject aco in allyCoolDownSecs)
        {
            if (aco.allyUID == allyUID)
            {
                // The rule value is read as text and parsed, so the "allyCoolDownSec" key must
                // hold an integer string.
                int baseSec = int.Parse(ClientData.instance.StaticRuleConfig["allyCoolDownSec"]);
                DateTime localCoolTime = ClientData.ServerTimeToLocalTime(aco.sec);
                DateTime localServerTime = ClientData.GetApproxServerTime();
                TimeSpan readSeconds = (localCoolTime - localServerTime);
                return (int)readSeconds.TotalSeconds + baseSec;
            }
        }
        return 0;
    }

    public AvatarRef avatar { get; set; }
    public UserRef user { get; set; }

    public int gem { get; set; }
    public int igem { get; set; }
    public int agem { get; set; }

    public int gold { get; set; }
    public int karma { get; set; }
    public string guild { get; set; }

    public int wins { get; set; }
    public int loses { get; set; }
    public int ranking { get; set; }

    public string objectId { get; set; }
    public string createdAt { get; set; }
    public string updatedAt { get; set; }

    public string lobbyGOPath { get; set; }
    public int lobbyID { get; set; }

    public bool needChangeLobby { get; set; }
    public int room { get; set; }
        
    public List<UnitObject> units { get; set; }
    public int unitCap { get; set; }

    public Dictionary<string, List<int>> team { get; set; }
    public int teamCap { get; set; }
    public int teamCurrent { get; set; }

    public Dictionary<string, List<int>> knightGVETeam { get; set; }
    public int knightGVETeamCurrent { get; set; }

    public Dictionary<string, List<int>> knightGVGTeam { get; set; }
    public int knightGVGTeamCurrent { get; set; }

    /// <summary>
    /// Passing -1, the default, means "use teamCurrent", so index 2 reads key "t2". A null or empty
    /// dictionary returns null rather than a list, and callers such as GetLeader and
    /// CheckSkillPossessed check for that.
    /// </summary>
    public List<int> GetTeamList(int index = -1)
    {
        if (index == -1)
            index = teamCurrent;

        if (team == null)
            return null;
        if (team.Count == 0)
            return null;

        // A missing "t"+index key, or one holding a null value, gets a new empty list stored under
        // that key.
        List<int> retList;
        team.TryGetValue("t" + index, out retList);
        if (retList == null)
        {
            // The returned list is the one stored in the dictionary, so callers that add to it
            // change the team itself.
            team["t" + index] = new List<int>();
            retList = team["t" + index];
        }

        return retList;
    }

    /// <summary>
    /// Unlike GetTeamList, a null dictionary gives a new empty list that is not stored anywhere,
    /// while an empty dictionary gives null. Callers must handle both outcomes.
    /// </summary>
    public List<int> GetKnightGVETeamList(int index = -1)
    {
        if (index == -1)
            index = knightGVETeamCurrent;

        if (knightGVETeam == null)
            return new List<int>();
        if (knightGVETeam.Count == 0)
            return null;

        // Keys are "kt" plus the index, for example "kt0".."kt2"; an absent key gets a new empty
        // team.
        List<int> retList;
        knightGVETeam.TryGetValue("kt" + index, out retList);
        if (retList == null)
        {
            knightGVETeam["kt" + index] = new List<int>();
            retList = knightGVETeam["kt" + index];
        }

        return retList;
    }
    /// <summary>
    /// Same lookup as the GVE version but with "gt" keys and the knightGVGTeam dictionary: null
    /// gives an unstored empty list, empty gives null, and a missing key is filled with a stored
    /// empty list.
    /// </summary>
    public List<int> GetKnightGVGTeamList(int index = -1)
    {
        if (index == -1)
            index = knightGVGTeamCurrent;

        if (knightGVGTeam == null)
            return new List<int>();
        if (knightGVGTeam.Count == 0)
            return null;

        List<int> retList;
        knightGVGTeam.TryGetValue("gt" + index, out retList);
        if (retList == null)
        {
            knightGVGTeam["gt" + index] = new List<int>();
            retList = knightGVGTeam["gt" + index];
        }

        return retList;
    }

    public List<int> GetKnightGVETeamAllList()
    {
        // Entries from kt0, kt1 and kt2 are appended in that order into one new list, and a unit
        // id that appears in more than one team appears more than once in the result.
        List<int> retTeamList = new List<int>();

        // The count of three teams is fixed here; a missing key from "kt0" to "kt2" gets a new
        // empty team.
        for (int i = 0; i < 3; ++i)
        {
            // A null or empty dictionary ends the loop early with an empty list, so this method
            // never returns null.
            if (knightGVETeam == null)
                return new List<int>();
            if (knightGVETeam.Count == 0)
                return new List<int>();

            List<int> retList;
            knightGVETeam.TryGetValue("kt" + i, out retList);
            if (retList == null)
            {
                knightGVETeam["kt" + i] = new List<int>();
                retList = knightGVETeam["kt" + i];
            }

            for (int j = 0; j < retList.Count; ++j)
            {
                retTeamList.Add(retList[j]);
            }
        }

        return retTeamList;
    }

    /// <summary>
    /// Concatenates gt0, gt1 and gt2 in order, adding a stored empty list for each missing key. A
    /// null or empty dictionary gives an empty list.
    /// </summary>
    public List<int> GetKnightGVGTeamAllList()
    {
        List<int> retTeamList = new List<int>();

        for (int i = 0; i < 3; ++i)
        {
            if (knightGVGTeam == null)
                return new List<int>();
            if (knightGVGTeam.Count == 0)
                return new List<int>();

            List<int> retList;
            knightGVGTeam.TryGetValue("gt" + i, out retList);
            if (retList == null)
            {
                knightGVGTeam["gt" + i] = new List<int>();
                retList = knightGVGTeam["gt" + i];
            }

            for (int j = 0; j < retList.Count; ++j)
            {
                retTeamList.Add(retList[j]);
            }
        }

        return retTeamList;
    }

    /// <summary>
    /// Returns the id of the first unit that UnitDataObject.IsMyMainUnit accepts, in list order, or
    /// -1 when none is accepted.
    /// </summary>
    public static int GetMainUnitID(UserDataObject userData)
    {
        foreach (UnitObject u in userData.units)
            if (UnitDataObject.IsMyMainUnit(u.id))
                return u.id;

        return -1;
    }

    /// <summary>
    /// Every team list that is empty gets the main unit's id appended. If no main unit exists, -1
    /// is appended instead. Lists with null values are not handled here, so every value must be a
    /// list.
    /// </summary>
    public static void CorrectTeamData(UserDataObject userData)
    {
        foreach (var tp in userData.team)
            if (tp.Value.Count == 0)
                tp.Value.Add(GetMainUnitID(userData));
    }

    private int _dp;
    /// <summary>
    /// Always returns the current local time; lastAPUpdate is not read.
    /// </summary>
    public System.DateTime GetTimeFromAPUpdate()
    {
        return DateTime.Now;
    }

    public string AP { get; set; }
    public long lastAPUpdate { get; set; }
    /// <summary>
    /// Plain wrapper over _dp with no checks on get or set.
    /// </summary>
    public int DP
    {
        get
        {
           return _dp;
        }
        set { _dp = value;}
    }

    public List<String> friends { get; set; }
    public int friendCap { get; set; }

    public List<AllyCoolDownSecObject> allyCoolDownSecs { get; set; }

    public List<ObjectContainer> items { get; set; }
    public List<ObjectContainer> skills { get; set; }
    public List<SkillObject> skillObjs { get; set; }
    public StageCache stageCache { get; set; }

    public string publicID { get; set; } // userData.publicID
    public string UID { get; set; } // the old userData.publicID
    public List<EventQueueObject> eventQueue { get; set; }
    public Dictionary<string, int> questProgress { get; set; }
    // make sure this object will not be null when come from Server.
    public Dictionary<string, int[]> questComplete { get; set; }

    public string buildingDate500 { get; set; }

    /// <summary>
    /// True when the area's array has an entry above zero at questID. A missing area, a null array
    /// or an index past the end gives false.
    /// </summary>
    public bool IsQuestPass(int areaID, int questID)
    {
        if (questComplete != null && questComplete.ContainsKey(areaID.ToString()))
        {
            if (questComplete[areaID.ToString()] != null && questID < questComplete[areaID.ToString()].Length)
            {
                if(questComplete[areaID.ToString()][questID] > 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Adds up the progress values of keys from 2000 to 2999 inclusive of 2000 and exclusive of
    /// 3000. With {"2001":3, "2500":1, "1000":9} the result is 4. Every key must be numeric text,
    /// because Convert.ToInt32 throws on other strings.
    /// </summary>
    public int GetSubQuestClearCount()
    {
        if (questProgress == null)
            return 0;

        int ret = 0;
        foreach (var p in questProgress)
        {
            int questID = Convert.ToInt32(p.Key);
            if (questID >= 2000 && questID < 3000)
                ret += p.Value;
        }

        return ret;
    }

    public List<UnitLibraryObj> unitsLibrary { get; set; }
    public string clubEndDate { get; set; }
    public string clubLastGetTime { get; set; }

    /// <summary>
    /// Starts as an empty list so that reads before any assignment see no null.
    /// </summary>
    private List<WeaponObject> _weapons = new List<WeaponObject>();
    public List<WeaponObject> weapons
    {
        get { return _weapons; }
        set { _weapons = value; }
    }
    /// <summary>
    /// Keyed by string, each key holding a list of weapons; starts empty for the same reason as
    /// _weapons.
    /// </summary>
    private Dictionary<string, List<WeaponObject>> _equipments = new Dictionary<string, List<WeaponObject>>();
    public Dictionary<string, List<WeaponObject>> equipments
    {
        get { return _equipments; }
        set { _equipments = value; }
    }
    public int weaponSlotsLimit { get; set; }

    public string fullVerURL { get; set; }
    public string fullVerImgURL { get; set; }
    public string fullVerMsg { get; set; }
    public WebMasterData[] masterData { get; set; }

    public List<MyThemes> themesState { get; set; }

    //=====================================================
    public static string[] GetIgnoreCollectionNames(string[] neededNames)
    {
        // Begins with twelve fixed collection names and removes each name in neededNames. Names
        // not in the list are ignored, and only one copy is removed per occurrence. For example,
        // passing {"Gold", "Gem"} returns the other ten names in their original order.
        List<string> ignoreNames = new List<string>();

        ignoreNames.Add("Guild");
        ignoreNames.Add("PVP");
        ignoreNames.Add("Stage");
        ignoreNames.Add("Item");
        ignoreNames.Add("Team");
        ignoreNames.Add("Units");
        ignoreNames.Add("Skills");
        ignoreNames.Add("Gold");
        ignoreNames.Add("Gem");
        ignoreNames.Add("Friends");
        ignoreNames.Add("UserData");
        ignoreNames.Add("LotteryProbability");

        foreach (string x in neededNames)
            ignoreNames.Remove(x);

        return ignoreNames.ToArray();
    }

    /// <summary>
    /// Reads apLimit from the level table. If ClientData.GetLevelInfo returns null for the level,
    /// the access throws.
    /// </summary>
    public static int GetMaxAPFromLevel(int level)
    {
        LevelInfoObject levelInfo = ClientData.GetLevelInfo(level);
        return levelInfo.apLimit;
    }

    /// <summary>
    /// AP is kept as text and may hold a fraction. The value is parsed as a double and truncated
    /// toward zero, so "12.7" gives 12. Text that does not parse gives 0.
    /// </summary>
    public int GetAP()
    {
        double dbAP = 0.0;
        double.TryParse(AP, out dbAP);
        return (int)dbAP;
    }

    /// <summary>
    /// Uses the highest level among units that IsMyMainUnit accepts, starting from 1, so a player
    /// with no main unit gets the level-1 AP cap.
    /// </summary>
    public int GetAPMax()
    {
        int mainUnitLv = 1;
        for (int i = 0; i < units.Count; ++i)
        {
            if (!UnitDataObject.IsMyMainUnit(units[i].id))
                continue;

            mainUnitLv = Mathf.Max(mainUnitLv, units[i].GetLv());
        }
        
        return GetMaxAPFromLevel(mainUnitLv);
    }

    /// <summary>
    /// Parses AP, adds n and writes the sum back as text. Text that cannot be parsed counts as 0,
    /// so adding 5 to it stores "5". A negative n subtracts, and the result is not limited to
    /// GetAPMax.
    /// </summary>
    public void AddAP(int n)
    {
        double dbAP = 0.0;
        double.TryParse(AP, out dbAP);
        dbAP += n;
        AP = dbAP.ToString();
    }
    //================================================================
    // the unit in Team slot 0
    public UnitObject GetLeader()
    {
        // Takes the unit id in slot 0 of the current team and searches units for it. An empty or
        // missing team, or an id not found in units, gives null.
        List<int> tl = GetTeamList();
        if (tl == null || tl.Count <= 0) return null;

        for (int i = 0; i < units.Count; ++i)
        {
            if (units[i].id == tl[0])
                return units[i];
        }

        return null;
    }
    // the unit in Team slot 0
    public UnitObject GetGvELeader()
    {
        // GetKnightGVETeamList can return an empty unstored list or null; both cases give null
        // here.
        List<int> tl = GetKnightGVETeamList();
        if (tl == null || tl.Count <= 0) return null;

        for (int i = 0; i < units.Count; ++i)
        {
            if (units[i].id == tl[0])
                return units[i];
        }

        return null;
    }
    // the unit in Team slot 0
    public UnitObject GetGVGLeader()
    {
        List<int> tl = GetKnightGVGTeamList();
        if (tl == null || tl.Count <= 0) return null;

        for (int i = 0; i < units.Count; ++i)
        {
            if (units[i].id == tl[0])
                return units[i];
        }

        return null;
    }

    /// <summary>
    /// Linear search that returns the first unit with a matching id, or null.
    /// </summary>
    public UnitObject GetUnitObjByID(int unitID)
    {
        for (int i = 0; i < units.Count; i++)
        {
            if (units[i].id == unitID)
                return units[i];
        }
        return null;
    }

    /// <summary>
    /// Returns the num of the first item entry with this id, or 0 when the player has none. Skill
    /// counts below work the same way over skills.
    /// </summary>
    public int GetItemCount(int id)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].id == id)
                return items[i].num;
        }

        return 0;
    }

    public int GetSkillCount(int id)
    {
        for (int i = 0; i < skills.Count; i++)
        {
            if (skills[i].id == id)
                return skills[i].num;
        }

        return 0;
    }

    public UnitLibraryObj GetUnitLibraryObjByID(int unitID)
    {
        for (int i = 0; i < unitsLibrary.Count; i++)
        {
            if (unitsLibrary[i].id == unitID)
                return unitsLibrary[i];
        }
        return null;
    }

    public MyThemes GetThemes(int id)
    {
        for (int i = 0; i < themesState.Count; i++)
        {
            if (themesState[i].id == id)
                return themesState[i];
        }
        return null;
    }

    /// <summary>
    /// Built once on first use and shared across all instances. The values are property names, and
    /// each is keyed by a caption.
    /// </summary>
    private static Dictionary<string, string> propertyKeyRevMap = null;
    /// <summary>
    /// Shared cursor over propertyKeyRevMap used by GetNextPropStr and PropStrReset. Dictionary
    /// enumerators are structs, so the stored field itself advances.
    /// </summary>
    private static Dictionary<string, string>.Enumerator propertyKeyIter;

    /// <summary>
    /// Moves the shared cursor one step and returns that value. After the last entry it wraps
    /// around to the first. Right after the map is built, the cursor sits before the first entry,
    /// so the first call returns the first value.
    /// </summary>
    public static string GetNextPropStr()
    {
        if (propertyKeyRevMap == null)
            GetPropStrFromCap(string.Empty);

        if (!propertyKeyIter.MoveNext())
        {
            propertyKeyIter = propertyKeyRevMap.GetEnumerator();
            propertyKeyIter.MoveNext();
        }
        return propertyKeyIter.Current.Value;
    }

    /// <summary>
    /// Moves the cursor onto the first entry and returns its value. A following GetNextPropStr call
    /// therefore returns the second value.
    /// </summary>
    public static string PropStrReset()
    {
        if (propertyKeyRevMap == null)
            GetPropStrFromCap(string.Empty);

        propertyKeyIter = propertyKeyRevMap.GetEnumerator();
        propertyKeyIter.MoveNext();
        return propertyKeyIter.Current.Value;
    }

    /// <summary>
    /// On the first call, builds the map from ten caption strings through
    /// LanguageLoader.GenerateRevMap and then adds four fixed caption-to-name pairs. Dictionary.Add
    /// throws if GenerateRevMap already produced one of those keys. Later calls only do the lookup.
    /// An unknown cap returns null, because TryGetValue sets the out value to its default.
    /// </summary>
    public static string GetPropStrFromCap(string cap)
    {
        if (propertyKeyRevMap == null)
        {
            // An error is logged when the language is not "cht", but the map is still built from
            // the same fixed captions.
            if (Caption.Get("LanguageVersion") != "cht")
                Debug.LogError("Whoa whoa whoa!!");

            List<string> capList = new List<string>();

            capList.Add("入手順序");
            capList.Add("等級");
            capList.Add("職業");
            capList.Add("屬性");
            capList.Add("迴避");
            capList.Add("防禦");
            capList.Add("命中");
            capList.Add("爆擊");
            capList.Add("極限解除");
            capList.Add("移動類型");
            
            propertyKeyRevMap = LanguageLoader.GetInstance().GenerateRevMap(capList);

            propertyKeyRevMap.Add("攻擊", "Attack");
            propertyKeyRevMap.Add("魔力", "MagicPower");
            propertyKeyRevMap.Add("移動力", "Move");
            propertyKeyRevMap.Add("HP", "HP");

            propertyKeyIter = propertyKeyRevMap.GetEnumerator();
        }
        
        string ques = string.Empty;
        propertyKeyRevMap.TryGetValue(cap, out ques);
        return ques;
    }

    /// <summary>
    /// With diff -1, any nonzero flag counts as passed. With diff 0 to 4, the bit of that number is
    /// tested. For example, flag 5 (binary 101) passes diff 0 and diff 2 but not diff 1. Values
    /// outside these ranges, and negative ids, return false.
    /// </summary>
    public bool QuestPassed(int areaID, int stageID, int diff = -1)
    {
        if (areaID < 0 || stageID < 0 || diff < -1 || diff > 4) return false;

        if (questComplete == null) return false;

        int[] ret = null;
        if (questComplete != null && questComplete.TryGetValue(areaID.ToString(), out ret) && ret != null && ret.Length > stageID)
        {
            int flag = ret[stageID];

            if (diff == -1)
            {
                return (ret[stageID] != 0);
            }

            // Shift binds tighter than bitwise AND, so this tests (1 << diff) & flag.
            if ((1 << diff & flag) != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a map from skill id to the amount to supply for the three skill slots of each unit in
    /// the current team. Units missing from the static data or from units are skipped. When several
    /// units share a skill, the first amount found is kept. Skills with no shop entry, or whose
    /// shop currency is not 0, are then removed. Returns null when there is no current team.
    /// </summary>
    public Dictionary<int, int> CheckSkillPossessed(int checkMin, int supplyMin)
    {
        Dictionary<int, int> needSupplySkills = new Dictionary<int, int>();
        List<int> tl = GetTeamList();
        if (tl == null) return null;

        foreach (int uid in tl)
        {
            UnitDataObject unitData = ClientData.GetUnitData(uid);
            UnitObject u = GetUnitObjByID(uid);
            if ( unitData == null || u == null)
                continue;

            // A slot counts as fixed when the unit's static fixedSkill list has more entries than
            // the slot's index, so a list of length 2 fixes skill1 and skill2 only.
            int supplyAmount = UserDataObject.needSupplySkill(checkMin, supplyMin, u.skill1, unitData.fixedSkill.Count > 0);
            if (supplyAmount > 0 && !needSupplySkills.ContainsKey(u.skill1))
                needSupplySkills.Add(u.skill1, supplyAmount);

            supplyAmount = UserDataObject.needSupplySkill(checkMin, supplyMin, u.skill2, unitData.fixedSkill.Count > 1);
            if (supplyAmount > 0 && !needSupplySkills.ContainsKey(u.skill2))
                needSupplySkills.Add(u.skill2, supplyAmount);

            supplyAmount = UserDataObject.needSupplySkill(checkMin, supplyMin, u.skill3, unitData.fixedSkill.Count > 2);
            if (supplyAmount > 0 && !needSupplySkills.ContainsKey(u.skill3))
                needSupplySkills.Add(u.skill3, supplyAmount);
        }

        // Removal is collected first and done after the loop, because removing keys while
        // enumerating the dictionary would throw.
        List<int> needPurchaseSkills = new List<int>();
        foreach (var needSupplySkill in needSupplySkills)
        {
            ClientData.ShopItem skillShopContent = ClientData.instance.GetShopContent(ShopItemType.Skill, needSupplySkill.Key);
            if (skillShopContent == null || skillShopContent.currency != 0)
                needPurchaseSkills.Add(needSupplySkill.Key);
        }

        foreach (var needPurchaseSkill in needPurchaseSkills)
        {
            needSupplySkills.Remove(needPurchaseSkill);
        }

        return needSupplySkills;
    }

    /// <summary>
    /// Returns supplyMin minus the owned count when the skill id is non-negative, not fixed, and
    /// owned below checkMin; otherwise returns -1. For example, checkMin 3, supplyMin 5 and 1 owned
    /// gives 4. A result of 0 or less is ignored by CheckSkillPossessed.
    /// </summary>
    public static int needSupplySkill(int checkMin, int supplyMin, int sID, bool isFixed)
    {
        int ret = -1;
        if (sID >= 0 && isFixed == false)
        {
            int preBuildSkillNum = ClientData.instance.GetSkillNum(sID);
            if (preBuildSkillNum < checkMin)
                ret = supplyMin - preBuildSkillNum;
        }

        return ret;
    }

    /// <summary>
    /// Reads and writes the list kept on ClientData.instance, so assigning here replaces it for
    /// every holder.
    /// </summary>
    public List<AchievementTitleStatus> titleStatus
    {
        get
        {
            return ClientData.instance.titleStatus_;
        }
        set
        {
            ClientData.instance.titleStatus_ = value;
        }
    }
    /// <summary>
    /// Counts only titles whose status is DoneAndReceived; a null list counts as 0.
    /// </summary>
    public int GetGotAchievementTitleCount()
    {
        if (ClientData.instance.titleStatus_ == null)
            return 0;

        int retCount = 0;
        for (int i = 0; i < ClientData.instance.titleStatus_.Count; ++i)
        {
            if (ClientData.instance.titleStatus_[i].status == AchievementTitleStatusType.DoneAndReceived)
            {
                ++retCount;
            }
        }
        return retCount;
    }
    /// <summary>
    /// When the title is absent or the list is null, a new status object with only titleID set is
    /// returned. That object is not added to the shared list.
    /// </summary>
    public AchievementTitleStatus GetAchievementTitle(int titleID)
    {
        AchievementTitleStatus ats = null;
        if (ClientData.instance.titleStatus_ != null)
        {
            ats =
                ClientData.instance.titleStatus_.Find(
                    delegate(AchievementTitleStatus x)
                    {
                        return x.titleID == titleID;
                    });
        }

        if (ats == null)
        {
            ats = new AchievementTitleStatus();
            ats.titleID = titleID;
        }

        return ats;
    }

    private delegate void UpdateAchievementTitlesFunc(string s);
    /// <summary>
    /// One no-op callback, created on first use and reused, so errors in the simple update are
    /// dropped.
    /// </summary>
    private static UpdateAchievementTitlesFunc emptyAchievementTitlesCallback;

    public System.Collections.IEnumerator UpdateAchievementTitlesSimple()
    {
        if (emptyAchievementTitlesCallback == null)
            emptyAchievementTitlesCallback = (string s) =>
            {
            };

        return _updateAchievementTitles(emptyAchievementTitlesCallback);
    }
    /// <summary>
    /// Steps the REST call enumerator by hand and yields each of its values, so the whole request
    /// runs inside the caller's coroutine. A transport failure passes the raw result to func. A
    /// result starting with "err" passes that text's caption. On success func is not called and the
    /// parsed list replaces titleStatus.
    /// </summary>
    private System.Collections.IEnumerator _updateAchievementTitles(UpdateAchievementTitlesFunc func)
    {
        var param = new Dictionary<string, object>();
        param.Add("UID", UID);

        ServerResponseObject SRO = new ServerResponseObject();
        System.Collections.IEnumerator call = ServerUtil.RESTCall("getTitleList", param, SRO);
        while (call.MoveNext())
            yield return call.Current;

        if (SRO.IsFailed)
        {
            Debug.LogWarning("getTitleList failed!!!");
            func(SRO.Result);
            yield break;
        }

        // The length check keeps Substring(0, 3) from throwing on results shorter than three
        // characters.
        if (SRO.Result != null && SRO.Result.Length > 2 && SRO.Result.Substring(0, 3) == "err")
        {
            func(Caption.Get(SRO.Result));
            yield break;
        }

        titleStatus = JsonMapper.ToObject<List<AchievementTitleStatus>>(SRO.Result);
    }
    /// <summary>
    /// Opens the connecting page and runs the title update with a closure that captures any error.
    /// It shows the error in a message box when the lobby instance exists, then closes the page
    /// only when closeConnectingPageWhenEnd is true. Callers that pass false must close the page
    /// themselves.
    /// </summary>
    public System.Collections.IEnumerator UpdateAchievementTitles(bool closeConnectingPageWhenEnd = true)
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        string error = String.Empty;
        System.Collections.IEnumerator update = _updateAchievementTitles((string s) =>
        {
            error = s;
        });
        while (update.MoveNext())
            yield return update.Current;

        if (!string.IsNullOrEmpty(error))
        {
            if (BaseLobbyMode.instance != null)
            {
                BaseLobbyMode.instance.OpenMsg(
                    Caption.Get("Error"),
                    error,
                    null);

            }
        }

        if (closeConnectingPageWhenEnd)
            BaseLobbyMode.instance.CloseConnectingPage();
    }

    /// <summary>
    /// The setter is private, so the building list is replaced only by UpdateGuildBuildSimple2.
    /// </summary>
    public List<KnightsGuildBuilding> GuildBuildings
    {
        get
        {
            return ClientData.instance.guildBuildings_;
        }
        private set
        {
            ClientData.instance.guildBuildings_ = value;
        }
    }

    public delegate void UpdateGuildBuildSimple2Func(string s);

    private static UpdateGuildBuildSimple2Func emptyGuildBuildCallback;

    public System.Collections.IEnumerator UpdateGuildBuildSimple()
    {
        if (emptyGuildBuildCallback == null)
            emptyGuildBuildCallback = (string s) =>
            {
            };
        return UpdateGuildBuildSimple2(emptyGuildBuildCallback);
    }
    /// <summary>
    /// Stops at once, without calling func, when there is neither a loaded guild nor a guildID.
    /// Otherwise guildID is sent even when only the guild object is present. Errors reach func the
    /// same way as in the title update. On success the list is parsed and sorted by building_id in
    /// ascending order.
    /// </summary>
    public System.Collections.IEnumerator UpdateGuildBuildSimple2(UpdateGuildBuildSimple2Func func)
    {
        string id = String.Empty;
        if (KnightsGuild == null && string.IsNullOrEmpty(guildID))
        {
            yield break;
        }
        id = guildID;

        var param = new Dictionary<string, object>();
        param.Add("guildID", id);

        ServerResponseObject SRO = new ServerResponseObject();
        System.Collections.IEnumerator call = ServerUtil.RESTCall("ListGuildBuild", param, SRO);
        while (call.MoveNext())
            yield return call.Current;

        if (SRO.IsFailed)
        {
            Debug.LogWarning("ListGuildBuild failed!!!");
            func(SRO.Result);
            yield break;
        }

        if (SRO.Result != null && SRO.Result.Length > 2 && SRO.Result.Substring(0, 3).Equals("err"))
        {
            func(Caption.Get(SRO.Result));
            yield break;
        }

        GuildBuildings = JsonMapper.ToObject<List<KnightsGuildBuilding>>(SRO.Result);
        GuildBuildings.Sort(delegate(KnightsGuildBuilding a, KnightsGuildBuilding b) { return a.building_id.CompareTo(b.building_id); });
    }
    /// <summary>
    /// The guild check runs before the connecting page opens, so nothing is shown when there is
    /// nothing to fetch.
    /// </summary>
    public System.Collections.IEnumerator UpdateGuildBuild(bool closeConnectingPageWhenEnd = true)
    {
        if (KnightsGuild == null && string.IsNullOrEmpty(guildID))
        {
            yield break;
        }
        
        BaseLobbyMode.instance.OpenConnectingPage();

        string error = String.Empty;
        System.Collections.IEnumerator update = UpdateGuildBuildSimple2(
            (string s) =>
            {
                error = s;
            }
        );
        while (update.MoveNext())
            yield return update.Current;

        if (!string.IsNullOrEmpty(error))
        {
            if (BaseLobbyMode.instance != null)
            {
                BaseLobbyMode.instance.OpenMsg(
                    Caption.Get("Error"),
                    error,
                    null);
            }
        }

        if (closeConnectingPageWhenEnd)
            BaseLobbyMode.instance.CloseConnectingPage();
    }
    /// <summary>
    /// Camps 0 and 1 get this player's buildings, which may be null before the first fetch. Camp 3
    /// gets the enemy buildings of the current quest when a scene and quest exist. Any other camp,
    /// including 2, gets a new empty list.
    /// </summary>
    public List<KnightsGuildBuilding> GetKnightsGuildBuildings(int teamCamp)
    {
        switch (teamCamp)
        {
            case 0:
            case 1:
                {
                    return GuildBuildings;
                }

            case 3:
                {
                    if (SceneController.GetInstance() != null && SceneController.GetInstance().quest != null)
                    {
                        return SceneController.GetInstance().quest.enemyGuildBuildings;
                    }
                }
                break;
        }
        return new List<KnightsGuildBuilding>();
    }

    /// <summary>
    /// For each building in order, searches the static data for an entry with the same id and
    /// level, type 2, and target1 equal to the skill's type. The first match's parameter1 is
    /// returned; bonuses from several buildings are not summed. No match gives 0.
    /// </summary>
    public int GetKnightGuildSkillPowerBonus(Skill skill, int teamCamp)
    {
        List<KnightsGuildBuilding> guildBuildings = GetKnightsGuildBuildings(teamCamp);

        foreach (KnightsGuildBuilding building in guildBuildings)
        {
            GuildBuilding gb = ClientData.GetGuildBuildingStaticData(
                delegate(GuildBuilding o)
                {
                    return o.lv == building.lv && o.id == building.id &&
                    o.type == 2 && o.target1 == (int)skill.skillType;
                });
            if (gb != null)
                return gb.parameter1;
        }
        return 0;
    }

    /// <summary>
    /// Same search as the skill bonus but with type 3 and target1 equal to element; the first match
    /// wins and no match gives 0.
    /// </summary>
    public int GetKnightGuildElementPowerBonus(int element, int teamCamp)
    {
        List<KnightsGuildBuilding> guildBuildings = GetKnightsGuildBuildings(teamCamp);

        foreach (KnightsGuildBuilding building in guildBuildings)
        {
            GuildBuilding gb = ClientData.GetGuildBuildingStaticData(
                delegate(GuildBuilding o)
                {
                    return o.lv == building.lv && o.id == building.id
                    && o.type == 3 && o.target1 == element;
                });
            if (gb != null)
                return gb.parameter1;
        }
        return 0;
    }

    /// <summary>
    /// Shared through ClientData.instance like the titles and buildings.
    /// </summary>
    public KnightsGuildObject KnightsGuild
    {
        get
        {
            return ClientData.instance.knightsGuild_;
        }
        set
        {
            ClientData.instance.knightsGuild_ = value;
        }
    }

    /// <summary>
    /// An empty or null guildID clears the shared guild and stops. A failed call shows an error
    /// message and leaves the old guild unchanged. A "[]" result only logs an error and also leaves
    /// it unchanged. Otherwise the first element of the parsed list becomes KnightsGuild, and an
    /// unparsable or empty list sets it to null.
    /// </summary>
    public System.Collections.IEnumerator UpdateKnightsGuild()
    {
        if (guildID == null || guildID == String.Empty)
        {
            KnightsGuild = null;
            yield break;
        }

        var param = new Dictionary<string, object>();
        param.Add("guildID", guildID);

        ServerResponseObject SRO = new ServerResponseObject();
        System.Collections.IEnumerator call = ServerUtil.RESTCall("GetGuildList", param, SRO);
        while (call.MoveNext())
            yield return call.Current;

        if (SRO.IsFailed)
        {
            Debug.LogWarning("GetGuildList failed!!!");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result, null);
            yield break;
        }

        if (SRO.Result == "[]")
        {
            Debug.LogError("guildID:" + guildID + " not found.");
        }
        else
        {
            List<KnightsGuildObject> newResult = JsonMapper.ToObject<List<KnightsGuildObject>>(SRO.Result);
            if (newResult == null || newResult.Count < 1)
            {
                Debug.LogError("Json error!");
                KnightsGuild = null;
            }
            else
                KnightsGuild = newResult[0];
        }
    }
    // KnightsGuildMember
    public bool guildActive { get; set; }
    public string guildID { get; set; }
    public int guildPoint { get; set; }
    public DateTime joinDate { get; set; }
    public string selfIntro { get; set; }
    public string guildJob { get; set; }
    public int guildJobLevel { get; set; }
    public string guildTitle { get; set; }
    public string guildReason { get; set; }
    public string guildBootyType { get; set; }
    public int guildBootyItem { get; set; }
    public int guildActivityPoint { get; set; }

    /// <summary>
    /// sec holds a server time value that GetAllyCoolDownSec converts with
    /// ClientData.ServerTimeToLocalTime before comparing it with the current server time.
    /// </summary>
    public class AllyCoolDownSecObject
    {
        public string allyUID;
        public Int64 sec;
    }
}
