using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using LitJson;

/*
 * Raid room channel to the game server.
 *
 * Transport: one TCP connection per room visit, to the address in the configuration
 * (SystemConfig.instance.global["raid_socket_host"] and ["raid_socket_port"]). Each message is one
 * JSON object on one line, UTF-8, ended by '\n'.
 *
 * Client to server (a request; every request gets exactly one reply with the same id):
 *   {"id":<int>,"action":"<name>","data":{"<key>":"<string>",...}}
 *   - "joinRoom", data {"roomUID":"<room>","UID":"<player>"}: the first request on a connection
 *     (SocketUtil.Connecting), after the player has joined the room over REST (CreateRoom or
 *     JoinRoom). The connection then belongs to that room and player.
 *   - any other action (the game sends "talk", through SocketUtil.Call / CustomAction), data as
 *     the caller gave it (for "talk": {"msg":"<base64 of the JSON envelope>"}): relayed as an
 *     event to every connected member of the room, the sender included.
 *
 * Server to client:
 *   reply  {"id":<int>,"error":<int>,"result":"<string>"}
 *          error 0 = done; anything else = refused (joinRoom: 1 = no such room). The client puts
 *          error and result into the caller's SocketResponse.
 *   event  {"action":"<name>","data":{...}}
 *          - the relayed action ("talk"), data = the sender's data;
 *          - "connectRoom", data {"UID":"<who joined>","UIDList":["<connected UIDs>",...]}, to the
 *            room's other members when a joinRoom succeeds;
 *          - "disconnectRoom", data {"UID":"<who left>"}, to the remaining members when a
 *            member's connection closes. The server also drops that UID from the room's member,
 *            wait, sequence and usedUnits, and makes sequence[0] the host if the host left, as
 *            the clients do locally.
 *          The client hands each event to the callbacks added with AddAction(<name>), with
 *          SocketResponse.result = the data object as JSON text and error = 0.
 *
 * Local event: "disconnect" (result "") when the server closes the connection or it fails, and after
 * a Close() by the client itself once the reader sees it closed (the pages leave the room on it),
 * unless a new connection has replaced the closed one by then.
 *
 * Client error codes (SocketResponse.error, below zero): -1 no address configured, -2 could not
 * connect, -3 not connected or connection lost, -4 no reply within ReplyTimeout seconds.
 *
 * Events are read and handed out once a frame from a coroutine on CoroutineHub, on the main
 * thread; nothing here blocks a frame.
 */
public class SocketUtil
{
	public class SocketResponse
	{
		public string result;
		public int error;
	}

	/// <summary>
	/// A member's entry in a room; the client reads only the member keys (UIDs).
	/// </summary>
	public class RoomMember
	{
	}

	/// <summary>
	/// A raid room as the server's room calls (CreateRoom, JoinRoom, GetRoom, ListRooms) return it.
	/// </summary>
	public class RoomObject
	{
		public string roomUID;
		public string hostID;
		public int areaID;
		public int questID;
		public string description;
		/// <summary>
		/// Empty on success; a refusal reason otherwise.
		/// </summary>
		public string code = string.Empty;
		public DateTime createdAt;
		public int continueNum;
		/// <summary>
		/// Members by UID.
		/// </summary>
		public Dictionary<string, RoomMember> member = new Dictionary<string, RoomMember>();
		/// <summary>
		/// Players who joined but are not yet connected, by UID.
		/// </summary>
		public Dictionary<string, RoomMember> wait = new Dictionary<string, RoomMember>();
		/// <summary>
		/// UIDs in joining order; the first is next in line for host.
		/// </summary>
		public List<string> sequence = new List<string>();
		/// <summary>
		/// Unit each member picked, by UID.
		/// </summary>
		public Dictionary<string, int> usedUnits = new Dictionary<string, int>();
	}

	private class Connection
	{
		public TcpClient client;
		public NetworkStream stream;
		public List<byte> pending = new List<byte>();
		public int nextId = 0;
		public Dictionary<int, JsonData> replies = new Dictionary<int, JsonData>();
		public Queue<KeyValuePair<string, string>> events = new Queue<KeyValuePair<string, string>>();
		public bool closed = false;
		public bool closedByUs = false;
	}

	private const string HostKey = "raid_socket_host";
	private const string PortKey = "raid_socket_port";

	private const double ConnectTimeout = 10.0;
	private const double ReplyTimeout = 15.0;

	private const int ErrNoAddress = -1;
	private const int ErrConnect = -2;
	private const int ErrNotConnected = -3;
	private const int ErrTimeout = -4;

	private static Connection conn;

	private static Dictionary<string, List<Action<SocketResponse>>> actions = new Dictionary<string, List<Action<SocketResponse>>>();

	private static byte[] readBuffer = new byte[8192];

	public static void AddAction(string name, Action<SocketResponse> callback)
	{
		if (string.IsNullOrEmpty(name) || callback == null)
		{
			return;
		}
		List<Action<SocketResponse>> list;
		if (!actions.TryGetValue(name, out list))
		{
			list = new List<Action<SocketResponse>>();
			actions[name] = list;
		}
		list.Add(callback);
	}

	public static void RemoveAction(string name, Action<SocketResponse> callback)
	{
		List<Action<SocketResponse>> list;
		if (name != null && actions.TryGetValue(name, out list))
		{
			list.Remove(callback);
		}
	}

	public static bool IsConnected()
	{
		return conn != null && !conn.closed;
	}

	/// <summary>
	/// Closes the connection, if any. The server tells the other members ("disconnectRoom").
	/// </summary>
	public static void Close()
	{
		Connection c = conn;
		conn = null;
		if (c != null)
		{
			c.closedByUs = true;
			Shut(c);
		}
	}

	/// <summary>
	/// Connects to the raid server and joins room (an earlier connection is closed first).
	/// res.error is 0 once joined.
	/// </summary>
	public static IEnumerator Connecting(RoomObject room, SocketResponse res)
	{
		Close();
		res.error = 0;
		res.result = string.Empty;

		string host;
		int port;
		if (!ReadAddress(out host, out port))
		{
			res.error = ErrNoAddress;
			res.result = "no " + HostKey + "/" + PortKey + " in the configuration";
			yield break;
		}
		if (room == null || string.IsNullOrEmpty(room.roomUID))
		{
			res.error = ErrNotConnected;
			res.result = "no room";
			yield break;
		}

		Connection c = new Connection();
		c.client = new TcpClient();
		System.Threading.Tasks.Task connecting = null;
		try
		{
			connecting = c.client.ConnectAsync(host, port);
		}
		catch (Exception e)
		{
			c.client.Close();
			res.error = ErrConnect;
			res.result = e.Message;
			yield break;
		}
		System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
		while (!connecting.IsCompleted)
		{
			if (watch.Elapsed.TotalSeconds > ConnectTimeout)
			{
				c.client.Close();
				res.error = ErrConnect;
				res.result = "connect timeout";
				yield break;
			}
			yield return null;
		}
		if (connecting.IsFaulted || connecting.IsCanceled || !c.client.Connected)
		{
			res.error = ErrConnect;
			res.result = connecting.Exception != null ? connecting.Exception.GetBaseException().Message : "connect failed";
			c.client.Close();
			yield break;
		}
		c.client.NoDelay = true;
		c.stream = c.client.GetStream();
		conn = c;
		CoroutineHub.GetInstance().StartCoroutine(Pump(c));

		Dictionary<string, string> data = new Dictionary<string, string>();
		data["roomUID"] = room.roomUID;
		data["UID"] = (ClientData.instance.UserData != null) ? ClientData.instance.UserData.UID : string.Empty;
		IEnumerator join = Request(c, "joinRoom", data, res);
		while (join.MoveNext())
		{
			yield return join.Current;
		}
		if (res.error != 0 && conn == c)
		{
			Close();
		}
	}

	/// <summary>
	/// Sends action type with param to the room and waits for the server's reply.
	/// </summary>
	public static IEnumerator Call(string type, Dictionary<string, string> param, SocketResponse res)
	{
		IEnumerator e = Request(conn, type, param, res);
		while (e.MoveNext())
		{
			yield return e.Current;
		}
	}

	private static IEnumerator Request(Connection c, string action, Dictionary<string, string> data, SocketResponse res)
	{
		if (c == null || c.closed)
		{
			res.error = ErrNotConnected;
			res.result = string.Empty;
			yield break;
		}
		int id = ++c.nextId;
		Dictionary<string, object> msg = new Dictionary<string, object>();
		msg["id"] = id;
		msg["action"] = action;
		msg["data"] = (data != null) ? data : new Dictionary<string, string>();
		try
		{
			byte[] bytes = Encoding.UTF8.GetBytes(JsonMapper.ToJson(msg) + "\n");
			c.stream.Write(bytes, 0, bytes.Length);
		}
		catch (Exception e)
		{
			Debug.LogWarning("SocketUtil: send failed: " + e.Message);
			Shut(c);
			res.error = ErrNotConnected;
			res.result = string.Empty;
			yield break;
		}

		System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
		JsonData reply;
		while (true)
		{
			Read(c);
			if (c.replies.TryGetValue(id, out reply))
			{
				c.replies.Remove(id);
				break;
			}
			if (c.closed)
			{
				res.error = ErrNotConnected;
				res.result = string.Empty;
				yield break;
			}
			if (watch.Elapsed.TotalSeconds > ReplyTimeout)
			{
				res.error = ErrTimeout;
				res.result = string.Empty;
				yield break;
			}
			yield return null;
		}

		res.error = 0;
		res.result = string.Empty;
		IDictionary fields = reply as IDictionary;
		if (fields.Contains("error") && reply["error"] != null && reply["error"].IsInt)
		{
			res.error = (int)reply["error"];
		}
		if (fields.Contains("result") && reply["result"] != null)
		{
			res.result = reply["result"].IsString ? (string)reply["result"] : reply["result"].ToJson();
		}
	}

	/// <summary>
	/// Reads what has arrived without waiting: replies are kept for their request, events are
	/// queued for Pump.
	/// </summary>
	private static void Read(Connection c)
	{
		if (c.closed)
		{
			return;
		}
		try
		{
			while (c.client.Available > 0)
			{
				int n = c.stream.Read(readBuffer, 0, Math.Min(readBuffer.Length, c.client.Available));
				if (n <= 0)
				{
					break;
				}
				for (int i = 0; i < n; i++)
				{
					c.pending.Add(readBuffer[i]);
				}
			}
			// Readable with nothing to read means the server closed the connection.
			if (c.client.Client.Poll(0, SelectMode.SelectRead) && c.client.Available == 0)
			{
				Shut(c);
			}
		}
		catch (Exception e)
		{
			Debug.LogWarning("SocketUtil: read failed: " + e.Message);
			Shut(c);
		}

		int end;
		while ((end = c.pending.IndexOf((byte)'\n')) >= 0)
		{
			string line = Encoding.UTF8.GetString(c.pending.GetRange(0, end).ToArray()).Trim();
			c.pending.RemoveRange(0, end + 1);
			if (line.Length == 0)
			{
				continue;
			}
			JsonData obj;
			try
			{
				obj = JsonMapper.ToObject(line);
			}
			catch (Exception)
			{
				Debug.LogWarning("SocketUtil: bad line: " + line);
				continue;
			}
			if (!obj.IsObject)
			{
				continue;
			}
			IDictionary fields = obj as IDictionary;
			if (fields.Contains("id") && obj["id"] != null && obj["id"].IsInt)
			{
				c.replies[(int)obj["id"]] = obj;
			}
			else if (fields.Contains("action") && obj["action"] != null && obj["action"].IsString)
			{
				string data = (fields.Contains("data") && obj["data"] != null) ? obj["data"].ToJson() : "{}";
				c.events.Enqueue(new KeyValuePair<string, string>((string)obj["action"], data));
			}
		}
	}

	/// <summary>
	/// Runs while the connection is open: reads once a frame and hands queued events to their
	/// actions. When the connection closes it raises "disconnect".
	/// </summary>
	private static IEnumerator Pump(Connection c)
	{
		while (true)
		{
			Read(c);
			while (c.events.Count > 0 && !c.closedByUs)
			{
				KeyValuePair<string, string> ev = c.events.Dequeue();
				Dispatch(ev.Key, ev.Value);
			}
			if (c.closed)
			{
				if (conn == c)
				{
					conn = null;
				}
				if (conn == null)
				{
					Dispatch("disconnect", string.Empty);
				}
				yield break;
			}
			yield return null;
		}
	}

	private static void Dispatch(string name, string result)
	{
		List<Action<SocketResponse>> list;
		if (!actions.TryGetValue(name, out list) || list.Count == 0)
		{
			return;
		}
		// A copy, since callbacks add and remove actions. Each callback gets its own response
		// because some (CustomAction) rewrite result.
		Action<SocketResponse>[] callbacks = list.ToArray();
		for (int i = 0; i < callbacks.Length; i++)
		{
			SocketResponse res = new SocketResponse();
			res.result = result;
			res.error = 0;
			try
			{
				callbacks[i](res);
			}
			catch (Exception e)
			{
				Debug.LogError("SocketUtil: action " + name + " failed: " + e);
			}
		}
	}

	private static void Shut(Connection c)
	{
		if (c.closed)
		{
			return;
		}
		c.closed = true;
		try
		{
			c.client.Close();
		}
		catch (Exception)
		{
		}
	}

	private static bool ReadAddress(out string host, out int port)
	{
		host = null;
		port = 0;
		if (SystemConfig.instance == null || SystemConfig.instance.global == null)
		{
			return false;
		}
		string portText;
		if (!SystemConfig.instance.global.TryGetValue(HostKey, out host) || string.IsNullOrEmpty(host))
		{
			return false;
		}
		if (!SystemConfig.instance.global.TryGetValue(PortKey, out portText) || !int.TryParse(portText, out port))
		{
			return false;
		}
		return port > 0 && port < 65536;
	}
}
