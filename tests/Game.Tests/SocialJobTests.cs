using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static HostSteps;

// The social jobs from the start: the host's scene table against the server stand-in,
// in-process, up to the lobby, then the SNS page's tabs as a player clicks them: friend requests
// and the friend list (ManageFriendsPage), search and requests (SearchFriendsPage), the chat
// rooms (ChatRoomPage). The sign-in account (stubs/GHome/ghome.json, 10001) is given the seeded
// player 20001's avatar and units; the other players are the seeded 20002-20005.
public class SocialJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "socialjob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly JsonObject record;

	public SocialJobTests()
	{
		EngineHost.Reset();
		server = GameServer.Server.Start(FreePort(), 0);
		GameServer.Player player = SignInAs(server, "20001");
		record = player.userData;
		record["friends"] = new JsonArray();
		record["room"] = 1;
	}

	// Scene 0 to the lobby, then the bottom bar's SNS button (the chat room tab opens first).
	void Boot()
	{
		Lobby();
		Until("bottomicon/SNSButton");
		Run("click " + Frame + "bottomicon/SNSButton");
		Until("chatroompage/RoomNumber: Room1");
	}

	// Scene 0 to the lobby.
	void Lobby()
	{
		Device(data, server.Port);
		Login("topstate/NameLabel: Elin\n", 400);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	// Two players ask; the requests tab lists them with their messages. Accepting one makes
	// both friends; with the list full the game's own message says so and the request stays;
	// rejecting empties the tab, and Reject All on an empty tab only warns. The friends tab lists
	// the new friend, whose delete (after the question) empties both players' lists.
	[Fact]
	public void FriendRequestsAreAcceptedRejectedAndFriendsDeleted()
	{
		Send("Invite", "20003", "{\"owner\":\"20003\",\"target\":\"10001\",\"message\":\"Shall we team up?\"}");
		Send("Invite", "20004", "{\"owner\":\"20004\",\"target\":\"10001\",\"message\":\"Hello from the gate.\"}");
		Boot();
		Run("click " + Frame + "snspage/RequestsTab");
		string screen = Until("FriendNameLabel: FromRookRequest");
		Assert.Contains("FriendNameLabel: FromTobiRequest", screen);
		Assert.Contains("MsgLabel: Shall we team up?", screen);
		Assert.Contains("MsgLabel: Hello from the gate.", screen);

		Run("click " + CardButton(screen, "20003", "AcceptBtn"));
		Until("FriendCapLabel: 1/20");
		Assert.True(EngineHost.RunUntil(() => !(screen = Screen()).Contains("20003/AcceptBtn") && screen.Contains("20004/AcceptBtn"), 300), screen);
		Assert.Equal("[\"20003\"]", record["friends"].ToJsonString());
		Assert.Equal("[\"10001\"]", server.Players.Get("20003").userData["friends"].ToJsonString());

		record["friendCap"] = 1;
		Run("click " + CardButton(screen, "20004", "AcceptBtn"));
		Until("message/Message: Fail friend my list full");
		Run("click " + Frame + "message/OKButton");
		screen = Until("FriendNameLabel: FromRookRequest");
		Run("click " + CardButton(screen, "20004", "RejectBtn"));
		Until("FriendTipLabel: No friend request tips");
		Assert.Equal("[\"20003\"]", record["friends"].ToJsonString());
		Run("click " + Frame + "friendrequestspage/RejectAllBtn");
		Until("message/Message: Sns reject all empty msg");
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "snspage/FriendsTab");
		screen = Until("managefriendspage/TheGrid/");
		Assert.Contains("FriendNameLabel: Tobi\n", screen);
		Run("click " + CardButton(screen, "20003", "DeleteBtn"));
		Until("message/Message: Del friendship: Tobi");
		Run("click " + Frame + "message/YesButton");
		Until("FriendTipLabel: No friend tips");
		Assert.Equal("[]", record["friends"].ToJsonString());
		Assert.Equal("[]", server.Players.Get("20003").userData["friends"].ToJsonString());
	}

	// The search tab suggests players and shows the player's own ID and invite code; a
	// public ID finds its player, whose card asks for friendship; a second request waits for the
	// first, an unknown ID shows the game's empty result, and a chat post's card asks too.
	[Fact]
	public void SearchFindsPlayersAndSendsOneRequestEach()
	{
		Boot();
		Run("click " + Frame + "snspage/SearchTab");
		string screen = Until("ResultTitleLabel: Recommended friends title");
		Until("FriendNameLabel: Sena");
		Assert.Contains("FriendNameLabel: Mira", Screen());
		Assert.Contains("UserIDLabel: P10001", screen);
		Until("MyInviteCodeLabel: INVITE-10001");

		Run("type " + Frame + "searchfriendspage/searchFirendInput P20005");
		Run("click " + Frame + "searchfriendspage/SearchButton");
		screen = Until("ResultTitleLabel: Search friend result");
		Assert.DoesNotContain("FriendNameLabel: Mira", screen);
		for (int i = 0; i < 2; i++)
		{
			Run("click " + Frame + "searchfriendspage/TheGrid/CardPrefab(Clone)");
			Until("inputmessage/Title: Add friend tip: Sena");
			Run("type " + Frame + "inputmessage/InputBoxTweenty Hi Sena");
			Run("click " + Frame + "inputmessage/YesButton");
			Until(i == 0 ? "message/Message: Friend request sent" : "message/Message: Befriend wait for reply");
			Run("click " + Frame + "message/OKButton");
		}
		JsonArray asked = Check("20005");
		Assert.Single(asked);
		Assert.Equal("Hi Sena", (string)asked[0]["message"]);

		Run("type " + Frame + "searchfriendspage/searchFirendInput P99999");
		Run("click " + Frame + "searchfriendspage/SearchButton");
		Until("NoneSearchResultLabel: None search friend result: P99999");

		// A post in the chat room: its card asks its writer (ChatRoomPage.SendFriendRequest).
		Run("click " + Frame + "snspage/ChatTab");
		screen = Until("MsgLabel: Anyone up for the forest stage?");
		Match mira = Regex.Match(screen, @"chatroompage/TheGrid/(\d+)/FriendNameLabel: Mira");
		Assert.True(mira.Success, screen);
		Run("click " + Frame + "chatroompage/TheGrid/" + mira.Groups[1].Value);
		Until("inputmessage/Title: Add friend tip: Mira");
		Run("click " + Frame + "inputmessage/YesButton");
		Until("message/Message: Friend request sent");
		Assert.Single(Check("20002"));
	}

	// Room 1's posts on opening; another room through the room dialog shows its own
	// posts and is kept by the server; a post appears in the room, an empty one (right after) is
	// refused with the game's own reasons, and a room out of range or not a number falls back to
	// the own room.
	[Fact]
	public void ChatRoomsChangePostAndRefuseBadInput()
	{
		Boot();
		string screen = Until("MsgLabel: Good morning, room one.");
		Assert.Contains("MsgLabel: Anyone up for the forest stage?", screen);

		Run("click " + Frame + "chatroompage/ChangeRoomButton");
		Until("askchangeroommsg/Title: Change room");
		Run("type " + Frame + "askchangeroommsg/InputBoxTen 2");
		Run("click " + Frame + "askchangeroommsg/YesButton");
		screen = Until("MsgLabel: Trading swords in room two.");
		Assert.Contains("RoomNumber: Room2", screen);
		Assert.DoesNotContain("Good morning, room one.", screen);
		Assert.Equal(2, (int)record["room"]);

		Run("type " + Frame + "chatroompage/InputBox Hello room two");
		Run("click " + Frame + "chatroompage/SendButton");
		Until("MsgLabel: Hello room two");
		Until("message/Message: Post suc");
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "chatroompage/SendButton");
		Until("message/Message: Sns err word count min\\nSns err time limit");
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "chatroompage/ChangeRoomButton");
		Run("type " + Frame + "askchangeroommsg/InputBoxTen 0");
		Run("click " + Frame + "askchangeroommsg/YesButton");
		screen = Until("message/Message: Change room tips");
		Assert.Contains("RoomNumber: Room2", screen);
		Assert.Equal(2, (int)record["room"]);

		// Text that is not a number is refused the same way.
		Run("click " + Frame + "message/OKButton");
		Assert.DoesNotContain("message/Message:", GameHost.Screen());
		Run("click " + Frame + "chatroompage/ChangeRoomButton");
		Run("type " + Frame + "askchangeroommsg/InputBoxTen ab");
		Run("click " + Frame + "askchangeroommsg/YesButton");
		screen = Until("message/Message: Change room tips");
		Assert.Contains("RoomNumber: Room2", screen);
	}

	// From the guild: a member card's befriend button asks its member (with the typed
	// note), a second request waits for the first, a friend is told so, and the own card has no
	// such button.
	[Fact]
	public void GuildMemberCardsAskForFriendship()
	{
		record["guildID"] = "G1";
		record["guildJob"] = "member";
		record["friends"] = new JsonArray("20002");
		Lobby();
		Run("click " + Frame + "homepage/knightsGuildButton");
		Until("knightsinfo/achievementTitleLabel: Guild achievements: Oakhall");
		Run("click " + Frame + "knightspage/tabBar/GroupTab");
		string screen = Until("nameLabel: Tobi(Member)", 200);
		string tobi = Member(screen, "Tobi(Member)");
		Assert.DoesNotContain(Member(screen, "Elin(Member)") + "/addFriendButton", screen);
		for (int i = 0; i < 2; i++)
		{
			Run("click " + tobi + "/addFriendButton");
			Until("inputmessage/Title: Add friend tip: Tobi(Member), 8");
			Run("type " + Frame + "inputmessage/InputBoxTweenty Guild mate");
			Run("click " + Frame + "inputmessage/YesButton");
			Until(i == 0 ? "message/Message: Friend request sent" : "message/Message: Befriend wait for reply");
			Run("click " + Frame + "message/OKButton");
		}
		JsonArray asked = Check("20003");
		Assert.Single(asked);
		Assert.Equal("Guild mate", (string)asked[0]["message"]);

		Run("click " + Member(screen, "Mira(President)") + "/addFriendButton");
		Until("message/Message: With friendship: Mira(President)");
		Assert.Empty(Check("20002"));
	}

	// In the older lobby: the chat board's room dialog (ChangeRoomPanel) shows the current
	// room, moves to the typed one (its posts, kept by the server), and a room out of range shows
	// the server's refusal, the room unchanged.
	[Fact]
	public void OldLobbyRoomDialogChangesTheRoom()
	{
		Lobby();
		Run("scene Base");
		Until("LobbyMode/NameLabel: Elin", 400);
		Run("click Icons/Home/icon_sns");
		Until("LobbyMode/SNSPanel/Grid/0/Name: Mira");
		Run("click LobbyMode/SNSPanel/RoomButton");
		Until("ChangeRoomPanel/RoomInput/label: 1\n");
		Run("type LobbyMode/SNSPanel/ChangeRoomPanel 2");
		Run("click LobbyMode/SNSPanel/ChangeRoomPanel/OKButton");
		string screen = Until("LobbyMode/SNSPanel/Grid/0/Msg: Trading swords in room two.");
		Assert.DoesNotContain("Good morning, room one.", screen);
		Assert.Equal(2, (int)record["room"]);

		Run("click LobbyMode/SNSPanel/RoomButton");
		Until("ChangeRoomPanel/RoomInput/label: 2\n");
		Run("type LobbyMode/SNSPanel/ChangeRoomPanel 0");
		Run("click LobbyMode/SNSPanel/ChangeRoomPanel/OKButton");
		Until("LobbyMode/MessageBox/Message: error_InvalidRoom");
		Assert.Equal(2, (int)record["room"]);
	}

	// The path of the guild member card showing name.
	static string Member(string screen, string name)
	{
		Match m = Regex.Match(screen, @"(\S+)/nameLabel: " + Regex.Escape(name) + "\n");
		Assert.True(m.Success, name + " not on the screen\n" + screen);
		return m.Groups[1].Value;
	}

	// The requests waiting for a player, as the server holds them.
	JsonArray Check(string uid)
	{
		return (JsonArray)JsonNode.Parse((string)JsonNode.Parse(Send("CheckInvitation", uid, "{}"))["result"]);
	}

	// A call made by another player (uid), straight to the server.
	string Send(string name, string uid, string param)
	{
		using (HttpClient http = new HttpClient())
		{
			string body = "{\"uid\":\"" + uid + "\",\"param\":" + param + "}";
			HttpResponseMessage answer = http.PostAsync("http://127.0.0.1:" + server.Port + "/" + name, new StringContent(body, Encoding.UTF8, "application/json")).Result;
			string text = answer.Content.ReadAsStringAsync().Result;
			Assert.Equal("", (string)JsonNode.Parse(text)["error"]);
			return text;
		}
	}

	// The path of a button on the friend card of uid (cards are named by their sort key and UID).
	static string CardButton(string screen, string uid, string button)
	{
		Match m = Regex.Match(screen, @"(" + Regex.Escape(Frame) + @"\w+/TheGrid/\d*" + uid + "/" + button + ")\n");
		Assert.True(m.Success, uid + "/" + button + " not on the screen\n" + screen);
		return m.Groups[1].Value;
	}

	static string Screen()
	{
		return GameHost.Screen();
	}
}
