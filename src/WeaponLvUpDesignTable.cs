/*
 * Loads weapon level-up rows from JSON into a dictionary keyed by level and answers how much
 * experience the next level needs for a given growth column. A table must be parsed before any
 * lookup runs. An unknown level or column name gives 0.
 */
using System.Collections.Generic;
using UnityEngine;
using LitJson;

/// <summary>
/// 武器升级相关数据
/// </summary>
public class WeaponLvUpDesignData
{
    /// <summary>
    /// LitJson needs a parameterless constructor to build each row.
    /// </summary>
    public WeaponLvUpDesignData() { }

    public int lv { get; set; }
    public int combo_atk { get; set; }
    public int exp_1 { get; set; }
    public int exp_2 { get; set; }
    public int exp_3 { get; set; }
    public int exp_4 { get; set; }
    public int exp_5 { get; set; }
}

public class WeaponLvUpDesignTable
{
    /// <summary>
    /// 武器升级设计基本数据
    ///  weaopnLabel 武器稀有度, WeaponLvUpDesignData 武器升级数据
    /// </summary>
    private Dictionary<int, WeaponLvUpDesignData> datas;

    public WeaponLvUpDesignTable() { }

    /// <summary>
    /// 解析出 weapon lvup data
    /// </summary>
    public static WeaponLvUpDesignTable ParseDesignData(string json)
    {
        var tb = new WeaponLvUpDesignTable();
        tb.DoParseDesignData(json);
        return tb;
    }

    /// <summary>
    /// 解析武器设计基本数据
    /// </summary>
    public void DoParseDesignData(string json)
    {
        // Each parse replaces the whole dictionary.
        datas = new Dictionary<int, WeaponLvUpDesignData>();
        WeaponLvUpDesignData[] dataArray = JsonMapper.ToObject<WeaponLvUpDesignData[]>(json);
        if (dataArray != null)
        {
            for (int i = 0; i < dataArray.Length; i++)
            {
                // Rows are keyed by their lv field, and a duplicate level keeps the last row in
                // the JSON.
                datas[dataArray[i].lv] = dataArray[i];
            }
        }
    }

    /// <summary>
    /// 返回数据表中对应的数据 lv not in Table return null
    /// </summary>
    public WeaponLvUpDesignData GetWeaponLvUpDesignData(int lv)
    {
        return datas.ContainsKey(lv) ? datas[lv] : null;
    }

    /// <summary>
    /// 获取下一级需要的经验值
    /// </summary>
    public int GetNeedExp(int lv, string growType)
    {
        // growType picks one of five columns by exact name; for example, lv 5 with "exp_3" returns
        // row 5's exp_3. An unknown level, a null name or an unmatched name returns 0, the same
        // value a real zero cost would give.
        var data = GetWeaponLvUpDesignData(lv);

        if (data == null) return 0;

        switch (growType)
        {
            case "exp_1":
                return data.exp_1;

            case "exp_2":
                return data.exp_2;

            case "exp_3":
                return data.exp_3;

            case "exp_4":
                return data.exp_4;

            case "exp_5":
                return data.exp_5;

            default:
                return 0;
        }
    }
}
