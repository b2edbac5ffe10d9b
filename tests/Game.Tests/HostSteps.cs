using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

/// <summary>
/// What the job tests do as a player at the host: type a command, wait for the screen, and find a
/// free port on 127.0.0.1 for the server stand-in; the device, sign-in and clean-up every job test
/// goes through. Test files take them with `using static HostSteps;`.
/// </summary>
static class HostSteps
{
	/// <summary>Runs a host command; it must find what it acts on.</summary>
	public static void Run(string command)
	{
		string output = GameHost.Execute(command);
		Assert.True(output == null, command + ": " + output);
	}

	/// <summary>Steps frames until the screen shows text (at most frames of them, then a frame each 20 ms up
	/// to 30 s in all); the screen then.</summary>
	public static string Until(string text, int frames = 300)
	{
		string screen = null;
		System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		bool shown = EngineHost.RunUntil(() => (screen = GameHost.Screen()).Contains(text), frames);
		// The server stand-in answers in real time, not in frames: on a busy machine give it a while.
		while (!shown && clock.Elapsed.TotalSeconds < 30)
		{
			System.Threading.Thread.Sleep(20);
			shown = EngineHost.RunUntil(() => (screen = GameHost.Screen()).Contains(text), 1);
		}
		Assert.True(shown, "not on the screen: " + text + "\n" + screen + (EngineHost.Exceptions.Count > 0 ? "\n" + EngineHost.Exceptions[0] : ""));
		return screen;
	}

	// Each port once in a process: a server's two ports asked for in a row may be given the same.
	static readonly HashSet<int> given = new HashSet<int>();

	public static int FreePort()
	{
		int port;
		do
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
		}
		while (!given.Add(port));
		return port;
	}

	/// <summary>The sign-in account (stubs/GHome/ghome.json, 10001) given a seeded player's avatar and user data.</summary>
	public static GameServer.Player SignInAs(GameServer.Server server, string seeded)
	{
		GameServer.Player from = server.Players.Get(seeded);
		GameServer.Player player = server.Players.Create("10001");
		player.avatar = (JsonObject)from.avatar.DeepClone();
		player.avatar["UID"] = "10001";
		foreach (KeyValuePair<string, JsonNode> kv in from.userData)
			if (kv.Key != "UID" && kv.Key != "publicID") player.userData[kv.Key] = kv.Value == null ? null : kv.Value.DeepClone();
		return player;
	}

	/// <summary>A device keeping its data in the folder data, pointed at the server on port (through a copy of
	/// the checkout's Resources), with the host's scenes.</summary>
	public static void Device(string data, int port)
	{
		EngineHost.ResourcesRoot = null;
		GameHost.Setup(data);
		GameHost.UseServer(port);
		GameHost.RegisterScenes();
	}

	/// <summary>Scene 0 to the title (no local data kept), its sign-in, until the lobby shows text.</summary>
	public static void Login(string lobby, int frames = 600)
	{
		GameHost.Start();
		Until("InitMode/TouchObject");
		Run("click InitMode/TouchObject");
		Until("InitMode/msgBox/Message:");
		Run("click InitMode/msgBox/NoButton");
		Until("scene Op");
		Run("click TitleMode/LoginButton");
		Until(lobby, frames);
	}

	/// <summary>The same device started again: its local data is there, so no prologue question; the
	/// sign-in takes up the battle it left.</summary>
	public static void SignInAgainIntoTheBattle()
	{
		GameHost.Start();
		Until("InitMode/TouchObject");
		Run("click InitMode/TouchObject");
		Until("scene Op");
		Run("click TitleMode/LoginButton");
		Until("scene Stage", 400);
	}

	/// <summary>The end of a job test: the server stopped, the world reset, the device's folder removed.</summary>
	public static void Clean(GameServer.Server server, string data, string resources)
	{
		server.Stop();
		EngineHost.Reset();
		EngineHost.ResourcesRoot = resources;
		if (Directory.Exists(data)) Directory.Delete(data, true);
	}

	// The home page's quest button, the first area, a stage card (card: "" the first, "#2" the
	// second: 1-4, 1-3, 1-1), go, and the deploy page's start.
	public static void Deploy(string card)
	{
		Run("click ____GameObject/UIFrame/homepage/QuestButton");
		Until("mainsection/TheGrid/CardPrefab(Clone)");
		Run("click ____GameObject/UIFrame/mainsection/TheGrid/CardPrefab(Clone)");
		Until("mainstage/TheGrid/CardPrefab(Clone)");
		Run("click ____GameObject/UIFrame/mainstage/TheGrid/CardPrefab(Clone)" + card);
		Run("click ____GameObject/UIFrame/mainstage/goStageButton");
		Until("maindeploy/StartButton");
		Run("click ____GameObject/UIFrame/maindeploy/StartButton");
	}

	// After a battle, its result screens gone through (Continue, at most five) until the screen
	// shows text (the first screen within frames); the screen then.
	public static string PastResult(string text, int frames)
	{
		Until("UIBattleResultScene/ContinueButton", frames);
		for (int i = 0; i < 5 && !GameHost.Screen().Contains(text); i++)
		{
			if (GameHost.Screen().Contains("UIBattleResultScene/ContinueButton")) Run("click UIBattleResultScene/ContinueButton");
			EngineHost.RunUntil(() => GameHost.Screen().Contains("ContinueButton") || GameHost.Screen().Contains(text), 600);
		}
		return Until(text, 1);
	}

	// In battle, the menu's unlock: one auto-battle scroll used, and auto battle plays on.
	public static void AutoBattle()
	{
		Run("click StageMode/MenuButton");
		Until("UnlockAutoPlayButton");
		Run("click StageMode/UIMenuObject/UnlockAutoPlayButton");
		Until("StageMode/MsgBox/YesButton");
		Run("click StageMode/MsgBox/YesButton");
	}
}
