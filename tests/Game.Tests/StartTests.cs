using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;
using static HostSteps;

// The start as a player runs it: the host's scene table (scene 0 InitMode, "Op" TitleMode, the
// lobby) against the server stand-in, in-process.
public class StartTests
{
	[Fact]
	public void NewPlayerCreatesAnAvatarAndTheSameAccountComesBackStraightToTheLobby()
	{
		string resources = EngineHost.ResourcesRoot;
		string data = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));
		int port = FreePort();
		GameServer.Server server = GameServer.Server.Start(port, 0);
		try
		{
			// A new device and a new process: nothing kept in memory from before.
			EngineHost.Reset();
			ClientData.instance = new ClientData();
			Boot(data, port);
			// Scene 0 loads the configuration and client info, downloads the static data, signs
			// in, then shows tap-to-start.
			Until("InitMode/TouchObject");
			Run("click InitMode/TouchObject");
			// No local data yet: the prologue is offered; "no" goes on to "Op".
			Until("InitMode/msgBox/Message:");
			Run("click InitMode/msgBox/NoButton");
			Until("scene Op");
			Run("click TitleMode/LoginButton");
			// The login finds no avatar: the treaty, then avatar creation.
			Until("TitleMode/TreatyPanel/UserTreatyContent:");
			Run("click TitleMode/TreatyPanel/CheckBox");
			Run("click TitleMode/TreatyPanel/OKButton");
			Until("TitleMode/SelectGender/MaleButton");
			Run("click TitleMode/SelectGender/MaleButton");
			Until("TitleMode/CharGenUI/OKButton");

			Run("click TitleMode/CharGenUI/OKButton");
			Until("TitleMode/MessageBox/Message: Please enter a name.");
			Run("click TitleMode/MessageBox/OKButton");

			Run("type TitleMode/CharGenUI/nameInput Tester");
			Run("click TitleMode/CharGenUI/OKButton");
			Until("TitleMode/invitePanel/CancelButton");
			Run("click TitleMode/invitePanel/CancelButton");
			string lobby = Until("topstate/NameLabel: Tester\n", 400);
			Assert.Contains("topstate/LvLabel: 1\n", lobby);

			// Started again on the same device (its files kept) with the same account, as a new
			// process: nothing kept in memory.
			EngineHost.Reset();
			ClientData.instance = new ClientData();
			Boot(data, port);
			Until("InitMode/TouchObject");
			Run("click InitMode/TouchObject");
			string op = Until("scene Op");
			Assert.DoesNotContain("InitMode/msgBox/Message:", op);
			Run("click TitleMode/LoginButton");
			lobby = Until("topstate/NameLabel: Tester\n", 400);
			Assert.Contains("topstate/LvLabel: 1\n", lobby);
		}
		finally
		{
			server.Stop();
			EngineHost.Reset();
			EngineHost.ResourcesRoot = resources;
			if (Directory.Exists(data)) Directory.Delete(data, true);
		}
	}

	// The version check of scene 0: a server whose minor version is newer than this client's sends
	// the player to the store; a newer payment-module version sends the player to the web site.
	// Neither goes on to tap-to-start.
	[Fact]
	public void AnOutdatedClientIsStoppedAtTheVersionCheck()
	{
		Assert.Contains("点击确定至商店页面更新App", VersionCheck("1.1.0", "1"));
		Assert.Contains("已有新版本，请点击确定至官方网站下载", VersionCheck("1.0.0", "2"));
	}

	// Scene 0 against a server that answers the configuration (version 1.0, payment module 1) and
	// the client info with the given versions; what the screen shows once the check is done.
	static string VersionCheck(string serverVersion, string payModuleVersion)
	{
		string resources = EngineHost.ResourcesRoot;
		string data = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));
		int port = FreePort();
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		Thread serve = new Thread(() =>
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (Exception) { return; }
				string body = ctx.Request.Url.AbsolutePath == "/SystemConfig"
					? "{\"game_server_protocol\":\"http\",\"game_server_address\":\"127.0.0.1\",\"game_server_port\":\"" + port + "\",\"game_server_version\":\"1.0\",\"thirdPT_version\":\"1\"}"
					: "{\"error\":\"\",\"result\":\"{\\\"game_server_version\\\":\\\"" + serverVersion + "\\\",\\\"my_card_ver\\\":\\\"" + payModuleVersion + "\\\",\\\"googleplay\\\":\\\"http://127.0.0.1/store\\\"}\"}";
				byte[] bytes = Encoding.UTF8.GetBytes(body);
				ctx.Response.ContentType = "application/json";
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			}
		}) { IsBackground = true };
		serve.Start();
		try
		{
			EngineHost.Reset();
			Boot(data, port);
			string screen = Until("InitMode/msgBox/Message:");
			Assert.Contains("InitMode/msgBox/Title: 版本错误", screen);
			EngineHost.Step(60);
			Assert.DoesNotContain("InitMode/TouchObject", GameHost.Screen());
			return screen;
		}
		finally
		{
			listener.Stop();
			EngineHost.Reset();
			EngineHost.ResourcesRoot = resources;
			if (Directory.Exists(data)) Directory.Delete(data, true);
		}
	}

	static void Boot(string data, int port)
	{
		// The checkout's Resources, which UseServer copies with the server's port.
		Device(data, port);
		GameHost.Start();
	}
}
