using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// The unit jobs from the start: the host's scene table against the server stand-in,
// in-process, up to the lobby; then the lobby's own unit calls (BaseLobbyMode) as its pages make
// them. The sign-in account (stubs/GHome/ghome.json, 10001) is given the seeded player 20001's
// avatar and units, so it reaches the lobby directly.
public class UnitJobTests : IDisposable
{
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "unitjob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly JsonObject record;

	public UnitJobTests()
	{
		EngineHost.Reset();
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		GameServer.Player player = SignInAs(server, "20001");
		record = player.userData;
	}

	// Scene 0 to the lobby. One test only boots: a lobby entered again in the same process (after
	// EngineHost.Reset) does not reach its home page yet (BaseLobbyMode.changeLobbyThemes fails).
	void Boot()
	{
		Device(data, server.Port);
		Login("topstate/NameLabel: Elin\n", 400);
		Until("bottomicon/ItemsButton");
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	static UserDataObject User { get { return ClientData.instance.UserData; } }

	// From the lobby, as its pages make the calls:
	// The bottom bar's friend-limit and unit-limit buttons buy 5 more for 5 gems each;
	//   once the gems are gone the game's own message says so and nothing changes;
	// A team change is only flagged by the team page; the lobby's watchdog commits it. A
	//   refused commit (a unit the player does not own) leaves the committed-team cache as it was,
	//   so the lobby still sees the team as needing a commit;
	// Locking answers the whole user data; an exp book raises one unit's exp, a
	//   break-limit key its limit; using more items than held shows the game's own message.
	[Fact]
	public void LobbyUnitJobs()
	{
		Boot();
		Until("bottomicon/FriendCapButton");
		Run("click ____GameObject/UIFrame/bottomicon/FriendCapButton");
		Until("GemLabel: 5\n");
		Assert.Equal(25, User.friendCap);

		Run("click ____GameObject/UIFrame/bottomicon/UnitCapButton");
		Until("message/Title: Unit limit");
		Run("click ____GameObject/UIFrame/message/YesButton");
		Until("message/Message: Raise the unit limit?");
		Assert.Equal(55, User.unitCap);
		Assert.Equal(0, User.gem);
		Run("click ____GameObject/UIFrame/message/OKButton");

		Run("click ____GameObject/UIFrame/bottomicon/UnitCapButton");
		Until("message/Title: Unit limit");
		Run("click ____GameObject/UIFrame/message/YesButton");
		Until("message/Message: Error not enough gem");
		Assert.Equal(55, User.unitCap);
		Assert.Equal(55, (int)record["unitCap"]);

		Run("click ____GameObject/UIFrame/message/OKButton");
		User.GetTeamList().Add(4001);
		BaseLobbyMode.deployCommitTeammate = true;
		Assert.True(EngineHost.RunUntil(() => !BaseLobbyMode.deployCommitTeammate, 100));
		Assert.Equal("[0,2002,4001]", record["team"]["t0"].ToJsonString());
		Assert.False(BaseLobbyMode.needToCommitTeam());

		User.GetTeamList()[2] = 2003;
		BaseLobbyMode.deployCommitTeammate = true;
		Assert.True(EngineHost.RunUntil(() => !BaseLobbyMode.deployCommitTeammate, 100));
		Assert.Equal("[0,2002,4001]", record["team"]["t0"].ToJsonString());
		Assert.True(BaseLobbyMode.needToCommitTeam());

		bool locked = false;
		Lobby(BaseLobbyMode.instance.lockedunits(new List<int> { 2002, 3003 }, true, () => locked = true));
		Assert.True(locked);
		Assert.True(ClientData.instance.GetUnit(2002).locked && ClientData.instance.GetUnit(3003).locked);
		Assert.False(ClientData.instance.GetUnit(4001).locked);

		Lobby(BaseLobbyMode.instance.UseItem(14, 2, "use", 2002));
		Assert.Equal(2, ClientData.instance.GetUnit(2002).exp);
		Assert.Equal(1, ClientData.instance.GetItemNum(14));

		Lobby(BaseLobbyMode.instance.UseItem(23, 1, "use", 4001));
		Assert.Equal(1, ClientData.instance.GetUnit(4001).limit);
		Assert.Equal(0, ClientData.instance.GetUnit(4001).exp);

		Lobby(BaseLobbyMode.instance.UseItem(23, 2, "use", 4001));
		Until("message/Message: You do not have enough of that item.");
		// Key 22 (rarity 2, element 4) does not fit 4001 (rarity 1, element 2).
		Lobby(BaseLobbyMode.instance.UseItem(22, 1, "use", 4001));
		Until("message/Message: " + Caption.Get("error_NoSelectUnit"));
		Assert.Equal(1, ClientData.instance.GetUnit(4001).limit);
		Assert.Equal(1, ClientData.instance.GetItemNum(22));
	}

	// The level rules the level-up and limit-break pages rest on: the cap grows with rarity and
	// with each limit break, and the level is read from the exp on the unit's curve.
	[Fact]
	public void LevelCapAndLevelFollowRarityLimitAndExp()
	{
		Dictionary<string, string> saved = SystemConfig.instance.global;
		SystemConfig.instance.global = new Dictionary<string, string> {
			{ "isLocalStaticData", "true" }, { "isUseAssetBundle", "false" },
			{ "game_server_protocol", "http" }, { "game_server_address", "127.0.0.1" }, { "game_server_port", server.Port.ToString() } };
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadInitMode());
		Assert.True(EngineHost.RunUntil(() => AssetManager.GetInstance().DoneLoading(), 100));
		ClientData.instance.SetupMasterData();
		SystemConfig.instance.global = saved;

		UnitObject rare1 = new UnitObject { id = 4001 };
		UnitObject rare4 = new UnitObject { id = 2002, limit = 2 };
		Assert.Equal(30, rare1.GetMaxLv());
		Assert.Equal(60, rare4.GetMaxLv());
		int toLevel3 = rare4.GetLevelExp(3);
		Assert.True(toLevel3 > 0);
		Assert.Equal(2, rare4.GetLevel(toLevel3 - 1));
		Assert.Equal(3, rare4.GetLevel(toLevel3));
	}

	const string Frame = "____GameObject/UIFrame/";

	// From the bottom bar: the dismiss list refuses an empty choice with the game's own
	// message, then dismisses the two chosen units after its two confirmations; the lock list
	// locks two chosen units and unlocks one of them again.
	[Fact]
	public void DismissAndLockFromTheLists()
	{
		Boot();
		Run("click " + Frame + "bottomicon/DismissUnitButton");
		Until("dismissunitpage/TheGrid/000003/NameLabel: unit_4001");
		Run("click " + Frame + "dismissunitpage/DismissButton");
		Until("message/Message: " + Caption.Get("DismissUnit") + Caption.Get("error_NumCantBeZero"));
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "dismissunitpage/TheGrid/000002#1");
		Run("click " + Frame + "dismissunitpage/TheGrid/000003#1");
		Run("click " + Frame + "dismissunitpage/DismissButton");
		Until("message/YesButton");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: " + LanguageLoader.GetInstance().GetCaption("TeamDismissDoubleCaption"));
		Run("click " + Frame + "message/YesButton");
		Assert.True(EngineHost.RunUntil(() => ClientData.instance.GetUnit(3003) == null, 100));
		Assert.Null(ClientData.instance.GetUnit(4001));
		Assert.NotNull(ClientData.instance.GetUnit(2002));
		Assert.DoesNotContain("3003", record["units"].ToJsonString());
		Until("dismissunitpage/TheGrid/000001/NameLabel: unit_2001");

		Run("click " + Frame + "dismissunitpage/BackButton");
		Until("bottomicon/LockUnitButton");
		Run("click " + Frame + "bottomicon/LockUnitButton");
		Until("lockedunitspage/TheGrid/000001/NameLabel: unit_2001");
		Run("click " + Frame + "lockedunitspage/TheGrid/000000#1");
		Run("click " + Frame + "lockedunitspage/TheGrid/000001#1");
		Run("click " + Frame + "lockedunitspage/LockButton");
		Assert.True(EngineHost.RunUntil(() => ClientData.instance.GetUnit(2001).locked && ClientData.instance.GetUnit(2002).locked, 100));
		Until("lockedunitspage/TheGrid/000001/NameLabel: unit_2001");
		Run("click " + Frame + "lockedunitspage/TheGrid/000001#1");
		Run("click " + Frame + "lockedunitspage/UnlockButton");
		Assert.True(EngineHost.RunUntil(() => !ClientData.instance.GetUnit(2001).locked, 100));
		Assert.True(ClientData.instance.GetUnit(2002).locked);
	}

	// From the backpack: an exp book opens the unit list, a unit opens the upgrade page;
	// the amount stops at the books held, and the commit spends the chosen books on that unit.
	[Fact]
	public void ExpBooksLevelAUnitFromTheBackpack()
	{
		Boot();
		Run("click " + Frame + "bottomicon/ItemsButton");
		Until("icPrefab(Clone)/NameLabel: Item_14");
		Run("click " + Frame + "backpackpage/TheGrid/icPrefab(Clone)#5");
		Until("BackpackContent/ItemCardPrefab/NameLabel: Item_14");
		Run("click " + Frame + "switchcontentpage/BackpackContent/UseItemBtn");
		Until("useexpbookpage/TheGrid/000001/NameLabel: unit_2002");
		Run("click " + Frame + "useexpbookpage/TheGrid/000001#1");
		Until("expbookupgradepage/OriginalCard/NameLabel: unit_2002");
		string card = Frame + "expbookupgradepage/TheGrid/MaterialCardPrefab(Clone)/";
		for (int i = 0; i < 4; i++) Run("click " + card + "AmountUpButton");
		Until("MaterialCardPrefab(Clone)/UseLabel: 3\n");
		Run("click " + card + "AmountDownButton");
		Until("expbookupgradepage/ResultCard/ExpLabel: 2/");
		Run("click " + Frame + "expbookupgradepage/UseUpgradeBtn");
		Assert.True(EngineHost.RunUntil(() => ClientData.instance.GetUnit(2002).exp == 2, 100));
		Assert.Equal(1, ClientData.instance.GetItemNum(14));
		Until("expbookupgradepage/OriginalCard/ExpLabel: 2/");
		// Nothing chosen: nothing is sent.
		Run("click " + Frame + "expbookupgradepage/UseUpgradeBtn");
		EngineHost.Step(30);
		Assert.Equal(2, ClientData.instance.GetUnit(2002).exp);
		Assert.Equal(1, ClientData.instance.GetItemNum(14));
	}

	// From the backpack: a key that fits no unit (item 24: rarity 5, element 5) says so; a
	// key that fits (item 23: rarity 1 and element 2, and unit 4002 by name) lists the units it
	// fits, refuses a break with no unit chosen, and breaks the chosen units' limits one key each.
	[Fact]
	public void KeysBreakTheLimitOfTheChosenUnits()
	{
		Boot();
		Run("click " + Frame + "bottomicon/ItemsButton");
		Until("icPrefab(Clone)/NameLabel: Item_24");
		Run("click " + Frame + "backpackpage/TheGrid/icPrefab(Clone)#13");
		Until("BackpackContent/ItemCardPrefab/NameLabel: Item_24");
		Run("click " + Frame + "switchcontentpage/BackpackContent/UseItemBtn");
		Until("message/Message: " + Caption.Get("BreakLimitKeyNoTarget"));
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "backpackpage/TheGrid/icPrefab(Clone)#12");
		Until("BackpackContent/ItemCardPrefab/NameLabel: Item_23");
		Run("click " + Frame + "switchcontentpage/BackpackContent/UseItemBtn");
		string screen = Until("usekeypage/TheGrid/000001/NameLabel: unit_4002");
		Assert.Contains("usekeypage/TheGrid/000000/NameLabel: unit_4001", screen);
		Assert.DoesNotContain("unit_3003", screen);
		Run("click " + Frame + "usekeypage/BreakLimitButton");
		Until("message/Message: " + Caption.Get("error_NoSelectUnit"));
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "usekeypage/TheGrid/000001#1");
		Run("click " + Frame + "usekeypage/BreakLimitButton");
		Until("message/YesButton");
		Run("click " + Frame + "message/YesButton");
		Assert.True(EngineHost.RunUntil(() => ClientData.instance.GetUnit(4002).limit == 1, 100));
		Assert.Equal(1, ClientData.instance.GetItemNum(23));
		Until("usekeypage/TheGrid/000000/NameLabel: unit_4001");
		Run("click " + Frame + "usekeypage/TheGrid/000000#1");
		Run("click " + Frame + "usekeypage/BreakLimitButton");
		Until("message/YesButton");
		Run("click " + Frame + "message/YesButton");
		Assert.True(EngineHost.RunUntil(() => ClientData.instance.GetUnit(4001).limit == 1, 100));
		Assert.Equal(0, ClientData.instance.GetItemNum(23));
		Assert.Equal(1, ClientData.instance.GetUnit(4002).limit);
		// The work the break starts after its answer (the lobby's event run) ends before the next test.
		EngineHost.Step(120);
	}

	// From the backpack: a skill's equip button lists the units that can take it; a slot
	// tapped before a unit is chosen is locked and sends nothing; a unit, then its slot, equips
	// the skill there, and the unit drops out of the list.
	[Fact]
	public void EquipASkillOnTheChosenUnitsSlot()
	{
		Boot();
		Run("click " + Frame + "bottomicon/SkillsButton");
		Until("BackpackContent/SkillCardPrefab/NameLabel: Skill_5");
		Run("click " + Frame + "switchcontentpage/BackpackContent/EquipSkillBtn");
		Until("equipskillpage/TitleLabel: " + Caption.Get("EquipedSkill") + " Skill_5");
		Until("unitCardPrefab(Clone)/NameLabel: unit_2001");
		Run("click " + Frame + "equipskillpage/Slot0");
		Run("click " + Frame + "equipskillpage/unitGrid/unitCardPrefab(Clone)#2");
		Until("equipskillpage/UnitNameLabel: unit_2001");
		Assert.Equal(4, ClientData.instance.GetUnit(2001).skill1);
		Run("click " + Frame + "equipskillpage/Slot2");
		Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains("NameLabel: unit_2001"), 100));
		Assert.Equal(5, ClientData.instance.GetUnit(2001).skill3);
		Assert.Equal(4, ClientData.instance.GetUnit(2001).skill1);
		Assert.Contains("\"skill3\":5", Unit(2001));
		Assert.Contains("\"skill1\":4", Unit(2001));
	}

	// From the library: a unit's detail page opens the promotion page with its conditions;
	// promoting into a unit the player already owns shows the game's own message and changes
	// nothing; 2002 one short of the page's 4 of item 17 is refused likewise; with them it turns
	// into 2003 for all the page lists.
	[Fact]
	public void PromoteFromTheDetailPage()
	{
		record["items"].AsArray().First(i => (int)i["id"] == 17)["num"] = 3;
		Boot();
		// The lobby's download window first (the library's own window waits for it otherwise).
		Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains(Caption.Get("pre_download_data")), 300));
		Run("click " + Frame + "bottomicon/LibraryButton");
		Until("unitlibrarypage/TheGrid/000001/NameLabel: unit_2002");
		Run("click " + Frame + "unitlibrarypage/TheGrid/000000");
		Until("unitdetailpage/unit/NameLabel: unit_2001");
		Run("click " + Frame + "unitdetailpage/PromotionBtn");
		Until("transferpage/AfterUnitsCard/NameLabel: unit_2002");
		Until("PromoteCardPrefab(Clone)/NumLabel: 5000/1000");
		Run("click " + Frame + "unitdetailpage/transferpage/CommitButton");
		Until("message/Message: " + Caption.Get("Transfer_Tips"));
		Run("click " + Frame + "message/OKButton");
		Until("message/Message: " + Caption.Get("error_UnitNameDuplicate"));
		Assert.NotNull(ClientData.instance.GetUnit(2001));
		Assert.Equal(5000, (int)record["gold"]);
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "unitdetailpage/transferpage/BackButton");
		Until(Frame + "unitdetailpage/BackLibraryButton");
		Run("click " + Frame + "unitdetailpage/BackLibraryButton");
		Until("unitlibrarypage/TheGrid/000001/NameLabel: unit_2002");
		Run("click " + Frame + "unitlibrarypage/TheGrid/000001#1");
		Until("unitdetailpage/unit/NameLabel: unit_2002");
		Run("click " + Frame + "unitdetailpage/PromotionBtn");
		Until("transferpage/AfterUnitsCard/NameLabel: unit_2003");
		Assert.Contains("PromoteCardPrefab(Clone)/NumLabel: 3/4\n", Until("PromoteCardPrefab(Clone)/NumLabel: 50/50\n"));
		Run("click " + Frame + "unitdetailpage/transferpage/CommitButton");
		Until("message/Message: " + Caption.Get("Transfer_Tips"));
		Run("click " + Frame + "message/OKButton");
		Until("message/Message: " + Caption.Get("error_NotEnough_item"));
		Assert.NotNull(Unit(2002));
		Assert.Equal(5000, (int)record["gold"]);
		record["items"].AsArray().First(i => (int)i["id"] == 17)["num"] = 4;
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "unitdetailpage/transferpage/CommitButton");
		Until("message/Message: " + Caption.Get("Transfer_Tips"));
		Run("click " + Frame + "message/OKButton");
		Until("message/Message: " + Caption.Get("Transfer_Success"));
		Assert.Null(ClientData.instance.GetUnit(2002));
		Assert.NotNull(ClientData.instance.GetUnit(2003));
		Assert.Equal(0, User.gold);
		Assert.Equal(0, User.karma);
		Assert.Equal(new[] { 0, 2, 0 }, new[] { 10, 14, 17 }.Select(id => ClientData.instance.GetItemNum(id)));
		Assert.Null(Unit(2002));
		Assert.NotNull(Unit(2003));
	}

	// From the bottom bar: a slot of the team strip opens the member list; a unit tapped
	// there joins the team in that slot and the lobby commits it; another tab edits another team;
	// removing a team's only member is refused with the game's own message, and nothing changes.
	[Fact]
	public void EditATeamFromTheLobby()
	{
		Boot();
		string strip = Frame + "editteampage/Teammates/GridUI/";
		Run("click " + Frame + "bottomicon/TeamButton");
		Until("Teammate1/NameLabel: unit_2002");
		Run("click " + strip + "Teammate2");
		Until("changeteammatepage/TheGrid/000002/NameLabel: unit_2001");
		Run("click " + Frame + "changeteammatepage/TheGrid/000002#1");
		Until("Teammate2/NameLabel: unit_2001");
		Assert.True(EngineHost.RunUntil(() => record["team"]["t0"].ToJsonString() == "[0,2002,2001]", 100));

		Run("click " + Frame + "editteampage/TeamSwitcher/Tab_1");
		Assert.True(EngineHost.RunUntil(() => (int)record["teamCurrent"] == 1, 100));
		Run("click " + strip + "Teammate0");
		Until("changeteammatepage/UnitRemoveButton");
		Run("click " + Frame + "changeteammatepage/UnitRemoveButton");
		Until("message/Message: " + Caption.Get("TeamSizeCanNotBeZero"));
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "changeteammatepage/BackButton");
		Until(strip + "Teammate0");
		Assert.Equal(new List<int> { 0 }, User.GetTeamList(1));
		Assert.Equal("[0]", record["team"]["t1"].ToJsonString());
		Assert.Equal(new List<int> { 0, 2002, 2001 }, User.GetTeamList(0));
	}

	// The guild's teams: the page opens on the GvG team, whose change is sent at once;
	// its mode button switches to the GvE team, whose change the lobby's watchdog sends; each
	// team keeps its own members.
	[Fact]
	public void EditTheGuildTeamsFromTheLobby()
	{
		Boot();
		string page = Frame + "editknightteampage/";
		string list = Frame + "changeknightteammatepage/TheGrid/";
		Run("click " + Frame + "bottomicon/KnightTeamButton");
		Until("Teammate0/NameLabel: Elin");
		Run("click " + page + "Teammates/GridUI/Teammate1");
		Until("changeknightteammatepage/TheGrid/000002/NameLabel: unit_3003");
		Run("click " + list + "000002#1");
		Until("Teammate1/NameLabel: unit_3003");
		Assert.True(EngineHost.RunUntil(() => record["knightGVGTeam"]["gt0"].ToJsonString() == "[0,3003]", 100));

		Run("click " + page + "ChangeModeButton");
		Until("editknightteampage/changeModeLabel: " + Caption.Get("GVEMode"));
		Run("click " + page + "Teammates/GridUI/Teammate1");
		Until("changeknightteammatepage/TheGrid/000003/NameLabel: unit_4002");
		Run("click " + list + "000003#1");
		Until("Teammate1/NameLabel: unit_4002");
		Assert.True(EngineHost.RunUntil(() => record["knightGVETeam"]["kt0"].ToJsonString() == "[0,4002]", 100));
		Assert.Equal("[0,3003]", record["knightGVGTeam"]["gt0"].ToJsonString());
		Assert.Equal(new List<int> { 0, 3003 }, User.GetKnightGVGTeamList(0));
	}

	// Equip from the unit's detail page: a long press on a team card opens the unit's
	// details; its weapon button lists the weapons the unit can take; equip with none chosen sends
	// nothing; a chosen weapon goes on the unit (and is its selected one), then the details return.
	[Fact]
	public void EquipAWeaponFromATeamUnitsDetails()
	{
		Boot();
		Run("click " + Frame + "bottomicon/TeamButton");
		Until("Teammate1/NameLabel: unit_2002");
		Run("hold " + Frame + "editteampage/Teammates/GridUI/Teammate1");
		Until("unitdetailpage/unit/NameLabel: unit_2002");
		Run("click " + Frame + "unitdetailpage/GoWeaponBtn");
		Until("equipweaponpage/Grid/weaponCardPrefab(Clone)/NameLabel: Weapon_3");
		Run("click " + Frame + "equipweaponpage/EquipButton");
		EngineHost.Step(30);
		Assert.Null(record["equipments"]["2002"]);
		Run("click " + Frame + "equipweaponpage/Grid/weaponCardPrefab(Clone)#1");
		Run("click " + Frame + "equipweaponpage/EquipButton");
		Assert.True(EngineHost.RunUntil(() => record["equipments"]["2002"] != null, 100));
		Assert.Contains("w20001e", record["equipments"]["2002"].ToJsonString());
		Assert.True(EngineHost.RunUntil(() => ClientData.instance.GetUnit(2002).weapon == "w20001e", 100));
		Assert.Contains("\"weapon\":\"w20001e\"", Unit(2002));
		Until(Frame + "unitdetailpage/GoWeaponBtn");
	}

	string Unit(int id)
	{
		foreach (JsonNode u in record["units"].AsArray())
			if ((int)u["id"] == id) return u.ToJsonString();
		return null;
	}

	static void Lobby(IEnumerator call)
	{
		bool done = false;
		BaseLobbyMode.instance.StartCoroutine(Step(call, () => done = true));
		Assert.True(EngineHost.RunUntil(() => done, 300));
	}

	static IEnumerator Step(IEnumerator e, Action onDone)
	{
		while (e.MoveNext()) yield return e.Current;
		onDone();
	}
}
