using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using Xunit;

// The weapon lists the backpack and the sell page show (BackpackPage, SelectWeaponListPage), through
// ClientData.instance.weaponSystem: filtered by tab (design label), rarity, type and level cap, and
// sorted by the key the sort page names.
public class WeaponSystemTests
{
	// Design rows: id 1 shield-tab type 11 rarity 1, id 2 shield-tab type 13 rarity 3, id 3 one-hand tab
	// type 21 rarity 2, id 4 shield-tab type 12 rarity 2. Growth exp_1 caps at level 5 (no exp needed).
	const string Design = "[{\"id\":1,\"label\":1,\"type\":11,\"rare\":1,\"growup_type\":\"exp_1\"},"
		+ "{\"id\":2,\"label\":1,\"type\":13,\"rare\":3,\"growup_type\":\"exp_1\"},"
		+ "{\"id\":3,\"label\":2,\"type\":21,\"rare\":2,\"growup_type\":\"exp_1\"},"
		+ "{\"id\":4,\"label\":1,\"type\":12,\"rare\":2,\"growup_type\":\"exp_1\"}]";
	const string LvUp = "[{\"lv\":1,\"exp_1\":10},{\"lv\":2,\"exp_1\":15},{\"lv\":3,\"exp_1\":20},{\"lv\":4,\"exp_1\":25},{\"lv\":5,\"exp_1\":0}]";

	// Acquired in this order: a, b (at its level cap), c, d, e (locked); f is equipped by unit 2001.
	const string User = "{\"weapons\":["
		+ "{\"uuid\":\"a\",\"id\":4,\"lv\":2},{\"uuid\":\"b\",\"id\":1,\"lv\":5},{\"uuid\":\"c\",\"id\":2,\"lv\":1},"
		+ "{\"uuid\":\"d\",\"id\":3,\"lv\":4},{\"uuid\":\"e\",\"id\":1,\"lv\":3,\"locked\":true}],"
		+ "\"equipments\":{\"2001\":[{\"uuid\":\"f\",\"id\":2,\"lv\":4}]}}";

	static readonly List<int> AllRares = new List<int> { 1, 2, 3 };
	static readonly List<int> ShieldTypes = new List<int> { 11, 12, 13 };

	static void WithWeapons(Action test)
	{
		UserDataObject savedUser = ClientData.instance.UserData;
		WeaponDesignTable savedDesign = ClientData.instance.weaponDesignTable;
		WeaponLvUpDesignTable savedLvUp = ClientData.instance.weaponLvUpDesignTable;
		try
		{
			ClientData.instance.weaponDesignTable = WeaponDesignTable.ParseDesignData(Design);
			ClientData.instance.weaponLvUpDesignTable = WeaponLvUpDesignTable.ParseDesignData(LvUp);
			ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(User);
			test();
		}
		finally
		{
			ClientData.instance.UserData = savedUser;
			ClientData.instance.weaponDesignTable = savedDesign;
			ClientData.instance.weaponLvUpDesignTable = savedLvUp;
		}
	}

	// As BackpackPage.SortWeapon asks for the unequipped list: the sort key's name parsed to the type.
	static string[] Backpack(WeaponLabel tab, List<int> rares, List<int> types, bool hideMaxLv, string sortingKey)
	{
		WeaponListSortType sort = (WeaponListSortType)Enum.Parse(typeof(WeaponListSortType), sortingKey);
		return ClientData.instance.weaponSystem.GetWeaponsByFilter(tab, rares, types, hideMaxLv, sort).Select(w => w.uuid).ToArray();
	}

	[Fact]
	public void TheBackpackListIsFilteredByTabRarityTypeAndLevelCapAndSortedByTheChosenKey()
	{
		WithWeapons(() =>
		{
			// Shield tab, weapons at their level cap hidden: b is left out, d is on another tab.
			Assert.Equal(new[] { "a", "c", "e" }, Backpack(WeaponLabel.WithShield, AllRares, ShieldTypes, true, "Seniority"));
			Assert.Equal(new[] { "c", "a", "e" }, Backpack(WeaponLabel.WithShield, AllRares, ShieldTypes, true, "Rare"));
			Assert.Equal(new[] { "e", "a", "c" }, Backpack(WeaponLabel.WithShield, AllRares, ShieldTypes, true, "Level"));
			Assert.Equal(new[] { "e", "c", "a" }, Backpack(WeaponLabel.WithShield, AllRares, ShieldTypes, true, "ID"));
			Assert.Equal(new[] { "e", "a", "c" }, Backpack(WeaponLabel.WithShield, AllRares, ShieldTypes, true, "WeaponType"));

			// The cap shown again; rarity and type filters; another tab; All filters no tab.
			Assert.Equal(new[] { "a", "b", "c", "e" }, Backpack(WeaponLabel.WithShield, AllRares, ShieldTypes, false, "Seniority"));
			Assert.Equal(new[] { "a" }, Backpack(WeaponLabel.WithShield, new List<int> { 2 }, ShieldTypes, true, "Seniority"));
			Assert.Equal(new[] { "a", "e" }, Backpack(WeaponLabel.WithShield, AllRares, new List<int> { 11, 12 }, true, "Seniority"));
			Assert.Equal(new[] { "d" }, Backpack(WeaponLabel.OneHand, AllRares, new List<int> { 21 }, true, "Seniority"));
			Assert.Equal(new[] { "a", "c", "d", "e" }, Backpack(WeaponLabel.All, AllRares, new List<int> { 11, 12, 13, 21 }, true, "Seniority"));
		});
	}

	[Fact]
	public void EquippedWeaponsListApartAndTheSellListLeavesOutLockedAndEquippedOnes()
	{
		WithWeapons(() =>
		{
			WeaponSystem ws = ClientData.instance.weaponSystem;

			// The backpack's "equipped" switch lists what units hold, by the same filters.
			Assert.Equal(new[] { "f" }, ws.GetEquipmentsByFilter(WeaponLabel.WithShield, AllRares, ShieldTypes, true, WeaponListSortType.Rare).Select(w => w.uuid));
			Assert.Empty(ws.GetEquipmentsByFilter(WeaponLabel.OneHand, AllRares, ShieldTypes, true, WeaponListSortType.Rare));

			// The sell page (SelectWeaponListPage) offers unlocked, unequipped weapons of any tab.
			Assert.Equal(new[] { "b", "d", "a", "c" },
				ws.GetCanSellWeaponListFilter(AllRares, new List<int> { 11, 12, 13, 21 }, false, WeaponListSortType.Level).Select(w => w.uuid));
			Assert.Equal(new[] { "a", "c", "d" },
				ws.GetCanSellWeaponListFilter(AllRares, new List<int> { 11, 12, 13, 21 }, true, WeaponListSortType.Seniority).Select(w => w.uuid));
		});
	}
}
