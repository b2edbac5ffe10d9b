/*
 * Loads the weapon growth cost table from JSON into a dictionary keyed by id and turns a row into
 * lists of CostData. A table must be parsed before any lookup runs. GetMainCostData builds up to
 * three typed item costs, and GetSubCostData always builds three gem costs for a known id.
 */
using System.Collections.Generic;
using LitJson;

/// <summary>
/// 武器成长费用数据
/// </summary>
public class WeaponCostDesignData
{
    /// <summary>
    /// LitJson needs a parameterless constructor to build each row.
    /// </summary>
    public WeaponCostDesignData() { }

    public int id { get; set; }
    public int gem_1 { get; set; }
    public int gem_2 { get; set; }
    public int gem_3 { get; set; }
    public string type_1 { get; set; }
    public int item_1 { get; set; }
    public int num_1 { get; set; }
    public string type_2 { get; set; }
    public int item_2 { get; set; }
    public int num_2 { get; set; }
    public string type_3 { get; set; }
    public int item_3 { get; set; }
    public int num_3 { get; set; }
}

public class WeaponCostDesignTable
{
    /// <summary>
    /// 武器成长费用设计基本数据
    ///  weapon Id 武器ID, WeaponCostDesignData 武器成长费用相关数据
    /// </summary>
    private Dictionary<int, WeaponCostDesignData> datas;

    /// <summary>
    /// A table made with this constructor has no dictionary until DoParseDesignData runs, so
    /// lookups need a parse first.
    /// </summary>
    public WeaponCostDesignTable() { }

    /// <summary>
    /// 解析出weapon growup cost data
    /// </summary>
    public static WeaponCostDesignTable ParseDesignData(string json)
    {
        var tb = new WeaponCostDesignTable();
        tb.DoParseDesignData(json);
        return tb;
    }

    /// <summary>
    /// 解析武器设计基本数据
    /// </summary>
    public void DoParseDesignData(string json)
    {
        // Each parse replaces the whole dictionary, so rows from an earlier parse do not survive.
        datas = new Dictionary<int, WeaponCostDesignData>();
        WeaponCostDesignData[] dataArray = JsonMapper.ToObject<WeaponCostDesignData[]>(json);
        if (dataArray != null)
        {
            for (int i = 0; i < dataArray.Length; i++)
            {
                // A duplicate id overwrites the earlier row, so the last one in the JSON wins.
                datas[dataArray[i].id] = dataArray[i];
            }
        }
    }

    /// <summary>
    /// 返回数据表中对应的数据 id not in Table return null 
    /// </summary>
    public WeaponCostDesignData GetWeaponCostDesignData(int id)
    {
        // Returns null for an unknown id, which the cost builders turn into an empty list.
        return datas.ContainsKey(id) ? datas[id] : null;
    }

    /// <summary>
    /// 获取 和武器改造有关的代价
    /// </summary>
    public List<CostData> GetMainCostData(int id)
    {
        var design = GetWeaponCostDesignData(id);
        List<CostData> costs = new List<CostData>();

        if (design != null)
        {
            // A type of "0" marks an empty slot; for example, type_1 "gem" with type_2 and type_3
            // "0" yields one entry.
            if (design.type_1 != "0")
            {
                var item = new CostData();
                item.type = design.type_1;
                item.itemID = design.item_1;
                item.amount = design.num_1;
                costs.Add(item);
            }

            if (design.type_2 != "0")
            {
                var item = new CostData();
                item.type = design.type_2;
                item.itemID = design.item_2;
                item.amount = design.num_2;
                costs.Add(item);
            }

            if (design.type_3 != "0")
            {
                var item = new CostData();
                item.type = design.type_3;
                item.itemID = design.item_3;
                item.amount = design.num_3;
                costs.Add(item);
            }
        }

        return costs;
    }

    /// <summary>
    /// 获取 和武器附魔有关的代价
    /// </summary>
    public List<CostData> GetSubCostData(int id)
    {
        var design = GetWeaponCostDesignData(id);
        List<CostData> costs = new List<CostData>();

        // All three gem entries are added even when their amount is zero, with itemID fixed at 0;
        // an unknown id gives an empty list.
        if (design != null)
        {
            CostData item1 = new CostData();
            CostData item2 = new CostData();
            CostData item3 = new CostData();
            item1.type = "gem";
            item2.type = "gem";
            item3.type = "gem";
            item1.itemID = 0;
            item2.itemID = 0;
            item3.itemID = 0;
            item1.amount = design.gem_1;
            item2.amount = design.gem_2;
            item3.amount = design.gem_3;
            costs.Add(item1);
            costs.Add(item2);
            costs.Add(item3);
        }

        return costs;
    }

    /// <summary>
    /// One cost line: a type string, an item id, and an amount.
    /// </summary>
    public class CostData
    {
        public string type;
        public int itemID;
        public int amount;
    }
}
