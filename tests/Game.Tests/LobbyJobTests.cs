using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// The lobby's housekeeping jobs from the start: the host's scene table against the
// server stand-in, in-process, up to the lobby; then the lobby's pages as a player clicks them.
// The sign-in account (stubs/GHome/ghome.json, 10001) is given the seeded lobby player 20090's
// record (two potions, one gem, 3.5 AP, two notices and a queue of events).
public class LobbyJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "lobbyjob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;

	public LobbyJobTests()
	{
		EngineHost.Reset();
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		player = SignInAs(server, "20090");
		player.notices = (JsonArray)server.Players.Get("20090").notices.DeepClone();

		Device(data, port);
	}

	void Enter(bool events)
	{
		if (!events)
		{
			player.notices.Clear();
			player.userData["eventQueue"] = new JsonArray();
		}
		Login("topstate/NameLabel: Lobo\n", 400);
		if (!events) Until("homepage/Marquee0:", 200);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	// The lobby shows each notice until it is closed (and clears it on the
	// server), the marquee and banners from the configuration, then runs the event queue: the
	// login calendar (28 days and the bonus; today, the player's third day, marked), the area's
	// completion, the story, and commits them: the day's reward (200 gold) is given.
	// A story notice naming no story file is passed over (and cleared); an event of a kind the
	// lobby does not know is dropped and stays on the server.
	[Fact]
	public void NoticesAndTheEventQueueRunOnEntryAndAreClearedOnTheServer()
	{
		player.notices.Insert(0, new JsonObject { ["title"] = "", ["msg"] = "no_such_story", ["command"] = "event", ["type"] = "", ["imgURL"] = "" });
		((JsonArray)player.userData["eventQueue"]).Insert(0, new JsonObject { ["type"] = "newTitle", ["param"] = "" });
		Enter(true);
		Until("lobbynoticemsg/Message: The server will be down for maintenance tonight.");
		Run("click " + Frame + "lobbynoticemsg/OKButton");
		Until("lobbynoticemsg/Message: Welcome back to the lobby.");
		Run("click " + Frame + "lobbynoticemsg/OKButton");
		string screen = Until("BonusReward(Clone)/NumLabel: x10");
		Assert.Contains("RewardPrefab(Clone)/DayLabel: Dadily reward title s: 28\n", screen);
		Assert.Contains("s: 2\n  " + Frame + "dailyrewardpage/TheGrid/RewardPrefab(Clone)/NameLabel: Item_0\n", screen);
		Assert.DoesNotContain("lobbynoticemsg/Message", screen);
		Assert.True(EngineHost.RunUntil(() => player.notices.Count == 0, 30));
		RewardCard[] days = GameObject.Find(Frame + "dailyrewardpage/TheGrid").GetComponentsInChildren<RewardCard>(false);
		Assert.Equal(new[] { "Dadily reward title s: 3" }, Array.FindAll(days, d => d.TodayDecSprite.gameObject.activeSelf).Select(d => d.DayLabel.text));

		Run("click " + Frame + "dailyrewardpage/CloseButton");
		// Three cleared of the area's levels in the quest table, in whole percents rounded down.
		int levels = 0;
		foreach (QuestObject q in QuestObject.GetQuestObjects(1)) levels += q.levels.Count;
		Until("message/Message: Completion reward for Area_1: " + (300 / levels) + "%");
		Run("click " + Frame + "message/OKButton");
		Until("EventMode(Clone)/Text: Welcome to the lobby.");
		Run("click ____GameObject/UICamera/EventMode(Clone)/NextButton");
		Until("EventMode(Clone)/Text: Your login bonus is waiting in the calendar.");
		Run("click ____GameObject/UICamera/EventMode(Clone)/NextButton");
		Assert.True(EngineHost.RunUntil(() => ((JsonArray)player.userData["eventQueue"]).Count == 2, 200));
		// newGift stays queued on the server (only the three kinds are committed); its flag is set here.
		Assert.Equal("newTitle", (string)player.userData["eventQueue"][0]["type"]);
		Assert.Equal("newGift", (string)player.userData["eventQueue"][1]["type"]);
		Assert.Equal(0, ClientFlag.Get("newGift"));
		Assert.Equal(3200, (int)player.userData["gold"]);
	}

	// A potion fills the AP and is spent; with full AP the next one is refused with the
	// game's message and the AP stays.
	[Fact]
	public void APPotionFillsTheAPOnceThenFullAPIsRefused()
	{
		Enter(false);
		Run("click " + Frame + "topstate/APButton");
		Until("aprecoverpage/titleLabel: AP recover page title");
		EngineHost.Step(10);
		Cards("aprecoverpage/theGrid", "APRecoverCard")[0].SendMessage("OnClick");
		Run("click " + Frame + "aprecoverpage/confirmButton");
		Until("message/Title: Confirm item use title");
		Run("click " + Frame + "message/OKButton");
		Until("topstate/APLabel: 21 / 21\n");
		Assert.Equal(0, (int)player.userData["items"][0]["num"]);

		Run("click " + Frame + "topstate/APButton");
		Until("aprecoverpage/titleLabel: AP recover page title");
		EngineHost.Step(10);
		Cards("aprecoverpage/theGrid", "APRecoverCard")[0].SendMessage("OnClick");
		Run("click " + Frame + "aprecoverpage/confirmButton");
		Until("message/Title: Confirm item use title");
		Run("click " + Frame + "message/OKButton");
		Until("message/Message: AP is already full.");
		Assert.Equal(2, (int)player.userData["items"][1]["num"]);
		Assert.Equal(1, (int)player.userData["gem"]);
	}

	// The list shows every theme; an owned one can be switched to (the lobby takes its
	// scene and id), one not obtained keeps the button off with the game's caption.
	[Fact]
	public void AnOwnedThemeIsChangedToAndOneNotObtainedCannotBe()
	{
		Enter(false);
		Run("click " + Frame + "bottomicon/ThemesButton");
		Until("themespage/btnLabel: Using themes");
		Until("basicObjPrefab(Clone)/nameLabel: Festival lobby");
		List<Component> cards = Cards("themespage/theGrid", "ThemesObjButton");
		Assert.True(cards.Count == 3, GameHost.Screen());

		cards[1].SendMessage("OnClick");
		Until("themespage/btnLabel: Change themes");
		Run("click " + Frame + "themespage/changeBtn");
		Until("themespage/btnLabel: Using themes");
		Assert.Equal(1, (int)player.userData["lobbyID"]);
		Assert.Equal("Lobby/Theme1", ClientData.instance.UserData.lobbyGOPath);

		cards[2].SendMessage("OnClick");
		Until("themespage/btnLabel: Not obtained");
		Run("click " + Frame + "themespage/changeBtn");
		EngineHost.Step(30);
		Assert.Equal(1, (int)player.userData["lobbyID"]);
	}

	// A gift code gives its gems once (the second try and an empty code get the game's
	// messages); the name changes, a taken name is refused; push off is sent to the server.
	[Fact]
	public void GiftCodeNameAndPushSettingsReachTheServer()
	{
		Enter(false);
		Run("click " + Frame + "bottomicon/SystemButton");
		Until("systempage/SwitchPushLabel: On");
		foreach (string[] attempt in new[] { new[] { "GIFT-0001", "Success" }, new[] { "GIFT-0001", "That gift code has already been used." }, new[] { "", "Please enter something." }, new[] { "NOPE", "That gift code is not valid." } })
		{
			Run("click " + Frame + "systempage/SpecialGiftGO");
			Until("inputmessage/Title: Enter gift code");
			Run("type " + Frame + "inputmessage/InputBoxTen " + attempt[0]);
			Run("click " + Frame + "inputmessage/YesButton");
			Until("message/Message: " + attempt[1]);
			Run("click " + Frame + "message/OKButton");
			EngineHost.Step(10);
		}
		Assert.Equal(11, (int)player.userData["gem"]);

		Run("click " + Frame + "systempage/ChangeNameButton");
		Until("inputmessage/Title: Change name");
		Run("type " + Frame + "inputmessage/InputBoxTen Elin");
		Run("click " + Frame + "inputmessage/YesButton");
		Until("message/Message: That name is already taken.");
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "systempage/ChangeNameButton");
		Until("inputmessage/Title: Change name");
		Run("type " + Frame + "inputmessage/InputBoxTen Lupo");
		Run("click " + Frame + "inputmessage/YesButton");
		Until("message/Message: Change your name?");
		Assert.Equal("Lupo", (string)player.avatar["name"]);
		Assert.Equal("Lupo", ClientData.instance.AvatarData.name);
		Run("click " + Frame + "message/OKButton");

		// The lobby registered for push on entry and sent it; switched off, it unregisters and sends that.
		JsonObject push = JsonNode.Parse(Call("GetPushData")) as JsonObject;
		Assert.True((bool)push["isEnablePush"]);
		Assert.Equal("local-push-registration-id", (string)push["PushID"]);
		Run("click " + Frame + "systempage/PushButton");
		Until("systempage/SwitchPushLabel: Off");
		push = JsonNode.Parse(Call("GetPushData")) as JsonObject;
		Assert.False((bool)push["isEnablePush"]);
		Assert.Equal("", (string)push["PushID"]);
	}

	// The settings page shows a transfer code; at the title a wrong code gets the game's
	// message, the right one moves the device to the account.
	[Fact]
	public void ATransferCodeFromTheSettingsMovesTheAccountAtTheTitle()
	{
		Enter(false);
		Run("click " + Frame + "bottomicon/SystemButton");
		Until("systempage/SwitchPushLabel:");
		Run("click " + Frame + "systempage/TransferButton");
		string screen = Until("message/Title: Account transfer");
		string code = screen.Substring(screen.IndexOf("[FF0303]") + 8, 8);
		Run("click " + Frame + "message/OKButton");
		Run("click " + Frame + "systempage/BackToOpButton");
		Until("message/Message: Return to the title screen?");
		Run("click " + Frame + "message/YesButton");
		Until("scene Op");

		foreach (string[] attempt in new[] { new[] { "00000000", "The transfer code is wrong." }, new[] { code, "The account was transferred." } })
		{
			Run("click TitleMode/TransferButton");
			Run("type TitleMode/TransferPanel/TransferInput " + attempt[0]);
			Run("click TitleMode/TransferPanel/OKButton");
			Until("TitleMode/MessageBox/Message: " + attempt[1]);
			Run("click TitleMode/MessageBox/OKButton");
			EngineHost.Step(10);
		}
		Until("scene Op");
		Assert.Equal("10001", ClientData.instance.LocalDataCache.seqID);
	}

	// The community and guild buttons, a web banner's "more" and the full-version button
	// open their pages in the web views (with the UID where the address asks for it); the banners
	// rotate and bounce at the end; a web banner's picture does nothing, an in-game one opens its page.
	[Fact]
	public void HomeButtonsAndBannersOpenTheirWebPagesAndInGamePages()
	{
		player.userData["fullVerURL"] = "http://127.0.0.1:8080/web/full?uid=";
		Enter(false);
		HomePage home = HomePage.instance_;
		string card = Frame + "homepage/actGrid/actBannerPrefab(Clone)/";
		Run("click " + Frame + "homepage/GamerButton");
		Assert.Equal("http://127.0.0.1:8080/web/gamer", Shown(home.webView));
		Run("click " + Frame + "homepage/guildButton");
		Assert.Equal("http://127.0.0.1:8080/web/guild", Shown(home.fullVerWebView));
		Run("click " + card + "MoreButton#2");
		Assert.Equal("http://127.0.0.1:8080/web/event?uid=10001", Shown(home.webView));
		Run("click " + Frame + "homepage/InvisibleButton");
		Assert.Equal("http://127.0.0.1:8080/web/full?uid=10001", Shown(home.fullVerWebView));

		UISprite[] dots = home.bannerIdxGrid.GetComponentsInChildren<UISprite>(false);
		Assert.Equal(2, dots.Length);
		// The page's own timer (real time) may have moved them already: start from the lit dot.
		int shown = dots[0].spriteName == "board_pagination01" ? 0 : 1;
		for (int move = 0; move < 2; move++)
		{
			home.AutoMoveBanner();
			shown = 1 - shown;
			Assert.Equal("board_pagination01", dots[shown].spriteName);
			Assert.Equal("board_pagination00", dots[1 - shown].spriteName);
		}

		Run("click " + card + "banner#2");
		EngineHost.Step(10);
		Assert.True(home.gameObject.activeSelf);
		Run("click " + card + "banner#1");
		Until("aprecoverpage/titleLabel: AP recover page title");
		Assert.False(home.gameObject.activeSelf);
	}

	// The volume sliders play at once and are kept (as whole percents, rounded down) when
	// saved; random allies switch off; downloading all data asks first and says when done; the
	// library opens in place of the settings.
	[Fact]
	public void VolumesAreSavedAndRandomAllyDownloadAndLibraryRun()
	{
		Enter(false);
		Run("click " + Frame + "bottomicon/SystemButton");
		Until("systempage/SwitchAllyLabel: On");
		Run("slide " + Frame + "systempage/BGVolumn 0.4");
		Run("slide " + Frame + "systempage/SVolumn 0.756");
		Run("slide " + Frame + "systempage/CVVolumn 0");
		Assert.Equal(0.756f, AudioListener.volume, 3);
		Run("click " + Frame + "systempage/SaveButton");
		string saved = File.ReadAllText(Path.Combine(data, "systemSetting"));
		Assert.Contains("\"Volumn_Background\":40,\"Volumn_System\":75,\"Volumn_CV\":0", saved);

		Run("click " + Frame + "systempage/RandomAllyButton");
		Until("systempage/SwitchAllyLabel: Off");
		Assert.Equal(1, ClientFlag.Get("noRandomAlly"));

		Run("click " + Frame + "systempage/DownloadButton");
		Until("message/Message: Download all game data now?");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Done");
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "systempage/LibraryButton");
		Assert.NotNull(GameObject.Find("____GameObject/UICamera/TempSelectorBox(Clone)"));
		Assert.True(EngineHost.RunUntil(() => !GameHost.Screen().Contains("systempage/"), 60));
	}

	// The address a web view shows (its plug-in's page), or null when it is hidden.
	static string Shown(WebViewPage page)
	{
		WebViewObject view = typeof(WebViewFrame).GetField("webViewObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(page.webViewFrame) as WebViewObject;
		return view != null && view.Visible ? view.Url : null;
	}

	// The server's answer to a call made by hand (wire format of src/ServerUtil.cs) as the player.
	string Call(string name)
	{
		using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient())
		{
			string body = http.PostAsync("http://127.0.0.1:" + server.Port + "/" + name, new System.Net.Http.StringContent("{\"uid\":\"10001\",\"param\":{}}")).Result.Content.ReadAsStringAsync().Result;
			return (string)JsonNode.Parse(body)["result"];
		}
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
