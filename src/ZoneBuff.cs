/*
 * Serves zone buff entries from a static list that is built lazily the first time any accessor
 * runs. The list is filled once from StaticData/ZoneBuff.txt through AssetManager and LitJson,
 * with a placeholder at index 0 so that file entries start at index 1. Every accessor indexes that
 * list by id.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using LitJson;


public class ZoneBuff
{
    public string name = string.Empty;
    public List<int> buffs;
    /// <summary>
    /// Position in this list is the lookup key: index 0 is a placeholder and file entries follow in
    /// file order, so an index matches an entry's id only when the file lists ids 1, 2, 3 in
    /// sequence.
    /// </summary>
    public static List<PlaceZoneBuff> zoneBuffs;
    /// <summary>
    /// Guards InitZoneBuff so the file is read at most once per run.
    /// </summary>
    private static bool isInit = false;
    
    /// <summary>
    /// Unlike GetPlaceZoneBuff, this and the other field accessors do not range-check id, so id
    /// must be below zoneBuffs.Count; id 0 returns the placeholder's buffs.
    /// </summary>
    public static List<int> GetBuffs(int id)
    {
        if (zoneBuffs == null)
        {
            zoneBuffs = new List<PlaceZoneBuff>();
            InitZoneBuff();
        }

        if (zoneBuffs[id] != null)
        {
            return zoneBuffs[id].buffs;
        }

        return null;
    }

    /// <summary>
    /// 获取结界的名称
    /// </summary>
    public static string GetName(int id)
    {
        if (zoneBuffs == null)
        {
            zoneBuffs = new List<PlaceZoneBuff>();
            InitZoneBuff();
        }
        if (zoneBuffs[id] != null)
        {
            return zoneBuffs[id].name;
        }

        return string.Empty;
    }

    /// <summary>
    /// 获取持续时间
    /// </summary>
    public static int GetDuring(int id)
    {
        if (zoneBuffs == null)
        {
            zoneBuffs = new List<PlaceZoneBuff>();
            InitZoneBuff();
        }
        if (zoneBuffs[id] != null)
        {
            return zoneBuffs[id].during;
        }

        return 0;
    }

    /// <summary>
    /// 获取范围
    /// </summary>
    public static int GetRange(int id)
    {
        if (zoneBuffs == null)
        {
            zoneBuffs = new List<PlaceZoneBuff>();
            InitZoneBuff();
        }
        if (zoneBuffs[id] != null)
        {
            return zoneBuffs[id].range;
        }
        return 0;
    }

    /// <summary>
    /// 获取形状
    /// </summary>
    public static int GetPattern(int id)
    {
        if (zoneBuffs == null)
        {
            zoneBuffs = new List<PlaceZoneBuff>();
            InitZoneBuff();
        }
        if (zoneBuffs[id] != null)
        {
            return zoneBuffs[id].pattern;
        }

        return 0;
    }

    /// <summary>
    /// 获取ObjId
    /// </summary>
    public static int GetObjId(int id)
    {
        if (zoneBuffs == null)
        {
            zoneBuffs = new List<PlaceZoneBuff>();
            InitZoneBuff();
        }
        if (zoneBuffs[id] != null)
        {
            return zoneBuffs[id].objId;
        }

        return 0;
    }

    /// <summary>
    /// Returns null for a negative id or one past the end, and returns the placeholder for id 0.
    /// </summary>
    public static PlaceZoneBuff GetPlaceZoneBuff(int id)
    {
        if (zoneBuffs == null)
        {
            zoneBuffs = new List<PlaceZoneBuff>();
            InitZoneBuff();
        }
        if (id >= zoneBuffs.Count || id < 0)
        {
            return null;
        }
        return zoneBuffs[id];
    }

    /// <summary>
    /// Each entry is copied into a fresh PlaceZoneBuff field by field rather than stored as parsed.
    /// </summary>
    private static void InitZoneBuff()
    {
        if (!isInit)
        {
            zoneBuffs.Clear();
            String path = "StaticData/ZoneBuff.txt";
            String fileContent = AssetManager.GetInstance().LoadTXT( path );

            PlaceZoneBuff[] zoneBuffList = JsonMapper.ToObject<PlaceZoneBuff[]>(fileContent);

            int count = zoneBuffList.Length;
            PlaceZoneBuff tmp = new PlaceZoneBuff();
            // For example, a file with ids 1 and 2 yields [placeholder with id -1, entry 1, entry
            // 2].
            zoneBuffs.Add(tmp);//存储是id从1开始
            for (int i = 0; i < count; i++ )
            {
                PlaceZoneBuff buff = new PlaceZoneBuff();
                buff.id = zoneBuffList[i].id;
                buff.name = zoneBuffList[i].name;
                buff.buffs = zoneBuffList[i].buffs;
                buff.during = zoneBuffList[i].during;
                buff.pattern = zoneBuffList[i].pattern;
                buff.range = zoneBuffList[i].range;
                buff.dir = zoneBuffList[i].dir;
                buff.objId = zoneBuffList[i].objId;
                zoneBuffs.Add(buff);
            }
        }
        // Once set, later calls do not reload or rebuild the list.
        isInit = true;
    }
}
