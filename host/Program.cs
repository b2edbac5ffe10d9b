// The start: does Unity's part and no more. It sets the persistent-data folder, registers the
// scene table (each scene's roots and what the scene's inspector would have set: button targets,
// the frame manager's pages), loads scene 0 and steps frames when told.
//
// Commands, one a line on standard input:
//   click PATH        SendMessage("OnClick") to the active object at PATH (GameObject.Find path,
//                     e.g. InitMode/TouchObject): its UIButton / UIEventListener / OnClick run;
//                     PATH#N clicks the Nth active object at PATH (list cards sharing a name)
//   hold PATH         presses the object at PATH for 30 frames (a long press), then lets go (no click)
//   type PATH TEXT    sets the UIInput at PATH (or under it) to TEXT
//   slide PATH VALUE  drags the UISlider at PATH (or under it) to VALUE (0 to 1): its onChange runs
//   frames N          steps N frames (1/30 s of game time each; a server call ends within its frame)
//   key NAME          holds the key down for the next frame (Input.GetKeyDown; the stage editor's keys)
//   screen            prints the texts of the active labels, then the active buttons' paths
//   quit              ends
//   tap PATH          a finger's tap on the object at PATH (a battle map cell: TileRoot/Grid_X_Y)
//   units             the battle's units: index, team, owner, unit id, cell, HP, acted, AI-run
//   scene NAME        loads that scene now (e.g. the older lobby "Base" after signing in: it needs
//                     the configuration and login that scene 0 makes)
//   set TYPE.FIELD V  a value the scene file would hold for that object's inspector field (the
//                     developer's switches, e.g. set SceneController.recording true): applied each
//                     time a scene builds that object
// Only "frames" steps the game: click and type act at once and the game reacts on the next frames.
//
// Arguments: [--data FOLDER] [--fresh] [--server PORT]. FOLDER is the persistent-data folder (the
// device's files: userDataCache, settings, downloaded tables); default ./playerdata, or $GAME_DATA_DIR.
// --fresh empties it first (a new device). --server points the game at a server stand-in on
// 127.0.0.1:PORT instead of the port in Resources/SystemConfig.txt. --scene NAME loads that scene
// instead of scene 0, as the editor plays the open scene (StagePreview, EventEditor, Preview). --assets FOLDER is the
// editor's project folder (Application.dataPath) whose Resources are read and which the editors write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		string data = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
		bool fresh = false;
		int server = 0;
		string scene = null;
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
			else if (args[i] == "--fresh") fresh = true;
			else if (args[i] == "--server" && i + 1 < args.Length) server = int.Parse(args[++i]);
			else if (args[i] == "--scene" && i + 1 < args.Length) scene = args[++i];
			else if (args[i] == "--assets" && i + 1 < args.Length)
			{
				EngineHost.DataPath = Path.GetFullPath(args[++i]);
				EngineHost.ResourcesRoot = Path.Combine(EngineHost.DataPath, "Resources");
			}
		}
		if (string.IsNullOrEmpty(data)) data = Path.Combine(Directory.GetCurrentDirectory(), "playerdata");
		if (fresh && Directory.Exists(data)) Directory.Delete(data, true);

		GameHost.Setup(data);
		if (server > 0) GameHost.UseServer(server);
		GameHost.RegisterScenes();
		foreach (string missing in GameHost.Missing) Console.WriteLine("host: not in the build: " + missing);
		if (scene != null) GameHost.Start(scene); else GameHost.Start();
		Console.WriteLine("host: " + (scene ?? "scene 0") + " loaded; commands: click PATH | type PATH TEXT | frames N | screen | quit");

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			if (Console.IsInputRedirected) Console.WriteLine("> " + line);
			string output = GameHost.Execute(line);
			if (!string.IsNullOrEmpty(output)) Console.WriteLine(output);
			if (GameHost.Quit) break;
		}
		return 0;
	}
}

/// <summary>
/// The scene table and the command loop, callable from a test: Setup, RegisterScenes, Start, then
/// Execute one command at a time.
/// </summary>
public static class GameHost
{
	const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	static Assembly game;

	/// <summary>Classes a scene names that the Game build does not hold (yet); their roots are left out.</summary>
	public static readonly List<string> Missing = new List<string>();

	/// <summary>Set by the quit command.</summary>
	public static bool Quit;

	/// <summary>Frames a bare "frames" steps.</summary>
	public static int DefaultFrames = 30;

	/// <summary>
	/// A start of the program: the engine's world and the game's own state in memory are new, as in
	/// a new process (a test starts the program several times in one).
	/// </summary>
	public static void Setup(string persistentDataPath)
	{
		EngineHost.Reset();
		ClientData.instance = new ClientData();
		KnightsTabPage.serverCoolDownTime = 0f;
		SetStatic(typeof(ButtonController), "_bump", false);
		SetStatic(typeof(ClientFlag), "flags", null);
		SetStatic(typeof(ServerUtil), "isLogin", false);
		SetStatic(typeof(ServerUtil), "loginUID", string.Empty);
		SetStatic(typeof(AssetManager), "instance", null);
		SetStatic(typeof(LocalDatabase), "tables", new Dictionary<string, string>());
		LocalDatabase.HasLocalCache = false;
		BaseLobbyMode.isPreloaded = false;
		Directory.CreateDirectory(persistentDataPath);
		EngineHost.PersistentDataPath = persistentDataPath;
		Inspector.Clear();
		Quit = false;
	}

	/// <summary>
	/// Points the game at the server stand-in on 127.0.0.1:port: a copy of Resources (one per process, so hosts started together don't collide) whose
	/// SystemConfig.txt names that port.
	/// </summary>
	public static void UseServer(int port)
	{
		string source = EngineHost.ResourcesRoot;
		string copy = Path.Combine(Path.GetTempPath(), "game-resources-" + port + "-" + Environment.ProcessId);
		foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(copy, Path.GetRelativePath(source, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target, true);
		}
		File.WriteAllText(Path.Combine(copy, "SystemConfig.txt"), "{\"config_url\": \"http://127.0.0.1:" + port + "/SystemConfig\"}");
		EngineHost.ResourcesRoot = copy;
	}

	static void SetStatic(Type type, string field, object value)
	{
		type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
	}

	/// <summary>Loads scene 0 and runs its first frame.</summary>
	public static void Start()
	{
		Application.LoadLevel(0);
		EngineHost.Step(1);
	}

	/// <summary>Loads the named scene instead of scene 0 (as the editor plays the open scene) and runs its first frame.</summary>
	public static void Start(string scene)
	{
		Application.LoadLevel(scene);
		EngineHost.Step(1);
	}

	// ---- the scene table ----

	public static void RegisterScenes()
	{
		game = Assembly.Load("Game");
		Missing.Clear();
		EngineHost.RegisterScene(0, "Title", Title);
		EngineHost.RegisterScene(1, "Op", Op);
		EngineHost.RegisterScene(2, "UISystem", UISystem);
		EngineHost.RegisterScene(3, "UISystemGen", UISystemGen);
		EngineHost.RegisterScene(4, "Gacha", Gacha);
		EngineHost.RegisterScene(5, "Stage", () => { Stage(); RaidStage(); });
		EngineHost.RegisterScene(6, "BattleResult", BattleResult);
		EngineHost.RegisterScene(7, "GuildArena", GuildArena);
		EngineHost.RegisterScene(8, "Base", Base);
		EngineHost.RegisterScene(9, "Team", Team);
		EngineHost.RegisterScene(10, "State/Team", Team);
		EngineHost.RegisterScene(11, "StagePreview", StagePreview);
		EngineHost.RegisterScene(12, "EventEditor", EventEditorScene);
		EngineHost.RegisterScene(13, "Preview", PreviewScene);
		// Check every class now, so Missing lists them before any scene loads.
		foreach (string name in new[] { "InitMode", "TitleMode", "UserTreatyPanel", "MessageBox", "InitPrefab", "BaseLobbyMode", "UIFrameManager", "UIPageRegister", "UIFramePage", "GachaShowWheel", "UIGacha",
			"StageMode", "SceneController", "StageInputHandler", "MultiplayController", "StageCmdExecutor", "StageClearPanel", "QuestMenu", "BattlePanel", "ActionList", "UIBattleResult",
			"KightsGuildArenaMode", "GVGbasicPage", "LobbyMode", "LobbyPanel", "TeamPanel", "QuestPanel", "SNSPanel", "RaidPanel", "PVPSelectorPanel", "ItemPanel", "GiftPanel", "BuyGemsPanel", "SystemPanel", "LotteryPanel",
			"TeamMode", "UISelectorChar", "UISelectorSkill", "UIStatusView", "StagePreviewMode", "StagePreviewInputHandler" })
			Find(name);
		foreach (string[] page in Pages) Find(page[1]);
	}

	// Scene 0: the logo and tap-to-start. The tap is TouchObject's button.
	static void Title()
	{
		GameObject root = Root("InitMode", "InitMode");
		Component mode = Of(root, "InitMode");
		if (mode == null) return;
		Prepare(root);
		Button(Field(mode, "TouchObject"), mode, "Go");
	}

	// Scene 1: login, the treaty and avatar creation; the buttons the scene held, by the handler they call.
	static void Op()
	{
		GameObject root = Root("TitleMode", "TitleMode");
		Component mode = Of(root, "TitleMode");
		if (mode == null) return;
		Prepare(root);
		// Set at run time from the unit models (CreateMaleAvatar/CreateFemaleAvatar); empty in the scene.
		EmptyFields empty = root.AddComponent<EmptyFields>();
		empty.target = mode;
		empty.fields = new[] { "myUnit", "MyUnitMale", "MyUnitFemale" };
		Button(Child(root, "LoginButton"), mode, "OnClickLoginBeta");
		Button(Field(mode, "tutorialButton"), mode, "GoToTutorial");
		Button(Field(mode, "clearButton"), mode, "OnClickClearCache");
		Button(Field(mode, "TransferButton"), mode, "OnClickTransferAccount");

		GameObject treaty = Field(mode, "TreatyPanel");
		Component panel = Of(treaty, "UserTreatyPanel");
		Button(Child(treaty, "CheckBox"), panel, "SetCheckBox");
		Button(Child(treaty, "OKButton"), panel, "OnOkCallback");
		Button(Child(treaty, "NoButton"), panel, "OnNoCallback");
		treaty.SetActive(false);

		GameObject gender = Field(mode, "SelectGender");
		Button(Child(gender, "MaleButton"), mode, "CreateMaleAvatar");
		Button(Child(gender, "FemaleButton"), mode, "CreateFemaleAvatar");
		gender.SetActive(false);

		GameObject charGen = Field(mode, "CharGenUI");
		Button(Child(charGen, "HairButton"), mode, "ChangeHairStyle");
		Button(Child(charGen, "FaceButton"), mode, "ChangeFaceStyle");
		Button(Child(charGen, "HairColorButton"), mode, "ChangeHairColor");
		Button(Child(charGen, "EyesColorButton"), mode, "ChangeEyesColor");
		Button(Child(charGen, "SkinColorButton"), mode, "ChangeSkinColor");
		Button(Child(charGen, "RandomNameButton"), mode, "GenerateAvatarName");
		Button(Child(charGen, "BackButton"), mode, "BackToSelectGender");
		Button(Child(charGen, "OKButton"), mode, "CreateAvatar");
		// The name field shows its text on NameLabel, which CreateAvatar reads.
		UIInput nameInput = Get(mode, "nameInput") as UIInput;
		UILabel nameLabel = Get(mode, "NameLabel") as UILabel;
		if (nameInput != null)
		{
			nameInput.transform.SetParent(charGen.transform, false);
			nameInput.label = nameLabel;
			if (nameLabel != null) nameLabel.transform.SetParent(nameInput.transform, false);
		}
		charGen.SetActive(false);

		GameObject invite = Field(mode, "invitePanel");
		Button(Child(invite, "OKButton"), mode, "OnClickInviteCodeOK");
		Button(Child(invite, "CancelButton"), mode, "OnClickInviteCodeCancel");
		Input(invite, "InviteCodeInput", Get(mode, "inviteCodeLabel") as UILabel);
		invite.SetActive(false);

		GameObject beta = Field(mode, "BetaCodePanel");
		Button(Child(beta, "OKButton"), mode, "OnClickBetaCode");
		Button(Child(beta, "CloseButton"), mode, "OnClickCloseBetaCode");
		Input(beta, "BetaCodeInput", Get(mode, "BetaCodeLabel") as UILabel);
		beta.SetActive(false);

		GameObject transfer = Field(mode, "TransferPanel");
		Button(Child(transfer, "OKButton"), mode, "OnClickSetTransferAccount");
		Button(Child(transfer, "CloseButton"), mode, "OnClickCloseTransferAccount");
		Input(transfer, "TransferInput", Get(mode, "TransferInputLabel") as UILabel);
		transfer.SetActive(false);
		Field(mode, "WaitingWindow").SetActive(false);
		// The loading panel fades out through its panel (LoadingFreeze.Closing); shown only while the title waits.
		GameObject loading = Field(mode, "LoadingPanel");
		if (loading.GetComponent<UIPanel>() == null) loading.AddComponent<UIPanel>();
		loading.SetActive(false);
		TitleDevButtons(root, mode);
	}

	// The title's developer buttons: download every asset bundle now (TitleMode.OnClickTestDownloadAll),
	// and a button whose handler only logs (ButtonTest.Test).
	static void TitleDevButtons(GameObject root, Component mode)
	{
		Button(Child(root, "TestDownloadAllButton"), mode, "OnClickTestDownloadAll");
		GameObject test = Child(root, "ButtonTest");
		Button(test, Add(test, "ButtonTest"), "Test");
	}

	// The lobby's loading screen; it loads UISystemGen additively on first entry.
	static void UISystem()
	{
		GameObject uiRoot = new GameObject("UI Root");
		GameObject loader = Child(uiRoot, "InitPrefab");
		if (Add(loader, "InitPrefab") == null) return;
		Prepare(uiRoot);
	}

	// URL (as the pages' inspector held it) and page class of every page of the lobby's frame
	// manager. /topstate is the one page shown from the start.
	static readonly string[][] Pages =
	{
		new[] { "/topstate/", "TopStatePage" },
		new[] { "/homepage/", "HomePage" },
		new[] { "/bottomicon/", "BottomIconPage" },
		new[] { "/bgpage/", "BGPage" },
		new[] { "/window/", "WindowPage" },
		new[] { "/loading/", "UIFramePage" },
		new[] { "/connecting/", "UIFramePage" },
		new[] { "/message/", "MessagePage" },
		new[] { "/fixedmessage/", "MessagePage" },
		new[] { "/nummessage/", "MessagePage" },
		new[] { "/inputmessage/", "MessagePage" },
		new[] { "/gachamessage/", "MessagePage" },
		new[] { "/lobbynoticemsg/", "MessagePage" },
		new[] { "/askchangeroommsg/", "MessagePage" },
		new[] { "/bossmsgpage/", "BossMsgPanel" },
		new[] { "/dailyrewardpage/", "DailyRewardPage" },
		new[] { "/sortingpage/", "UISortingPage" },
		new[] { "/filterpage/", "UIFilterPage" },
		new[] { "/supplyskillspage/", "SupplySkillsPage" },
		new[] { "/gacharesultpage/", "GachaResultPage" },
		new[] { "/gachacontentpage/", "GachaContentPage" },
		new[] { "/aprecoverpage/", "APRecoverPage" },
		new[] { "/systempage/", "SystemSettingPage" },
		new[] { "/shoppage/", "TabPage" },
		new[] { "/purchaseitempage/", "PurchaseThingsPage" },
		new[] { "/purchaseskillpage/", "PurchaseThingsPage" },
		new[] { "/karmapurchasepage/", "PurchaseThingsPage" },
		new[] { "/purchasegempage/", "PurchaseThingsPage" },
		new[] { "/purchasetradeitempage/", "PurchaseThingsPage" },
		new[] { "/clubpage/", "ClubPage" },
		new[] { "/unitdetailpage/", "UnitDetailPage" },
		new[] { "/equipskillpage/", "EquipSkillPage" },
		new[] { "/equipweaponpage/", "EquipWeaponPage" },
		new[] { "/weapondetailpage/", "WeaponDetailPage" },
		new[] { "/backpackpage/", "BackpackPage" },
		new[] { "/switchcontentpage/", "SwitchContentPage" },
		new[] { "/editteampage/", "EditTeamPage" },
		new[] { "/editknightteampage/", "EditKnightTeamPage" },
		new[] { "/knightdungeonpage/", "KnightDungeonPage" },
		new[] { "/knightsfreemain/", "KnightsFreeMainPage" },
		new[] { "/knightsinfo/", "KnightsInfoPage" },
		new[] { "/knightsselecticon/", "KnightsSelectIconPage" },
		new[] { "/knightssetting/", "KnightsSettingPage" },
		new[] { "/knightspage/", "KnightsTabPage" },
		new[] { "/knightslistview/", "KnightsListViewPage" },
		new[] { "/knightsinviteview/", "KnightsInviteViewPage" },
		new[] { "/knightsgroup/", "KnightsGroupPage" },
		new[] { "/knightsbuild/", "KnightsBuildPage" },
		new[] { "/knightsgvg/", "KnightsGVGPage" },
		new[] { "/guildsearch/", "GuildSearchPage" },
		new[] { "/guildmanage/", "MessagePage" },
		new[] { "/questInfo/", "QuestInfoPage" },
		new[] { "/questpage/", "TabPage" },
		new[] { "/mainsection/", "QuestSectionPage" },
		new[] { "/mainstage/", "QuestStagePage" },
		new[] { "/maindeploy/", "DeployPage" },
		new[] { "/pvpstage/", "QuestStagePage" },
		new[] { "/selectally/", "SelectAllyPage" },
		new[] { "/questKnightInfo/", "QuestKnightInfoPage" },
		new[] { "/rewardinfopage/", "RewardInfoPage" },
		new[] { "/raidwaitingpage/", "RaidWaitingPage" },
		new[] { "/raidpage/", "TabPage" },
		new[] { "/raidinfopage/", "RaidInfoPage" },
		new[] { "/raidsearchpage/", "RaidSearchPage" },
		new[] { "/raidcreatepage/", "RaidCreatePage" },
		new[] { "/themespage/", "ThemesPage" },
		new[] { "/backpackweaponpage/", "BackpackPage" },
		new[] { "/dismissweapontpage/", "SelectWeaponListPage" },
		new[] { "/lockweaponpage/", "SelectWeaponListPage" },
		new[] { "/snspage/", "TabPage" },
		new[] { "/chatroompage/", "ChatRoomPage" },
		new[] { "/managefriendspage/", "ManageFriendsPage" },
		new[] { "/friendrequestspage/", "ManageFriendsPage" },
		new[] { "/searchfriendspage/", "SearchFriendsPage" },
		new[] { "/spellpage/", "SpellPage" },
		new[] { "/giftcontentpage/", "GiftContentPage" },
		new[] { "/dismissunitpage/", "SelectListPage" },
		new[] { "/lockedunitspage/", "SelectListPage" },
		new[] { "/changeteammatepage/", "SelectListPage" },
		new[] { "/useexpbookpage/", "SelectListPage" },
		new[] { "/usekeypage/", "SelectListPageVer2" },
		new[] { "/expbookupgradepage/", "UpgradePage" },
		new[] { "/unitupgradepage/", "UpgradePage" },
		new[] { "/skillupgradepage/", "UpgradePage" },
		new[] { "/unitlibrarypage/", "UnitLibraryPage" },
		new[] { "/achievementtitlepage/", "AchievementTitlePage" },
		new[] { "/achievementtitlefilterpage/", "AchievementTitleFilterPage" },
		new[] { "/testpage/", "TestPage" },
	};

	// The lobby: BaseLobbyMode on ____GameObject (InitPrefab keeps it), the frame manager with the
	// pages and the page register under it.
	static void UISystemGen()
	{
		GameObject root = Root("____GameObject", "BaseLobbyMode");
		if (Of(root, "BaseLobbyMode") == null) return;
		GameObject frame = Child(root, "UIFrame");
		// The lobby's UI is one NGUI panel: the fixed sprite and the input mask sit on it.
		frame.AddComponent<UIPanel>();
		Component manager = Add(frame, "UIFrameManager");
		Component register = Add(frame, "UIPageRegister");
		Type pageType = Find("UIFramePage");
		IList pages = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(pageType));
		foreach (string[] page in Pages)
		{
			GameObject go = Child(frame, page[0].Trim('/'));
			Component c = Add(go, page[1]);
			if (c == null)
			{
				UnityEngine.Object.DestroyImmediate(go);
				continue;
			}
			Set(c, "URL", page[0]);
			// Each page is a panel of its own (pages fade in through it).
			if (go.GetComponent<UIPanel>() == null) go.AddComponent<UIPanel>();
			pages.Add(c);
		}
		Set(manager, "Pages", pages);
		Set(register, "Pages", Activator.CreateInstance(pages.GetType()));
		Prepare(root);
		UISprite fixSprite = Get(Of(root, "BaseLobbyMode"), "fixSprite") as UISprite;
		if (fixSprite != null) fixSprite.transform.SetParent(frame.transform, false);
		foreach (object page in pages)
		{
			Component c = (Component)page;
			if ((string)Get(c, "URL") != "/topstate/") c.gameObject.SetActive(false);
		}
		LobbyHousekeeping(root, frame);
		QuestPages(frame);
		PvPStagePage(frame);
		WeaponPages(root, frame);
		ShopPages(frame);
		UnitPages(root, frame);
		SocialPages(root, frame);
		ItemPages(frame);
		TitlePages(frame);
		GmConsolePanel(root);
		RaidPages(root, frame);
		GuildPages(root, frame);
		GuildGroupPages(frame);
		GuildInfoEditing(frame);
		GuildBuildPages(frame);
		GuildDungeonPages(frame);
		GuildDungeonTeam(frame);
		GuildArenaEntry(frame);
		GoURLField(frame);
	}

	// The lobby's developer field (TestGoURLButton): an address typed into it, Go opens that page
	// (UIFrameManager.GoURL, e.g. /testpage/hello), Close closes it.
	static void GoURLField(GameObject frame)
	{
		GameObject go = Child(frame, "TestGoURL");
		Component field = Add(go, "TestGoURLButton");
		if (field == null) return;
		Input(go, "Input", Child(go, "Label").AddComponent<UILabel>());
		Set(field, "Input", Child(go, "Input").GetComponent<UIInput>());
		Button(Child(go, "GoButton"), field, "Go");
		Button(Child(go, "CloseButton"), field, "Close");
	}

	// The story's log (EventMode.LogPanel, a UILogPanel): the log button shows the lines read so far,
	// each a copy of the panel's hidden row under its grid; the panel's close button hides it.
	static void StoryLog(GameObject story, Component em)
	{
		Component log = Get(em, "LogPanel") as Component;
		if (log == null) return;
		Button(Child(story, "LogButton"), em, "ShowLogPanel");
		Button(Child(log.gameObject, "CloseButton"), log, "Close");
		((Component)Get(log, "UILogObjectTemplate")).gameObject.SetActive(false);
		log.gameObject.SetActive(false);
	}

	static Component Page(GameObject frame, string url)
	{
		Transform t = frame.transform.Find(url.Trim('/'));
		if (t == null) return null;
		return t.gameObject.GetComponent(Find("UIFramePage"));
	}

	/// <summary>A page's back button: a ButtonController that closes the page and opens the home page.</summary>
	static void Back(Component page, GameObject go)
	{
		Component bc = Of(go, "ButtonController") ?? Add(go, "ButtonController");
		Component placeholder = Get(bc, "location") as Component;
		if (placeholder != null && placeholder.transform.parent == go.transform) UnityEngine.Object.DestroyImmediate(placeholder.gameObject);
		Set(bc, "goURL", "/homepage/");
		Set(bc, "location", page);
		Button(go, bc, "OnIconClick");
	}

	static void Spots(Component sceneRoot)
	{
		if (sceneRoot == null) return;
		Transform[] spots = new Transform[4];
		for (int i = 0; i < 4; i++)
		{
			spots[i] = Child(sceneRoot.gameObject, "Spot" + i).transform;
			if (Of(spots[i].gameObject, "BasePositionMark") == null) Add(spots[i].gameObject, "BasePositionMark");
		}
		Set(sceneRoot, "unitSpots", spots);
		EngineHost.FillReferences(sceneRoot.gameObject);
	}

	/// <summary>A button that calls method; a collider too, since the page turns it on and off through it.</summary>
	static GameObject Switch(GameObject go)
	{
		if (go.GetComponent<Collider>() == null) go.AddComponent<BoxCollider>();
		if (go.GetComponent<UIButton>() == null) go.AddComponent<UIButton>();
		return go;
	}

	/// <summary>The object a list page instantiates per entry: the card class on it, its references, and a click on the card.</summary>
	static Component Template(Component page, string field, string card)
	{
		GameObject go = Field(page, field);
		Component c = Of(go, card) ?? Add(go, card);
		EngineHost.FillReferences(go);
		// The page a card points back at: its own page (the page sets it again when it makes the card).
		foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
			foreach (FieldInfo f in mb.GetType().GetFields(Fields))
			{
				Component back = Find("UIFramePage").IsAssignableFrom(f.FieldType) ? f.GetValue(mb) as Component : null;
				if (back != null && back.gameObject.name == f.Name && back.transform.parent == mb.transform)
				{
					UnityEngine.Object.DestroyImmediate(back.gameObject);
					if (f.FieldType.IsAssignableFrom(page.GetType())) f.SetValue(mb, page);
				}
			}
		return c;
	}

	// The lobby's housekeeping: home page (banners, marquee, web pages), AP recovery, themes,
	// settings, the login calendar, the story player and push registration; a bottom-bar button
	// (ButtonController) for each page the bar opens.
	static void LobbyHousekeeping(GameObject root, GameObject frame)
	{
		Add(root, "PushHelper");

		Component home = Page(frame, "/homepage/");
		if (home != null)
		{
			UILabel[] marquee = new UILabel[2];
			for (int i = 0; i < 2; i++) marquee[i] = Child(home.gameObject, "Marquee" + i).AddComponent<UILabel>();
			Set(home, "marqueeLabels", marquee);
			foreach (string f in new[] { "raidButton", "songButton", "knightsGuildButton" }) Switch(Field(home, f));
			foreach (string f in new[] { "songTip", "knightsGuildTip" })
				if (Field(home, f).GetComponent<UILabel>() == null) Field(home, f).AddComponent<UILabel>();
			Button(Field(home, "GamerButton"), home, "OpenGamer");
			Button(Field(home, "guildButton"), home, "OpenGuild");
			Button(Field(home, "InvisibleButton"), home, "ClickVisibleBtn");
			Component card = Template(home, "actBannerPrefab", "ActivityCard");
			Button(Field(card, "banner"), card, "GoDirectly");
			Button(Child(card.gameObject, "MoreButton"), card, "OpenWebViewForMore");
			GameObject dot = Field(home, "bannerIdxPrefab");
			if (dot.GetComponent<UISprite>() == null) dot.AddComponent<UISprite>();
		}

		// Where the team stands: four spots on the lobby's scene and on each theme's scene prefab (Themes.txt paths).
		Component lobby = Of(root, "BaseLobbyMode");
		Component scene = Get(lobby, "lobbySceneGO") as Component;
		if (scene != null)
		{
			Spots(scene);
			Set(lobby, "unitSpots", Get(scene, "unitSpots"));
		}
		TextAsset themeTable = Resources.Load<TextAsset>("StaticData/Themes");
		if (themeTable != null)
			foreach (LitJson.JsonData theme in LitJson.JsonMapper.ToObject(themeTable.text))
			{
				GameObject prefab = Resources.Load((string)theme["path"]) as GameObject;
				if (prefab != null) Spots(Of(prefab, "LobbySceneRoot") ?? Add(prefab, "LobbySceneRoot"));
				// The theme a later lobby entry with no theme chosen goes back to (changeLobbyThemes).
				if (prefab != null && (int)theme["id"] == 0) Set(lobby, "defaultThemesPrefab", prefab);
			}

		// The home page's backgrounds (BGPage picks one at random).
		Component bg = Page(frame, "/bgpage/");
		if (bg != null) Set(bg, "allbg", new Texture[] { Resources.Load<Texture2D>("UI/BG/home") });

		Component top = Page(frame, "/topstate/");
		if (top != null) Button(Child(top.gameObject, "APButton"), top, "APPotionAction");

		Component ap = Page(frame, "/aprecoverpage/");
		if (ap != null)
		{
			Component card = Template(ap, "itemObject", "APRecoverCard");
			if (card != null) card.gameObject.AddComponent<CardClick>().Set(ap, "OnSelectItem", card);
			Button(Field(ap, "confirmButton"), ap, "UseItem");
			Button(Field(ap, "goShopButton"), ap, "GoShop");
			Button(Child(ap.gameObject, "CloseButton"), ap, "ClosePage");
		}

		Component themes = Page(frame, "/themespage/");
		if (themes != null)
		{
			Template(themes, "basicObjPrefab", "ThemesObjButton");
			Button(Field(themes, "changeBtn"), themes, "ClickChangeThemes");
			Button(Field(themes, "openInfoBtn"), themes, "ClickInfoBtn");
			Back(themes, Child(themes.gameObject, "CloseButton"));
		}

		Component daily = Page(frame, "/dailyrewardpage/");
		if (daily != null)
		{
			// One info card shows a tapped day's reward (each day card's InfoTarget).
			Component info = Add(Child(daily.gameObject, "RewardInfo"), "RewardCard");
			Set(info, "InfoTarget", info);
			Set(info, "parent", daily);
			EngineHost.FillReferences(info.gameObject);
			info.gameObject.SetActive(false);
			foreach (string f in new[] { "RewardPrefab", "BonusReward" })
			{
				Set(Add(Field(daily, f), "RewardCard"), "InfoTarget", info);
				Template(daily, f, "RewardCard");
			}
			Back(daily, Child(daily.gameObject, "CloseButton"));
		}

		Component system = Page(frame, "/systempage/");
		if (system != null)
		{
			Button(Child(system.gameObject, "TransferButton"), system, "TransformAccount");
			Button(Child(system.gameObject, "DownloadButton"), system, "DownloadAllAssetBundles");
			Button(Child(system.gameObject, "LibraryButton"), system, "OpenLibrary");
			Button(Child(system.gameObject, "RandomAllyButton"), system, "SwitchRandomAlly");
			Button(Child(system.gameObject, "PushButton"), system, "SwitchPush");
			Button(Child(system.gameObject, "ChangeNameButton"), system, "ChangeAvatarName");
			Button(Field(system, "SpecialGiftGO"), system, "EnterSpecialGift");
			Button(Child(system.gameObject, "BackToOpButton"), system, "GoBackOp");
			Button(Child(system.gameObject, "SaveButton"), system, "SaveSystemSetting");
			// The debug library panel is shown only by its key (Update: L), hidden at first.
			Field(system, "tempLibrary").SetActive(false);
			Back(system, Field(system, "goBackButton"));
			UISlider[] sliders = { Get(system, "BGVolumn") as UISlider, Get(system, "SVolumn") as UISlider, Get(system, "CVVolumn") as UISlider };
			string[] changes = { "ChangeBackgroundVolumn", "ChangeSystemVolumn", "ChangeCVVolumn" };
			for (int i = 0; i < 3; i++)
				if (sliders[i] != null) sliders[i].onChange.Add(new EventDelegate((MonoBehaviour)system, changes[i]));
		}

		Component bottom = Page(frame, "/bottomicon/");
		if (bottom != null)
			foreach (string[] nav in new[] { new[] { "SystemButton", "/systempage/" }, new[] { "ThemesButton", "/themespage/" }, new[] { "DailyRewardButton", "/dailyrewardpage/" } })
			{
				Component bc = Add(Child(bottom.gameObject, nav[0]), "ButtonController");
				Set(bc, "goURL", nav[1]);
				Set(bc, "location", bottom);
				Button(bc.gameObject, bc, "OnIconClick");
			}

		// The story player the lobby instantiates (UI/Prefab/EventMode): a tap anywhere reads on.
		GameObject story = Resources.Load("UI/Prefab/EventMode") as GameObject;
		Component em = story == null ? null : Of(story, "EventMode") ?? Add(story, "EventMode");
		if (em != null)
		{
			EngineHost.FillReferences(story);
			// The speaker's name sits in a name box, which the player hides and shows.
			UILabel speaker = Get(em, "NameLabel") as UILabel;
			if (speaker != null && speaker.transform.parent == story.transform) speaker.transform.SetParent(Child(story, "NameBox").transform, false);
			Button(Child(story, "NextButton"), em, "Next");
			Button(Child(story, "SkipButton"), em, "Skip");
			StoryLog(story, em);
		}
	}

	/// <summary>count objects under parent, each holding a T (its references filled), as an inspector array.</summary>
	static T[] Row<T>(GameObject parent, string name, int count) where T : Component
	{
		T[] row = new T[count];
		for (int i = 0; i < count; i++)
		{
			GameObject go = Child(parent, name + i);
			row[i] = go.GetComponent<T>() ?? go.AddComponent<T>();
			EngineHost.FillReferences(go);
		}
		return row;
	}

	/// <summary>A weapon card template: its stars' objects too (UIStarCount, one level below the card).</summary>
	static Component WeaponCard(Component page, string field)
	{
		Component card = Template(page, field, "WeaponsCard");
		Stars(card);
		// The stars of the objects the scene load adds to the card afterwards.
		AfterFill.Add(page.transform.parent.gameObject, () => Stars(card));
		return card;
	}

	/// <summary>
	/// The equip page's list (the units for a chosen weapon, or the weapons for a chosen unit): its
	/// grid and card templates, a tap on a card picking it; and the unit detail page's weapon
	/// button, which opens the page with its unit chosen.
	/// </summary>
	static void EquipWeaponList(Component equip, GameObject frame)
	{
		SetRef(equip, "grid", Child(equip.gameObject, "Grid").GetComponent<UIGrid>() ?? Child(equip.gameObject, "Grid").AddComponent<UIGrid>());
		Component unit = Template(equip, "unitCardPrefab", "UnitsCard");
		Stars(unit);
		unit.gameObject.AddComponent<CardClick>().Set(equip, "SelectUnitCard", unit);
		Component weapon = WeaponCard(equip, "weaponCardPrefab");
		weapon.gameObject.AddComponent<CardClick>().Set(equip, "SelectWeaponCard", weapon);
		AfterFill.Add(frame, () => { unit.gameObject.SetActive(false); weapon.gameObject.SetActive(false); Stars(unit); });
		Component detail = Page(frame, "/unitdetailpage/");
		if (detail == null) return;
		SetRef(detail, "equipWeapon", equip);
		Component go = Get(detail, "GoWeaponBtn") as Component;
		if (go == null) go = Add(Child(detail.gameObject, "GoWeaponBtn"), "ButtonController");
		Set(go, "goURL", "/equipweaponpage/fixedunit/");
		Button(go.gameObject, detail, "ToEquipWeapon");
	}

	/// <summary>The sort and filter pages open over the weapon list, which stays (their buttons name no page to close).</summary>
	static void SortFilterStay(Component page, GameObject frame)
	{
		AfterFill.Add(frame, () =>
		{
			foreach (string f in new[] { "sortBtn", "filterBtn" })
			{
				Component button = Get(page, f) as Component;
				if (button != null) Clear(button, new[] { "location" });
			}
		});
	}

	/// <summary>What the scene load's placeholders leave on the weapon detail page: its tab page holds no tabs, the viewers' models load at run time, its cards' stars.</summary>
	static void WeaponDetailAfterFill(Component detail)
	{
		Clear(Get(detail, "teamTabpage") as Component, new[] { "ActiveTab" });
		// The page's own tab page is not the frame's (a scene's string fields are never null), and fades in through its panel.
		Set(Get(detail, "teamTabpage") as Component, "URL", "");
		if (Field(detail, "teamTabpage").GetComponent<UIPanel>() == null) Field(detail, "teamTabpage").AddComponent<UIPanel>();
		foreach (string f in new[] { "unitModelViewerPrefab", "weaponModelViewerPrefab" })
			Clear(Of(Field(detail, f), "ModelViewer"), new[] { "charModel" });
		foreach (MonoBehaviour mb in detail.GetComponentsInChildren<MonoBehaviour>(true))
			if (mb.GetType().Name == "UIStarCount") EngineHost.FillReferences(mb.gameObject);
	}

	/// <summary>The card template's long-press panel is its page's (weaponInfo), which the page hides when the press ends.</summary>
	static void PageWeaponInfo(Component page, Component card)
	{
		Component panel = Holding(page, "weaponInfo", "WeaponSubPanel");
		Set(page, "weaponInfo", panel);
		SetRef(card, "weaponInfo", panel);
	}

	/// <summary>The six stat rows (value and name) of each weapon panel (WeaponSubPanel) under page.</summary>
	static void StatRows(Component page)
	{
		foreach (MonoBehaviour panel in page.GetComponentsInChildren<MonoBehaviour>(true))
			if (panel.GetType().Name == "WeaponSubPanel")
				foreach (string row in new[] { "propList", "propTypeList" })
				{
					UILabel[] labels = new UILabel[6];
					for (int i = 0; i < labels.Length; i++) labels[i] = Child(panel.gameObject, row + i).AddComponent<UILabel>();
					Set(panel, row, labels);
				}
	}

	/// <summary>A model viewer prefab the page instantiates (its camera and model holder; the model is loaded at run time).</summary>
	static void WeaponModelViewer(Component page, string field)
	{
		GameObject prefab = Field(page, field);
		Component viewer = Of(prefab, "ModelViewer") ?? Add(prefab, "ModelViewer");
		Set(viewer, "camera", Child(prefab, "Camera").GetComponent<Camera>() ?? Child(prefab, "Camera").AddComponent<Camera>());
		Set(viewer, "Maker", Child(prefab, "Maker"));
	}

	/// <summary>A weapon's slot marks (UIWeaponCount): count open and count used marks under it.</summary>
	static void WeaponCount(Component page, string field, int count)
	{
		Component marks = Of(Field(page, field), "UIWeaponCount") ?? Add(Field(page, field), "UIWeaponCount");
		GameObject[] open = new GameObject[count];
		GameObject[] used = new GameObject[count];
		for (int i = 0; i < count; i++)
		{
			open[i] = Child(marks.gameObject, "Open" + i);
			used[i] = Child(open[i], "Used");
		}
		Set(marks, "openMarks", open);
		Set(marks, "usedMarks", used);
	}

	/// <summary>The filter button's state (FilterBtnState reads its label when it wakes): label first, then the state.</summary>
	static void FilterState(Component page)
	{
		GameObject box = Child(page.gameObject, "FilterState");
		GameObject label = Child(box, "Label");
		label.AddComponent<UILabel>();
		// Its Localizer (caption "Filter"), which the state turns off while filtering.
		Localized(label, "Filter");
		SetRef(page, "fbState", Add(box, "FilterBtnState"));
	}

	/// <summary>The object's Localizer (added when it has none) shows the caption of key.</summary>
	static void Localized(GameObject go, string key)
	{
		object content = Get(Of(go, "Localizer") ?? Add(go, "Localizer"), "content");
		content.GetType().GetField("key").SetValue(content, key);
	}

	// The weapon pages: the backpack's weapon tabs (a card opens the detail page), the weapon
	// detail page (browse, lock, equip, its reform and enchant rows and their tips), the sell and
	// lock lists (a card picks the weapon), the equip page, the weapon limit's purchase, and a
	// bottom-bar button for each list.
	static void WeaponPages(GameObject root, GameObject frame)
	{
		Component lobby = Of(root, "BaseLobbyMode");
		// The buttons' sounds (ButtonSFX.ins), which every page's handler plays.
		if (Of(root, "ButtonSFX") == null) Add(root, "ButtonSFX");
		Component backpack = Page(frame, "/backpackweaponpage/");
		if (backpack != null)
		{
			foreach (string tab in new[] { "WithShield", "OneHand", "Hands", "Bow", "Special" })
				Button(Child(backpack.gameObject, tab + "Tab"), backpack, "selectTab" + tab);
			// The pages' mode is the address's last part (UISortingPage/UIFilterPage.OnOpen).
			Set(Get(backpack, "sortBtn") as Component, "goURL", "/sortingpage/weapons");
			Set(Get(backpack, "filterBtn") as Component, "goURL", "/filterpage/weapon");
			Button(Child(backpack.gameObject, "SortButton"), backpack, "Sorting");
			Button(Child(backpack.gameObject, "FilterButton"), backpack, "FilterWeapon");
			Button(Child(backpack.gameObject, "EquippedButton"), backpack, "selectBoolEquipWeapon");
			Button(Child(backpack.gameObject, "BuyWeaponCapButton"), lobby, "BuyWeaponCap");
			FilterState(backpack);
			SortFilterStay(backpack, frame);
			// The sort and filter pages the lists open (BaseLobbyMode.OpenSortingPage/OpenFilterPage).
			SetRef(lobby, "sortingPage", Page(frame, "/sortingpage/"));
			SetRef(lobby, "filterPage", Page(frame, "/filterpage/"));
			// The page a card's detail closes (BackpackPage.clickWeaponDetail).
			Set(backpack, "positionURL", "/backpackweaponpage/");
			// No right-hand panel beside the weapon list (the page checks for none); the scene load's placeholder goes.
			// Nor the tab pages around it (the scene load's placeholders go), and its cards as their prefabs held them.
			AfterFill.Add(frame, () => { Clear(backpack, new[] { "RightPage", "RootTabPage", "TabSwitcher" }); CardTemplates(backpack, frame); });
			Component card = WeaponCard(backpack, "scPrefab");
			if (card != null) card.gameObject.AddComponent<CardClick>().Set(backpack, "clickWeaponDetail", card);
			PageWeaponInfo(backpack, card);
			StatRows(backpack);
		}

		Component detail = Page(frame, "/weapondetailpage/");
		if (detail != null)
		{
			GameObject go = detail.gameObject;
			// The tip's parts sit in the tip, which the page shows and hides as a whole.
			foreach (string f in new[] { "tipPowerupPage", "tipEnchantPage", "tipTiltleLabel", "tipContentLabel" })
				Field(detail, f).transform.SetParent(Field(detail, "tipPage").transform, false);
			foreach (string f in new[] { "tipEnchantAttrOldLabel", "tipEnchantAttrNewLabel" })
				Field(detail, f).transform.SetParent(Field(detail, "tipEnchantPage").transform, false);
			Button(Field(detail, "NextBtn"), detail, "GoToNext");
			Button(Field(detail, "PrevBtn"), detail, "GoToPrevious");
			Button(Child(go, "InfoButton"), detail, "OpenWeaponInfo");
			Button(Field(detail, "LockBtnGO"), detail, "LockThisWeapon");
			Button(Child(go, "EquipButton"), detail, "OnClickGoEquip");
			Button(Child(go, "StatusTab"), detail, "SetUpStatus");
			Button(Child(go, "ReformTab"), detail, "SetUpReform");
			Button(Child(go, "EnchantTab"), detail, "SetUpEnchant");
			Button(Field(detail, "resetAllReformButton"), detail, "ClickAllReformButton");
			Button(Field(detail, "backButton"), detail, "CheckGoBack");
			// Where the page stands (its back button closes it through this): the page itself.
			Set(detail, "positionURL", "/weapondetailpage/");
			Button(Child(Field(detail, "tipPowerupPage"), "OKButton"), detail, "OnClickTipOk");
			Button(Child(Field(detail, "tipPowerupPage"), "NoButton"), detail, "OnClickTipNo");
			Button(Child(Field(detail, "tipEnchantPage"), "YesButton"), detail, "enchantTipYes");
			Button(Child(Field(detail, "tipEnchantPage"), "NoButton"), detail, "enchantTipNo");
			Set(detail, "AttributeTypeLabel", Row<UILabel>(Field(detail, "StatusPage"), "AttrType", 7));
			Set(detail, "AttributeNumLabel", Row<UILabel>(Field(detail, "StatusPage"), "AttrNum", 7));
			Set(detail, "tipCostNameLabel", Row<UILabel>(Field(detail, "tipPowerupPage"), "CostName", 3));
			Set(detail, "tipCostNumLabel", Row<UILabel>(Field(detail, "tipPowerupPage"), "CostNum", 3));
			Type reformList = Find("UIReformList");
			Array lists = Array.CreateInstance(reformList, 5);
			for (int i = 0; i < 5; i++)
			{
				GameObject row = Child(Field(detail, "ReformPage"), "Reform" + i);
				Component list = Of(row, "UIReformList") ?? Add(row, "UIReformList");
				EngineHost.FillReferences(row);
				foreach (string b in new[] { "button_1", "button_2", "button_3" })
					Button(Field(list, b), Get(list, b) as Component, "Onclick");
				lists.SetValue(list, i);
			}
			Set(detail, "Reformlists", lists);
			Type enchantList = Find("UIEnchantList");
			Array enchants = Array.CreateInstance(enchantList, 3);
			for (int i = 0; i < 3; i++)
			{
				GameObject row = Child(Field(detail, "EnchantPage"), "Enchant" + i);
				Component list = Of(row, "UIEnchantList") ?? Add(row, "UIEnchantList");
				EngineHost.FillReferences(row);
				enchants.SetValue(list, i);
			}
			Set(detail, "EnchantLists", enchants);
			WeaponCount(detail, "ReformCout", 5);
			WeaponCount(detail, "EnchantCout", 3);
			WeaponModelViewer(detail, "unitModelViewerPrefab");
			WeaponModelViewer(detail, "weaponModelViewerPrefab");
			AfterFill.Add(frame, () => WeaponDetailAfterFill(detail));
			AfterFill.Add(frame, () => CardTemplates(detail, frame));
		}

		foreach (string url in new[] { "/dismissweapontpage/", "/lockweaponpage/" })
		{
			Component list = Page(frame, url);
			if (list == null) continue;
			FilterState(list);
			SortFilterStay(list, frame);
			Component card = WeaponCard(list, "weaponPrefab");
			if (card != null) card.gameObject.AddComponent<CardClick>().Set(list, "selectWeaponCard", card);
			PageWeaponInfo(list, card);
			// Its cards and weapon panels as their prefabs held them (no skill pages, the real pages, the stat rows a long press shows).
			AfterFill.Add(frame, () => CardTemplates(list, frame));
			StatRows(list);
			Set(Get(list, "sortBtn") as Component, "goURL", "/sortingpage/weapons");
			Set(Get(list, "filterBtn") as Component, "goURL", "/filterpage/weapon");
			Button(Child(list.gameObject, "SortButton"), list, "Sorting");
			Button(Child(list.gameObject, "FilterButton"), list, "FilterWeapon");
			Button(Child(list.gameObject, "SellButton"), list, "checkSelectWeapon");
			Button(Child(list.gameObject, "LockButton"), list, "checkSelectWeaponToLock");
			Button(Child(list.gameObject, "UnlockButton"), list, "checkSelectWeaponToUnlock");
			Back(list, Field(list, "backButton"));
		}

		Component equip = Page(frame, "/equipweaponpage/");
		if (equip != null)
		{
			Button(Child(equip.gameObject, "EquipButton"), equip, "Equip");
			Button(Child(equip.gameObject, "BackButton"), equip, "GoBack");
			EquipWeaponList(equip, frame);
			AfterFill.Add(frame, () => CardTemplates(equip, frame));
		}

		Component bottom = Page(frame, "/bottomicon/");
		if (bottom != null)
			foreach (string[] nav in new[] { new[] { "WeaponsButton", "/backpackweaponpage/WithShield" }, new[] { "DismissWeaponButton", "/dismissweapontpage/" }, new[] { "LockWeaponButton", "/lockweaponpage/" } })
			{
				Component bc = Add(Child(bottom.gameObject, nav[0]), "ButtonController");
				Set(bc, "goURL", nav[1]);
				Set(bc, "location", bottom);
				Button(bc.gameObject, bc, "OnIconClick");
			}
		SortFilterPages(frame);
	}

	// The sort and filter pages the lists open over themselves. Sort: a button a key in each
	// list's set (its name is the key), a tap hands the button to SelectSortKey. Filter: the
	// rarity buttons and each mode's type buttons (a tap hands the button's FilterBtnValue to the
	// page), each in its section's scroll view, the level and not-owned switches, the close button.
	static void SortFilterPages(GameObject frame)
	{
		Component sorting = Page(frame, "/sortingpage/");
		Component filter = Page(frame, "/filterpage/");
		if (sorting == null || filter == null) return;
		MethodInfo select = sorting.GetType().GetMethod("SelectSortKey");
		foreach (string[] set in new[] {
			new[] { "ForUnits", "UnitBtnList", "ID", "LastLogin", "Seniority", "Level", "Rare", "LimitBreak", "HP", "Attack", "Defence", "MagicPower", "UnitElem", "UnitClass" },
			new[] { "ForSkills", "SkillBtnList", "ID", "Seniority", "NumPossessed", "Level", "SkillType" },
			new[] { "ForWeapons", "WeaponBtnList", "Seniority", "ID", "Level", "Rare", "WeaponType" },
			new[] { "ForGuilds", "GuildBtnList", "GuildMember", "GuildRanking", "GuildLevel", "GuildCreateTime" } })
		{
			List<UIButton> buttons = new List<UIButton>();
			for (int i = 2; i < set.Length; i++)
			{
				GameObject go = Child(Field(sorting, set[0]), set[i]);
				Child(go, "Label").AddComponent<UILabel>().text = Caption.Get(set[i]);
				Child(go, "Background").AddComponent<UISprite>();
				UIButton button = go.AddComponent<UIButton>();
				button.onClick.Add(new EventDelegate(() => select.Invoke(sorting, new object[] { button })));
				buttons.Add(button);
			}
			Set(sorting, set[1], buttons);
		}
		// The list that opens the page is its parent (Setup).
		AfterFill.Add(frame, () => Clear(sorting, new[] { "Parent" }));

		List<UIButton> rares = new List<UIButton>();
		for (int rare = 1; rare <= 5; rare++) rares.Add(FilterButton(filter, filter.gameObject, "Rare" + rare, "rare", rare, "OnClickRareButton"));
		Set(filter, "rareButtons", rares);
		foreach (string[] mode in new[] {
			new[] { "forSkillType", "forSkillGrid", "skillTypeButtons", "skillType", "notShowLvSkillButton", "notShowNotHaveButton" },
			new[] { "forUnitElement", "forUnitGrid", "unitElementButtons", "elementType", "notShowLvUnitButton" },
			new[] { "forWeaponType", "forWeaponGrid", "weaponTypeButtons", "weaponType", "notShowLvWeaponButton" } })
		{
			GameObject section = Field(filter, mode[0]);
			GameObject view = Child(section, "ScrollView");
			if (view.GetComponent<UIScrollView>() == null) view.AddComponent<UIScrollView>();
			Field(filter, mode[1]).transform.SetParent(view.transform, false);
			// The types a mode offers: the skill types from 0, the elements and weapon types above 0.
			Type type = Find("FilterBtnValue").GetField(mode[3]).FieldType;
			List<UIButton> buttons = new List<UIButton>();
			foreach (object value in Enum.GetValues(type))
				if ((int)value > 0 || ((int)value == 0 && mode[3] == "skillType"))
					buttons.Add(FilterButton(filter, Field(filter, mode[1]), value.ToString(), mode[3], value, "OnClickValueButton"));
			Set(filter, mode[2], buttons);
			for (int i = 4; i < mode.Length; i++)
			{
				GameObject go = Field(filter, mode[i]);
				go.transform.SetParent(section.transform, false);
				Child(go, "Background").AddComponent<UISprite>();
				Button(go, filter, mode[i] == "notShowNotHaveButton" ? "OnClickNotShowNotHaveButton" : "OnClickNotShowLvButton");
			}
		}
		Button(Child(filter.gameObject, "CloseButton"), filter, "OnClickClose");
	}

	/// <summary>A filter button under parent: its sprite, its FilterBtnValue (field = value), a tap calling the filter's method with it.</summary>
	static UIButton FilterButton(Component filter, GameObject parent, string name, string field, object value, string method)
	{
		GameObject go = Child(parent, name);
		Child(go, "Background").AddComponent<UISprite>();
		Component fb = Add(go, "FilterBtnValue");
		Set(fb, field, value);
		go.AddComponent<CardClick>().Set(filter, method, fb);
		return go.AddComponent<UIButton>();
	}

	// The gacha, the shop (a tab page over five purchase pages sharing the right-hand shop panel)
	// and the club: their list cards, the buttons their pages held, and the bottom-bar and home
	// buttons that open them.
	static void ShopPages(GameObject frame)
	{
		Component right = Page(frame, "/switchcontentpage/");
		Component shopTabs = Page(frame, "/shoppage/");
		if (right == null || shopTabs == null) return;
		// The right-hand page's portrait, and its shop panel shown at "/switchcontentpage/shop/".
		GameObject status = Field(right, "StatusBase");
		if (Of(status, "Portraits") == null) EngineHost.FillReferences(Add(status, "Portraits").gameObject);
		GameObject panel = Child(right.gameObject, "ShopContent");
		Component content = Add(panel, "ShopContent");
		EngineHost.FillReferences(panel);
		foreach (string[] card in new[] { new[] { "UnitCardPrefab", "UnitsCard" }, new[] { "SkillCardPrefab", "StuffsCard" }, new[] { "ItemCardPrefab", "ItemCard" }, new[] { "WeaponPrefab", "WeaponsCard" } })
			if (Of(Field(content, card[0]), card[1]) == null) EngineHost.FillReferences(Add(Field(content, card[0]), card[1]).gameObject);
		Button(Child(panel, "AmountUpButton"), content, "AmountUp");
		Button(Child(panel, "AmountDownButton"), content, "AmountDown");
		Button(Field(content, "purchaseButton"), content, "CommitPurchse");
		panel.SetActive(false);
		List<string> urls = new List<string>((string[])Get(right, "targetURL") ?? new string[0]);
		List<GameObject> contents = new List<GameObject>((GameObject[])Get(right, "targetContent") ?? new GameObject[0]);
		urls.Add("/shop/");
		contents.Add(panel);
		Set(right, "targetURL", urls.ToArray());
		Set(right, "targetContent", contents.ToArray());

		string[] tabs = { "/purchaseitempage/", "/purchaseskillpage/", "/karmapurchasepage/", "/purchasegempage/", "/purchasetradeitempage/" };
		string[] tabButtons = { "ItemTab", "SkillTab", "KarmaTab", "GemTab", "TradeTab" };
		string[] openTabs = { "openTabA", "openTabB", "openTabC", "openTabD", "openTabE" };
		Type pageType = Find("UIFramePage");
		IList all = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(pageType));
		UIButton[] buttons = new UIButton[tabs.Length];
		for (int i = 0; i < tabs.Length; i++)
		{
			Component page = Page(frame, tabs[i]);
			all.Add(page);
			Button(Child(shopTabs.gameObject, tabButtons[i]), shopTabs, openTabs[i]);
			buttons[i] = Child(shopTabs.gameObject, tabButtons[i]).GetComponent<UIButton>();
			if (page == null) continue;
			// Where the page stands: the shop (GoHomePage closes it through this).
			Set(page, "positionURL", "/shoppage/");
			SetRef(page, "RightPage", right);
			SetRef(page, "RootTabPage", shopTabs);
			AfterFill.Add(frame, () => CardTemplates(page, frame));
			foreach (string[] card in new[] { new[] { "CardPrefab", "UnitsCard" }, new[] { "ItemPrefab", "ItemCard" }, new[] { "SkillPrefab", "StuffsCard" }, new[] { "WeaponPrefab", "WeaponsCard" }, new[] { "PurchaseContent", "PurchaseItemCard" } })
				Template(page, card[0], card[1]).gameObject.AddComponent<SelectClick>().Set(page, "SelectCard");
			Component gem = Template(page, "GemCardPrefab", "PurchaseGemCard");
			Button(Child(gem.gameObject, "BuyButton"), gem, "PurchaseGem");
			Button(Child(gem.gameObject, "GiftBoxButton"), gem, "ShowGiftBoxContent");
			Component zone = Template(page, "PurchaseMainZoneCard", "PurchaseZoneCard");
			Button(zone.gameObject, zone, "EnterSection");
			GameObject giftLabel = Field(page, "GiftBoxContentLabel");
			if (giftLabel.GetComponent<UILabel>() == null) giftLabel.AddComponent<UILabel>();
			Child(giftLabel, "State Label").AddComponent<UILabel>();
			Button(Child(Field(page, "GiftBoxContentPage"), "CloseButton"), page, "CloseGiftBoxContent");
			foreach (string f in new[] { "CardPrefab", "ItemPrefab", "SkillPrefab", "WeaponPrefab", "PurchaseContent", "GemCardPrefab", "PurchaseMainZoneCard", "GiftBoxContentLabel" })
				Field(page, f).SetActive(false);
			Field(page, "GiftBoxContentPage").SetActive(false);
		}
		Set(shopTabs, "AllTabs", all);
		// No tab is open until the page opens one.
		EmptyFields noTab = shopTabs.gameObject.AddComponent<EmptyFields>();
		noTab.target = shopTabs;
		noTab.fields = new[] { "ActiveTab" };
		Set(shopTabs, "Button", buttons);
		Component karma = Page(frame, "/karmapurchasepage/");
		if (karma != null)
		{
			Button(Child(karma.gameObject, "UnitTab"), karma, "selectTabUnit");
			Button(Child(karma.gameObject, "SkillTab"), karma, "selectTabSKill");
			Button(Child(karma.gameObject, "ItemTab"), karma, "selectTabItem");
		}
		Component trade = Page(frame, "/purchasetradeitempage/");
		if (trade != null)
		{
			Button(Child(Field(trade, "ActivityContent"), "BackButton"), trade, "BackToActivityZone");
			SetRef(content, "purchaseThingsPage", trade);
		}

		Component gacha = Page(frame, "/gachacontentpage/");
		if (gacha != null)
		{
			SetRef(gacha, "RightPage", right);
			// The wheel's model is loaded at run time (ModelViewer.Setup); empty in the scene.
			Component viewer = Get(Get(gacha, "gachaShowWheel") as Component, "ModelFrame") as Component;
			if (viewer != null)
			{
				EmptyFields empty = viewer.gameObject.AddComponent<EmptyFields>();
				empty.target = viewer;
				empty.fields = new[] { "charModel" };
			}
			Component card = Template(gacha, "GachaCardPrefab", "GachaCard");
			Button(Child(card.gameObject, "BuyButton"), card, "BuyLottery");
			card.gameObject.SetActive(false);
		}
		Component result = Page(frame, "/gacharesultpage/");
		if (result != null)
		{
			Template(result, "resultObject", "GachaResultCard").gameObject.SetActive(false);
			Button(Child(result.gameObject, "CloseButton"), result, "ClosePage");
		}

		Component club = Page(frame, "/clubpage/");
		if (club != null)
		{
			Button(Field(club, "receiveBtn"), club, "ReceiveService");
			Button(Field(club, "AddServiceBtn"), club, "AddService");
			Button(Child(club.gameObject, "InfoButton"), club, "WatchInfos");
			Button(Child(club.gameObject, "CloseButton"), club, "ClosePage");
		}

		Component bottom = Page(frame, "/bottomicon/");
		Component home = Page(frame, "/homepage/");
		foreach (object[] nav in new[] { new object[] { bottom, "GachaButton", "/gachacontentpage/" }, new object[] { bottom, "ShopButton", "/shoppage/" }, new object[] { home, "ClubButton", "/clubpage/" } })
		{
			Component from = (Component)nav[0];
			if (from == null) continue;
			GameObject go = (string)nav[1] == "ClubButton" ? Field(from, "ClubButton") : Child(from.gameObject, (string)nav[1]);
			Component bc = Add(go, "ButtonController");
			Set(bc, "goURL", nav[2]);
			Set(bc, "location", home);
			Button(go, bc, "OnIconClick");
		}
	}

	// The unit pages: bottom-bar buttons for the unit and friend limits' purchases
	// (BaseLobbyMode.BuyUnitCap, buyFriendCap) and the team pages.
	static void UnitPages(GameObject root, GameObject frame)
	{
		Component lobby = Of(root, "BaseLobbyMode");
		Component bottom = Page(frame, "/bottomicon/");
		if (bottom == null) return;
		Button(Child(bottom.gameObject, "UnitCapButton"), lobby, "BuyUnitCap");
		// The friend limit's purchase straight from the bar (the friends page has its own, which asks first).
		Listener(Child(bottom.gameObject, "FriendCapButton"), lobby, "buyFriendCap");
		foreach (string[] nav in new[] { new[] { "TeamButton", "/editteampage/" }, new[] { "KnightTeamButton", "/editknightteampage/" } })
		{
			Component bc = Add(Child(bottom.gameObject, nav[0]), "ButtonController");
			Set(bc, "goURL", nav[1]);
			Set(bc, "location", Page(frame, "/homepage/"));
			Button(bc.gameObject, bc, "OnIconClick");
		}
		UnitListPages(root, frame);
		TeamPages(frame);
	}

	// The team pages (normal, and the guild's GvE and GvG teams, which its mode button switches
	// between): the right-hand portrait at "/switchcontentpage/team/"; the guild team's member
	// list, a page of its own.
	static void TeamPages(GameObject frame)
	{
		Component right = Page(frame, "/switchcontentpage/");
		if (right == null) return;
		Set(right, "targetURL", new List<string>((string[])Get(right, "targetURL") ?? new string[0]) { "/team/" }.ToArray());
		Set(right, "targetContent", new List<GameObject>((GameObject[])Get(right, "targetContent") ?? new GameObject[0]) { null }.ToArray());
		TeamPage(frame, right, "/editteampage/", "/changeteammatepage/", "switchKnightTeam");
		GameObject go = Child(frame, "changeknightteammatepage");
		Component knightList = Add(go, "SelectKnightListPage");
		if (knightList == null) return;
		Set(knightList, "URL", "/changeknightteammatepage/");
		go.AddComponent<UIPanel>();
		((IList)Get(Of(frame, "UIFrameManager"), "Pages")).Add(knightList);
		EngineHost.FillReferences(go);
		go.SetActive(false);
		Component knight = TeamPage(frame, right, "/editknightteampage/", "/changeknightteammatepage/", "switchTeam");
		if (knight != null) Button(Child(knight.gameObject, "ChangeModeButton"), knight, "ClickChangeMode");
	}

	// A team page: its team strip (a card a slot: a tap picks the slot and opens the member list),
	// a tab a team (Tab_N), its back button; the member list (a tap puts the unit in the slot, the
	// remove button empties it, both go back).
	static Component TeamPage(GameObject frame, Component right, string url, string listUrl, string otherStrip)
	{
		Component edit = Page(frame, url);
		Component list = UnitList(frame, listUrl, false, url);
		if (edit == null || list == null) return null;
		// A scene's string fields are never null (a long press on a card reads the page's position).
		Set(edit, "positionURL", "");
		Button(Field(list, "UnitRemoveButton"), list, "RemoveFromTeam");
		SetRef(edit, "UnitListPage", list);
		SetRef(edit, "RightPage", right);
		Component strip = Get(edit, "Teammates") as Component;
		Set(strip, "parent", edit.gameObject);
		GameObject grid = Field(strip, "GridUI");
		Array cards = Array.CreateInstance(Find("UnitsCard"), 4);
		for (int i = 0; i < cards.Length; i++)
		{
			GameObject go = Child(grid, "Teammate" + i);
			Component card = Add(go, "UnitsCard");
			EngineHost.FillReferences(go);
			Stars(card);
			SetRef(card, "parent", edit);
			go.AddComponent<CardClick>().Set(edit, "SelectTeammate", card);
			Nav(go, edit, listUrl);
			cards.SetValue(card, i);
		}
		Set(strip, "card", cards);
		Component tabs = TeamTabs(edit, strip.GetType().Name == "ShareTeamListPage" ? "switchTeam" : "switchKnightTeam", strip);
		Nav(Child(edit.gameObject, "BackButton"), edit, "/homepage/");
		AfterFill.Add(frame, () => { Clear(tabs, new[] { otherStrip }); RealPages(edit, frame); });
		return edit;
	}

	/// <summary>
	/// Page-typed fields under page that hold a blank placeholder (a placeholder page has no URL):
	/// pointed at page when the type fits, else at the frame's first page of that type, else left
	/// empty (emptied again when the object wakes, see EmptyFields); star rows filled.
	/// </summary>
	static void RealPages(Component page, GameObject frame)
	{
		Type pageType = Find("UIFramePage");
		foreach (MonoBehaviour mb in page.GetComponentsInChildren<MonoBehaviour>(true))
		{
			if (mb == null) continue;
			// A card's star row, one level deeper than the placeholders reach.
			if (mb.GetType().Name == "UIStarCount") EngineHost.FillReferences(mb.gameObject);
			List<string> empty = new List<string>();
			for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(Fields | BindingFlags.DeclaredOnly))
				{
					Component held = pageType.IsAssignableFrom(f.FieldType) ? f.GetValue(mb) as Component : null;
					if (!Placeholder(mb, f.Name, held) || Get(held, "URL") != null) continue;
					UnityEngine.Object.DestroyImmediate(held.gameObject);
					Component real = f.FieldType.IsInstanceOfType(page) ? page : null;
					if (real == null)
						foreach (Transform p in frame.transform)
							if (real == null && p.gameObject != held.gameObject) real = p.GetComponent(f.FieldType);
					f.SetValue(mb, real);
					if (real == null) empty.Add(f.Name);
				}
			if (empty.Count == 0) continue;
			EmptyFields e = mb.gameObject.AddComponent<EmptyFields>();
			e.target = mb;
			e.fields = empty.ToArray();
		}
	}

	/// <summary>
	/// A page's card templates as their prefabs held them, once the scene load's placeholders are in:
	/// a skill card points at no placeholder equip page or detail panel (the equip page sets them on its
	/// own cards), a card holds no copy of its own kind (its info card is another object), the pages the
	/// cards point at are the real ones (RealPages), and the stars and limit marks have their objects.
	/// </summary>
	static void CardTemplates(Component page, GameObject frame)
	{
		foreach (MonoBehaviour mb in page.GetComponentsInChildren<MonoBehaviour>(true))
		{
			if (!mb) continue;
			// A skill card's placeholder pages (one that holds the real page keeps it).
			if (mb.GetType().Name == "StuffsCard")
				foreach (string name in new[] { "equipSkillPage", "skillDetailPanel" })
					if (Placeholder(mb, name, Get(mb, name))) Clear(mb, new[] { name });
			if (mb.GetType().Name == "UILimitCount") EngineHost.FillReferences(mb.gameObject);
			foreach (FieldInfo f in mb.GetType().GetFields(Fields))
			{
				if (f.FieldType == mb.GetType() && Placeholder(mb, f.Name, f.GetValue(mb))) Clear(mb, new[] { f.Name });
			}
		}
		RealPages(page, frame);
	}

	/// <summary>Whether held is the blank object the scene load put under holder for its field (named after it).</summary>
	static bool Placeholder(Component holder, string field, object held)
	{
		return held is Component c && c != null && c.gameObject.name == field && c.transform.parent == holder.transform;
	}

	/// <summary>The unit card the list pages instantiate (UI/Prefab/NewUI/UnitCard): its references, and a tap calls its onClick.</summary>
	static void UnitCardPrefab(Component page, GameObject frame)
	{
		GameObject prefab = Resources.Load("UI/Prefab/NewUI/UnitCard") as GameObject;
		if (prefab == null || Find("UnitsCard") == null) return;
		Component card = Of(prefab, "UnitsCard");
		Stars(card);
		RealPages(card, frame);
		// The list sets the page its button stands on (UnitLibraryPage: ButtonController.location); the prefab's names none.
		Clear(Of(prefab, "ButtonController") ?? Add(prefab, "ButtonController"), new[] { "location" });
		// A tap on a copy calls that copy's onClick (the button's target is copied with the card).
		// (GetComponent on a prefab's placeholder adds the component it asks for, so the button is looked at, not for.)
		if (prefab.GetComponent<UIButton>().onClick.Count == 0) Button(prefab, card, "onClick");
	}

	/// <summary>A unit list page: its card template (pointing back at the page), right-hand page, back button and grid.</summary>
	static Component UnitList(GameObject frame, string url, bool multiple, string back)
	{
		Component list = Page(frame, url);
		if (list == null) return null;
		Set(list, "multipleChecked", multiple);
		// A scene's string fields are never null (a long press on a card reads the page's position).
		if (Get(list, "positionURL") == null) Set(list, "positionURL", "");
		SetRef(list, "RightPage", Page(frame, "/switchcontentpage/"));
		Component card = Template(list, "CardPrefab", "UnitsCard");
		Stars(card);
		card.gameObject.SetActive(false);
		Component backButton = Nav(Child(list.gameObject, "BackButton"), list, back);
		SetRef(list, "backButton", backButton);
		Set(Get(list, "cardBehavior") as Component, "goURL", "/unitdetailpage/");
		// The pages' mode is the address's last part (UISortingPage/UIFilterPage.OnOpen); they open over the list.
		Set(Get(list, "sortBtn") as Component, "goURL", "/sortingpage/units");
		Set(Get(list, "filterBtn") as Component, "goURL", "/filterpage/unit");
		Button(Child(list.gameObject, "SortButton"), list, "Sorting");
		Button(Child(list.gameObject, "FilterButton"), list, "OpenFilterPage");
		SetRef(list, "fbState", null);
		FilterState(list);
		SortFilterStay(list, frame);
		AfterFill.Add(frame, () => RealPages(list, frame));
		return list;
	}

	// The unit list pages: dismiss and lock (several cards chosen, then one button), the limit
	// break's and the exp book's target lists, the team member list; the exp book and skill
	// upgrade pages (a card per book, its amount buttons, the commit); bottom-bar buttons for the
	// dismiss and lock lists.
	static void UnitListPages(GameObject root, GameObject frame)
	{
		Component dismiss = UnitList(frame, "/dismissunitpage/", true, "/homepage/");
		if (dismiss != null) UnitCardPrefab(dismiss, frame);
		if (dismiss != null)
		{
			Button(Child(dismiss.gameObject, "DismissButton"), dismiss, "DismissAll");
		}
		Component locked = UnitList(frame, "/lockedunitspage/", true, "/homepage/");
		if (locked != null)
		{
			Button(Child(locked.gameObject, "LockButton"), locked, "LockedAll");
			Button(Child(locked.gameObject, "UnlockButton"), locked, "UnlockedAll");
		}
		Component key = UnitList(frame, "/usekeypage/", false, "/backpackpage/backpackitempage");
		if (key != null)
		{
			Button(Child(key.gameObject, "BreakLimitButton"), key, "BreakUnitLimit");
			// The row of keys above the list (ShowItemList).
			Template(key, "itemCardPrefab", "ItemCard").gameObject.SetActive(false);
		}
		UnitList(frame, "/useexpbookpage/", false, "/backpackpage/backpackitempage");

		foreach (string url in new[] { "/expbookupgradepage/", "/unitupgradepage/", "/skillupgradepage/" })
		{
			Component up = Page(frame, url);
			if (up == null) continue;
			if (url != "/unitupgradepage/")
			{
				AfterFill.Add(frame, () => Clear(up, new[] { "backStatus", "Root" }));
			}
			else SetRef(up, "Root", Page(frame, "/unitdetailpage/"));
			Component card = Template(up, "MaterialCardPrefab", "UpgradeCard");
			Button(Child(card.gameObject, "AmountUpButton"), card, "AmountUp");
			Button(Child(card.gameObject, "AmountDownButton"), card, "AmountDown");
			card.gameObject.SetActive(false);
			Button(Field(up, "UseUpgradeBtn"), up, "CommitUpgrade");
			SetRef(up, "BackBtn", Nav(Child(up.gameObject, "BackButton"), up, url == "/skillupgradepage/" ? "/backpackpage/backpackskillpage" : "/backpackpage/backpackitempage"));
			AfterFill.Add(frame, () => RealPages(up, frame));
		}

		EquipSkillPages(frame);
		UnitDetailPages(root, frame);

		Component bottom = Page(frame, "/bottomicon/");
		if (bottom != null)
			foreach (string[] nav in new[] { new[] { "DismissUnitButton", "/dismissunitpage/" }, new[] { "LockUnitButton", "/lockedunitspage/" } })
				Nav(Child(bottom.gameObject, nav[0]), Page(frame, "/homepage/"), nav[1]);
	}

	// The unit library (a bottom-bar button; a card tap opens the unit's detail page) and the
	// promotion page the detail page's promotion button opens in it (a page of its own inside the
	// detail page, in place of the detail's unit card: closing the detail page closes it too).
	static void UnitDetailPages(GameObject root, GameObject frame)
	{
		Component detail = Page(frame, "/unitdetailpage/");
		Component library = Page(frame, "/unitlibrarypage/");
		if (detail == null || library == null) return;
		// A scene's string fields are never null (the detail page reads its sub-page before it first opens).
		Set(detail, "activeURL", "");
		WeaponModelViewer(detail, "modelViewerPrefab");
		AfterFill.Add(frame, () => Clear(Of(Field(detail, "modelViewerPrefab"), "ModelViewer"), new[] { "charModel" }));
		// The detail page's own tab pages (OnOpen opens one) hold no tabs here; they are not the frame's pages.
		AfterFill.Add(frame, () =>
		{
			foreach (string f in new[] { "libTabPage", "teamTabpage" })
			{
				Clear(Get(detail, f) as Component, new[] { "ActiveTab" });
				Set(Get(detail, f) as Component, "URL", "");
				((Component)Get(detail, f)).gameObject.AddComponent<UIPanel>();
			}
			// Shown by the page when wanted: the team view's default state, the detail stats.
			Field(detail, "defaultState").SetActive(false);
			Field(detail, "SSPanel").SetActive(false);
		});
		// The limit stories (one card a limit) and the branch stories (one card, cloned for more).
		GameObject limits = Field(detail, "LimitStoryGrid");
		GameObject[] stories = new GameObject[6];
		for (int i = 0; i < stories.Length; i++) stories[i] = Child(limits, "LimitStory" + i);
		Set(detail, "LimitStoryCard", stories);
		GameObject branch = Child(Field(detail, "BranchStoryGrid"), "BranchStory");
		Set(detail, "BranchStoryCards", new List<GameObject> { branch });
		Set(detail, "BranchStoryNameLabels", new List<UILabel> { Child(branch, "Label").AddComponent<UILabel>() });
		StatRows(detail);
		SetRef(library, "RightPage", Page(frame, "/switchcontentpage/"));
		Template(library, "ucPrefab", "UnitsCard").gameObject.SetActive(false);
		// The detail page's library view (OnOpen: sub-page "forlibrary") and the sort page's library keys.
		Set(Get(library, "cardBehavior") as Component, "goURL", "/unitdetailpage/forlibrary");
		Set(Get(library, "sortBtn") as Component, "goURL", "/sortingpage/library");
		Button(Child(library.gameObject, "SortButton"), library, "CycleSortingKey");
		SortFilterStay(library, frame);
		// The detail page's buttons: browse the library, the passive skill's and the class's info
		// (a tap on the panel closes it), the detail stats, the voice, the model, the weapon's info.
		Button(Field(detail, "NextBtn"), detail, "GoToNext");
		Button(Field(detail, "PrevBtn"), detail, "GoToPrevious");
		Button(Child(detail.gameObject, "PSkillButton"), detail, "OpenPSkillInfo");
		Button(Field(detail, "PSkillObj"), detail, "ClosePSkillInfo");
		Button(Child(detail.gameObject, "ClassButton"), detail, "OpenClassInfo");
		Button(Field(detail, "ClassInfoLabel"), detail, "CloseClassInfo");
		Button(Field(detail, "SSDetailButton"), detail, "OpenDetailInfo");
		Button(Field(detail, "SSPanel"), detail, "CloseDetailInfo");
		Button(Child(detail.gameObject, "VoiceButton"), detail, "playUnitCV");
		Button(Child(detail.gameObject, "SwitchModelButton"), detail, "ToggleShowModelImg");
		Button(Child(Field(detail, "WeaponViewGameObject"), "WeaponInfoButton"), detail, "OpenWeaponDetailInfo");
		// A unit's dismiss (then back to the team page, BackTeamButton) and lock (on the team view only).
		Button(Field(detail, "DismissBtn"), detail, "Dismiss");
		Button(Field(detail, "LockBtnGO"), detail, "LockThisUnit");
		Set(Get(detail, "BackTeamButton") as Component, "goURL", "/editteampage/");
		// The library lists units (the skill library is another copy of the page, with a skill card).
		AfterFill.Add(frame, () => { Clear(library, new[] { "scPrefab", "TabSwitcher" }); RealPages(library, frame); });
		Component bottom = Page(frame, "/bottomicon/");
		if (bottom != null) Nav(Child(bottom.gameObject, "LibraryButton"), Page(frame, "/homepage/"), "/unitlibrarypage/");

		GameObject go = Child(detail.gameObject, "transferpage");
		Component transfer = Add(go, "TransferPage");
		if (transfer == null) return;
		Set(transfer, "URL", "/transferpage/");
		go.AddComponent<UIPanel>();
		((IList)Get(Of(frame, "UIFrameManager"), "Pages")).Add(transfer);
		EngineHost.FillReferences(go);
		SetRef(transfer, "Root", detail);
		SetRef(transfer, "backStatus", Get(detail, "unit") as Component);
		Stars(Get(transfer, "BeforeUnitsCard") as Component);
		Stars(Get(transfer, "AfterUnitsCard") as Component);
		Component card = Template(transfer, "PromoteCardPrefab", "PromotionCard");
		Template(card, "itemCard", "ItemCard");
		card.gameObject.SetActive(false);
		Button(Field(transfer, "CommitButton"), transfer, "ClickPromotion");
		// Back closes the promotion page only (ButtonController.CloseSelf); the promotion button
		// opens it in the detail page, which stays (the button names no page to close).
		GameObject back = Child(go, "BackButton");
		Component closer = Of(back, "ButtonController") ?? Add(back, "ButtonController");
		SetRef(closer, "location", transfer);
		Button(back, closer, "CloseSelf");
		UIButton promote = Get(detail, "PromotionBtn") as UIButton;
		if (promote != null)
		{
			Component open = Nav(promote.gameObject, null, "/transferpage/");
			AfterFill.Add(frame, () => Clear(open, new[] { "location" }));
		}
		Component backLibrary = Get(detail, "BackLibraryButton") as Component;
		if (backLibrary != null) Nav(backLibrary.gameObject, detail, "/unitlibrarypage/");
		go.SetActive(false);
		AfterFill.Add(frame, () => { RealPages(detail, frame); RealPages(transfer, frame); });
	}

	// The equip-skill page: the unit's three skill slots (a tap picks the slot), the list of units
	// that can take the fixed skill and the list of skills the fixed unit can take (a tap picks
	// the unit or the skill), its back button.
	static void EquipSkillPages(GameObject frame)
	{
		Component equip = Page(frame, "/equipskillpage/");
		if (equip == null) return;
		Type cardType = Find("StuffsCard");
		IList slots = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(cardType));
		string[] select = { "SelectSlotOne", "SelectSlotTwo", "SelectSlotThree" };
		for (int i = 0; i < 3; i++)
		{
			GameObject slot = Child(equip.gameObject, "Slot" + i);
			Component card = Of(slot, "StuffsCard") ?? Add(slot, "StuffsCard");
			EngineHost.FillReferences(slot);
			// The cooldown label sits in its own frame (the card hides and shows the label's parent).
			Component cd = Get(card, "CDTime") as Component;
			if (cd != null && cd.transform.parent == slot.transform) cd.transform.SetParent(Child(slot, "CDFrame").transform, false);
			Set(card, "isSlot", true);
			Button(slot, equip, select[i]);
			slots.Add(card);
		}
		Set(equip, "skillCards", slots);
		Component unit = Template(equip, "unitCardPrefab", "UnitsCard");
		Stars(unit);
		unit.gameObject.AddComponent<CardClick>().Set(equip, "ChangeUnit", unit);
		unit.gameObject.SetActive(false);
		Component skill = Template(equip, "skillCardPrefab", "StuffsCard");
		Stars(skill);
		skill.gameObject.AddComponent<CardClick>().Set(equip, "ChangeSkill", skill);
		skill.gameObject.SetActive(false);
		Button(Field(equip, "backButton"), equip, "GoBackUnitDetail");
		SetRef(equip, "fbState", null);
		FilterState(equip);
		AfterFill.Add(frame, () => RealPages(equip, frame));
	}

	// The social pages: the SNS tab page (chat room, friends, friend requests, search) opened from
	// the bottom bar; each list's card template, the card's own buttons (with the card, as the
	// scene sent them), the right-hand friend card at "/switchcontentpage/sns/", and the pages'
	// buttons.
	static void SocialPages(GameObject root, GameObject frame)
	{
		Component sns = Page(frame, "/snspage/");
		Component chat = Page(frame, "/chatroompage/");
		Component friends = Page(frame, "/managefriendspage/");
		Component requests = Page(frame, "/friendrequestspage/");
		Component search = Page(frame, "/searchfriendspage/");
		Component right = Page(frame, "/switchcontentpage/");
		if (sns == null || chat == null || friends == null || requests == null || search == null || right == null) return;
		Component[] tabs = { chat, friends, requests, search };
		string[] tabButtons = { "ChatTab", "FriendsTab", "RequestsTab", "SearchTab" };
		string[] openTabs = { "openTabA", "openTabB", "openTabC", "openTabD" };
		IList all = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("UIFramePage")));
		UIButton[] buttons = new UIButton[tabs.Length];
		for (int i = 0; i < tabs.Length; i++)
		{
			all.Add(tabs[i]);
			// Where the page stands: the SNS page.
			Set(tabs[i], "positionURL", "/snspage/");
			Button(Child(sns.gameObject, tabButtons[i]), sns, openTabs[i]);
			buttons[i] = Child(sns.gameObject, tabButtons[i]).GetComponent<UIButton>();
		}
		Set(sns, "AllTabs", all);
		Set(sns, "Button", buttons);
		EmptyFields noTab = sns.gameObject.AddComponent<EmptyFields>();
		noTab.target = sns;
		noTab.fields = new[] { "ActiveTab" };
		Back(sns, Child(sns.gameObject, "CloseButton"));

		// The right-hand page shows the selected friend's card.
		GameObject content = Child(right.gameObject, "SnsContent");
		Component shown = Of(content, "FriendCard") ?? Add(content, "FriendCard");
		EngineHost.FillReferences(content);
		FillCard(shown, right);
		EmptyFields shownButtons = content.AddComponent<EmptyFields>();
		shownButtons.target = shown;
		shownButtons.fields = new[] { "ChannelBtn", "DeleteBtn", "AcceptBtn", "RejectBtn" };
		content.SetActive(false);
		List<string> urls = new List<string>((string[])Get(right, "targetURL") ?? new string[0]);
		List<GameObject> contents = new List<GameObject>((GameObject[])Get(right, "targetContent") ?? new GameObject[0]);
		urls.Add("/sns/");
		contents.Add(content);
		Set(right, "targetURL", urls.ToArray());
		Set(right, "targetContent", contents.ToArray());

		// Chat room: its tab page, the message field, its buttons, a card's click asks for friendship.
		SetRef(chat, "tab", sns);
		UIInput input = Get(chat, "InputBox") as UIInput;
		if (input != null)
		{
			if (input.label == null) input.label = Child(input.gameObject, "Label").AddComponent<UILabel>();
			input.characterLimit = 50;
		}
		Button(Child(chat.gameObject, "SendButton"), chat, "SendMsg");
		Button(Child(chat.gameObject, "ChangeRoomButton"), chat, "AskChangeRoom");
		Button(Child(chat.gameObject, "RefreshButton"), chat, "UpdateRoom");
		foreach (string f in new[] { "ChatCardPrefab", "ChatMyCard" })
		{
			Component card = SocialCard(chat, f);
			card.gameObject.AddComponent<SelectClick>().Set(chat, "MakeFriend");
		}

		// Friends and requests: one page class at two addresses; the card's buttons act on the card.
		foreach (Component page in new[] { friends, requests })
		{
			SetRef(page, "RightPage", right);
			SetRef(page, "chatRoom", chat);
			// The selected card is set at run time (SelectCard); empty in the scene.
			EmptyFields noCard = page.gameObject.AddComponent<EmptyFields>();
			noCard.target = page;
			noCard.fields = new[] { "ActiveFriend" };
			Component switcher = Get(page, "SwitchFirendList") as Component;
			if (switcher != null)
			{
				UISprite[] tabSprites = Row<UISprite>(switcher.gameObject, "Tab_", 3);
				Set(switcher, "TabSprite", tabSprites);
				foreach (UISprite s in tabSprites) s.gameObject.AddComponent<SelectClick>().Set(page, "SetFriendList");
				// The friend list's tabs switch no team (empty in the scene).
				EmptyFields noTeam = switcher.gameObject.AddComponent<EmptyFields>();
				noTeam.target = switcher;
				noTeam.fields = new[] { "switchTeam", "switchKnightTeam" };
			}
			Component sortBtn = Get(page, "sortBtn") as Component;
			Set(sortBtn, "goURL", "/sortingpage/");
			SetRef(sortBtn, "location", page);
			Button(Child(page.gameObject, "SortButton"), page, "Sorting");
			Button(Field(page, "RejectAllBtn"), page, "RejectAll");
			Button(Child(page.gameObject, "BuyFriendCapButton"), page, "BuyFriendCap");
			Component card = Template(page, "FriendCardPrefab", "FriendCard");
			FillCard(card, page);
			card.gameObject.AddComponent<SelectClick>().Set(page, "SelectCard");
			foreach (string[] b in new[] { new[] { "ChannelBtn", "ChatWitchThisGuy" }, new[] { "DeleteBtn", "DeleteFriend" }, new[] { "AcceptBtn", "Accept" }, new[] { "RejectBtn", "Reject" } })
				Field(card, b[0]).AddComponent<CardButton>().Set(page, b[1], card.gameObject);
			card.gameObject.SetActive(false);
		}

		// Search: the field, the search and invite-code buttons; a card's click asks for friendship.
		UIInput searchInput = Get(search, "searchFirendInput") as UIInput;
		if (searchInput != null && searchInput.label == null) searchInput.label = Child(searchInput.gameObject, "Label").AddComponent<UILabel>();
		Button(Child(search.gameObject, "SearchButton"), search, "SearchFriends");
		Button(Child(search.gameObject, "InviteCodeButton"), search, "GetInviteCode");
		Button(Child(search.gameObject, "InviteCodeHintButton"), search, "OpenInviteCodeHint");
		SocialCard(search, "CardPrefab").gameObject.AddComponent<SelectClick>().Set(search, "MakeFriend");

		Component bottom = Page(frame, "/bottomicon/");
		if (bottom != null)
		{
			Component bc = Add(Child(bottom.gameObject, "SNSButton"), "ButtonController");
			Set(bc, "goURL", "/snspage/");
			Set(bc, "location", Page(frame, "/homepage/"));
			Button(bc.gameObject, bc, "OnIconClick");
		}
	}

	/// <summary>A friend card's leader unit, filled a level deeper (its stars, its portrait).</summary>
	static void FillCard(Component card)
	{
		Component leader = Get(card, "LeaderUnit") as Component;
		if (leader == null) return;
		EngineHost.FillReferences(leader.gameObject);
		foreach (string f in new[] { "Rare", "unitSprite" })
		{
			Component c = Get(leader, f) as Component;
			if (c != null) EngineHost.FillReferences(c.gameObject);
		}
	}

	/// <summary>FillCard, the leader unit pointing back at page (as the page's prefab held it).</summary>
	static void FillCard(Component card, Component page)
	{
		FillCard(card);
		Component leader = Get(card, "LeaderUnit") as Component;
		if (leader == null) return;
		SetRef(leader, "parent", page);
		SetRef(Get(leader, "btnController") as Component, "location", page);
	}

	/// <summary>A post or search-result card: a FriendCard without the friend list's buttons (see TemplateWithout).</summary>
	static Component SocialCard(Component page, string field)
	{
		Component card = Template(page, field, "FriendCard");
		FillCard(card, page);
		card.gameObject.AddComponent<TemplateWithout>().Set(card, "ChannelBtn", "DeleteBtn", "AcceptBtn", "RejectBtn");
		return card;
	}

	/// <summary>A component of type on the object an inspector field points at (as the prefab held it), its references filled.</summary>
	static Component Holding(Component c, string field, string type)
	{
		GameObject go = Field(c, field);
		Component held = Of(go, type) ?? Add(go, type);
		EngineHost.FillReferences(go);
		Stars(held);
		return held;
	}

	/// <summary>A card's stars and limit marks (UIStarCount, UILimitCount, below the card): their objects too.</summary>
	static void Stars(Component card)
	{
		Component rare = Get(card, "Rare") as Component;
		if (rare != null) EngineHost.FillReferences(rare.gameObject);
		foreach (MonoBehaviour mb in card.GetComponentsInChildren<MonoBehaviour>(true))
			if (mb.GetType().Name == "UIStarCount" || mb.GetType().Name == "UILimitCount") EngineHost.FillReferences(mb.gameObject);
	}

	// The item pages: the backpack's skill and item tabs with the right-hand backpack panel (use
	// an item, upgrade or equip a skill), the amount buttons of the amount dialog, the spellbook
	// (its slots open a spell's lyrics; harvest, speed up, browse), the gift box (a card's
	// receive and dismiss, receive all / all but units / by category, dismiss all but SR), and a
	// bottom-bar button for each.
	static void ItemPages(GameObject frame)
	{
		Component right = Page(frame, "/switchcontentpage/");
		Component backpack = Page(frame, "/backpackpage/");
		if (right != null && backpack != null)
		{
			SetRef(backpack, "RightPage", right);
			GameObject panel = Child(right.gameObject, "BackpackContent");
			Component content = Add(panel, "BackpackContent");
			EngineHost.FillReferences(panel);
			Clear(Holding(content, "SkillCardPrefab", "StuffsCard"), new[] { "equipSkillPage", "skillDetailPanel" });
			Component shown = Holding(content, "ItemCardPrefab", "ItemCard");
			SetRef(content, "equipSkill", Page(frame, "/equipskillpage/"));
			SetRef(content, "Parent", backpack);
			Switch(Field(content, "UseItemBtn")).AddComponent<CardClick>().Set(content, "UseItem", shown);
			Button(Field(content, "EquipSkillBtn"), content, "EquipSkill");
			Button(Child(panel, "UpgradeButton"), content, "UpgradeSkill");
			// The skill upgrade page upgrades the skill shown beside the list.
			Component upgrade = Page(frame, "/skillupgradepage/");
			if (upgrade != null) SetRef(upgrade, "UpgradeSkill", Holding(content, "SkillCardPrefab", "StuffsCard"));
			panel.SetActive(false);
			List<string> urls = new List<string>((string[])Get(right, "targetURL") ?? new string[0]);
			List<GameObject> contents = new List<GameObject>((GameObject[])Get(right, "targetContent") ?? new GameObject[0]);
			urls.Add("/backpack/");
			contents.Add(panel);
			Set(right, "targetURL", urls.ToArray());
			Set(right, "targetContent", contents.ToArray());

			string[] tabs = { "selectTabA", "selectTabB", "selectTabC", "selectTabD", "selectTabE", "selectTabF", "selectTabG" };
			for (int i = 0; i < tabs.Length; i++)
				Button(Child(backpack.gameObject, "SkillTab" + (char)('A' + i)), backpack, tabs[i]);
			Component itemTab = Add(Child(backpack.gameObject, "ItemTab"), "ButtonController");
			Set(itemTab, "goURL", "/backpackpage/backpackitempage");
			Set(itemTab, "location", backpack);
			Button(itemTab.gameObject, itemTab, "OnIconClick");
			// The pages' mode is the address's last part (UISortingPage/UIFilterPage.OnOpen).
			Set(Get(backpack, "sortBtn") as Component, "goURL", "/sortingpage/skills");
			Set(Get(backpack, "filterBtn") as Component, "goURL", "/filterpage/skill");
			Button(Child(backpack.gameObject, "SortButton"), backpack, "Sorting");
			Button(Child(backpack.gameObject, "FilterButton"), backpack, "FilterSkill");
			FilterState(backpack);
			// The sort and filter are the skill lists' (SortSkill, FilterSkill): the item list shows neither.
			backpack.gameObject.AddComponent<HiddenInMode>().Set(backpack, "bagMode", "ITEM", Child(backpack.gameObject, "SortButton"), Child(backpack.gameObject, "FilterButton"), Child(backpack.gameObject, "FilterState"));
			SortFilterStay(backpack, frame);
			foreach (string[] card in new[] { new[] { "scPrefab", "StuffsCard" }, new[] { "icPrefab", "ItemCard" } })
			{
				Component c = Template(backpack, card[0], card[1]);
				Stars(c);
				// A skill card in the backpack is not the equip page's (it sets these when it makes its cards).
				if (card[1] == "StuffsCard") Clear(c, new[] { "equipSkillPage", "skillDetailPanel" });
				c.gameObject.AddComponent<SelectClick>().Set(backpack, "SelectCard");
				c.gameObject.SetActive(false);
			}
			// The tab pages around the backpack are not the items' part (the scene load's placeholders
			// go; after SortFilterStay, which empties the sort and filter buttons' pages first).
			AfterFill.Add(frame, () => { Clear(backpack, new[] { "RootTabPage", "TabSwitcher" }); CardTemplates(backpack, frame); CardTemplates(right, frame); });
		}

		Component amount = Page(frame, "/nummessage/");
		if (amount != null)
		{
			Button(Child(amount.gameObject, "AmountUpButton"), amount, "AmountUp");
			Button(Child(amount.gameObject, "AmountDownButton"), amount, "AmountDown");
		}

		Component spell = Page(frame, "/spellpage/");
		if (spell != null)
		{
			GameObject list = Field(spell, "defaultList");
			UISpellSlotRow(spell, list);
			GameObject info = Field(spell, "infoPage");
			Component spellInfo = Of(info, "UISpellInfo") ?? Add(info, "UISpellInfo");
			EngineHost.FillReferences(info);
			Type lyric = Find("UILyricSlot");
			Array lyrics = Array.CreateInstance(lyric, 3);
			for (int i = 0; i < 3; i++)
			{
				GameObject row = Child(info, "Lyric" + i);
				Component slot = Of(row, "UILyricSlot") ?? Add(row, "UILyricSlot");
				EngineHost.FillReferences(row);
				lyrics.SetValue(slot, i);
			}
			Set(spellInfo, "LyricSlots", lyrics);
			Button(Child(info, "ReceiveButton"), spell, "RecieveCurrent");
			Button(Child(info, "InstantButton"), spell, "InstantRecieve");
			Button(Child(info, "BackButton"), spell, "openDefaultList");
			Button(Child(spell.gameObject, "ReceiveAllButton"), spell, "RecieveAll");
			Button(Child(spell.gameObject, "NextButton"), spell, "GoNext");
			Button(Child(spell.gameObject, "PrevButton"), spell, "GoPrevious");
			Back(spell, Child(spell.gameObject, "CloseButton"));
			info.SetActive(false);
		}

		Component gift = Page(frame, "/giftcontentpage/");
		if (gift != null)
		{
			Component card = Template(gift, "giftCardPrefab", "GiftsCard");
			foreach (string[] shown in new[] { new[] { "UnitPrefab", "UnitsCard" }, new[] { "SkillPrefab", "StuffsCard" }, new[] { "ItemPrefab", "ItemCard" }, new[] { "WeaponPrefab", "WeaponsCard" } })
				Holding(card, shown[0], shown[1]);
			Stars(card);
			Child(card.gameObject, "ReceiveButton").AddComponent<CardClick>().Set(gift, "ReceiveGift", card);
			Field(card, "DismissBtn").AddComponent<CardClick>().Set(gift, "Dismiss", card);
			card.gameObject.SetActive(false);
			Button(Child(gift.gameObject, "ReceiveAllButton"), gift, "ReceiveAllGift");
			Button(Child(gift.gameObject, "ReceiveAllButUnitButton"), gift, "ReceiveAllButUnit");
			Button(Child(gift.gameObject, "CategoryButton"), gift, "OpenCategoryList");
			Button(Child(gift.gameObject, "DismissButSRButton"), gift, "DismissButSRUnit");
			Button(Child(gift.gameObject, "RefreshButton"), gift, "updateAll");
			// The category list's buttons are named by the server's category (the gift type).
			GameObject categories = Field(gift, "CategoryListPage");
			foreach (string category in new[] { "item", "skill", "unit", "weapon", "gold", "gem" })
				Child(categories, category).AddComponent<SelectClick>().Set(gift, "ChoseReceiveCategory");
			Button(Child(categories, "CloseButton"), gift, "CloseCategoryList");
			categories.SetActive(false);
			Back(gift, Child(gift.gameObject, "CloseButton"));
			AfterFill.Add(frame, () => CardTemplates(gift, frame));
		}

		Component bottom = Page(frame, "/bottomicon/");
		if (bottom != null)
			foreach (string[] nav in new[] { new[] { "ItemsButton", "/backpackpage/backpackitempage" }, new[] { "SkillsButton", "/backpackpage/backpackskillpage" }, new[] { "SpellButton", "/spellpage/" }, new[] { "GiftButton", "/giftcontentpage/" } })
			{
				Component bc = Add(Child(bottom.gameObject, nav[0]), "ButtonController");
				Set(bc, "goURL", nav[1]);
				Set(bc, "location", Page(frame, "/homepage/"));
				Button(bc.gameObject, bc, "OnIconClick");
			}
	}

	/// <summary>
	/// Empties the references to pages that the scene filled with a blank placeholder page (one
	/// with no URL, made under the object holding the field): the scene held a page there, or
	/// nothing, and the code sets it when it runs.
	/// </summary>
	static void NoPagePlaceholders(GameObject go)
	{
		Type pageType = Find("UIFramePage");
		foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
			for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(Fields | BindingFlags.DeclaredOnly))
				{
					Component p = pageType.IsAssignableFrom(f.FieldType) ? f.GetValue(mb) as Component : null;
					if (p == null || p.transform.parent != mb.transform || p.gameObject.name != f.Name || Get(p, "URL") != null) continue;
					f.SetValue(mb, null);
					UnityEngine.Object.DestroyImmediate(p.gameObject);
				}
	}

	/// <summary>A page-switching button: closes location (when set) and opens url.</summary>
	static Component Nav(GameObject go, Component location, string url)
	{
		Component bc = Of(go, "ButtonController") ?? Add(go, "ButtonController");
		Set(bc, "goURL", url);
		SetRef(bc, "location", location);
		Button(go, bc, "OnIconClick");
		return bc;
	}

	// The guild pages: the guild frame (/knightspage/: its back button and its tab bar), the page
	// for players without a guild (create one, the guild list, invitations, the search dialog),
	// the emblem picker, the guild's info page, its member, chat and application tabs, its
	// buildings, its dungeon and its arena page; the home page's guild button opens the frame.
	static void GuildPages(GameObject root, GameObject frame)
	{
		Component tab = Page(frame, "/knightspage/");
		if (tab == null) return;
		Component home = Page(frame, "/homepage/");
		if (home != null) Nav(Field(home, "knightsGuildButton"), home, "/knightspage/");
		SetRef(tab, "backButton", Nav(Child(tab.gameObject, "BackButton"), tab, "/homepage/"));
		// No tab is shown until the frame opens one.
		EmptyFields noTab = tab.gameObject.AddComponent<EmptyFields>();
		noTab.target = tab;
		noTab.fields = new[] { "ActiveTab" };
		GameObject bar = Field(tab, "tabBar");
		foreach (string[] t in new[] { new[] { "InfoTab", "/knightsinfo/" }, new[] { "GroupTab", "/knightsgroup/" }, new[] { "BuildTab", "/knightsbuild/" }, new[] { "DungeonTab", "/knightdungeonpage/" }, new[] { "GVGTab", "/knightsgvg/" } })
			Switch(Child(bar, t[0])).AddComponent<GuildTabClick>().Set(tab, t[1]);

		Component free = Page(frame, "/knightsfreemain/");
		Component icon = Page(frame, "/knightsselecticon/");
		Component info = Page(frame, "/knightsinfo/");
		Component list = Page(frame, "/knightslistview/");
		Component invite = Page(frame, "/knightsinviteview/");
		if (info != null)
		{
			Template(info, "achievementPrefab", "KnigthsAchievementObject").gameObject.SetActive(false);
			Button(Field(info, "editButton"), info, "ClickEditNoticeBoard");
			Button(Field(info, "submitButton"), info, "SubmitNoticeBoard");
			UIInput notice = Get(info, "noticeBoardInput") as UIInput;
			if (notice != null && notice.label == null) notice.label = Child(notice.gameObject, "Label").AddComponent<UILabel>();
			// The emblem button goes to the emblem picker (OnChangeIconID clicks it itself).
			Component changeIcon = Get(info, "changeIconButton") as Component;
			Set(changeIcon, "goURL", "/knightsselecticon/");
			SetRef(changeIcon, "location", info);
			Button(Switch(changeIcon.gameObject), info, "OnChangeIconID");
		}
		if (free != null)
		{
			Set(free, "knightsSelectIconURL", "/knightsselecticon/");
			Set(free, "knightsInviteViewURL", "/knightsinviteview/");
			Set(free, "knightsListViewURL", "/knightslistview/");
			Set(free, "knigthsTabURL", "/knightspage/");
			SetRef(free, "selectIconPage", icon);
			GameObject input = Switch(Field(free, "InputBox"));
			UIInput field = input.GetComponent<UIInput>();
			if (field.label == null) field.label = Child(input, "Label").AddComponent<UILabel>();
			// Create: the page checks the name, then its create button's own click opens the emblem picker.
			GameObject create = Switch(Field(free, "createButtonCtrl"));
			Component bc = Of(create, "ButtonController");
			Set(bc, "goURL", "/knightsselecticon/");
			SetRef(bc, "location", free);
			Button(create, free, "CreateKnights");
			Button(Child(free.gameObject, "RequirementButton"), free, "OpenRequirement");
			Field(free, "requirementMsg").SetActive(false);
			GameObject invites = Child(free.gameObject, "InviteListButton");
			Button(invites, free, "OnClickInviteListButton");
			Nav(invites, free, "/knightsinviteview/");
			GameObject guilds = Child(free.gameObject, "ListViewButton");
			Button(guilds, free, "OnClickListViewButton");
			Nav(guilds, free, "/knightslistview/");
		}
		if (icon != null)
		{
			Set(icon, "knightsInfoURL", "/knightsinfo/");
			SetRef(icon, "knightInfoPage", info);
			SetRef(icon, "RootTabPage", tab);
			Component confirm = Get(icon, "confirmBtn") as Component;
			Set(confirm, "goURL", "/knightspage/");
			SetRef(confirm, "location", icon);
			Button(Child(icon.gameObject, "ConfirmButton"), icon, "ClickConfirmButton");
			Template(icon, "ucPrefab", "UnitsCard").gameObject.SetActive(false);
			// The lobby's unit cards the picker borrows (BaseLobbyMode.LoadCards) are made from its card prefab.
			Component lobby = Of(root, "BaseLobbyMode");
			Component lobbyCard = Holding(lobby, "unitscardPrefab", "UnitsCard");
			NoPagePlaceholders(lobbyCard.gameObject);
			lobbyCard.gameObject.SetActive(false);
			GameObject preload = Field(lobby, "PreloadTrans");
			if (preload.GetComponent<UIGrid>() == null) preload.AddComponent<UIGrid>();
			Set(Get(icon, "sortBtn") as Component, "goURL", "/sortingpage/units");
			Button(Child(icon.gameObject, "SortButton"), icon, "CycleSortingKey");
			SortFilterStay(icon, frame);
		}
		// The search dialog (/guildsearch/), one page of the frame that both lists open: the name,
		// the join-method and direction pickers (a choice sets its filter and closes the picker),
		// search (yes) and cancel (no).
		Component search = Page(frame, "/guildsearch/");
		if (search != null)
		{
			Button(Field(search, "YesButton"), search, "OnYesCallback");
			Button(Field(search, "NoButton"), search, "OnNoCallback");
			GameObject okText = Field(search, "OKStrLabel");
			if (Of(okText, "Localizer") == null) Add(okText, "Localizer");
			UIInput searchName = Get(search, "nameInput") as UIInput;
			if (searchName != null && searchName.label == null) searchName.label = Child(searchName.gameObject, "Label").AddComponent<UILabel>();
			foreach (string[] pick in new[] { new[] { "JoinButton", "OpenJoinSelection", "joinSelectionObj", "ChangeJoin", "NoAssign", "JoinMethod_0", "JoinMethod_1" }, new[] { "DirectionButton", "OpenDirectionSelection", "directionSelectionObj", "ChangeDirection", "NoAssign", "Direction_0", "Direction_1", "Direction_2" } })
			{
				GameObject opener = Child(search.gameObject, pick[0]);
				Button(opener, search, pick[1]);
				GameObject choices = Field(search, pick[2]);
				for (int i = 4; i < pick.Length; i++)
				{
					GameObject choice = Switch(Child(choices, pick[i]));
					choice.AddComponent<GuildArgClick>().Set(search, pick[3], pick[i], null);
					choice.AddComponent<GuildShowOnClick>().Set(opener, choices);
				}
				choices.SetActive(false);
			}
		}
		foreach (Component page in new[] { list, invite })
		{
			if (page == null) continue;
			Set(page, "knightsInfoURL", "/knightsinfo/");
			SetRef(page, "knightInfoPage", info);
			// The sort page's guild keys (UISortingPage.OnOpen: the address's last part), over the list.
			Set(Get(page, "sortBtn") as Component, "goURL", "/sortingpage/guilds");
			Button(Child(page.gameObject, "SortButton"), page, "Sorting");
			SortFilterStay(page, frame);
			Button(Child(page.gameObject, "SearchButton"), page, "OpenGuildSearchPage");
			SetRef(page, "guildSearchPage", search);
			bool isList = page == list;
			Component card = Template(page, isList ? "knightInfoPrefab" : "knightInvitePrefab", "KnightsInfoCard");
			Switch(Field(card, "applyButton")).AddComponent<GuildCardClick>().Set(page, isList ? "ApplyJoin" : "AcceptInvite", card);
			if (!isList) Switch(Child(card.gameObject, "DeclineButton")).AddComponent<CardClick>().Set(page, "DeclineInvite", card);
			Child(card.gameObject, "DetailButton").AddComponent<GuildCardClick>().Set(page, "WatchDetail", card);
			card.gameObject.SetActive(false);
			// The caption an empty list shows.
			GameObject empty = Field(page, "emptyLabelObj");
			if (empty.GetComponent<UILabel>() == null) empty.AddComponent<UILabel>();
			Localized(empty, isList ? "KnightsListEmpty" : "KnightsInviteEmpty");
			empty.SetActive(false);
		}
		if (list != null) Button(Child(list.gameObject, "RecommendButton"), list, "Recommend");
		foreach (Component page in new[] { tab, free, icon, info, list, invite })
			if (page != null) NoPagePlaceholders(page.gameObject);
		// The pages the scene load gives the info page (RightPage, its settings button's location)
		// and the picker (RightPage, its selected card's pages) are the real ones.
		AfterFill.Add(frame, () => { if (info != null) RealPages(info, frame); if (icon != null) RealPages(icon, frame); });
		if (invite != null) Button(Child(invite.gameObject, "DeclineAllButton"), invite, "DeclineInviteAll");
	}

	// The info page's edit button shows the submit button in its place (CloseSubmitButton puts
	// them back when editing ends); the submit marks the edit as submitted before sending it.
	static void GuildInfoEditing(GameObject frame)
	{
		Component info = Page(frame, "/knightsinfo/");
		if (info == null) return;
		GameObject edit = Field(info, "editButton");
		GameObject submit = Switch(Field(info, "submitButton"));
		edit.AddComponent<GuildShowOnClick>().Set(submit, edit);
		UIButton b = submit.GetComponent<UIButton>();
		b.onClick.Insert(0, new EventDelegate((MonoBehaviour)info, "isSubmitMsg"));
		Button(submit, info, "SubmitNoticeBoard");
	}

	// The guild's buildings (/knightsbuild/): a card per building (its donate button opens the
	// donation box, or uses a building of type 10, or shows the conditions), its three info lines
	// that the page switches between, the type tabs (the first shows all; the page names the
	// others by type), and the donation box: per material slot its name, count and the max, up and
	// down buttons; use all, reset, cancel and commit.
	static void GuildBuildPages(GameObject frame)
	{
		Component page = Page(frame, "/knightsbuild/");
		if (page == null) return;
		Component card = Template(page, "knightsBuildingPrefab", "KnightsBuildingCard");
		Set(card, "buildingInfoLabel", new List<UILabel>(Row<UILabel>(card.gameObject, "InfoLabel", 3)));
		Switch(Field(card, "donateButton")).AddComponent<CardClick>().Set(page, "OpenHelpGuildBuildPage", card);
		Button(Child(card.gameObject, "InfoButton"), page, "ChangeBuildingInfo");
		card.gameObject.SetActive(false);
		GameObject tabs = Field(page, "tabGrid");
		UIButton[] tabButtons = Row<UIButton>(tabs, "Tab", 4);
		List<UILabel> tabLabels = new List<UILabel>();
		for (int i = 0; i < tabButtons.Length; i++)
		{
			tabButtons[i].gameObject.name = i == 0 ? "000" : "Tab" + i;
			Switch(tabButtons[i].gameObject);
			tabLabels.Add(Child(tabButtons[i].gameObject, "Label").AddComponent<UILabel>());
			GameObject active = Child(tabButtons[i].gameObject, "Active");
			active.SetActive(false);
			GuildArgClick tab = tabButtons[i].gameObject.AddComponent<GuildArgClick>();
			tab.Set(page, "OnClickTab", active, null);
			tabButtons[i].onClick.Add(new EventDelegate(tab, "Call"));
		}
		Set(page, "tabButtons", new List<UIButton>(tabButtons));
		Set(page, "tabLabels", tabLabels);
		GameObject helpObject = Field(page, "helpGuildBuildPage");
		Component help = Of(helpObject, "HelpGuildBuildPage") ?? Add(helpObject, "HelpGuildBuildPage");
		EngineHost.FillReferences(helpObject);
		Set(help, "nameLabel", new List<UILabel>(Row<UILabel>(helpObject, "NameLabel", 3)));
		Set(help, "UseLabel", new List<UILabel>(Row<UILabel>(helpObject, "UseLabel", 3)));
		List<GameObject> slots = new List<GameObject>();
		for (int i = 0; i < 3; i++)
		{
			GameObject slot = Child(helpObject, "Material" + i);
			slots.Add(slot);
			foreach (string[] b in new[] { new[] { "MaxButton", "SetUseMax" }, new[] { "UpButton", "AmountUp" }, new[] { "DownButton", "AmountDown" } })
				Switch(Child(slot, b[0])).AddComponent<GuildArgClick>().Set(help, b[1], i.ToString(), null);
		}
		Set(help, "useObject", slots);
		Button(Child(helpObject, "UseAllButton"), help, "RefreshUseAll");
		Button(Child(helpObject, "ResetButton"), help, "ResetUse");
		Button(Child(helpObject, "CancelButton"), help, "Cancel");
		Switch(Child(helpObject, "CommitButton")).AddComponent<CardClick>().Set(page, "OnHelpGuildBuild", help);
		helpObject.SetActive(false);
		Field(page, "getItemPanelControll").SetActive(false);
		// The gift a used building gives: shown by the page when it is hidden.
		Component gift = Get(page, "getItemPanel") as Component;
		EngineHost.FillReferences(gift.gameObject);
		Component reward = Get(gift, "rewardObj") as Component;
		if (reward != null)
		{
			EngineHost.FillReferences(reward.gameObject);
			GameObject item = Field(reward, "ItemPrefab");
			if (Of(item, "ItemCard") == null) Add(item, "ItemCard");
			EngineHost.FillReferences(item);
		}
		gift.gameObject.SetActive(false);
		NoPagePlaceholders(page.gameObject);
	}

	// The guild dungeon (/knightdungeonpage/): a card per zone (its button goes in or reopens
	// it), the damage ranking, the booty per zone (each booty's slot opens the members waiting
	// for it), the booty handed out, and the dungeon's rules, each with its close button; the
	// zone's team list with its quest info, go and back buttons. The quest info and unit list
	// are the frame's pages.
	static void GuildDungeonPages(GameObject frame)
	{
		Component page = Page(frame, "/knightdungeonpage/");
		if (page == null) return;
		SetRef(page, "questInfoPage", Page(frame, "/questKnightInfo/"));
		Component zone = Template(page, "dungeonObj", "UIKnightDungeonZoneInfo");
		Button(Child(zone.gameObject, "GoButton"), zone, "ClickGoDungeon");
		zone.gameObject.SetActive(false);
		Component damage = Template(page, "DamageBasicObj", "UIKnightDungeonDamageInfo");
		FillCard(Get(damage, "unitCard") as Component);
		damage.gameObject.SetActive(false);
		Component rewards = Template(page, "RewardBasicObj", "UIKnightDungeonRewards");
		if (rewards.GetComponent<UIAnchor>() == null) rewards.gameObject.AddComponent<UIAnchor>();
		List<GameObject> slots = new List<GameObject>();
		for (int i = 0; i < 5; i++)
		{
			GameObject slot = Switch(Child(rewards.gameObject, "Reward" + i));
			Component info = Of(slot, "UIKnightDungeonRewardInfo") ?? Add(slot, "UIKnightDungeonRewardInfo");
			EngineHost.FillReferences(slot);
			// A reward's cards show an icon only: no skill pages, no weapon detail, no page behind
			// the unit (emptied again after the scene load fills them).
			AfterFill.Add(page.transform.parent.gameObject, () =>
			{
				Clear(Get(info, "skillCard") as Component, new[] { "equipSkillPage", "skillDetailPanel" });
				Clear(Get(info, "weaponCard") as Component, new[] { "weaponInfo" });
				Clear(Get(info, "unitCard") as Component, new[] { "parent" });
				Clear(Get(Get(info, "unitCard") as Component, "btnController") as Component, new[] { "location" });
				foreach (string f in new[] { "itemCard", "skillCard", "unitCard", "weaponCard" }) Stars(Get(info, f) as Component);
			});
			slots.Add(slot);
		}
		Set(rewards, "rewardObjs", slots.ToArray());
		NoPagePlaceholders(rewards.gameObject);
		rewards.gameObject.SetActive(false);
		Component queue = Template(page, "RewardQueueObj", "UIKnightDungeonRewardQueue");
		FillCard(Get(queue, "unitCard") as Component);
		queue.gameObject.SetActive(false);
		Template(page, "RewardRecordObj", "UIKnightRecObj").gameObject.SetActive(false);
		Button(Child(page.gameObject, "DamageRankButton"), page, "OpenDamageRankPage");
		Button(Child(page.gameObject, "RewardButton"), page, "OpenRewardPage");
		Button(Child(page.gameObject, "RewardRecordButton"), page, "OpenRewardRecordPage");
		Button(Switch(Field(page, "DungeonInfoButton")), page, "OpenDungeonInfo");
		// Each dialog with its close button and what it shows (its list, or the rules' texts).
		foreach (string[] p in new[] { new[] { "DamageRankPage", "CloseDamageRankPage", "DamageGrid" }, new[] { "RewardPage", "CloseRewardPage", "RewardGrid" }, new[] { "RewardQueuePage", "CloseRewardQueuePage", "RewardQueueGrid" }, new[] { "RewardRecordPage", "CloseRewardRecordPage", "RewardRecordGrid" }, new[] { "DungeonPage", "CloseDungeonInfo", "DungeonInfoMsg_1", "DungeonInfoMsg_2", "DungeonInfoMsg_3" } })
		{
			GameObject sub = Field(page, p[0]);
			Button(Child(sub, "CloseButton"), page, p[1]);
			for (int i = 2; i < p.Length; i++) Field(page, p[i]).transform.SetParent(sub.transform, false);
			sub.SetActive(false);
		}
		GameObject right = Field(page, "teamListRightPage");
		Button(Child(right, "GoButton"), page, "GoStage");
		Button(Child(right, "QuestInfoButton"), page, "clickQuestInfoPage");
		Button(Child(right, "BackButton"), page, "CloseTeamList");
		// The card dragged onto the team shows only while dragging.
		Field(page, "draggingUnitCard").SetActive(false);
		AfterFill.Add(page.transform.parent.gameObject, () =>
		{
			Component dragging = Get(page, "draggingUnitCard") as Component;
			Clear(dragging, new[] { "parent" });
			Clear(Get(dragging, "btnController") as Component, new[] { "location" });
		});
		// The frame holds no knight unit list page: none is open from here.
		EmptyFields noList = page.gameObject.AddComponent<EmptyFields>();
		noList.target = page;
		noList.fields = new[] { "UnitListPage" };
		NoPagePlaceholders(page.gameObject);
	}

	// The guild dungeon's team list (KnightDungeonPage.OpenTeamList, from an open zone's go
	// button): the knight team strip (its cards show the GvE team) and the page's team tabs,
	// Tab_0..Tab_2; the right page's go button (above) starts the battle.
	static void GuildDungeonTeam(GameObject frame)
	{
		Component page = Page(frame, "/knightdungeonpage/");
		if (page == null) return;
		GameObject list = Field(page, "teamListPage");
		Component strip = Of(list, "ShareKnightTeamListPage") ?? Add(list, "ShareKnightTeamListPage");
		EngineHost.FillReferences(list);
		Set(strip, "parent", page.gameObject);
		GameObject grid = Field(strip, "GridUI");
		Array cards = Array.CreateInstance(Find("UnitsCard"), 3);
		for (int i = 0; i < cards.Length; i++)
		{
			Component card = Add(Child(grid, "Teammate" + i), "UnitsCard");
			EngineHost.FillReferences(card.gameObject);
			Stars(card);
			cards.SetValue(card, i);
		}
		Set(strip, "card", cards);
		// The cards' page and their buttons' location: the dungeon page.
		RealPages(page, frame);
		UISprite[] sprites = new UISprite[3];
		GameObject[] tabObjects = new GameObject[3];
		for (int i = 0; i < sprites.Length; i++)
		{
			tabObjects[i] = Switch(Child(list, "Tab_" + i));
			sprites[i] = tabObjects[i].AddComponent<UISprite>();
		}
		Component tabs = Of(page.gameObject, "SecondTabSwitcher");
		if (tabs == null)
		{
			Set(tabs = Add(page.gameObject, "SecondTabSwitcher"), "TabSprite", sprites);
			SetRef(tabs, "switchKnightTeam", strip);
		}
		// A knight team page: no classic team strip.
		EmptyFields noTeam = page.gameObject.AddComponent<EmptyFields>();
		noTeam.target = tabs;
		noTeam.fields = new[] { "switchTeam" };
		foreach (GameObject tab in tabObjects) tab.AddComponent<SelectClick>().Set(tabs, "selectTab_Idx");
		list.SetActive(false);
	}

	// The guild's arena page (/knightsgvg/, the guild frame's GVG tab): start (into the arena's
	// scene), the round's results and the GvG team's page.
	static void GuildArenaEntry(GameObject frame)
	{
		Component page = Page(frame, "/knightsgvg/");
		if (page == null) return;
		Button(Child(page.gameObject, "StartButton"), page, "StartGVG");
		Button(Child(page.gameObject, "RewardButton"), page, "ClickOnRewardButton");
		Button(Child(page.gameObject, "EditTeamButton"), page, "EditGVGTeam");
	}

	// Scene "GuildArena": the arena's mode over its page (GVGbasicPage: the round's top bar; the
	// home page with the log, the chat and the three teams' heads, and attack, defend, repair and
	// back; the team pick page with the three teams' cards, each team's button choosing it; the
	// result page) and the page's message box. The pick and result pages start hidden.
	static void GuildArena()
	{
		GameObject root = Root("GVGbasicPage", "GVGbasicPage");
		Component page = Of(root, "GVGbasicPage");
		GameObject modeRoot = Root("KightsGuildArenaMode", "KightsGuildArenaMode");
		Component mode = Of(modeRoot, "KightsGuildArenaMode");
		if (page == null || mode == null) return;
		Prepare(root);
		Set(mode, "basicPanel", page);
		foreach (string f in new[] { "teamHeadCard_1", "teamHeadCard_2", "teamHeadCard_3" })
		{
			Component head = Get(page, f) as Component;
			Stars(head);
			// A team's head shows a unit only: no page behind it.
			AfterFill.Add(root, () => NoLobbyPage(head));
		}
		GameObject home = Field(page, "basicPage");
		Button(Child(home, "AttackButton"), page, "ClickGoAttackEnemy");
		Button(Child(home, "DefendButton"), page, "ClickGoDefendEnemy");
		Button(Child(home, "FixButton"), page, "ClickToFixEnemy");
		Button(Child(home, "BackButton"), page, "BackToHomePage");
		Button(Child(home, "SendButton"), page, "SendMsg");
		UIInput chat = Get(page, "chatRoomSendLabel") as UIInput;
		chat.transform.SetParent(home.transform, false);
		if (chat.label == null) chat.label = Child(chat.gameObject, "Label").AddComponent<UILabel>();
		GameObject pick = Field(page, "attackPage");
		for (int t = 1; t <= 3; t++)
		{
			GameObject team = Child(pick, "Team" + t);
			Set(page, "unitsCardTeam_" + t, Row<UnitsCard>(Child(team, "Cards"), "Card", 6));
			team.AddComponent<UIButton>();
			team.AddComponent<SelectClick>().Set(page, "ClickChooseTeam");
		}
		Button(Child(pick, "FightButton"), page, "ClickGoFight");
		Button(Child(pick, "CloseButton"), page, "CloseTeamListPage");
		GameObject result = Field(page, "resultPage");
		Button(Child(result, "CloseButton"), page, "CloseResultPage");
		Prepare(root);
		pick.SetActive(false);
		// The pick page's cards show a unit only: no page behind them (emptied when the page first
		// shows, after the scene load fills them).
		AfterFill.Add(pick, () =>
		{
			foreach (UnitsCard card in pick.GetComponentsInChildren<UnitsCard>(true))
			{
				Clear(card, new[] { "parent" });
				Clear(Get(card, "btnController") as Component, new[] { "location" });
			}
		});
		result.SetActive(false);
		// The box is shown and hidden by the page itself; its address (which its buttons close)
		// names no page of the lobby's frame.
		Set(Get(page, "msgBox") as Component, "URL", "/gvgmsgbox/");
		Field(page, "msgBox").SetActive(false);
	}

	// The guild's group page (/knightsgroup/): its member, chat and application tabs (and the
	// management tab, which the page keeps hidden) as toggles, each tab's page on its object. A
	// member card's click selects it (a manager gets the manage dialog, a message page with its
	// three buttons); the own card edits and submits its self-introduction. An
	// application card's click selects it, its check box ticks it; select all, agree, decline.
	// The chat tab is the guild board: its field, send and refresh.
	static void GuildGroupPages(GameObject frame)
	{
		Component group = Page(frame, "/knightsgroup/");
		if (group == null) return;
		foreach (string[] t in new[] { new[] { "memberListTab", "OnMemberListTab" }, new[] { "chatRoomTab", "OnChatRoomTab" }, new[] { "applyListTab", "OnApplyListTab" }, new[] { "guildManageTab", "OnGuildManageTab" } })
		{
			GameObject tab = Switch(Field(group, t[0]));
			if (tab.GetComponent<UIToggle>() == null) tab.AddComponent<UIToggle>();
			Button(tab, group, t[1]);
		}
		// The manage dialog, a message page of its own: it turns each of its buttons on or off
		// with its collider (ButtonSwitch), which would leave the shared message page's buttons
		// off; the yes button's caption is the label under it (OpenManageBox names the job there).
		Component manage = Page(frame, "/guildmanage/");
		foreach (string b in new[] { "OKButton", "YesButton", "NoButton" }) Switch(Field(manage, b));
		Field(manage, "YesStrLabel").transform.SetParent(Field(manage, "YesButton").transform, false);
		// Its OK button makes the member president and its No button kicks him (OpenManageBox): their captions say so.
		Localized(Field(manage, "OKStrLabel"), "SetPresident");
		Localized(Field(manage, "NoStrLabel"), "KickOut");
		foreach (string f in new[] { "memberList", "guildManage" })
		{
			GameObject go = Field(group, f);
			Component members = Of(go, "KnightsMemberListPage") ?? Add(go, "KnightsMemberListPage");
			EngineHost.FillReferences(go);
			SetRef(members, "manageMsg", manage);
			Component card = Template(members, "memberCardPrefab", "KnightsMemberCard");
			FillCard(card);
			card.gameObject.AddComponent<SelectClick>().Set(members, "SelectCard");
			UIInput intro = Get(card, "msgLabelInput") as UIInput;
			if (intro != null && intro.label == null) intro.label = Child(intro.gameObject, "Label").AddComponent<UILabel>();
			// The own card's edit button selects its field and shows the submit button in its place;
			// the submit marks the edit as submitted and sends it.
			GameObject editIntro = Switch(Field(card, "editMsgButton"));
			GameObject submitIntro = Field(card, "submitMsgButton");
			editIntro.AddComponent<GuildArgClick>().Set(members, "EditMsgLabel", intro, null);
			editIntro.AddComponent<GuildShowOnClick>().Set(submitIntro, editIntro);
			Button(submitIntro, card, "isSubmitMsg");
			submitIntro.AddComponent<CardClick>().Set(members, "SubmitMsgLabel", card);
			// The card's befriend button asks for a note, then sends the request (MakeFriend → SendFriendRequest).
			GameObject befriend = Field(card, "addFriendButton");
			befriend.AddComponent<UIButton>();
			befriend.AddComponent<CardButton>().Set(members, "MakeFriend", card.gameObject);
			card.gameObject.SetActive(false);
			NoPagePlaceholders(go);
		}
		GameObject apply = Field(group, "applyList");
		Component applies = Of(apply, "KnightsApplyListPage") ?? Add(apply, "KnightsApplyListPage");
		EngineHost.FillReferences(apply);
		Component applyCard = Template(applies, "applyCardPrefab", "KnightsApplyCard");
		FillCard(applyCard);
		applyCard.gameObject.AddComponent<SelectClick>().Set(applies, "SelectCard");
		Switch(Field(applyCard, "checkBox"));
		applyCard.gameObject.SetActive(false);
		SetRef(applies, "RightPage", Page(frame, "/switchcontentpage/"));
		Button(Child(apply, "SelectAllButton"), applies, "SelectAll");
		Button(Child(apply, "AgreeButton"), applies, "Agree");
		Button(Child(apply, "DeclineButton"), applies, "Decline");
		Field(applies, "emptyLabelObj").SetActive(false);
		GameObject chat = Field(group, "chatRoom");
		Component room = Of(chat, "KnightsChatRoomPage") ?? Add(chat, "KnightsChatRoomPage");
		EngineHost.FillReferences(chat);
		UIInput input = Get(room, "InputBox") as UIInput;
		if (input != null)
		{
			if (input.label == null) input.label = Child(input.gameObject, "Label").AddComponent<UILabel>();
			input.characterLimit = 50;
		}
		Button(Child(chat, "SendButton"), room, "SendMsg");
		Button(Child(chat, "RefreshButton"), room, "UpdateRoom");
		foreach (string f in new[] { "ChatCardPrefab", "ChatMyCard" })
		{
			Component post = Template(room, f, "FriendCard");
			FillCard(post);
			post.gameObject.AddComponent<SelectClick>().Set(room, "MakeFriend");
			post.gameObject.SetActive(false);
		}
		NoPagePlaceholders(group.gameObject);
		// The member cards' leader unit stands on the group page (its parent and its button's location).
		AfterFill.Add(frame, () => RealPages(group, frame));
	}

	/// <summary>count raid buff cards under parent (references filled); on sale, each with its amount and buy buttons.</summary>
	static IList RaidBuffCards(GameObject parent, string name, int count, bool onSale)
	{
		IList cards = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("RaidBuffCard")));
		for (int i = 0; i < count; i++)
		{
			GameObject go = Child(parent, name + i);
			Component card = Of(go, "RaidBuffCard") ?? Add(go, "RaidBuffCard");
			EngineHost.FillReferences(go);
			if (onSale)
			{
				Button(Child(go, "BuyButton"), card, "PurchaseBuff");
				Button(Child(go, "AmountUpButton"), card, "AmountUp");
				Button(Child(go, "AmountDownButton"), card, "AmountDown");
			}
			cards.Add(card);
		}
		return cards;
	}

	/// <summary>A list page's card template, kept in an inactive holder under the page so its copies come out active.</summary>
	static Component QuestCard(Component page, string card)
	{
		Component c = Template(page, "CardPrefab", card);
		Templates(page.gameObject, c);
		return c;
	}

	// A stage page: a card selects its stage, three difficulties and their first-reward chests, the
	// event log, and go (the deploy page).
	static void StagePage(Component stage)
	{
		EmptyFields noCard = stage.gameObject.AddComponent<EmptyFields>();
		noCard.target = stage;
		noCard.fields = new[] { "ActiveStageCard" };
		Component card = QuestCard(stage, "QuestStageCard");
		Button(card.gameObject, card, "SelectStage");
		// The card's chest marks, one a difficulty; the page's unit card points at this page.
		Set(card, "DiffSprite", new List<UISprite>(Row<UISprite>(card.gameObject, "DiffSprite", 3)));
		GameObject frame = stage.transform.parent.gameObject;
		AfterFill.Add(frame, () => RealPages(stage, frame));
		Button(Child(stage.gameObject, "EasyButton"), stage, "SelectEasy");
		Button(Child(stage.gameObject, "NormalButton"), stage, "SelectNormal");
		Button(Child(stage.gameObject, "HardButton"), stage, "SelectHard");
		// The three difficulties' sprites and their first-reward chests (one button and sprite each).
		UISprite[] diffs = new UISprite[3];
		string[] diffButtons = { "EasyButton", "NormalButton", "HardButton" };
		for (int i = 0; i < 3; i++) diffs[i] = Child(stage.gameObject, diffButtons[i]).GetComponent<UISprite>() ?? Child(stage.gameObject, diffButtons[i]).AddComponent<UISprite>();
		Set(stage, "diffSprite", diffs);
		Set(stage, "RewardObjList", Row<UIButton>(Field(stage, "RewardGrid"), "RewardObj", 3));
		Set(stage, "rewardSprite", Row<UISprite>(Field(stage, "RewardGrid"), "RewardSprite", 3));
		Button(Field(stage, "EventLogBtn"), stage, "OpenEventLog");
		Component go = Get(stage, "goStageButton") as Component;
		Set(go, "goURL", "/maindeploy/");
		SetRef(go, "location", stage);
		Button(go.gameObject, stage, "GoStage");
		Button(go.gameObject, go, "OnIconClick");
	}

	// A page's team tabs (TeamSwitcher): a tab a team, each shown on the strip held in field.
	static Component TeamTabs(Component page, string field, Component strip)
	{
		Component tabs = Get(page, "TeamSwitcher") as Component;
		SetRef(tabs, field, strip);
		UISprite[] sprites = new UISprite[3];
		for (int i = 0; i < sprites.Length; i++)
		{
			GameObject tab = Switch(Child(tabs.gameObject, "Tab_" + i));
			sprites[i] = tab.AddComponent<UISprite>();
			tab.AddComponent<SelectClick>().Set(tabs, "selectTab_Idx");
		}
		Set(tabs, "TabSprite", sprites);
		return tabs;
	}

	// The quest page's PvP area: its third tab (where the tab page sends areas from 5000 up, the PvP
	// maps' area among them), a stage page on the PvP maps set to deploy a PvP battle (its inspector
	// switch PVP), over the opponents' list (PVPSelectorPanel, filled as the page opens; a card picks
	// the opponent).
	static void PvPStagePage(GameObject frame)
	{
		Component tab = Page(frame, "/questpage/");
		Component stage = Page(frame, "/pvpstage/");
		if (tab == null || stage == null) return;
		IList all = (IList)Get(tab, "AllTabs");
		all.Add(null);
		all.Add(stage);
		Button(Child(tab.gameObject, "PvPTab"), tab, "openTabC");
		Set(stage, "positionURL", "/questpage/");
		Set(stage, "SectionID", PVPObject.PvPAreaID);
		Set(stage, "PVP", true);
		StagePage(stage);
		GameObject list = Child(stage.gameObject, "PVPSelectorPanel");
		Component panel = Add(list, "PVPSelectorPanel");
		EngineHost.FillReferences(list);
		Set(panel, "Cards", new List<PVPObject>());
		Set(Add(Field(panel, "itemPrefab"), "PVPObject"), "parent", panel);
		Component card = Holding(panel, "itemPrefab", "PVPObject");
		Button(card.gameObject, card, "onClick");
		Templates(panel.gameObject, card);
		// Leaving the page closes the list (its cards go), so it fills anew as the page shows again.
		ClosingCall close = stage.gameObject.AddComponent<ClosingCall>();
		close.target = (MonoBehaviour)panel;
		close.method = "Close";
	}

	// The quest pages: a tab page (/questpage/, from the home page's quest button) over the main
	// areas' list (a card enters its area's stage page), the stage page (a card selects its stage,
	// three difficulties, the event log, go) and the deploy page (quest info, level bonus, start).
	static void QuestPages(GameObject frame)
	{
		Component tab = Page(frame, "/questpage/");
		Component section = Page(frame, "/mainsection/");
		Component stage = Page(frame, "/mainstage/");
		Component deploy = Page(frame, "/maindeploy/");
		if (tab == null || section == null || stage == null || deploy == null) return;
		IList all = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("UIFramePage")));
		all.Add(section);
		Set(section, "positionURL", "/questpage/");
		Set(stage, "positionURL", "/questpage/");
		Set(deploy, "positionURL", "/questpage/");
		Button(Child(tab.gameObject, "MainTab"), tab, "openTabA");
		Set(tab, "AllTabs", all);
		Set(tab, "Button", new[] { Child(tab.gameObject, "MainTab").GetComponent<UIButton>() });
		EmptyFields noTab = tab.gameObject.AddComponent<EmptyFields>();
		noTab.target = tab;
		noTab.fields = new[] { "ActiveTab" };
		Back(tab, Child(tab.gameObject, "CloseButton"));
		Component home = Page(frame, "/homepage/");
		if (home != null) Nav(Child(home.gameObject, "QuestButton"), home, "/questpage/");

		Component area = QuestCard(section, "QuestSectionCard");
		Component enter = Get(area, "myButton") as Component;
		Set(enter, "goURL", "/mainstage/");
		SetRef(enter, "location", section);
		SetRef(area, "TargetPage", stage);
		Button(area.gameObject, area, "EnterSection");
		Button(area.gameObject, enter, "OnIconClick");

		StagePage(stage);
		Nav(Child(stage.gameObject, "BackButton"), stage, "/questpage/");

		Button(Child(deploy.gameObject, "StartButton"), deploy, "Commit");
		Button(Child(deploy.gameObject, "QuestInfoButton"), deploy, "goQuestInfo");
		Button(Field(deploy, "LevelBonusBtn"), deploy, "DegradateLevel");
		Nav(Child(deploy.gameObject, "BackButton"), deploy, "/mainstage/");
		Component info = Page(frame, "/questInfo/");
		if (info != null) SetRef(deploy, "questInfoPage", info);
		// The info page's map cell (copied once a cell): its tile sprite, named by the cell's kind
		// in MapCellObject.CellType's order, the allies' number label and the enemy's icon.
		if (info != null)
		{
			Component cell = Holding(info, "mapCellObjPrefab", "MapCellObject");
			if (Field(cell, "cellPrefab").GetComponent<UISprite>() == null) Field(cell, "cellPrefab").AddComponent<UISprite>();
			Set(cell, "spriteNameList", new List<string> { "cell_move", "cell_enemy", "cell_player", "cell_neutral", "cell_block" });
			cell.gameObject.SetActive(false);
			// Its team cards: four members and the helper last; the page they point at is this one.
			IList mates = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("UnitsCard")));
			for (int i = 0; i < 5; i++)
			{
				GameObject slot = Child(Field(info, "teammatesGrid"), "Teammate" + i);
				mates.Add(Of(slot, "UnitsCard") ?? Add(slot, "UnitsCard"));
				EngineHost.FillReferences(slot);
			}
			Set(info, "teammatesList", mates);
			AfterFill.Add(frame, () => RealPages(info, frame));
		}
		// The page's own cards and tips point at it; no stage page's tips or unit list, no knight team here.
		AfterFill.Add(frame, () => { Clear(Get(deploy, "riTips") as Component, new[] { "questTypeA" }); Clear(deploy, new[] { "UnitListPage" }); RealPages(deploy, frame); Clear(Get(deploy, "TeamSwitcher") as Component, new[] { "switchKnightTeam" }); });

		// The deploy page's team strip: a card a team slot.
		Component strip = Get(deploy, "Teammates") as Component;
		Set(strip, "parent", deploy.gameObject);
		Array members = Array.CreateInstance(Find("UnitsCard"), 3);
		for (int i = 0; i < members.Length; i++)
		{
			GameObject slot = Child(Field(strip, "GridUI"), "Teammate" + i);
			Component member = Add(slot, "UnitsCard");
			EngineHost.FillReferences(slot);
			Stars(member);
			members.SetValue(member, i);
		}
		Set(strip, "card", members);
		// Its team tabs (as on the edit-team page): a tab shows that team on the strip.
		TeamTabs(deploy, "switchTeam", strip);
		// The helper's slot: its card, and its button opening the ally choice, where a card a
		// friend picks the helper and goes back (one tab of friends).
		Component allyCard = Add(Child(Field(strip, "AllyPanel"), "AllyCard"), "UnitsCard");
		EngineHost.FillReferences(allyCard.gameObject);
		Stars(allyCard);
		Component allyButton = Get(strip, "allyButton") as Component;
		Set(allyButton, "goURL", "/selectally/");
		SetRef(allyButton, "location", deploy);
		Button(allyButton.gameObject, allyButton, "OnIconClick");
		Component select = Page(frame, "/selectally/");
		if (select != null)
		{
			EmptyFields noParent = select.gameObject.AddComponent<EmptyFields>();
			noParent.target = select;
			noParent.fields = new[] { "theParent" };
			Component back = Get(select, "goBackButton") as Component;
			Set(back, "goURL", "/maindeploy/");
			SetRef(back, "location", select);
			Button(back.gameObject, back, "OnIconClick");
			Component friend = Template(select, "customCard", "UnitsCard");
			Stars(friend);
			friend.gameObject.AddComponent<CardClick>().Set(select, "SetAllyID", friend);
			Set(select, "allyCard", Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("UnitsCard"))));
			Set(Get(select, "SwitchTab") as Component, "TabSprite", new[] { Child(Field(select, "SwitchTab"), "Tab_0").AddComponent<UISprite>() });
		}

		// The supply of the team's skills: the deploy page's button, the supply page's answers and its skill icons.
		Button(Field(deploy, "SupplyBtn"), deploy, "SupplySkills");
		Component supply = Page(frame, "/supplyskillspage/");
		if (supply == null) return;
		Button(Field(supply, "YesButton"), supply, "OnYesCallback");
		Button(Field(supply, "NoButton"), supply, "OnNoCallback");
		Button(Field(supply, "OKButton"), supply, "OnOkCallback");
		IList icons = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("StuffsCard")));
		for (int i = 0; i < 3; i++)
		{
			GameObject icon = Child(Field(supply, "theGrid"), "Skill" + i);
			icons.Add(Add(icon, "StuffsCard"));
			EngineHost.FillReferences(icon);
		}
		Set(supply, "skillList", icons);
	}

	// The raid pages: a tab page (/raidpage/, from the home page's raid button) over the raid info
	// (points, rank, buffs on sale), the room search (list, search by number, auto join, the
	// boss filter; a card joins its room) and the room creation (a boss card picks the boss, a
	// description, create); the waiting room (members, chat, buffs, the unit choice, kick, start).
	static void RaidPages(GameObject root, GameObject frame)
	{
		Component tab = Page(frame, "/raidpage/");
		Component info = Page(frame, "/raidinfopage/");
		Component search = Page(frame, "/raidsearchpage/");
		Component create = Page(frame, "/raidcreatepage/");
		Component waiting = Page(frame, "/raidwaitingpage/");
		if (tab == null || info == null || search == null || create == null || waiting == null) return;
		Component[] tabs = { info, search, create };
		string[] tabButtons = { "InfoTab", "SearchTab", "CreateTab" };
		string[] openTabs = { "openTabA", "openTabB", "openTabC" };
		IList all = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("UIFramePage")));
		UIButton[] buttons = new UIButton[tabs.Length];
		for (int i = 0; i < tabs.Length; i++)
		{
			all.Add(tabs[i]);
			Set(tabs[i], "positionURL", "/raidpage/");
			SetRef(tabs[i], "RootTabPage", tab);
			Button(Child(tab.gameObject, tabButtons[i]), tab, openTabs[i]);
			buttons[i] = Child(tab.gameObject, tabButtons[i]).GetComponent<UIButton>();
		}
		Set(tab, "AllTabs", all);
		Set(tab, "Button", buttons);
		EmptyFields noTab = tab.gameObject.AddComponent<EmptyFields>();
		noTab.target = tab;
		noTab.fields = new[] { "ActiveTab" };
		Back(tab, Child(tab.gameObject, "CloseButton"));

		Set(info, "purchaseBuffList", RaidBuffCards(info.gameObject, "Buff", 3, true));
		Button(Child(info.gameObject, "RewardTipsButton"), info, "ShowRewardTips");

		UIInput roomBox = Get(search, "InputRoomBox") as UIInput;
		if (roomBox != null && roomBox.label == null) roomBox.label = Child(roomBox.gameObject, "Label").AddComponent<UILabel>();
		Button(Child(search.gameObject, "SearchButton"), search, "SearchRoom");
		Button(Child(search.gameObject, "AutoJoinButton"), search, "AutoJoin");
		Button(Child(search.gameObject, "RefreshButton"), search, "RefreshRaidList");
		Button(Child(search.gameObject, "FilterButton"), search, "FilterRaidList");
		Component raidCard = Template(search, "RaidCardPrefab", "RaidCard");
		FillCard(raidCard);
		Component host = Get(raidCard, "Host") as Component;
		if (host != null) { EngineHost.FillReferences(host.gameObject); Stars(host); }
		raidCard.gameObject.AddComponent<CardClick>().Set(search, "EnterWaitingRoom", raidCard);
		raidCard.gameObject.SetActive(false);

		Component boss = Template(create, "RaidBossCardPrefab", "RaidBossCard");
		boss.gameObject.AddComponent<CardClick>().Set(create, "ChooseBoss", boss);
		boss.gameObject.SetActive(false);
		// The description field shows its text on the page's description label and hands it on as typed.
		GameObject descriptionBox = Child(create.gameObject, "DescriptionInput");
		UIInput description = descriptionBox.AddComponent<UIInput>();
		description.label = Get(create, "Description") as UILabel;
		description.onChange.Add(new EventDelegate((MonoBehaviour)create, "ReceiveInfoData"));
		Button(Child(create.gameObject, "CreateButton"), create, "CreateRoom");

		// The waiting room: its three panels (chat, buffs on sale, the unit list), the member cards
		// (a tap selects the member; one's own opens the unit list), chat cards, buff totals. It is
		// a main page of its own (the lobby's return home after a raid battle closes it).
		GameObject w = waiting.gameObject;
		Set(waiting, "positionURL", "/raidwaitingpage/");
		// Its tab page is the raid's (a placeholder has no URL).
		SetRef(waiting, "rootTab", tab);
		Button(Child(w, "ChatTab"), waiting, "openChatBox");
		Button(Child(w, "PurchaseTab"), waiting, "openPurchasePage");
		Button(Child(w, "CharTab"), waiting, "openCharPage");
		Button(Child(w, "SendButton"), waiting, "SendChatMsg");
		Button(Field(waiting, "EnterBtn"), waiting, "EnterIntoStage");
		Button(Field(waiting, "KickBtn"), waiting, "KickOutTeammate");
		UIInput chatBox = Get(waiting, "ChatInputBox") as UIInput;
		if (chatBox != null && chatBox.label == null) chatBox.label = Child(chatBox.gameObject, "Label").AddComponent<UILabel>();
		Set(waiting, "TotalBuff", RaidBuffCards(Field(waiting, "TBGrid"), "Total", 3, false));
		Set(waiting, "PurchaseBuff", RaidBuffCards(Field(waiting, "PurchasePage"), "Buff", 3, true));
		Set(waiting, "teammateList", Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("RaidAllyCard"))));
		Component ally = Template(waiting, "TeammatePrefab", "RaidAllyCard");
		Component head = Get(ally, "Head") as Component;
		if (head != null) { EngineHost.FillReferences(head.gameObject); Stars(head); }
		Set(ally, "Buffs", RaidBuffCards(Field(ally, "BGrid"), "Buff", 3, false));
		ally.gameObject.AddComponent<CardClick>().Set(waiting, "SelectTarget", ally);
		ally.gameObject.SetActive(false);
		foreach (string f in new[] { "RaidChatCardPrefab", "RaidChatMyCard" })
		{
			Component chat = Template(waiting, f, "RaidChatCard");
			Component chatHead = Get(chat, "Head") as Component;
			if (chatHead != null) { EngineHost.FillReferences(chatHead.gameObject); Stars(chatHead); }
			chat.gameObject.SetActive(false);
		}
		// The unit list: a unit list page inside the waiting room; a unit card's tap reports to the room.
		GameObject chooser = Field(waiting, "ChooseCharPage");
		chooser.SetActive(false);
		if (chooser.GetComponent<UIPanel>() == null) chooser.AddComponent<UIPanel>();
		Component list = Of(chooser, "SelectListPage") ?? Add(chooser, "SelectListPage");
		Set(list, "URL", "/raidwaitingpage/selectunit/");
		FilterState(list);
		EngineHost.FillReferences(chooser);
		EmptyFields noBack = chooser.AddComponent<EmptyFields>();
		noBack.target = list;
		noBack.fields = new[] { "RightPage", "backButton", "cardBehavior" };
		Component unitCard = Holding(list, "CardPrefab", "UnitsCard");
		// The cards' pages (placeholders of the fill) are the waiting room, as the prefabs held it.
		foreach (MonoBehaviour mb in w.GetComponentsInChildren<MonoBehaviour>(true))
			foreach (FieldInfo f in mb.GetType().GetFields(Fields))
			{
				Component back = Find("UIFramePage").IsAssignableFrom(f.FieldType) ? f.GetValue(mb) as Component : null;
				if (back == null || back == waiting || back == list || back.gameObject.name != f.Name || back.transform.parent != mb.transform) continue;
				UnityEngine.Object.DestroyImmediate(back.gameObject);
				f.SetValue(mb, f.FieldType.IsAssignableFrom(waiting.GetType()) ? waiting : null);
			}
		GameObject unitPrefab = Resources.Load("UI/Prefab/NewUI/UnitCard") as GameObject;
		Component shared = unitPrefab == null ? null : Of(unitPrefab, "UnitsCard") ?? Add(unitPrefab, "UnitsCard");
		if (shared != null && unitPrefab.GetComponent<UIButton>() == null) Button(unitPrefab, shared, "onClick");

		Component home = Page(frame, "/homepage/");
		if (home != null)
		{
			GameObject go = Field(home, "raidButton");
			Component bc = Of(go, "ButtonController") ?? Add(go, "ButtonController");
			Set(bc, "goURL", "/raidpage/");
			Set(bc, "location", home);
			Button(go, bc, "OnIconClick");
		}
	}

	// The GM console (GmConsole): a line typed in its field runs on its send button; the log label
	// shows what the commands print.
	static void GmConsolePanel(GameObject root)
	{
		Component console = Add(Child(root, "GmConsole"), "GmConsole");
		if (console == null) return;
		UIInput input = Child(console.gameObject, "Input").AddComponent<UIInput>();
		input.label = Child(input.gameObject, "Label").AddComponent<UILabel>();
		Set(console, "input", input);
		Set(console, "logLabel", Child(console.gameObject, "Log").AddComponent<UILabel>());
		Button(Child(console.gameObject, "SendButton"), console, "Submit");
	}

	// The achievement titles: the title page (a card selects a title; receive, wear or take off the
	// selected one; the filter), its card, condition row and reward templates, the filter page's
	// category and status buttons (each with its value), a title label on the friend cards, and a
	// bottom-bar button.
	static void TitlePages(GameObject frame)
	{
		Component titles = Page(frame, "/achievementtitlepage/");
		Component filter = Page(frame, "/achievementtitlefilterpage/");
		if (titles == null || filter == null) return;
		Component card = Template(titles, "titleObject", "AchievementTitleCard");
		card.gameObject.AddComponent<CardClick>().Set(titles, "SelectTitleCard", card);
		card.gameObject.SetActive(false);
		Template(titles, "AchievementTitleConditionPrefab", "AchievementTitleConditionObject").gameObject.SetActive(false);
		Component reward = Template(titles, "AchievementTitleRewardObject", "GiftsCard");
		foreach (string[] shown in new[] { new[] { "UnitPrefab", "UnitsCard" }, new[] { "SkillPrefab", "StuffsCard" }, new[] { "ItemPrefab", "ItemCard" }, new[] { "WeaponPrefab", "WeaponsCard" } })
			Holding(reward, shown[0], shown[1]);
		// The cards shown in a reward point at the lobby's own pages (not at placeholders).
		List<KeyValuePair<FieldInfo, MonoBehaviour>> pageFields = new List<KeyValuePair<FieldInfo, MonoBehaviour>>();
		foreach (MonoBehaviour mb in reward.GetComponentsInChildren<MonoBehaviour>(true))
			foreach (FieldInfo f in mb.GetType().GetFields(Fields))
				if (Find("UIFramePage").IsAssignableFrom(f.FieldType)) pageFields.Add(new KeyValuePair<FieldInfo, MonoBehaviour>(f, mb));
		foreach (KeyValuePair<FieldInfo, MonoBehaviour> pf in pageFields)
		{
			Component placeholder = pf.Value == null ? null : pf.Key.GetValue(pf.Value) as Component;
			Transform up = placeholder == null ? null : placeholder.transform;
			while (up != null && up != reward.transform) up = up.parent;
			if (up == null) continue;
			Component real = null;
			foreach (Transform t in frame.transform)
			{
				Component page = t.gameObject.GetComponent(Find("UIFramePage"));
				if (page != null && pf.Key.FieldType.IsAssignableFrom(page.GetType()) && (real == null || page == titles)) real = page;
			}
			pf.Key.SetValue(pf.Value, real);
			UnityEngine.Object.DestroyImmediate(placeholder.gameObject);
		}
		reward.gameObject.SetActive(false);
		// Its cards as their prefabs held them, once the scene load's placeholders are in.
		AfterFill.Add(frame, () => CardTemplates(reward, frame));
		Button(Switch(Field(titles, "getTitleButton")), titles, "OnClickGetTitleButton");
		Button(Switch(Field(titles, "changeTitleButton")), titles, "OnClickChangeTitleButton");
		// The right-hand side: the player's data or the selected title's info, each with its labels and buttons.
		Transform right = Field(titles, "rightTrans").transform;
		foreach (string[] side in new[] { new[] { "myDataTrans", "freeGemNumLabel", "payGemNumLabel", "unitNumLabel", "weaponNumLabel", "libraryNumLabel", "subQuestNumLabel", "titleNumLabel" },
			new[] { "titleInfoTrans", "seletedTitleNameLabel", "seletedTitleDescLabel", "getTitleButton", "changeTitleButton", "contentScrollView", "progressObject", "noRewardObject" } })
		{
			Transform t = Field(titles, side[0]).transform;
			t.SetParent(right, false);
			for (int i = 1; i < side.Length; i++) Field(titles, side[i]).transform.SetParent(t, false);
		}
		foreach (string[] under in new[] { new[] { "getTitleButtonLabel", "getTitleButton" }, new[] { "changeTitleButtonLabel", "changeTitleButton" }, new[] { "contentTable", "contentScrollView" },
			new[] { "achievementTitleConditionTable", "contentTable" }, new[] { "rewardGrid", "contentTable" }, new[] { "selectedTitleProgressBar", "progressObject" }, new[] { "selectedTitleProgressLabel", "progressObject" } })
			Field(titles, under[0]).transform.SetParent(Field(titles, under[1]).transform, false);
		// The filter opens over the page (nothing to close first).
		Component filterBtn = Get(titles, "filterBtn") as Component;
		EmptyFields noLocation = filterBtn.gameObject.AddComponent<EmptyFields>();
		noLocation.target = filterBtn;
		noLocation.fields = new[] { "location" };
		Set(filterBtn, "goURL", "/achievementtitlefilterpage/");
		SetRef(titles, "filterPage", filter);
		Button(Child(titles.gameObject, "FilterButton"), titles, "OpenFilterPage");
		FilterState(titles);
		Back(titles, Child(titles.gameObject, "CloseButton"));

		// The filter's buttons: one category at a time, the statuses each on or off.
		Type statusType = Find("AchievementTitleStatusType");
		string[] categories = { "All", "Unit", "Quest", "RareWeapon" };
		List<UIButton> categoryButtons = new List<UIButton>();
		List<UIButton> statusButtons = new List<UIButton>();
		for (int i = 0; i < categories.Length + 3; i++)
		{
			bool category = i < categories.Length;
			GameObject go = Child(filter.gameObject, category ? "Category" + categories[i] : "Status" + (i - categories.Length));
			Child(go, "Background").AddComponent<UISprite>();
			Component value = Add(go, "FilterBtnValue");
			if (category) Set(value, "titleConditionType", categories[i]);
			else Set(value, "titleStatus", Enum.ToObject(statusType, i - categories.Length));
			(category ? categoryButtons : statusButtons).Add(go.AddComponent<UIButton>());
			go.AddComponent<CardClick>().Set(filter, category ? "OnClickCategoryButton" : "OnClickStatusButton", value);
		}
		Set(filter, "categoryButtons", categoryButtons);
		Set(filter, "statusButtons", statusButtons);
		Button(Child(filter.gameObject, "CloseButton"), filter, "OnClickClose");

		// A friend's title under its name on the friend cards.
		foreach (string[] list in new[] { new[] { "/managefriendspage/", "FriendCardPrefab" }, new[] { "/friendrequestspage/", "FriendCardPrefab" }, new[] { "/searchfriendspage/", "CardPrefab" } })
		{
			Component page = Page(frame, list[0]);
			GameObject friend = page == null ? null : Get(page, list[1]) is Component c ? c.gameObject : Get(page, list[1]) as GameObject;
			if (friend == null) continue;
			GameObject label = Child(friend, "TitleLabel");
			label.AddComponent<UILabel>();
			Add(label, "UIAchievementTitleLabel");
		}

		Component bottom = Page(frame, "/bottomicon/");
		if (bottom != null)
		{
			Component bc = Add(Child(bottom.gameObject, "TitleButton"), "ButtonController");
			Set(bc, "goURL", "/achievementtitlepage/");
			Set(bc, "location", Page(frame, "/homepage/"));
			Button(bc.gameObject, bc, "OnIconClick");
		}
	}

	/// <summary>The spellbook's slots (four a page), each opening its spell's lyrics.</summary>
	static void UISpellSlotRow(Component spell, GameObject list)
	{
		Type slotType = Find("UISpellSlot");
		Array slots = Array.CreateInstance(slotType, 4);
		for (int i = 0; i < 4; i++)
		{
			GameObject go = Child(list, "Spell" + i);
			Component slot = Of(go, "UISpellSlot") ?? Add(go, "UISpellSlot");
			EngineHost.FillReferences(go);
			go.AddComponent<SelectClick>().Set(spell, "openInfo");
			slots.SetValue(slot, i);
		}
		Set(spell, "spellSlots", slots);
	}

	/// <summary>Sets a reference the scene held, in place of the placeholder the page was given.</summary>
	static void SetRef(Component c, string field, Component value)
	{
		Component placeholder = Get(c, field) as Component;
		Set(c, field, value);
		if (placeholder != null && placeholder != value && placeholder.transform.parent == c.transform) UnityEngine.Object.DestroyImmediate(placeholder.gameObject);
	}

	// Loaded additively by the lobby, which takes UIGachaLevelObject and destroys RedundantListener.
	static void Gacha()
	{
		GameObject root = Root("UIGachaLevelObject", "UIGacha", "GachaShowWheel");
		Prepare(root);
		// A tap leaves the reveal; the skip button ends the draw's reveals (the lobby's handler).
		Button(Child(root, "BackButton"), Of(root, "UIGacha"), "GoBack");
		Type lobby = Find("BaseLobbyMode");
		Button(Child(root, "SkipButton"), lobby == null ? null : lobby.GetField("instance").GetValue(null) as Component, "SkipGachaCallBack");
		// The model viewer's model is loaded at run time (ModelViewer.Setup); empty in the scene.
		Component viewer = Get(Of(root, "GachaShowWheel"), "ModelFrame") as Component;
		if (viewer != null)
		{
			EmptyFields empty = viewer.gameObject.AddComponent<EmptyFields>();
			empty.target = viewer;
			empty.fields = new[] { "charModel" };
		}
		new GameObject("RedundantListener");
	}

	// The battle result (loaded with the battle, shown on a win): its opening plays the items and
	// the progress (ShowItem), then the continue button steps through exp and the end.
	static void BattleResult()
	{
		GameObject root = Root("UIBattleResultScene", "UIBattleResult");
		Component result = Of(root, "UIBattleResult");
		if (result == null) return;
		// The four teammates' exp cards (each panel sits in its card), the label rows, the reward rows.
		for (int i = 1; i <= 4; i++)
		{
			GameObject card = Child(root, "ExpCard" + i);
			Add(card, "UIAddExpCard");
			Set(result, "Teammate" + i, Child(card, "Teammate").AddComponent<UIPanel>());
		}
		Set(result, "ProgressRewardDesc", Row<UILabel>(root, "ProgressRewardDesc", 3));
		Set(result, "LabelRewardItem", Row<UILabel>(root, "RewardItemLabel", 3));
		Set(result, "LabelPickedItem", Row<UILabel>(root, "PickedItemLabel", 3));
		Set(result, "bonusRewardLabel", Row<UILabel>(root, "BonusRewardLabel", 2));
		foreach (string row in new[] { "RewardItemObject", "bonusRewardObject" })
		{
			Array objects = Array.CreateInstance(Find("UIBattleRewardObject"), row == "RewardItemObject" ? 3 : 2);
			for (int i = 0; i < objects.Length; i++) objects.SetValue(Add(Child(root, row + i), "UIBattleRewardObject"), i);
			Set(result, row, objects);
		}
		Prepare(root);
		Button(Field(result, "ContinueButton"), result, "ContinueShowExp");
		// The reward rows and the pop-up of the first clear's reward or a chest's (GetItem) show a
		// reward on an item or skill card.
		List<Component> rewards = new List<Component> { Get(Get(result, "GetItem") as Component, "rewardObj") as Component, Get(result, "ProgressRewardItemObject") as Component };
		foreach (string row in new[] { "RewardItemObject", "bonusRewardObject" }) foreach (object o in (Array)Get(result, row)) rewards.Add((Component)o);
		// On an item, skill or unit card: no equip-skill page behind the skill card, no lobby page behind the unit card.
		foreach (Component reward in rewards)
			if (reward != null)
				foreach (string[] card in new[] { new[] { "ItemPrefab", "ItemCard" }, new[] { "SkillPrefab", "StuffsCard" }, new[] { "UnitPrefab", "UnitsCard" } })
				{
					Component c = Holding(reward, card[0], card[1]);
					Set(reward, card[0], c.gameObject);
					if (card[1] == "StuffsCard") AfterFill.Add(root, () => Clear(c, new[] { "equipSkillPage", "skillDetailPanel" }));
					if (card[1] == "UnitsCard") AfterFill.Add(root, () => NoLobbyPage(c));
				}
		// The exp cards' unit thumbnails and stars.
		for (int i = 1; i <= 4; i++)
		{
			Component card = Of(Child(root, "ExpCard" + i), "UIAddExpCard");
			AfterFill.Add(root, () => { NoLobbyPage(Get(card, "unitThumb") as Component); Stars(card); });
		}
		OpeningCall opening = root.AddComponent<OpeningCall>();
		opening.target = (MonoBehaviour)result;
		opening.method = "ShowItem";
	}

	/// <summary>A unit card outside the lobby's pages: no page it belongs to, none its button closes.</summary>
	static void NoLobbyPage(Component unitCard)
	{
		if (unitCard == null) return;
		Clear(unitCard, new[] { "parent" });
		Clear(Get(unitCard, "btnController") as Component, new[] { "location" });
	}

	// The raid battle's part of the stage: the co-op message buttons' parent is a panel whose grid
	// lines them up (SceneController.raidCommBtnParent); a tap on a copy of the button prefab
	// (UI/Prefab/NewUI/RaidCommBtn) sends its message (RaidCommButton.SendComm).
	static void RaidStage()
	{
		GameObject scRoot = GameObject.Find("SceneController");
		Component sc = scRoot == null ? null : Of(scRoot, "SceneController");
		Transform parent = sc == null ? null : Get(sc, "raidCommBtnParent") as Transform;
		if (parent == null) return;
		if (parent.GetComponent<UIPanel>() == null) parent.gameObject.AddComponent<UIPanel>();
		if (parent.GetComponent<UIGrid>() == null) parent.gameObject.AddComponent<UIGrid>();
		GameObject prefab = Resources.Load("UI/Prefab/NewUI/RaidCommBtn") as GameObject;
		Component button = prefab == null ? null : Of(prefab, "RaidCommButton");
		if (button != null) Button(prefab, button, "SendComm");
	}

	// The battle: StageMode's UI (the menu holding QuestMenu, the clear panel, the buff views),
	// SceneController with its camera and info panel (fields the scene held though hidden from
	// the inspector), the input handler and the unit panel. MultiplayController and
	// StageCmdExecutor are made at run time (co-op, playback) and are not in the scene.
	static void Stage()
	{
		GameObject modeRoot = Root("StageMode", "StageMode");
		Component mode = Of(modeRoot, "StageMode");
		if (mode == null) return;
		Prepare(modeRoot);
		GameObject menu = Field(mode, "UIMenuObject");
		Add(menu, "QuestMenu");
		Button(Child(menu, "CloseButton"), mode, "CloseMenu");
		Button(Child(menu, "RetreatButton"), mode, "Exit");
		GameObject buffView = Field(mode, "UIBuffViewObject");
		Add(buffView, "BuffViewPanel");
		GameObject relation = Field(mode, "UIBuffRelationObject");
		foreach (GameObject panel in new[] { menu, Field(mode, "UIMenuChildObject"), buffView, relation })
			if (panel.GetComponent<UIPanel>() == null) panel.AddComponent<UIPanel>();
		Button(Child(modeRoot, "MenuButton"), mode, "OpenMenu");
		Button(Child(modeRoot, "BuffRelationButton"), mode, "OpenBuffRelation");
		Button(Child(modeRoot, "UnitBuffButton"), mode, "OpenUnitBuffView");
		Button(Child(modeRoot, "TotalBuffButton"), mode, "OpenTotalBuffView");
		Button(Child(modeRoot, "RetreatButton"), mode, "Exit");
		// The speed button (its own OnClick doubles the battle's speed; a retry shows it again).
		Add(Child(modeRoot, "SpeedUpButton"), "BattleSpeedUp");
		// The object pool of its own (the skill buttons and the damage numbers; leaving destroys it).
		new GameObject("TrashMan").AddComponent<TrashMan>();

		GameObject scRoot = Root("SceneController", "SceneController", "StageInputHandler");
		Component sc = Of(scRoot, "SceneController");
		ApplyInspector(sc);
		GameObject cam = Child(scRoot, "MainCamera");
		cam.AddComponent<Camera>();
		Set(sc, "MainCamera", Add(cam, "AutoCamara"));
		// The info panel: its turn banner under a parent the panel hides, three chest icons, the action list.
		GameObject infoGo = Child(scRoot, "PanelInfomation");
		Component info = Add(infoGo, "PanelInfomation");
		GameObject banner = Child(infoGo, "TurnBanner");
		Set(info, "ChangeTurnCaption", Child(banner, "ChangeTurnCaption").AddComponent<UILabel>());
		// The action captions sit in a box of their own, which the battle hides on the enemy's turn.
		GameObject captionBox = Child(infoGo, "ActionCaptionBox");
		Set(info, "ActionCaption", Child(captionBox, "ActionCaption").AddComponent<UILabel>());
		UISprite[] chests = new UISprite[3];
		for (int i = 0; i < 3; i++) chests[i] = Child(infoGo, "Chest" + i).AddComponent<UISprite>();
		Set(info, "chestSprites", chests);
		GameObject actions = Child(infoGo, "ActionList");
		Component list = Add(actions, "ActionList");
		Set(info, "actionList", list);
		Set(sc, "panelInfo", info);
		// The units' thumbnail bar: a scroll view holding the thumbnails' parent.
		GameObject thumbBar = Child(scRoot, "ThumbBar");
		thumbBar.AddComponent<UIScrollView>();
		GameObject thumbs = Child(thumbBar, "Thumbs");
		thumbs.AddComponent<UIGrid>();
		Set(sc, "battleThumbParent", thumbs.transform);
		Button(Child(actions, "EndTurnButton"), list, "EndTurn");
		Button(Child(actions, "StayButton"), list, "Stay");
		Button(Child(actions, "CancelButton"), list, "Cancel");
		Button(Child(actions, "StopSingingButton"), list, "StopSinging");
		Button(Child(scRoot, "AutoPlayButton"), sc, "ToggleAutoPlay");
		Add(Child(scRoot, "AutoPlayButton"), "AutoPlayButton");
		Button(Child(scRoot, "AutoSkillButton"), sc, "ToggleAutoUseSkill");
		Button(Child(scRoot, "SkipTurnButton"), sc, "SkipPlayerTurn");
		Button(Child(scRoot, "NextButton"), sc, "LookAtNext");
		Prepare(modeRoot);
		Prepare(scRoot);
		// The stage UI's root holds one child, its camera (StageClearPanel.Quit hides what is under it).
		// It is the scene's UI camera: the numbers over the units are placed through it.
		GameObject uiCamera = Child(Field(mode, "StageUI"), "UICamera");
		uiCamera.AddComponent<Camera>();
		uiCamera.AddComponent<UICamera>();

		GameObject battle = Root("BattlePanel", "BattlePanel");
		Prepare(battle);
		Button(Field(Of(battle, "BattlePanel"), "PSkillButton"), mode, "OnPSkillButton");
		SetRef(Of(buffView, "BuffViewPanel"), "battlePanel", Of(battle, "BattlePanel"));
		// The buff list's item (icon, name, text, source), copied once a buff; the template itself hidden.
		Holding(Of(buffView, "BuffViewPanel"), "buffPrefab", "BuffViewItem").gameObject.SetActive(false);
		Button(Child(buffView, "CloseButton"), mode, "CloseBuffView");
		Button(Child(relation, "CloseButton"), mode, "CloseBuffRelation");

		Component clear = Get(mode, "StageClearPanel") as Component;
		if (clear != null)
		{
			// The loss's controls sit in its fail window, which a loss shows and Close hides.
			GameObject failWindow = Field(clear, "stageFailWindow");
			Field(clear, "failCostLabel").transform.SetParent(failWindow.transform, false);
			Field(clear, "retryButton").transform.SetParent(failWindow.transform, false);
			Listener(Field(clear, "retryButton"), clear, "Retry");
			Button(Child(failWindow, "CloseButton"), clear, "Close");
			Listener(Child(failWindow, "QuitButton"), clear, "Quit");
			failWindow.SetActive(false);
			clear.gameObject.SetActive(false);
		}
		// The menu's two challenge rows and its auto-play unlock button.
		Component questMenu = Of(menu, "QuestMenu");
		UILabel[] rows = new UILabel[2];
		for (int i = 0; i < 2; i++) rows[i] = Child(menu, "ChallengeCond" + i).AddComponent<UILabel>();
		Set(questMenu, "challengeCondText", rows);
		GameObject unlock = Child(menu, "UnlockAutoPlayButton");
		Button(unlock, sc, "UnlockAutoPlay");
		Set(questMenu, "autoplayUnlockBtns", new[] { unlock.GetComponent<UIButton>() });
		Child(modeRoot, "SkillBoard").AddComponent<UIPanel>();
		Add(Child(modeRoot, "SkillBoard"), "SkillBoard");
		Add(Child(modeRoot, "UIPSkillPanel"), "UIPSkillPanel");
		Add(Child(modeRoot, "LineScript"), "LineScript");
		Add(Child(modeRoot, "TotalComboPanel"), "TotalComboPanel");
		Prepare(modeRoot);
		Prepare(scRoot);
		// The line pop-up's face plays its one clip (LineScript.Start reads its name).
		GameObject lineFace = Field(Of(Child(modeRoot, "LineScript"), "LineScript"), "faceObj");
		if (lineFace.GetComponent<Animation>() == null) lineFace.AddComponent<Animation>().clip = new AnimationClip { name = "FaceIn" };
		// Tip boxes are panels of their own.
		foreach (GameObject root in new[] { modeRoot, scRoot })
			foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
				if (mb.GetType().Name == "TipsHintBox" && mb.GetComponent<UIPanel>() == null) mb.gameObject.AddComponent<UIPanel>();
		// After a win with a helper who is not a friend: the friend request's send and cancel.
		Component addFriend = Get(mode, "addFriendPanel") as Component;
		Button(Child(addFriend.gameObject, "SendButton"), addFriend, "Send");
		Button(Child(addFriend.gameObject, "CancelButton"), addFriend, "Cancel");
		EmptyFields noLobby = addFriend.gameObject.AddComponent<EmptyFields>();
		noLobby.target = addFriend;
		noLobby.fields = new[] { "Parent" };
		addFriend.gameObject.SetActive(false);
		// The action button a unit copies for each skill (UI/ActionButton): its morale cost label
		// sits in a box of its own, which the button hides when the skill costs none.
		GameObject actionButton = Resources.Load("UI/ActionButton", typeof(GameObject)) as GameObject;
		UILabel moraleCost = Get(Of(actionButton, "ActionButton"), "MoraleCostLabel") as UILabel;
		if (moraleCost != null && moraleCost.transform.parent == actionButton.transform) moraleCost.transform.SetParent(Child(actionButton, "MoraleCostBox").transform, false);
		// The unit's floating panel: its owner is set when a unit makes one, not in the prefab.
		PrefabWithout("UI/Prefab/UnitPanel", "UnitPanel", "Owner", "focusedUnit");
		// So is the damage number's (UI/BattleResult, from the pool).
		PrefabWithout("UI/BattleResult", "DamageDisplay", "Owner");
		UnitModels();
		menu.SetActive(false);
		buffView.SetActive(false);
		relation.SetActive(false);
	}

	// The unit models: no horse (only mounted models hold one), panel, speaker and goal are set at run time.
	static void UnitModels()
	{
		object assets = Find("AssetManager").GetMethod("GetInstance").Invoke(null, null);
		MethodInfo load = assets.GetType().GetMethod("LoadAsset");
		foreach (string table in new[] { "unitDatas", "propDatas" })
			foreach (object unit in (Array)Find("ClientData").GetField(table, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
			{
				string path = (string)unit.GetType().GetMethod("GetModelPath").Invoke(unit, null);
				if (string.IsNullOrEmpty(path)) continue;
				PrefabWithout(load.Invoke(assets, new object[] { path, null }) as GameObject, "Unit", "Horse", "panel", "Speaker", "questGoal");
			}
	}

	// Scene "Base", the older lobby: LobbyMode with its camera and its panels (hidden until an icon
	// opens one), and the flying icons under Icons/Home and Icons/Guild, each calling OnIconClick(ID).
	static void Base()
	{
		if (Find("LobbyMode") == null) return;
		GameObject root = new GameObject("LobbyMode");
		root.SetActive(false);
		Component lobby = Add(root, "LobbyMode");
		GameObject cam = Child(root, "MainCamera");
		cam.AddComponent<Camera>();
		Set(lobby, "MainCamera", Add(cam, "AutoCamara"));
		Set(lobby, "CameraPositionBase", new[] { Vector3.zero });
		Set(lobby, "CameraRotationBase", new[] { Vector3.zero });
		string[][] panels = { new[] { "TeamPanel", "TeamPanel" }, new[] { "QuestPanel", "QuestPanel" }, new[] { "SNSPanel", "SNSPanel" },
			new[] { "RaidPanel", "RaidPanel" }, new[] { "PVPPanel", "PVPSelectorPanel" }, new[] { "itemPanel", "ItemPanel" }, new[] { "giftPanel", "GiftPanel" },
			new[] { "BuyGemsPanel", "BuyGemsPanel" }, new[] { "SystemPanel", "SystemPanel" }, new[] { "lotteryPanel", "LotteryPanel" } };
		foreach (string[] panel in panels)
		{
			GameObject go = Child(root, panel[1]);
			go.SetActive(false);
			go.AddComponent<UIPanel>();
			Component c = Add(go, panel[1]);
			Set(lobby, panel[0], panel[1] == "RaidPanel" ? (object)go : c);
		}
		Prepare(root);
		// The panels' buttons, and the gift panel's card (a receive button on each gift).
		GameObject sysGo = Child(root, "SystemPanel");
		Component sys = Of(sysGo, "SystemPanel");
		Button(Child(sysGo, "TransferButton"), sys, "TransformAccount");
		Button(Child(sysGo, "InviteCodeButton"), sys, "GetInviteCode");
		Button(Child(sysGo, "PushButton"), sys, "SwitchPush");
		Button(Child(sysGo, "CloseButton"), sys, "Close");
		GameObject giftGo = Child(root, "GiftPanel");
		Component gift = Of(giftGo, "GiftPanel");
		Set(gift, "giftCards", Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("GiftCard"))));
		// The card's panel is this one (a blank panel in each card would reload the list as it opens).
		Set(Add(Field(gift, "itemPrefab"), "GiftCard"), "parent", gift);
		Component giftCard = Holding(gift, "itemPrefab", "GiftCard");
		Button(Field(giftCard, "Receive"), giftCard, "ClickButton");
		Button(Field(giftCard, "DismissBtn"), giftCard, "DismissGiftUnit");
		Templates(giftGo, giftCard);
		Button(Child(giftGo, "ReceiveAllButton"), gift, "ReceiveAllGift");
		Button(Child(giftGo, "CloseButton"), gift, "Close");
		// The loading cover fades its own panel.
		GameObject loading = Field(lobby, "LoadingPanel");
		if (loading.GetComponentInChildren<UIPanel>() == null) loading.AddComponent<UIPanel>();
		LegacyShop(Child(root, "ItemPanel"));
		LegacyGacha(Child(root, "LotteryPanel"));
		LegacyBuyGems(Child(root, "BuyGemsPanel"));
		// The next-stage button (GoNextStageButton, whose button is the lobby's LobbyGoNextStageButton)
		// shares the quest list's difficulty dialog; Enter shows it.
		Component next = Get(lobby, "nextStageButton") as Component;
		OwnParent(lobby, "LobbyGoNextStageButton", Switch(next.gameObject).GetComponent<UIButton>());
		next.gameObject.SetActive(false);
		LegacyQuest(Child(root, "QuestPanel"), Of(Child(root, "ItemPanel"), "ItemPanel"), next);
		// The login calendar (ShowDailyPanel): a RewardCard a day, without the new lobby's page, day marks,
		// info card and unit card; hidden until it shows with the message box, whose OK button hides it.
		Component daily = Get(lobby, "dailyRewardPanel") as Component;
		foreach (string f in new[] { "RewardPrefab", "BonusReward" })
		{
			Component card = Holding(daily, f, "RewardCard");
			AfterFill.Add(daily.gameObject, () =>
			{
				Clear(card, new[] { "parent", "RewardStatusBGSprite", "InfoTarget", "UnitSprite" });
				card.gameObject.SetActive(false);
			});
		}
		daily.gameObject.SetActive(false);
		Component box = Get(lobby, "MessageBox") as Component;
		GameObject ok = Field(box, "OKButton");
		ok.AddComponent<GuildShowOnClick>().Set(ok, daily.gameObject);
		LegacySNS(Child(root, "SNSPanel"));
		LegacyPvP(Child(root, "PVPSelectorPanel"));
		LegacyRaid(Child(root, "RaidPanel"));
		LegacyTeam(Child(root, "TeamPanel"), lobby);
		root.SetActive(true);
		GameObject icons = new GameObject("Icons");
		foreach (string id in new[] { "icon_quest", "icon_team", "icon_pvp", "icon_sns", "icon_shop", "icon_gift", "icon_sys", "icon_buygems", "icon_gacha", "icon_raid", "Guild/icon_chat" })
		{
			GameObject icon = Child(Child(icons, id.StartsWith("Guild/") ? "Guild" : "Home"), id.Replace("Guild/", ""));
			Child(icon, "Sprite").AddComponent<UISprite>();
			Child(icon, "Label").AddComponent<UILabel>();
			icon.AddComponent<UIButton>();
			Component fly = Add(icon, "FlyingIconObject");
			Set(fly, "ID", icon.name);
			// Each icon follows its building (here the icon itself) through the lobby's camera.
			Set(fly, "Owner", icon);
		}
	}

	// The older lobby's shop (ItemPanel): its list tabs, the card (ItemInfo: a click buys or uses
	// it) and the amount dialog (BuyItemPanel) whose parent is this panel.
	static void LegacyShop(GameObject go)
	{
		Component panel = Of(go, "ItemPanel");
		if (panel == null) return;
		Button(Child(go, "ItemButton"), panel, "OpenItemList");
		Button(Child(go, "ShopButton"), panel, "OpenShopList");
		Button(Field(panel, "skillButton"), panel, "OpenSkillList");
		Button(Field(panel, "kpShopButton"), panel, "OpenKPShopList");
		Button(Child(go, "CloseButton"), panel, "CloseProcess");
		Component card = Holding(panel, "ItemPrefab", "ItemInfo");
		Button(card.gameObject, card, "onItemClick");
		Component buy = Get(panel, "buyItemPanel") as Component;
		OwnParent(buy, "parent", panel);
		Button(Child(buy.gameObject, "UpButton"), buy, "AmountUp");
		Button(Child(buy.gameObject, "DownButton"), buy, "AmountDown");
		Button(Child(buy.gameObject, "OKButton"), buy, "Commit");
		Button(Child(buy.gameObject, "CloseButton"), buy, "Close");
		// The dialogs start hidden: the panel opens and closes each once as it opens.
		buy.gameObject.SetActive(false);
		Field(panel, "DifficultyPanel").SetActive(false);
	}

	// The older lobby's quest list (QuestPanel): its tabs (each with its caption), the area cards
	// (a click lists the area's quests), the title card (back to the areas) and the quest cards
	// (GoStage: the difficulty dialog, or the shop's AP items when AP is short). The quest list,
	// the shop and the next-stage button share one difficulty dialog under the lobby; its buttons
	// start the stage.
	static void LegacyQuest(GameObject go, Component shop, Component next)
	{
		Component panel = Of(go, "QuestPanel");
		if (panel == null) return;
		foreach (string[] tab in new[] { new[] { "mainBtn", "openMainQuest" }, new[] { "branchBtn", "openBranchQuest" }, new[] { "irregularBtn", "openIrregularQuest" } })
		{
			GameObject btn = Field(panel, tab[0]);
			Child(btn, "Label").AddComponent<UILabel>();
			Button(btn, panel, tab[1]);
		}
		Button(Child(go, "CloseButton"), panel, "Close");
		Component area = CardOf(panel, "QuestAreaCardPrefab", "QuestAreaInfo");
		area.gameObject.AddComponent<UIButton>();
		Component title = CardOf(panel, "AreaTitlePrefab", "QuestTitleInfo");
		Button(title.gameObject, title, "BackArea");
		Component quest = CardOf(panel, "QuestCardPrefab", "QuestInfo");
		Button(quest.gameObject, quest, "GoStage");
		Templates(go, area, title, quest);
		GameObject diff = Child(go.transform.parent.gameObject, "QuestDiffPanel");
		Component dialog = Of(diff, "QuestDiffPanel") ?? Add(diff, "QuestDiffPanel");
		EngineHost.FillReferences(diff);
		// Its difficulty buttons (the quest's three levels), each starting the stage at its own.
		for (int d = 0; d < 3; d++)
			Switch(Child(diff, "Difficulty" + d + "Button")).AddComponent<GuildArgClick>().Set(dialog, "GoStage", d, null);
		diff.SetActive(false);
		OwnParent(panel, "diffcultyPanel", dialog);
		if (shop != null) OwnParent(shop, "DifficultyPanel", dialog);
		if (next != null) OwnParent(next, "DifficultyPanel", dialog);
	}

	// The older lobby's chat board (SNSPanel): the room's posts (a post's card asks to befriend its
	// writer), the friend list, and its dialogs (post, change room, befriend), hidden until opened.
	static void LegacySNS(GameObject go)
	{
		Component panel = Of(go, "SNSPanel");
		if (panel == null) return;
		Set(panel, "Cards", Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("SNSCardObject"))));
		Button(Child(go, "PostButton"), panel, "OpenInputBox");
		Button(Child(go, "RoomButton"), panel, "OpenChangeRoom");
		Button(Child(go, "FriendButton"), panel, "OpenFriendList");
		Button(Child(go, "RoomListButton"), panel, "UpdateRoom");
		Button(Child(go, "CloseButton"), panel, "Close");
		Set(Add(Field(panel, "ChatObjectPrefab"), "ChatObject"), "parent", panel);
		Component chat = Holding(panel, "ChatObjectPrefab", "ChatObject");
		chat.gameObject.AddComponent<UIButton>();
		Set(Add(Field(panel, "FriendObjectPrefab"), "FriendObject"), "parent", panel);
		Component friend = Holding(panel, "FriendObjectPrefab", "FriendObject");
		Button(Field(friend, "ChannelButton"), friend, "OpenChannel");
		Button(Field(friend, "AcceptButton"), friend, "Accept");
		Button(Field(friend, "RejectButton"), friend, "Reject");
		Button(Field(friend, "DeleteButton"), friend, "DeleteFriend");
		string[][] dialogs = { new[] { "PostInputPanel", "panel", "Send", "Cancel" }, new[] { "ChangeRoomPanel", "parent", "OK", "No" },
			new[] { "addFriendPanel", "Parent", "Send", "Cancel" } };
		foreach (string[] d in dialogs)
		{
			Component dialog = Get(panel, d[0]) as Component;
			OwnParent(dialog, d[1], panel);
			Button(Child(dialog.gameObject, "OKButton"), dialog, d[2]);
			Button(Child(dialog.gameObject, "CancelButton"), dialog, d[3]);
			dialog.gameObject.SetActive(false);
		}
	}

	// The older lobby's raid rooms (RaidPanel): the room list (a host's card joins its room), the
	// waiting room's member cards, and its buttons (new room, refresh, start, close).
	static void LegacyRaid(GameObject go)
	{
		Component panel = Of(go, "RaidPanel");
		if (panel == null) return;
		foreach (string[] card in new[] { new[] { "RaidHostObjectPrefab", "RaidHostObject" }, new[] { "RaidMemberObjectPrefab", "RaidMemberObject" } })
		{
			Set(Add(Field(panel, card[0]), card[1]), "parent", panel);
			Holding(panel, card[0], card[1]);
		}
		Button(Child(go, "CreateButton"), panel, "createNewRaid");
		Button(Child(go, "RefreshButton"), panel, "UpdateRoom");
		Button(Field(panel, "StartButton"), panel, "StartRaid");
		Button(Child(go, "CloseButton"), panel, "Close");
	}

	/// <summary>The card prefab in field of panel holding type, whose theParent is panel.</summary>
	// The older lobby's PvP list (PVPSelectorPanel): a card per opponent (PVPObject: a click asks
	// before the battle on a PvP map) and its close button.
	static void LegacyPvP(GameObject go)
	{
		Component panel = Of(go, "PVPSelectorPanel");
		if (panel == null) return;
		Set(panel, "Cards", Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("PVPObject"))));
		Set(Add(Field(panel, "itemPrefab"), "PVPObject"), "parent", panel);
		Component card = Holding(panel, "itemPrefab", "PVPObject");
		Button(card.gameObject, card, "onClick");
		Templates(panel.gameObject, card);
		Button(Child(go, "CloseButton"), panel, "Close");
	}

	// A list's card templates wait in an inactive holder, so only their copies show in the list.
	static void Templates(GameObject list, params Component[] cards)
	{
		GameObject holder = Child(list, "Prefabs");
		holder.SetActive(false);
		foreach (Component card in cards) card.transform.SetParent(holder.transform, false);
	}

	static Component CardOf(Component panel, string field, string type)
	{
		Set(Add(Field(panel, field), type), "theParent", panel);
		return Holding(panel, field, type);
	}

	// The older lobby's gacha (LotteryPanel): a card per lottery (and per combo) asking before the draw.
	static void LegacyGacha(GameObject go)
	{
		Component panel = Of(go, "LotteryPanel");
		if (panel == null) return;
		Set(panel, "lotteryCards", Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("LotteryCard"))));
		Set(Add(Field(panel, "itemPrefab"), "LotteryCard"), "parent", panel);
		Component card = Holding(panel, "itemPrefab", "LotteryCard");
		Button(card.gameObject, card, "OnClick");
		Templates(go, card);
		Button(Child(go, "CloseButton"), panel, "Close");
	}

	// The older lobby's team panel (TeamPanel, opened by LobbyMode.handleLaunchTeamPanel from the lobby's
	// TeamButton): its views (members, all units), a card per unit (UnitInfo: its change button
	// deploys or withdraws it, a tap opens the unit's detail), the detail (UnitDetailInfo: browse,
	// story, skills, dismiss) beside the panel, and the skill list (SkillSelector) it opens.
	static void LegacyTeam(GameObject go, Component lobby)
	{
		Component panel = Of(go, "TeamPanel");
		if (panel == null) return;
		Button(Child(lobby.gameObject, "TeamButton"), lobby, "handleLaunchTeamPanel");
		Button(Field(panel, "Button1stTeam"), panel, "SelectTeam1st");
		Button(Field(panel, "Button2ndTeam"), panel, "SelectTeam2nd");
		foreach (string b in new[] { "Button1stTeam", "Button2ndTeam" }) Child(Field(panel, b), "Label").AddComponent<UILabel>();
		Button(Child(go, "CloseButton"), panel, "Close");
		Set(Add(Field(panel, "UnitCardPrefab"), "UnitInfo"), "TeamPanel", panel);
		Component card = Holding(panel, "UnitCardPrefab", "UnitInfo");
		card.gameObject.AddComponent<UIButton>();
		Button(Field(card, "ChangeButton"), card, "ChanegeTeam");
		Component detail = Holding(panel, "UnitDetailInfo", "UnitDetailInfo");
		detail.transform.SetParent(lobby.transform, false);
		detail.gameObject.SetActive(false);
		detail.gameObject.AddComponent<UIPanel>();
		GameObject story = Field(detail, "StoryGroup");
		Child(story, "Label").AddComponent<UILabel>();
		Child(story, "Grid").AddComponent<UIGrid>();
		story.AddComponent<UIScrollView>();
		string[][] buttons = { new[] { "dismissButton", "Dismiss" }, new[] { "Skill1", "OnSkillClick1" }, new[] { "Skill2", "OnSkillClick2" },
			new[] { "Skill3", "OnSkillClick3" }, new[] { "PSkill", "PSkillInfo" } };
		foreach (string[] b in buttons) Button(Field(detail, b[0]), detail, b[1]);
		Button(Child(detail.gameObject, "StoryButton"), detail, "TriggerCharacterStory");
		Button(Child(detail.gameObject, "NextButton"), detail, "NextDetailInfo");
		Button(Child(detail.gameObject, "LastButton"), detail, "LastDetailInfo");
		Button(Child(detail.gameObject, "CloseButton"), detail, "Close");
		Component selector = Get(lobby, "SkillSelector") as Component;
		selector.gameObject.SetActive(false);
		if (selector.GetComponent<UIPanel>() == null) selector.gameObject.AddComponent<UIPanel>();
		Component skill = Holding(selector, "ItemPrefab", "ItemInfo");
		Button(skill.gameObject, skill, "onItemClick");
		Button(Child(selector.gameObject, "CloseButton"), selector, "CloseProcess");
	}

	// The older lobby's gem shop (BuyGemsPanel): a card per billing product, its button buying it.
	static void LegacyBuyGems(GameObject go)
	{
		Component panel = Of(go, "BuyGemsPanel");
		if (panel == null) return;
		Set(panel, "BuyGemsCards", Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("BuyGemsCards"))));
		Set(Add(Field(panel, "ItemPrefab"), "BuyGemsCards"), "parent", panel);
		Component card = Holding(panel, "ItemPrefab", "BuyGemsCards");
		Button(Field(card, "MoneyButton"), card, "ClickButton");
		Button(Child(go, "CloseButton"), panel, "Close");
	}

	/// <summary>Points c.field at owner, dropping the blank placeholder the scene filling made under c.</summary>
	static void OwnParent(Component c, string field, Component owner)
	{
		Component placeholder = Get(c, field) as Component;
		if (placeholder != null && placeholder.transform.parent == c.transform) UnityEngine.Object.DestroyImmediate(placeholder.gameObject);
		Set(c, field, owner);
	}

	// Scene "Team", the older lobby's team scene (TeamMode): the main menu (its buttons open the team
	// view, the unit list, the library and the skill list; the back button shows it again and hides
	// them), the team view (UISelectTeam, four slot cards), the unit list (UISelectorChar, whose grid
	// holds TeamMode's cards of UI/Prefab/ui2/CharCard), the skill list and the unit's status view.
	static void Team()
	{
		if (Find("TeamMode") == null) return;
		GameObject root = new GameObject("TeamMode");
		root.SetActive(false);
		Component mode = Add(root, "TeamMode");
		GameObject menu = Child(root, "MainMenu");
		Component menuSwitch = Add(menu, "SwitchSelector");
		string[][] views = { new[] { "SelectTeam", "UISelectTeam" }, new[] { "CharSelector", "UISelectorChar" }, new[] { "SkillSelector", "UISelectorSkill" }, new[] { "StatusView", "UIStatusView" } };
		Component[] v = new Component[views.Length];
		for (int i = 0; i < views.Length; i++)
		{
			GameObject go = Child(root, views[i][0]);
			go.SetActive(false);
			v[i] = Add(go, views[i][1]);
			if (i < 3) Set(v[i], i == 0 ? "mainMenu" : "Switch", i == 0 ? menuSwitch : Add(go, "SwitchSelector"));
		}
		Component team = v[0], chars = v[1], skills = v[2], status = v[3];
		foreach (Component c in new[] { team, chars, skills }) Set(c, "OpenView", status);
		Set(mode, "mainMenu", menu);
		Set(mode, "charSelector", chars);
		Set(team, "charSelector", chars);
		Set(chars, "grid", Child(chars.gameObject, "Grid").AddComponent<UIGrid>());
		Set(status, "teamPanel", team);
		Set(status, "skillPanel", skills);
		Set(status, "parent", chars);
		// The team view's four slots (a click picks or moves a unit into that slot).
		IList cards = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Find("UnitCard")));
		for (int i = 0; i < 4; i++)
		{
			GameObject card = Child(Child(team.gameObject, "Cards"), "Card" + i);
			cards.Add(Add(card, "UnitCard"));
			Button(card, Add(card, "UISelectorNode"), "Select");
		}
		Set(team, "cards", cards);
		GameObject prefab = Resources.Load("UI/Prefab/ui2/CharCard", typeof(GameObject)) as GameObject;
		Component node = Of(prefab, "UISelectorNode") ?? Add(prefab, "UISelectorNode");
		if (Of(prefab, "UnitCard") == null) Add(prefab, "UnitCard");
		Button(prefab, node, "Select");
		EngineHost.FillReferences(prefab);
		Set(chars, "unitCardPrefab", prefab);
		Prepare(root);
		// The status view's tip boxes are panels of their own.
		foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
			if (mb.GetType().Name == "TipsHintBox" && mb.GetComponent<UIPanel>() == null) mb.gameObject.AddComponent<UIPanel>();
		foreach (Component c in new[] { menuSwitch, (Component)Get(chars, "Switch"), (Component)Get(skills, "Switch"), Add(team.gameObject, "SwitchSelector") })
		{
			Set(c, "GOListDisable", new GameObject[0]);
			Set(c, "GOListEnable", new GameObject[0]);
		}
		// The menu shows itself and hides the views; its buttons hide it and open one.
		Set(menuSwitch, "GOListDisable", new[] { team.gameObject, chars.gameObject, skills.gameObject, status.gameObject, Field(status, "BGObject"), Field(status, "ModelViewer") });
		string[][] menuButtons = { new[] { "TeamButton", "ChooseTeammate", "Open" }, new[] { "UnitsButton", "Open" }, new[] { "LibraryButton", "OpenCharLibrary" }, new[] { "SkillsButton", "Open" } };
		Component[] opens = { team, chars, chars, skills };
		for (int i = 0; i < menuButtons.Length; i++)
		{
			GameObject btn = Child(menu, menuButtons[i][0]);
			for (int m = 1; m < menuButtons[i].Length; m++) Button(btn, opens[i], menuButtons[i][m]);
			Button(btn, menuSwitch, "CloseSelf");
		}
		Button(Field(mode, "backButton"), menuSwitch, "Open");
		Button(Child(team.gameObject, "NextButton"), team, "GoNextTeam");
		Button(Child(team.gameObject, "PrevButton"), team, "GoPrevTeam");
		Button(Child(team.gameObject, "PropertyButton"), team, "CycleDisplayProperty");
		Button(Child(team.gameObject, "CloseButton"), team, "Close");
		Button(Field(chars, "Cancel"), chars, "BackLastPage");
		// The status view: its team button moves this unit into a slot (the team view in mode 1).
		Button(Field(status, "teamEditButton"), team, "SwapTeammate");
		Button(Field(status, "teamEditButton"), status, "Close");
		Button(Field(status, "teamEditButton"), team, "Open");
		// The story's text drags in its scroll view by its collider.
		Field(Get(status, "StoryGroup") as Component, "Detail").AddComponent<BoxCollider>();
		Button(Field(status, "dismissButton"), status, "Dismiss");
		Button(Field(status, "promoteButton"), status, "ClickPromotion");
		for (int i = 1; i <= 3; i++) Button(Field(status, "Skill" + i), status, "SelectSkillSlot" + i);
		Button(Field(skills, "unequipButton"), status, "UnequipSkill");
		Button(Field(skills, "cancelButton"), skills, "Close");
		root.SetActive(true);
	}

	// The story editor (played from the editor; the code loads no such scene): EventEditor with its
	// camera (the preview, a copy of UI/Prefab/EventMode2, goes under it), the file list (typing in
	// the search field lists the files; a card opens one), the line list (a card shows that line),
	// the line's fields and the editing buttons.
	static void EventEditorScene()
	{
		GameObject root = Root("EventEditor", "EventEditor");
		Component editor = Of(root, "EventEditor");
		if (editor == null) return;
		Set(editor, "Camera", Child(Child(root, "UIRoot"), "Camera").AddComponent<Camera>());
		GameObject prefabs = Child(root, "Prefabs");
		prefabs.SetActive(false);
		foreach (string[] list in new[] { new[] { "skillPanel", "FileList" }, new[] { "dialogPanel", "DialogListPanel" } })
		{
			GameObject panel = Child(root, list[0]);
			Component c = Add(panel, list[1]);
			Set(c, "scrollView", panel.AddComponent<UIScrollView>());
			Set(c, "grid", Child(panel, "Grid").AddComponent<UIGrid>());
			GameObject card = Child(prefabs, list[1] + "Card");
			Component dc = Add(card, "DialogCard");
			Set(dc, "skillName", Child(card, "Label").AddComponent<UILabel>());
			Button(card, dc, "select");
			Set(c, "DialogPrefab", card);
			Set(editor, list[0], panel);
		}
		foreach (string field in new[] { "FileName", "faceid", "background", "musicFilter", "newName", "cg", "InputSearch" })
		{
			Input(root, field, Child(Child(root, field), "Label").AddComponent<UILabel>());
			Set(editor, field, Child(root, field).GetComponent<UIInput>());
		}
		UIInput search = Child(root, "InputSearch").GetComponent<UIInput>();
		search.onChange.Add(new EventDelegate((MonoBehaviour)editor, "onSearchChange"));
		foreach (string field in new[] { "musicList", "commandList", "nameList" })
			Set(editor, field, Child(root, field).AddComponent<UIPopupList>());
		foreach (string field in new[] { "musicLab", "commandLab", "selectName" })
			Set(editor, field, Child(root, field).AddComponent<UILabel>());
		Set(editor, "sound", Child(root, "sound").AddComponent<UIToggle>());
		foreach (string method in new[] { "save", "newFile", "add", "remove", "up", "down", "editMessage", "addNewName", "removeNewName" })
			Button(Child(root, method + "Button"), editor, method);
		EmptyFields empty = root.AddComponent<EmptyFields>();
		empty.target = editor;
		empty.fields = new[] { "em" };
		Prepare(root);
		// The preview prefab: its speaker's name sits in a box of its own (hidden between speakers).
		GameObject preview = Resources.Load("UI/Prefab/EventMode2") as GameObject;
		Component em = Of(preview, "EventMode2");
		if (em != null) OwnParent(em, "NameLabel", Child(Child(preview, "NameBox"), "NameLabel").AddComponent<UILabel>());
		if (em != null) PreviewButtons(preview, em);
	}

	// The preview's own buttons, as on the lobby's story player: next (Next with its parameter left
	// unset in the scene, so false: the line is read, not replayed), skip, and the log.
	static void PreviewButtons(GameObject preview, Component em)
	{
		EngineHost.FillReferences(preview);
		GameObject next = Switch(Child(preview, "NextButton"));
		if (next.GetComponent<GuildArgClick>() == null) next.AddComponent<GuildArgClick>().Set(em, "Next", false, null);
		Button(Child(preview, "SkipButton"), em, "Skip");
		StoryLog(preview, em);
	}

	// The model and skill viewer (played from the editor; the code loads no such scene): PreviewMode
	// with its camera (CameraMovement turns the camera's parent), the model's root, the unit panel
	// (the id field and its buttons), the weapon list and the skill list (the list button builds a
	// card per skill, the filter button shows them; a card plays its skill on the model).
	static void PreviewScene()
	{
		GameObject root = Root("PreviewMode", "PreviewMode");
		Component mode = Of(root, "PreviewMode");
		if (mode == null) return;
		GameObject pivot = Child(root, "CameraRoot");
		GameObject cam = Child(pivot, "Camera");
		cam.AddComponent<Camera>();
		Component move = Add(cam, "CameraMovement");
		Set(move, "Parent", pivot);
		Set(mode, "MainCamera", move);
		Component model = Add(Child(root, "ModelRoot"), "ModelRoot");
		Set(mode, "SceneRoot", model);
		// The avatars and the horse are made at run time; the unit models hold no horse or panel.
		EmptyFields empty = root.AddComponent<EmptyFields>();
		empty.target = model;
		empty.fields = new[] { "myUnit", "myUnitMale", "myUnitFemale", "HorseModel" };
		// Nor does any model the viewer loads (any id typed): no horse, no battle panel.
		EngineHost.NotInPrefabs.Add(Find("Horse"));
		EngineHost.NotInPrefabs.Add(Find("UnitPanel"));
		string folder = Application.dataPath + "/Bundles/Resources/Unit/";
		List<string> units = new List<string> { "2000" };
		if (Directory.Exists(folder)) foreach (string file in Directory.GetFiles(folder, "*.prefab")) units.Add(Path.GetFileNameWithoutExtension(file));
		object assets = Find("AssetManager").GetMethod("GetInstance").Invoke(null, null);
		foreach (string id in units)
			PrefabWithout(assets.GetType().GetMethod("LoadAsset").Invoke(assets, new object[] { "Unit/" + id + ".prefab", null }) as GameObject, "Unit", "Horse", "panel", "Speaker", "questGoal");
		GameObject unit = Child(root, "UnitPanel");
		Component panel = Add(unit, "ChangeUnitPanel");
		Input(unit, "InputID", Child(unit, "IDLabel").AddComponent<UILabel>());
		Set(panel, "InputID", Child(unit, "InputID").GetComponent<UIInput>());
		Set(mode, "UnitPanel", panel);
		foreach (string method in new[] { "ChangeUnit", "ChangeU_Next", "ChangeU_Last" })
			Button(Child(unit, method + "Button"), panel, method);
		GameObject prefabs = Child(root, "Prefabs");
		prefabs.SetActive(false);
		foreach (string[] list in new[] { new[] { "SkillPanel", "SkillPreviewPanel", "skillCardPrefab", "MP_SkillCard", "UseSkill" }, new[] { "WeaponPanel", "WeaponList", "DialogPrefab", "WeaponCard", "select" } })
		{
			GameObject go = Child(root, list[0]);
			Component c = Add(go, list[1]);
			Set(c, "scrollView", go.AddComponent<UIScrollView>());
			Set(c, "grid", Child(go, "Grid").AddComponent<UIGrid>());
			GameObject card = Child(prefabs, list[3]);
			Component cc = Add(card, list[3]);
			Set(cc, "skillName", Child(card, "Label").AddComponent<UILabel>());
			Button(card, cc, list[4]);
			Set(c, list[2], card);
			Set(mode, list[0], go);
		}
		Component skills = Of(Field(mode, "SkillPanel"), "SkillPreviewPanel");
		Button(Child(root, "SkillListButton"), skills, "InitialList");
		Button(Child(root, "FilterButton"), skills, "FilterSkillList");
		Button(Child(root, "SkillButton"), mode, "ControlSkillPanel");
		Button(Child(root, "WeaponButton"), mode, "showWeapon");
		Prepare(root);
	}

	// The stage editor (played from the editor): the battle scene with StagePreviewMode in place of
	// StageMode, its edit panel (mode label and the map/decor/setting lists, the id field, the
	// area and stage fields, the message panel with its button prefab, the new-stage panel) and
	// the editing cubes' root; the editor's keys come from the host's key command.
	static void StagePreview()
	{
		Stage();
		GameObject stageMode = GameObject.Find("StageMode");
		if (stageMode != null) UnityEngine.Object.DestroyImmediate(stageMode);
		GameObject root = Root("StagePreviewMode", "StagePreviewMode", "StagePreviewInputHandler");
		Component mode = Of(root, "StagePreviewMode");
		if (mode == null) return;
		foreach (string field in new[] { "UIMenuObject", "UIBuffViewObject", "UIBuffRelationObject" })
			Child(root, field).AddComponent<UIPanel>();
		foreach (string field in new[] { "UIMenuObject", "UIBuffViewObject", "UIBuffRelationObject" })
			Set(mode, field, Child(root, field));
		// The unit models once its Awake has read the tables (started as the first scene, the stage's had none).
		AfterFill.Add(new GameObject("SelectTileRoot"), UnitModels);
		GameObject edit = Child(root, "EditPanel");
		Set(mode, "modeLabel", Child(edit, "ModeLabel").AddComponent<UILabel>());
		Input(edit, "AssetInput", Child(edit, "AssetLabel").AddComponent<UILabel>());
		Set(mode, "assertLabel", Child(edit, "AssetInput").GetComponent<UIInput>());
		Input(edit, "AreaInput", Child(edit, "AreaLabel").AddComponent<UILabel>());
		Set(mode, "InputAreaId", Child(edit, "AreaInput").GetComponent<UIInput>());
		Input(edit, "StageInput", Child(edit, "StageLabel").AddComponent<UILabel>());
		Set(mode, "InputStageId", Child(edit, "StageInput").GetComponent<UIInput>());
		string[] settings = { "namePanel", "themePanel", "levelPanel", "numsPanel", "widthPanel", "heightPanel" };
		foreach (string list in new[] { "mapModelist", "decorModelist", "settingModelist" })
			Set(mode, list, Child(edit, list));
		GameObject setting = Child(edit, "settingModelist");
		foreach (string panel in settings) Input(Child(setting, panel), "Input", Child(Child(setting, panel), "Label").AddComponent<UILabel>());
		Button(Child(setting, "ResetButton"), mode, "resetQuest");
		Child(edit, "decorModelist").SetActive(false);
		setting.SetActive(false);
		Button(Child(edit, "ModeButton"), mode, "changMode");
		Button(Child(edit, "SaveButton"), mode, "output");
		Button(Child(edit, "ChangeButton"), mode, "ChangeStagePreview");
		Button(Child(edit, "ShowAllButton"), mode, "enabledAllObj");
		// The message panel (a label, and YES/NO copies of the button prefab) and the new-stage panel.
		GameObject msg = Child(root, "MsgPanel");
		Set(mode, "msgPanel", msg.AddComponent<UIPanel>());
		Child(msg, "Label").AddComponent<UILabel>();
		// The prefabs (under a hidden holder, so only their copies show).
		GameObject prefabs = Child(root, "Prefabs");
		prefabs.SetActive(false);
		GameObject msgBtn = Child(prefabs, "MsgButton");
		Child(msgBtn, "Label").AddComponent<UILabel>();
		Set(mode, "msgBtn", msgBtn);
		GameObject newPanel = Child(prefabs, "NewPanel");
		foreach (string panel in settings) Input(Child(newPanel, panel), "Input", Child(Child(newPanel, panel), "Label").AddComponent<UILabel>());
		Child(newPanel, "createButton");
		Child(newPanel, "cancelButton");
		Set(mode, "NewPanelPrefab", newPanel);
		GameObject cube = Child(prefabs, "SelectCube");
		Add(cube, "SelectCube");
		cube.AddComponent<MeshRenderer>();
		Set(mode, "selectTilePrefab", cube);
		Prepare(root);
		// Its tip box is a panel of its own, as the stage's is.
		GameObject tips = Field(mode, "Tips");
		if (tips.GetComponent<UIPanel>() == null) tips.AddComponent<UIPanel>();
		Field(mode, "addFriendPanel").SetActive(false);
		GameObject uiCamera = Child(Field(mode, "StageUI"), "UICamera");
		uiCamera.AddComponent<Camera>();
		uiCamera.AddComponent<UICamera>();
	}

	// ---- building blocks ----

	static Type Find(string name)
	{
		Type t = game.GetType(name);
		if (t == null && !Missing.Contains(name)) Missing.Add(name);
		return t;
	}

	static Component Add(GameObject go, string type)
	{
		Type t = Find(type);
		return t == null ? null : go.AddComponent(t);
	}

	static Component Of(GameObject go, string type)
	{
		Type t = go == null ? null : Find(type);
		return t == null ? null : go.GetComponent(t);
	}

	/// <summary>One root object named name holding the classes (those in the build); Prepare it after.</summary>
	static GameObject Root(string name, params string[] types)
	{
		GameObject root = new GameObject(name);
		foreach (string t in types) Add(root, t);
		return root;
	}

	/// <summary>One root per class, named after it.</summary>
	static void Roots(params string[] types)
	{
		foreach (string t in types)
			if (Find(t) != null) Prepare(Root(t, t));
	}

	static GameObject Child(GameObject parent, string name)
	{
		Transform found = parent.transform.Find(name);
		if (found != null) return found.gameObject;
		GameObject go = new GameObject(name);
		go.transform.SetParent(parent.transform, false);
		return go;
	}

	/// <summary>The inspector's part: placeholders for the references, and the dialogs' buttons.</summary>
	static void Prepare(GameObject root)
	{
		EngineHost.FillReferences(root);
		foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
		{
			string type = mb.GetType().Name;
			if (type == "MessageBox" || type == "MessagePage")
			{
				Button(Field(mb, "OKButton"), mb, "OnOkCallback");
				Button(Field(mb, "YesButton"), mb, "OnYesCallback");
				Button(Field(mb, "NoButton"), mb, "OnNoCallback");
				// The button captions carry their Localizer, which the page switches on and off.
				string[] keys = { "OK", "Confirm", "Cancel" };
				string[] labels = { "OKStrLabel", "YesStrLabel", "NoStrLabel" };
				for (int i = 0; type == "MessagePage" && i < labels.Length; i++)
				{
					GameObject go = Field(mb, labels[i]);
					if (Of(go, "Localizer") == null) Localized(go, keys[i]);
				}
				// The input dialog's two text fields (ten and twenty characters wide), each showing its text on a label.
				if (type == "MessagePage")
					foreach (string box in new[] { "InputBoxTen", "InputBoxTweenty" })
					{
						GameObject go = Field(mb, box);
						if (go.GetComponent<UIInput>() == null) go.AddComponent<UIInput>().label = Child(go, "Label").AddComponent<UILabel>();
					}
			}
		}
	}

	/// <summary>Empties target's fields that the scene left empty (see EmptyFields).</summary>
	internal static void Clear(Component target, string[] fields)
	{
		foreach (string field in fields)
		{
			object placeholder = Get(target, field);
			Set(target, field, null);
			GameObject go = placeholder is Component ? ((Component)placeholder).gameObject : placeholder as GameObject;
			if (go != null) UnityEngine.Object.DestroyImmediate(go);
		}
	}

	static object Get(Component c, string field)
	{
		for (Type t = c == null ? null : c.GetType(); t != null; t = t.BaseType)
		{
			FieldInfo f = t.GetField(field, Fields | BindingFlags.DeclaredOnly);
			if (f != null) return f.GetValue(c);
		}
		return null;
	}

	static void Set(Component c, string field, object value)
	{
		for (Type t = c == null ? null : c.GetType(); t != null; t = t.BaseType)
		{
			FieldInfo f = t.GetField(field, Fields | BindingFlags.DeclaredOnly);
			if (f != null)
			{
				f.SetValue(c, value);
				return;
			}
		}
	}

	/// <summary>The object an inspector field points at (a GameObject, or a component's object).</summary>
	static GameObject Field(Component c, string field)
	{
		object v = Get(c, field);
		if (v is GameObject) return (GameObject)v;
		if (v is Component) return ((Component)v).gameObject;
		GameObject go = new GameObject(field);
		if (c != null) go.transform.SetParent(c.transform, false);
		return go;
	}

	/// <summary>Makes go a button that calls target.method.</summary>
	static void Button(GameObject go, Component target, string method)
	{
		if (go == null || target == null) return;
		UIButton button = go.GetComponent<UIButton>();
		if (button == null) button = go.AddComponent<UIButton>();
		// A scene sets each target once, however often the inspector's part is run over it.
		if (button.onClick.Exists(d => d.target == (MonoBehaviour)target && d.methodName == method)) return;
		button.onClick.Add(new EventDelegate((MonoBehaviour)target, method));
	}

	/// <summary>The prefab at path holding a type component whose fields (set at run time, not in the prefab) are empty.</summary>
	static void PrefabWithout(string path, string type, params string[] fields)
	{
		PrefabWithout(Resources.Load(path, typeof(GameObject)) as GameObject, type, fields);
	}

	static void PrefabWithout(GameObject prefab, string type, params string[] fields)
	{
		Type t = Find(type);
		if (prefab == null || t == null) return;
		Component c = prefab.GetComponent(t);
		foreach (string field in fields)
		{
			Component placeholder = Get(c, field) as Component;
			Set(c, field, null);
			if (placeholder != null && placeholder.gameObject != prefab) UnityEngine.Object.DestroyImmediate(placeholder.gameObject);
		}
	}

	/// <summary>Makes go call target.method(GameObject) when clicked (a UIEventListener, as the scene set it).</summary>
	static void Listener(GameObject go, Component target, string method)
	{
		if (go == null || target == null) return;
		UIEventListener.Get(go).onClick = (UIEventListener.VoidDelegate)Delegate.CreateDelegate(typeof(UIEventListener.VoidDelegate), target, method);
	}

	/// <summary>A text field under parent whose value shows on label.</summary>
	static void Input(GameObject parent, string name, UILabel label)
	{
		GameObject go = Child(parent, name);
		UIInput input = go.GetComponent<UIInput>();
		if (input == null) input = go.AddComponent<UIInput>();
		input.label = label;
	}

	// ---- commands ----

	/// <summary>Runs one command line; answers what it prints.</summary>
	public static string Execute(string line)
	{
		line = (line ?? string.Empty).Trim();
		if (line.Length == 0) return null;
		int space = line.IndexOf(' ');
		string cmd = space < 0 ? line : line.Substring(0, space);
		string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
		switch (cmd)
		{
			case "scene":
				Application.LoadLevel(rest);
				return null;
			case "click":
			{
				GameObject go = rest.Contains("#") ? Nth(rest) : GameObject.Find(rest);
				if (go == null) return "no active object: " + rest;
				go.SendMessage("OnClick");
				return null;
			}
			case "hold":
			{
				GameObject go = rest.Contains("#") ? Nth(rest) : GameObject.Find(rest);
				if (go == null) return "no active object: " + rest;
				go.SendMessage("OnPress", true);
				EngineHost.Step(30);
				go.SendMessage("OnPress", false);
				return null;
			}
			case "type":
			{
				int split = rest.IndexOf(' ');
				string path = split < 0 ? rest : rest.Substring(0, split);
				string text = split < 0 ? string.Empty : rest.Substring(split + 1);
				GameObject go = GameObject.Find(path);
				if (go == null) return "no active object: " + path;
				UIInput[] inputs = go.GetComponentsInChildren<UIInput>(false);
				if (inputs.Length == 0) return "no text field at " + path;
				UIInput input = inputs[0];
				input.value = text;
				return null;
			}
			case "slide":
			{
				int split = rest.LastIndexOf(' ');
				GameObject go = split < 0 ? null : GameObject.Find(rest.Substring(0, split));
				UISlider[] sliders = go == null ? new UISlider[0] : go.GetComponentsInChildren<UISlider>(false);
				float v;
				if (sliders.Length == 0 || !float.TryParse(rest.Substring(split + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return "slide PATH VALUE: no slider at " + rest;
				sliders[0].value = v;
				return null;
			}
			case "frames":
			{
				int n = DefaultFrames;
				if (rest.Length > 0 && !int.TryParse(rest, out n)) return "frames N: N is a number";
				EngineHost.Step(n);
				return null;
			}
			case "key":
			{
				KeyCode key;
				if (!Enum.TryParse(rest, out key)) return "key NAME: a key name (UpArrow, U, LeftShift...)";
				EngineHost.KeysDown.Add(key);
				return null;
			}
			case "screen":
				return Screen();
			case "set":
				return SetInspector(rest);
			case "tap":
				return Tap(rest);
			case "units":
				return UnitsOnField();
			case "quit":
				Quit = true;
				return null;
		}
		return "commands: click PATH | hold PATH | type PATH TEXT | slide PATH VALUE | key NAME | tap PATH | units | frames N | screen | scene NAME | set TYPE.FIELD VALUE | quit";
	}

	/// <summary>A finger's tap on the object at PATH (a battle map cell, TileRoot/Grid_X_Y): OnMouseDown, then OnMouseUp.</summary>
	static string Tap(string path)
	{
		GameObject go = GameObject.Find(path);
		if (go == null) return "no active object: " + path;
		// As the engine sends them: only to the object's scripts that have them (a skill button has no OnMouseDown).
		foreach (string message in new[] { "OnMouseDown", "OnMouseUp" })
			foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
				if (mb.gameObject == go && mb.GetType().GetMethod(message, Fields | BindingFlags.FlattenHierarchy) != null)
				{
					go.SendMessage(message);
					break;
				}
		return null;
	}

	/// <summary>The battle's units, one a line: index, team, owner, unit id, cell, HP, acted, run by the AI for a player who left.</summary>
	static string UnitsOnField()
	{
		SceneController sc = SceneController.GetInstance();
		if (sc == null || sc.Units == null) return "no battle";
		StringBuilder b = new StringBuilder();
		b.Append("  turn ").Append(sc.gameState.TurnCount).Append(" team ").Append(sc.gameState.CurrentTurn);
		if (sc.IsCoOp) b.Append(", to act: ").Append(MultiplayController.GetInstance().tokenHolderUID).Append(", host ").Append(MultiplayController.GetInstance().hostUID);
		b.Append('\n');
		foreach (Unit u in sc.Units)
			b.Append("  unit ").Append(u.initIdx).Append(" team ").Append(u.Team).Append(' ').Append(u.ownerUID).Append(' ').Append(u.UnitID)
				.Append(" at ").Append(u.gridPos.X).Append(',').Append(u.gridPos.Y).Append(" HP ").Append((int)u.HP)
				.Append(u.IsActived ? " acted" : string.Empty).Append(u.aiTakeOver ? " AI" : string.Empty).Append('\n');
		return b.ToString().TrimEnd('\n');
	}

	// Inspector values set with "set", by TYPE.FIELD.
	static readonly Dictionary<string, string> Inspector = new Dictionary<string, string>();

	static string SetInspector(string rest)
	{
		string[] parts = rest.Split(' ', 2);
		int dot = parts[0].IndexOf('.');
		Type type = dot < 0 || parts.Length < 2 ? null : game.GetType(parts[0].Substring(0, dot));
		if (type == null || type.GetField(parts[0].Substring(dot + 1), Fields) == null) return "set TYPE.FIELD VALUE: a field of a game class";
		Inspector[parts[0]] = parts[1];
		return null;
	}

	// A scene object gets the values set for its class, as its scene file gave them.
	static void ApplyInspector(Component c)
	{
		foreach (KeyValuePair<string, string> kv in Inspector)
			if (kv.Key.StartsWith(c.GetType().Name + "."))
			{
				FieldInfo f = c.GetType().GetField(kv.Key.Substring(c.GetType().Name.Length + 1), Fields);
				f.SetValue(c, Convert.ChangeType(kv.Value, f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
			}
	}

	/// <summary>The active labels' texts, each with its object's path, then the active buttons' paths.</summary>
	public static string Screen()
	{
		StringBuilder labels = new StringBuilder();
		StringBuilder buttons = new StringBuilder();
		// Through GetComponentsInChildren, which never adds a component (GetComponent on a prefab's
		// placeholder would).
		foreach (GameObject root in Objects())
		{
			if (root.transform.parent != null || !root.activeInHierarchy) continue;
			foreach (UILabel label in root.GetComponentsInChildren<UILabel>(false))
				if (label.enabled && !string.IsNullOrEmpty(label.text))
					labels.Append("  ").Append(PathOf(label.gameObject)).Append(": ").Append(label.text.Replace("\n", "\\n")).Append('\n');
			foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(false))
				if (mb is UIButton || mb is UIEventListener)
					buttons.Append("  ").Append(PathOf(mb.gameObject)).Append('\n');
		}
		return "scene " + Application.loadedLevelName + "\nlabels:\n" + labels + "buttons:\n" + buttons.ToString().TrimEnd('\n');
	}

	// The engine's live objects (its own list; the stand-in has no public call that lists them all).
	static IEnumerable<GameObject> Objects()
	{
		MethodInfo live = typeof(EngineHost).GetMethod("LiveObjects", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
		return (IEnumerable<GameObject>)live.Invoke(null, null);
	}

	/// <summary>"PATH#N": the Nth (from 1) active object at PATH, for list cards that share a name.</summary>
	static GameObject Nth(string pathAndIndex)
	{
		int hash = pathAndIndex.LastIndexOf('#');
		string path = pathAndIndex.Substring(0, hash);
		int n;
		if (!int.TryParse(pathAndIndex.Substring(hash + 1), out n)) return null;
		foreach (GameObject go in Objects())
			if (go.activeInHierarchy && PathOf(go) == path && --n == 0) return go;
		return null;
	}

	static string PathOf(GameObject go)
	{
		string path = go.name;
		for (Transform t = go.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
		return path;
	}
}

/// <summary>
/// A list card's click as the scene's button sent it: the page's method with the card.
/// </summary>
public class CardClick : MonoBehaviour
{
	public MonoBehaviour page;
	public string method;
	public Component card;

	public void Set(Component page, string method, Component card)
	{
		this.page = (MonoBehaviour)page;
		this.method = method;
		this.card = card;
	}

	void OnClick()
	{
		page.GetType().GetMethod(method).Invoke(page, new object[] { card });
	}
}

/// <summary>
/// A guild list card's button as the scene sent it: the page's method with the card's guild.
/// </summary>
public class GuildCardClick : MonoBehaviour
{
	public MonoBehaviour page;
	public string method;
	public Component card;

	public void Set(Component page, string method, Component card)
	{
		this.page = (MonoBehaviour)page;
		this.method = method;
		this.card = card;
	}

	void OnClick()
	{
		object guild = card.GetType().GetField("guildObject").GetValue(card);
		page.GetType().GetMethod(method).Invoke(page, new object[] { guild });
	}
}

/// <summary>
/// A tab of the guild frame (/knightspage/): closes the tab shown and opens url in its place.
/// </summary>
public class GuildTabClick : MonoBehaviour
{
	public MonoBehaviour tabPage;
	public string url;

	public void Set(Component tabPage, string url)
	{
		this.tabPage = (MonoBehaviour)tabPage;
		this.url = url;
	}

	void OnClick()
	{
		FieldInfo active = tabPage.GetType().GetField("ActiveTab");
		Component shown = active.GetValue(tabPage) as Component;
		Type manager = tabPage.GetType().Assembly.GetType("UIFrameManager");
		if (shown != null && shown != tabPage) manager.GetMethod("CloseURL").Invoke(null, new object[] { (string)shown.GetType().GetField("URL").GetValue(shown) });
		// A tab's page the frame shows without being its tab (the info page back from the emblem picker) closes too.
		foreach (GuildTabClick tab in transform.parent.GetComponentsInChildren<GuildTabClick>())
		{
			Component page = manager.GetMethod("GetPageFromURL").Invoke(null, new object[] { tab.url }) as Component;
			if (tab.url != url && page != null && page.gameObject.activeSelf) manager.GetMethod("CloseURL").Invoke(null, new object[] { tab.url });
		}
		active.SetValue(tabPage, manager.GetMethod("GetPageFromURL").Invoke(null, new object[] { url }));
		manager.GetMethod("GoURL").Invoke(null, new object[] { url });
	}
}

/// <summary>
/// The scene table's last word on references: the scene load gives every empty reference a
/// placeholder after the scene table's part; the actions added here run when the scene wakes,
/// after that and before any page of the frame opens.
/// </summary>
public class AfterFill : MonoBehaviour
{
	readonly List<Action> actions = new List<Action>();

	public static void Add(GameObject go, Action action)
	{
		AfterFill after = go.GetComponent<AfterFill>() ?? go.AddComponent<AfterFill>();
		after.actions.Add(action);
	}

	void Awake()
	{
		foreach (Action action in actions) action();
	}
}

/// <summary>
/// Fields a scene left empty, for the game to set at run time. The scene load gives every empty
/// reference a placeholder after the scene table's part, so they are emptied when the scene wakes
/// (before the game's Start).
/// </summary>
public class EmptyFields : MonoBehaviour
{
	internal Component target;
	internal string[] fields;

	void Awake()
	{
		GameHost.Clear(target, fields);
	}
}

/// <summary>
/// A list card's click as the scene's button message sent it: the page's method with the clicked
/// card's object (PurchaseThingsPage.SelectCard).
/// </summary>
public class SelectClick : MonoBehaviour
{
	public MonoBehaviour page;
	public string method;

	public void Set(Component page, string method)
	{
		this.page = (MonoBehaviour)page;
		this.method = method;
	}

	void OnClick()
	{
		page.SendMessage(method, gameObject);
	}
}

/// <summary>
/// A button on a list card as the scene sent it: the page's method with the card's object
/// (ManageFriendsPage.Accept/Reject/DeleteFriend/ChatWitchThisGuy).
/// </summary>
public class CardButton : MonoBehaviour
{
	public MonoBehaviour page;
	public string method;
	public GameObject card;

	public void Set(Component page, string method, GameObject card)
	{
		this.page = (MonoBehaviour)page;
		this.method = method;
		this.card = card;
	}

	void OnClick()
	{
		page.SendMessage(method, card);
	}
}

/// <summary>
/// A list card template whose fields the prefab left empty: the scene load gives them
/// placeholders, so they are emptied when the template first wakes (its page opens), and the
/// template is hidden then, before the page clones it.
/// </summary>
public class TemplateWithout : MonoBehaviour
{
	internal Component target;
	internal string[] fields;

	public void Set(Component target, params string[] fields)
	{
		this.target = target;
		this.fields = fields;
	}

	void Awake()
	{
		GameHost.Clear(target, fields);
		gameObject.SetActive(false);
		Destroy(this);
	}
}

/// <summary>
/// A button that, as the scene's button did, shows one object and hides another when clicked
/// (the guild info page's and a member card's edit button and its submit button, a choice of the
/// guild search's pickers and the picker; the older lobby's message box OK, which hides the login
/// calendar).
/// </summary>
public class GuildShowOnClick : MonoBehaviour
{
	public GameObject show;
	public GameObject hide;

	public void Set(GameObject show, GameObject hide)
	{
		this.show = show;
		this.hide = hide;
	}

	void OnClick()
	{
		show.SetActive(true);
		hide.SetActive(false);
	}
}

/// <summary>
/// A button as the scene sent it with its arguments: target's method with one or two
/// arguments (KnightsBuildPage.OnClickTab(tab's active mark, tab's name), HelpGuildBuildPage's
/// amount buttons with their slot number, the guild search's choices with their value, a member
/// card's edit button with its field). A null second argument is the button's name.
/// </summary>
public class GuildArgClick : MonoBehaviour
{
	public MonoBehaviour target;
	public string method;
	public object first;
	public object second;
	bool two;

	public void Set(Component target, string method, object first, object second)
	{
		this.target = (MonoBehaviour)target;
		this.method = method;
		this.first = first;
		this.second = second;
		two = target.GetType().GetMethod(method).GetParameters().Length == 2;
	}

	public void Call()
	{
		object[] args = two ? new[] { first, second ?? gameObject.name } : new[] { first };
		target.GetType().GetMethod(method).Invoke(target, args);
	}

	void OnClick()
	{
		if (GetComponent<UIButton>() == null || !GetComponent<UIButton>().onClick.Exists(d => d.target == this)) Call();
	}
}

/// <summary>
/// A page's close as the scene passed it on: when the page is closed (made inactive, not destroyed), the
/// target's method runs (PVPSelectorPanel.Close), and the target is left set to show with the page again.
/// </summary>
public class ClosingCall : MonoBehaviour
{
	public MonoBehaviour target;
	public string method;

	void OnDisable()
	{
		if (gameObject.activeSelf) return;
		target.GetType().GetMethod(method).Invoke(target, null);
		target.gameObject.SetActive(true);
	}
}

/// <summary>
/// Objects a page's tabs showed outside one of its modes (the page's enum field, by name): hidden
/// while the page is in that mode.
/// </summary>
public class HiddenInMode : MonoBehaviour
{
	public MonoBehaviour page;
	public FieldInfo field;
	public string mode;
	public GameObject[] objects;

	public void Set(Component page, string field, string mode, params GameObject[] objects)
	{
		this.page = (MonoBehaviour)page;
		this.field = page.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		this.mode = mode;
		this.objects = objects;
	}

	void LateUpdate()
	{
		bool shown = field.GetValue(page).ToString() != mode;
		foreach (GameObject go in objects)
			if (go.activeSelf != shown) go.SetActive(shown);
	}
}

/// <summary>
/// A panel's opening animation as the scene played it: each time the panel is shown, its last
/// event calls the method once the panel has started.
/// </summary>
public class OpeningCall : MonoBehaviour
{
	public MonoBehaviour target;
	public string method;

	void OnEnable()
	{
		StartCoroutine(Play());
	}

	IEnumerator Play()
	{
		yield return null;
		target.GetType().GetMethod(method).Invoke(target, null);
	}
}
