using System;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

/// <summary>
/// A quest area (group of stages) of the game, one entry of StaticData/QuestData/QuestInfo.txt,
/// read once through AssetManager.LoadTXT. Its stages are in QuestObject (the area's own table).
/// The same table as QuestPreviewGroupObject reads for the stage-preview tool, with the game's
/// extra fields: the area's category and its completion rewards as the result screen gives them.
/// Raid areas have ids 7000 to 7999.
/// </summary>
public class QuestGroupObject
{
    public enum QuestCategory
    {
        none = 0,
        main,
        branch,
        irregular,
        gaiden,
        guild,
    }

    public int groupId;
    public string name;
    public QuestCategory groupCategory = QuestCategory.none;
    public TimePeriod time;
    public List<int> prevQuests = new List<int>();
    public Dictionary<string, CompletionReward[]> completionRewards = new Dictionary<string, CompletionReward[]>();
    public string imgUrl = string.Empty;
    public string content;
    public int groupCondition;
    public bool BossTag = false;

    private static QuestGroupObject[] questGroups;

    private static void Init()
    {
        if (questGroups != null)
            return;

        string data = AssetManager.GetInstance().LoadTXT("StaticData/QuestData/QuestInfo.txt");
        if (string.IsNullOrEmpty(data))
        {
            questGroups = new QuestGroupObject[0];
            return;
        }

        try
        {
            questGroups = JsonMapper.ToObject<QuestGroupObject[]>(data);
        }
        catch (Exception e)
        {
            Debug.LogError("[QuestGroupObject] " + e.Message);
            questGroups = new QuestGroupObject[0];
        }
    }

    public static QuestGroupObject[] GetQuestGroups()
    {
        Init();
        return questGroups;
    }

    /// <summary>
    /// The area with this id, or null.
    /// </summary>
    public static QuestGroupObject GetQuestArea(int id)
    {
        Init();
        foreach (QuestGroupObject g in questGroups)
        {
            // Dead areas (groupCondition 0) are returned too: the callers check it themselves.
            if (g.groupId == id)
                return g;
        }
        return null;
    }

    public bool IsQuestTimeOK()
    {
        if (time == null)
            return true;
        return time.IsInTime(ClientData.GetApproxServerTime(false));
    }

    private bool IsRaidQuest()
    {
        return groupId >= 7000 && groupId < 8000;
    }

    /// <summary>
    /// Every stage of the raid areas that are open now and have a boss, keyed by (area, stage).
    /// </summary>
    public static Dictionary<KeyValuePair<int, int>, QuestObject> GetCurrentRaidQuest()
    {
        Dictionary<KeyValuePair<int, int>, QuestObject> result = new Dictionary<KeyValuePair<int, int>, QuestObject>();
        foreach (QuestGroupObject g in GetQuestGroups())
        {
            if (!g.IsRaidQuest() || !g.IsQuestTimeOK() || !g.BossTag)
                continue;

            QuestObject[] quests = QuestObject.GetQuestObjects(g.groupId);
            if (quests == null)
                continue;

            foreach (QuestObject q in quests)
                result[new KeyValuePair<int, int>(g.groupId, q.id)] = q;
        }
        return result;
    }

    /// <summary>
    /// The raid stage best suited to the player: the highest first level not above the player's
    /// highest unit level, or else the lowest first level of all. Value null when there is none.
    /// </summary>
    public static KeyValuePair<KeyValuePair<int, int>, QuestObject> GetMostOKRaidQuest()
    {
        Dictionary<KeyValuePair<int, int>, QuestObject> raids = GetCurrentRaidQuest();

        int maxUnitLevel = 1;
        if (ClientData.instance.UserData != null && ClientData.instance.UserData.units != null)
        {
            foreach (UnitObject u in ClientData.instance.UserData.units)
            {
                if (u.lv > maxUnitLevel)
                    maxUnitLevel = u.lv;
            }
        }

        KeyValuePair<KeyValuePair<int, int>, QuestObject> best = new KeyValuePair<KeyValuePair<int, int>, QuestObject>(new KeyValuePair<int, int>(), null);
        int bestGap = int.MaxValue;
        int lowest = int.MaxValue;
        KeyValuePair<KeyValuePair<int, int>, QuestObject> lowestQuest = best;

        foreach (KeyValuePair<KeyValuePair<int, int>, QuestObject> kvp in raids)
        {
            if (kvp.Value.levels == null || kvp.Value.levels.Count == 0)
                continue;
            int first = kvp.Value.levels[0];
            int gap = maxUnitLevel - first;
            if (gap >= 0 && gap < bestGap)
            {
                bestGap = gap;
                best = kvp;
            }
            if (first < lowest)
            {
                lowest = first;
                lowestQuest = kvp;
            }
        }

        return best.Value != null ? best : lowestQuest;
    }
}
