// Stand-in for the game's server: the raid room channel as src/SocketUtil.cs describes it. One TCP
// connection per room visit on 127.0.0.1:raidPort, one JSON object per line each way.
//   {"id":n,"action":"joinRoom","data":{"roomUID":..,"UID":..}} -> {"id":n,"error":0|1,"result":""};
//     then "connectRoom" {"UID","UIDList"} to the room's other connected members.
//   {"id":n,"action":<other>,"data":{..}} -> reply error 0, and {"action":<other>,"data":{..}} to
//     every connected member of the room, the sender included.
//   a closed connection -> "disconnectRoom" {"UID"} to the rest; the UID leaves the room.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GameServer
{
	public sealed class RaidChannel
	{
		sealed class Client
		{
			public TcpClient tcp;
			public StreamWriter writer;
			public Room room;
			public string uid;

			public void Send(JsonObject msg)
			{
				lock (this)
				{
					try { writer.Write(msg.ToJsonString() + "\n"); writer.Flush(); }
					catch (Exception) { }
				}
			}
		}

		TcpListener listener;
		Rooms rooms;
		readonly List<Client> clients = new List<Client>();

		public static RaidChannel Start(int port, Rooms rooms)
		{
			RaidChannel c = new RaidChannel();
			c.rooms = rooms;
			c.listener = new TcpListener(IPAddress.Loopback, port);
			c.listener.Start();
			new Thread(c.Accept) { IsBackground = true, Name = "RaidChannel" }.Start();
			return c;
		}

		public void Stop()
		{
			try { listener.Stop(); } catch (Exception) { }
			lock (clients)
				foreach (Client c in clients) try { c.tcp.Close(); } catch (Exception) { }
		}

		void Accept()
		{
			while (true)
			{
				TcpClient tcp;
				try { tcp = listener.AcceptTcpClient(); }
				catch (Exception) { return; }
				Client c = new Client();
				c.tcp = tcp;
				c.writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false));
				new Thread(() => Serve(c)) { IsBackground = true }.Start();
			}
		}

		void Serve(Client c)
		{
			try
			{
				StreamReader reader = new StreamReader(c.tcp.GetStream(), Encoding.UTF8);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Trim().Length == 0) continue;
					JsonObject msg;
					try { msg = JsonNode.Parse(line) as JsonObject; }
					catch (Exception) { continue; }
					if (msg == null) continue;
					Handle(c, msg);
				}
			}
			catch (Exception) { }
			Drop(c);
		}

		void Handle(Client c, JsonObject msg)
		{
			int id = msg["id"] != null ? (int)msg["id"] : 0;
			string action = msg["action"] != null ? (string)msg["action"] : string.Empty;
			JsonObject data = msg["data"] as JsonObject ?? new JsonObject();

			if (action == "joinRoom")
			{
				Room room = rooms.Get(Text(data, "roomUID"));
				string uid = Text(data, "UID");
				if (room == null || c.room != null)
				{
					Reply(c, id, 1);
					return;
				}
				lock (rooms)
				{
					room.wait.Remove(uid);
					if (!room.member.Contains(uid)) room.member.Add(uid);
					if (!room.sequence.Contains(uid)) room.sequence.Add(uid);
				}
				c.room = room;
				c.uid = uid;
				List<Client> others = Members(room, c);
				lock (clients) clients.Add(c);
				Reply(c, id, 0);
				JsonObject ev = new JsonObject();
				ev["UID"] = uid;
				JsonArray list = new JsonArray();
				foreach (Client o in Members(room, null)) list.Add(o.uid);
				ev["UIDList"] = list;
				foreach (Client o in others) o.Send(Event("connectRoom", ev));
				return;
			}

			if (c.room == null)
			{
				Reply(c, id, 1);
				return;
			}
			Reply(c, id, 0);
			foreach (Client o in Members(c.room, null)) o.Send(Event(action, data));
		}

		void Drop(Client c)
		{
			lock (clients) clients.Remove(c);
			try { c.tcp.Close(); } catch (Exception) { }
			if (c.room == null) return;
			rooms.Leave(c.room, c.uid);
			JsonObject ev = new JsonObject();
			ev["UID"] = c.uid;
			foreach (Client o in Members(c.room, null)) o.Send(Event("disconnectRoom", ev));
		}

		List<Client> Members(Room room, Client except)
		{
			List<Client> found = new List<Client>();
			lock (clients)
				foreach (Client o in clients)
					if (o.room == room && o != except) found.Add(o);
			return found;
		}

		static void Reply(Client c, int id, int error)
		{
			JsonObject r = new JsonObject();
			r["id"] = id;
			r["error"] = error;
			r["result"] = string.Empty;
			c.Send(r);
		}

		static JsonObject Event(string action, JsonObject data)
		{
			JsonObject e = new JsonObject();
			e["action"] = action;
			e["data"] = data.DeepClone();
			return e;
		}

		static string Text(JsonObject o, string key)
		{
			JsonNode n = o[key];
			return n == null ? string.Empty : n.ToString();
		}
	}
}
