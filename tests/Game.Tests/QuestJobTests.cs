using System;
using System.IO;
using UnityEngine;
using Xunit;
using static HostSteps;

public class QuestJobTests
{
	// The tutorial battle: a device without local data takes the prologue from scene 0 into
	// the Stage scene, without any user data; the tutorial's own units face the enemies, the enemy
	// turn moves them, and retreating (which the tutorial commits nowhere) ends back in "Op".
	[Fact]
	public void TutorialBattleFromTheStartEndsBackInOp()
	{
		Play((server, data, port) =>
		{
			Boot(data, port);
			GameHost.Start();
			Until("InitMode/TouchObject");
			Run("click InitMode/TouchObject");
			Until("InitMode/msgBox/Message:");
			Run("click InitMode/msgBox/YesButton");
			string stage = Until("PanelInfomation/TurnCaption: 1/6", 600);
			Assert.Contains("scene Stage", stage);
			Assert.Null(ClientData.instance.UserData);
			SceneController sc = SceneController.GetInstance();
			Assert.Equal(new[] { 4001, 4002, 2001, 2002 }, sc.Units.ConvertAll(u => u.UnitID).ToArray());
			Unit enemy = sc.Units[0];
			int x = enemy.gridPos.X, y = enemy.gridPos.Y;

			Run("click SceneController/PanelInfomation/ActionList/EndTurnButton");
			Assert.True(EngineHost.RunUntil(() => enemy.gridPos.X != x || enemy.gridPos.Y != y, 300), "the enemy did not move");

			Run("click StageMode/RetreatButton");
			Until("StageMode/MsgBox/YesButton");
			Run("click StageMode/MsgBox/YesButton");
			Until("scene Op", 300);
		});
	}

	// From the lobby (the sign-in account 10001 is given 20001's record): the home
	// page's quest button opens the quest page; an area card enters its stages; a stage card, go,
	// the deploy page's start makes the CreateStage call and the battle scene loads (AP charged
	// once through ConfirmCreateStage); the menu's unlock uses one auto-battle scroll and turns
	// auto battle on, which plays the turn. Not checked here (too many frames): the auto battle
	// playing on to a win or a loss.
	[Fact]
	public void LobbyQuestBattle()
	{
		Play((server, data, port) =>
		{
			GameServer.Player player = SignInAs(server, "20001");
			double AP = APOf(player);
			Boot(data, port);
			Login("topstate/NameLabel: Elin\n");
			// Stage 1-1 (the third card: the page lists the newest stage first).
			Deploy("#3");
			string stage = Until("PanelInfomation/TurnCaption: 1/10", 600);
			Assert.Contains("scene Stage", stage);
			// The loading window found a comic to show.
			Assert.NotNull(ClientData.instance.loadScrCache.GetCachedImg(null));
			Unit first = SceneController.GetInstance().Units.Find(u => u.Team == 0);
			int x = first.gridPos.X, y = first.gridPos.Y;
			AutoBattle();
			// One auto-battle scroll (item 9) used, and the stage's AP charged once the battle started.
			Assert.True(EngineHost.RunUntil(() => player.userData["items"].ToJsonString().Contains("{\"id\":9,\"num\":1}"), 300), player.userData["items"].ToJsonString());
			Assert.Equal(AP - 5, APOf(player), 3);
			// Auto battle plays the player's turn (each unit moves and attacks), the enemy's turn
			// follows and the second turn begins.
			Until("PanelInfomation/TurnCaption: 2/10", 1500);
			Assert.True(first.gridPos.X != x || first.gridPos.Y != y, "the unit did not move");
		});
	}

	// A win: stage 1-3 (one enemy, won by wiping the enemies, as its condition says; its free cells
	// strewn with the stage's chests, 10 gold each) played with auto battle from the
	// lobby, its enemy weakened to 1 HP first (a test's shortcut: the team's two blows only just
	// beat its HP, and a blocked one loses the only turn): the units that step on a chest open it
	// (CheckChest); the clear panel, then the result
	// screen (the stage's gold, its reward, the opened chests, the team's exp), whose continue
	// button shows the chest's item, then steps through to the end; Quit commits the win
	// (CommitBattleResult, result "true", the opened count) and the lobby shows the gold with the
	// chests', and the server has the stage passed, its reward given and the team's exp raised.
	[Fact]
	public void WinShowsTheResultScreenAndReturnsToTheLobby()
	{
		Play((server, data, port) =>
		{
			GameServer.Player player = SignInAs(server, "20001");
			int exp = (int)player.userData["units"][0]["exp"];
			Boot(data, port);
			Login("topstate/NameLabel: Elin\n");
			Deploy("#2");
			Until("PanelInfomation/TurnCaption: 1/1", 600);
			SceneController.GetInstance().Units.Find(u => u.Team != 0).HP = 1;
			AutoBattle();
			string result = Until("UIBattleResultScene/ContinueButton", 900);
			Assert.Contains("UIBattleResultScene/IncommingGoldLabel: 120", result);
			Assert.Contains("UIBattleResultScene/RewardItemLabel0: Item_9   x 1", result);
			Assert.Contains("UIBattleResultScene/PickedItemLabel0: Stage opened chest", result);
			Assert.Contains("UIBattleResultScene/ExpCard1/Name: Elin", result);
			int opened = QuestPassData.OpenedChest;
			Assert.InRange(opened, 1, 3);
			// Continue: the chest's item, the exp page, then the end.
			Run("click UIBattleResultScene/ContinueButton");
			Until("GetItem/label: Pick item at battle caption", 300);
			Until("UIBattleResultScene/ContinueButton", 300);
			Run("click UIBattleResultScene/ContinueButton");
			Until("UIBattleResultScene/ContinueButton", 300);
			Run("click UIBattleResultScene/ContinueButton");
			Until("topstate/GoldLabel: " + (5120 + 10 * opened), 300);
			Assert.Equal("{\"1\":[1,0,0,1]}", player.userData["questComplete"].ToJsonString());
			Assert.Equal("{\"1\":3}", player.userData["questProgress"].ToJsonString());
			// The progress the result screen showed: 1 level cleared of the area's 12 (4 stages, 3
			// difficulties each). Back on the stage page the won stage is cleared at easy (not new),
			// the first is still new; the area card shows the same progress, rounded down.
			Assert.Contains("UIBattleResultScene/ProgressRateLabel: 8.33%", result);
			Run("click ____GameObject/UIFrame/maindeploy/BackButton");
			Until("mainstage/TheGrid/CardPrefab(Clone)");
			EngineHost.Step(2);
			QuestStageCard[] cards = GameObject.Find("____GameObject/UIFrame/mainstage/TheGrid").GetComponentsInChildren<QuestStageCard>(false);
			QuestStageCard won = Array.Find(cards, c => c.stage == 3), first = Array.Find(cards, c => c.stage == 1);
			Assert.Equal(1, won.diffFinish);
			Assert.False(won.NewSprite.gameObject.activeSelf);
			Assert.True(first.NewSprite.gameObject.activeSelf);
			Run("click ____GameObject/UIFrame/mainstage/BackButton");
			Until("mainsection/TheGrid/CardPrefab(Clone)/ProgressLabel: 8%", 300);
			// The scroll auto battle used, and the reward's scroll.
			Assert.Contains("{\"id\":9,\"num\":2}", player.userData["items"].ToJsonString());
			Assert.True((int)player.userData["units"][0]["exp"] > exp);
			Assert.Null(player.userData["stageCache"]);
		});
	}

	// A loss, retry, close and retreat: in stage 1-3's only turn a unit 2002 uses its skill
	// by hand from its button on the enemy, the total-buff view lists the buffs, and ending the
	// turn without the kill loses it (the turn limit); Retry commits the loss as a retry and
	// restarts the stage in place (the server keeps it; saved again); lost again, Close hides the
	// panel, and the retreat (StageMode.Exit, yes) commits result "false" and returns to the
	// lobby. The AP is charged once.
	[Fact]
	public void LossRetryCloseAndRetreat()
	{
		Play((server, data, port) =>
		{
			GameServer.Player player = SignInAs(server, "20001");
			double AP = APOf(player);
			Boot(data, port);
			Login("topstate/NameLabel: Elin\n");
			Deploy("#2");
			Until("PanelInfomation/TurnCaption: 1/1", 600);
			ByHand(SceneController.GetInstance().Units.Find(u => u.UnitID == 2002), "Skill_2");
			Run("click StageMode/TotalBuffButton");
			Until("buffPrefab(Clone)00/nameLabel: Buff_Name_0");
			Run("click StageMode/UIBuffViewObject/CloseButton");
			Run("click SceneController/PanelInfomation/ActionList/EndTurnButton");
			Until("StageMode/StageClearPanel/stageFailWindow/retryButton", 600);
			string save = Path.Combine(data, "RC_TacticsSave");
			File.Delete(save);
			Run("click StageMode/StageClearPanel/stageFailWindow/retryButton");
			Assert.True(EngineHost.RunUntil(() => (int)player.userData["loses"] == 1, 300), "the loss was not committed");
			Assert.NotNull(player.userData["stageCache"]);
			Until("ActionList/EndTurnButton", 300);
			Assert.DoesNotContain("StageClearPanel", GameHost.Screen());
			Assert.True(EngineHost.RunUntil(() => File.Exists(save), 60), "not saved after the retry");
			Run("click StageMode/MsgBox/OKButton");
			EngineHost.Step(150);
			Run("click SceneController/PanelInfomation/ActionList/EndTurnButton");
			Until("StageMode/StageClearPanel/stageFailWindow/CloseButton", 900);
			Run("click StageMode/StageClearPanel/stageFailWindow/CloseButton");
			Assert.DoesNotContain("StageClearPanel", GameHost.Screen());
			Run("click StageMode/RetreatButton");
			Until("StageMode/MsgBox/YesButton");
			Run("click StageMode/MsgBox/YesButton");
			Until("scene UISystem", 600);
			Assert.Equal(2, (int)player.userData["loses"]);
			Assert.Null(player.userData["stageCache"]);
			Assert.Equal(AP - 3, APOf(player), 3);
		});
	}

	// Resume: a battle left by quitting the program (saved after its setup) is taken up
	// again at the next sign-in: the title finds the save, checks it against the stage the server
	// still holds (in the user data), and opens the battle where it was; its AP is charged once.
	// Lost there and retried, the avatar attacks by hand (a tap on the enemy: her fixed attack)
	// and wins (the enemy left one hit): the result screen shows no loss controls.
	[Fact]
	public void InterruptedBattleResumesAtTheNextSignIn()
	{
		Play((server, data, port) =>
		{
			GameServer.Player player = SignInAs(server, "20001");
			double AP = APOf(player);
			Boot(data, port);
			Login("topstate/NameLabel: Elin\n");
			Deploy("#2");
			Until("PanelInfomation/TurnCaption: 1/1", 600);
			Assert.True(EngineHost.RunUntil(() => File.Exists(Path.Combine(data, "RC_TacticsSave")) && new FileInfo(Path.Combine(data, "RC_TacticsSave")).Length > 0, 300), "no battle save");
			int enemyHP = (int)SceneController.GetInstance().Units.Find(u => u.Team != 0).HP;

			// The same device again.
			Boot(data, port);
			SignInAgainIntoTheBattle();
			string stage = Until("PanelInfomation/TurnCaption: 1/1", 600);
			Assert.Contains("ActionList/EndTurnButton", stage);
			Assert.Equal(enemyHP, (int)SceneController.GetInstance().Units.Find(u => u.Team != 0).HP);
			// The battle starts (its AP charged once for both runs) and plays on: ending the only turn loses it.
			Assert.True(EngineHost.RunUntil(() => APOf(player) < AP, 300), "AP not charged");
			Run("click SceneController/PanelInfomation/ActionList/EndTurnButton");
			Until("StageMode/StageClearPanel/stageFailWindow/retryButton", 600);
			Assert.Equal(AP - 3, APOf(player), 3);
			Run("click StageMode/StageClearPanel/stageFailWindow/retryButton");
			Until("ActionList/EndTurnButton", 300);
			Run("click StageMode/MsgBox/OKButton");
			// The restarted stage settles (a tap at once is taken, then dropped) before it takes taps.
			EngineHost.Step(150);
			SceneController.GetInstance().Units.Find(u => u.Team != 0).HP = 1;
			ByHand(SceneController.GetInstance().Units.Find(u => u.UnitID == 0), null);
			Assert.DoesNotContain("StageClearPanel/stageFailWindow", Until("UIBattleResultScene/ContinueButton", 600));
		});
	}

	// A helper: stage 1-4 has a helper's slot, so the start asks for a random ally
	// (RandomAlly), who arrives on turn 2; surviving two turns (the stage's own win condition)
	// wins it, and after the result screen the game offers the helper, not a friend, a friend
	// request: Send (AddFriendPanel.Send, the Invite call) shows the game's message, and OK
	// returns to the lobby.
	[Fact]
	public void RandomAllyJoinsAndIsOfferedAFriendRequestAfterTheWin()
	{
		Play((server, data, port) =>
		{
			SignInAs(server, "20001");
			Boot(data, port);
			Login("topstate/NameLabel: Elin\n");
			Deploy("");
			Until("PanelInfomation/TurnCaption: 1/3", 600);
			string ally = QuestPassData.allyUID;
			Assert.False(string.IsNullOrEmpty(ally));
			Assert.NotEqual("10001", ally);
			Assert.False(SceneController.GetInstance().allyShowedUp);
			Run("click SceneController/PanelInfomation/ActionList/EndTurnButton");
			Until("PanelInfomation/TurnCaption: 2/3", 600);
			// The player's second turn, once it is the player's to play: the helper is on the field.
			SceneController sc = SceneController.GetInstance();
			Assert.True(EngineHost.RunUntil(() => sc.allyShowedUp && !sc.inEventMode, 300), "the helper did not arrive");
			Run("click SceneController/PanelInfomation/ActionList/EndTurnButton");
			Until("UIBattleResultScene/ContinueButton", 900);
			Run("click UIBattleResultScene/ContinueButton");
			Until("UIBattleResultScene/ContinueButton", 300);
			Run("click UIBattleResultScene/ContinueButton");
			Until("StageMode/addFriendPanel/SendButton", 300);
			Run("click StageMode/addFriendPanel/SendButton");
			Until("StageMode/MsgBox/Message: Friend request sent", 100);
			Run("click StageMode/MsgBox/OKButton");
			Until("scene UISystem", 300);
		});
	}

	// A friend as the helper: on stage 1-4's deploy page the helper's slot opens the ally
	// choice, which lists the friends (their data fetched); a friend's card picks that friend's
	// leader and goes back; the start sends the helper's unit with the team (CreateStage), asks
	// for no random ally, and the helper stands on the field from the first turn.
	[Fact]
	public void FriendChosenAsTheHelper()
	{
		Play((server, data, port) =>
		{
			GameServer.Player player = SignInAs(server, "20001");
			player.userData["friends"] = new System.Text.Json.Nodes.JsonArray("20002");
			Boot(data, port);
			Login("topstate/NameLabel: Elin\n");
			Run("click ____GameObject/UIFrame/homepage/QuestButton");
			Until("mainsection/TheGrid/CardPrefab(Clone)");
			Run("click ____GameObject/UIFrame/mainsection/TheGrid/CardPrefab(Clone)");
			Until("mainstage/TheGrid/CardPrefab(Clone)");
			Run("click ____GameObject/UIFrame/mainstage/TheGrid/CardPrefab(Clone)");
			Run("click ____GameObject/UIFrame/mainstage/goStageButton");
			Assert.Contains("maindeploy/diffLabel: Easy", Until("maindeploy/StartButton"));
			Run("click ____GameObject/UIFrame/maindeploy/Teammates/allyButton");
			Until("selectally/TheGrid/000009998620002/NameLabel: Mira");
			Run("click ____GameObject/UIFrame/selectally/TheGrid/000009998620002");
			Until("maindeploy/StartButton");
			Assert.Equal("20002", QuestPassData.allyUID);
			Assert.True(QuestPassData.allyIsFriend);
			Assert.Contains("Teammates/AllyPanel/AllyCard/NameLabel: Mira", GameHost.Screen());
			Run("click ____GameObject/UIFrame/maindeploy/StartButton");
			Until("PanelInfomation/TurnCaption: 1/3", 600);
			Assert.Equal("[0]", player.userData["stageCache"]["userUnits"]["20002"].ToJsonString());
			// Elin, unit 2002 and the friend's leader.
			Assert.Equal(3, SceneController.GetInstance().Units.FindAll(u => u.Team == 0).Count);
		});
	}

	// The sign-in account 10001 given a copy of the seeded player 20001's avatar and record.
	/// <summary>A job on a server of its own and a fresh device folder, both gone afterwards.</summary>
	static void Play(Action<GameServer.Server, string, int> job)
	{
		string resources = EngineHost.ResourcesRoot;
		string data = Path.Combine(Path.GetTempPath(), "quest-" + Guid.NewGuid().ToString("N"));
		int port = FreePort();
		GameServer.Server server = GameServer.Server.Start(port, 0);
		try
		{
			job(server, data, port);
		}
		finally
		{
			server.Stop();
			EngineHost.Reset();
			EngineHost.ResourcesRoot = resources;
			if (Directory.Exists(data)) Directory.Delete(data, true);
		}
	}

	static double APOf(GameServer.Player player)
	{
		return double.Parse(player.userData["AP"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
	}

	// A unit acts by hand on the battle's enemy (once the battle takes taps): a tap on the
	// unit, its skill's button (skill: the first button's caption) or none (its default attack), a
	// tap on the enemy's cell, yes; the enemy's HP drops.
	static void ByHand(Unit unit, string skill)
	{
		const string button = "SceneController/PanelInfomation/ActionList/ActionButton(Clone)";
		Unit enemy = SceneController.GetInstance().Units.Find(u => u.Team != 0);
		StageInputHandler input = StageInputHandler.GetInstance();
		Assert.True(EngineHost.RunUntil(() => !StageMode.instance.UIMenuObject.activeSelf && !input.BlockCellClick()
			&& input.GetCurrentState() == StageInputHandler.StageInputStates.InitialState && !GameHost.Screen().Contains("ChangeTurnCaption"), 300), "the battle takes no tap");
		int hp = enemy.HP;
		Run("tap TileRoot/Grid_" + unit.gridPos.X + "_" + unit.gridPos.Y);
		Until(button + "/cap: " + (skill ?? "Skill_"));
		if (skill != null) Run("tap " + button);
		Until("ActionCaption: Battle " + (skill == null ? "choose action" : "target unit"));
		Assert.True(EngineHost.RunUntil(() => !input.BlockCellClick(), 60), "the button's tap still blocks the cells");
		Run("tap TileRoot/Grid_" + enemy.gridPos.X + "_" + enemy.gridPos.Y);
		Until(button + "/Cancel: Action yes");
		Assert.True(EngineHost.RunUntil(() => !input.BlockButtonClick(), 60), "the camera still moves");
		Run("tap " + button);
		Assert.True(EngineHost.RunUntil(() => enemy.HP < hp && unit.IsActived, 600), "the enemy's HP did not drop");
	}

	// The supply: the deploy page's info button opens and closes the stage's info (its map
	// cells, the three team slots numbered, and the team); a team unit carries skill 5, of which the
	// player has 1 (under the 10 the deploy page checks for; the avatar's in her second slot, the
	// first holding her fixed attack); the deploy page's supply button offers 9 more at the shop's price
	// (40 gold each), yes buys them (BuyStuffs), the game's success message's OK starts the stage.
	[Fact]
	public void SupplySkillsFromTheDeployPageThenStart()
	{
		Play((server, data, port) =>
		{
			GameServer.Player player = SignInAs(server, "20001");
			foreach (var unit in player.userData["units"].AsArray())
				if ((int)unit["id"] == 0) unit["skill2"] = 5;
			Boot(data, port);
			Login("topstate/NameLabel: Elin\n");
			Run("click ____GameObject/UIFrame/homepage/QuestButton");
			Until("mainsection/TheGrid/CardPrefab(Clone)");
			Run("click ____GameObject/UIFrame/mainsection/TheGrid/CardPrefab(Clone)");
			Until("mainstage/TheGrid/CardPrefab(Clone)");
			Run("click ____GameObject/UIFrame/mainstage/TheGrid/CardPrefab(Clone)#2");
			Run("click ____GameObject/UIFrame/mainstage/goStageButton");
			Until("maindeploy/SupplyBtn");
			Run("click ____GameObject/UIFrame/maindeploy/QuestInfoButton");
			Until("questInfo/mapRoot/mapCellObjPrefab(Clone)/charaNumLabel: 3");
			Assert.Contains("questInfo/teammatesGrid/Teammate0/NameLabel: Elin", GameHost.Screen());
			Run("click ____GameObject/UIFrame/maindeploy/QuestInfoButton");
			Run("click ____GameObject/UIFrame/maindeploy/SupplyBtn");
			Until("supplyskillspage/CostLabel: 360");
			Run("click ____GameObject/UIFrame/supplyskillspage/YesButton");
			Until("message/Message: Supply success", 200);
			Assert.Equal(5000 - 9 * 40, (int)player.userData["gold"]);
			Assert.Contains("{\"id\":5,\"num\":10}", player.userData["skills"].ToJsonString());
			Assert.Contains("Teammate0/Skill2Number: x10", GameHost.Screen());
			Run("click ____GameObject/UIFrame/message/YesButton");
			Until("PanelInfomation/TurnCaption: 1/1", 600);
		});
	}

	static void Boot(string data, int port)
	{
		// A new device and a new process: nothing kept in memory from before.
		EngineHost.Reset();
		ClientData.instance = new ClientData();
		// A page button another test clicked just before its world was reset still holds the
		// buttons' shared one-click-at-a-time flag; a new process starts with it clear.
		typeof(ButtonController).GetField("_bump", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
		Device(data, port);
	}
}
