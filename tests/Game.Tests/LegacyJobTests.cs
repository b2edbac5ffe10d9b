using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// The older lobby (scene "Base", LobbyMode): it needs the configuration, the tables and
// the sign-in that scene 0 makes, so the player signs in from the start and the host then loads
// "Base" (as the editor plays that scene). LobbyMode.Enter logs in again from userDataCache and
// fetches the user data itself. The sign-in account (10001) is given player 20001's record.
public class LegacyJobTests : IDisposable
{
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "legacyjob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;

	public LegacyJobTests()
	{
		EngineHost.Reset();
		ClientData.instance = new ClientData();
		int port = FreePort();
		server = GameServer.Server.Start(port, FreePort());
		player = SignInAs(server, "20001");
		player.notices.Clear();
		player.userData["eventQueue"] = new JsonArray();

		Device(data, port);
	}

	void EnterBase()
	{
		Login("homepage/Marquee0:", 400);
		Run("scene Base");
		Until("LobbyMode/NameLabel: Elin", 400);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	// GiftPanel: the gift icon lists the gifts (ListGifts); receiving one (GetGift) takes it off the
	// record and the reloaded list; two gifts in a row.
	[Fact]
	public void OldLobbyGiftsAreReceived()
	{
		EnterBase();
		Run("click Icons/Home/icon_gift");
		Until("Detail: Login bonus");
		// The panel pops in and reloads its list once more while it opens.
		EngineHost.Step(60);
		Assert.Equal(6, ((JsonArray)player.userData["gifts"]).Count);
		Assert.Equal(6, Count(GameHost.Screen(), "(Clone)/Receive\n"));
		Run("click LobbyMode/GiftPanel/itemGrid/itemPrefab(Clone)/Receive#1");
		Assert.True(EngineHost.RunUntil(() => ((JsonArray)player.userData["gifts"]).Count == 5, 200));
		Assert.True(EngineHost.RunUntil(() => Count(GameHost.Screen(), "(Clone)/Receive\n") == 5, 200));
		Run("click LobbyMode/GiftPanel/itemGrid/itemPrefab(Clone)/Receive#1");
		Assert.True(EngineHost.RunUntil(() => ((JsonArray)player.userData["gifts"]).Count == 4, 200));
		Assert.True(EngineHost.RunUntil(() => Count(GameHost.Screen(), "(Clone)/Receive\n") == 4, 200));
	}

	// GiftPanel: a unit gift the full unit library can't take (unitAddFail) stays in the box and
	// the panel shows the game's own message.
	[Fact]
	public void OldLobbyGiftOverUnitCapShowsMessage()
	{
		player.userData["unitCap"] = ((JsonArray)player.userData["units"]).Count;
		EnterBase();
		Run("click Icons/Home/icon_gift");
		Until("Item: unit_2003");
		EngineHost.Step(60);
		Run("click LobbyMode/GiftPanel/itemGrid/itemPrefab(Clone)/Receive#4");
		Until("LobbyMode/MessageBox/Message: Claim gift failed unit");
		Assert.Equal(6, ((JsonArray)player.userData["gifts"]).Count);
	}

	// ItemPanel (the shop icon): the shop list's card opens the amount dialog; buying (BuyStuff)
	// takes the price from the record; too few gems shows the game's own message.
	[Fact]
	public void OldLobbyShopBuysItems()
	{
		player.userData["gold"] = 5000;
		player.userData["gem"] = 2;
		EnterBase();
		Run("click Icons/Home/icon_shop");
		Until("LobbyMode/ItemPanel/ItemGrid/ItemPrefab(Clone)/itemName: Item_3");
		Run("click LobbyMode/ItemPanel/ShopButton");
		Until("itemAmount: 50 Gold");
		// The item list's cards go at the end of the frame.
		EngineHost.Step(1);
		Run("click LobbyMode/ItemPanel/ItemGrid/ItemPrefab(Clone)#1");
		Until("buyItemPanel/itemNumLabel: 1");
		Run("click LobbyMode/ItemPanel/buyItemPanel/UpButton");
		Until("buyItemPanel/itemNumLabel: 2");
		Run("click LobbyMode/ItemPanel/buyItemPanel/OKButton");
		Until("LobbyMode/GoldLabel: 4,900");
		Assert.Equal(4900, (int)player.userData["gold"]);
		Run("click LobbyMode/ItemPanel/ItemGrid/ItemPrefab(Clone)#2");
		Until("buyItemPanel/itemNumLabel: 1");
		Run("click LobbyMode/ItemPanel/buyItemPanel/OKButton");
		Until("LobbyMode/MessageBox/Message: Error not enough gem");
		Assert.Equal(2, (int)player.userData["gem"]);
	}

	// QuestPanel: the area card lists its quests; with too little AP a quest card opens the shop's
	// AP items instead, and closing it still short of AP shows the game's own message. With the AP,
	// the card opens the difficulty dialog, whose button starts the card's stage at that difficulty.
	[Fact]
	public void OldLobbyQuestListOpensStage()
	{
		EnterBase();
		Run("click Icons/Home/icon_quest");
		Until("LobbyMode/QuestPanel/Grid/QuestAreaCardPrefab(Clone)");
		Run("click LobbyMode/QuestPanel/Grid/QuestAreaCardPrefab(Clone)#1");
		string screen = Until("Grid/QuestCardPrefab(Clone)/NumberLabel: QUEST 001");
		// The card of quest 1 among the area's cards (the list runs newest first).
		string card = "click LobbyMode/QuestPanel/Grid/QuestCardPrefab(Clone)#" + Count(screen.Substring(0, screen.IndexOf("NumberLabel: QUEST 001") + 12), "QuestCardPrefab(Clone)/NumberLabel:");
		string ap = ClientData.instance.UserData.AP;
		ClientData.instance.UserData.AP = "0";
		Run(card);
		Until("LobbyMode/ItemPanel/panelLabel");
		Run("click LobbyMode/ItemPanel/CloseButton");
		Until("LobbyMode/MessageBox/Message: Not enough AP");
		Run("click LobbyMode/MessageBox/OKButton");

		ClientData.instance.UserData.AP = ap;
		Run(card);
		Until("LobbyMode/QuestDiffPanel/TitleLabel: QUEST 001");
		Run("click LobbyMode/QuestDiffPanel/Difficulty1Button");
		Until("TurnCaption: 1/10", 400);
		Assert.Equal(1, QuestPassData.difficulty);
		Assert.Equal(1, QuestPassData.StageID);
	}

	// The next-stage button (GoNextStageButton) takes the stage after the highest cleared one: with
	// too little AP the shop's AP items open and closing them shows the game's own message; with
	// the AP, the quest list's difficulty dialog starts that stage at the chosen difficulty.
	[Fact]
	public void OldLobbyNextStageButtonStartsStage()
	{
		player.userData["questProgress"] = new JsonObject { ["1"] = 3 };
		EnterBase();
		Until("LobbyMode/nextStageButton/CaptionText: Go next stage 1-4");
		string ap = ClientData.instance.UserData.AP;
		ClientData.instance.UserData.AP = "0";
		Run("click LobbyMode/nextStageButton");
		Until("LobbyMode/ItemPanel/panelLabel");
		Run("click LobbyMode/ItemPanel/CloseButton");
		Until("LobbyMode/MessageBox/Message: Not enough AP");
		Run("click LobbyMode/MessageBox/OKButton");

		ClientData.instance.UserData.AP = ap;
		Run("click LobbyMode/nextStageButton");
		Until("LobbyMode/QuestDiffPanel/TitleLabel: QUEST 004");
		Run("click LobbyMode/QuestDiffPanel/Difficulty2Button");
		Until("TurnCaption: 1/3", 400);
		Assert.Equal(2, QuestPassData.difficulty);
		Assert.Equal(4, QuestPassData.StageID);
	}

	// A daily reward in the event queue: the login calendar shows with the game's message; once it
	// is closed the lobby's icons open their panels.
	[Fact]
	public void OldLobbyDailyRewardShowsCalendar()
	{
		Login("homepage/Marquee0:", 400);
		player.userData["eventQueue"] = new JsonArray(new JsonObject { ["type"] = "dailyRewardCheck", ["param"] = "" });
		Run("scene Base");
		Until("dailyRewardPanel/TheGrid/BonusReward(Clone)/NumLabel: x10", 600);
		Until("LobbyMode/MessageBox/Title: Login bonus");
		Run("click LobbyMode/MessageBox/OKButton");
		string screen = Until("Icons/Home/icon_gift\n");
		Assert.DoesNotContain("dailyRewardPanel/TheGrid", screen);
		Run("click Icons/Home/icon_gift");
		Until("Detail: Login bonus");
	}

	// LotteryPanel (the gacha icon): a card per lottery and combo; a confirmed draw (Lottery) takes
	// its price and shows the prize; too few gems shows the game's own message.
	[Fact]
	public void OldLobbyGachaDraws()
	{
		player.userData["gold"] = 1000;
		player.userData["gem"] = 1;
		EnterBase();
		Run("click Icons/Home/icon_gacha");
		Until("itemPrefab(Clone)/Title: Lottery_2( 100 Gold )");
		Run("click LobbyMode/LotteryPanel/itemGrid/itemPrefab(Clone)#3");
		Run("click LobbyMode/MessageBox/YesButton");
		Until("UIGachaLevelObject/prizeLabel:");
		Assert.Equal(900, (int)player.userData["gold"]);
		Run("click LobbyMode/LotteryPanel/itemGrid/itemPrefab(Clone)#1");
		Run("click LobbyMode/MessageBox/YesButton");
		Until("LobbyMode/MessageBox/Message: Error not enough gem");
		Assert.Equal(1, (int)player.userData["gem"]);
	}

	// BuyGemsPanel: the billing products are listed; buying one answers unpaid and the panel shows
	// the game's own failure message; the gems stay as they were.
	[Fact]
	public void OldLobbyBuyGemsAnswersUnpaid()
	{
		EnterBase();
		Run("click Icons/Home/icon_buygems");
		Until("ItemPrefab(Clone)/Title: Gem_300");
		int gems = (int)player.userData["gem"];
		Run("click LobbyMode/BuyGemsPanel/ItemGrid/ItemPrefab(Clone)/MoneyButton#1");
		Until("LobbyMode/MessageBox/Message: some error");
		Assert.Equal(gems, (int)player.userData["gem"]);
	}

	// SNSPanel: the room's posts (Fetch); a typed post (PostComment) joins the list; a post's card
	// asks to befriend its writer (Invite), and asking twice shows the game's own message.
	[Fact]
	public void OldLobbyChatPostsAndBefriends()
	{
		EnterBase();
		Run("click Icons/Home/icon_sns");
		Until("LobbyMode/SNSPanel/Grid/0/Name: Mira");
		Run("click LobbyMode/SNSPanel/PostButton");
		Run("type LobbyMode/SNSPanel/PostInputPanel Hello from the old lobby");
		Run("click LobbyMode/SNSPanel/PostInputPanel/OKButton");
		Until("Msg: Hello from the old lobby");
		Run("click LobbyMode/MessageBox/OKButton");
		Run("click LobbyMode/SNSPanel/Grid/0");
		Run("click LobbyMode/SNSPanel/addFriendPanel/OKButton");
		Until("LobbyMode/MessageBox/Message: Friend request sent");
		Run("click LobbyMode/MessageBox/OKButton");
		Run("click LobbyMode/SNSPanel/Grid/0");
		Run("click LobbyMode/SNSPanel/addFriendPanel/OKButton");
		Until("LobbyMode/MessageBox/Message: Befriend wait for reply");
	}

	static int Count(string text, string part)
	{
		int n = 0;
		for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
		return n;
	}

	// SystemPanel: the transfer code (GetTransferID) and the invite code (GetInviteCode) are shown
	// in the lobby's message box.
	[Fact]
	public void OldLobbySystemPanelShowsCodes()
	{
		EnterBase();
		Run("click Icons/Home/icon_sys");
		Until("LobbyMode/SystemPanel/PushCaption");
		Run("click LobbyMode/SystemPanel/TransferButton");
		Until("LobbyMode/MessageBox/Title: Account transfer");
		Run("click LobbyMode/MessageBox/OKButton");
		Run("click LobbyMode/SystemPanel/InviteCodeButton");
		Until("LobbyMode/MessageBox/Title: Invite code");
	}

	// RaidPanel: the raid icon lists the rooms of its quest (ListRooms): another player's room is a
	// card; a tap joins it (JoinRoom, the raid server) and lists the player as a member; leaving
	// closes the connection and lists the rooms again. A room gone meanwhile is refused with the
	// answer's code; a new room (CreateRoom) is the player's.
	[Fact]
	public void OldLobbyRaidRoomsAreJoinedAndCreated()
	{
		GameServer.Room other = server.Rooms.Create("20001", 7000, 1, 0, string.Empty);
		EnterBase();
		Run("click Icons/Home/icon_raid");
		Until("LobbyMode/RaidPanel/Grid/RaidHostObjectPrefab(Clone)/Name: " + other.roomUID);
		Run("click LobbyMode/RaidPanel/Grid/RaidHostObjectPrefab(Clone)");
		Until("LobbyMode/RaidPanel/title: Waiting");
		Until("LobbyMode/RaidPanel/Grid/RaidMemberObjectPrefab(Clone)/Name: 10001");
		Assert.Contains("10001", other.sequence);
		Run("click LobbyMode/RaidPanel/CloseButton");
		Until("LobbyMode/RaidPanel/title: Raid Search");
		Until("RaidHostObjectPrefab(Clone)/Name: " + other.roomUID);

		server.Rooms.Leave(other, "10001");
		server.Rooms.Leave(other, "20001");
		Run("click LobbyMode/RaidPanel/Grid/RaidHostObjectPrefab(Clone)");
		Until("error_RoomNotFound");
		Run("click LobbyMode/MessageBox/OKButton");

		Run("click LobbyMode/RaidPanel/CreateButton");
		Until("LobbyMode/RaidPanel/title: Waiting");
		Until("LobbyMode/RaidPanel/Grid/RaidMemberObjectPrefab(Clone)/Name: 10001");
		Assert.Contains(server.Rooms.List(7000, 1, 0), r => r.hostID == "10001");
	}

	// Scene "Team" (TeamMode, the team icon): the team view (UISelectTeam) picks a unit for a slot
	// from the unit list (ChooseTeammate), moves to the next team
	// (GoNextTeam); closing it sends the teams (CommitTeamData) and the record holds them.
	[Fact]
	public void OldTeamSceneEditsTeams()
	{
		EnterBase();
		Run("click Icons/Home/icon_team");
		Until("scene Team");
		EngineHost.Step(60);
		Run("click TeamMode/MainMenu/TeamButton");
		Until("Cards/Card1/NameLabel: unit_2002");
		// The view takes its card clicks from its first frame on.
		EngineHost.Step(1);
		Run("click TeamMode/SelectTeam/Cards/Card1");
		Pick("unit_2001");
		Until("Cards/Card1/NameLabel: unit_2001");
		// A second pick into an empty slot lists the units again, the replaced one among them. A
		// player's next click comes a frame later: the list's loading, ended by the close, stops then.
		EngineHost.Step(1);
		Run("click TeamMode/SelectTeam/Cards/Card2");
		Pick("unit_2002");
		Until("Cards/Card2/NameLabel: unit_2002");
		Run("click TeamMode/SelectTeam/NextButton");
		Assert.DoesNotContain("Cards/Card1/NameLabel: unit_", Until("Cards/Card0/NameLabel: Elin"));
		Run("click TeamMode/SelectTeam/CloseButton");
		Assert.True(EngineHost.RunUntil(() => (int)player.userData["teamCurrent"] == 1, 200));
		Assert.Equal("[0,2001,2002]", player.userData["team"]["t0"].ToJsonString());
		Until("TeamMode/MainMenu/TeamButton");
	}

	// Status view (a unit from the unit list): its team button opens the team view to move that
	// unit (SwapTeammate): a slot click swaps it with that slot's unit; closing goes back to the
	// unit and sends the team.
	[Fact]
	public void OldTeamSceneSwapsFromStatusView()
	{
		EnterBase();
		Run("click Icons/Home/icon_team");
		Until("scene Team");
		EngineHost.Step(60);
		Run("click TeamMode/MainMenu/UnitsButton");
		Pick("unit_2002");
		Until("StatusView/TitleName: title_2002 unit_2002");
		Run("click TeamMode/StatusView/teamEditButton");
		Until("Cards/Card1/NameLabel: unit_2002");
		EngineHost.Step(1);
		Run("click TeamMode/SelectTeam/Cards/Card0");
		Until("Cards/Card0/NameLabel: unit_2002");
		Run("click TeamMode/SelectTeam/CloseButton");
		Until("StatusView/TitleName: title_2002 unit_2002");
		Assert.True(EngineHost.RunUntil(() => player.userData["team"]["t0"].ToJsonString() == "[2002,0]", 200));
	}

	// Status view: its promote button sends PromoteUnit and reloads the user data. Unit 2001 would
	// become 2002, which the player has: refused, nothing spent; 2002 becomes 2003 for its gold, items and karma.
	[Fact]
	public void OldTeamScenePromotesFromStatusView()
	{
		EnterBase();
		Run("click Icons/Home/icon_team");
		Until("scene Team");
		EngineHost.Step(60);
		Run("click TeamMode/MainMenu/UnitsButton");
		Pick("unit_2001");
		Until("StatusView/TitleName: title_2001 unit_2001");
		Run("click TeamMode/StatusView/promoteButton");
		EngineHost.Step(30);
		Assert.Equal("2001,2002", string.Join(",", ((JsonArray)player.userData["units"]).Select(u => (int)u["id"]).Where(id => id / 1000 == 2)));
		Assert.Equal(5000, (int)player.userData["gold"]);
		Run("click TeamMode/backButton");
		Run("click TeamMode/MainMenu/UnitsButton");
		Pick("unit_2002");
		Until("StatusView/TitleName: title_2002 unit_2002");
		player.userData["items"].AsArray().Add(new JsonObject { ["id"] = 17, ["num"] = 4 });
		player.userData["karma"] = 50;
		Run("click TeamMode/StatusView/promoteButton");
		Assert.True(EngineHost.RunUntil(() => ClientData.instance.UserData.GetUnitObjByID(2003) != null, 200));
		Assert.Equal(0, (int)player.userData["gold"]);
	}

	// Scene "Base", the team panel (TeamPanel, LobbyMode.handleLaunchTeamPanel): the members view
	// keeps its last member ("Team size can not be zero"); the all-units view deploys units;
	// closing sends the team (CommitTeamData) and the record holds it.
	[Fact]
	public void OldLobbyTeamPanelEditsTeam()
	{
		OpenTeamPanel();
		Run("click LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)/ChangeButton#2");
		Until("LobbyMode/TeamPanel/LimitLabel: 1/ 4");
		// A player's next click comes a frame later, on the rebuilt cards.
		EngineHost.Step(1);
		Run("click LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)/ChangeButton#1");
		Until("LobbyMode/MessageBox/Message: Team size can not be zero");
		Run("click LobbyMode/MessageBox/OKButton");
		Run("click LobbyMode/TeamPanel/Button2ndTeam");
		Until("LobbyMode/TeamPanel/LimitLabel: 6/ 30");
		EngineHost.Step(1);
		Run("click LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)/ChangeButton#2");
		Run("click LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)/ChangeButton#4");
		Run("click LobbyMode/TeamPanel/CloseButton");
		Assert.True(EngineHost.RunUntil(() => player.userData["team"]["t0"].ToJsonString() == "[0,2001,3003]", 200));
	}

	// The team panel's card opens the unit's detail (UnitDetailInfo); Dismiss asks twice, then
	// sends Dismiss: the unit leaves the record for its karma, and the panel comes back without it.
	[Fact]
	public void OldLobbyDetailDismissesUnit()
	{
		OpenDetail(4, "unit_3003");
		Run("click LobbyMode/UnitDetailInfo/dismissButton");
		Until("LobbyMode/MessageBox/Message: Team dismiss caption");
		Run("click LobbyMode/MessageBox/YesButton");
		Until("LobbyMode/MessageBox/Message: Team dismiss double caption");
		Run("click LobbyMode/MessageBox/YesButton");
		Until("LobbyMode/TeamPanel/LimitLabel: 5/ 30");
		Assert.DoesNotContain(((JsonArray)player.userData["units"]), u => (int)u["id"] == 3003);
		Assert.True((int)player.userData["karma"] > 0);
	}

	// The detail's story button (TriggerCharacterStory) shows the unit's story, and hides it again.
	[Fact]
	public void OldLobbyDetailShowsStory()
	{
		OpenDetail(2, "unit_2001");
		Run("click LobbyMode/UnitDetailInfo/StoryButton");
		Until("LobbyMode/UnitDetailInfo/StoryGroup/Label: story_2001");
		Run("click LobbyMode/UnitDetailInfo/StoryButton");
		Assert.DoesNotContain("StoryGroup/Label", Until("LobbyMode/UnitDetailInfo/Name: unit_2001"));
	}

	// The detail's skill slots: a fixed slot is refused ("Is fixed skill"); a filled slot is
	// emptied and a skill from the list (SkillSelector, ItemInfo) equipped, each sent with
	// CommitSkill; a skill another slot holds is refused ("Has exsisted skill").
	[Fact]
	public void OldLobbyDetailEquipsSkill()
	{
		OpenDetail(2, "unit_2001");
		Run("click LobbyMode/UnitDetailInfo/Skill1");
		Until("LobbyMode/MessageBox/Message: Is fixed skill");
		Run("click LobbyMode/MessageBox/OKButton");
		Run("click LobbyMode/UnitDetailInfo/Skill2");
		Until("LobbyMode/UnitDetailInfo/Skill2: Change new skill");
		Run("click LobbyMode/UnitDetailInfo/Skill2");
		Until("ItemPrefab(Clone)/itemName: Skill_5");
		Run("click LobbyMode/SkillSelector/ItemGrid/ItemPrefab(Clone)#2");
		JsonNode unit = ((JsonArray)player.userData["units"]).First(u => (int)u["id"] == 2001);
		Assert.True(EngineHost.RunUntil(() => (int?)unit["skill2"] == 5, 200));
		Until("LobbyMode/UnitDetailInfo/Skill2: Skill_5");
		// The list closes in two steps of 0.45 s.
		EngineHost.Step(30);
		Run("click LobbyMode/UnitDetailInfo/Skill3");
		Assert.True(EngineHost.RunUntil(() => (int?)unit["skill3"] == -1, 200));
		Run("click LobbyMode/UnitDetailInfo/Skill3");
		Until("ItemPrefab(Clone)/itemName: Skill_5");
		Run("click LobbyMode/SkillSelector/ItemGrid/ItemPrefab(Clone)#2");
		Until("LobbyMode/MessageBox/Message: Has exsisted skill");
		Assert.Equal(-1, (int)unit["skill3"]);
	}

	// The item panel's exp book (item 14; the list walks Item.txt's ids from 0) opens the team
	// panel's item view (TeamPanel.SelectTeam4rd); a confirmed card uses one on that unit (UseItem):
	// its exp rises. A unit at its highest level is refused with the game's own message. Closed,
	// the team panel's card opens the unit's detail again, showing the new exp.
	[Fact]
	public void OldLobbyExpBookLevelsUnit()
	{
		JsonArray units = (JsonArray)player.userData["units"];
		JsonNode maxed = units.First(u => (int)u["id"] == 3003);
		maxed["lv"] = 30;
		maxed["exp"] = ((JsonArray)JsonNode.Parse(File.ReadAllText(Path.Combine(resources, "StaticData", "LevelInfo.txt")))).Where(r => (int)r["Level"] < 30).Sum(r => (int)r["expType"][1]);
		JsonNode books = ((JsonArray)player.userData["items"]).First(i => (int)i["id"] == 14);
		EnterBase();
		Run("click Icons/Home/icon_shop");
		Until("ItemGrid/ItemPrefab(Clone)/itemName: Item_14");
		EngineHost.Step(1);
		Run("click LobbyMode/ItemPanel/ItemGrid/ItemPrefab(Clone)#7");
		Until("LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)/Name: unit_4002");
		Run("click LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)#2");
		Until("LobbyMode/MessageBox/Message: Confirm item use to unit msg: unit_2001, Item_14");
		Run("click LobbyMode/MessageBox/YesButton");
		Assert.True(EngineHost.RunUntil(() => (int)units.First(u => (int)u["id"] == 2001)["exp"] == 1 && (int)books["num"] == 2, 200));
		EngineHost.Step(30);
		Run("click LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)#4");
		Until("LobbyMode/MessageBox/Message: Confirm item use to unit msg: unit_3003, Item_14");
		Run("click LobbyMode/MessageBox/YesButton");
		Until("LobbyMode/MessageBox/Message: Error maxiuxm unit level");
		Assert.Equal(2, (int)books["num"]);
		Run("click LobbyMode/MessageBox/OKButton");
		Run("click LobbyMode/TeamPanel/CloseButton");
		Run("click LobbyMode/ItemPanel/CloseButton");
		EngineHost.Step(60);
		Run("click LobbyMode/TeamButton");
		Until("LobbyMode/TeamPanel/LimitLabel: 2/ 4");
		Run("click LobbyMode/TeamPanel/Button2ndTeam");
		Until("LobbyMode/TeamPanel/LimitLabel: 6/ 30");
		EngineHost.Step(1);
		Run("click LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)#2");
		Until("LobbyMode/UnitDetailInfo/Exp: 1/50");
	}

	void OpenTeamPanel()
	{
		EnterBase();
		Run("click LobbyMode/TeamButton");
		Until("LobbyMode/TeamPanel/LimitLabel: 2/ 4");
	}

	/// <summary>The team panel's all-units view, and the detail of its card n.</summary>
	void OpenDetail(int card, string name)
	{
		OpenTeamPanel();
		Run("click LobbyMode/TeamPanel/Button2ndTeam");
		Until("LobbyMode/TeamPanel/LimitLabel: 6/ 30");
		EngineHost.Step(1);
		Run("click LobbyMode/TeamPanel/Grid/UnitCardPrefab(Clone)#" + card);
		Until("LobbyMode/UnitDetailInfo/Name: " + name);
	}

	/// <summary>Clicks the unit list's card named name.</summary>
	static void Pick(string name)
	{
		string line = Until("/NameLabel: " + name + "\n").Split('\n').First(l => l.Contains("CharSelector/Grid/") && l.EndsWith("/NameLabel: " + name));
		Run("click " + line.Trim().Substring(0, line.Trim().IndexOf("/NameLabel")));
	}
}
