using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using LitJson;
using UnityEngine;
using Xunit;
using static HostSteps;

// The weapon jobs through WeaponSystem as the pages call it, against the game server
// stand-in: the client's own checks, the call, and the local patch of UserData agreeing with the
// server's record. The player is the seeded 20001 (Data/Players.json) with the shipped tables.
public class WeaponJobTests : IDisposable
{
	readonly GameServer.Server server;
	readonly Dictionary<string, string> savedConfig = SystemConfig.instance.global;

	public WeaponJobTests()
	{
		EngineHost.Reset();
		EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "weaponjob-" + Guid.NewGuid().ToString("N"));
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		// This test's own copy of the player: what it owns to pay with is fixed here.
		JsonObject seeded = server.Players.Get("20001").userData;
		seeded["gold"] = 5000;
		seeded["gem"] = 10;
		seeded["items"] = new JsonArray();
		SystemConfig.instance.global = new Dictionary<string, string> {
			{ "isLocalStaticData", "true" }, { "isUseAssetBundle", "false" },
			{ "game_server_protocol", "http" }, { "game_server_address", "127.0.0.1" }, { "game_server_port", port.ToString() } };
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadInitMode());
		Assert.True(EngineHost.RunUntil(() => AssetManager.GetInstance().DoneLoading(), 100));
		ClientData.instance.SetupMasterData();
		ClientData.instance.SetupConfig();

		Run(ServerUtil.LoginProcessing("20001", new ServerResponseObject()));
		ServerResponseObject sro = new ServerResponseObject();
		Run(ServerUtil.RESTCall("GetUserData", new Dictionary<string, object>(), sro));
		Assert.False(sro.IsFailed);
		ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(sro.Result);
	}

	public void Dispose()
	{
		server.Stop();
		SystemConfig.instance.global = savedConfig;
	}

	static WeaponSystem Weapons { get { return ClientData.instance.weaponSystem; } }

	static void Run(IEnumerator call)
	{
		bool done = false;
		CoroutineHub.GetInstance().StartCoroutine(Step(call, () => done = true));
		Assert.True(EngineHost.RunUntil(() => done, 300));
	}

	static IEnumerator Step(IEnumerator e, Action onDone)
	{
		while (e.MoveNext()) yield return e.Current;
		onDone();
	}

	WeaponResponseObject Request(Func<WeaponResponseObject, IEnumerator> request)
	{
		WeaponResponseObject wro = new WeaponResponseObject();
		Run(request(wro));
		Assert.True(wro.IsDone);
		return wro;
	}

	JsonObject ServerWeapon(string uuid)
	{
		JsonObject data = server.Players.Get("20001").userData;
		foreach (JsonNode w in (JsonArray)data["weapons"]) if ((string)w["uuid"] == uuid) return (JsonObject)w;
		foreach (KeyValuePair<string, JsonNode> kv in (JsonObject)data["equipments"])
			foreach (JsonNode w in (JsonArray)kv.Value) if ((string)w["uuid"] == uuid) return (JsonObject)w;
		return null;
	}

	static List<string> Uuids(List<WeaponObject> list)
	{
		return list.ConvertAll(w => w.uuid);
	}

	[Fact]
	public void BrowseListsEachTabByTheLabelOfItsTypesAndTheFiltersOfferTheTabsTypes()
	{
		// BackpackPage's tabs: the tab's label against the shipped design rows.
		Assert.Equal(new[] { "w20001a", "w20001b" }, Uuids(Weapons.GetWeaponsByFilter(WeaponLabel.WithShield)));
		Assert.Equal(new[] { "w20001c", "w20001d" }, Uuids(Weapons.GetWeaponsByFilter(WeaponLabel.OneHand)));
		Assert.Equal(new[] { "w20001e" }, Uuids(Weapons.GetWeaponsByFilter(WeaponLabel.Hands)));
		Assert.Equal(new[] { "w20001f", "w20001g" }, Uuids(Weapons.GetWeaponsByFilter(WeaponLabel.Shoot)));
		Assert.Equal(new[] { "w20001h" }, Uuids(Weapons.GetWeaponsByFilter(WeaponLabel.Special)));
		Assert.Equal(new[] { "w20001z" }, Uuids(Weapons.GetEquipmentsByFilter(WeaponLabel.OneHand)));
		Assert.Equal(8, Weapons.GetWeaponCount());

		// BackpackPage.FilterWeapon offers the WeaponType values whose tens digit is the tab, and
		// the backpack's default filter (all rarities, every WeaponType) hides no weapon.
		List<int> allTypes = new List<int>((int[])Enum.GetValues(typeof(WeaponType)));
		List<int> rares = new List<int> { 1, 2, 3, 4, 5 };
		foreach (WeaponLabel tab in new[] { WeaponLabel.WithShield, WeaponLabel.OneHand, WeaponLabel.Hands, WeaponLabel.Shoot, WeaponLabel.Special })
			Assert.Equal(Uuids(Weapons.GetWeaponsByFilter(tab)), Uuids(Weapons.GetWeaponsByFilter(tab, rares, allTypes.FindAll(t => t / 10 == (int)tab), false)));
		Assert.Equal(8, Weapons.GetWeaponsByFilter(WeaponLabel.All, rares, allTypes, false).Count);
		foreach (WeaponDesignData row in new[] { 1, 3, 4, 6, 12 }.Select(id => ClientData.instance.weaponDesignTable.GetWeaponDesignData(id)))
			Assert.Equal(row.label, row.type / 10);
	}

	[Fact]
	public void EquipMovesTheWeaponToTheUnitsNextSlotAndSelectsItAWrongTypeIsRefusedFirst()
	{
		// Unit 0 holds w20001z in slot 0 of 2 (constant 12); a one-hand sword goes to slot 1.
		WeaponResponseObject wro = Request(r => Weapons.EquipWeaponRequest(r, "w20001c", 0, int.MaxValue));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.Null(Weapons.GetWeapon("w20001c"));
		Assert.Equal(new[] { "w20001z", "w20001c" }, Uuids(Weapons.GetUnitEquipments(0)));
		Assert.Equal("w20001c", ClientData.instance.GetUnit(0).weapon);
		Assert.Equal(0, Weapons.GetUnitIDByEquipment("w20001c"));
		JsonObject unit = (JsonObject)((JsonArray)server.Players.Get("20001").userData["units"])[0];
		Assert.Equal("w20001c", (string)unit["weapon"]);
		Assert.Equal(2, ((JsonArray)server.Players.Get("20001").userData["equipments"]["0"]).Count);

		// A bow is not among unit 0's weapon types: refused before any call, with the game's text.
		wro = Request(r => Weapons.EquipWeaponRequest(r, "w20001f", 0, 0));
		Assert.Equal(WeaponErrorCode.UnitCantEquip, wro.ErrorCode);
		Assert.Equal(Caption.Get("UnitCantEquip"), wro.ToMessage);
		Assert.NotNull(Weapons.GetWeapon("w20001f"));
		// The special weapon is for the listed units only (the avatars 0 and 1000).
		Assert.True(Weapons.CheckUnitCanEquipWeapon(0, 12));
		Assert.False(Weapons.CheckUnitCanEquipWeapon(2001, 12));
		// Choosing a weapon the unit does not hold.
		wro = Request(r => Weapons.UnitSelectEqeupmentRequest(r, "w20001a", 0));
		Assert.Equal(WeaponErrorCode.UnitDontHaveEquipment, wro.ErrorCode);
	}

	[Fact]
	public void ReformFillsTheNextSlotAndPaysTheCostResetClearsItOrSaysItIsNotNeeded()
	{
		// w20001a is level 12: slots 0 and 1 are open (constants 1, 2 = 5, 10), slot 2 is not.
		WeaponResponseObject wro = Request(r => Weapons.ReformWeaponRequest(r, "w20001a", 0, 1));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.Equal(new[] { 1 }, Weapons.GetWeapon("w20001a").reform.ToArray());
		Assert.Equal(4500, ClientData.instance.UserData.gold);
		Assert.Equal(4500, (int)server.Players.Get("20001").userData["gold"]);
		Assert.Single(Weapons.GetWeaponForgeAttr("w20001a"));

		// Slot 1 costs item 3, which the player lacks: paid in gems (5 of 10) instead.
		wro = Request(r => Weapons.ReformWeaponRequest(r, "w20001a", 1, 2));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.Equal(5, ClientData.instance.UserData.gem);
		wro = Request(r => Weapons.ReformWeaponRequest(r, "w20001a", 2, 0));
		Assert.Equal(WeaponErrorCode.CantReformWeapon, wro.ErrorCode);
		Assert.Equal(new[] { 1, 2 }, Weapons.GetWeapon("w20001a").reform.ToArray());
		Assert.Equal("[1,2]", ServerWeapon("w20001a")["reform"].ToJsonString());

		// Reset (constant 13: 1000 gold and two of item 3, else 20 gems for the items) is more than
		// the player has; a weapon with no reform needs none.
		wro = Request(r => Weapons.ResetReformRequest(r, "w20001a"));
		Assert.Equal(WeaponErrorCode.CostNotEnough, wro.ErrorCode);
		Assert.Equal(Caption.Get("CostNotEnough"), wro.ToMessage);
		wro = Request(r => Weapons.ResetReformRequest(r, "w20001b"));
		Assert.Equal(WeaponErrorCode.NotNeedResetReform, wro.ErrorCode);

		// With the items the reset goes through and both sides are empty again.
		ClientData.instance.SetAnyNum("item", 3, 2);
		server.Players.Get("20001").userData["items"] = new JsonArray(new JsonObject { ["id"] = 3, ["num"] = 2 });
		wro = Request(r => Weapons.ResetReformRequest(r, "w20001a"));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.Empty(Weapons.GetWeapon("w20001a").reform);
		Assert.Equal("[]", ServerWeapon("w20001a")["reform"].ToJsonString());
		Assert.Equal(0, ClientData.instance.GetAnyNum("item", 3));
		Assert.Equal(3500, ClientData.instance.UserData.gold);
	}

	[Fact]
	public void EnchantPutsTheServersEnchantInTheSlotAndTheAnswerToTheTipKeepsOrRevertsIt()
	{
		// Level 12 opens enchant slot 0 only (constants 6..8 = 10, 20, 30). The cost (20 gems, or
		// 10 for the half the player lacks) leaves 0 gems.
		WeaponResponseObject wro = Request(r => Weapons.EnchantWeaponRequest(r, "w20001a", 0));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		EnchantData first = (EnchantData)wro.Args[0];
		Assert.Equal(0, ((EnchantData)wro.Args[1]).type);
		Assert.Equal(0, ClientData.instance.UserData.gem);
		Assert.Single(Weapons.GetWeapon("w20001a").enchant);
		Assert.Equal(first.value, Weapons.GetWeaponEnchantAttr("w20001a")[first.type]);
		wro = Request(r => Weapons.RevertEnchant(r, "w20001a", true));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.Equal(first.type, Weapons.GetWeapon("w20001a").enchant[0].type);

		// Once settled there is nothing to revert; slot 1 needs level 20; no gems left for another.
		wro = Request(r => Weapons.RevertEnchant(r, "w20001a", false));
		Assert.Equal(WeaponErrorCode.NoRevertEnchantData, wro.ErrorCode);
		Assert.Equal(WeaponErrorCode.CantEnchantWeapon, Request(r => Weapons.EnchantWeaponRequest(r, "w20001a", 1)).ErrorCode);
		Assert.Equal(WeaponErrorCode.CostNotEnough, Request(r => Weapons.EnchantWeaponRequest(r, "w20001a", 0)).ErrorCode);

		// Replacing the enchant and answering No puts the first one back on both sides.
		ClientData.instance.SetAnyNum("gem", 0, 40);
		server.Players.Get("20001").userData["gem"] = 40;
		wro = Request(r => Weapons.EnchantWeaponRequest(r, "w20001a", 0));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.NotEqual(first.type, Weapons.GetWeapon("w20001a").enchant[0].type);
		Assert.Equal(first.type, ((EnchantData)wro.Args[1]).type);
		wro = Request(r => Weapons.RevertEnchant(r, "w20001a", false));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.Equal(first.type, Weapons.GetWeapon("w20001a").enchant[0].type);
		Assert.Equal(first.type, (int)ServerWeapon("w20001a")["enchant"][0]["type"]);
		Assert.Equal(20, ClientData.instance.UserData.gem);

		// No on a slot that had no enchant empties it again: the server's record has none, the
		// client's slot is blank (type 0, value 0), as the page shows a slot with none.
		wro = Request(r => Weapons.EnchantWeaponRequest(r, "w20001d", 0));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.Equal(WeaponErrorCode.Success, Request(r => Weapons.RevertEnchant(r, "w20001d", false)).ErrorCode);
		Assert.Equal(0, Weapons.GetWeapon("w20001d").enchant[0].value);
		Assert.Equal("[]", ServerWeapon("w20001d")["enchant"].ToJsonString());
	}

	[Fact]
	public void LockKeepsAWeaponFromTheSaleListAndSellingPaysItsPrice()
	{
		WeaponResponseObject wro = Request(r => Weapons.LockWeapon(r, "w20001b", true));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.True(Weapons.GetWeapon("w20001b").locked);
		Assert.True((bool)ServerWeapon("w20001b")["locked"]);
		// Locking it again sends nothing and says so.
		Assert.Equal(WeaponErrorCode.WeaponLockStateSamewithDoLock, Request(r => Weapons.LockWeapon(r, "w20001b", true)).ErrorCode);
		Assert.DoesNotContain("w20001b", Uuids(Weapons.GetCanSellWeaponList()));
		Assert.DoesNotContain("w20001d", Uuids(Weapons.GetCanSellWeaponList()));

		// A locked weapon in the sale cancels it before the call.
		wro = Request(r => Weapons.SellWeaponRequest(r, new List<string> { "w20001e", "w20001b" }));
		Assert.Equal(WeaponErrorCode.WeaponIsLock, wro.ErrorCode);
		Assert.Equal("w20001b", wro.Args[0]);
		Assert.NotNull(Weapons.GetWeapon("w20001e"));

		// The lock page unlocks several at once; the server agrees.
		wro = Request(r => Weapons.LockWeapons(r, new List<string> { "w20001b", "w20001d" }, false));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.False(Weapons.GetWeapon("w20001d").locked);
		Assert.False((bool)ServerWeapon("w20001d")["locked"]);
	}

	[Fact]
	public void SellingRemovesTheWeaponsAndSetsTheGoldTheServerPaid()
	{
		// As SelectWeaponListPage.sellSelectWeapon: waits for the response, which comes before the
		// request shows its message through the lobby (not built here).
		WeaponResponseObject wro = new WeaponResponseObject();
		CoroutineHub.GetInstance().StartCoroutine(Weapons.SellWeaponRequest(wro, new List<string> { "w20001e", "w20001g" }));
		Assert.True(EngineHost.RunUntil(() => wro.IsDone, 300));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		// Rarity 2 (200) and 5 (500).
		Assert.Equal(700, wro.Args[0]);
		Assert.Null(Weapons.GetWeapon("w20001e"));
		Assert.Null(Weapons.GetWeapon("w20001g"));
		Assert.Null(ServerWeapon("w20001g"));
		Assert.Equal(5700, ClientData.instance.UserData.gold);
		Assert.Equal(6, Weapons.GetWeaponCount());
	}

	[Fact]
	public void ExpandingSlotsRaisesTheLimitForConstant11GemsUntilTheGemsRunOut()
	{
		int limit = Weapons.GetWeaponLimit();
		Assert.Equal(ClientData.instance.constDesignTable.GetConstValue(9) + 20, limit);
		WeaponResponseObject wro = Request(r => Weapons.ExpandSlotsRequest(r));
		Assert.Equal(WeaponErrorCode.Success, wro.ErrorCode);
		Assert.Equal(limit + 5, Weapons.GetWeaponLimit());
		Assert.Equal(5, ClientData.instance.UserData.gem);
		Assert.Equal(WeaponErrorCode.Success, Request(r => Weapons.ExpandSlotsRequest(r)).ErrorCode);
		// 0 gems left: refused by the client's own check, with the game's text.
		wro = Request(r => Weapons.ExpandSlotsRequest(r));
		Assert.Equal(WeaponErrorCode.CostNotEnough, wro.ErrorCode);
		Assert.Equal(Caption.Get("CostNotEnough"), wro.ToMessage);
		Assert.Equal(limit + 10, Weapons.GetWeaponLimit());
		Assert.Equal(30, (int)server.Players.Get("20001").userData["weaponSlotsLimit"]);
	}
}

// The weapon jobs from the host, as a player runs them: the bottom bar's weapon lists, a card's
// detail page and its buttons, the equip page. The signed-in account (10001) holds a copy of the
// seeded player 20001's weapons and units.
public class WeaponHostJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	const string Detail = Frame + "weapondetailpage/";
	readonly GameServer.Server server;
	readonly GameServer.Player player;
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "weaponhost-" + Guid.NewGuid().ToString("N"));

	public WeaponHostJobTests()
	{
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		player = SignInAs(server, "20001");
		player.userData["gold"] = 5000;
		player.userData["gem"] = 10;

		EngineHost.Reset();
		Device(data, port);
		Login("bottomicon/WeaponsButton", 600);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	JsonObject Weapon(string uuid)
	{
		foreach (JsonNode w in (JsonArray)player.userData["weapons"]) if ((string)w["uuid"] == uuid) return (JsonObject)w;
		foreach (KeyValuePair<string, JsonNode> kv in (JsonObject)player.userData["equipments"])
			foreach (JsonNode w in (JsonArray)kv.Value) if ((string)w["uuid"] == uuid) return (JsonObject)w;
		return null;
	}

	void OpenDetail(int card)
	{
		Run("click " + Frame + "bottomicon/WeaponsButton");
		Until("backpackweaponpage/recycleGrid/scPrefab(Clone)/NameLabel");
		// The list settles (its press-held info panel closes) before a tap opens a card.
		EngineHost.Step(30);
		Run("click " + Frame + "backpackweaponpage/recycleGrid/scPrefab(Clone)#" + card);
		Until(Detail + "weapon/NameLabel");
	}

	// A long press on card: the screen shows shown while it is held, and no weapon panel once it has
	// ended; the screen while held.
	static string LongPress(string card, string shown)
	{
		Run("hold " + card);
		string stats = Until(shown);
		EngineHost.Step(1);
		Assert.DoesNotContain("weaponInfo/", GameHost.Screen());
		return stats;
	}

	// A card opens its weapon's detail page; next and previous step through the tab's list; the
	// back button leaves the page for the backpack.
	[Fact]
	public void ACardOpensItsDetailAndNextAndPreviousBrowseTheTab()
	{
		OpenDetail(2);
		// Its stats, each by name.
		Assert.DoesNotContain("UnitProp_", Until(Detail + "StatusPage/AttrType2: "));
		Until(Detail + "weapon/NameLabel: Weapon_2");
		Run("click " + Detail + "NextBtn");
		Until(Detail + "weapon/NameLabel: Weapon_1");
		Run("click " + Detail + "PrevBtn");
		Until(Detail + "weapon/NameLabel: Weapon_2");
		Run("click " + Detail + "backButton");
		Assert.DoesNotContain(Detail, Until(Frame + "backpackpage/SkillTabA"));
	}

	// Reform pays its gold and fills the slot; enchant with too few gems for its price offers
	// the gem price instead (the game's message), then shows old and new for the player to keep.
	[Fact]
	public void ReformPaysGoldAndEnchantOffersTheGemPriceThenKeepsTheNewValue()
	{
		OpenDetail(1);
		Run("click " + Detail + "ReformTab");
		Run("click " + Detail + "ReformPage/Reform0/button_1");
		Until(Detail + "tipPage/tipPowerupPage/OKButton");
		Run("click " + Detail + "tipPage/tipPowerupPage/OKButton");
		Until("topstate/GoldLabel: 4500");
		Assert.Single((JsonArray)Weapon("w20001a")["reform"]);

		Run("click " + Detail + "EnchantTab");
		Run("click " + Detail + "EnchantPage/Enchant0");
		Run("click " + Detail + "tipPage/tipPowerupPage/OKButton");
		Until(Detail + "tipPage/tipContentLabel: " + Caption.Get("weapon_replace_msg"));
		Run("click " + Detail + "tipPage/tipPowerupPage/OKButton");
		Until(Detail + "tipPage/tipEnchantPage/YesButton");
		Run("click " + Detail + "tipPage/tipEnchantPage/YesButton");
		Until("topstate/GemLabel: 0");
		Assert.Single((JsonArray)Weapon("w20001a")["enchant"]);
	}

	// Selling nothing is refused with the game's message; two picked weapons are sold for gold.
	[Fact]
	public void SellRefusesNoPickAndSellsTwoPickedWeapons()
	{
		int before = ((JsonArray)player.userData["weapons"]).Count;
		string list = Frame + "dismissweapontpage/";
		Run("click " + Frame + "bottomicon/DismissWeaponButton");
		Until(list + "recycleGrid/weaponPrefab(Clone)/NameLabel");
		// A long press shows the weapon's stats, each by name, on the page's panel; the release hides
		// it, and another card's press shows that card's.
		string stats = LongPress(list + "recycleGrid/weaponPrefab(Clone)#2", list + "weaponInfo/propList0: 60\n");
		Assert.Contains(list + "weaponInfo/propTypeList0: Attack\n", stats);
		Assert.DoesNotContain("UnitProp_", stats);
		LongPress(list + "recycleGrid/weaponPrefab(Clone)#1", list + "weaponInfo/propList0: 28\n");
		Run("click " + list + "SellButton");
		Until("message/Message: " + Caption.Get("DismissWeapon") + Caption.Get("error_NumCantBeZero"));
		Run("click " + Frame + "message/OKButton");
		Run("click " + list + "recycleGrid/weaponPrefab(Clone)#1");
		Run("click " + list + "recycleGrid/weaponPrefab(Clone)#2");
		Run("click " + list + "SellButton");
		Until("message/Title: " + Caption.Get("WeaponDismissTitle"));
		Run("click " + Frame + "message/YesButton");
		Until("topstate/GoldLabel: 5400");
		Assert.Equal(before - 2, ((JsonArray)player.userData["weapons"]).Count);
	}

	// From a weapon's detail page the equip page lists the units that can take it; the picked
	// unit gets it and the page goes home.
	[Fact]
	public void EquipFromTheDetailPageListsTheUnitsThatCanTakeTheWeapon()
	{
		OpenDetail(2);
		Run("click " + Detail + "EquipButton");
		string screen = Until(Frame + "equipweaponpage/Grid/unitCardPrefab(Clone)/NameLabel");
		Assert.Contains("unit_3003", screen);
		Run("click " + Frame + "equipweaponpage/Grid/unitCardPrefab(Clone)#2");
		Run("click " + Frame + "equipweaponpage/EquipButton");
		Assert.True(EngineHost.RunUntil(() => player.userData["equipments"].ToJsonString().Contains("\"3003\":[{\"uuid\":\"w20001b\""), 300), player.userData["equipments"].ToJsonString());
		Until("homepage/QuestButton");
	}

	// The sort page re-sorts the tab by the chosen key; the filter page offers only the tab's
	// weapon types, and a rarity taken out hides its weapons until it is put back.
	[Fact]
	public void SortAndFilterPagesReorderAndNarrowTheWeaponTab()
	{
		string list = Frame + "backpackweaponpage/";
		Run("click " + Frame + "bottomicon/WeaponsButton");
		Until(list + "recycleGrid/scPrefab(Clone)/NameLabel: Weapon_2");
		// A long press shows the weapon's stats on the page's panel, which the release hides.
		LongPress(list + "recycleGrid/scPrefab(Clone)#1", list + "weaponInfo/propList0: ");
		int cards = GameObject.Find(list + "recycleGrid").transform.childCount;
		Run("click " + list + "SortButton");
		Until(Frame + "sortingpage/ForWeapons/Rare");
		Run("click " + Frame + "sortingpage/ForWeapons/Rare");
		string screen = Until(list + "sortKeyLabel: " + Caption.Get("Rare"));
		Assert.True(screen.IndexOf("NameLabel: Weapon_2") < screen.IndexOf("NameLabel: Weapon_1"), screen);
		// The sorted list is shown on the cards it had; none is added.
		Assert.Equal(cards, GameObject.Find(list + "recycleGrid").transform.childCount);

		Run("click " + list + "FilterButton");
		screen = Until(Frame + "filterpage/Rare1");
		Assert.Contains("forWeaponGrid/SwordAndShield", screen);
		Assert.DoesNotContain("forWeaponGrid/Bow", screen);
		Run("click " + Frame + "filterpage/Rare1");
		screen = Until(list + "FilterState/Label: " + Caption.Get("Filtering"));
		Assert.DoesNotContain("NameLabel: Weapon_1", screen);
		Assert.Contains("NameLabel: Weapon_2", screen);
		Run("click " + Frame + "filterpage/Rare1");
		Until(list + "FilterState/Label: " + Caption.Get("Filter"));
		Until("NameLabel: Weapon_1");
		Run("click " + Frame + "filterpage/CloseButton");
		Assert.DoesNotContain(Frame + "filterpage/", GameHost.Screen());
	}

	// The lock list unlocks a picked locked weapon. On the sale list, No to the sale's question
	// lets the picks change again: a second tap unpicks the weapon and the sale says none is picked.
	[Fact]
	public void TheLockListUnlocksAndNoToTheSaleLetsThePicksChange()
	{
		string locks = Frame + "lockweaponpage/";
		Run("click " + Frame + "bottomicon/LockWeaponButton");
		Until(locks + "recycleGrid/weaponPrefab(Clone)/NameLabel: Weapon_7");
		Assert.True((bool)Weapon("w20001d")["locked"]);
		Run("click " + locks + "recycleGrid/weaponPrefab(Clone)#4");
		Run("click " + locks + "UnlockButton");
		Assert.True(EngineHost.RunUntil(() => !(bool)Weapon("w20001d")["locked"], 300));
		Run("click " + locks + "recycleGrid/weaponPrefab(Clone)#1");
		Run("click " + locks + "LockButton");
		Assert.True(EngineHost.RunUntil(() => (bool)Weapon("w20001a")["locked"], 300));
		Run("click " + locks + "backButton");
		Until(Frame + "bottomicon/DismissWeaponButton");

		string sale = Frame + "dismissweapontpage/";
		Run("click " + Frame + "bottomicon/DismissWeaponButton");
		Until(sale + "recycleGrid/weaponPrefab(Clone)/NameLabel");
		Run("click " + sale + "recycleGrid/weaponPrefab(Clone)#1");
		Run("click " + sale + "SellButton");
		Until("message/Title: " + Caption.Get("WeaponDismissTitle"));
		Run("click " + Frame + "message/NoButton");
		Run("click " + sale + "recycleGrid/weaponPrefab(Clone)#1");
		Run("click " + sale + "SellButton");
		Until("message/Message: " + Caption.Get("DismissWeapon") + Caption.Get("error_NumCantBeZero"));
	}
}
