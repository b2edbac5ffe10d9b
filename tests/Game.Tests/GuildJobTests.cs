using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// The guild jobs from the start: the host's scene table against the server stand-in,
// in-process, up to the lobby, then the guild pages as a player clicks them. The sign-in account
// (stubs/GHome/ghome.json, 10001) gets the seeded player 20001's record without a guild; the
// seeded guilds are Oakhall (G1, asks its officers) and Riverwatch (G2, anyone may join), both
// inviting 20001's copy here.
public class GuildJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "guildjob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;

	public GuildJobTests()
	{
		EngineHost.Reset();
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		player = SignInAs(server, "20001");
		player.userData["guildID"] = string.Empty;
		player.userData["gold"] = 1500;
		player.userData["eventQueue"] = new JsonArray();
		player.notices.Clear();

		// A new start: the guild pages' last fetch (a static) is from no earlier run.
		KnightsTabPage.serverCoolDownTime = 0f;
		Device(data, port);
	}

	void Enter(string landing = Frame + "knightsfreemain/createButtonCtrl\n")
	{
		Login("topstate/NameLabel: Elin\n", 400);
		Until("homepage/Marquee0:", 200);
		// Right after the sign-in (the guild never fetched yet).
		Run("click " + Frame + "homepage/knightsGuildButton");
		Until(landing);
	}

	// A member of Oakhall (G1) in the job given, from its info page on to its tab.
	void EnterOakhallAs(string job, string tab)
	{
		player.userData["guildID"] = "G1";
		player.userData["guildJob"] = job;
		Enter("knightsinfo/achievementTitleLabel: Guild achievements: Oakhall");
		Run("click " + Frame + "knightspage/tabBar/" + tab);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	// An empty name and a taken name are refused with the game's messages; a free name
	// goes on to the emblem picker, and the picked unit's emblem founds the guild: the player
	// leads it, pays the fee and sees its info page.
	[Fact]
	public void CreateAGuildRefusesEmptyAndTakenNamesThenFoundsIt()
	{
		Enter();
		Run("click " + Frame + "knightsfreemain/createButtonCtrl");
		Until("message/Message: Error knights name empty");
		Run("click " + Frame + "message/OKButton");
		Run("type " + Frame + "knightsfreemain/InputBox oakhall");
		Run("click " + Frame + "knightsfreemain/createButtonCtrl");
		Until("message/Message: Error knights name exist");
		Run("click " + Frame + "message/OKButton");
		Run("type " + Frame + "knightsfreemain/InputBox Sunfort");
		Run("click " + Frame + "knightsfreemain/createButtonCtrl");
		Until(Frame + "knightsselecticon/TheGrid/002002\n", 200);
		Run("click " + Frame + "knightsselecticon/TheGrid/002002");
		EngineHost.Step(10);
		Run("click " + Frame + "knightsselecticon/ConfirmButton");
		string screen = Until("knightsinfo/achievementTitleLabel: Guild achievements: Sunfort", 300);
		Assert.Contains("knightsinfo/presidentLabel: President：Elin\n", screen);
		Until("topstate/GoldLabel: 500\n", 200);
		Assert.Equal("president", (string)player.userData["guildJob"]);
		Assert.Equal(500, (int)player.userData["gold"]);
		// The new guild's dungeon lists its zones at full hp.
		Run("click " + Frame + "knightspage/tabBar/DungeonTab");
		Until("dungeonObj(Clone)/progressNum: 50000", 300);
	}

	// The invitations list both inviting guilds (a search by name keeps one); declining
	// them all empties it on the server. In the guild list, asking to join the guild that vets its
	// members leaves a request with it; the guild that takes anyone, found by a search by part of
	// its name, takes the player at once and shows its info page.
	[Fact]
	public void FindAndJoinAGuildAndAnswerInvitations()
	{
		Enter();
		Run("click " + Frame + "knightsfreemain/InviteListButton");
		string screen = Until("knightInvitePrefab(Clone)2/nameLabel: Riverwatch", 200);
		Assert.Contains("knightInvitePrefab(Clone)1/nameLabel: Oakhall", screen);
		// Search keeps the invitations whose guild's name holds the text.
		Run("click " + Frame + "knightsinviteview/SearchButton");
		Run("type " + Frame + "guildsearch/nameInput River");
		Run("click " + Frame + "guildsearch/YesButton");
		Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains("nameLabel: Oakhall"), 100));
		Assert.Contains("knightInvitePrefab(Clone)2/nameLabel: Riverwatch", GameHost.Screen());
		Run("click " + Frame + "knightsinviteview/DeclineAllButton");
		Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains("knightInvitePrefab(Clone)"), 100));
		Assert.Empty(Invited());

		// Back from the invitations goes back to the page without a guild.
		Run("click " + Frame + "knightspage/BackButton");
		Until(Frame + "knightsfreemain/ListViewButton\n");
		Run("click " + Frame + "knightsfreemain/ListViewButton");
		string grid = Frame + "knightslistview/itemGrid/";
		screen = Until("knightInfoPrefab(Clone)2/nameLabel: Riverwatch", 200);
		Assert.Contains("Policy：Competitive\\nJoin：Anyone may join\n", screen);
		Run("click " + grid + "knightInfoPrefab(Clone)1/applyButton");
		Until(Frame + "inputmessage/YesButton\n");
		Run("click " + Frame + "inputmessage/YesButton");
		Until("message/Message: Apply send success\n");
		Assert.Equal(string.Empty, (string)player.userData["guildID"]);
		Run("click " + Frame + "message/OKButton");
		// A search that finds nothing says so.
		Run("click " + Frame + "knightslistview/SearchButton");
		Run("type " + Frame + "guildsearch/nameInput nowhere");
		Run("click " + Frame + "guildsearch/YesButton");
		Until(Frame + "knightslistview/emptyLabelObj: No guild found.\n", 200);
		// Search finds the guild by a part of its name: it alone is listed.
		Run("click " + Frame + "knightslistview/SearchButton");
		Run("type " + Frame + "guildsearch/nameInput river");
		Run("click " + Frame + "guildsearch/YesButton");
		Until("knightInfoPrefab(Clone)1/nameLabel: Riverwatch", 200);
		Assert.DoesNotContain("knightInfoPrefab(Clone)2/", GameHost.Screen());
		Run("click " + grid + "knightInfoPrefab(Clone)1/applyButton");
		Until(Frame + "inputmessage/YesButton\n");
		Run("click " + Frame + "inputmessage/YesButton");
		screen = Until("knightsinfo/achievementTitleLabel: Guild achievements: Riverwatch", 300);
		Assert.Contains("message/Message: Apply send success and joined", screen);
		Assert.Contains("knightsinfo/memberLabel: Member：2/20", screen);
		Assert.Equal("G2", (string)player.userData["guildID"]);
	}

	// The president writes his self-introduction on his own member card, and makes a
	// member vice-president through the manage dialog; in the applications, agreeing to an applicant who has joined another guild since
	// shows the game's message, and agreeing to one without a guild takes him in.
	[Fact]
	public void PresidentManagesMembersAndApplications()
	{
		EnterOakhallAs("president", "GroupTab");
		string group = Frame + "knightsgroup/";
		string screen = Until("nameLabel: Tobi(Member)", 200);
		// The own card's edit button opens its field; the text submitted is the self-introduction.
		string own = CardOf(screen, "Elin(President)");
		// Member cards tell the days since joining and since the last sign-in (the player's: now).
		string joined = string.Format("{0:#}", (DateTime.Now - DateTime.Parse("2024-01-03T00:00:00Z")).TotalDays);
		Assert.Contains(CardOf(screen, "Tobi(Member)") + "/joinDayLabel: Join days：" + joined + "天前\n", screen);
		Assert.Contains(own + "/lastLoginLabel: Last login：現在\n", screen);
		Run("click " + own + "/editMsgButton");
		Run("type " + own + "/msgLabelInput Healer, online nightly");
		Run("click " + own + "/submitMsgButton");
		Until(own + "/msgLabel: Healer, online nightly\n", 200);
		Assert.Equal("Healer, online nightly", (string)player.userData["selfIntro"]);
		// The member list opened again keeps it.
		Run("click " + group + "memberListTab");
		EngineHost.Step(60);
		Until(own + "/msgLabel: Healer, online nightly\n", 200);
		Run("click " + CardOf(screen, "Tobi(Member)"));
		screen = Until(Frame + "guildmanage/YesButton/YesStrLabel: Make vice-president\n");
		Assert.Contains(Frame + "guildmanage/OKStrLabel: Make president\n", screen);
		Assert.Contains(Frame + "guildmanage/NoStrLabel: Kick out\n", screen);
		Run("click " + Frame + "guildmanage/YesButton");
		Until("nameLabel: Tobi(Vice-president)", 200);
		Assert.Equal("vicePresident", (string)server.Players.Get("20003").userData["guildJob"]);

		Run("click " + group + "applyListTab");
		screen = Until("nameLabel: Rook", 200);
		Run("click " + CardOf(screen, "Rook") + "/checkBox");
		Run("click " + group + "applyList/AgreeButton");
		Until("message/Message: That player is already in a guild.\n");
		Run("click " + Frame + "message/OKButton");
		// The refused card is hidden: the next reply names only the player ticked since.
		Assert.DoesNotContain(CardOf(screen, "Rook") + "/checkBox", GameHost.Screen());
		Run("click " + CardOf(screen, "Sena") + "/checkBox");
		Run("click " + group + "applyList/AgreeButton");
		Until("fixedmessage/Message: Reply join guild success\n");
		Assert.Equal("G1", (string)server.Players.Get("20005").userData["guildID"]);
		Assert.Equal("G2", (string)server.Players.Get("20004").userData["guildID"]);
	}

	// A vice-president may not demote the president: the game's refusal, and the guild keeps its president.
	[Fact]
	public void VicePresidentCannotDemoteThePresident()
	{
		EnterOakhallAs("vicePresident", "GroupTab");
		Run("click " + CardOf(Until("nameLabel: Mira(President)", 200), "Mira(President)"));
		Until(Frame + "guildmanage/YesButton/YesStrLabel: Make member\n");
		Run("click " + Frame + "guildmanage/YesButton");
		Until("message/Message: You are not allowed to do that.\n");
		Assert.Equal("president", (string)server.Players.Get("20002").userData["guildJob"]);
	}

	// The president edits the notice board on the info page and the guild keeps it, and
	// changes the guild's emblem; on the board (the chat tab) an empty post is refused with the game's message, a post is kept
	// and listed.
	[Fact]
	public void PresidentEditsNoticeAndPostsOnTheBoard()
	{
		// A copy of Oakhall's seeded president (Mira: no library seeded, her units make it), named Elin.
		SignInAs(server, "20002").avatar["name"] = "Elin";
		Enter("knightsinfo/achievementTitleLabel: Guild achievements: Oakhall");
		// The info page sends the notice and fetches the guild again (at most once in 30 s).
		float opened = Time.realtimeSinceStartup;
		Assert.True(EngineHost.RunUntil(() => Time.realtimeSinceStartup > opened + 31f, 1000));
		string info = Frame + "knightsinfo/";
		Run("click " + info + "editButton");
		Run("type " + info + "noticeBoardInput Bring potions");
		Run("click " + info + "submitButton");
		Assert.True(EngineHost.RunUntil(() => Guild("G1").Contains("Bring potions"), 100));
		// The emblem button opens the picker on the player's units; the one confirmed is the emblem.
		Run("click " + info + "changeIconButton");
		Until(Frame + "knightsselecticon/TheGrid/002002\n", 200);
		Run("click " + Frame + "knightsselecticon/TheGrid/000001");
		Run("click " + Frame + "knightsselecticon/ConfirmButton");
		Until(info + "achievementTitleLabel: Guild achievements: Oakhall", 200);
		Assert.Contains("\"iconID\":0,", (string)JsonNode.Parse(Guild("G1"))["result"]);

		Run("click " + Frame + "knightspage/tabBar/GroupTab");
		string chat = Frame + "knightsgroup/chatRoom/";
		Until("nameLabel: Tobi", 200);
		Run("click " + Frame + "knightsgroup/chatRoomTab");
		Until("MsgLabel: Welcome to Oakhall!", 200);
		Run("click " + chat + "SendButton");
		Until("message/Message: Sns err word count min\n");
		Run("click " + Frame + "message/OKButton");
		Run("type " + chat + "InputBox Meet at the gate");
		Run("click " + chat + "SendButton");
		Until("message/Message: Post suc\n", 200);
		Until("MsgLabel: Meet at the gate\n", 200);
		// A refresh lists each post once: no card is left from the listing before.
		Run("click " + chat + "RefreshButton");
		EngineHost.Step(60);
		string board = GameHost.Screen();
		Assert.Single(System.Text.RegularExpressions.Regex.Matches(board, "MsgLabel: Welcome to Oakhall!\n"));
		Assert.Single(System.Text.RegularExpressions.Regex.Matches(board, "MsgLabel: Meet at the gate\n"));
	}

	// The buildings list and filter by type; using the gift building gives its gold once
	// (a second use is refused with the game's message); donating the most gold to another
	// building is taken from the player.
	[Fact]
	public void BuildingsAreListedUsedAndDonatedTo()
	{
		player.userData["gold"] = 1000;
		EnterOakhallAs("president", "BuildTab");
		string build = Frame + "knightsbuild/";
		Until("00000201/buildingNameLabel: Building_2", 200);
		Run("click " + build + "tabGrid/010");
		EngineHost.Step(2);
		string screen = GameHost.Screen();
		Assert.Contains("00000301/buildingNameLabel: Building_3", screen);
		Assert.DoesNotContain("00000101/buildingNameLabel", screen);
		Run("click " + build + "itemGrid/00000301/donateButton");
		Until("getItemPanel/label: 得到了 Gold x 100", 200);
		Assert.Equal(1100, (int)player.userData["gold"]);
		Run("click " + build + "itemGrid/00000301/donateButton");
		Until("message/Message: This building cannot be used again yet.\n", 200);
		Run("click " + Frame + "message/OKButton");

		Run("click " + build + "tabGrid/000");
		Run("click " + build + "itemGrid/00000101/donateButton");
		Until(build + "helpGuildBuildPage/CommitButton\n");
		Run("click " + build + "helpGuildBuildPage/Material0/MaxButton");
		Run("click " + build + "helpGuildBuildPage/CommitButton");
		Until("message/Message: Help guild build success msg\n", 200);
		Assert.True((int)player.userData["gold"] < 1100);
	}

	// The dungeon tab lists the guild's zones; the damage ranking (highest first), the
	// booty left per zone with the members waiting for one, and the booty handed out come from
	// the guild. Going into a zone below the level the design asks is refused with the game's
	// message; the president reopens the closed zone at the guild's cost.
	[Fact]
	public void DungeonPagesAndReopeningAZone()
	{
		EnterOakhallAs("president", "DungeonTab");
		string page = Frame + "knightdungeonpage/";
		string zone = page + "InfoGrid/dungeonObj(Clone)";
		string screen = Until("dungeonObj(Clone)/buttonLabel: Can open knight dungeon zone", 300);
		Assert.Contains(zone + "/progressNum: 32000\n", screen);

		Run("click " + page + "DamageRankButton");
		screen = Until("DamageBasicObj(Clone)/damageNumLabel: 6000", 200);
		Assert.True(screen.IndexOf("playerNameLabel: Mira") < screen.IndexOf("playerNameLabel: Tobi"), screen);
		Run("click " + page + "DamageRankPage/CloseButton");
		Run("click " + page + "RewardButton");
		Until("Reward1/numLabel: Residue num2", 200);
		Run("click " + page + "RewardPage/RewardGrid/RewardBasicObj(Clone)/Reward1");
		Until("RewardQueueObj(Clone)/playerNameLabel: Mira");
		Run("click " + page + "RewardQueuePage/CloseButton");
		Run("click " + page + "RewardPage/CloseButton");
		Run("click " + page + "RewardRecordButton");
		Until("RewardRecordObj(Clone)/item: P skill component effect rate 3Gold  x500", 200);
		Run("click " + page + "RewardRecordPage/CloseButton");

		Run("click " + zone + "/GoButton#1");
		Until("message/Message: GVE limit lv: 20\n");
		Run("click " + Frame + "message/OKButton");
		Run("click " + zone + "/GoButton#2");
		Until("message/Message: Check re open knight dungeon zone msg: 200\n");
		Run("click " + Frame + "message/OKButton");
		Until("message/Message: Knight dungeon re open success\n", 200);
		Until("dungeonObj(Clone)/progressNum: 80000", 200);
		Assert.Contains("\"contribution\":1300", (string)JsonNode.Parse(Guild("G1"))["result"]);
	}

	string Guild(string guildID)
	{
		return Post("GetGuildList", "{\"uid\":\"10001\",\"param\":{\"UID\":\"10001\",\"guildID\":\"" + guildID + "\"}}");
	}

	/// <summary>The path of the card whose name label reads name, on screen.</summary>
	static string CardOf(string screen, string name)
	{
		foreach (string line in screen.Split('\n'))
			if (line.EndsWith("/nameLabel: " + name)) return line.Trim().Substring(0, line.Trim().IndexOf("/nameLabel: "));
		throw new Exception("no card " + name + "\n" + screen);
	}

	List<string> Invited()
	{
		List<string> found = new List<string>();
		string wire = Post("ListInviteJoinGuild", "{\"uid\":\"10001\",\"param\":{\"UID\":\"10001\"}}");
		JsonArray list = (JsonArray)JsonNode.Parse((string)JsonNode.Parse(wire)["result"]);
		foreach (JsonNode n in list) found.Add((string)n["guildID"]);
		return found;
	}

	string Post(string name, string body)
	{
		using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient())
			return http.PostAsync("http://127.0.0.1:" + server.Port + "/" + name, new System.Net.Http.StringContent(body)).Result.Content.ReadAsStringAsync().Result;
	}

	static void Run(string command)
	{
		string output = GameHost.Execute(command);
		Assert.False(output != null && output.StartsWith("no active object"), output);
	}

	static string Until(string text, int frames = 120)
	{
		string screen = null;
		bool seen = EngineHost.RunUntil(() => (screen = GameHost.Screen()).Contains(text), frames);
		Assert.True(seen, "not on screen: " + text + "\n" + screen);
		return screen;
	}

	// The guild list's sort page offers the guild keys; a key renames each card by it (the grid
	// orders by name): by ranking Riverwatch (2) goes before Oakhall (1), by level Oakhall (2)
	// before Riverwatch (1). The emblem picker's sort page offers the unit keys.
	[Fact]
	public void GuildListAndEmblemPickerSortByTheChosenKey()
	{
		Enter();
		Run("click " + Frame + "knightsfreemain/ListViewButton");
		string grid = Frame + "knightslistview/itemGrid/";
		Until("knightInfoPrefab(Clone)2/nameLabel: Riverwatch", 200);
		foreach (string[] sort in new[] { new[] { "GuildRanking", "999997G2/nameLabel: Riverwatch", "999998G1/nameLabel: Oakhall" }, new[] { "GuildLevel", "999997G1/nameLabel: Oakhall", "999998G2/nameLabel: Riverwatch" } })
		{
			Run("click " + Frame + "knightslistview/SortButton");
			Until(Frame + "sortingpage/ForGuilds/" + sort[0] + "\n");
			Run("click " + Frame + "sortingpage/ForGuilds/" + sort[0]);
			string screen = Until(Frame + "knightslistview/SortLabel: " + Caption.Get(sort[0]) + "\n");
			Assert.Contains(grid + sort[1] + "\n", screen);
			Assert.Contains(grid + sort[2] + "\n", screen);
			Assert.DoesNotContain(Frame + "sortingpage/", screen);
		}

		Run("click " + Frame + "knightspage/BackButton");
		Until(Frame + "knightsfreemain/createButtonCtrl\n");
		Run("type " + Frame + "knightsfreemain/InputBox Sunfort");
		Run("click " + Frame + "knightsfreemain/createButtonCtrl");
		Until(Frame + "knightsselecticon/TheGrid/002002\n", 200);
		Run("click " + Frame + "knightsselecticon/SortButton");
		Until(Frame + "sortingpage/ForUnits/Rare\n");
		Assert.DoesNotContain(Frame + "sortingpage/ForGuilds/", GameHost.Screen());
		Run("click " + Frame + "sortingpage/ForUnits/Rare");
		// Each card is renamed by the key (999999 less the rarity and one), no longer by its id.
		string picker = Until(Frame + "knightsselecticon/sortKeyLabel: " + Caption.Get("Rare") + "\n");
		Assert.Contains(Frame + "knightsselecticon/TheGrid/999995/NameLabel: unit_2001\n", picker);
		Assert.DoesNotContain(Frame + "knightsselecticon/TheGrid/002002\n", picker);
	}
}
