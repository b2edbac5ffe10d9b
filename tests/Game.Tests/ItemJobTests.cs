using System;
using System.IO;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// The item jobs as a player runs them: the host's scene table from scene 0 to the
// lobby against the server stand-in in-process, then the bottom bar's items, spellbook and gift
// buttons. The account is the sign-in SDK's 10001 with an avatar; what it owns is set here.
public class ItemJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	const string Panel = Frame + "switchcontentpage/BackpackContent/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "itemjob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;

	public ItemJobTests()
	{
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		player = server.Players.Create("10001");
		player.avatar = new JsonObject { ["name"] = "Itemo", ["UID"] = "10001", ["classID"] = 0, ["faceID"] = 1, ["hairID"] = 1, ["hairColorID"] = 0, ["skinColorID"] = 0, ["eyesColorID"] = 0, ["gender"] = 0 };
		player.userData["units"] = new JsonArray(new JsonObject { ["id"] = 0, ["lv"] = 1, ["exp"] = 0, ["userID"] = "10001" }, new JsonObject { ["id"] = 4001, ["lv"] = 1, ["exp"] = 0, ["userID"] = "10001" });
		player.userData["team"] = new JsonObject { ["t0"] = new JsonArray(0), ["t1"] = new JsonArray(), ["t2"] = new JsonArray() };
		player.userData["gold"] = 100;
		player.userData["gem"] = 10;

		EngineHost.Reset();
		Device(data, port);
		Login("bottomicon/GiftButton", 600);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	int Own(string kind, int id)
	{
		foreach (JsonNode n in (JsonArray)player.userData[kind])
			if ((int)n["id"] == id) return (int)n["num"];
		return 0;
	}

	static JsonObject Gift(string id, string type, int value, int amount)
	{
		return new JsonObject { ["UID"] = "10001", ["giftID"] = id, ["gift"] = new JsonObject { ["type"] = type, ["value"] = value, ["amount"] = amount }, ["message"] = "msg " + id, ["from"] = "GM" };
	}

	// Items that give something: the gold pouch asks an amount and gives 1000 gold each; the unit
	// ticket shows the server's confirmation first and gives its unit on yes; a second lobby
	// theme item of a theme already owned is refused with the game's message and kept.
	[Fact]
	public void BackpackItemsGiveWhatTheyHoldAndATakenThemeIsRefused()
	{
		player.userData["items"] = new JsonArray(new JsonObject { ["id"] = 11, ["num"] = 2 }, new JsonObject { ["id"] = 1001, ["num"] = 1 }, new JsonObject { ["id"] = 9, ["num"] = 2 });
		Refresh();
		string card = Frame + "backpackpage/TheGrid/icPrefab(Clone)";
		Run("click " + Frame + "bottomicon/ItemsButton");
		Until(Panel + "ItemCardPrefab/NameLabel: Item_11");

		Run("click " + Panel + "UseItemBtn");
		Until("nummessage/Message: Confirm item use msg: Item_11");
		Run("click " + Frame + "nummessage/AmountUpButton");
		Run("click " + Frame + "nummessage/YesButton");
		Until("topstate/GoldLabel: 2100");
		Assert.Equal(0, Own("items", 11));

		Run("click " + card + "#1");
		Until(Panel + "ItemCardPrefab/NameLabel: Item_1001");
		Run("click " + Panel + "UseItemBtn");
		Until("message/Message: Use the ticket for the unit 2003?");
		Run("click " + Frame + "message/YesButton");
		Assert.True(EngineHost.RunUntil(() => Own("items", 1001) == 0, 100));
		Assert.Contains("\"id\":2003", player.userData["units"].ToJsonString());

		for (int i = 0; i < 2; i++)
		{
			Run("click " + card + "#1");
			Until(Panel + "ItemCardPrefab/NameLabel: Item_9");
			Run("click " + Panel + "UseItemBtn");
			Until("nummessage/Message: Confirm item use msg: Item_9");
			Run("click " + Frame + "nummessage/YesButton");
			if (i == 0) Assert.True(EngineHost.RunUntil(() => Own("items", 9) == 1, 100));
		}
		Until("message/Message: You already have this lobby theme.");
		Assert.Equal(1, Own("items", 9));
		Assert.Contains("\"id\":2", player.userData["themesState"].ToJsonString());
	}

	// The spellbook: a lost lyric takes its collection item (the page is then complete); speeding
	// up a page that is not ready costs a gem per minPerGem minutes left, refused without them;
	// a ready page harvests its skill and says what came.
	[Fact]
	public void SpellbookCollectsALyricRefusesASpeedUpWithoutGemsAndHarvestsAReadyPage()
	{
		player.userData["items"] = new JsonArray(new JsonObject { ["id"] = 101, ["num"] = 1 });
		player.userData["skills"] = new JsonArray();
		player.userData["spellbook"] = new JsonArray(
			new JsonObject { ["id"] = 1, ["collections"] = new JsonArray(102, 103), ["lastUsedTime"] = "2024-01-01T00:00:00Z" },
			new JsonObject { ["id"] = 2, ["collections"] = new JsonArray(201, 202, 203), ["lastUsedTime"] = "2024-01-01T00:00:00Z" });
		Refresh();
		Run("click " + Frame + "bottomicon/SpellButton");
		Until("spellpage/defaultList/Spell1/labrl: Spell_2");

		Run("click " + Frame + "spellpage/defaultList/Spell0");
		Until("spellpage/infoPage/Lyric0/label: Spell_1_L1");
		Run("click " + Frame + "spellpage/infoPage/Lyric1");
		Until("message/Message: Spell book use item: Item_101");
		Run("click " + Frame + "message/OKButton");
		Until("spellpage/infoPage/Lyric1/label: Spell_1_L2");
		Assert.Equal(0, Own("items", 101));

		Run("click " + Frame + "spellpage/infoPage/InstantButton");
		Until("message/Message: Spell book boost: 120");
		Run("click " + Frame + "message/OKButton");
		Until("message/Message: Error not enough gem");
		Assert.Equal(10, (int)player.userData["gem"]);
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "spellpage/NextButton");
		Until("spellpage/infoPage/name: Spell_2");
		Run("click " + Frame + "spellpage/infoPage/ReceiveButton");
		Until("message/Message: Spell recieve msg: Skill_2x2");
		Assert.Equal(2, Own("skills", 2));
	}

	// The gift box: one gift taken; the units below SR given up for karma, the SR one kept, and a
	// second try with none left refused with the game's message; "receive all" with the unit
	// limit reached takes the rest and keeps the unit, saying why.
	[Fact]
	public void GiftBoxGivesGiftsDismissesBelowSRAndKeepsAUnitPastTheLimit()
	{
		player.userData["items"] = new JsonArray();
		player.userData["unitCap"] = 2;
		player.userData["gifts"] = new JsonArray(Gift("g1", "item", 3, 2), Gift("g2", "gold", 0, 500), Gift("g3", "unit", 2003, 1), Gift("g4", "unit", 3003, 1));
		string card = Frame + "giftcontentpage/TheGrid/giftCardPrefab(Clone)";
		Run("click " + Frame + "bottomicon/GiftButton");
		Until("giftCardPrefab(Clone)/InfoLabel: msg g4");

		Run("click " + card + "/ReceiveButton#1");
		Assert.True(EngineHost.RunUntil(() => Own("items", 3) == 2, 200));
		Until("giftcontentpage/GiftCapLabel: 3/");

		Run("click " + Frame + "giftcontentpage/DismissButSRButton");
		Until("message/Message: Dismiss but rare\n");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Dismiss but rare double");
		Run("click " + Frame + "message/YesButton");
		Until("giftcontentpage/GiftCapLabel: 2/");
		Assert.True((int)player.userData["karma"] > 0);
		Assert.DoesNotContain("g4", player.userData["gifts"].ToJsonString());

		Run("click " + Frame + "giftcontentpage/DismissButSRButton");
		Until("message/Message: Dismiss but rare\n");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Dismiss but rare double");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: There is no unit gift to dismiss.");
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "giftcontentpage/ReceiveAllButton");
		Until("message/Message: Claim gift failed2\\nError unit buy too much", 400);
		Assert.Equal(600, (int)player.userData["gold"]);
		Assert.Contains("g3", player.userData["gifts"].ToJsonString());
	}

	// The reveal of one gift: a unit gift shows the unit in the draw's reveal, a weapon gift the
	// weapon; a tap leaves it. A weapon past the weapon limit stays in the box with the game's message.
	[Fact]
	public void AGiftedUnitAndWeaponAreRevealedAndAWeaponPastTheLimitIsKept()
	{
		player.userData["gifts"] = new JsonArray(Gift("g1", "unit", 2003, 1), Gift("g2", "weapon", 1, 1), Gift("g3", "weapon", 2, 1));
		string receive = "click " + Frame + "giftcontentpage/TheGrid/giftCardPrefab(Clone)/ReceiveButton#1";
		const string Reveal = "____GameObject/SceneRoot/UIGachaLevelObject/";
		Run("click " + Frame + "bottomicon/GiftButton");
		Until("giftCardPrefab(Clone)/InfoLabel: msg g3");

		foreach (string prize in new[] { "unit_2003", "Weapon_1" })
		{
			Run(receive);
			Until(Reveal + "prizeLabel: " + prize, 400);
			// The reveal takes a tap once it has been shown (UIGacha.showSeconds).
			EngineHost.Step(60);
			Run("click " + Reveal + "BackButton");
			Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains(Reveal + "prizeLabel"), 300), GameHost.Screen());
		}
		Assert.Contains("\"id\":2003", player.userData["units"].ToJsonString());
		Assert.Single((JsonArray)player.userData["weapons"]);

		player.userData["weaponSlotsLimit"] = 1;
		Run(receive);
		Until("message/Message: Claim gift failed\\nError weapon buy too much");
		Assert.Contains("g3", player.userData["gifts"].ToJsonString());
	}

	// The skill tab: sorted by level (a skill at its highest level takes no item), filtered by
	// type (the filter page's type off), the shown skill upgraded with a fragment item by the exp
	// its page previews (the item's percent for the skill's element) and taken to the equip page.
	[Fact]
	public void SkillTabSortsFiltersUpgradesAndEquipsASkill()
	{
		player.userData["items"] = new JsonArray(new JsonObject { ["id"] = 3, ["num"] = 2 });
		player.userData["skills"] = new JsonArray(new JsonObject { ["id"] = 5, ["num"] = 1 }, new JsonObject { ["id"] = 7, ["num"] = 1 });
		player.userData["skillObjs"] = new JsonArray(new JsonObject { ["id"] = 5, ["lv"] = 1, ["exp"] = 0 }, new JsonObject { ["id"] = 7, ["lv"] = 1, ["exp"] = 999999 });
		Refresh();
		const string Card = Frame + "backpackpage/recycleGrid/scPrefab(Clone)";
		Run("click " + Frame + "bottomicon/SkillsButton");
		Until(Card + "/NameLabel: Skill_7");

		Run("click " + Frame + "backpackpage/SortButton");
		Until("sortingpage/ForSkills/Level/Label: Level");
		Run("click " + Frame + "sortingpage/ForSkills/Level");
		string screen = Until("backpackpage/sortKeyLabel: Level");
		Assert.True(screen.IndexOf(Card + "/NameLabel: Skill_7") < screen.IndexOf(Card + "/NameLabel: Skill_5"), screen);
		// Skill_7 is at its highest level: its upgrade page shows no result and no commit, and
		// takes no item.
		Run("click " + Card + "#1");
		Run("click " + Frame + "switchcontentpage/BackpackContent/UpgradeButton");
		Until("skillupgradepage/TheGrid/MaterialCardPrefab(Clone)/AmountUpButton");
		Run("click " + Frame + "skillupgradepage/TheGrid/MaterialCardPrefab(Clone)/AmountUpButton#1");
		EngineHost.Step(10);
		screen = GameHost.Screen();
		Assert.DoesNotContain("MaterialCardPrefab(Clone)/UseLabel: 1", screen);
		Assert.DoesNotContain("skillupgradepage/ResultSkill/", screen);
		Assert.DoesNotContain("skillupgradepage/UseUpgradeBtn", screen);
		Run("click " + Frame + "skillupgradepage/BackButton");
		Until(Card + "/NameLabel: Skill_7");

		Run("click " + Frame + "backpackpage/FilterButton");
		Until("forSkillGrid/Tactical");
		Run("click " + Frame + "filterpage/forSkillType/ScrollView/forSkillGrid/Tactical");
		// Rarity 1 off leaves no card (both are rarity 1); back on, Skill_5 again.
		Run("click " + Frame + "filterpage/Rare1");
		Assert.DoesNotContain(Card + "/NameLabel: Skill_5", GameHost.Screen());
		Run("click " + Frame + "filterpage/Rare1");
		Run("click " + Frame + "filterpage/CloseButton");
		screen = Until("backpackpage/FilterState/Label: Filtering");
		Assert.DoesNotContain(Card + "/NameLabel: Skill_7", screen);

		Run("click " + Card + "#1");
		Run("click " + Frame + "switchcontentpage/BackpackContent/UpgradeButton");
		Until("skillupgradepage/ResultSkill/NameLabel: Skill_5");
		Run("click " + Frame + "skillupgradepage/TheGrid/MaterialCardPrefab(Clone)/AmountUpButton#1");
		Until("skillupgradepage/TotalExpLabel: 100\n");
		Run("click " + Frame + "skillupgradepage/UseUpgradeBtn");
		Assert.True(EngineHost.RunUntil(() => Own("items", 3) == 1, 100));
		Assert.Equal(100, (int)player.userData["skillObjs"][0]["exp"]);

		Run("click " + Frame + "skillupgradepage/BackButton");
		Until(Card + "/NameLabel: Skill_5");
		Run("click " + Card + "#1");
		Run("click " + Frame + "switchcontentpage/BackpackContent/EquipSkillBtn");
		Until("equipskillpage/TitleLabel: Equiped skill Skill_5");
	}

	// Fire Ball (element 5) one level short of its highest: items past its cap (item 5, then
	// item 3) are taken at the item's percent for the element, the page takes no more once the
	// cap is reached, and the skill stops at its cap (the rest of the item's exp is dropped).
	[Fact]
	public void SkillItemsFillASkillToItsCapAndTheRestIsDropped()
	{
		player.userData["items"] = new JsonArray(new JsonObject { ["id"] = 3, ["num"] = 2 }, new JsonObject { ["id"] = 5, ["num"] = 1 });
		player.userData["skills"] = new JsonArray(new JsonObject { ["id"] = 4, ["num"] = 1 });
		player.userData["skillObjs"] = new JsonArray(new JsonObject { ["id"] = 4, ["lv"] = 4, ["exp"] = 100 });
		Refresh();
		const string Up = Frame + "skillupgradepage/TheGrid/MaterialCardPrefab(Clone)/AmountUpButton#";
		Run("click " + Frame + "bottomicon/SkillsButton");
		Until(Frame + "backpackpage/SkillTabF");
		Run("click " + Frame + "backpackpage/SkillTabF");
		Until("scPrefab(Clone)/NameLabel: Skill_4");
		Run("click " + Frame + "backpackpage/recycleGrid/scPrefab(Clone)#1");
		Run("click " + Frame + "switchcontentpage/BackpackContent/UpgradeButton");
		Until("skillupgradepage/ResultSkill/NameLabel: Skill_4");
		// The cards stand in Item.txt's order (3, 4, 6, 7, 8, 17, 5): item 5 is the last.
		Run("click " + Up + "7");
		Until("skillupgradepage/TotalExpLabel: 99\n");
		Run("click " + Up + "1");
		EngineHost.Step(5);
		Assert.Contains("skillupgradepage/TotalExpLabel: 99\n", GameHost.Screen());
		Run("click " + Frame + "skillupgradepage/UseUpgradeBtn");
		Assert.True(EngineHost.RunUntil(() => Own("items", 5) == 0, 100));
		Assert.Equal(140, (int)player.userData["skillObjs"][0]["exp"]);
		Assert.Equal(2, Own("items", 3));
		// Skill items are no limit-break keys: back on the skill list, no limit-break animation.
		Run("click " + Frame + "skillupgradepage/BackButton");
		Until("scPrefab(Clone)/NameLabel: Skill_4");
		EngineHost.Step(30);
		Assert.DoesNotContain("UIGachaLevelObject", GameHost.Screen());
	}

	// The older lobby (scene "Base"): an owned fragment item's card opens the skills; the chosen
	// skill takes the item's exp after the confirmation, up to its highest level; a skill at its
	// highest level is refused with the game's message and the item kept.
	[Fact]
	public void OldLobbyItemCardTrainsASkillAndRefusesOneAtItsHighestLevel()
	{
		player.userData["items"] = new JsonArray(new JsonObject { ["id"] = 3, ["num"] = 2 });
		player.userData["skills"] = new JsonArray(new JsonObject { ["id"] = 4, ["num"] = 1 }, new JsonObject { ["id"] = 7, ["num"] = 1 });
		player.userData["skillObjs"] = new JsonArray(new JsonObject { ["id"] = 4, ["lv"] = 4, ["exp"] = 100 }, new JsonObject { ["id"] = 7, ["lv"] = 1, ["exp"] = 999999 });
		Refresh();
		Run("scene Base");
		Until("LobbyMode/NameLabel: Itemo", 400);
		Run("click Icons/Home/icon_shop");
		Until("ItemGrid/ItemPrefab(Clone)/itemName: Item_3");
		Run("click LobbyMode/ItemPanel/ItemGrid/ItemPrefab(Clone)#1");
		Until("floatingGrid/ItemPrefab(Clone)/itemName: Skill_7");

		Run("click LobbyMode/ItemPanel/floatingGrid/ItemPrefab(Clone)#1");
		Until("LobbyMode/MessageBox/Message: Confirm item use msg: Item_3");
		Run("click LobbyMode/MessageBox/YesButton");
		Until("itemName: Skill_4\n  LobbyMode/ItemPanel/floatingGrid/ItemPrefab(Clone)/itemAmount: Lv5");
		Assert.Equal(140, (int)player.userData["skillObjs"][0]["exp"]);

		Run("click LobbyMode/ItemPanel/floatingGrid/ItemPrefab(Clone)#2");
		Until("LobbyMode/MessageBox/Message: Confirm item use msg: Item_3");
		Run("click LobbyMode/MessageBox/YesButton");
		Until("LobbyMode/MessageBox/Message: Error maxiuxm skill level");
		Assert.Equal(1, Own("items", 3));
	}

	// The lobby's own refresh of the player's record (as after any purchase).
	static void Refresh()
	{
		bool done = false;
		CoroutineHub.GetInstance().StartCoroutine(Then(BaseLobbyMode.instance.UpdateUserData(false), () => done = true));
		Assert.True(EngineHost.RunUntil(() => done, 200));
	}

	static System.Collections.IEnumerator Then(System.Collections.IEnumerator e, Action after)
	{
		while (e.MoveNext()) yield return e.Current;
		after();
	}
}

// The rule the spellbook rests on (SpellPage): how far a page has come.
public class ItemRuleTests
{
	// How far a spell's page has come: not collected (a piece missing, or no page) is -1; a
	// collected page counts its period in minutes from its last harvest, full once passed.
	[Fact]
	public void SpellProgressCountsOnlyCollectedPagesByTheirPeriod()
	{
		SpellObject spell = new SpellObject { id = 1, period = 60, pagingCollection = new System.Collections.Generic.List<int> { 101, 102 } };
		string halfAnHourAgo = DateTime.UtcNow.AddMinutes(-30).ToString("o");
		SpellPage.SpellPageDatum part = new SpellPage.SpellPageDatum { id = 1, collections = new System.Collections.Generic.List<int> { 101 }, lastUsedTime = halfAnHourAgo };
		SpellPage.SpellPageDatum half = new SpellPage.SpellPageDatum { id = 1, collections = new System.Collections.Generic.List<int> { 102, 101 }, lastUsedTime = halfAnHourAgo };
		SpellPage.SpellPageDatum done = new SpellPage.SpellPageDatum { id = 1, collections = new System.Collections.Generic.List<int> { 101, 102 }, lastUsedTime = DateTime.UtcNow.AddHours(-2).ToString("o") };

		Assert.Equal(-1f, SpellPage.SpellProgressInRatio(1, part, spell));
		Assert.Equal(float.MaxValue, SpellPage.SpellMinNeeded(1, part, spell));
		Assert.InRange(SpellPage.SpellProgressInRatio(1, half, spell), 0.49f, 0.51f);
		Assert.InRange(SpellPage.SpellMinNeeded(1, half, spell), 29f, 31f);
		Assert.Equal(1f, SpellPage.SpellProgressInRatio(1, done, spell));
		Assert.Equal(0f, SpellPage.SpellMinNeeded(1, done, spell));
	}
}
