using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static HostSteps;

// The developer tools, played from the editor (the host's --scene): the stage editor
// (scene StagePreview, StagePreviewMode) and the story editor (EventEditor with its EventMode2
// preview) read and write the editor's project folder (Application.dataPath), here a temp copy of
// Resources with empty decor, music and story folders.
public class EditorJobTests : IDisposable
{
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string assets = Path.Combine(Path.GetTempPath(), "editorjob-" + Guid.NewGuid().ToString("N"));

	public EditorJobTests()
	{
		EngineHost.Reset();
		ClientData.instance = new ClientData();
		string source = resources ?? EngineHost.ResourcesRoot;
		foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(assets, "Resources", Path.GetRelativePath(source, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
		Directory.CreateDirectory(Path.Combine(assets, "Bundles/Resources/Tiles/VillageNight/Object"));
		Directory.CreateDirectory(Path.Combine(assets, "Bundles/Resources/BGM"));
		Directory.CreateDirectory(Path.Combine(assets, "Bundles/Resources/Event"));
		GameHost.Setup(Path.Combine(assets, "playerdata"));
		EngineHost.DataPath = assets;
		EngineHost.ResourcesRoot = Path.Combine(assets, "Resources");
		GameHost.RegisterScenes();
	}

	public void Dispose()
	{
		EngineHost.Reset();
		EngineHost.DataPath = null;
		EngineHost.ResourcesRoot = resources;
		if (Directory.Exists(assets)) Directory.Delete(assets, true);
	}

	// The stage editor: it opens on its built-in test stage (three enemies, three allies); an
	// unknown stage asks before making a new area file (NO leaves it, YES
	// makes it from the new-stage panel and the stage opens at once, and its middle stage saves in
	// place); a shipped stage (area 1,
	// stage 1) loads and starts, the map key raises the first cell, the save button writes it into
	// the area file (the other stages kept), and the stage then runs from it; stage 2 (a unit to
	// defeat) opens too.
	[Fact]
	public void StageEditorWritesTheChangedStage()
	{
		string file = Path.Combine(assets, "Resources/StaticData/QuestData/1.txt");
		int stages = QuestPreviewObject.GetQuestObjects(1).Length;
		GameHost.Start("StagePreview");
		EngineHost.Step(30);
		string units = GameHost.Execute("units");
		Assert.Contains("team 3  4999 at 4,5", units);
		Assert.Contains("team 0  3002 at 3,1", units);
		Run("type StagePreviewMode/EditPanel/AreaInput 42");
		Run("type StagePreviewMode/EditPanel/StageInput 2");
		Run("click StagePreviewMode/EditPanel/ChangeButton");
		Until("MsgPanel/Label: 是否建立新檔");
		Run("click StagePreviewMode/MsgPanel/NO");
		EngineHost.Step(1);
		Assert.False(File.Exists(Path.Combine(assets, "Resources/StaticData/QuestData/42.txt")));
		Run("click StagePreviewMode/EditPanel/ChangeButton");
		Until("MsgPanel/YES/Label: YES");
		Run("click StagePreviewMode/MsgPanel/YES");
		EngineHost.Step(1);
		foreach (string field in new[] { "themePanel Village", "levelPanel 1", "numsPanel 6", "widthPanel 6", "heightPanel 5" })
			Run("type StagePreviewMode/EditPanel/NewPanel(Clone)/" + field.Replace(" ", "/Input "));
		Run("click StagePreviewMode/EditPanel/NewPanel(Clone)/createButton");
		Until("TurnCaption: 1/5");
		Assert.Equal(6, SceneController.GetInstance().quest.width);
		// A middle stage of the new area (its id past area 1's stage count) saves in place.
		Run("type StagePreviewMode/EditPanel/StageInput 5");
		Run("click StagePreviewMode/EditPanel/ChangeButton");
		EngineHost.Step(60);
		Run("click StagePreviewMode/EditPanel/SaveButton");
		Until("MsgPanel/Label: 儲存成功");
		Assert.Equal(6, QuestPreviewObject.GetQuestObjects(42).Length);

		Run("type StagePreviewMode/EditPanel/AreaInput 1");
		Run("type StagePreviewMode/EditPanel/StageInput 1");
		Run("click StagePreviewMode/EditPanel/ChangeButton");
		Until("TurnCaption: 1/10");
		EngineHost.Step(30);
		Run("key UpArrow");
		EngineHost.Step(1);
		Run("key U");
		EngineHost.Step(1);
		Run("click StagePreviewMode/EditPanel/SaveButton");
		Until("MsgPanel/Label: 儲存成功");

		QuestPreviewObject saved = QuestPreviewObject.GetQuestObject(1, 1);
		Assert.Equal(2, saved.map[0]);
		Assert.Equal(saved.width * saved.height - 1, saved.map.FindAll(h => h == 1).Count);
		Assert.Equal(stages, QuestPreviewObject.GetQuestObjects(1).Length);

		Run("click StagePreviewMode/EditPanel/ChangeButton");
		EngineHost.Step(1);
		Until("TurnCaption: 1/10");
		Assert.Equal(2, SceneController.GetInstance().quest.map[0]);
		Run("type StagePreviewMode/EditPanel/StageInput 2");
		Run("click StagePreviewMode/EditPanel/ChangeButton");
		Until("TurnCaption: 1/12");
	}

	// The story editor: a new file holds one line; a second is added, picked in the line list, its
	// text (in the preview) and face changed and committed, and the save writes the story under the
	// typed name, in the game's story format. The search field then lists it by name (the project
	// folder's paths split on either separator), its card opens it, and an edited line saves over it.
	[Fact]
	public void StoryEditorWritesANewStoryAndOpensIt()
	{
		GameHost.Start("EventEditor");
		Run("click EventEditor/newFileButton");
		EngineHost.Step(30);
		Run("click EventEditor/addButton");
		Until("EventEditor/dialogPanel/Grid/000001/Label: NEW");
		Run("click EventEditor/dialogPanel/Grid/000001");
		EngineHost.Step(30);
		Run("type EventEditor/UIRoot/Camera/EventMode2(Clone)/Text Hello there");
		Run("type EventEditor/faceid 3");
		Run("click EventEditor/editMessageButton");
		Run("type EventEditor/FileName my_story");
		Run("click EventEditor/saveButton");

		EventNode[] story = LitJson.JsonMapper.ToObject<EventNode[]>(File.ReadAllText(Path.Combine(assets, "Bundles/Resources/Event/my_story.txt")));
		Assert.Equal(2, story.Length);
		Assert.Equal("message", story[0].message);
		Assert.Equal("Hello there", story[1].message);
		Assert.Equal(3, story[1].faceID);

		Run("type EventEditor/InputSearch my");
		Until("EventEditor/skillPanel/Grid/000000/Label: my_story");
		Run("click EventEditor/skillPanel/Grid/000000");
		Until("EventEditor/UIRoot/Camera/EventMode2(Clone)/Text/label: message");
		Run("click EventEditor/dialogPanel/Grid/000001");
		Until("EventEditor/UIRoot/Camera/EventMode2(Clone)/Text/label: Hello there");
		Run("type EventEditor/UIRoot/Camera/EventMode2(Clone)/Text Good bye");
		Run("click EventEditor/saveButton");
		story = LitJson.JsonMapper.ToObject<EventNode[]>(File.ReadAllText(Path.Combine(assets, "Bundles/Resources/Event/my_story.txt")));
		Assert.Equal(new[] { "message", "Good bye" }, story.Select(n => n.message));
		Assert.Equal(3, story[1].faceID);
	}

	// The story preview's own buttons: next reads the following line and the editor follows it (an
	// edit then saves into that line), the log lists the lines read, skip closes the preview.
	[Fact]
	public void StoryPreviewReadsOnAndTheEditorFollows()
	{
		string preview = "EventEditor/UIRoot/Camera/EventMode2(Clone)/";
		File.WriteAllText(Path.Combine(assets, "Bundles/Resources/Event/two_lines.txt"), "[{\"name\":\"Guide\",\"message\":\"First line.\"},{\"name\":\"Guide\",\"message\":\"Second line.\"}]");
		GameHost.Start("EventEditor");
		Run("type EventEditor/InputSearch tw");
		Until("EventEditor/skillPanel/Grid/000000/Label: two_lines");
		Run("click EventEditor/skillPanel/Grid/000000");
		Until(preview + "Text/label: First line.");
		Run("click " + preview + "NextButton");
		Until(preview + "Text/label: Second line.");
		Run("type " + preview + "Text Changed.");
		Run("click EventEditor/saveButton");
		EventNode[] story = LitJson.JsonMapper.ToObject<EventNode[]>(File.ReadAllText(Path.Combine(assets, "Bundles/Resources/Event/two_lines.txt")));
		Assert.Equal(new[] { "First line.", "Changed." }, story.Select(n => n.message));
		Run("click " + preview + "LogButton");
		Until(preview + "LogPanel/Grid/UILogObjectTemplate(Clone)/Label: First line.");
		Run("click " + preview + "SkipButton");
		EngineHost.Step(30);
		Assert.DoesNotContain("EventMode2(Clone)", GameHost.Screen());
	}

	// The model and skill viewer (scene Preview, PreviewMode): it opens on unit 2000, its unit list
	// read from the project's unit folder; a typed id shows that unit standing idle, and the weapon
	// list the weapons of its types. The skill list holds a card per skill; the filter keeps only skills with effects (none of the shipped
	// ones), a second press shows all; a card plays its skill on the model, which then goes back
	// to idle. Unit 0 is the main character's avatar in place of the model, coloured from the
	// client configuration's avatar colours (the scene loads them itself); the next button goes on
	// to unit 1, the other avatar.
	[Fact]
	public void ViewerShowsAUnitAndPlaysItsSkill()
	{
		Directory.CreateDirectory(Path.Combine(assets, "Bundles/Resources/Unit"));
		foreach (string id in new[] { "2001", "3003" }) File.WriteAllText(Path.Combine(assets, "Bundles/Resources/Unit", id + ".prefab"), "");
		GameHost.Start("Preview");
		Until("PreviewMode/UnitPanel/IDLabel: 2000");
		EngineHost.Step(3);
		ModelRoot root = PreviewMode.instance.SceneRoot;
		Assert.Equal(new[] { 0, 1, 2001, 3003 }, PreviewMode.instance.unitList.OrderBy(i => i));
		Run("type PreviewMode/UnitPanel/InputID 2001");
		Run("click PreviewMode/UnitPanel/ChangeUnitButton");
		EngineHost.Step(1);
		Assert.Equal("2001(Clone)", root.UnitModel.name);
		Assert.True(root.UnitModel.animation.IsPlaying("Idle"));
		Run("click PreviewMode/WeaponButton");
		Until("PreviewMode/WeaponPanel/Grid/000002/Label: Weapon_8");

		Run("click PreviewMode/SkillButton");
		Run("click PreviewMode/SkillListButton");
		Run("click PreviewMode/FilterButton");
		EngineHost.Step(1);
		Assert.DoesNotContain("SkillPanel/Grid/0000", GameHost.Screen());
		Run("click PreviewMode/FilterButton");
		Until("PreviewMode/SkillPanel/Grid/000008/Label: Skill_8");
		Run("click PreviewMode/SkillPanel/Grid/000004");
		EngineHost.Step(1);
		Assert.True(root.UnitModel.animation.IsPlaying("Attack"));
		EngineHost.Step(30);
		Assert.True(root.UnitModel.animation.IsPlaying("Idle"));

		Run("type PreviewMode/UnitPanel/InputID 0");
		Run("click PreviewMode/UnitPanel/ChangeUnitButton");
		Until("PreviewMode/ModelRoot/HairIDLabel: 03");
		Assert.False(root.UnitModel.activeSelf);
		Assert.Same(root.myUnitFemale, root.myUnit);
		Assert.True(root.myUnit.gameObject.activeSelf);
		Assert.Equal(180 / 255f, root.myUnit.GetComponent<AvatarConfig>().HairColor.r, 3);
		Run("click PreviewMode/UnitPanel/ChangeU_NextButton");
		Until("PreviewMode/UnitPanel/IDLabel: 1");
		Assert.Same(root.myUnitMale, root.myUnit);
	}
}
