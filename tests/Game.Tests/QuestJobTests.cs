using System;
using System.IO;
using UnityEngine;
using Xunit;
using static HostSteps;

public class QuestJobTests
{
	// Job 6, the tutorial battle: a device without local data takes the prologue from scene 0 into
	// the Stage scene, without any user data; the tutorial's own units face the enemies, the enemy
	// turn moves them, and retreating (which the tutorial commits nowhere) ends back in "Op".
	[Fact]
	public void TutorialBattleFromTheStartEndsBackInOp()
	{
		string resources = EngineHost.ResourcesRoot;
		string data = Path.Combine(Path.GetTempPath(), "quest-" + Guid.NewGuid().ToString("N"));
		int port = FreePort();
		GameServer.Server server = GameServer.Server.Start(port, 0);
		try
		{
			Boot(data, port);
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
		}
		finally
		{
			server.Stop();
			EngineHost.Reset();
			EngineHost.ResourcesRoot = resources;
			if (Directory.Exists(data)) Directory.Delete(data, true);
		}
	}

	// Jobs 41-44 from the lobby (the sign-in account 10001 is given 20001's record): the home
	// page's quest button opens the quest page; an area card enters its stages; a stage card, go,
	// the deploy page's start makes the CreateStage call and the battle scene loads (AP charged
	// once through ConfirmCreateStage); the menu's unlock uses one auto-battle scroll and turns
	// auto battle on, which plays the turn. Not checked here (too many frames): the auto battle
	// playing on to a win or a loss.
	[Fact]
	public void LobbyQuestBattle()
	{
		string resources = EngineHost.ResourcesRoot;
		string data = Path.Combine(Path.GetTempPath(), "quest-" + Guid.NewGuid().ToString("N"));
		int port = FreePort();
		GameServer.Server server = GameServer.Server.Start(port, 0);
		try
		{
			GameServer.Player seeded = server.Players.Get("20001");
			GameServer.Player player = server.Players.Create("10001");
			player.avatar = (System.Text.Json.Nodes.JsonObject)seeded.avatar.DeepClone();
			player.avatar["UID"] = "10001";
			foreach (var kv in seeded.userData)
				if (kv.Key != "UID" && kv.Key != "publicID") player.userData[kv.Key] = kv.Value == null ? null : kv.Value.DeepClone();
			double AP = double.Parse(player.userData["AP"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
			Boot(data, port);
			Until("InitMode/TouchObject");
			Run("click InitMode/TouchObject");
			Until("InitMode/msgBox/Message:");
			Run("click InitMode/msgBox/NoButton");
			Until("scene Op");
			Run("click TitleMode/LoginButton");
			Until("topstate/NameLabel: Elin\n", 400);
			Run("click ____GameObject/UIFrame/homepage/QuestButton");
			Until("mainsection/TheGrid/CardPrefab(Clone)");
			Run("click ____GameObject/UIFrame/mainsection/TheGrid/CardPrefab(Clone)");
			Until("mainstage/TheGrid/CardPrefab(Clone)");
			Run("click ____GameObject/UIFrame/mainstage/TheGrid/CardPrefab(Clone)");
			Run("click ____GameObject/UIFrame/mainstage/goStageButton");
			Until("maindeploy/StartButton");
			Run("click ____GameObject/UIFrame/maindeploy/StartButton");
			string stage = Until("PanelInfomation/TurnCaption: 1/10", 600);
			Assert.Contains("scene Stage", stage);
			Unit first = SceneController.GetInstance().Units.Find(u => u.Team == 0);
			int x = first.gridPos.X, y = first.gridPos.Y;
			Run("click StageMode/MenuButton");
			Until("UnlockAutoPlayButton");
			Run("click StageMode/UIMenuObject/UnlockAutoPlayButton");
			Until("StageMode/MsgBox/YesButton");
			Run("click StageMode/MsgBox/YesButton");
			// One auto-battle scroll (item 9) used, and the stage's AP charged once the battle started.
			Assert.True(EngineHost.RunUntil(() => player.userData["items"].ToJsonString().Contains("{\"id\":9,\"num\":1}"), 300), player.userData["items"].ToJsonString());
			Assert.Equal(AP - 5, double.Parse(player.userData["AP"].ToString(), System.Globalization.CultureInfo.InvariantCulture), 3);
			// Auto battle plays the player's turn (each unit moves and attacks), the enemy's turn
			// follows and the second turn begins.
			Until("PanelInfomation/TurnCaption: 2/10", 1500);
			Assert.True(first.gridPos.X != x || first.gridPos.Y != y, "the unit did not move");
		}
		finally
		{
			server.Stop();
			EngineHost.Reset();
			EngineHost.ResourcesRoot = resources;
			if (Directory.Exists(data)) Directory.Delete(data, true);
		}
	}

	static void Boot(string data, int port)
	{
		// A new device and a new process: nothing kept in memory from before.
		EngineHost.Reset();
		ClientData.instance = new ClientData();
		// A page button another test clicked just before its world was reset still holds the
		// buttons' shared one-click-at-a-time flag; a new process starts with it clear.
		typeof(ButtonController).GetField("_bump", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
		EngineHost.ResourcesRoot = null;
		GameHost.Setup(data);
		GameHost.UseServer(port);
		GameHost.RegisterScenes();
		GameHost.Start();
	}
}
