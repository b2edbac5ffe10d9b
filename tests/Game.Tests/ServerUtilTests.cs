using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// A call's answer reaching the ServerResponseObject the pages read, against a server on 127.0.0.1
// answering in the wire format of ServerUtil.cs.
public class ServerUtilTests : IDisposable
{
	readonly HttpListener listener = new HttpListener();
	readonly Dictionary<string, string> bodies = new Dictionary<string, string>();
	readonly Dictionary<string, string> savedConfig = SystemConfig.instance.global;

	public ServerUtilTests()
	{
		EngineHost.Reset();
		EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "srvutil-" + Guid.NewGuid().ToString("N"));
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		Task.Run(() => Serve());
		SystemConfig.instance.global = new Dictionary<string, string> {
			{ "game_server_protocol", "http" }, { "game_server_address", "127.0.0.1" }, { "game_server_port", port.ToString() } };
	}

	public void Dispose()
	{
		listener.Stop();
		SystemConfig.instance.global = savedConfig;
	}

	void Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext ctx;
			try { ctx = listener.GetContext(); }
			catch (Exception) { return; }
			string name = ctx.Request.Url.AbsolutePath.TrimStart('/');
			lock (bodies) bodies[name] = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
			string answer = null;
			if (name == "BuyRaidBuff") answer = "{\"error\":\"\",\"result\":\"ok\"}";
			else if (name == "GetNotice") answer = "{\"error\":\"\",\"result\":[{\"id\":1}]}";
			else if (name == "JoinGuild") answer = "{\"error\":\"error_HasGuild\",\"result\":\"\"}";
			else ctx.Response.StatusCode = 500;
			byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "down");
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}
	}

	// Steps the call the way the pages do: inside a coroutine, `while (e.MoveNext()) yield return e.Current;`.
	static void Run(IEnumerator call)
	{
		bool done = false;
		CoroutineHub.GetInstance().StartCoroutine(Step(call, () => done = true));
		Assert.True(EngineHost.RunUntil(() => done, 300));
	}

	static IEnumerator Step(IEnumerator e, Action onDone)
	{
		while (e.MoveNext()) yield return e.Current;
		onDone();
	}

	[Fact]
	public void AnswerReachesResultAndParamsAddedAfterTheCallIsBuiltAreSent()
	{
		// As RaidBuffCard.PurchaseingBuff: the call is built before its params are added.
		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator ie = ServerUtil.RESTCall("BuyRaidBuff", param, sro);
		param.Add("buffID", 3);
		param.Add("buffNum", 2);
		Run(ie);

		Assert.False(sro.IsFailed);
		Assert.False(sro.IsDisconnect);
		Assert.Equal("ok", sro.Result);
		LitJson.JsonData sent = LitJson.JsonMapper.ToObject(bodies["BuyRaidBuff"]);
		Assert.Equal(3, (int)sent["param"]["buffID"]);
		Assert.Equal(2, (int)sent["param"]["buffNum"]);

		// A result sent as JSON reaches the page as JSON text it can parse (BaseLobbyMode.GetNotice).
		ServerResponseObject notice = new ServerResponseObject();
		Run(ServerUtil.RESTCall("GetNotice", new Dictionary<string, object>(), notice));
		Assert.False(notice.IsFailed);
		Assert.Equal(1, (int)LitJson.JsonMapper.ToObject(notice.Result)[0]["id"]);
	}

	[Fact]
	public void ErrorAnswerFailsTheCallAndNoAnswerIsADisconnect()
	{
		ServerResponseObject join = new ServerResponseObject();
		Run(ServerUtil.RESTCall("JoinGuild", new Dictionary<string, object>(), join));
		Assert.True(join.IsFailed);
		Assert.False(join.IsDisconnect);
		Assert.Equal("error_HasGuild", join.Status.error);
		Assert.Equal("error_HasGuild", join.Result);

		// An HTTP error is a lost connection: the pages go back to the title on IsDisconnect.
		ServerResponseObject down = new ServerResponseObject();
		Run(ServerUtil.RESTCall("GetUserData", new Dictionary<string, object>(), down));
		Assert.True(down.IsFailed);
		Assert.True(down.IsDisconnect);
		Assert.Equal("errorConnectFail", down.Result);
	}
}
