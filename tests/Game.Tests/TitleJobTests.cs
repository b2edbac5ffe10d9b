using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// From the start: the host's scene table against the server stand-in, in-process, up to
// the lobby. The sign-in account (stubs/GHome/ghome.json, 10001) is given the seeded player
// 20001's record (a level-5 knight, the twin knights 2001 and 2002, weapons), with no title
// received yet.
public class TitleJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "titlejob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;

	public TitleJobTests()
	{
		EngineHost.Reset();
		ClientData.instance = new ClientData();
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		player = SignInAs(server, "20001");
		player.userData["titleReceived"] = new JsonArray();
		player.userData["titleID"] = -1;
		player.notices.Clear();
		player.userData["eventQueue"] = new JsonArray();

		Device(data, port);
	}

	void Enter()
	{
		Login("homepage/Marquee0:", 400);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	const string Titles = Frame + "achievementtitlepage/";
	const string Info = Titles + "rightTrans/titleInfoTrans/";

	void OpenTitles()
	{
		Enter();
		Run("click " + Frame + "bottomicon/TitleButton");
		Until("titleGrid/000004/titleNameLabel: Weapon Trader");
		Settle();
	}

	// The right-hand side slides for half a second; the page takes no click meanwhile.
	static void Settle()
	{
		EngineHost.Step(20);
	}

	// A title whose condition the record meets (a level-5 knight) is received (its gem
	// goes to the gift box), worn, and taken off again; one whose quest is not cleared stays undone.
	[Fact]
	public void AMetTitleIsReceivedThenWornAndTakenOff()
	{
		OpenTitles();
		Run("click " + Titles + "titleGrid/000003");
		string screen = Until("getTitleButtonLabel: Condition undone");
		Assert.Contains("seletedTitleNameLabel: Pathfinder", screen);
		Settle();

		Run("click " + Titles + "titleGrid/000001");
		Until("getTitleButtonLabel: Get this title");
		Settle();
		Run("click " + Info + "getTitleButton");
		Until("message/Message: Receive achievement title success: Veteran");
		Assert.Equal(1, (int)player.userData["titleReceived"][0]);
		JsonArray gifts = (JsonArray)player.userData["gifts"];
		JsonNode gift = gifts[gifts.Count - 1]["gift"];
		Assert.Equal("gem", (string)gift["type"]);
		Assert.Equal(10, (int)gift["amount"]);
		Run("click " + Frame + "message/OKButton");

		Until("changeTitleButtonLabel: Change this title");
		Settle();
		Run("click " + Info + "changeTitleButton");
		Until("message/Message: Change achievement title success");
		screen = Until("changeTitleButtonLabel: Unuse this title");
		Settle();
		Assert.Contains("achievementtitlepage/titleNameLabel: Veteran\n", screen);
		Assert.Equal(1, (int)player.userData["titleID"]);
		Run("click " + Frame + "message/OKButton");

		Run("click " + Info + "changeTitleButton");
		Until("achievementtitlepage/titleNameLabel: None\n");
		Assert.Equal(-1, (int)player.userData["titleID"]);
		Run("click " + Titles + "CloseButton");
		Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains(Titles), 300));
	}

	// The reward already taken on another device is refused with the game's message and nothing
	// is given twice; the filter lists one category's titles.
	[Fact]
	public void ARewardTakenElsewhereIsRefusedAndTheFilterListsOneCategory()
	{
		OpenTitles();
		Run("click " + Titles + "titleGrid/000001");
		Until("getTitleButtonLabel: Get this title");
		Settle();
		player.userData["titleReceived"] = new JsonArray(1);
		int gifts = ((JsonArray)player.userData["gifts"]).Count;
		Run("click " + Info + "getTitleButton");
		Until("message/Message: This title's reward has already been received.");
		Assert.Equal(gifts, ((JsonArray)player.userData["gifts"]).Count);
		Run("click " + Frame + "message/OKButton");

		Run("click " + Titles + "FilterButton");
		Until("achievementtitlefilterpage/CategoryQuest");
		Run("click " + Frame + "achievementtitlefilterpage/CategoryQuest");
		string screen = Until("conditionTypeLabel: Quest titles");
		Assert.Contains("titleGrid/000003/titleNameLabel: Pathfinder", screen);
		Assert.DoesNotContain("titleGrid/000001/titleNameLabel", screen);
		Assert.Contains("FilterState/Label: Filtering", screen);
	}

	static void Gm(string line)
	{
		Run("type ____GameObject/GmConsole/Input " + line);
		Run("click ____GameObject/GmConsole/SendButton");
	}

	// Lines typed in the GM console run the weapon commands: the list prints; a lock and
	// the exp command change the weapon on the server and print it anew; a missing argument
	// prints the command's own message and an unknown word is named.
	[Fact]
	public void TheGmConsoleRunsTheWeaponCommands()
	{
		Enter();
		Gm("weapons");
		Until("1. {\"uuid\":\"w20001b\",\"id\":2,\"lv\":1,\"exp\":0,\"skill\":2,\"locked\":false");
		Gm("unitcanequip");
		Until("\\nneed unit id");

		Gm("weaponlock 1 1");
		Until("1. {\"uuid\":\"w20001b\",\"id\":2,\"lv\":1,\"exp\":0,\"skill\":2,\"locked\":true");
		Assert.True((bool)player.userData["weapons"][1]["locked"]);

		Gm("weaponexp -1 0 30");
		Until("weaponexp = {\"uuid\":\"w20001a\",\"id\":1,\"lv\":12,\"exp\":3330");
		Assert.Equal(3330, (int)player.userData["weapons"][0]["exp"]);

		Gm("bogus");
		Until("Unknown command: bogus");
	}

	static List<Component> Cards(string grid, string type)
	{
		List<Component> cards = new List<Component>();
		GameObject g = GameObject.Find(Frame + grid);
		foreach (Transform t in g.transform)
			foreach (MonoBehaviour mb in t.GetComponentsInChildren<MonoBehaviour>(false))
				if (mb.GetType().Name == type && mb.transform == t) cards.Add(mb);
		return cards;
	}
}
