using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using UnityEngine;
using Xunit;

// The rules in ClientData the jobs rest on: the static data read at the start, the unit list's
// sort and filter, and the server-time estimate.
public class ClientDataTests : IDisposable
{
	readonly Dictionary<string, string> savedConfig = SystemConfig.instance.global;

	public void Dispose()
	{
		SystemConfig.instance.global = savedConfig;
	}

	// As InitMode does it: the configuration, AssetManager.PreLoadInitMode on the CoroutineHub, then
	// SetupMasterData and SetupConfig reading the shipped Resources/StaticData.
	static void Start()
	{
		EngineHost.Reset();
		EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "clientdata-" + Guid.NewGuid().ToString("N"));
		SystemConfig.instance.global = new Dictionary<string, string> { { "isLocalStaticData", "true" }, { "isUseAssetBundle", "false" } };
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadInitMode());
		Assert.True(EngineHost.RunUntil(() => AssetManager.GetInstance().DoneLoading(), 100));
		ClientData.instance.SetupMasterData();
		ClientData.instance.SetupConfig();
	}

	static JsonData Shipped(string table)
	{
		return JsonMapper.ToObject(File.ReadAllText(Path.Combine(EngineHost.ResourcesRoot, "StaticData", table)));
	}

	[Fact]
	public void ShippedTablesAreReadIntoTheirObjects()
	{
		Start();

		JsonData units = Shipped("Unit.txt");
		Assert.True(units.Count > 1);
		foreach (JsonData row in units)
		{
			UnitDataObject unit = ClientData.GetUnitData((int)row["id"]);
			Assert.Equal((int)row["rare"], unit.rare);
			Assert.Equal((int)row["element"], unit.element);
			Assert.Equal((int)row["_class"], ClientData.instance.GetUnitClassData(unit.id).id);
		}
		JsonData prop = Shipped("Prop.txt")[0];
		Assert.Null(ClientData.GetUnitData((int)prop["id"]));
		Assert.True(ClientData.GetPropData((int)prop["id"]).isProp);
		Assert.Equal((int)Shipped("ConfigData/ClientConfig.txt")["battleRate"]["classBonus"], ClientData.GetBattleRate("classBonus"));
		Assert.Equal(-1, ClientData.GetBattleRate("noSuchRate"));

		// The level table drives an owned unit's level: the exp of levels 1 and 2 on its curve reach level 3.
		JsonData levels = Shipped("LevelInfo.txt");
		int curve = ClientData.GetUnitData(2002).curveExp;
		int toLevel3 = (int)levels[0]["expType"][curve] + (int)levels[1]["expType"][curve];
		Assert.Equal(3, new UnitObject { id = 2002, exp = toLevel3 }.GetLv());
		Assert.Equal(2, new UnitObject { id = 2002, exp = toLevel3 - 1 }.GetLv());

		// A class's config is laid over the default entry (id -1).
		JsonData configs = Shipped("ClassConfig.txt");
		JsonData baseAnim = null, swordAnim = null;
		foreach (JsonData row in configs)
		{
			if ((int)row["id"] == -1) baseAnim = row["animation"];
			if ((int)row["id"] == 1) swordAnim = row["animation"];
		}
		ClientData.ClassConfig sword = ClientData.instance.GetClassConfig(1);
		foreach (string key in baseAnim.Keys)
			Assert.Equal((string)(swordAnim.ContainsKey(key) ? swordAnim : baseAnim)[key], sword.animation[key]);
		foreach (string key in swordAnim.Keys)
			Assert.Equal((string)swordAnim[key], sword.animation[key]);
	}

	[Fact]
	public void UnitListPutsTheTeamFirstThenSortsByTheKeyAndFilters()
	{
		Start();
		UserDataObject saved = ClientData.instance.UserData;
		// Acquired in this order; unit 3003 (rarity 2) is in the current team; 2001 is at its level cap.
		ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(
			"{\"units\":[{\"id\":2003},{\"id\":4001},{\"id\":2001,\"exp\":999999},{\"id\":3003},{\"id\":2002}],"
			+ "\"team\":{\"t0\":[3003]},\"teamCurrent\":0}");
		try
		{
			// As SelectListPage.SortUnit calls it.
			ClientData cd = ClientData.instance;
			Assert.Equal(new List<int> { 3003, 2001, 2002, 2003, 4001 }, cd.SortUnit("ID", null, true, EditKnightTeamPage.editMode.GVE));
			Assert.Equal(new List<int> { 3003, 2003, 4001, 2001, 2002 }, cd.SortUnit("Seniority", null, true, EditKnightTeamPage.editMode.GVE));
			Assert.Equal(new List<int> { 3003, 2003, 2002, 2001, 4001 }, cd.SortUnit("Rare", null, true, EditKnightTeamPage.editMode.GVE));
			Assert.Equal(new List<int> { 3003, 2001, 2003, 4001 }, cd.SortUnit("ID", id => id != 2002, true, EditKnightTeamPage.editMode.GVE));

			List<int> all = cd.SortUnit("ID", null, true, EditKnightTeamPage.editMode.GVE);
			List<int> allElems = new List<int>();
			foreach (int v in Enum.GetValues(typeof(Unit.Element))) allElems.Add(v);
			// The page's defaults (rarity 1-5, every element) keep every unit.
			Assert.Equal(all, cd.FilterUnits(all, new List<int> { 1, 2, 3, 4, 5 }, allElems, false));
			Assert.Equal(new List<int> { 2001, 2003 }, cd.FilterUnits(all, new List<int> { 3, 5 }, allElems, false));
			Assert.Equal(new List<int> { 2002, 4001 }, cd.FilterUnits(all, new List<int> { 1, 2, 3, 4, 5 }, new List<int> { 2 }, false));
			Assert.Equal(new List<int> { 3003, 2002, 2003, 4001 }, cd.FilterUnits(all, new List<int> { 1, 2, 3, 4, 5 }, allElems, true));
		}
		finally
		{
			ClientData.instance.UserData = saved;
		}
	}

	[Fact]
	public void ServerTimeEstimateMatchesServerTimestampsAndTheServerZone()
	{
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		Dictionary<string, string> savedRules = ClientData.instance.StaticRuleConfig;
		ClientData.instance.StaticRuleConfig = new Dictionary<string, string> { { "allyCoolDownSec", "300" } };
		try
		{
			// An ally used 100 s ago (server timestamp) with a 300 s cool-down can be used again in 200 s.
			UserDataObject user = new UserDataObject();
			user.allyCoolDownSecs = new List<UserDataObject.AllyCoolDownSecObject> {
				new UserDataObject.AllyCoolDownSecObject { allyUID = "a1", sec = now - 100 } };
			Assert.InRange(user.GetAllyCoolDownSec("a1"), 198, 200);
		}
		finally
		{
			ClientData.instance.StaticRuleConfig = savedRules;
		}

		// KnightDungeonPage reads a deadline as 1970-01-01 08:00 plus seconds and compares it with the
		// estimate in the server's zone: a deadline 60 s away is 60 s away.
		DateTime deadline = new DateTime(1970, 1, 1, 0, 0, 0).AddHours(8).AddSeconds(now + 60);
		Assert.InRange(deadline.Subtract(ClientData.GetApproxServerTime(true)).TotalSeconds, 58, 61);
	}
}
