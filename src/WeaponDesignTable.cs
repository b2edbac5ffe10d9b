/*
 * Loads weapon design rows from JSON into a dictionary keyed by weapon id and answers lookups
 * against it. A table must be parsed before any lookup runs. Lookups for an unknown id return a
 * neutral value rather than throwing: an empty string for names, an empty list for attributes, or
 * -1 for costs and skills.
 */
using System;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// 武器设计数据
/// </summary>
public class WeaponDesignData
{
    /// <summary>
    /// LitJson needs a parameterless constructor to build each row.
    /// </summary>
    public WeaponDesignData() { }

    public int id { get; set; }
    public String name { get; set; }
    public String model_main { get; set; }
    public String model_sub { get; set; }
    public String model_view { get; set; }
    public String icon_atlas { get; set; }
    public String icon { get; set; }
    public int label { get; set; }
    public int type { get; set; }
    public string type_name { get; set; }
    public string type_desc { get; set; }
    public int rare { get; set; }
    public String price_type { get; set; }
    public int price { get; set; }
    public int base_type_1 { get; set; }
    public int base_1 { get; set; }
    public int lv_plus_1 { get; set; }
    public int base_type_2 { get; set; }
    public int base_2 { get; set; }
    public int lv_plus_2 { get; set; }
    public int base_type_3 { get; set; }
    public int base_3 { get; set; }
    public int lv_plus_3 { get; set; }
    public String growup_type { get; set; }
    public int forge_p1 { get; set; }
    public int forge_p2 { get; set; }
    public int forge_p3 { get; set; }
    public int forge_p4 { get; set; }
    public int forge_p5 { get; set; }
    public int forge_cost_1 { get; set; }
    public int forge_cost_2 { get; set; }
    public int forge_cost_3 { get; set; }
    public int forge_cost_4 { get; set; }
    public int forge_cost_5 { get; set; }
    public int replace_cost { get; set; }
    public int skill_1 { get; set; }
    public int skill_2 { get; set; }
    public int skill_3 { get; set; }
    public int skill_4 { get; set; }
    public int skill_5 { get; set; }

    //已经装备该武器的龙骑士
    public List<int> equipedUnits { get; set; }
}

public class WeaponDesignTable
{
    /// <summary>
    /// 武器设计基本数据
    ///  weaopnID 武器ID, WeaponDesignData 武器设置数据
    /// </summary>
    private Dictionary<int, WeaponDesignData> datas;

    public WeaponDesignTable() { }

    /// <summary>
    /// 解析出weapon design data
    /// </summary>
    public static WeaponDesignTable ParseDesignData(string json)
    {
        var tb = new WeaponDesignTable();
        tb.DoParseDesignData(json);
        return tb;
    }

    /// <summary>
    /// 通过武器类型获取武器相关数据
    /// </summary>
    public List<WeaponDesignData> getWenponsByType(int type)
    {
        // Scans every row, so results follow the dictionary's enumeration order; an unmatched type
        // gives an empty list.
        List<WeaponDesignData> m_List = new List<WeaponDesignData>();

        foreach (KeyValuePair<int, WeaponDesignData> m_item in datas)
        {
            if (m_item.Value.type == type)
            {
                m_List.Add(m_item.Value);
            }
        }

        return m_List;
    }

    /// <summary>
    /// 解析武器设计基本数据
    /// </summary>
    public void DoParseDesignData(string json)
    {
        // Each parse replaces the whole dictionary, and a duplicate id keeps the last row in the
        // JSON.
        datas = new Dictionary<int, WeaponDesignData>();
        WeaponDesignData[] dataArray = JsonMapper.ToObject<WeaponDesignData[]>(json);
        if (dataArray != null)
        {
            for (int i = 0; i < dataArray.Length; i++)
            {
                datas[dataArray[i].id] = dataArray[i];
            }
        }
    }

    /// <summary>
    /// 返回weaponID数据表中对应的数据 weaponID not in Table return null 
    /// </summary>
    public WeaponDesignData GetWeaponDesignData(int id)
    {
        return datas.ContainsKey(id) ? datas[id] : null;
    }

    /// <summary>
    /// Get Main Model Name from WeaponID
    /// </summary>
    public string GetMainModelName(int id)
    {
        // An unknown id gives string.Empty rather than null, and the sub model and view lookups
        // below do the same.
        var data = GetWeaponDesignData(id);
        return data == null ? string.Empty : data.model_main;
    }

    public string GetSubModelName(int id)
    {
        var data = GetWeaponDesignData(id);
        return data == null ? string.Empty : data.model_sub;
    }

    public string GetModelViewName(int id)
    {
        var data = GetWeaponDesignData(id);
        return data == null ? string.Empty : data.model_view;
    }

    /// <summary>
    /// 获取武器的Icon图标地址
    /// </summary>
    public string GetModelIcon(int id)
    {
        var data = GetWeaponDesignData(id);
        return data == null ? string.Empty : data.icon;
    }

    /// <summary>
    /// 获取装备的基础属性的3个attr
    /// </summary>
    public List<int> GetIdxToBasicAttrList(int id)
    {
        // Returns the three base attribute types in slot order 1, 2, 3.
        var data = GetWeaponDesignData(id);

        if (data != null)
        {
            var result = new List<int>();
            result.Add(data.base_type_1);
            result.Add(data.base_type_2);
            result.Add(data.base_type_3);
            return result;
        }

        return new List<int>();
    }

    /// <summary>
    /// idx counts from zero, so idx 0 gives forge_cost_1 and idx 4 gives forge_cost_5; idx 5 or
    /// more, or an unknown id, gives -1, so idx must be from 0 to 4.
    /// </summary>
    public int GetForgeCost(int id, int idx)
    {
        var data = GetWeaponDesignData(id);
        if (data == null)
            return -1;

        var list = new List<int>() { data.forge_cost_1, data.forge_cost_2, data.forge_cost_3, data.forge_cost_4, data.forge_cost_5 };
        if (idx >= list.Count)
            return -1;

        return list[idx];
    }

    /// <summary>
    /// 获取武器第一个技能
    /// </summary>
    public int GetDesignDataOneSkill(int id)
    {
        var data = GetWeaponDesignData(id);
        if (data == null)
            return -1;

        return data.skill_1;
    }

    /// <summary>
    /// 调试
    /// </summary>
    public override string ToString()
    {
        // Writes each row as JSON and joins the rows with newlines; an empty table gives an empty
        // string.
        string result = string.Empty;
        foreach (var item in datas)
        {
            result = result == string.Empty ? JsonMapper.ToJson(item.Value) : string.Format("{0}\n{1}", result, JsonMapper.ToJson(item.Value));
        }

        return result;
    }
}
