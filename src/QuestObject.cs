using System.Collections.Generic;
using LitJson;
using UnityEngine;

/// <summary>
/// A quest (stage) of the game, read from its area's table StaticData/QuestData/&lt;areaID&gt;.txt
/// (a JSON list of quests) through AssetManager.LoadTXT, so a table updated by the server
/// (LocalDatabase) is the one used. The record, its nested slots and GetRawHeight /
/// GenerateConditions are those of QuestPreviewObject, which the stage-preview tool reads
/// straight from the editor's files. One area is cached at a time.
/// </summary>
public class QuestObject : QuestPreviewObject
{
    private static QuestObject[] questObjects;
    private static int currentAreaID = int.MinValue;

    /// <summary>
    /// Rereads an area's table (the server may just have sent a new one). A missing or empty
    /// table leaves the area with no quests.
    /// </summary>
    public static new void ForceLoadQuests(int areaID)
    {
        currentAreaID = areaID;
        questObjects = null;

        string data = AssetManager.GetInstance().LoadTXT("StaticData/QuestData/" + areaID + ".txt");
        if (string.IsNullOrEmpty(data))
            return;

        try
        {
            questObjects = JsonMapper.ToObject<QuestObject[]>(data);
        }
        catch (System.Exception e)
        {
            Debug.LogError("[QuestObject] area " + areaID + ": " + e.Message);
        }
    }

    // An area found with no quests is read again on the next ask (the stage editor may just have
    // written its table).
    private static void Init(int areaID)
    {
        if (currentAreaID != areaID || questObjects == null)
            ForceLoadQuests(areaID);
    }

    /// <summary>
    /// The quests of an area, or null when it has none.
    /// </summary>
    public static new QuestObject[] GetQuestObjects(int areaID)
    {
        Init(areaID);
        if (questObjects == null || questObjects.Length == 0)
            return null;
        return questObjects;
    }

    public static new QuestObject GetQuestObject(int id, int areaID)
    {
        QuestObject[] quests = GetQuestObjects(areaID);
        if (quests == null)
            return null;

        foreach (QuestObject q in quests)
        {
            if (q.id == id)
                return q;
        }
        return null;
    }
}
