using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// PvP, the guild dungeon's battle and the guild arena,
// from the start as a player runs them. The sign-in account (10001) is given player 20001's record.
public class ArenaJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "arenajob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;

	public ArenaJobTests()
	{
		EngineHost.Reset();
		ClientData.instance = new ClientData();
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		player = SignInAs(server, "20001");
		player.notices.Clear();
		player.userData["eventQueue"] = new JsonArray();

		KnightsTabPage.serverCoolDownTime = 0f;
		Device(data, port);
	}

	void SignIn()
	{
		Login("homepage/Marquee0:", 400);
	}

	// A member of guild G1 with three GvG teams, from the lobby to the guild page's GVG tab.
	void GVGTab()
	{
		player.userData["guildID"] = "G1";
		player.userData["guildJob"] = "member";
		player.userData["knightGVGTeam"] = JsonNode.Parse("{\"gt0\":[2001],\"gt1\":[2002],\"gt2\":[0]}");
		SignIn();
		Run("click " + Frame + "homepage/knightsGuildButton");
		Until("knightsinfo/achievementTitleLabel: Guild achievements: Oakhall");
		Run("click " + Frame + "knightspage/tabBar/GVGTab");
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	// From the older lobby: the PvP icon lists the other players (GetPVPList, their
	// avatars, the own score); "no" in the confirm box starts nothing; "yes" on Mira starts a
	// battle on the PvP map (CreateStage with her UID) whose enemies are her team at their levels.
	[Fact]
	public void PvPListsOpponentsAndFightsTheChosenTeam()
	{
		SignIn();
		Run("scene Base");
		Until("LobbyMode/NameLabel: Elin", 400);
		Run("click Icons/Home/icon_pvp");
		string screen = Until("PVPSelectorPanel/scoreText: 1000", 300);
		Assert.Contains("itemPrefab(Clone)/NameLabel: Mira\n  LobbyMode/PVPSelectorPanel/itemGrid/itemPrefab(Clone)/LevelLabel: Lv 22\n", screen);
		Assert.Equal(6, Names(screen).Length);
		string card = "click LobbyMode/PVPSelectorPanel/itemGrid/itemPrefab(Clone)#";
		Run(card + (1 + Array.IndexOf(Names(screen), "Mira")));
		Until("MessageBox/Message: Start quest yes or no");
		Run("click LobbyMode/MessageBox/NoButton");
		EngineHost.Step(60);
		Assert.Contains("scene Base", GameHost.Screen());
		Run(card + (1 + Array.IndexOf(Names(screen), "Mira")));
		Run("click LobbyMode/MessageBox/YesButton");
		Until("TurnCaption: 1/", 400);
		List<Unit> enemies = SceneController.GetInstance().Units.FindAll(u => u.Team == 3);
		Assert.Equal(new[] { 0, 2001 }, enemies.ConvertAll(u => u.UnitID).ToArray());
		Assert.Equal(new[] { 12, 10 }, enemies.ConvertAll(u => u.Lv).ToArray());
		Assert.All(enemies, u => Assert.Equal("20002", u.ownerUID));
		Assert.True(QuestPassData.IsPvP);
		Assert.Equal("20002", ClientData.instance.stageCache.enemyUID);
	}

	// From the new UI: the quest page's PvP tab shows the PvP map (area 9999, its stage 1
	// selected) over the opponents' list, filled as the page opens (anew, each opponent once, when
	// the tab is left and opened again); a card picks Mira (no battle yet), the map's go opens the
	// deploy page (1 AP, as the server charges), whose start sends CreateStage with her UID: the
	// battle's enemies are her team. Won, the score moves from 1000 to 1020 (the old one shown beside).
	[Fact]
	public void QuestPagePvPTabFightsThePickedOpponent()
	{
		SignIn();
		Run("click " + Frame + "homepage/QuestButton");
		Until("questpage/PvPTab");
		Run("click " + Frame + "questpage/PvPTab");
		string screen = Until("pvpstage/PVPSelectorPanel/scoreText: 1000", 300);
		Assert.Contains("pvpstage/TheGrid/CardPrefab(Clone)/NameLabel: PvP\n", screen);
		Assert.Equal(6, Names(screen).Length);
		// Leaving the tab and coming back lists each opponent once.
		Run("click " + Frame + "questpage/MainTab");
		Run("click " + Frame + "questpage/PvPTab");
		EngineHost.Step(30);
		screen = Until("itemPrefab(Clone)/NameLabel: Mira", 300);
		Assert.Equal(6, Names(screen).Length);
		Run("click " + Frame + "pvpstage/PVPSelectorPanel/itemGrid/itemPrefab(Clone)#" + (1 + Array.IndexOf(Names(screen), "Mira")));
		EngineHost.Step(30);
		Assert.Contains("scene UISystem", GameHost.Screen());
		Run("click " + Frame + "pvpstage/goStageButton");
		Assert.Contains("maindeploy/apCostLabel: Consume AP n: 1\n", Until("maindeploy/stageLabel: PvP"));
		Run("click " + Frame + "maindeploy/StartButton");
		Until("TurnCaption: 1/", 400);
		Assert.Equal(new[] { 9999, 1 }, new[] { QuestPassData.AreaID, QuestPassData.StageID });
		Assert.True(QuestPassData.IsPvP);
		Assert.Equal("20002", ClientData.instance.stageCache.enemyUID);
		List<Unit> enemies = SceneController.GetInstance().Units.FindAll(u => u.Team == 3);
		Assert.Equal(new[] { 0, 2001 }, enemies.ConvertAll(u => u.UnitID).ToArray());
		Assert.All(enemies, u => Assert.Equal("20002", u.ownerUID));
		// Back on the PvP tab.
		Assert.Contains("PVPSelectorPanel/oldScoreText: 1000\n", Win("pvpstage/PVPSelectorPanel/scoreText: 1020"));
		Assert.Equal("8.5", player.userData["AP"].ToString());
	}

	// The dungeon's battle: an open zone's go button opens the team list (a member whose
	// main unit reaches the zone's level); an empty team is refused with the game's message; the
	// second team tab shows that team, and go commits it and enters the zone (EnterDungeon): the
	// battle starts with that team and its time limit (UpdatePlayerEndTime). Won (auto battle), its
	// end (BattleEnd, the units' HP) takes the boss's HP lost off the zone's and ranks the damage.
	[Fact]
	public void DungeonTeamListStartsTheZonesBattle()
	{
		string page = DungeonTeamList();
		Run("click " + page + "teamListRightPage/GoButton");
		Until("message/Message: Team size can not be zero\n");
		Run("click " + Frame + "message/OKButton");
		Run("click " + page + "teamListPage/Tab_1");
		Run("click " + page + "teamListRightPage/GoButton");
		Until("TurnCaption: 1/", 400);
		List<int> team = SceneController.GetInstance().Units.FindAll(u => u.Team == 0).ConvertAll(u => u.UnitID);
		Assert.Equal(new[] { 0, 2002 }, new SortedSet<int>(team));
		Assert.True(ClientData.instance.guildDungeon.IsInDungeonBattle());
		Assert.True(EngineHost.RunUntil(() => ClientData.instance.guildDungeon.GetCurBattleLeftTime() > 0, 300));
		Assert.Equal(1, (int)player.userData["knightGVETeamCurrent"]);
		Assert.Single(Zones()[0]["curPlayersEndTime"].AsArray());
		// The boss (unit 4001, level 5 on the zone's stage: 402 HP) beaten; the member leaves the zone,
		// whose 32000 HP lose 402; the rank lists his damage after the seeded members'.
		Win("homepage/Marquee0:", false);
		Assert.False(ClientData.instance.guildDungeon.IsInDungeonBattle());
		Assert.Empty(Zones()[0]["curPlayersEndTime"].AsArray());
		Until("homepage/knightsGuildButton", 600);
		Run("click " + Frame + "homepage/knightsGuildButton");
		Until("knightsinfo/achievementTitleLabel: Guild achievements: Oakhall");
		Run("click " + Frame + "knightspage/tabBar/DungeonTab");
		Until("dungeonObj(Clone)/progressNum: 31598", 300);
		Run("click " + page + "DamageRankButton");
		string rank = Until("damageNumLabel: 402", 300);
		Assert.Contains("playerNameLabel: Elin\n", rank);
	}

	// A member of guild G1 whose avatar reaches the zone's level, from the lobby to the dungeon
	// tab's team list of its open zone; the dungeon page's path.
	string DungeonTeamList()
	{
		player.userData["guildID"] = "G1";
		player.userData["guildJob"] = "member";
		player.userData["units"][0]["lv"] = 20;
		player.userData["units"][0]["exp"] = 9500;
		player.userData["knightGVETeam"] = JsonNode.Parse("{\"kt0\":[],\"kt1\":[0,2002],\"kt2\":[]}");
		SignIn();
		Run("click " + Frame + "homepage/knightsGuildButton");
		Until("knightsinfo/achievementTitleLabel: Guild achievements: Oakhall");
		Run("click " + Frame + "knightspage/tabBar/DungeonTab");
		string page = Frame + "knightdungeonpage/";
		Until("dungeonObj(Clone)/buttonLabel: Can enter knight dungeon zone", 300);
		Run("click " + page + "InfoGrid/dungeonObj(Clone)/GoButton#1");
		return page;
	}

	// Resumed: a dungeon battle left by quitting the program (saved after its setup) is
	// taken up again at the next sign-in on that device, with its team, as a quest battle is.
	[Fact]
	public void DungeonBattleQuitMidwayResumesAtTheNextSignIn()
	{
		string page = DungeonTeamList();
		Run("click " + page + "teamListPage/Tab_1");
		Run("click " + page + "teamListRightPage/GoButton");
		Until("TurnCaption: 1/", 400);
		Assert.True(EngineHost.RunUntil(() => File.Exists(Path.Combine(data, "RC_TacticsSave")) && new FileInfo(Path.Combine(data, "RC_TacticsSave")).Length > 0, 300), "no battle save");

		// The same device again (a new process).
		Device(data, server.Port);
		SignInAgainIntoTheBattle();
		Until("TurnCaption: 1/", 600);
		Until("UnitBattleThumb(Clone)/nameLabel: Elin");
		List<int> team = SceneController.GetInstance().Units.FindAll(u => u.Team == 0).ConvertAll(u => u.UnitID);
		Assert.Equal(new[] { 0, 2002 }, new SortedSet<int>(team));
	}

	// The guild's GVG tab starts the arena (scene GuildArena: EnterGuildArena, then the
	// round's state polled): both sides and the defence show. Repairing with the first team adds
	// to the castle; the third team is still cooling down, so choosing it offers to buy the
	// cool-down off (ResetArenaTeamCD), after which it repairs too. A chat line is posted; an
	// attack is fought and won (auto battle): its end (GvGBattleEnd, the units' HP) takes 100 off
	// the enemy's castle for each of the team's units standing on the map (one, placed once) and adds as
	// much to our score; back returns to the lobby.
	[Fact]
	public void GuildArenaRepairsWithTeamsChatsAndLeaves()
	{
		GVGTab();
		// The page's team button opens the guild team page on the GvG team; a change is sent at once.
		Run("click " + Frame + "knightsgvg/EditTeamButton");
		Until("Teammate0/NameLabel: unit_2001");
		Run("click " + Frame + "editknightteampage/Teammates/GridUI/Teammate1");
		Until("changeknightteammatepage/TheGrid/000000/NameLabel: unit_3003");
		Run("click " + Frame + "changeknightteammatepage/TheGrid/000000");
		Until("Teammate1/NameLabel: unit_3003");
		Assert.True(EngineHost.RunUntil(() => player.userData["knightGVGTeam"]["gt0"].ToJsonString() == "[2001,3003]", 100));
		Run("click " + Frame + "knightsgvg/StartButton");
		string screen = Until("GVGbasicPage/myDefendNumLabel: 800 /1000", 300);
		Assert.Contains("GVGbasicPage/myKnightName: Oakhall\n", screen);
		Assert.Contains("GVGbasicPage/enemyDefendNumLabel: 950 /1000\n", screen);

		Run("click GVGbasicPage/basicPage/FixButton");
		Run("click GVGbasicPage/attackPage/Team1");
		Until("GVGbasicPage/myDefendNumLabel: 850 /1000", 300);
		Run("click GVGbasicPage/basicPage/FixButton");
		Run("click GVGbasicPage/attackPage/Team3");
		Until("msgBox/Title: GVG buy team cold down title");
		// A buy-off the server refuses (the guild out of the arena for it) ends, and the game goes on.
		player.userData["guildID"] = "G9";
		Run("click GVGbasicPage/msgBox/YesButton");
		EngineHost.Step(10);
		player.userData["guildID"] = "G1";
		Run("click GVGbasicPage/attackPage/Team3");
		Until("msgBox/Title: GVG buy team cold down title");
		Run("click GVGbasicPage/msgBox/YesButton");
		EngineHost.Step(30);
		Run("click GVGbasicPage/attackPage/Team3");
		Until("GVGbasicPage/myDefendNumLabel: 900 /1000", 300);

		Run("type GVGbasicPage/basicPage/chatRoomSendLabel Ready");
		Run("click GVGbasicPage/basicPage/SendButton");
		Assert.True(EngineHost.RunUntil(() => Array.Exists(ClientData.instance.kgArena.GetRecentChatData(), c => c.name == "Elin" && c.text == "Ready"), 100));
		// Attack with the second team: into battle on the arena's map, won; back at the arena.
		Run("click GVGbasicPage/basicPage/AttackButton");
		Run("click GVGbasicPage/attackPage/Team2");
		Until("TurnCaption: 1/", 400);
		Assert.Equal(new[] { 2002 }, SceneController.GetInstance().Units.FindAll(u => u.Team == 0).ConvertAll(u => u.UnitID));
		screen = Win("GVGbasicPage/enemyDefendNumLabel: 850 /1000");
		Assert.Contains("GVGbasicPage/myScore: 220\n", screen);
		Assert.False(ClientData.instance.kgArena.IsBattling());
		Run("click GVGbasicPage/basicPage/BackButton");
		Until("homepage/Marquee0:", 400);
	}

	// The round's results, defence and the round's end: the GVG page's reward button opens
	// the round's results (the configured page) in the home page's web view; an enemy waits at the
	// castle (the page counts him); defending with the first team fights him on the arena's map
	// (ToFaceGuildAttack, then CreateStage) and a retreat comes back to the arena; with nobody left
	// to face, the next defence is called off with the game's message. When the round's time runs
	// out, its end is asked for (AskArenaEnd) and the result page shows.
	[Fact]
	public void GuildArenaDefendsThenTheRoundEndsOnTheResultPage()
	{
		GVGTab();
		Run("click " + Frame + "knightsgvg/RewardButton");
		object view = typeof(WebViewFrame).GetField("webViewObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(BaseLobbyMode.instance.GetHomePageWebView().webViewFrame);
		Assert.Equal(ClientData.GetGVGPageSettings().resultWebURL, ((WebViewObject)view).Url);
		Run("click " + Frame + "knightsgvg/StartButton");
		Until("GVGbasicPage/enemyAttackNumLabel: 1\n", 300);
		Run("click GVGbasicPage/basicPage/DefendButton");
		Run("click GVGbasicPage/attackPage/Team1");
		Until("TurnCaption: 1/", 400);
		Assert.Equal(new[] { 2001 }, new SortedSet<int>(SceneController.GetInstance().Units.FindAll(u => u.Team == 0).ConvertAll(u => u.UnitID)));
		Run("click StageMode/RetreatButton");
		Until("StageMode/MsgBox/Message: Retreat msg");
		Run("click StageMode/MsgBox/YesButton");
		Until("GVGbasicPage/enemyAttackNumLabel: 0\n", 600);
		Run("click GVGbasicPage/basicPage/DefendButton");
		Run("click GVGbasicPage/attackPage/Team2");
		Until("GVGbasicPage/msgBox/Message: GVG cancel attack label", 300);
		Run("click GVGbasicPage/msgBox/YesButton");
		// The round's time runs out (the stand-in's clock for it set to now).
		object commands = typeof(GameServer.Server).GetField("commands", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(server);
		commands.GetType().GetField("arenaEnd", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(commands, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		string end = Until("GVGbasicPage/resultPage/CloseButton", 600);
		Assert.DoesNotContain("GVGbasicPage/basicPage/DefendButton", end);
	}

	// Auto battle plays the battle to a win (its enemies weakened to 1 HP first, a test's shortcut,
	// when weaken), and the result screens are gone through until the screen shows text; the screen then.
	static string Win(string text, bool weaken = true)
	{
		if (weaken) SceneController.GetInstance().Units.FindAll(u => u.Team == 3).ForEach(u => u.HP = 1);
		AutoBattle();
		return PastResult(text, 3000);
	}

	JsonArray Zones()
	{
		using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient())
		{
			string wire = http.PostAsync("http://127.0.0.1:" + server.Port + "/GetGuildDungeonData", new System.Net.Http.StringContent("{\"uid\":\"10001\",\"param\":{\"UID\":\"10001\"}}")).Result.Content.ReadAsStringAsync().Result;
			return (JsonArray)JsonNode.Parse((string)JsonNode.Parse(wire)["result"])["data"];
		}
	}

	static string[] Names(string screen)
	{
		List<string> names = new List<string>();
		foreach (string line in screen.Split('\n'))
			if (line.Contains("PVPSelectorPanel/itemGrid/itemPrefab(Clone)/NameLabel: ")) names.Add(line.Substring(line.IndexOf(": ") + 2));
		return names.ToArray();
	}
}
