using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using static HostSteps;

// The developer tools reached from the start: battle recording and playback (the
// Stage scene's SceneController with its inspector switches recording/playback, set through the
// host's "set" as the scene file would), the title's test download, the lobby's address field with
// the test page, and the story's log.
public class DevToolJobTests
{
	// Recording: a won battle (the second stage card, Quest_1_2, auto battle) bakes its setting
	// (TestTest123.txt) at the start and saves its commands at the end (TempCmdList.txt); playback:
	// the same stage started with playback on is set up from that setting and replays the commands
	// with the input off: the units move and fight as recorded and end where they did (enemy down).
	[Fact]
	public void RecordedBattlePlaysBackTheSameMoves()
	{
		Play((server, data, port) =>
		{
			SignInAs(server, "20001");
			Run("set SceneController.recording true");
			Login("topstate/NameLabel: Elin\n");
			Deploy("#2");
			Until("PanelInfomation/TurnCaption: 1/1", 600);
			AutoBattle();
			string commands = Path.Combine(data, "TempCmdList.txt");
			Assert.True(EngineHost.RunUntil(() => File.Exists(commands), 1200), "no command list saved");
			Assert.Contains("\"randTableSeed\"", File.ReadAllText(Path.Combine(data, "TestTest123.txt")));
			// A unit's finished action is recorded once.
			List<string> activated = new List<string>();
			foreach (LitJson.JsonData c in LitJson.JsonMapper.ToObject<List<LitJson.JsonData>>(File.ReadAllText(commands)))
				if ((int)c["type"] == (int)StageCommand.CommandType.Activated) activated.Add(c["subUnitIdx"] + "/" + c["turn"]);
			Assert.NotEmpty(activated);
			Assert.Equal(new HashSet<string>(activated).Count, activated.Count);
			Dictionary<int, string> recorded = Places();
			// The battle's end, through to the lobby: a win's result screens, or the loss window's
			// Quit when the blows of the one turn (hit, block and damage rolled from the clock's seed)
			// left the enemy standing.
			if (SceneController.GetInstance().Units.Exists(u => u.Team != 0 && (int)u.HP > 0))
			{
				Until("stageFailWindow/QuitButton", 900);
				Run("click StageMode/StageClearPanel/stageFailWindow/QuitButton");
				Until("topstate/NameLabel", 900);
			}
			else
				PastResult("topstate/NameLabel", 900);

			// The scene's switches turned over for the next battle: the same stage (the lobby is back
			// on its deploy page) played back.
			Run("set SceneController.recording false");
			Run("set SceneController.playback true");
			Until("maindeploy/StartButton");
			Run("click ____GameObject/UIFrame/maindeploy/StartButton");
			Until("PanelInfomation/TurnCaption: 1/1", 600);
			Assert.NotEqual(string.Join(";", recorded), string.Join(";", Places()));
			Assert.True(EngineHost.RunUntil(() => string.Join(";", Places()) == string.Join(";", recorded), 1200),
				"played back: " + string.Join(";", Places()) + " recorded: " + string.Join(";", recorded));
		});
	}

	// The title's test download (TitleMode.OnClickTestDownloadAll): the update window opens with
	// the download's title and its progress line, and closes once every bundle is in (none served),
	// the title's web view back.
	[Fact]
	public void TitleTestDownloadShowsItsWindowUntilDone()
	{
		Play((server, data, port) =>
		{
			GameHost.Start();
			Until("InitMode/TouchObject");
			Run("click InitMode/TouchObject");
			Until("InitMode/msgBox/Message:");
			Run("click InitMode/msgBox/NoButton");
			Until("TitleMode/WebviewObject/label");
			Run("click TitleMode/TestDownloadAllButton");
			Assert.DoesNotContain("WebviewObject", Until("TitleMode/UpdateWindowObject/Label: 100%"));
			Assert.Contains("TitleMode/UpdateWindowObject/TitleLabel: Downloading data", GameHost.Screen());
			Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains("UpdateWindowObject"), 60), GameHost.Screen());
			Until("TitleMode/WebviewObject/label", 60);
		});
	}

	// The lobby's address field (TestGoURLButton) with the test page (TestPage): Go opens the typed
	// address, the page shows its extra segment; Close closes it.
	[Fact]
	public void TypedAddressOpensAndClosesTheTestPage()
	{
		Play((server, data, port) =>
		{
			SignInAs(server, "20001");
			Login("topstate/NameLabel: Elin\n");
			Run("type ____GameObject/UIFrame/TestGoURL /testpage/hello");
			Run("click ____GameObject/UIFrame/TestGoURL/GoButton");
			Until("UIFrame/testpage/label: hello");
			Assert.Equal("/testpage/hello", UIFrameManager.GetCurrentURL());
			Run("click ____GameObject/UIFrame/TestGoURL/CloseButton");
			Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains("UIFrame/testpage/"), 60), GameHost.Screen());
			Assert.Equal("", UIFrameManager.GetCurrentURL());
		});
	}

	// The story's log (UILogPanel in the story player): the lobby's story event plays; the log
	// button lists each line read with its speaker, the panel's close button hides it.
	[Fact]
	public void StoryLogListsTheLinesRead()
	{
		Play((server, data, port) =>
		{
			SignInAs(server, "20001").userData["eventQueue"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["type"] = "cutscene", ["param"] = "lobby_welcome" });
			Login("topstate/NameLabel: Elin\n");
			Until("EventMode(Clone)/Text: Welcome to the lobby.");
			Run("click ____GameObject/UICamera/EventMode(Clone)/NextButton");
			Until("EventMode(Clone)/Text: Your login bonus is waiting in the calendar.");
			Run("click ____GameObject/UICamera/EventMode(Clone)/LogButton");
			string log = Until("LogPanel/Grid/UILogObjectTemplate(Clone)/Label: Your login bonus");
			Assert.Contains("LogPanel/Grid/UILogObjectTemplate(Clone)/NameLabel: Guide\n  ____GameObject/UICamera/EventMode(Clone)/LogPanel/Grid/UILogObjectTemplate(Clone)/Label: Welcome to the lobby.", log);
			Run("click ____GameObject/UICamera/EventMode(Clone)/LogPanel/CloseButton");
			Assert.DoesNotContain("LogPanel", GameHost.Screen());
		});
	}

	// Each living unit's place by its index in the battle.
	static Dictionary<int, string> Places()
	{
		Dictionary<int, string> places = new Dictionary<int, string>();
		foreach (Unit u in SceneController.GetInstance().Units)
			if ((int)u.HP > 0) places[u.initIdx] = u.gridPos.X + "," + u.gridPos.Y;
		return places;
	}

	/// <summary>A job on a server of its own and a fresh device folder, both gone afterwards.</summary>
	static void Play(Action<GameServer.Server, string, int> job)
	{
		string resources = EngineHost.ResourcesRoot;
		string data = Path.Combine(Path.GetTempPath(), "devtool-" + Guid.NewGuid().ToString("N"));
		int port = FreePort();
		GameServer.Server server = GameServer.Server.Start(port, 0);
		try
		{
			EngineHost.Reset();
			ClientData.instance = new ClientData();
			Device(data, port);
			job(server, data, port);
		}
		finally
		{
			Clean(server, data, resources);
		}
	}
}
