using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using Xunit;
using static HostSteps;

// The raid jobs from the start: the host's scene table against the server stand-in
// (with its raid room channel), in-process, up to the lobby's raid page. The sign-in account
// (10001) is given the seeded player 20002's record (Mira: 1200 raid points, 9.5 AP, no gems).
// The second member of a room is a plain TCP client on the room channel (the wire format at the
// top of src/SocketUtil.cs), since one process holds one game.
public class RaidJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "raidjob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;
	readonly List<TcpClient> peers = new List<TcpClient>();

	public RaidJobTests()
	{
		EngineHost.Reset();
		server = GameServer.Server.Start(FreePort(), FreePort());
		player = SignInAs(server, "20002");
		player.userData["eventQueue"] = new JsonArray();
		player.notices.Clear();

		Device(data, server.Port);
		Login("topstate/NameLabel: Mira\n", 400);
		Until("homepage/Marquee0:");
	}

	public void Dispose()
	{
		foreach (TcpClient c in peers) c.Close();
		SocketUtil.Close();
		server.Stop();
		EngineHost.Reset();
		EngineHost.ResourcesRoot = resources;
		if (Directory.Exists(data)) Directory.Delete(data, true);
	}

	/// <summary>Opens the raid page (its info tab first), then the create tab, and creates a room for the first boss.</summary>
	string CreateRoom(string description)
	{
		Run("click " + Frame + "homepage/raidButton");
		Until("raidinfopage/RankScoreLabel:");
		Run("click " + Frame + "raidpage/CreateTab");
		Until("RaidBossCardPrefab(Clone)/QuestNameLabel: Raid: Iron Golem");
		Run("click " + Frame + "raidcreatepage/TheGrid/RaidBossCardPrefab(Clone)#1");
		Run("type " + Frame + "raidcreatepage/DescriptionInput " + description);
		Run("click " + Frame + "raidcreatepage/CreateButton");
		return Until("raidwaitingpage/QuestNameLabel: Raid: Stone Golem\\n(#");
	}

	// A boss that costs more AP than the player has is refused with the game's message;
	// the other makes a room with its description, which the page enters over the room channel;
	// a second player sees it in the search list and joins (the host's room gets the member);
	// a room number that does not exist gets the game's message.
	[Fact]
	public void ARoomIsCreatedListedAndJoinedAndAnUnknownNumberIsRefused()
	{
		Run("click " + Frame + "homepage/raidButton");
		Until("raidinfopage/RankScoreLabel:");
		Run("click " + Frame + "raidpage/CreateTab");
		Until("RaidBossCardPrefab(Clone)/QuestNameLabel: Raid: Iron Golem");
		Run("click " + Frame + "raidcreatepage/TheGrid/RaidBossCardPrefab(Clone)#2");
		Run("click " + Frame + "raidcreatepage/CreateButton");
		Until("message/Message: Error AP not enough");
		Run("click " + Frame + "message/OKButton");
		Assert.Empty(server.Rooms.List(7000, 2, 0));

		Run("click " + Frame + "raidcreatepage/TheGrid/RaidBossCardPrefab(Clone)#1");
		Run("type " + Frame + "raidcreatepage/DescriptionInput Come help!");
		Run("click " + Frame + "raidcreatepage/CreateButton");
		Until("raidwaitingpage/QuestNameLabel: Raid: Stone Golem\\n(#1)");
		GameServer.Room room = server.Rooms.Get("RoomUID1");
		Assert.Equal("Come help!", room.description);
		Assert.Equal(new[] { "10001" }, room.member.ToArray());
		Assert.Equal("RoomUID1", ClientData.instance.raidCache.roomUID);

		// A second player joins over REST and the room channel: the host's page hears of it.
		Assert.Equal(string.Empty, server.Rooms.Join(room, "20003"));
		Peer("RoomUID1", "20003");
		Assert.True(Wait(() => ClientData.instance.raidCache.member.Count == 2));

		// The host leaves; a search from the search tab lists the room, an unknown number is refused.
		Run("click " + Frame + "raidpage/SearchTab");
		Until("RaidCardPrefab(Clone)/RoomInfoLabel: Come help!");
		Run("type " + Frame + "raidsearchpage/InputRoomBox 99");
		Run("click " + Frame + "raidsearchpage/SearchButton");
		Until("message/Message: Connect raid fail: error_RoomNotFound");
	}

	// In the waiting room a chat line goes to every member over the room channel, an
	// empty one is refused; the start needs four members; a buff bought without gems is refused,
	// with gems it is charged and lasts its time.
	[Fact]
	public void WaitingRoomChatStartCheckAndBuffPurchase()
	{
		CreateRoom("Raid now");
		TcpClient peer = Peer("RoomUID1", "20003");
		Assert.True(Wait(() => ClientData.instance.raidCache.member.Count == 2));

		Run("type " + Frame + "raidwaitingpage/ChatInputBox Hello team");
		Run("click " + Frame + "raidwaitingpage/SendButton");
		JsonObject envelope = ReadTalk(peer, "talk");
		Assert.Equal("Hello team", (string)envelope["msg"]);
		Assert.Equal("10001", (string)envelope["UID"]);
		Run("click " + Frame + "raidwaitingpage/SendButton");
		Until("message/Message: Sns err word count min");
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "raidwaitingpage/EnterBtn");
		Until("message/Message: Raid member not enough");
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "raidwaitingpage/PurchaseTab");
		Until("PurchasePage/Buff0/PriceLabel: 2");
		Run("click " + Frame + "raidwaitingpage/PurchasePage/Buff0/BuyButton");
		Until("message/Message: Error num cant be zero");
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "raidwaitingpage/PurchasePage/Buff0/AmountUpButton");
		Run("click " + Frame + "raidwaitingpage/PurchasePage/Buff0/AmountUpButton");
		Run("click " + Frame + "raidwaitingpage/PurchasePage/Buff0/BuyButton");
		Until("message/Message: Purchase raid buff caption: Score boost, Gem, 4");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Error not enough gem");
		Run("click " + Frame + "message/OKButton");

		player.userData["gem"] = 10;
		Run("click " + Frame + "raidwaitingpage/PurchasePage/Buff0/AmountUpButton");
		Run("click " + Frame + "raidwaitingpage/PurchasePage/Buff0/AmountUpButton");
		Run("click " + Frame + "raidwaitingpage/PurchasePage/Buff0/BuyButton");
		Until("message/Message: Purchase raid buff caption: Score boost, Gem, 4");
		Run("click " + Frame + "message/YesButton");
		Assert.True(Wait(() => ClientData.instance.raidBuffs != null && ClientData.instance.raidBuffs.Count == 1));
		Assert.Equal(6, (int)player.userData["gem"]);
		Assert.Equal(6, ClientData.instance.UserData.gem);
		TimeSpan left = ClientData.instance.raidBuffs[0].endTime - DateTime.Now;
		Assert.InRange(left.TotalSeconds, 7000, 7200);
	}

	// The raid page opens on the raid info: the player's raid points and rank among the
	// players with points (seeded: 20005 has more, 20002 as many, 20003 fewer); a player
	// without raid points has no rank yet.
	[Fact]
	public void RaidInfoShowsThePointsAndRank()
	{
		Run("click " + Frame + "homepage/raidButton");
		Until("raidinfopage/RankScoreLabel: 0\\n#99999");
		Run("click " + Frame + "raidpage/CloseButton");
		player.userData["raidPoint"] = new JsonObject { ["point"] = 1200 };
		EngineHost.Step(10);
		Run("click " + Frame + "homepage/raidButton");
		Until("raidinfopage/RankScoreLabel: 1200\\n#2");
		Until("raidinfopage/Buff2/BuffNameLabel: Ability boost");
	}

	// A tap on a unit in the waiting room's list makes it the member's unit for the room
	// (a unit the server no longer holds is refused with the game's message); a second member's
	// choice, told over the room channel, draws both members' cards; the host selects the other
	// member's card and kicks it out: the kick goes to the room and the host is told.
	[Fact]
	public void WaitingRoomUnitChoiceAndKick()
	{
		CreateRoom("Raid now");
		Run("click " + Frame + "raidwaitingpage/CharTab");
		Until("ChooseCharPage/TheGrid/000001/NameLabel: unit_2001");
		JsonArray units = (JsonArray)player.userData["units"];
		JsonNode second = units[1];
		units.RemoveAt(1);
		Run("click " + Frame + "raidwaitingpage/ChooseCharPage/TheGrid/000001");
		Until("message/Message: Error no select unit");
		Run("click " + Frame + "message/OKButton");
		units.Add(second);
		Run("click " + Frame + "raidwaitingpage/CharTab");
		Until("ChooseCharPage/TheGrid/000001/NameLabel: unit_2001");
		Run("click " + Frame + "raidwaitingpage/ChooseCharPage/TheGrid/000001");
		Until("TeammatePrefab(Clone)/Head/NameTitleLabel: title_2001");
		GameServer.Room room = server.Rooms.Get("RoomUID1");
		Assert.Equal(2001, room.usedUnits["10001"]);

		Assert.Equal(string.Empty, server.Rooms.Join(room, "20003"));
		TcpClient peer = Peer("RoomUID1", "20003");
		Assert.True(Wait(() => ClientData.instance.raidCache.member.Count == 2));
		room.usedUnits["20003"] = 1000;
		Talk(peer, "selectUnit", "\"UID\":\"20003\",\"unitID\":\"1000\"");
		Until("TeammatePrefab(Clone)/Head/NameLabel: Tobi");

		Run("click " + Frame + "raidwaitingpage/TeammateGrid/TeammatePrefab(Clone)#2");
		Run("click " + Frame + "raidwaitingpage/KickBtn");
		Assert.Equal("20003", (string)ReadTalk(peer, "kickUser")["UID"]);
		Until("message/Message: Kick out user: Tobi");
	}

	// The other side of a kick: the player joined another's room from the list; the host
	// kicks the player out: the player is told, leaves the room channel (the server drops it from
	// the room) and its game goes back from the waiting room to the raid page (its search tab).
	[Fact]
	public void AKickedMemberLeavesTheWaitingRoom()
	{
		GameServer.Room room = server.Rooms.Create("20003", 7000, 1, 0, "Join me");
		TcpClient host = Peer(room.roomUID, "20003");
		Run("click " + Frame + "homepage/raidButton");
		Until("raidinfopage/RankScoreLabel:");
		Run("click " + Frame + "raidpage/SearchTab");
		Until("RaidCardPrefab(Clone)/RoomInfoLabel: Join me");
		Run("click " + Frame + "raidsearchpage/TheGrid/RaidCardPrefab(Clone)");
		Until("raidwaitingpage/QuestNameLabel: Raid: Stone Golem\\n(#" + room.roomUID.Substring(7) + ")");
		Assert.True(Wait(() => room.member.Contains("10001") && ClientData.instance.raidAvatarCache != null && ClientData.instance.raidAvatarCache.Count == 2));

		Talk(host, "kickUser", "\"UID\":\"10001\"");
		Until("message/Message: Kick out user: Mira");
		Assert.True(Wait(() => !GameHost.Screen().Contains("raidwaitingpage/") && !room.sequence.Contains("10001")), GameHost.Screen());
		Assert.False(SocketUtil.IsConnected());
		Until("raidsearchpage/DiffLabel: Easy");
	}

	// With four members (three peers on the room channel) the host's start goes to the
	// room with the battle's seed, and the host enters the raid battle in the Stage scene with
	// the four members' units; each member reports it has loaded, then the host's turn runs on
	// its timer; a message button sends its message to the room; a member who leaves has its
	// units taken over by the AI.
	[Fact]
	public void RaidBattleStartsOverTheRoomChannel()
	{
		CreateRoom("Raid now");
		Run("click " + Frame + "raidwaitingpage/CharTab");
		Until("ChooseCharPage/TheGrid/000001/NameLabel: unit_2001");
		Run("click " + Frame + "raidwaitingpage/ChooseCharPage/TheGrid/000001");
		Until("TeammatePrefab(Clone)/Head/NameTitleLabel: title_2001");
		GameServer.Room room = server.Rooms.Get("RoomUID1");
		List<TcpClient> others = new List<TcpClient>();
		foreach (string uid in new[] { "20003", "20004", "20005" })
		{
			Assert.Equal(string.Empty, server.Rooms.Join(room, uid));
			others.Add(Peer("RoomUID1", uid));
			room.usedUnits[uid] = uid == "20005" ? 2001 : 1000;
		}
		Assert.True(Wait(() => ClientData.instance.raidCache.member.Count == 4));
		Run("click " + Frame + "raidwaitingpage/EnterBtn");
		JsonObject start = ReadTalk(others[0], "startStage");
		Assert.Equal("10001", (string)start["UID"]);

		Until("scene Stage");
		string screen = Until("UnitPanel(Clone)/Name: Sena");
		foreach (string name in new[] { "Mira", "Tobi", "Rook" }) Assert.Contains("UnitPanel(Clone)/Name: " + name + "\n", screen);
		Assert.True(QuestPassData.IsCoOp);
		Assert.Equal(int.Parse((string)start["seed"]), QuestPassData.multiData.randTableSeed);
		Assert.Equal("F10001", (string)ReadTalk(others[0], "_wAIt")["msg"]);
		foreach (string uid in new[] { "20003", "20004", "20005" }) Talk(others[0], "_wAIt", "\"msg\":\"F" + uid + "\"");
		Until("TimeBoard/nameLabel: Mira");

		Run("click SceneController/raidCommBtnParent/RaidCommBtn(Clone)#8");
		Assert.Equal("_COmm_{\"type\":7,\"UID\":\"10001\",\"x\":-1,\"y\":-1}", (string)ReadTalk(others[1], "_cmd")["msg"]);

		others[2].Close();
		Assert.True(Wait(() => SceneController.GetInstance().Units.Exists(u => u.ownerUID == "20005" && u.aiTakeOver)));
		Assert.DoesNotContain(SceneController.GetInstance().Units, u => u.ownerUID == "20003" && u.aiTakeOver);
	}

	// A lost raid battle: the host is offered to continue; the first continue costs the
	// continue price in gems (5), the members are told to retry and the battle starts again; the
	// second costs twice that, which the player no longer has: the game's message, the members
	// are told no retry, the lost battle ends and the player is back at the lobby's home page.
	[Fact]
	public void ALostRaidBattleContinuesForGemsUntilTheyRunOut()
	{
		player.userData["gem"] = 7;
		List<TcpClient> others = EnterRaidBattle();
		UnitsFall(0);
		Until("StageMode/MsgBox/Message: Raid restart host");
		Run("click StageMode/MsgBox/YesButton");
		Assert.Equal("1", (string)ReadTalk(others[0], "_REtrY")["msg"]);
		Assert.True(Wait(() => SceneController.GetInstance().Units.Exists(u => u.Team == 0)));
		Assert.Equal(2, (int)player.userData["gem"]);
		Assert.Equal(2, ClientData.instance.UserData.gem);
		Assert.Equal(1, ClientData.instance.raidCache.continueNum);

		EngineHost.Step(30);
		UnitsFall(0);
		Until("StageMode/MsgBox/Message: Raid restart host");
		Run("click StageMode/MsgBox/YesButton");
		Until("StageMode/MsgBox/Message: Error not enough gem");
		Assert.Equal("-1", (string)ReadTalk(others[0], "_REtrY")["msg"]);
		Assert.Equal(2, (int)player.userData["gem"]);
		Until("scene UISystem", 600);
		string lobby = Until("homepage/raidButton");
		Assert.DoesNotContain("raidwaitingpage/", lobby);
	}

	// A won raid battle: once the enemies have fallen the battle's result is shown (the
	// experience each unit gets, the gold); continue takes the player back to the lobby's home
	// page, the waiting room closed.
	[Fact]
	public void AWonRaidBattleShowsTheResultAndReturnsToTheLobby()
	{
		EnterRaidBattle();
		UnitsFall(3);
		string result = Until("UIBattleResultScene/ContinueButton", 600);
		Assert.Contains("UIBattleResultScene/ExpCard1/Name: Mira", result);
		Assert.Contains("UIBattleResultScene/IncommingGoldLabel: 0", result);
		// Continue: the first clear's reward (the boss's: 5 gems), the exp, the end.
		Run("click UIBattleResultScene/ContinueButton");
		Until("UIBattleResultScene/GetItem/rewardObj/NameLabel: Gemx5");
		Until("UIBattleResultScene/ContinueButton");
		Run("click UIBattleResultScene/ContinueButton");
		Until("UIBattleResultScene/ContinueButton");
		Run("click UIBattleResultScene/ContinueButton");
		Until("scene UISystem", 600);
		string lobby = Until("homepage/raidButton");
		Assert.DoesNotContain("raidwaitingpage/", lobby);
	}

	// The older lobby's raid panel (scene "Base"): its icon sets the panel on the raid
	// stage suited to the player; the panel creates a room, a second member joins over the room
	// channel; the host's start creates and starts the stage, tells the room the battle's
	// settings and enters the Stage scene with both members' units.
	[Fact]
	public void OldLobbyRaidPanelStartsTheRaidForItsMembers()
	{
		Run("scene Base");
		Until("LobbyMode/NameLabel: Mira", 400);
		Run("click Icons/Home/icon_raid");
		Until("LobbyMode/RaidPanel/title: Raid Search");
		Run("click LobbyMode/RaidPanel/CreateButton");
		Until("RaidMemberObjectPrefab(Clone)/Name: 10001");
		GameServer.Room room = server.Rooms.Get("RoomUID1");
		Assert.Equal(7000, room.areaID);
		Assert.Equal(string.Empty, server.Rooms.Join(room, "20005"));
		TcpClient peer = Peer("RoomUID1", "20005");
		Until("RaidMemberObjectPrefab(Clone)/Name: 20005");

		Run("click LobbyMode/RaidPanel/StartButton");
		string msg = (string)ReadTalk(peer, "talk")["msg"];
		Assert.StartsWith("_stARtraID_", msg);
		JsonNode sets = JsonNode.Parse(msg.Substring("_stARtraID_".Length));
		Assert.Equal(7000, (int)sets["areaID"]);
		Assert.Equal(2, sets["playerData"].AsArray().Count);
		Until("scene Stage");
		string screen = Until("UnitPanel(Clone)/Name: Sena");
		Assert.Contains("UnitPanel(Clone)/Name: Mira\n", screen);
		Assert.True(QuestPassData.IsCoOp);
		Assert.Equal((int)sets["randTableSeed"], QuestPassData.multiData.randTableSeed);
	}

	// The older lobby's raid panel as a member: the player joins a host's room from the
	// list; the host (a peer) creates the stage for the room and tells the room the battle's
	// settings; the member's game enters the Stage, the server confirms the room's stage for it
	// (its AP charged) and the unit panels name both members.
	[Fact]
	public void OldLobbyRaidMemberEntersTheHostsStage()
	{
		Run("scene Base");
		Until("LobbyMode/NameLabel: Mira", 400);
		Run("click Icons/Home/icon_raid");
		Until("LobbyMode/RaidPanel/title: Raid Search");
		var raid = QuestGroupObject.GetMostOKRaidQuest();
		GameServer.Room room = server.Rooms.Create("20005", raid.Key.Key, raid.Key.Value, 0, string.Empty);
		TcpClient host = Peer(room.roomUID, "20005");
		Run("click LobbyMode/RaidPanel/RefreshButton");
		Until("RaidHostObjectPrefab(Clone)/Name: " + room.roomUID);
		Run("click LobbyMode/RaidPanel/Grid/RaidHostObjectPrefab(Clone)");
		Assert.True(Wait(() => room.member.Contains("10001")));

		string[] uids = { "20005", "10001" };
		string units = "{\"20005\":[2001],\"10001\":[" + ClientData.instance.UserData.GetTeamList(ClientData.instance.UserData.teamCurrent)[0] + "]}";
		JsonNode hostData = JsonNode.Parse((string)JsonNode.Parse(Post("FetchUserData", "20005", "{\"UIDs\":[\"20005\"]}"))["result"])[0];
		Assert.Contains("\"error\":\"\"", Post("CreateStage", "20005", "{\"UID\":\"20005\",\"region\":" + raid.Key.Key + ",\"questID\":" + raid.Key.Value + ",\"difficulty\":0,\"hostID\":\"20005\",\"roomUID\":\"" + room.roomUID + "\",\"userUnits\":" + units + "}"));
		UserDataObject[] udos = { LitJson.JsonMapper.ToObject<UserDataObject>(hostData.ToJsonString()), ClientData.instance.UserData };
		StageSettingData sets = new StageSettingData { areaID = raid.Key.Key, stageID = raid.Key.Value, randTableSeed = 4321, randTableSize = 2000 };
		foreach (QuestPreviewObject.UnitSlot e in raid.Value.enemys)
			sets.units.Add(new UnitSaveData { ID = e.id, team = 3, gridPos = new Point(e.x, e.y), HP = -1, Lv = raid.Value.levels[0], aiType = e.aiType, ownerUID = "AI", initIdx = sets.units.Count });
		for (int i = 0; i < uids.Length; i++)
		{
			int unitID = udos[i].GetTeamList(udos[i].teamCurrent)[0];
			QuestPreviewObject.UnitSlot a = raid.Value.allies[i];
			UnitSaveData u = new UnitSaveData { team = 0, gridPos = new Point(a.x, a.y), ownerUID = uids[i], initIdx = sets.units.Count };
			u.BakeFromUserData(udos[i], unitID);
			sets.units.Add(u);
			MultiPlayUserData m = new MultiPlayUserData { UID = uids[i], avatarData = LitJson.JsonMapper.ToObject<AvatarObject>(server.Players.Get(uids[i]).avatar.ToJsonString()) };
			m.BakeFromUserData(udos[i], unitID);
			sets.playerData.Add(m);
		}
		double ap = double.Parse(player.userData["AP"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
		Talk(host, "talk", "\"msg\":" + System.Text.Json.JsonSerializer.Serialize("_stARtraID_" + LitJson.JsonMapper.ToJson(sets)));

		Until("scene Stage");
		string screen = Until("UnitPanel(Clone)/Name: Sena");
		Assert.Contains("UnitPanel(Clone)/Name: Mira\n", screen);
		Assert.True(Wait(() => double.Parse(player.userData["AP"].ToString(), System.Globalization.CultureInfo.InvariantCulture) < ap), GameHost.Screen());
		Assert.DoesNotContain("MsgBox/Message:", GameHost.Screen());
	}

	// Two games in one raid battle: this game (the host) makes the room, a second game
	// (a host process of its own, signed in as Tobi) finds it in the list and joins; both pick
	// their units (two channel peers fill the room and leave as the battle starts: the AI runs
	// their units). The host moves its unit and ends its action: the second game shows the same
	// battle (every unit's cell and HP) and it is its turn. The second player quits during its
	// turn: its unit is run by the AI and the battle goes on to the next round.
	[Fact]
	public void TwoGamesPlayOneRaidBattleAndTheAIRunsTheLeaversUnit()
	{
		CreateRoom("Two games");
		Run("click " + Frame + "raidwaitingpage/CharTab");
		Until("ChooseCharPage/TheGrid/000001/NameLabel: unit_2001");
		Run("click " + Frame + "raidwaitingpage/ChooseCharPage/TheGrid/000001");
		Until("TeammatePrefab(Clone)/Head/NameTitleLabel: title_2001");
		using (OtherGame tobi = new OtherGame(Path.GetDirectoryName(resources), server.Port, "20003"))
		{
			tobi.Until("InitMode/TouchObject");
			tobi.Do("click InitMode/TouchObject");
			tobi.Until("InitMode/msgBox/Message:");
			tobi.Do("click InitMode/msgBox/NoButton");
			tobi.Until("scene Op");
			tobi.Do("click TitleMode/LoginButton");
			tobi.Until("homepage/Marquee0:");
			tobi.Do("click " + Frame + "homepage/raidButton");
			tobi.Until("raidinfopage/RankScoreLabel:");
			tobi.Do("click " + Frame + "raidpage/SearchTab");
			tobi.Until("RaidCardPrefab(Clone)/RoomInfoLabel: Two games");
			tobi.Do("click " + Frame + "raidsearchpage/TheGrid/RaidCardPrefab(Clone)");
			tobi.Until(Frame + "raidwaitingpage/CharTab");
			tobi.Do("click " + Frame + "raidwaitingpage/CharTab");
			tobi.Until("ChooseCharPage/TheGrid/000000/NameLabel: Tobi");
			tobi.Do("click " + Frame + "raidwaitingpage/ChooseCharPage/TheGrid/000000");
			GameServer.Room room = server.Rooms.Get("RoomUID1");
			List<TcpClient> others = new List<TcpClient>();
			foreach (string uid in new[] { "20004", "20005" })
			{
				Assert.Equal(string.Empty, server.Rooms.Join(room, uid));
				others.Add(Peer("RoomUID1", uid));
				room.usedUnits[uid] = uid == "20005" ? 2001 : 1000;
			}
			tobi.Until("TeammatePrefab(Clone)/Head/NameLabel: Sena");
			Assert.True(room.usedUnits.ContainsKey("20003") && ClientData.instance.raidCache.member.Count == 4);

			Run("click " + Frame + "raidwaitingpage/EnterBtn");
			for (int i = 0; i < 100 && !(GameHost.Screen().Contains("TimeBoard/nameLabel: Mira") && tobi.Screen.Contains("scene Stage\n") && !tobi.Screen.Contains("UpdateWindowObject/Label")); i++)
			{
				foreach (TcpClient c in others) Talk(c, "_wAIt", "\"msg\":\"F" + (c == others[0] ? "20004" : "20005") + "\"");
				tobi.Do("screen");
			}
			foreach (TcpClient c in others) c.Close();
			tobi.Until("AI\n  unit 5 team 0 20005 2001 at 1,7 HP 652 AI", "units");
			Assert.True(Wait(() => SceneController.GetInstance().Units.FindAll(u => u.aiTakeOver).Count == 2));

			Run("tap TileRoot/Grid_1_1");
			tobi.Do("frames 30");
			Run("tap TileRoot/Grid_3_1");
			tobi.Do("frames 90");
			Run("click SceneController/PanelInfomation/ActionList/StayButton");
			tobi.Until("TimeBoard/nameLabel: Tobi");
			string units = tobi.Do("units");
			Assert.Contains("  turn 1 team 0, to act: 20003, host 10001\n", units);
			Assert.Contains("  unit 2 team 0 10001 2001 at 3,1 HP 585 acted\n  unit 3 team 0 20003 1000 at 1,3 HP 558\n", units);
			Assert.Equal(GameHost.Execute("units") + "\n", units);

			tobi.Quit();
		}
		Assert.True(Wait(() => SceneController.GetInstance().Units.Exists(u => u.ownerUID == "20003" && u.aiTakeOver)));
		Until("TurnCaption: 2/10", 900);
		Until("TimeBoard/nameLabel: Mira");
		// The AI ran the leaver's unit in its turn (it walked toward the enemies, none in its reach
		// yet), and the enemies, at 7,4 and 7,2, came on in theirs.
		string after = GameHost.Execute("units");
		Assert.Matches("  unit 3 team 0 20003 1000 at (?!1,3 )\\d,\\d HP \\d+ AI\n", after);
		Assert.DoesNotContain("3003 at 7,4 ", after);
		Assert.DoesNotContain("4001 at 7,2 ", after);
	}

	/// <summary>
	/// A second game: the built host (Host.dll beside these tests) as a process of its own, signed in
	/// as the account uid, pointed at the server stand-in; typed commands through its standard input.
	/// Each command steps this game's world too (as far as the other game's frames go), so the two
	/// play side by side.
	/// </summary>
	sealed class OtherGame : IDisposable
	{
		readonly System.Diagnostics.Process process;
		readonly System.Collections.Concurrent.BlockingCollection<string> lines = new System.Collections.Concurrent.BlockingCollection<string>();
		readonly string data = Path.Combine(Path.GetTempPath(), "raidjob-other-" + Guid.NewGuid().ToString("N"));
		public string Screen = string.Empty;

		public OtherGame(string root, int port, string uid)
		{
			System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("dotnet")
			{
				WorkingDirectory = root,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
			};
			foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--data", data, "--fresh", "--server", port.ToString() }) start.ArgumentList.Add(a);
			start.Environment["GHOME_USERID"] = uid;
			process = System.Diagnostics.Process.Start(start);
			process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
			process.ErrorDataReceived += (s, e) => { };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
		}

		/// <summary>Runs a command in the other game, then steps both games' frames; what it printed.</summary>
		public string Do(string command)
		{
			process.StandardInput.WriteLine(command);
			process.StandardInput.WriteLine("frames 10");
			process.StandardInput.WriteLine("?");
			StringBuilder output = new StringBuilder();
			string line;
			while (lines.TryTake(out line, 60000))
			{
				if (line.StartsWith("commands: click PATH"))
				{
					int n;
					EngineHost.Step(10 + (command.StartsWith("frames ") && int.TryParse(command.Substring(7), out n) ? n : 0));
					if (command == "screen") Screen = output.ToString();
					return output.ToString();
				}
				if (line.StartsWith("  ") || line.StartsWith("scene ")) output.Append(line).Append('\n');
			}
			throw new Xunit.Sdk.XunitException("the other game did not answer: " + command);
		}

		/// <summary>Steps both games until the other's screen (or another command's output) shows text, at most 900 frames.</summary>
		public string Until(string text, string command = "screen")
		{
			for (int i = 0; i < 90; i++)
			{
				string shown = Do(command);
				if (shown.Contains(text)) return shown;
			}
			throw new Xunit.Sdk.XunitException("not on the other game's screen: " + text + "\n" + Do(command));
		}

		public void Quit()
		{
			process.StandardInput.WriteLine("quit");
			Assert.True(process.WaitForExit(30000));
		}

		public void Dispose()
		{
			try { if (!process.HasExited) process.Kill(true); } catch (Exception) { }
			process.Dispose();
			try { if (Directory.Exists(data)) Directory.Delete(data, true); } catch (Exception) { }
		}
	}

	string Post(string name, string uid, string param)
	{
		using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient())
			return http.PostAsync("http://127.0.0.1:" + server.Port + "/" + name, new System.Net.Http.StringContent("{\"uid\":\"" + uid + "\",\"param\":" + param + "}")).Result.Content.ReadAsStringAsync().Result;
	}

	/// <summary>Every unit of the team (0 the players, 3 the enemies) falls, and the check the game makes after each action runs.</summary>
	static void UnitsFall(int team)
	{
		foreach (Unit u in SceneController.GetInstance().Units.ToArray())
			if (u.Team == team) { u.HP = 0; u.Death(u); }
		Unit.CheckEveryThing(null);
	}

	/// <summary>From the lobby into the raid battle as its host, with three members on the room channel (each reports it has loaded).</summary>
	List<TcpClient> EnterRaidBattle()
	{
		CreateRoom("Raid now");
		Run("click " + Frame + "raidwaitingpage/CharTab");
		Until("ChooseCharPage/TheGrid/000001/NameLabel: unit_2001");
		Run("click " + Frame + "raidwaitingpage/ChooseCharPage/TheGrid/000001");
		Until("TeammatePrefab(Clone)/Head/NameTitleLabel: title_2001");
		GameServer.Room room = server.Rooms.Get("RoomUID1");
		List<TcpClient> others = new List<TcpClient>();
		foreach (string uid in new[] { "20003", "20004", "20005" })
		{
			Assert.Equal(string.Empty, server.Rooms.Join(room, uid));
			others.Add(Peer("RoomUID1", uid));
			room.usedUnits[uid] = uid == "20005" ? 2001 : 1000;
		}
		Assert.True(Wait(() => ClientData.instance.raidCache.member.Count == 4));
		Run("click " + Frame + "raidwaitingpage/EnterBtn");
		Until("scene Stage");
		Until("UnitPanel(Clone)/Name: Sena");
		Assert.Equal("F10001", (string)ReadTalk(others[0], "_wAIt")["msg"]);
		foreach (string uid in new[] { "20003", "20004", "20005" }) Talk(others[0], "_wAIt", "\"msg\":\"F" + uid + "\"");
		Until("TimeBoard/nameLabel: Mira");
		return others;
	}

	/// <summary>A second member on the room channel: joinRoom, and its reply.</summary>
	TcpClient Peer(string roomUID, string uid)
	{
		TcpClient c = new TcpClient();
		c.Connect(IPAddress.Loopback, server.RaidPort);
		peers.Add(c);
		byte[] join = Encoding.UTF8.GetBytes("{\"id\":1,\"action\":\"joinRoom\",\"data\":{\"roomUID\":\"" + roomUID + "\",\"UID\":\"" + uid + "\"}}\n");
		c.GetStream().Write(join, 0, join.Length);
		Assert.Contains("\"error\":0", ReadLine(c));
		return c;
	}

	/// <summary>A message of the given kind from the peer, as CustomAction sends it: "talk" with the base64 envelope naming the kind.</summary>
	static void Talk(TcpClient c, string kind, string fields)
	{
		string envelope = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"__DefinedType\":\"" + kind + "\"," + fields + "}"));
		byte[] msg = Encoding.UTF8.GetBytes("{\"id\":2,\"action\":\"talk\",\"data\":{\"msg\":\"" + envelope + "\"}}\n");
		c.GetStream().Write(msg, 0, msg.Length);
	}

	/// <summary>The next envelope of the given kind riding on "talk" to the peer (others pass by).</summary>
	static JsonObject ReadTalk(TcpClient c, string kind)
	{
		for (int i = 0; i < 40; i++)
		{
			string msg = (string)JsonNode.Parse(ReadEvent(c, "talk"))["msg"];
			JsonObject envelope = (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(msg)));
			if ((string)envelope["__DefinedType"] == kind) return envelope;
		}
		throw new Xunit.Sdk.XunitException("no " + kind + " message");
	}

	/// <summary>The data of the next event named action on the peer's connection (frames step while waiting).</summary>
	static string ReadEvent(TcpClient c, string action)
	{
		for (int i = 0; i < 20; i++)
		{
			JsonObject o = JsonNode.Parse(ReadLine(c)) as JsonObject;
			if (o["action"] != null && (string)o["action"] == action) return o["data"].ToJsonString();
		}
		throw new Xunit.Sdk.XunitException("no " + action + " event");
	}

	static string ReadLine(TcpClient c)
	{
		List<byte> line = new List<byte>();
		c.ReceiveTimeout = 50;
		for (int i = 0; i < 400; i++)
		{
			try
			{
				int b;
				while ((b = c.GetStream().ReadByte()) >= 0)
				{
					if (b == '\n') return Encoding.UTF8.GetString(line.ToArray());
					line.Add((byte)b);
				}
			}
			catch (IOException) { }
			EngineHost.Step(1);
		}
		throw new Xunit.Sdk.XunitException("nothing read from the room channel");
	}

	/// <summary>Steps frames (giving the room channel's threads time) until cond holds; at most a few hundred.</summary>
	static bool Wait(Func<bool> cond)
	{
		for (int i = 0; i < 300; i++)
		{
			if (cond()) return true;
			EngineHost.Step(1);
			Thread.Sleep(2);
		}
		return cond();
	}

	/// <summary>Steps frames until the screen shows text; the screen then.</summary>
	static string Until(string text, int frames = 300)
	{
		string screen = null;
		bool shown = Wait(() => (screen = GameHost.Screen()).Contains(text));
		if (!shown && frames > 300) shown = EngineHost.RunUntil(() => (screen = GameHost.Screen()).Contains(text), frames - 300);
		Assert.True(shown, "not on the screen: " + text + "\n" + screen + (EngineHost.Exceptions.Count > 0 ? "\n" + EngineHost.Exceptions[0] : ""));
		return screen;
	}
}
