// Stand-in for the game's server: one HTTP listener on 127.0.0.1 that serves the start's files
// (configuration, static-data zip, bundle list) and answers the REST calls in the wire format that
// src/ServerUtil.cs states, plus the raid room channel of src/SocketUtil.cs (RaidChannel.cs).
//
//   GET  /SystemConfig                          the configuration (Data/SystemConfig.json, with the
//                                               address and ports of this run filled in)
//   GET  /files/table/clientData.zip            every file under Resources/StaticData, zipped by
//                                               its asset path ("StaticData/Unit.txt", ...)
//   GET  /files/update/android/BundleList.json  {"bundles":[]}: no asset bundles are served
//   POST /<Name>  {"uid":..,"param":{..}}       a REST call, answered {"error":..,"result":..}
//
// Ports: settings.json beside this file ({"port":8765,"raidPort":8766}); the game finds the
// configuration through Resources/SystemConfig.txt, which must name the same port.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GameServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			JsonObject settings = (JsonObject)JsonNode.Parse(File.ReadAllText(Files.Find("settings.json")));
			int port = (int)settings["port"];
			int raidPort = (int)settings["raidPort"];
			if (args.Length > 0) port = int.Parse(args[0]);
			if (args.Length > 1) raidPort = int.Parse(args[1]);

			Server server = Server.Start(port, raidPort);
			Console.WriteLine("GameServer: listening on http://127.0.0.1:" + port + "/ (raid rooms on 127.0.0.1:" + raidPort + "); Ctrl+C or end of input stops it");
			using (ManualResetEvent stop = new ManualResetEvent(false))
			{
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
				// Stops at the end of standard input too, unless that is not a console (e.g. started with </dev/null in the background).
				if (!Console.IsInputRedirected)
					new Thread(() => { while (Console.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
				stop.WaitOne();
			}
			server.Stop();
			return 0;
		}
	}

	/// <summary>
	/// A running server; Start it in-process (tests) or through Program.Main.
	/// </summary>
	public sealed class Server
	{
		HttpListener listener;
		RaidChannel raid;
		byte[] staticZip;

		public int Port { get; private set; }
		public int RaidPort { get; private set; }
		public Players Players { get; private set; }
		public Rooms Rooms { get; private set; }
		Commands commands;

		/// <summary>Listens on 127.0.0.1:port (HTTP) and raidPort (raid rooms; 0 = no raid channel).</summary>
		public static Server Start(int port, int raidPort = 0)
		{
			Server s = new Server();
			s.Port = port;
			s.RaidPort = raidPort;
			s.Players = Players.Load();
			s.Rooms = new Rooms();
			s.commands = new Commands(s);
			s.staticZip = Files.BuildStaticZip();
			s.listener = new HttpListener();
			s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			s.listener.Start();
			if (raidPort > 0) s.raid = RaidChannel.Start(raidPort, s.Rooms);
			new Thread(s.Loop) { IsBackground = true, Name = "GameServer" }.Start();
			return s;
		}

		public void Stop()
		{
			try { listener.Stop(); listener.Close(); } catch (Exception) { }
			if (raid != null) raid.Stop();
		}

		public string FileURL { get { return "http://127.0.0.1:" + Port + "/files/"; } }

		void Loop()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
			}
		}

		void Handle(HttpListenerContext ctx)
		{
			try
			{
				string path = ctx.Request.Url.AbsolutePath;
				if (ctx.Request.HttpMethod == "GET") Console.WriteLine("GameServer: GET " + path);
				if (path == "/SystemConfig")
					Send(ctx, "application/json", Encoding.UTF8.GetBytes(Configuration().ToJsonString()));
				else if (path == "/files/table/clientData.zip")
					Send(ctx, "application/zip", staticZip);
				else if (path == "/files/update/android/BundleList.json")
					Send(ctx, "application/json", Encoding.UTF8.GetBytes("{\"bundles\":[]}"));
				else if (path.StartsWith("/files/"))
				{
					ctx.Response.StatusCode = 404;
					ctx.Response.Close();
				}
				else
				{
					string body;
					using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
					string name = path.Trim('/');
					string answer;
					lock (commands) answer = commands.Answer(name, body);
					Send(ctx, "application/json", Encoding.UTF8.GetBytes(answer));
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("GameServer: " + e);
				try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch (Exception) { }
			}
		}

		static void Send(HttpListenerContext ctx, string type, byte[] bytes)
		{
			ctx.Response.ContentType = type;
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		/// <summary>The configuration the game downloads: Data/SystemConfig.json with this run's address and ports.</summary>
		public JsonObject Configuration()
		{
			JsonObject config = Files.ReadObject("SystemConfig.json");
			config["game_server_address"] = "127.0.0.1";
			config["game_server_port"] = Port.ToString();
			if (RaidPort > 0)
			{
				config["raid_socket_host"] = "127.0.0.1";
				config["raid_socket_port"] = RaidPort.ToString();
			}
			return config;
		}
	}

	/// <summary>
	/// Where the server's own files are: this folder (stubs/GameServer, found by walking up from
	/// the working or program folder) or, failing that, the program folder; and the game's
	/// Resources folder.
	/// </summary>
	public static class Files
	{
		static string Root(string marker)
		{
			foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
				for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
					if (File.Exists(Path.Combine(d.FullName, "Game.csproj"))) return Path.Combine(d.FullName, marker);
			return null;
		}

		/// <summary>A file of the server by its relative path (settings.json, Data/Players.json).</summary>
		public static string Find(string relative)
		{
			string root = Root(Path.Combine("stubs", "GameServer"));
			if (root != null && File.Exists(Path.Combine(root, relative))) return Path.Combine(root, relative);
			return Path.Combine(AppContext.BaseDirectory, relative);
		}

		public static JsonObject ReadObject(string dataFile)
		{
			return (JsonObject)JsonNode.Parse(File.ReadAllText(Find(Path.Combine("Data", dataFile))));
		}

		public static JsonArray ReadArray(string dataFile)
		{
			return (JsonArray)JsonNode.Parse(File.ReadAllText(Find(Path.Combine("Data", dataFile))));
		}

		/// <summary>Zips Resources/StaticData/** as "StaticData/&lt;path&gt;" entries (LocalDatabase unpacks them by that path).</summary>
		public static byte[] BuildStaticZip()
		{
			string resources = Root("Resources");
			string folder = resources == null ? null : Path.Combine(resources, "StaticData");
			MemoryStream output = new MemoryStream();
			using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
			{
				if (folder != null && Directory.Exists(folder))
				{
					List<string> files = new List<string>(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
					files.Sort(StringComparer.Ordinal);
					foreach (string file in files)
					{
						string entry = Path.GetRelativePath(resources, file).Replace('\\', '/');
						using (Stream s = zip.CreateEntry(entry).Open())
						{
							byte[] bytes = File.ReadAllBytes(file);
							s.Write(bytes, 0, bytes.Length);
						}
					}
				}
				else Console.WriteLine("GameServer: no Resources/StaticData found; the static-data zip is empty");
			}
			return output.ToArray();
		}
	}
}
