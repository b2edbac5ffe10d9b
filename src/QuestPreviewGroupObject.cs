/*
 * Describes quest groups loaded once from QuestInfo.txt into a static array and offers lookups
 * over it. GetQuestArea finds a Normal group by id. GetCurrentRaidQuest gathers every quest of
 * raid groups that are open now and boss-tagged, loading each group's quests through
 * QuestPreviewObject, and GetMostOKRaidQuest picks the quest that best fits the player's
 * highest-level unit.
 */
using System;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class QuestPreviewGroupObject
{
    public int groupId;
    public string name;

    public TimePeriod time;


    public List<int> prevQuests = new List<int>();
    public Dictionary<string, CompletionPreviewReward[]> completionRewards = new Dictionary<string, CompletionPreviewReward[]>();
    
    public string imgUrl = string.Empty;
    public string content;
    public int groupCondition;
    public bool BossTag = false;

    private static QuestPreviewGroupObject[] QuestGroups;

    static void Init()
    {
        // The file is parsed only on first use; later calls reuse the array.
        if (QuestGroups == null)
        {
            Debug.Log("[QuestPreviewGroupObject] loaded.");
            string data = AssetManager.GetInstance().LoadTXT("StaticData/QuestData/QuestInfo.txt");
            QuestGroups = JsonMapper.ToObject<QuestPreviewGroupObject[]>(data);
        }
    }


    public static QuestPreviewGroupObject[] GetQuestGroups()
    {
        Init();

        return QuestGroups;
    }
    public bool IsQuestTimeOK()
    {
        // A group without a time period is always open.
        if (time == null)
            return true;
        DateTime approxTime = ClientData.GetApproxServerTime(false);
        return time.IsInTime(approxTime);
    }

    public bool IsRaidQuest()
    {
        return groupId >= 7000 && groupId < 8000;
    }
    public static QuestPreviewGroupObject GetQuestArea(int id)
    {
        Init();

        int i;
        int questCount = QuestGroups.Length;
        
        if (questCount <= 0)
        {
            Debug.LogWarning("[GetQuestObject] No quest loaded.");
            return null;
        }
        
        for (i = 0; i < questCount; ++i)
        {
            if (QuestGroups[i].groupId == id)
            {
                // A matching id whose groupCondition is not Normal is skipped and the search goes
                // on; the first Normal match wins.
                if (QuestGroups[i].groupCondition == (int)PreviewQuestCondition.Normal)
                    return QuestGroups[i];

            }
                
        }
        
        Debug.LogWarning("invaild id");
        return null;
    }

    public static Dictionary<KeyValuePair<int, int>, QuestPreviewObject> GetCurrentRaidQuest()
    {
        Dictionary<KeyValuePair<int, int>, QuestPreviewObject> currentRaidQuests = new Dictionary<KeyValuePair<int,int>,QuestPreviewObject>();
        QuestPreviewGroupObject[] questGroups = GetQuestGroups();
        if (questGroups == null)
            return null;


        foreach (QuestPreviewGroupObject gobj in questGroups)
        {
            //groupdId 7000번대는 레이드
            if (!gobj.IsRaidQuest() || !gobj.IsQuestTimeOK() || !gobj.BossTag)
                continue;
            
            // The group id is passed as the area id, so each raid group's quests come from the
            // area file named after it.
            QuestPreviewObject[] qobjs = QuestPreviewObject.GetQuestObjects(gobj.groupId);
            if (qobjs == null)
                continue;

            foreach (QuestPreviewObject qobj in qobjs)
            {
                KeyValuePair<int, int> key = new KeyValuePair<int, int>(gobj.groupId, qobj.id);
                
                // Keys are (groupId, quest id); Add throws if one group lists the same quest id
                // twice.
                currentRaidQuests.Add(key, qobj);
            }
        }

        return currentRaidQuests;
    }

    public static KeyValuePair<KeyValuePair<int, int>, QuestPreviewObject> GetMostOKRaidQuest()
    {
        Dictionary<KeyValuePair<int, int>, QuestPreviewObject> currentRaidQuests = GetCurrentRaidQuest();

        // Starts at 1, so with no units the player counts as level 1.
        int maxUnitLevel = 1;

        foreach (UnitObject obj in ClientData.instance.UserData.units)
        {
            if (obj.lv > maxUnitLevel)
                maxUnitLevel = obj.lv;
        }

        var result = new KeyValuePair<KeyValuePair<int, int>, QuestPreviewObject>(new KeyValuePair<int, int>(), null);
        int minAbsVal = 1000;
        foreach (KeyValuePair<KeyValuePair<int, int>, QuestPreviewObject> kvp in currentRaidQuests)
        {
            // The gap is the highest unit level minus the quest's first level; quests above that
            // level are skipped and the smallest gap wins, earlier entries kept on ties. Example:
            // level 30 and quests at 25, 32, 28 give gaps 5, skipped and 2, so the 28 quest is
            // chosen.
            int level = maxUnitLevel - kvp.Value.levels[0];
            if (level < 0)
                continue;
            if (level < minAbsVal)
            {
                result = kvp;
                minAbsVal = level;
            }
        }
        if (result.Value != null)
            return result;

        // Fallback when every quest is above the player's level: the lowest first level wins, and
        // if nothing qualifies the result keeps a (0, 0) key with a null quest.
        int min = 1000;
        foreach (KeyValuePair<KeyValuePair<int, int>, QuestPreviewObject> kvp in currentRaidQuests)
        {
            if (kvp.Value.levels[0] >= min)
                continue;

            min = kvp.Value.levels[0];
            result = kvp;
        }

        return result;
    }

}
