/*
 * Holds one quest's map, units, rewards and win conditions as deserialized by LitJson, with nested
 * slot types for units, props, buffs and events. A static cache keeps the quests of one area at a
 * time, read from a text file under the Resources data folder; GetQuestObject and GetQuestObjects
 * look up through it, reloading when the area changes. GenerateConditions turns the stored
 * condition lists into a QuestCondition, and GetRawHeight reads tile heights from the flat map
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using UnityEngine;

public class QuestPreviewObject
{
    public int id { get; set; }
    public int cost { get; set; }
    public string name { get; set; }
    public string nameOR { get; set; }
    public string seriesName { get; set; }
    public string theme { get; set; }
    public string BG { get; set; }
    public string BGM { get; set; }

    public int width { get; set; }
    public int height { get; set; }
    public List<int> map { get; set; }

    public List<PropSlot> replace_tiles { get; set; }

    public List<int> map_element { get; set; }
    public List<PropSlot> map_decors { get; set; } // decorative
    public List<BuffSlot> map_buffs { get; set; }
    public int miscFlag;

    public List<KnightsGuildBuilding> enemyGuildBuildings = new List<KnightsGuildBuilding>();

    public List<int> rewardGolds { get; set; } // id
  
    public List<int> firstRewards { get; set; }
    public List<int> specialRewards { get; set; } // id
    public List<int> specialRewards_probability { get; set; } // probability. 
    public List<int> normalRewards { get; set; } // id
    public List<int> normalRewards_probability { get; set; } // probability.

    public int level { get; set; }
    public List<int> levels { get; set; }
    public List<UnitSlot> enemys { get; set; }
    public List<UnitSlot> allies { get; set; }
    public List<UnitSlot> units{ get; set; }
    public int Exp { get; set; }
    public List<int> exps { get; set; }
    public List<UnitSlot> props { get; set; }

    public List<Event> events { get; set; }

    public List<int> prevQuests { get; set; }
    public int forceSwitch { get; set; }
    public List<int> conditionTypes { get; set; }
    public List<QuestConditionContent> conditions { get; set; }
    public int MaxTurn = 6;

    public List<int> turnBonusThres { get; set; }
    public List<int> levelBonusThres { get; set; }
    public List<int> turnBonusRewardIDs { get; set; }
    public List<int> levelBonusRewardIDs { get; set; }

    public int timeLimitSec = -1;

    public QuestCondition GenerateConditions()
    {
        QuestCondition condition = null;

        // Any missing or empty list falls back to one condition: wipe the enemy within MaxTurn
        // turns, 6 by default.
        if ((conditionTypes == null) || (conditions == null) || (conditionTypes.Count == 0) || (conditions.Count == 0))
        {
            condition = new QuestCondition();
            condition.AddCondition(QuestConditionType.WipeEnemyInTurns, new List<int> { MaxTurn });
        }
        else
        {
            condition = new QuestCondition(conditionTypes, conditions);
        }

        return condition;
    }
    
    // 0 to 1.0f
    public float GetRawHeight(int x, int y)
    {
	    // The map is stored column by column with x as the outer index: with height 3, tile (2, 1)
	    // is entry 7.
	    int pos = x*height + y;
		// Out-of-range tiles and short map lists give float.MinValue instead of throwing.
		if(x >= width || y >= height || x < 0 || y < 0 || pos >= map.Count)
		{
			return float.MinValue;
		}
        
        // A stored value v becomes (v + 1) * 0.5, so -1, 0 and 1 give 0, 0.5 and 1.0.
        return (map[pos] + 1) * 0.5f;
    }

    public enum MiscFlag
    {
        /// <summary>
        /// The values are distinct powers of two, so several can be combined in the int miscFlag
        /// field.
        /// </summary>
        NoRetry = 1,
        NoSaveLoad = 2,
        NoAutoPlay = 4,
    }

    public class UnitSlot
    {
        public int id { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int dir { get; set; }

        public int aiType;
        public bool aiRandom;

        /// <summary>
        /// Fields with initializers keep these values when the JSON omits them.
        /// </summary>
        public int team = -1;
        public int turn = -1;
        public int[] levels;
        public bool customUnit = false;
        public int rec = -1;

        public int[] skill1;
        public int[] skill2;
        public int[] skill3;

        public int[] hp;
        public string name;
        public AvatarObject ad;
        public UnitOverride[] ud;
        public WeaponObject wo;
    }

    public class UnitOverride
    {
        /// <summary>
        /// Each stat defaults to -1 when the JSON leaves it out.
        /// </summary>
        public int maxHP = -1;
        public int magPow = -1;
        public int atk = -1;
        public int def = -1;
        public int hitR = -1;
        public int dodge = -1;
        public int crit = -1;
        public int block = -1;
        public int counter = -1;
        public int mov = -1;
        public int pSkill = -1;
    }

    public class PropSlot
    {
        public int id { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int dir { get; set; }

        public int block = 0;
    }

    public class BuffSlot
    {
        public int id { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int dir { get; set; }
    }

    public class Event
    {
        /// <summary>
        /// The parameterless form starts with an empty id and turn -1 until the JSON fills them in.
        /// </summary>
        public Event()
        {
            eventID = string.Empty;
            onTurn = -1;
        }
        public Event(string e, int t)
        {
            eventID = e;
            onTurn = t;
        }
        public string eventID { get; set; }
        public int onTurn { get; set; }
        public int team = 0;
    }

    private static QuestPreviewObject[] QuestObjects;
    private static int currenAreaID;
    private static void Init(int areaId)
    {
        // Reloads when nothing is cached or a different area is requested.
        if (QuestObjects == null || currenAreaID != areaId)
            ForceLoadQuests(areaId);
    }

    public static void ForceLoadQuests(int areaID)
    {
        // A missing file returns without touching the cache, so QuestObjects and currenAreaID keep
        // whatever was loaded before.
        if( File.Exists(Application.dataPath + "/Resources/StaticData/QuestData/" + areaID + ".txt") == false )
		{
			return;
		}
        string data = File.ReadAllText(Application.dataPath + "/Resources/StaticData/QuestData/" + areaID + ".txt");

        if (string.IsNullOrEmpty(data))
        {
            // Empty text clears the cache but leaves currenAreaID unchanged, so the next call for
            // that area loads again.
            QuestObjects = null;
            return;
        }

        QuestObjects = JsonMapper.ToObject<QuestPreviewObject[]>(data);
        currenAreaID = areaID;
    }


    public static QuestPreviewObject GetQuestObject(int id, int areaId)
    {
        // Clearing the cache here makes every call read the area file from disk again.
        QuestObjects = null;//debug
        Init(areaId);
		if(QuestObjects == null)
		{
			return null;
		}
        if (QuestObjects.Length <= 0)
        {
            return null;
        }
        
        int questCount = QuestObjects.Length, i;

        // Linear search; the first quest with the id is returned, or null.
        for (i = 0; i < questCount; ++i)
        {
            if (QuestObjects[i].id == id)
                return QuestObjects[i];
        }
        return null;
    }

    public static QuestPreviewObject[] GetQuestObjects(int areaId)
    {
        Init(areaId);
        if (QuestObjects == null)
            return null;

        // An empty array is reported as null, like a failed load.
        if (QuestObjects.Length <= 0)
        {
            return null;
        }
        
        return QuestObjects;
    }
}
