/*
 * Plain data records for game configuration and server state: spells with lyrics, background
 * themes, unit promotion costs, level and skill-level tables, raid buffs, gift boxes, marquees and
 * activities, knights guild settings, buildings and achievements, and achievement titles. Almost
 * every type only holds public fields or auto-properties with no behaviour of its own.
 * SkillLevelInfoObj turns its per-rarity integer tables into multipliers. MarqueeInfo and
 * ActivityInfo require a TimePeriod that is present and valid before any time check is made.
 * Several classes set field defaults, so an instance has usable values even when those fields are
 * never assigned.
 */
using UnityEngine;
using System.Collections.Generic;

// 吟唱技能
public class SpellObject
{
	public int id { get; set; }
	public string name { get; set; }
	public bool active { get; set; } 
	public int harvestId { get; set; } 				// 收穫的技能id
	public int amount { get; set; } 				// 每一個週期增加的數量
	public int period { get; set; } 				// 增加的週期時間
	public List<int> pagingCollection { get; set; } // 分頁集合
	public int minPerGem { get; set; } 				// 消耗一個寶石可以增加的分鐘時間
	public List<string> lyrics { get; set; } 		// 歌詞的集合
	public List<int> lostLyrics { get; set; }		// 留白歌詞的集合
}

public class MyThemes
{
	/// <summary>
	/// endTime is kept as a string, not a DateTime, so it has to be parsed before it can be
	/// compared with a time.
	/// </summary>
	public int id { get; set; } 
	public string endTime { get; set; }
}

public class ThemesObject
{
	public int id { get; set; } //背景主題的Id
	public string path { get; set; } //背景主題的路徑
	public string url_2d { get; set; } //背景主題的2d的圖
	public string url_3d { get; set; } //背景主題的3d的圖
	public string bgmPath { get; set; } //背景音樂的路徑
}

public class UnitPromotionObject
{
	public int id { get; set; }
	public int[] breakThrough { get; set; }
	public int[] item { get; set; }
	public int promote { get; set; }
	public int gold { get; set; }
	public int gem { get; set; }
	public int kp { get; set; }
}

/// <summary>
/// 等級
/// </summary>
public class LevelInfoObject
{
    /// <summary>
    /// One row of the level table, returned by ClientData.GetLevelInfo for a level.
    /// UnitDataObject.GetKP reads rare[unitRarity - 1] from it, so rare needs one entry per rarity,
    /// starting at rarity 1.
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// 累積可以吃多少球
    /// </summary>
    public int apLimit { get; set; }
    public int[] expType { get; set; }

    /// <summary>
    /// 各個稀有度都不同
    /// </summary>
    public int[] rare { get; set; }
}

public class ItemEffectInfo
{
    public int itemID { get; set; }
    public int basicValue { get; set; }
    public int[] effectType { get; set; }
}

public class SkillLevelInfoObj
{
    public int Level { get; set; }

    /// <summary>
    /// 改成輸入 等級規礼(1-n)，輸出 exp 數值
    /// </summary>
    public int[] expType { get; set; }

    public int[] power { get; set; }
    public int[] occurrence { get; set; }

    /// <summary>
    /// Maps a 1-based rarity to its slot in power and divides by 1000. With power = {1000, 1200,
    /// 1500} and rare 3, the result is 1.5f. Rare 0, a negative rarity, or one beyond the array
    /// falls back to a neutral 1f instead of throwing.
    /// </summary>
    public float GetPower(int rare)
    {
        int index = rare - 1;
        if (index < 0 || index >= this.power.Length) return 1f;
        return this.power[index] / 1000f;
    }

    /// <summary>
    /// Same lookup as GetPower but over the occurrence table: rare 2 with occurrence[1] = 250 gives
    /// 0.25f, and an out-of-range rarity yields 1f.
    /// </summary>
    public float GetOccurrence(int rare)
    {
        int index = rare - 1;
        if (index < 0 || index >= this.occurrence.Length) return 1f;
        return this.occurrence[index] / 1000f;
    }
}

public class RaidBuffObject
{
	public int id;
	public string name;
	public int price;
	public int effectTime;
	public int value;
	public bool Active;
}

public class LocalDataCacheObject
{
    public string seqID { get; set; }
    public string deviceID { get; set; }
    public string publicID { get; set; }
}

public class GiftBoxContent
{
	public int id;
	public string name;
	public GiftBoxItem[] value;
}

public class GiftBoxItem
{
	public string type;
    public int id;
    public int amount;
}

/// <summary>
/// 跑馬燈
/// </summary>
public class MarqueeInfo
{
    /// <summary>
    /// Must be set for the marquee to count as valid; IsValid checks it before IsInTime
    /// dereferences it.
    /// </summary>
    public TimePeriod period;
    
    /// <summary>
    /// 跑馬燈內容
    /// </summary>
    public string marquee = string.Empty;

    /// <summary>
    /// 檢查內容是否有效
    /// </summary>
    /// <returns></returns>
    public bool IsValid()
    {
        // Valid only when there is text to show and a period that itself reports valid. The null
        // check on period runs before period.IsValid, so a missing period returns false rather
        // than throwing.
        return !string.IsNullOrEmpty(marquee) && period != null && period.IsValid();
    }

    public bool IsInTime(System.DateTime now)
    {
        // Because IsValid is evaluated first, period.IsInTime is never reached when period is null
        // or the text is empty.
        return IsValid() && period.IsInTime(now);
    }
}

/// <summary>
/// 活動資訊
/// </summary>
public class ActivityInfo
{
    public TimePeriod period;

    /// <summary>
    /// 顯示的文字內容
    /// </summary>
    public string content = string.Empty;

    /// <summary>
    /// 外連的Banner URL
    /// </summary>
    public string bannerURL = string.Empty;

    /// <summary>
    /// 外連的URL
    /// </summary>
    public string URL = string.Empty;

    /// <summary>
    /// 是否要帶入玩家的UID
    /// </summary>
    public bool AppendUID = false;

    /// <summary>
    /// 檢查內容是否有效
    /// </summary>
    /// <returns></returns>
    public bool IsValid()
    {
        // Unlike MarqueeInfo, empty content or URLs do not make an activity invalid; the period
        // alone decides.
        if (period == null) return false;
        return period.IsValid();
    }

    public bool IsInTime(System.DateTime now)
    {
        // Checking validity first guarantees that period is non-null when IsInTime is called on
        // it.
        if (!IsValid()) return false;
        return period.IsInTime(now);
    }
}

public class RaidBuffCache
{
    public string UID;
    public List<RaidBuff> raidBuffs;
}

public class KnightsGuildRestricts
{
	public int enableLevel { get; set; } 	// 可以指定公會條件時的等級
	public int level { get; set; } 			// 創建一個騎士團需要的等級
	public int nameLen { get; set; } 		// 名稱設置限制字數
}

public class KnightsGuildPermission
{
	/// <summary>
	/// Pairs a job name with a list of action strings. Actions is a plain field with no
	/// initializer, so it stays null until it is assigned.
	/// </summary>
	public string Job { get; set; }
	public List<string> Actions;
}

public class KnightsGuildRequirements
{
	public string type { get; set; }
	public int id { get; set; }
	public int amount { get; set; }
}

public class KnightsGuildLevelUp
{
    public int guild_lv;
    public int guild_exp;
    public int guild_member;
}

public class KnightsGuildSetting
{
	//restricts
	public KnightsGuildRestricts Restricts { get; set; }

	//requirements
	public KnightsGuildRequirements[] Requirements { get; set; }

	//direction
	public string[] Directions { get; set; }

	//joinMethod
	public string[] JoinMethods { get; set; }

	public string[] GuildJob { get; set; }
	/// <summary>
	/// These limits have built-in defaults and keep them whenever they are not assigned. The
	/// property-backed sections (Restricts, Requirements, Directions, JoinMethods, GuildJob,
	/// Permission) start out null.
	/// </summary>
	public int ItemLimitPerPage = 15;
	public int ItemLimitPerMemberPage = 15;
	public int NoticeBoardTextLimit = 52;
	public int HireBoardTextLimit = 32;
	public int MessageTextLimit = 24;
	public int GuildDestroyCoolDownMin = 1440;
	public int PlayBuildingInfoTime = 2000;

	//Permission
	public KnightsGuildPermission[] Permission { get; set; }
}

public class GuildAchievement
{
	public int id;
	public string name;
	public string desc;
	public string icon;
	public int type1;
	public int parameter11;
	public int parameter12;
	public int parameter13;
	public int parameter14;
	public int type2;
	public int parameter21;
	public int parameter22;
	public int parameter23;
	public int parameter24;
}

public class GuildBuilding
{
	public int available { get; set; }
	public int id { get; set; }
	public int building_id { get; set; }
	public int lv { get; set; }
	public string name { get; set; }
	public int click_on { get; set; }
	public int type { get; set; }
	public int target1 { get; set; }
	public int target2 { get; set; }
	public int target3 { get; set; }
	public string Look { get; set; }
	public int Condition1_Type { get; set; }
	public int Condition1_p1 { get; set; }
	public int Condition1_p2 { get; set; }
	public int Condition2_Type { get; set; }
	public int Condition2_p1 { get; set; }
	public int Condition2_p2 { get; set; }
	public string Material1_Type { get; set; }
	public int Material1 { get; set; }
	public int Material1_num { get; set; }
	public string Material2_Type { get; set; }
	public int Material2 { get; set; }
	public int Material2_num { get; set; }
	public string Material3_Type { get; set; }
	public int Material3 { get; set; }
	public int Material3_num { get; set; }
	public int parameter1 { get; set; }
	public int parameter2 { get; set; }
	public int parameter3 { get; set; }
	public int parameter4 { get; set; }
	public int parameter5 { get; set; }
	public int parameter6 { get; set; }
}

public class AchievementActive
{
	public int id { get; set; }
	public bool active { get; set; }
	public int num { get; set; }
	public int max { get; set; }
}

public class KnightsGuildBuildingResource
{
	public string type { get; set; }
	public int id { get; set; }
	public int num { get; set; }
}

public class KnightsGuildBuilding
{
	public string guildID { get; set; }
	public int building_id { get; set; }
	public int id { get; set; }
	public List<KnightsGuildBuildingResource> resource { get; set; }
	public int lv { get; set; }
	public bool active { get; set; }
	public System.DateTime createdAt { get; set; }
	public System.DateTime updatedAt { get; set; }
}

public class KnightsGuildObject
{
	public string leaderID { get; set; }
	public string name { get; set; }
	public int memberAmount { get; set; }
	public int maxMemberAmount { get; set; }
	public string direction { get; set; }
	public string joinMethod { get; set; }
	public int level { get; set; }
	public int rank { get; set; }
	public string hireBoard { get; set; }
	public string noticeBoard { get; set; }
	public bool isHiring { get; set; }
	public AchievementActive[] achievements { get; set; }
	public string guildID { get; set; }
	public int iconID { get; set; }
	public int contribution { get; set; }
	public System.DateTime createdAt { get; set; }
	public int activityPoint { get; set; }
}


public class CreateGuildResult
{
	public string result { get; set; }
	public KnightsGuildObject guild { get; set; }
}

public class AchievementTitleCondition
{
	public string type = string.Empty;
	public string questType = string.Empty;
	/// <summary>
	/// Defaults are -1, an empty string, or the Empty/None enum member. userUnits and id have no
	/// initializer and stay null until assigned.
	/// </summary>
	public Unit.Element element = Unit.Element.Empty;
	public Unit.Property property = Unit.Property.None;
	public int value = -1;
	public int areaID = -1;
	public int questID = -1;
	public int difficulty = -1;
	public int rank = -1;
	public int rare = -1;
	public int maxLimit = -1;
	public int lv = -1;
	public string action = string.Empty;
	public List<int> userUnits;
	public int amount = -1;
	public List<int> id;
}

public class AchievementTitle
{
	 public bool useTC = false;
	public int titleID = -1;
	public string conditionType = string.Empty;
	/// <summary>
	/// Both lists start empty rather than null, so callers can add to them or iterate them without
	/// a null check unless they are reassigned.
	/// </summary>
	public List<AchievementTitleCondition> conditionList = new List<AchievementTitleCondition>();
	public List<GiftContent> giftList = new List<GiftContent>();
	public bool showProgressBar = true;
}

public class InputConfig
{
    public string buttonFlagDelay;
    public string cellClickDelay;
    public string panningThres;
    public string rotateThres;
}

//騎士團戰的banner跟官網URL
public class KnightGVGPageSettings
{
    public ActivityInfo banner;
    public string resultWebURL;
    public int editTeamTime = 600;
}

public class AchievementTitleStatus
{
	public int titleID = -1;
	public AchievementTitleStatusType status;
	/// <summary>
	/// Both lists start empty, so a fresh status records no progress amounts and no completed
	/// condition indexes.
	/// </summary>
	public List<int> amount = new List<int>();
	public List<int> conditionCompleteIndex = new List<int>();
}
