/*
 * Keeps the client-side view of a player's weapons in step with the server and answers questions
 * about them: where a weapon lives, what it may do, and what stats it has. Weapons live either in
 * the bag list UserData.weapons or in UserData.equipments, which maps a unit id string to that
 * unit's slot list; most lookups take a uuid plus an optional unit id, where -1 or less means the
 * bag. Stats are built in layers: basic stats with level growth, forge bonuses as per-mille of
 * those basics, and flat enchant values. Each Request coroutine first checks levels, costs and
 * slots locally and reports any error through wro.Done before it yields. Only after the server
 * call succeeds does it rewrite the cached weapons, unit selections and currency amounts.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class WeaponSystem
{
    /// <summary>
    /// Finds the equipped weapon of another player's unit, searching the caches in a fixed order:
    /// own user data by uid, then the friend cache, then the raid cache, and last the single ally
    /// cache, which is taken without checking its uid. With weapon_id set it returns the slot whose
    /// uuid matches it. Otherwise it returns slot 0. Every miss along the way returns null.
    /// </summary>
    public WeaponObject GetUserCacheLeaderEquipment(string uid, int unitID, string weapon_id = null)
    {
        if (string.IsNullOrEmpty(uid))
        {
            return null;
        }

        UserDataObject user = ClientData.instance.GetUserDataWithUID(uid);

        if(user == null && ClientData.instance.friendUserDataCache != null)
        {
            user = ClientData.instance.friendUserDataCache.Find((UserDataObject uo) => { return uid.Equals(uo.UID); });
        }

        if(user == null && ClientData.instance.raidUserDataCache != null)
        {
            user = ClientData.instance.raidUserDataCache.Find((UserDataObject uo) => { return uid.Equals(uo.UID); });
        }

        if(user == null && ClientData.instance.allyUserCache != null)
        {
            // This fallback does not compare uid, so whenever the earlier lookups fail, any
            // non-null ally cache is used.
            user = ClientData.instance.allyUserCache;
        }

        if(user == null)
        {
            return null;
        }

        if(!user.equipments.ContainsKey( unitID.ToString() ) )
        {
            return null;
        }

        if(user.equipments.ContainsKey( unitID.ToString() ) )
        {
            var list = user.equipments[unitID.ToString()];
            if( list == null )
            {
                return null;
            }

            // Passing a weapon_id that matches no slot gives null, not the first slot.
            if( weapon_id != null )
            {
                foreach( var weapon in list )
                {
                    if( weapon.uuid == weapon_id )
                    {
                        return weapon;
                    }
                }
            }
            else if(user.equipments[unitID.ToString()].Count > 0 )
            {
                return user.equipments[unitID.ToString()][0];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true only if every entry is affordable, and stops at the first shortfall. An empty
    /// list leaves enough at its initial false, so it reports not affordable.
    /// </summary>
    public bool CheckWeaponCostEnough(List<WeaponCostDesignTable.CostData> dataList)
    {
        bool enough = false;

        for( int i = 0; i < dataList.Count; i++ )
        {
            // Each entry is checked on its own against the held amount, so two entries for the
            // same type and itemID are not summed.
            enough = (ClientData.instance.GetAnyNum(dataList[i].type, dataList[i].itemID) >= dataList[i].amount);
            if( !enough )
            {
                break;
            }
        }
        return enough;
    }

    #region Method of Reform
    /// <summary>
    /// Reform slot idx (0 to 4) is open only when the weapon's level is at least the threshold in
    /// const 1 to 5 for that slot, and only if the weapon has no more than idx reforms. Example:
    /// with 2 reforms, idx 2 can pass but idx 1 returns false.
    /// </summary>
    public bool CheckWeaponCanReform(WeaponObject weapon, int idx)
    {
        // Position in this list is the reform slot; the value is the const id that holds that
        // slot's level threshold.
        List<int> forgeConstIDs = new List<int>(){1, 2, 3, 4, 5};
        if (idx >= forgeConstIDs.Count) 
        {
            return false;
        }

        int lvLimit = ClientData.instance.constDesignTable.GetConstValue(forgeConstIDs[idx]);
        if (weapon.lv < lvLimit)
        {
            return false;
        }

        // A slot that already holds a reform fails this check, so ReformWeaponRequest, which
        // clamps its index to reform.Count, can only get through by appending the next reform.
        if (weapon.reform.Count > idx)
        {
            return false;
        }

        return true;
    }
    #endregion

    #region Method of Enchant
    /// <summary>
    /// Enchant slot idx (0 to 2) needs the weapon level to reach const 6, 7 or 8 respectively.
    /// Unlike reform, the current enchant count is not checked here, so existing slots can be
    /// chosen again.
    /// </summary>
    public bool CheckWeaponCanEnchant(WeaponObject weapon, int idx)
    {
        List<int> enchantConstIDs = new List<int>(){6, 7, 8};
        if (idx >= enchantConstIDs.Count)
        {
            return false;
        }

        int lvLimit = ClientData.instance.constDesignTable.GetConstValue(enchantConstIDs[idx]);
        if (weapon.lv < lvLimit)
        {
            return false;
        }

        return true;
    }

    #endregion

    #region Method to get the weapon list
    /// <summary>
    /// When the weapon's design data lists equipedUnits, membership in that list alone decides, and
    /// the unit's weapon types are ignored. Otherwise the unit's weapon_type list must contain the
    /// design type. An unknown unit is rejected.
    /// </summary>
    public bool CheckUnitCanEquipWeapon(int unitID, int weaponID)
    {
        UnitDataObject unitObj = ClientData.GetUnitData(unitID);
        WeaponDesignData weaponData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weaponID);

        if (unitObj == null)
        {
            return false;
        }

        if(weaponData.equipedUnits != null && weaponData.equipedUnits.Count > 0)
        {
            if(weaponData.equipedUnits.Contains(unitID))
            {
                return true;
            }

            return false;
        }

        if (unitObj.weapon_type == null)
        {
            return false;
        }

        if (unitObj.weapon_type.Contains(weaponData.type))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves the uuid in the bag only, so a weapon currently equipped on any unit yields false
    /// here.
    /// </summary>
    public bool CheckUnitCanEquipWeapon(int unitID, string uuid)
    {
        WeaponObject weapon = GetWeapon(uuid);
        if (weapon == null)
        {
            return false;
        }

        return CheckUnitCanEquipWeapon(unitID, weapon.id);
    }

    /// <summary>
    /// Bag capacity is the base size from const 9 plus the extra slots stored in weaponSlotsLimit,
    /// which ExpandSlotsRequest sets from the server.
    /// </summary>
    public int GetWeaponLimit()
    {
        return ClientData.instance.constDesignTable.GetConstValue(9) + ClientData.instance.UserData.weaponSlotsLimit;
    }
    
    public int GetWeaponCount()
    {
        return ClientData.instance.UserData.weapons.Count;
    }
    
    /// <summary>
    /// Maps freshly obtained weapon ids to their uuids, assuming the new weapons are the last
    /// ids.Count entries of the bag. This needs ids.Count to be no more than the bag size, or the
    /// start index goes negative. The result follows the order of ids, and an id with no match is
    /// skipped, so it can be shorter than ids.
    /// </summary>
    public List<string> GetNewGetWeaponUuidList(List<int> ids)
    {
        List<WeaponObject> weaponList = new List<WeaponObject>(); //new added

        for(int i = ClientData.instance.UserData.weapons.Count - ids.Count; i < ClientData.instance.UserData.weapons.Count; i++)
        {
            weaponList.Add(ClientData.instance.UserData.weapons[i]);
        }

        var uuidList = new List<string>();
        var tmpIndexs = new List<int>();

        // tmpIndexs marks tail entries already claimed so that duplicate ids map to different
        // weapons. Example: ids [5,5,8] with tail [A(id 5), B(id 8), C(id 5)] gives the uuids of
        // A, C, B.
        for (int i = 0; i < ids.Count; i++)
        {
            int removeIdx = -1;
            for (int j = 0; j < weaponList.Count; j++)
            {
                if (weaponList[j].id == ids[i] && !tmpIndexs.Contains(j))
                {
                    uuidList.Add(weaponList[j].uuid);
                    removeIdx = j;
                    break;
                }
            }

            if (removeIdx != -1)
            {
                tmpIndexs.Add(removeIdx);
            }
        }

        tmpIndexs.Sort();
        for (int i = tmpIndexs.Count - 1; i >= 0; i--)
        {
            weaponList.RemoveAt(tmpIndexs[i]);
        }

        return uuidList;
    }

    /// <summary>
    /// Scans from the end so the most recently added bag weapon with this id wins. Returns an empty
    /// string when none matches.
    /// </summary>
    public string GetNewGetWeaponUuid(int id)
    {
        for (int i = ClientData.instance.UserData.weapons.Count - 1; i >= 0; i--)
        {
            if (ClientData.instance.UserData.weapons[i].id == id)
            {
                return ClientData.instance.UserData.weapons[i].uuid;
            }
        }
        return string.Empty;
    }

    #endregion

    #region Method of weapon cost
    /// <summary>
    /// Builds the fallback cost for when the main cost is short: each sub cost entry is scaled by
    /// the fraction of the matching main entry still missing, and rounded up. Example: main needs
    /// 100 and 40 are held, so the ratio is 0.6; a sub amount of 50 becomes ceil(30) = 30. Entries
    /// are paired by index, so subData must be at least as long as mainData.
    /// </summary>
    public List<WeaponCostDesignTable.CostData> GetHandledSubCostData(List<WeaponCostDesignTable.CostData> mainData, List<WeaponCostDesignTable.CostData> subData)
    {
        List<WeaponCostDesignTable.CostData> retData = new List<WeaponCostDesignTable.CostData>();
        for (int i = 0; i < mainData.Count; i++)
        {
            int myCost = ClientData.instance.GetAnyNum(mainData[i].type, mainData[i].itemID);
            // A main entry that is fully covered gives ratio 0, so its paired sub amount becomes 0
            // and always passes CheckWeaponCostEnough.
            float remainRatio = (float)(mainData[i].amount - myCost) <= 0 ? 0f : (float)(mainData[i].amount - myCost) / (float)mainData[i].amount;

            WeaponCostDesignTable.CostData costData = new WeaponCostDesignTable.CostData();
            costData.type = subData[i].type;
            costData.itemID = subData[i].itemID;
            costData.amount = Mathf.CeilToInt(subData[i].amount * remainRatio);
            retData.Add(costData);
        }

        return retData;
    }
    #endregion

    #region Method of Chracter/Combo Lv

    /// <summary>
    /// Looks the weapon up among the given unit's equipment only. It falls back to combo level 1
    /// when the weapon or its level row is missing.
    /// </summary>
    public int GetComboLvByWeaponLv(string uuid, int unitID)
    {
        WeaponObject weapon = GetEquipment(uuid, unitID);
        if(weapon == null)
        {
            return 1;
        }

        WeaponLvUpDesignData data = ClientData.instance.weaponLvUpDesignTable.GetWeaponLvUpDesignData(weapon.lv);
        if(data == null)
        {
            return 1;
        }

        return data.combo_atk;
    }

    /// <summary>
    /// Same level-based lookup for a weapon already in hand. A null weapon or missing level row
    /// also gives 1.
    /// </summary>
    public int GetComboLvByWeaponLv(WeaponObject wo)
    {
        if(wo == null)
        {
            return 1;
        }

        WeaponLvUpDesignData data = ClientData.instance.weaponLvUpDesignTable.GetWeaponLvUpDesignData(wo.lv);
        if (data == null)
        {
            return 1;
        }

        return data.combo_atk;
    }

    #endregion

    #region Method of weapon lv
    /// <summary>
    /// The experience still needed at the weapon's current level, taken from the level-up table by
    /// growup_type. The filters below treat a value under 1 as max level.
    /// </summary>
    public int GetWeaponLvUpNeedExp(string uuid, int unitID = -1)
    {
        WeaponObject weapon = unitID <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitID);
        WeaponDesignData weaponDesignData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);

        return ClientData.instance.weaponLvUpDesignTable.GetNeedExp(weapon.lv, weaponDesignData.growup_type);
    }
    #endregion Method of weapon lv

    #region Method to get the weapon list
    /// <summary>
    /// Filters the bag by label, where WeaponLabel.None matches every weapon, including ones
    /// without design data. Sorting happens after filtering, and Seniority keeps the bag's own
    /// order.
    /// </summary>
    public List<WeaponObject> GetWeaponsByFilter(WeaponLabel label, WeaponListSortType type = WeaponListSortType.Seniority)
    {
        List<WeaponObject> weapons = ClientData.instance.UserData.weapons;
        List<WeaponObject> retlist = weapons ==  null ? new List<WeaponObject>() : weapons.FindAll((weapon) =>
                                                            {
                                                                WeaponDesignData weaponDesignData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);

                                                                return label == WeaponLabel.None || 
                                                                       (weaponDesignData != null && weaponDesignData.label == (int)label);
                                                            });
        SortWeapons(type, ref retlist);
        return retlist;
    }

    /// <summary>
    /// Adds three conditions to the label test: rarity and type must be in the given lists, and
    /// with notShowMaxLv set, weapons whose needed experience is under 1 are dropped. An empty
    /// rares or types list therefore excludes every weapon.
    /// </summary>
    public List<WeaponObject> GetWeaponsByFilter(WeaponLabel label, List<int> rares, List<int> types, bool notShowMaxLv, WeaponListSortType type = WeaponListSortType.Seniority)
    {
        List<WeaponObject> weapons = ClientData.instance.UserData.weapons;
        List<WeaponObject> retlist = weapons ==  null ? new List<WeaponObject>() : weapons.FindAll((weapon) =>
                                                            {
                                                                WeaponDesignData weaponDesignData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);

                                                                bool meetShowCondition = true;
                                                                if(notShowMaxLv)
                                                                {
                                                                    int needExp = ClientData.instance.weaponLvUpDesignTable.GetNeedExp(weapon.lv, weaponDesignData.growup_type);
                                                                    if (needExp < 1)
                                                                    {
                                                                        meetShowCondition = false;
                                                                    }
                                                                }
                                                                
                                                                return meetShowCondition &&
                                                                       ( label == WeaponLabel.None ||
                                                                        (weaponDesignData != null && weaponDesignData.label == (int)label)) &&
                                                                        rares.Contains(weaponDesignData.rare) &&
                                                                        types.Contains(weaponDesignData.type);
                                                            });
        SortWeapons(type, ref retlist);
        return retlist;
    }
    
    /// <summary>
    /// Flattens every unit's slot list into one list, so the result mixes weapons from all units.
    /// The order of units follows dictionary enumeration before any sort.
    /// </summary>
    public List<WeaponObject> GetEquipmentsByFilter(WeaponLabel label, WeaponListSortType type = WeaponListSortType.Seniority)
    {
        Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;
        List<WeaponObject> retlist = new List<WeaponObject>();

        if( equipments != null )
        {
            foreach( List<WeaponObject> item in equipments.Values)
            {
                retlist.AddRange( item.FindAll( (weapon) =>
                                                {
                                                    WeaponDesignData weaponDesignData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);

                                                    return label == WeaponLabel.None ||
                                                            (weaponDesignData != null && weaponDesignData.label == (int)label);
                                                }) );
            }
        }

        SortWeapons(type, ref retlist);
        return retlist;
    }

    /// <summary>
    /// The equipped counterpart of the five-argument bag filter, with the same max-level, label,
    /// rarity and type rules applied to every unit's slots.
    /// </summary>
    public List<WeaponObject> GetEquipmentsByFilter(WeaponLabel label, List<int> rares, List<int> types, bool notShowMaxLv, WeaponListSortType type = WeaponListSortType.Seniority)
    {
        Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;
        List<WeaponObject> retlist = new List<WeaponObject>();

        if( equipments != null )
        {
            foreach( List<WeaponObject> item in equipments.Values)
            {
                retlist.AddRange( item.FindAll( (weapon) =>
                                                {
                                                    WeaponDesignData weaponDesignData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);

                                                    bool meetShowCondition = true;
                                                    if(notShowMaxLv)
                                                    {
                                                        int needExp = ClientData.instance.weaponLvUpDesignTable.GetNeedExp(weapon.lv, weaponDesignData.growup_type);
                                                        if (needExp < 1)
                                                        {
                                                            meetShowCondition = false;
                                                        }
                                                    }

                                                    return meetShowCondition && 
                                                           ( label == WeaponLabel.None ||
                                                             (weaponDesignData != null && weaponDesignData.label == (int)label)) &&
                                                             rares.Contains(weaponDesignData.rare) &&
                                                             types.Contains(weaponDesignData.type);
                                                }) );
            }
        }

        SortWeapons(type, ref retlist);
        return retlist;
    }
    
    /// <summary>
    /// Sellable candidates: bag weapons that are unlocked and match the rarity and type lists.
    /// Max-level weapons are dropped first when notShowMaxLv is set. Equipped weapons never appear,
    /// since only the bag is read.
    /// </summary>
    public List<WeaponObject> GetCanSellWeaponListFilter(List<int> rares, List<int> types, bool notShowMaxLv, WeaponListSortType type = WeaponListSortType.Seniority)
    {
        List<WeaponObject> weapons = ClientData.instance.UserData.weapons;
        List<WeaponObject> retlist = weapons ==  null ? new List<WeaponObject>() : weapons.FindAll((weapon) =>
                                                            {
                                                                WeaponDesignData weaponDesignData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);
                                                                if(notShowMaxLv)
                                                                {
                                                                    int needExp = ClientData.instance.weaponLvUpDesignTable.GetNeedExp(weapon.lv, weaponDesignData.growup_type);
                                                                    if (needExp < 1)
                                                                    {
                                                                        return false;
                                                                    }
                                                                }

                                                                return !weapon.locked && 
                                                                       rares.Contains(weaponDesignData.rare) &&
                                                                       types.Contains(weaponDesignData.type);
                                                            });
        SortWeapons(type, ref retlist);
        return retlist;
    }

    /// <summary>
    /// Every unlocked bag weapon, with no design data lookup, so weapons lacking design data are
    /// still included.
    /// </summary>
    public List<WeaponObject> GetCanSellWeaponList(WeaponListSortType type = WeaponListSortType.Seniority)
    {
        List<WeaponObject> weapons = ClientData.instance.UserData.weapons;
        List<WeaponObject> retlist = weapons ==  null ? new List<WeaponObject>() : weapons.FindAll((weapon) =>
                                                            {
                                                                return !weapon.locked;
                                                            });
        SortWeapons(type, ref retlist);
        return retlist;
    }

    /// <summary>
    /// Returns the unit id whose slot list holds the uuid, parsed back from the string key. Returns
    /// -1 when no unit has it equipped.
    /// </summary>
    public int GetUnitIDByEquipment(string uuid)
    {
        Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;

        foreach (var pair in equipments)
        {
            WeaponObject equipment = pair.Value.Find((w)=>{return w.uuid == uuid;});
            if(equipment != null)
            {
                return Convert.ToInt32(pair.Key);
            }
        }

        return -1;
    }

    /// <summary>
    /// A present key returns the stored list itself, so changes made by a caller change the cached
    /// equipment. A missing key returns a new empty list that is not stored.
    /// </summary>
    public List< WeaponObject > GetUnitEquipments( int unitid )
    {
        Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;
        string key = unitid.ToString();
        return ! equipments.ContainsKey(key) ? new System.Collections.Generic.List<WeaponObject>() : equipments[key];
    }
    #endregion

    #region Method of weapon attribute
    /// <summary>
    /// Resolves from the bag when unitid is -1 or less, otherwise from that unit's slots, then
    /// combines the stat layers.
    /// </summary>
    public Dictionary<int, int> GetWeaponAttr(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);
        return GetWeaponAttr(weapon);
    }

    /// <summary>
    /// Total stats per attribute key: basic values, plus forge bonuses, plus enchant values. Forge
    /// keys are always base attribute keys already present in the basic map, so they are added
    /// directly. Enchant types may be new keys, which start from 0.
    /// </summary>
    public Dictionary<int, int> GetWeaponAttr(WeaponObject wo)
    {
        Dictionary<int, int> attr = new Dictionary<int, int>();

        Dictionary<int, int> attrBasic = GetWeaponBasicAttr(wo);
        foreach (var pair in attrBasic)
        {
            attr[pair.Key] = pair.Value;
        }

        Dictionary<int, int> attrForge = GetWeaponForgeAttr(wo);
        foreach (var pair in attrForge)
        {
            attr[pair.Key] += pair.Value;
        }

        Dictionary<int, int> attrEnchant = GetWeaponEnchantAttr(wo);
        foreach (var pair in attrEnchant)
        {
            if(!attr.ContainsKey(pair.Key))
            {
                attr[pair.Key] = 0;
            }

            attr[pair.Key] += pair.Value;
        }

        return attr;
    }

    public Dictionary<int, int> GetWeaponBasicAttr(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);
        return GetWeaponBasicAttr(weapon);
    }

    /// <summary>
    /// Base stats plus level growth, keyed by the three base attribute types. If two base types
    /// share a key, the later assignment replaces the earlier base value. Level 1 or below gets no
    /// growth. The growth pattern depends on rarity, and rarities other than 1 to 5 get none.
    /// </summary>
    public Dictionary<int, int> GetWeaponBasicAttr(WeaponObject weapon)
    {
        Dictionary<int, int> retAttr = new Dictionary<int, int>();

        if(weapon == null)
        {
            return retAttr;
        }

        WeaponDesignData data = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);
        if( data == null )
        {
            return retAttr;
        }
        retAttr[data.base_type_1] = data.base_1;
        retAttr[data.base_type_2] = data.base_2;
        retAttr[data.base_type_3] = data.base_3;

        // Growth steps are counted from level 2, so a level 5 weapon gets four steps.
        int lv = weapon.lv - 1;
        if( lv < 1 )
        {
            return retAttr;
        }

        switch(data.rare)
        {
            case 1:
            case 2:
                // Rarity 1 and 2 add one stat per step, cycling through types 1, 2, 3. Example: 4
                // steps give type 1 two increments and types 2 and 3 one each.
                for (int i = 1; i <= lv; i++)
                {
                    int index = i % 3;
                    if (1 == index)
                    {
                        retAttr[data.base_type_1] = retAttr[data.base_type_1] + data.lv_plus_1;
                    }
                    else if (2 == index)
                    {
                        retAttr[data.base_type_2] = retAttr[data.base_type_2] + data.lv_plus_2;
                    }
                    else if (0 == index)
                    {
                        retAttr[data.base_type_3] = retAttr[data.base_type_3] + data.lv_plus_3;
                    }
                }
                break;
            case 3:
            case 4:
                // Rarity 3 and 4 add two stats per step: steps with i%3 of 1 raise types 1 and 2,
                // of 2 raise types 2 and 3, and of 0 raise types 3 and 1. So every stat gains
                // twice per three steps.
                for (int i = 1; i <= lv; i++)
                {
                    int index = i % 3;
                    if (0 == index)
                    {
                        retAttr[data.base_type_3] = retAttr[data.base_type_3] + data.lv_plus_3;
                        retAttr[data.base_type_1] = retAttr[data.base_type_1] + data.lv_plus_1;
                    }
                    else if (2 == index)
                    {
                        retAttr[data.base_type_2] = retAttr[data.base_type_2] + data.lv_plus_2;
                        retAttr[data.base_type_3] = retAttr[data.base_type_3] + data.lv_plus_3;
                    }
                    else if (1 == index)
                    {
                        retAttr[data.base_type_1] = retAttr[data.base_type_1] + data.lv_plus_1;
                        retAttr[data.base_type_2] = retAttr[data.base_type_2] + data.lv_plus_2;
                    }
                }
                break;
            // Rarity 5 multiplies by the full weapon.lv rather than by the step count. Example:
            // level 4 adds 4 times each lv_plus value, not 3.
            case 5:
                retAttr[data.base_type_1] = retAttr[data.base_type_1] + (data.lv_plus_1 * weapon.lv);
                retAttr[data.base_type_2] = retAttr[data.base_type_2] + (data.lv_plus_2 * weapon.lv);
                retAttr[data.base_type_3] = retAttr[data.base_type_3] + (data.lv_plus_3 * weapon.lv);
                break;
        }

        return retAttr;
    }

    public Dictionary<int, int> GetWeaponForgeAttr(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);
        return GetWeaponForgeAttr(weapon);
    }

    /// <summary>
    /// Forge bonus per base attribute, in per-mille of the basic stat. Each reform entry is an
    /// index 0 to 2 picking the attribute, and the i-th reform contributes forge_p(i+1). The code
    /// relies on reform holding at most five entries, each 0, 1 or 2.
    /// </summary>
    public Dictionary<int, int> GetWeaponForgeAttr(WeaponObject weapon)
    {
        // Basic stats are computed before the null check because GetWeaponBasicAttr already
        // returns an empty map for a null weapon.
        Dictionary<int, int> allAttr = GetWeaponBasicAttr(weapon);
        Dictionary<int, int> retAttr = new Dictionary<int, int>();

        if (weapon == null)
        {
            return retAttr;
        }

        WeaponDesignData data = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);
        if( data == null )
        {
            return retAttr;
        }

        List<int> keys = new List<int>(){data.base_type_1, data.base_type_2, data.base_type_3};
        List<int> values = new List<int>(){data.forge_p1, data.forge_p2, data.forge_p3, data.forge_p4, data.forge_p5};
        Dictionary<int, int> addReformAttr = new Dictionary<int, int>();
        for (int i = 0; i < weapon.reform.Count; i++)
        {
            int attr = weapon.reform[i];
            int attrIdx = keys[attr];
            if (!addReformAttr.ContainsKey(attrIdx))
            {
                addReformAttr[attrIdx] = 0;
            }
            // Several reforms on the same attribute add up their per-mille values before the
            // percentage is applied, so flooring happens once per attribute.
            addReformAttr[attrIdx] += values[i];
        }

        foreach (var pair in addReformAttr)
        {
            // Example: basic attack 200, reforms [0, 0] with forge_p1 = 50 and forge_p2 = 30 give
            // 80 per mille, and floor(200 * 0.08) = 16.
            retAttr[pair.Key] = Mathf.FloorToInt(allAttr[pair.Key] * ((float)pair.Value / 1000.0f));
        }

        return retAttr;
    }

    public Dictionary<int, int> GetWeaponEnchantAttr(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);
        return GetWeaponEnchantAttr(weapon);
    }

    /// <summary>
    /// Sums enchant values by their own attribute type, so two enchants of the same type stack into
    /// one entry.
    /// </summary>
    public Dictionary<int, int> GetWeaponEnchantAttr(WeaponObject weapon)
    {
        Dictionary<int, int> retAttr = new Dictionary<int, int>();

        if (weapon == null)
        {
            return retAttr;
        }

        for (int i = 0; i < weapon.enchant.Count; i++)
        {
            if (!retAttr.ContainsKey(weapon.enchant[i].type))
            {
                retAttr[weapon.enchant[i].type] = 0;
            }
            retAttr[weapon.enchant[i].type] = retAttr[weapon.enchant[i].type] + weapon.enchant[i].value;
        }

        return retAttr;
    }
    #endregion

    #region Method to get the using weapon
    /// <summary>
    /// The five reform level thresholds (const 1 to 5), in slot order.
    /// </summary>
    public int[] GetWeaponReformAllLevel()
    {
        int forge1Lv = ClientData.instance.constDesignTable.GetConstValue(1);
        int forge2Lv = ClientData.instance.constDesignTable.GetConstValue(2);
        int forge3Lv = ClientData.instance.constDesignTable.GetConstValue(3);
        int forge4Lv = ClientData.instance.constDesignTable.GetConstValue(4);
        int forge5Lv = ClientData.instance.constDesignTable.GetConstValue(5);
        
        List<int> container = new List<int>() {forge1Lv, forge2Lv, forge3Lv, forge4Lv, forge5Lv};
        return container.ToArray();
    }
    
    /// <summary>
    /// Counts the reform slots the weapon's level has unlocked: the index of the first threshold
    /// above its level, or 5 if it meets them all. Example: thresholds [10,20,30,40,50] and level
    /// 25 give 2. This assumes the thresholds rise in order.
    /// </summary>
    public int GetCurWeaponCanReformLevel(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);

        int[] container = GetWeaponReformAllLevel();
        for(int i = 0; i < container.Length; i ++)
        {
            if(weapon.lv < container[i])
            {
                return i;
            }
        }
        
        return container.Length;
    }
    
    public int[] GetWeaponEnchantAllLevel()
    {
        int enchant1Lv = ClientData.instance.constDesignTable.GetConstValue(6);
        int enchant2Lv = ClientData.instance.constDesignTable.GetConstValue(7);
        int enchant3Lv = ClientData.instance.constDesignTable.GetConstValue(8);
        
        List<int> container = new List<int>() {enchant1Lv, enchant2Lv, enchant3Lv};
        return container.ToArray();
    }

    /// <summary>
    /// Same rule for the three enchant thresholds: returns the first index whose threshold is above
    /// the weapon level, or 3 if none are.
    /// </summary>
    public int GetCurWeaponCanEnchantLevel(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);
        int enchant1Lv = ClientData.instance.constDesignTable.GetConstValue(6);
        int enchant2Lv = ClientData.instance.constDesignTable.GetConstValue(7);
        int enchant3Lv = ClientData.instance.constDesignTable.GetConstValue(8);
        
        int[] container = GetWeaponEnchantAllLevel();
        for(int i = 0; i < container.Length; i ++)
        {
            if(weapon.lv < container[i])
            {
                return i;
            }
        }
        
        return container.Length;
    }
    
    /// <summary>
    /// The number of reform slots already used on the weapon.
    /// </summary>
    public int GetCurWeaponReformLevel(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);
        return weapon.reform.Count;
    }
    
    /// <summary>
    /// The number of enchant slots already used on the weapon.
    /// </summary>
    public int GetCurWeaponEnchantLevel(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);
        return weapon.enchant.Count;
    }
    #endregion

    #region Method to get the using weapon
    /// <summary>
    /// Bag-only lookup by uuid; equipped weapons are not searched. Returns null when the bag list
    /// itself is null.
    /// </summary>
    public WeaponObject GetWeapon(string uuid)
    {
        System.Predicate<WeaponObject> match = delegate (WeaponObject w) {
            return w.uuid == uuid;
        };

        if (ClientData.instance.UserData.weapons == null)
        {
            return null;
        }

        WeaponObject retWeapon = ClientData.instance.UserData.weapons.Find(match);

        return retWeapon;
    }

    /// <summary>
    /// Searches only the given unit's slot list. It returns null when user data, the equipment map
    /// or that unit's key is missing.
    /// </summary>
    public WeaponObject GetEquipment(string uuid, int unitID)
    {
        System.Predicate<WeaponObject> match = delegate (WeaponObject w) {
            return w.uuid == uuid;
        };
        if (ClientData.instance.UserData == null) 
        { 
            return null; 
        }
        Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;
        if (equipments == null)
        {
            return null;
        }
        string id = unitID.ToString();

        WeaponObject retEquipment = null;
        if (equipments.ContainsKey(id))
        {
            retEquipment = equipments[id].Find(match);
        }
        return retEquipment;
    }
    #endregion

    public WeapenModelName GetWeaponModelName(string uuid, int unitid = -1)
    {
        WeaponObject weapon = unitid <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitid);
        return GetWeaponModelName(weapon);
    }

    /// <summary>
    /// Special-type weapons use SPName for both models, in place of the per-weapon names from the
    /// design table. Missing design data returns an empty WeapenModelName.
    /// </summary>
    public WeapenModelName GetWeaponModelName(WeaponObject weapon)
    {
        WeapenModelName retModelName = new WeapenModelName();
        WeaponDesignData OneWeapon = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);
        if(OneWeapon == null)
        {
            return retModelName;
        }
        WeaponType oneWeaponType = (WeaponType)OneWeapon.type;
        if (oneWeaponType == WeaponType.Special)
        {
            retModelName.mainMoedl = WeapenModelName.SPName;
            retModelName.subModel = WeapenModelName.SPName;
            return retModelName;
        }
        retModelName.mainMoedl = ClientData.instance.weaponDesignTable.GetMainModelName(weapon.id);
        retModelName.subModel = ClientData.instance.weaponDesignTable.GetSubModelName(weapon.id);
        return retModelName;
    }
    #region private function
    /// <summary>
    /// Sorts in place. Seniority returns at once and keeps the incoming order. ID and WeaponType
    /// sort ascending, while Level and Rare sort descending. Pairs with missing design data compare
    /// as equal.
    /// </summary>
    private void SortWeapons(WeaponListSortType type, ref List<WeaponObject> weapons)
    {
        if( type == WeaponListSortType.Seniority)
        {
            return;
        }
        else
        {
            weapons.Sort((WeaponObject w1, WeaponObject w2) =>
            {
                switch(type)
                {
                case WeaponListSortType.ID:
                    return w1.id.CompareTo(w2.id);

                case WeaponListSortType.Level:
                    return w2.lv.CompareTo(w1.lv);

                    case WeaponListSortType.Rare:
                        WeaponDesignData w1data = ClientData.instance.weaponDesignTable.GetWeaponDesignData(w1.id);
                        WeaponDesignData w2data = ClientData.instance.weaponDesignTable.GetWeaponDesignData(w2.id);
                        if( w1data == null || w2data == null )
                        {
                            return 0;
                        }
                        return w2data.rare.CompareTo(w1data.rare);
                    
                    case WeaponListSortType.WeaponType:
                        WeaponDesignData w1Data = ClientData.instance.weaponDesignTable.GetWeaponDesignData(w1.id);
                        WeaponDesignData w2Data = ClientData.instance.weaponDesignTable.GetWeaponDesignData(w2.id);
                        if( w1Data == null || w2Data == null )
                        {
                            return 0;
                        }
                        return w1Data.type.CompareTo(w2Data.type);
                }

                return 0;
            });
        }
    }
    
    /// <summary>
    /// Replaces the cached weapon with the given uuid, or removes it when weapon is null. When
    /// unitid names a unit that has an equipment entry, the work goes straight to that unit's
    /// slots. Otherwise the bag is tried first, then every unit's slots.
    /// </summary>
    private void SetWeapon(WeaponObject weapon, string uuid, int unitid = -1)
    {
        System.Predicate<WeaponObject> match = delegate (WeaponObject w) {
            return w.uuid == uuid;
        };
        WeaponObject removeItem = null;
        Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;
        // This path does not check whether the uuid is actually in that unit's list; SetEquipment
        // simply does nothing when it finds no match.
        if (unitid >= 0 && equipments.ContainsKey(unitid.ToString()))
        {
            SetEquipment(weapon, uuid, unitid);
            return;
        }

        removeItem = ClientData.instance.UserData.weapons.Find(match);
        if (removeItem != null)
        {
            var tmpId = ClientData.instance.UserData.weapons.IndexOf(removeItem);
            if (weapon != null)
            {
                ClientData.instance.UserData.weapons[tmpId] = weapon;
            }
            else
            {
                ClientData.instance.UserData.weapons.RemoveAt(tmpId);
            }
        }
        else
        {
            // tmpId starts as the passed unitid, so a uuid found in neither the bag nor any slot
            // list is passed to SetEquipment only when unitid is not negative.
            int tmpId = unitid;
            foreach (var pair in equipments)
            {
                removeItem = pair.Value.Find(match);

                if (removeItem != null)
                {
                    tmpId = Convert.ToInt32(pair.Key);
                    break;
                }
            }

            if (tmpId >= 0)
            {
                SetEquipment(weapon, uuid, tmpId);
                return;
            }
        }
    }

    /// <summary>
    /// Swaps the slot holding oriUuid for newWeapon in place, keeping its position. If that slot
    /// was the unit's selected weapon, the selection follows to the new uuid. Does nothing when the
    /// unit has no list or no matching slot.
    /// </summary>
    private void SetEquipment(WeaponObject newWeapon, string oriUuid, int unitid)
    {
        System.Predicate<WeaponObject> match = delegate (WeaponObject w) {
            return w.uuid == oriUuid;
        };

        Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;
        string unitidString = unitid.ToString();
        if (!equipments.ContainsKey(unitidString))
        {
            return;
        }
        WeaponObject removeItem = equipments[unitidString].Find(match);
        if (removeItem != null)
        {
            UnitObject unitObj = ClientData.instance.GetUnit(unitid);
            if (removeItem.uuid == unitObj.weapon)
            {
                unitObj.weapon = newWeapon.uuid;
            }
            int tmpId = equipments[unitidString].IndexOf(removeItem);
            ClientData.instance.UserData.equipments[unitidString][tmpId] = newWeapon;
        }
    }

    /// <summary>
    /// Writes into slot idx by position: a missing list is created first. An idx inside the list
    /// replaces that slot, or removes it when weapon is null. Any idx at or past the end appends,
    /// so a slot count of 2 with idx 5 still lands at index 2.
    /// </summary>
    private void SetEquipment(WeaponObject weapon, int unitid, int idx)
    {
        Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;
        string unitidString = unitid.ToString();
        if (!equipments.ContainsKey(unitidString))
        {
            equipments[unitidString] = new List<WeaponObject>();
        }
        if(equipments[unitidString].Count > idx)
        {
            if (weapon != null)
            {
                // The unit's selection is moved to the incoming weapon only if the slot being
                // overwritten was the selected one.
                WeaponObject oriData = ClientData.instance.UserData.equipments[unitidString][idx];
                UnitObject unitObj = ClientData.instance.GetUnit(unitid);
                if(oriData.uuid == unitObj.weapon)
                {
                    unitObj.weapon = weapon.uuid;
                }
                ClientData.instance.UserData.equipments[unitidString][idx] = weapon;
            }
            else
            {
                ClientData.instance.UserData.equipments[unitidString].RemoveAt(idx);
            }
        }
        else
        {
            ClientData.instance.UserData.equipments[unitidString].Add(weapon);
        }
    }
    
    /// <summary>
    /// Applies a server cost payload as new absolute amounts through SetAnyNum, not as deductions.
    /// The keys "item" and "skill" hold arrays of id/num objects. Every other key is one number
    /// stored under id 0. Example: {"gem": 90, "item": [{"id": 3, "num": 2}]} sets gem to 90 and
    /// item 3 to 2.
    /// </summary>
    private void SetCostValue(string json)
    {
        Dictionary<string, JsonData> data = JsonMapper.ToObject<Dictionary<string, JsonData>>(json);
        foreach (var pair in data)
        {
            if (pair.Key == "item" || pair.Key == "skill")
            {
                List<ObjectContainer> containers = JsonMapper.ToObject<List<ObjectContainer>>(pair.Value.ToJson());
                for (var i = 0; i < containers.Count; i++)
                {
                    ClientData.instance.SetAnyNum(pair.Key, containers[i].id, containers[i].num);
                }
            }
            else
            {
                ClientData.instance.SetAnyNum(pair.Key, 0, Convert.ToInt32(pair.Value.ToString()));
            }
        }
    }
    #endregion

    #region Whole function with reformWeapon / EnchantWeapon
    /// <summary>
    /// Reforms slot reformIdx of a weapon, using attribute index attrIdx. The local checks run in
    /// this order: weapon exists, attribute index is valid, slot and level allow it, a forge cost
    /// is defined, and the cost is affordable. Each failure ends the coroutine with its own code.
    /// On success the weapon's reform list takes the server's slot and attribute, and costs are
    /// written back.
    /// </summary>
    public IEnumerator ReformWeaponRequest(WeaponResponseObject wro, string uuid, int reformIdx, int attrIdx, int unitID = -1)
    {
        WeaponObject weapon = unitID <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitID);
        if (weapon == null)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_DATA_ERROR);
            yield break;
        }

        // An index past the next free slot is pulled back to it. Example: with 2 reforms, a
        // request for slot 4 becomes slot 2.
        int lastIdx = weapon.reform.Count == 0 ? 0 : weapon.reform.Count;
        if (reformIdx > lastIdx)
        {
            reformIdx = lastIdx;
        }

        List<int> idxToBasicAttrList = ClientData.instance.weaponDesignTable.GetIdxToBasicAttrList(weapon.id);
        if (attrIdx >= idxToBasicAttrList.Count)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_DATA_IDX_ERROR);
            yield break;
        }

        if (!CheckWeaponCanReform(weapon, reformIdx))
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_LEVEL_NOT_ENOUGH_ERROR);
            yield break;
        }

        int costID = ClientData.instance.weaponDesignTable.GetForgeCost(weapon.id, reformIdx);
        if (costID <= 0)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_DESIGN_DATA_ERROR);
            yield break;
        }

        var mainCostDataList = ClientData.instance.weaponCostDesignTable.GetMainCostData(costID);
        var subCostDataList = ClientData.instance.weaponCostDesignTable.GetSubCostData(costID);
        // The main cost must be fully affordable. Failing that, the sub cost scaled by the main
        // shortfall must be.
        bool canCost = CheckWeaponCostEnough(mainCostDataList);
        if (!canCost)
        {
            var subRealCostDataList = GetHandledSubCostData(mainCostDataList, subCostDataList);
            canCost = CheckWeaponCostEnough(subRealCostDataList);
        }
        if (!canCost)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_COST_NOT_ENOUGH_ERROR);
            yield break;
        }

        var param = new Dictionary<string, object>();
        param.Add("weaponUID", uuid);
        param.Add("reformIdx", reformIdx);
        param.Add("attrIdx", attrIdx);
        param.Add("unitID", unitID);
        ServerResponseObject sro = new ServerResponseObject();
        // RESTCall is pumped by hand and each step is re-yielded, so the caller's coroutine runner
        // drives the request. sro is read only after the enumerator finishes.
        IEnumerator call = ServerUtil.RESTCall("ReformWeapon", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);
            // The server echoes the slot and attribute it applied as a two-element array
            // [reformIdx, attrIdx]. These values, not the requested ones, update the cache.
            var idxArrary = JsonMapper.ToObject<int[]>(jsonData["idx"].ToJson());
            int serverReformIdx = idxArrary[0];
            int serverAttrIdx = idxArrary[1];
            SetCostValue(jsonData["cost"].ToJson());
            if (weapon.reform.Count > serverReformIdx)
            {
                weapon.reform[serverReformIdx] = serverAttrIdx;
            }
            else
            {
                weapon.reform.Add(serverAttrIdx);
            }
            // The weapon object was already changed in place; this call also swaps it into the bag
            // or slot entry that holds its uuid.
            SetWeapon(weapon, uuid, unitID);
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK, serverAttrIdx);
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }

    /// <summary>
    /// Enchants slot enchantIdx. The flow matches reform, except the cost id comes from the
    /// weapon's replace_cost, and a level failure reports RESPONSE_CODE_DATA_IDX_ERROR. On success
    /// the caller receives both the new enchant and the one it replaced.
    /// </summary>
    public IEnumerator EnchantWeaponRequest(WeaponResponseObject wro, string uuid, int enchantIdx, int unitID = -1)
    {
        WeaponObject weapon = unitID <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitID);
        if (weapon == null)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_DATA_ERROR);
            yield break;
        }

        int lastIdx = weapon.enchant.Count <= 0 ? 0 : weapon.enchant.Count;
        if (enchantIdx > lastIdx)
        {
            enchantIdx = lastIdx;
        }

        if (!CheckWeaponCanEnchant(weapon, enchantIdx))
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_DATA_IDX_ERROR);
            yield break;
        }

        WeaponDesignData weaponData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);
        if (weaponData == null)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_DESIGN_DATA_ERROR);
            yield break;
        }
        if (weaponData.replace_cost <= 0)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_DESIGN_DATA_ERROR);
            yield break;
        }

        var mainCostDataList = ClientData.instance.weaponCostDesignTable.GetMainCostData(weaponData.replace_cost);
        var subCostDataList = ClientData.instance.weaponCostDesignTable.GetSubCostData(weaponData.replace_cost);
        bool canCost = CheckWeaponCostEnough(mainCostDataList);
        if (!canCost)
        {
            var subRealCostDataList = GetHandledSubCostData(mainCostDataList, subCostDataList);
            canCost = CheckWeaponCostEnough(subRealCostDataList);
        }
        if (!canCost)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_COST_NOT_ENOUGH_ERROR);
            yield break;
        }

        var param = new Dictionary<string, object>();
        param.Add("weaponUID", uuid);
        param.Add("enchantIdx", enchantIdx);
        param.Add("unitID", unitID);
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("EnchantWeapon", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);
            int serverEnchantIdx = Convert.ToInt32(jsonData["idx"].ToString());
            EnchantData eData = JsonMapper.ToObject<EnchantData>(jsonData["enchant"].ToJson());
            // Stays a freshly constructed EnchantData when the server appends a new slot, so the
            // caller always receives a non-null previous value.
            EnchantData oldEDate = new EnchantData();
            SetCostValue(jsonData["cost"].ToJson());
            if (weapon.enchant.Count <= serverEnchantIdx)
            {
                weapon.enchant.Add(eData);
            }
            else
            {
                oldEDate = weapon.enchant[serverEnchantIdx];
                weapon.enchant[serverEnchantIdx] = eData;
            }
            SetWeapon(weapon, uuid, unitID);
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK, eData, oldEDate);
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }

    /// <summary>
    /// Sells several bag weapons in one server call. Every uuid is checked before the call: the
    /// first one that is missing from the bag or locked aborts the whole sale, and its uuid is
    /// reported.
    /// </summary>
    public IEnumerator SellWeaponRequest(WeaponResponseObject wro, List<string> uuidList)
    {
        for (int i = 0; i < uuidList.Count; i ++)
        {
            var uuid = uuidList[i];
            WeaponObject weapon = GetWeapon(uuid);
            if (weapon == null)
            {
                wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_DATA_ERROR, uuid);
                yield break;
            }

            if (weapon.locked)
            {
                wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_SELL_WEAPON_ERROR, uuid);
                yield break;
            }
        }

        var param = new Dictionary<string, object>();
        param.Add("uuidList", uuidList);
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("SellWeapon", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (!sro.IsFailed)
        {
            var jsonData = JsonMapper.ToObject<Dictionary<string, JsonData>>(sro.Result);
            var money = jsonData.ContainsKey("price") ? Convert.ToInt32(jsonData["price"].ToString()) : 0;
            // Only the uuids the server confirms as deleted are removed from the cache, so a
            // partly failed sale keeps the rest.
            List<string> deleteUIDs = JsonMapper.ToObject<List<string>>(jsonData["deleteUID"].ToJson());
            for(var i = 0; i < deleteUIDs.Count; i++)
            {
                var uuid = deleteUIDs[i];
                SetWeapon(null, uuid);
            }
            var errorCode = Convert.ToInt32(jsonData["error"].ToString());
            var wrongUID = jsonData["wrongUID"].ToString();
            string rewardMsg = string.Empty;
            // Each reward entry maps a type to [id, new total]. The message shows the gain as the
            // new total minus the amount held before it is overwritten. Example: item [7, 12] with
            // 10 held shows x2.
            Dictionary<string, int[]> reward = JsonMapper.ToObject<Dictionary<string, int[]>>(jsonData["reward"].ToJson());
            foreach (var data in reward)
            {
                string receiveObjName = string.Empty;
                if( data.Key == "item" || data.Key == "skill" )
                {
                    receiveObjName = ClientData.GetCaptionKeyByType(data.Key) + "_" + data.Value[0];
                }
                else
                {
                    receiveObjName = ClientData.GetCaptionKeyByType(data.Key);
                }

                // The first entry is preceded by a single space and later entries by ", ", giving
                // for example " A x2, B x5".
                if(rewardMsg == string.Empty)
                {
                    rewardMsg += " ";
                }
                else
                {
                    rewardMsg += ", ";
                }

                rewardMsg += Caption.Get(receiveObjName) + "x" + (data.Value[1] - ClientData.instance.GetAnyNum(data.Key, data.Value[0])).ToString();
                ClientData.instance.SetAnyNum(data.Key, data.Value[0], data.Value[1]);
            }
            // A non-zero server error still arrives through a successful call: the cache updates
            // above are kept, and the caller gets the code together with the offending uuid.
            if(errorCode == 0)
            {
                wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK, money);
                BaseLobbyMode.instance.OpenMsg(Caption.Get("WeaponDismissTitle"), string.Format(Caption.Get("KarmaBuySuccess"), rewardMsg));
            }
            else
            {
                wro.Done(errorCode, wrongUID);
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), errorCode.ToString());
            }
        }
        else
        {
            wro.Done(sro.Result);
        }
    }

    /// <summary>
    /// Equips a bag weapon into a unit slot, then makes it the unit's selected weapon through a
    /// second server call. The slot index is clamped to the next free slot, and it must stay below
    /// the slot limit in const 12.
    /// </summary>
    public IEnumerator EquipWeaponRequest(WeaponResponseObject wro, string uuid, int unitID, int slotIdx)
    {
        WeaponObject weapon = GetWeapon(uuid);
        if (weapon == null)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_DATA_ERROR);
            yield break;
        }

        if (!CheckUnitCanEquipWeapon(unitID, uuid))
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_EQUIP_WEAPON_TYPE_ERROR);
            yield break;
        }

        int equipmentsNum = !ClientData.instance.UserData.equipments.ContainsKey(unitID.ToString()) ? 0 : ClientData.instance.UserData.equipments[unitID.ToString()].Count;
        if(slotIdx > equipmentsNum)
        {
            slotIdx = equipmentsNum;
        }

        int equipSlotsLimit = ClientData.instance.constDesignTable.GetConstValue(12);
        if (slotIdx >= equipSlotsLimit)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_EQUIP_WEAPON_TYPE_ERROR);
            yield break;
        }

        var param = new Dictionary<string, object>();
        param.Add("weaponUID", uuid);
        param.Add("unitID", unitID);
        param.Add("slotIdx", slotIdx);
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("EquipWeapon", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (!sro.IsFailed)
        {
            // The weapon is fetched again after the call, before SetWeapon removes it from the
            // bag; reversing these two lines would leave weapon null.
            weapon = GetWeapon(uuid);
            SetWeapon(null, uuid);
            List<WeaponObject> unitSlots = GetUnitEquipments(unitID);
            // Whatever occupied the target slot goes back to the bag before SetEquipment
            // overwrites that slot.
            if (slotIdx < unitSlots.Count && unitSlots[slotIdx] != null)
            {
                ClientData.instance.UserData.weapons.Add(unitSlots[slotIdx]);
            }
            SetEquipment(weapon, unitID, slotIdx);
            WeaponResponseObject wro1 = new WeaponResponseObject();
            // Selection reuses UnitSelectEqeupmentRequest, which needs the weapon already in the
            // unit's list, so it must run after SetEquipment.
            IEnumerator selectCall = UnitSelectEqeupmentRequest(wro1, uuid, unitID);
            while (selectCall.MoveNext())
            {
                yield return selectCall.Current;
            }
            // The inner coroutine has already finished here, so this loop only waits in case wro1
            // has not been marked done yet.
            while(!wro1.IsDone)
            {
                yield return null;
            }
            if(wro1.ErrorCode == 0)
            {
                wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK, uuid, unitID);
            }
            else
            {
                wro.Done(wro1.ErrorCode);
            }
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }

    /// <summary>
    /// Clears every reform on a weapon at the cost set in const 13, using the same
    /// main-then-scaled-sub affordability rule. A weapon with no reforms is rejected before any
    /// cost check.
    /// </summary>
    public IEnumerator ResetReformRequest(WeaponResponseObject wro, string uuid, int unitID = -1)
    {
        WeaponObject weapon = unitID <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitID);
        if (weapon == null)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_DATA_ERROR);
            yield break;
        }

        if (weapon.reform.Count == 0)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_RESET_REFORM_ZERO_ERROR);
            yield break;
        }

        int costID = ClientData.instance.constDesignTable.GetConstValue(13);
        if (costID <= 0)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_DESIGN_DATA_ERROR);
            yield break;
        }

        var mainCostDataList = ClientData.instance.weaponCostDesignTable.GetMainCostData(costID);
        var subCostDataList = ClientData.instance.weaponCostDesignTable.GetSubCostData(costID);
        bool canCost = CheckWeaponCostEnough(mainCostDataList);
        if (!canCost)
        {
            var subRealCostDataList = GetHandledSubCostData(mainCostDataList, subCostDataList);
            canCost = CheckWeaponCostEnough(subRealCostDataList);
        }
        if (!canCost)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_COST_NOT_ENOUGH_ERROR);
            yield break;
        }

        var param = new Dictionary<string, object>();
        param.Add("weaponUID", uuid);
        param.Add("unitID", unitID);
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("ResetReform", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);
            var serUuid = jsonData["uid"].ToString();
            SetCostValue(jsonData["cost"].ToJson());
            // The weapon is looked up again with the uuid the server returned, so the cleared list
            // belongs to the server's weapon. This lookup must succeed, since its reform list is
            // cleared next without a null check.
            weapon = unitID <= -1 ? GetWeapon(serUuid) : GetEquipment(serUuid, unitID);
            weapon.reform.Clear();
            if(unitID > -1)
            {
                SetEquipment(weapon, serUuid, unitID);
            }
            else
            {
                SetWeapon(weapon, serUuid);
            }

            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK, uuid, unitID);
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }

    /// <summary>
    /// Buys extra bag slots for the gem price in const 11, checked locally against the current gem
    /// count. The server returns the new slot total and the remaining gems; both are stored as
    /// absolute values.
    /// </summary>
    public IEnumerator ExpandSlotsRequest(WeaponResponseObject wro)
    {
        int amount = ClientData.instance.constDesignTable.GetConstValue(11);
        if (amount <= 0)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_DESIGN_DATA_ERROR);
            yield break;
        }
        if (ClientData.instance.UserData.gem < amount)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_COST_NOT_ENOUGH_ERROR);
            yield break;
        }

        var param = new Dictionary<string, object>();
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("ExpandSlots", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }
        if (!sro.IsFailed)
        {
            JsonData jsonData = JsonMapper.ToObject(sro.Result);
            int serverSlots = Convert.ToInt32(jsonData["slot"].ToString());
            int gem = Convert.ToInt32(jsonData["gem"].ToString());
            ClientData.instance.SetAnyNum("gem", 0, gem);
            ClientData.instance.UserData.weaponSlotsLimit = serverSlots;
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK);
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }

    /// <summary>
    /// Marks an equipped weapon as the unit's active one. The uuid must already be in that unit's
    /// slot list. The unit's weapon field changes only after the server accepts.
    /// </summary>
    public IEnumerator UnitSelectEqeupmentRequest(WeaponResponseObject wro, string uuid, int unitID)
    {
        if (!ClientData.instance.UserData.equipments.ContainsKey(unitID.ToString()))
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_EQUIPMENT_NOT_FOUND_ERROR);
            yield break;
        }

        WeaponObject weapon = ClientData.instance.UserData.equipments[unitID.ToString()].Find((w)=>{return w.uuid == uuid;});
        if (weapon == null)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_EQUIPMENT_NOT_FOUND_ERROR);
            yield break;
        }
        
        var param = new Dictionary<string, object>();
        param.Add("weaponUID", uuid);
        param.Add("unitID", unitID);
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("SelectWeapon", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (!sro.IsFailed)
        {
            ClientData.instance.GetUnit(unitID).weapon = uuid;
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK);
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }

    /// <summary>
    /// Sends the revert flag to the server with no local checks beyond the weapon existing. When
    /// the response includes both idx and enchant, that slot is overwritten, or appended when idx
    /// is past the end. Without them the weapon is written back unchanged.
    /// </summary>
    public IEnumerator RevertEnchant(WeaponResponseObject wro, string uuid, bool revert, int unitID = -1)
    {
        WeaponObject weapon = unitID <= -1 ? GetWeapon(uuid) : GetEquipment(uuid, unitID);
        if (weapon == null)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_DATA_ERROR);
            yield break;
        }

        var param = new Dictionary<string, object>();
        param.Add("weaponUID", uuid);
        param.Add("unitID", unitID);
        param.Add("revert", revert);
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("RevertEnchant", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }
        if (!sro.IsFailed)
        {
            Dictionary<string, JsonData> jsonData = JsonMapper.ToObject<Dictionary<string, JsonData>>(sro.Result);
            if (jsonData.ContainsKey("idx") && jsonData.ContainsKey("enchant"))
            {
                int serverEnchantIdx = Convert.ToInt32(jsonData["idx"].ToString());
                EnchantData eData = JsonMapper.ToObject<EnchantData>(jsonData["enchant"].ToJson());
                if (weapon.enchant.Count <= serverEnchantIdx)
                {
                    weapon.enchant.Add(eData);
                }
                else
                {
                    weapon.enchant[serverEnchantIdx] = eData;
                }
            }
            SetWeapon(weapon, uuid, unitID);
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK);
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }
    /// <summary>
    /// Sets the lock flag on one bag weapon. Asking for the state it already has is reported as an
    /// error and makes no server call.
    /// </summary>
    public IEnumerator LockWeapon(WeaponResponseObject wro, string uuid, bool dolock)
    {
        WeaponObject weapon = GetWeapon(uuid);
        if( weapon== null )
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_DATA_ERROR);
            yield break;
        }
        if (weapon.locked == dolock)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_WEAPON_LOCKSTATUS_ERROR);
            yield break;
        }
        var param = new Dictionary<string, object>();
        param.Add("weaponUID", uuid);
        param.Add("lock", dolock);
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("LockWeapon", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }
        if( !sro.IsFailed )
        {
            weapon.locked = dolock;
            SetWeapon(weapon, uuid);
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK);
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }
    /// <summary>
    /// Bulk version that sends only weapons whose lock state differs, so a list with nothing to
    /// change ends as OK with no server call. Every uuid is expected to be in the bag, because
    /// GetWeapon's result is used without a null check.
    /// </summary>
    public IEnumerator LockWeapons(WeaponResponseObject wro, List<string> uuids, bool dolock)
    {
        var tmpUuids = new List<string>();
        for( int i = 0; i < uuids.Count; i ++ )
        {
            var uuid = uuids[i];
            WeaponObject weapon = GetWeapon(uuid);

            if (weapon.locked != dolock)
            {
                tmpUuids.Add(uuid);
            }
        }
        // The filtered list replaces the parameter so the request and the cache update below cover
        // only weapons that actually change.
        uuids = tmpUuids;

        if (uuids.Count < 1)
        {
            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK);
            yield break;
        }

        var param = new Dictionary<string, object>();
        param.Add("weaponUIDs", uuids);
        param.Add("lock", dolock);
        ServerResponseObject sro = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("LockWeapons", param, sro);
        while (call.MoveNext())
        {
            yield return call.Current;
        }
        if (!sro.IsFailed)
        {
            for (int i = 0; i < uuids.Count; i++)
            {
                var uuid = uuids[i];
                WeaponObject weapon = GetWeapon(uuid);
                weapon.locked = dolock;
                SetWeapon(weapon, uuid);
            }

            wro.Done((int)WeaponResponseObject.WeaponResponseObjectCode.RESPONSE_CODE_OK);
        }
        else
        {
            string errorCode = sro.Result;
            wro.Done(errorCode);
        }
    }
    #endregion
}
