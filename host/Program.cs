// The start: does Unity's part and no more. It sets the persistent-data folder, registers the
// scene table (each scene's roots and what the scene's inspector would have set: button targets,
// the frame manager's pages), loads scene 0 and steps frames when told.
//
// Commands, one a line on standard input:
//   click PATH        SendMessage("OnClick") to the active object at PATH (GameObject.Find path,
//                     e.g. InitMode/TouchObject): its UIButton / UIEventListener / OnClick run
//   type PATH TEXT    sets the UIInput at PATH (or under it) to TEXT
//   frames N          steps N frames (1/30 s of game time each; a server call ends within its frame)
//   screen            prints the texts of the active labels, then the active buttons' paths
//   quit              ends
// Only "frames" steps the game: click and type act at once and the game reacts on the next frames.
//
// Arguments: [--data FOLDER] [--fresh] [--server PORT]. FOLDER is the persistent-data folder (the
// device's files: userDataCache, settings, downloaded tables); default ./playerdata, or $GAME_DATA_DIR.
// --fresh empties it first (a new device). --server points the game at a server stand-in on
// 127.0.0.1:PORT instead of the port in Resources/SystemConfig.txt.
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
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
			else if (args[i] == "--fresh") fresh = true;
			else if (args[i] == "--server" && i + 1 < args.Length) server = int.Parse(args[++i]);
		}
		if (string.IsNullOrEmpty(data)) data = Path.Combine(Directory.GetCurrentDirectory(), "playerdata");
		if (fresh && Directory.Exists(data)) Directory.Delete(data, true);

		GameHost.Setup(data);
		if (server > 0) GameHost.UseServer(server);
		GameHost.RegisterScenes();
		foreach (string missing in GameHost.Missing) Console.WriteLine("host: not in the build: " + missing);
		GameHost.Start();
		Console.WriteLine("host: scene 0 loaded; commands: click PATH | type PATH TEXT | frames N | screen | quit");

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

	public static void Setup(string persistentDataPath)
	{
		Directory.CreateDirectory(persistentDataPath);
		EngineHost.PersistentDataPath = persistentDataPath;
		Quit = false;
	}

	/// <summary>
	/// Points the game at the server stand-in on 127.0.0.1:port: a copy of Resources whose
	/// SystemConfig.txt names that port.
	/// </summary>
	public static void UseServer(int port)
	{
		string source = EngineHost.ResourcesRoot;
		string copy = Path.Combine(Path.GetTempPath(), "game-resources-" + port);
		foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(copy, Path.GetRelativePath(source, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target, true);
		}
		File.WriteAllText(Path.Combine(copy, "SystemConfig.txt"), "{\"config_url\": \"http://127.0.0.1:" + port + "/SystemConfig\"}");
		EngineHost.ResourcesRoot = copy;
	}

	/// <summary>Loads scene 0 and runs its first frame.</summary>
	public static void Start()
	{
		Application.LoadLevel(0);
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
		EngineHost.RegisterScene(5, "Stage", () => Roots("StageMode", "SceneController", "StageInputHandler", "MultiplayController", "StageCmdExecutor", "StageClearPanel", "QuestMenu", "BattlePanel", "ActionList"));
		EngineHost.RegisterScene(6, "BattleResult", () => Prepare(Root("UIBattleResultScene", "UIBattleResult")));
		EngineHost.RegisterScene(7, "GuildArena", () => Roots("KightsGuildArenaMode", "GVGbasicPage"));
		EngineHost.RegisterScene(8, "Base", () => Roots("LobbyMode", "LobbyPanel", "TeamPanel", "QuestPanel", "SNSPanel", "RaidPanel", "PVPSelectorPanel", "ItemPanel", "GiftPanel", "BuyGemsPanel", "SystemPanel", "LotteryPanel"));
		EngineHost.RegisterScene(9, "Team", Team);
		EngineHost.RegisterScene(10, "State/Team", Team);
		EngineHost.RegisterScene(11, "StagePreview", () => Roots("StagePreviewMode", "StagePreviewInputHandler"));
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
		foreach (string runtime in new[] { "myUnit", "MyUnitMale", "MyUnitFemale" })
		{
			Component placeholder = Get(mode, runtime) as Component;
			Set(mode, runtime, null);
			if (placeholder != null) UnityEngine.Object.DestroyImmediate(placeholder.gameObject);
		}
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
		new[] { "/shoppage/", "PurchaseThingsPage" },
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
		new[] { "/questInfo/", "QuestInfoPage" },
		new[] { "/questKnightInfo/", "QuestKnightInfoPage" },
		new[] { "/rewardinfopage/", "RewardInfoPage" },
		new[] { "/raidwaitingpage/", "RaidWaitingPage" },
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
	}

	// Loaded additively by the lobby, which takes UIGachaLevelObject and destroys RedundantListener.
	static void Gacha()
	{
		Prepare(Root("UIGachaLevelObject", "UIGacha", "GachaShowWheel"));
		new GameObject("RedundantListener");
	}

	static void Team()
	{
		Roots("TeamMode", "UISelectorChar", "UISelectorSkill", "UIStatusView");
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
			}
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
		button.onClick.Add(new EventDelegate((MonoBehaviour)target, method));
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
			case "click":
			{
				GameObject go = GameObject.Find(rest);
				if (go == null) return "no active object: " + rest;
				go.SendMessage("OnClick");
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
			case "frames":
			{
				int n = DefaultFrames;
				if (rest.Length > 0 && !int.TryParse(rest, out n)) return "frames N: N is a number";
				EngineHost.Step(n);
				return null;
			}
			case "screen":
				return Screen();
			case "quit":
				Quit = true;
				return null;
		}
		return "commands: click PATH | type PATH TEXT | frames N | screen | quit";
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

	static string PathOf(GameObject go)
	{
		string path = go.name;
		for (Transform t = go.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
		return path;
	}
}
