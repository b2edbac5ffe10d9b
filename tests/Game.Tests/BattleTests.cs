using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CodeStage.AntiCheat.ObscuredTypes;
using UnityEngine;
using Xunit;

// The rules a battle rests on, through the battle's own code: a stage built by SceneController from a
// stage setting (as a replay or a co-op room builds it: seed, quest, units), BattleLogic's damage and
// heal results on that seeded table, a unit walking around a rock, a skill's range, and an AI choice.
public class BattleTests : IDisposable
{
	// Engine and game state a battle changes, put back for the tests that come after.
	readonly int fillDepth = EngineHost.FillDepth;
	readonly string resourcesRoot = EngineHost.ResourcesRoot;
	readonly GlobalStates.Mode mode = GlobalStates.CurrentMode;
	readonly UserDataObject userData = ClientData.instance.UserData;
	readonly AdvAnimMap animSetting = ClientData.instance.StaticAnimSetting;

	public void Dispose()
	{
		EngineHost.Reset();
		EngineHost.FillDepth = fillDepth;
		EngineHost.ResourcesRoot = resourcesRoot;
		GlobalStates.CurrentMode = mode;
		ClientData.instance.UserData = userData;
		ClientData.instance.StaticAnimSetting = animSetting;
	}

	// Skills and units of the shipped tables (Resources/StaticData/Skill.txt, Unit.txt).
	const int Attack = 0, SupportShot = 2, Heal = 5, ArrowLine = 6;
	const int Soldier = 3003, Enemy = 4001, Ally = 2001;

	// The shipped Resources/ folder, found from this file so it does not depend on the output folder.
	static string ResourcesRoot([CallerFilePath] string file = "")
	{
		return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", "..", "Resources"));
	}

	static UnitSaveData Slot(int id, int x, int y, int team, int[] skills, QuestObject.UnitOverride stats = null, AI.AIType ai = AI.AIType.Aggresive)
	{
		UnitSaveData u = new UnitSaveData();
		u.ID = id;
		u.HP = -1;
		u.Lv = 1;
		u.gridPos = new Point(x, y);
		u.team = team;
		u.aiType = (int)ai;
		u.ownerUID = team == 0 ? "P1" : "AI";
		foreach (int s in skills)
			u.skillIDs.Add(new UnitSaveData.EquipSkillData(s, -2));
		u.ud = stats;
		return u;
	}

	static QuestObject.UnitOverride Stats(int atk = -1, int def = -1, int mag = -1, int hit = -1, int dodge = -1, int crit = -1, int block = -1, int counter = -1, int hp = -1)
	{
		QuestObject.UnitOverride o = new QuestObject.UnitOverride();
		o.atk = atk; o.def = def; o.magPow = mag; o.hitR = hit; o.dodge = dodge;
		o.crit = crit; o.block = block; o.counter = counter; o.maxHP = hp;
		return o;
	}

	/// <summary>
	/// The battle scene (its info panel, controller and camera) built from a stage setting the way
	/// StageMode does for a replay: SceneController.AssignSettingData, then SetupFromStageSetting,
	/// and a frame so the units start.
	/// </summary>
	SceneController StartBattle(int area, int stage, int seed, params UnitSaveData[] units)
	{
		EngineHost.Reset();
		EngineHost.FillDepth = fillDepth;
		EngineHost.ResourcesRoot = ResourcesRoot();
		EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "battle-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(EngineHost.PersistentDataPath);
		ClientData.instance.UserData = null;
		ClientData.instance.SetupMasterData();
		ClientData.instance.SetupConfig();
		// The lobby's model view has read the animation table before any battle.
		ClientData.instance.StaticAnimSetting = new AdvAnimMap();
		GlobalStates.CurrentMode = GlobalStates.Mode.StageMode;
		QuestPassData.difficulty = 0;

		SceneController sc = null;
		EngineHost.Build(() =>
		{
			// The panel's turn banner sits under its own parent, which the panel hides on Awake.
			PanelInfomation info = new GameObject("PanelInfomation").AddComponent<PanelInfomation>();
			GameObject banner = new GameObject("TurnBanner");
			banner.transform.parent = info.transform;
			GameObject caption = new GameObject("ChangeTurnCaption");
			caption.transform.parent = banner.transform;
			info.ChangeTurnCaption = caption.AddComponent<UILabel>();
			info.chestSprites = new UISprite[3];
			for (int i = 0; i < 3; i++)
			{
				GameObject chest = new GameObject("Chest" + i);
				chest.transform.parent = info.transform;
				info.chestSprites[i] = chest.AddComponent<UISprite>();
			}

			sc = new GameObject("SceneController").AddComponent<SceneController>();
			// The co-op message buttons are laid out by a grid.
			GameObject commButtons = new GameObject("RaidCommButtons");
			commButtons.transform.parent = sc.transform;
			commButtons.AddComponent<UIGrid>();
			commButtons.AddComponent<UIPanel>();
			sc.raidCommBtnParent = commButtons.transform;
			GameObject cam = new GameObject("MainCamera");
			cam.AddComponent<Camera>();
			sc.MainCamera = cam.AddComponent<AutoCamara>();
		});
		EngineHost.Step();

		// Units and their panels get no inspector placeholders: a placeholder UnitPanel.Owner is a
		// new Unit, whose Start makes another UnitPanel, without end.
		EngineHost.FillDepth = 0;

		StageSettingData setting = new StageSettingData();
		setting.randTableSeed = seed;
		setting.randTableSize = 2000;
		setting.areaID = area;
		setting.stageID = stage;
		setting.units.AddRange(units);
		sc.AssignSettingData(setting);
		sc.SetupFromStageSetting();
		EngineHost.Step();
		return sc;
	}

	static Unit UnitAt(SceneController sc, int x, int y)
	{
		Unit u = sc.GetUnit(x, y);
		Assert.NotNull(u);
		return u;
	}

	static int Damage(BattleLogic.BattleInfo info)
	{
		return DeEncode.BattleDecryptFast(info.Damage, DeEncode.encodeWords);
	}

	static List<string> Cells(IEnumerable<Grid> grids)
	{
		return grids.Select(g => g.pos.X + "," + g.pos.Y).OrderBy(s => s).ToList();
	}

	// A soldier (attack 200, half its hits critical) hits an enemy (defence 100) twelve times; a healer
	// (magic 255) heals an ally (magic 140). The stage is flat and neither side has a class or element
	// edge, so a hit is 200 * (1 - 100 * 0.0008) = 184, a critical 184 * 1.5 = 276 (the configured
	// criticalRatio), a heal 255 * 0.8 * 0.5 * (1 + 70 / 700) = 112.2, kept whole: 112.
	List<string> Fight(int seed)
	{
		SceneController sc = StartBattle(0, 0, seed,
			Slot(Soldier, 1, 2, 0, new[] { Attack, Heal }, Stats(atk: 200, mag: 255, hit: 100, crit: 500)),
			Slot(Ally, 1, 3, 0, new[] { Attack }, Stats(mag: 140, dodge: 0)),
			Slot(Enemy, 2, 2, 3, new[] { Attack }, Stats(def: 100, dodge: 0, block: 0, counter: 0, hp: 5000)));
		Unit soldier = UnitAt(sc, 1, 2), ally = UnitAt(sc, 1, 3), enemy = UnitAt(sc, 2, 2);

		List<string> results = new List<string>();
		for (int i = 0; i < 12; i++)
		{
			Unit.EquipSkill es = soldier.Skills[0];
			BattleLogic.BattleInfo info = BattleLogic.GetResult(soldier, enemy, (int)es.Lv, es.skill, false, false, 0, false);
			Assert.Equal(BattleLogic.BattleInfo.BattleResult.Damage, info.Result);
			Assert.Equal(info.IsCriticalHit ? 276 : 184, Damage(info));
			results.Add(Damage(info).ToString());
		}

		Unit.EquipSkill heal = soldier.Skills[1];
		BattleLogic.BattleInfo healInfo = BattleLogic.GetResult(soldier, ally, (int)heal.Lv, heal.skill, false, false, 0, false);
		Assert.Equal(BattleLogic.BattleInfo.BattleResult.Heal, healInfo.Result);
		Assert.Equal(112, Damage(healInfo));
		Assert.Equal(112, BattleLogic.HealCalculator(204f, 70, ally));
		Assert.Equal(0, BattleLogic.HealCalculator(-5f, 70, ally));
		return results;
	}

	[Fact]
	public void DamageAndHealFollowTheFormulasAndTheSeededTableReplaysTheSameBattle()
	{
		List<string> first = Fight(1275);
		Assert.Contains("184", first);
		Assert.Contains("276", first);

		// The same stage setting (seed and size) gives the same rolls, so a replay is the same battle.
		Assert.Equal(first, Fight(1275));
		Assert.NotEqual(first, Fight(42));

		// A saved index restores the same rolls.
		BattleLogic.InitRTable(7, 50);
		int idx = BattleLogic.GetCurrentRndIdx();
		int[] rolls = Enumerable.Range(0, 60).Select(_ => BattleLogic.GetRandRange(0, 1000)).ToArray();
		BattleLogic.SetCurrentRndIdx(idx);
		Assert.Equal(rolls, Enumerable.Range(0, 60).Select(_ => BattleLogic.GetRandRange(0, 1000)).ToArray());
		Assert.All(rolls, r => Assert.InRange(r, 0, 999));
		Assert.Equal(rolls.Take(10), rolls.Skip(50).Take(10));
	}

	// What the target's buffs do to a blow. A preview (ProbeResultValue, as the skill cursor and
	// the AI show a result) of a skill that clears debuffs leaves the target's debuff; only the
	// blow itself clears it. Two skill-counter buffs on a target are read together once per hit:
	// each counts one use, and the hit keeps half its damage (adder 500 per-mille) once.
	[Fact]
	public void APreviewLeavesTheDebuffAndTwoCounterBuffsCountTheHitOnce()
	{
		SceneController sc = StartBattle(0, 0, 1275,
			Slot(Soldier, 1, 2, 0, new[] { Attack }, Stats(atk: 200, hit: 100, crit: 0)),
			Slot(Enemy, 2, 2, 3, new[] { Attack }, Stats(def: 100, dodge: 0, block: 0, counter: 0, hp: 5000)));
		Unit soldier = UnitAt(sc, 1, 2), enemy = UnitAt(sc, 2, 2);
		Skill attack = soldier.Skills[0].skill;
		List<Buff> buffs = new List<Buff> { Buff.GetBuff(1), Buff.GetBuff(2) };
		try
		{
			attack.usage = Skill.Usage.ClearDebuff;
			Assert.Equal(Buff.EffectType.debuff, Buff.GetBuff(1).effectType);
			enemy.buffs.Add(new EquippedBuff { id = 1 });
			BattleLogic.BattleInfo preview;
			BattleLogic.ProbeResultValue(soldier, soldier.gridPos, enemy, enemy.gridPos, 1, attack, false, out preview);
			Assert.Equal(BattleLogic.BattleInfo.BuffStatus.CancelBuff, preview.BuffResult);
			Assert.Single(enemy.buffs);
			BattleLogic.GetResult(soldier, enemy, 1, attack, false, false, 0, false);
			Assert.Empty(enemy.buffs);

			attack.usage = Skill.Usage.Damage;
			foreach (Buff b in buffs)
			{
				b.type = Buff.Type.SkillCounter;
				b.invalidSkillType = new List<Skill.Type> { attack.skillType };
				b.propertyMultiplier = 1000;
				b.propertyAdder = 500;
				b.activationTimes = 5;
			}
			enemy.buffs.Add(new EquippedBuff { id = 1 });
			enemy.buffs.Add(new EquippedBuff { id = 2 });
			BattleLogic.BattleInfo hit = BattleLogic.GetResult(soldier, enemy, 1, attack, false, false, 0, false);
			Assert.Equal(BattleLogic.BattleInfo.BattleResult.Damage, hit.Result);
			Assert.Equal(184, hit.skillCounterValue);
			Assert.Equal(92, Damage(hit));
			Assert.All(enemy.buffs, b => Assert.Equal(1, b.timesUsed));
		}
		finally
		{
			attack.usage = Skill.Usage.Damage;
			Buff.Setup(string.Empty);
		}
	}

	// Tutorial stage 0-1 has a rock at (1,4). A unit at (1,5) told to go to (1,3) walks four cells
	// around it (Unit.Move and its path search), never through the rock.
	[Fact]
	public void AUnitWalksAroundARock()
	{
		SceneController sc = StartBattle(0, 1, 1,
			Slot(Soldier, 1, 5, 0, new[] { Attack }),
			Slot(Enemy, 6, 0, 3, new[] { Attack }));
		Unit u = UnitAt(sc, 1, 5);
		Assert.False(MapContainer.GetInstance().IsStandable(1, 4));

		List<string> walked = new List<string> { "1,5" };
		Action record = () =>
		{
			string cell = Mathf.RoundToInt(u.transform.position.x) + "," + Mathf.RoundToInt(u.transform.position.z);
			if (walked[walked.Count - 1] != cell)
				walked.Add(cell);
		};
		EngineHost.OnFrame += record;
		try
		{
			u.Move(new Point(1, 3));
			Assert.True(EngineHost.RunUntil(() => u.gridPos.X == 1 && u.gridPos.Y == 3, 600));
		}
		finally
		{
			EngineHost.OnFrame -= record;
		}

		Assert.Equal(5, walked.Count);
		Assert.Equal("1,3", walked[4]);
		Assert.DoesNotContain("1,4", walked);
		for (int i = 1; i < walked.Count; i++)
		{
			int[] a = walked[i - 1].Split(',').Select(int.Parse).ToArray();
			int[] b = walked[i].Split(',').Select(int.Parse).ToArray();
			Assert.Equal(1, Math.Abs(a[0] - b[0]) + Math.Abs(a[1] - b[1]));
		}
	}

	// A skill's range, lit as the skill button lights it (ActionList: LightUpCells with the skill's
	// range and option flags). Range 3 spreads over the cells a unit could step on, so the rock at
	// (1,4) shadows (1,3) and (1,2); a line skill runs straight and stops at the rock.
	[Fact]
	public void ASkillsRangeSpreadsAroundTheRockAndALineStopsAtIt()
	{
		SceneController sc = StartBattle(0, 1, 1,
			Slot(Soldier, 1, 5, 0, new[] { SupportShot, ArrowLine }),
			Slot(Enemy, 3, 5, 3, new[] { Attack }));
		Unit u = UnitAt(sc, 1, 5);
		List<Grid> lit = null;

		Skill shot = u.Skills[0].skill;
		sc.LightUpCells(u.gridPos, shot.GetRange(), (GameState.Turn)u.Team, shot.GetOptionFlag(), Grid.FXState.SkillCell);
		sc.GetCellsOfState(ref lit, Grid.FXState.SkillCell);
		// (1,4), the rock itself, is left out: see the report.
		Assert.Equal(new[] { "0,3", "0,4", "0,5", "2,3", "2,4", "2,5", "3,4", "3,5", "4,5" },
			Cells(lit).Where(c => c != "1,4"));

		sc.TurnOffCells();
		Skill line = u.Skills[1].skill;
		sc.LightUpCells(u.gridPos, line.GetRange(), (GameState.Turn)u.Team, line.GetOptionFlag(), Grid.FXState.SkillCell);
		sc.GetCellsOfState(ref lit, Grid.FXState.SkillCell);
		Assert.Equal(new[] { "0,5", "2,5", "3,5", "4,5", "5,5" }, Cells(lit));
	}

	// An aggressive enemy archer (Support Shot, range 3) with two players in reach: it aims at the one
	// it hurts more (defence 0 rather than 400), from a cell it can walk to and shoot from.
	[Fact]
	public void AnAggressiveEnemyShootsThePlayerItHurtsMost()
	{
		SceneController sc = StartBattle(0, 0, 1,
			Slot(Soldier, 1, 1, 0, new[] { Attack }, Stats(def: 400)),
			Slot(Ally, 1, 4, 0, new[] { Attack }, Stats(def: 0)),
			Slot(Enemy, 5, 3, 3, new[] { SupportShot }, Stats(atk: 300)));
		Unit enemy = UnitAt(sc, 5, 3);

		// As the enemy turn does (SceneController.AITurns, MoveAIUnit).
		AI.currentNote = AI.enemyNote;
		AI.currentNote.Clear();
		AI.TestAI.Evaluate(enemy);

		Point moveTo = AI.currentNote.moveTo;
		Assert.Equal(new Point(1, 4), AI.currentNote.skillTarget);
		Assert.Equal(0, AI.currentNote.skillToUseIndex);
		Assert.InRange(moveTo.ManhattanDistance(new Point(1, 4)), 1, 3);
		Assert.True(moveTo.ManhattanDistance(enemy.gridPos) <= enemy.MOV);
		Assert.Null(sc.GetUnit(moveTo));
	}
}
