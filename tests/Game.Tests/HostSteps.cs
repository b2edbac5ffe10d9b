using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

/// <summary>
/// What the job tests do as a player at the host: type a command, wait for the screen, and find a
/// free port on 127.0.0.1 for the server stand-in. Test files take them with `using static HostSteps;`.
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

	public static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}
}
