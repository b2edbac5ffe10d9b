using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// From the start: the unit library (its sort page) and a unit's detail page
// opened from it (next/previous through the sorted library, the passive skill's and the class's
// info, the model). The sign-in account (10001) is given the seeded player 20001's avatar and
// units, so it reaches the lobby directly.
public class UnitDetailJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	const string Library = Frame + "unitlibrarypage/";
	const string Detail = Frame + "unitdetailpage/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "unitdetail-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;

	public UnitDetailJobTests()
	{
		EngineHost.Reset();
		server = GameServer.Server.Start(FreePort(), 0);
		player = SignInAs(server, "20001");
		Device(data, server.Port);
		Login("bottomicon/LibraryButton", 600);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	JsonNode Unit(int id)
	{
		foreach (JsonNode u in (JsonArray)player.userData["units"]) if ((int)u["id"] == id) return u;
		return null;
	}

	bool Locked(int id)
	{
		JsonNode locked = Unit(id)["locked"];
		return locked != null && (bool)locked;
	}

	static void Before(string screen, string first, string second)
	{
		Assert.True(screen.IndexOf(first) >= 0 && screen.IndexOf(first) < screen.IndexOf(second), first + " before " + second + "\n" + screen);
	}

	// The library lists by ID; its sort page offers the unit keys with the level keys shut for the
	// library, and a key re-sorts the list. The detail page of a card steps through the player's
	// library units in that order, and shows the passive skill's and class's info.
	[Fact]
	public void LibrarySortsByTheChosenKeyAndTheDetailPageBrowsesInThatOrder()
	{
		Run("click " + Frame + "bottomicon/LibraryButton");
		Before(Until(Library + "sortKeyLabel: ID"), "NameLabel: unit_2001", "NameLabel: unit_2002");
		Run("click " + Library + "SortButton");
		Until(Frame + "sortingpage/ForUnits/Rare");
		// Level means nothing in the library: its button is off and the page stays.
		Run("click " + Frame + "sortingpage/ForUnits/Level");
		EngineHost.Step(5);
		Assert.Contains(Frame + "sortingpage/ForUnits/Rare", GameHost.Screen());
		Run("click " + Frame + "sortingpage/ForUnits/Rare");
		string screen = Until(Library + "sortKeyLabel: " + Caption.Get("Rare"));
		Assert.DoesNotContain(Frame + "sortingpage/", screen);
		Before(screen, "NameLabel: unit_2002", "NameLabel: unit_2001");

		Run("click " + Library + "TheGrid/000001#1");
		Until(Detail + "unit/NameLabel: unit_2002");
		// Each step ends a moment after the unit shows (a press before then is dropped).
		foreach (string[] step in new[] { new[] { "NextBtn", "unit_2001" }, new[] { "NextBtn", "unit_3003" }, new[] { "PrevBtn", "unit_2001" } })
		{
			Run("click " + Detail + step[0]);
			Until(Detail + "unit/NameLabel: " + step[1]);
			EngineHost.Step(10);
		}

		Assert.DoesNotContain(Detail + "ClassInfoLabel:", GameHost.Screen());
		Run("click " + Detail + "PSkillButton");
		Run("click " + Detail + "ClassButton");
		Until(Detail + "PSkillObj/InfoLabel: " + Caption.Get("P_Skill_Info_1"));
		Until(Detail + "ClassInfoLabel: " + Caption.Get("class_info_1"));
		Run("click " + Detail + "ClassInfoLabel");
		Assert.DoesNotContain(Detail + "ClassInfoLabel:", GameHost.Screen());
		Run("click " + Detail + "SwitchModelButton");
		Until(Detail + "SwitchModelLabel: " + Caption.Get("SwitchImage"));
	}

	// The dismiss list's sort page offers the unit keys and a key re-sorts the list; its filter
	// page offers the unit elements, and an element taken out hides its units until it is put
	// back.
	[Fact]
	public void UnitListSortsAndFiltersOverTheList()
	{
		string list = Frame + "dismissunitpage/";
		Run("click " + Frame + "bottomicon/DismissUnitButton");
		Before(Until(list + "TheGrid/000003/NameLabel: unit_4001"), "NameLabel: unit_3003", "NameLabel: unit_4001");
		Run("click " + list + "SortButton");
		Until(Frame + "sortingpage/ForUnits/UnitElem");
		Run("click " + Frame + "sortingpage/ForUnits/UnitElem");
		string screen = Until(list + "sortKeyLabel: " + Caption.Get("UnitElem"));
		Assert.DoesNotContain(Frame + "sortingpage/", screen);
		// The team's unit first, then the others by element (unit_4001's before unit_3003's).
		Before(screen, "NameLabel: unit_2002", "NameLabel: unit_2001");
		Before(screen, "NameLabel: unit_4001", "NameLabel: unit_3003");

		Run("click " + list + "FilterButton");
		Until(Frame + "filterpage/forUnitElement/ScrollView/forUnitGrid/Light");
		Run("click " + Frame + "filterpage/forUnitElement/ScrollView/forUnitGrid/Light");
		screen = Until(list + "FilterState/Label: " + Caption.Get("Filtering"));
		Assert.DoesNotContain("NameLabel: unit_2001", screen);
		Assert.Contains("NameLabel: unit_2002", screen);
		Run("click " + Frame + "filterpage/forUnitElement/ScrollView/forUnitGrid/Light");
		Until(list + "FilterState/Label: " + Caption.Get("Filter"));
		Until("NameLabel: unit_2001");
		Run("click " + Frame + "filterpage/CloseButton");
		Assert.DoesNotContain(Frame + "filterpage/", GameHost.Screen());
	}

	// A team unit's details (a long press on its card, then back from its weapon list: the team
	// view) lock it on the server; a locked unit's dismiss button asks nothing; the lock button
	// unlocks it.
	[Fact]
	public void ATeamUnitIsLockedAndUnlockedFromItsDetailPage()
	{
		TeamUnitDetail();
		Run("click " + Detail + "GoWeaponBtn");
		Until(Frame + "equipweaponpage/BackButton");
		Run("click " + Frame + "equipweaponpage/BackButton");
		Until(Detail + "LockBtnGO");
		Run("click " + Detail + "LockBtnGO");
		Assert.True(EngineHost.RunUntil(() => Locked(2002), 300));
		Run("click " + Detail + "DismissBtn");
		EngineHost.Step(10);
		Assert.DoesNotContain("message/Message", GameHost.Screen());
		Run("click " + Detail + "LockBtnGO");
		Assert.True(EngineHost.RunUntil(() => !Locked(2002), 300));
	}

	// The team page's second card (unit 2002) opened in its details by a long press.
	void TeamUnitDetail()
	{
		Run("click " + Frame + "bottomicon/TeamButton");
		Until("Teammate1/NameLabel: unit_2002");
		Run("hold " + Frame + "editteampage/Teammates/GridUI/Teammate1");
		Until(Detail + "unit/NameLabel: unit_2002");
	}

	// A unit's details from the dismiss list (a long press on its card): dismiss asks twice, then
	// the unit leaves the player for its karma and the team page opens.
	[Fact]
	public void AUnitIsDismissedFromItsDetailPage()
	{
		string list = Frame + "dismissunitpage/";
		Run("click " + Frame + "bottomicon/DismissUnitButton");
		Until(list + "TheGrid/000003/NameLabel: unit_4001");
		Run("hold " + list + "TheGrid/000003");
		Until(Detail + "unit/NameLabel: unit_4001");
		Run("click " + Detail + "DismissBtn");
		Until("message/Message: " + Caption.Get("TeamDismissCaption"));
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: " + Caption.Get("TeamDismissDoubleCaption"));
		Run("click " + Frame + "message/YesButton");
		Until(Frame + "editteampage/BackButton");
		Assert.Null(Unit(4001));
		Until("topstate/KarmaLabel: 150");
	}

	// A team unit's promotion (the seeded 2002 to 2003, with what the player holds): the page
	// opens in the unit's details and lists what it takes; once confirmed the unit is promoted
	// for it, and the team page is left open under the game's message.
	[Fact]
	public void ATeamUnitIsPromotedFromItsDetailPage()
	{
		string transfer = Detail + "transferpage/";
		TeamUnitDetail();
		Run("click " + Detail + "PromotionBtn");
		Until(transfer + "AfterUnitsCard/NameLabel: unit_2003");
		Assert.Contains("itemCard/NameLabel: Item_17\n", Until("PromoteCardPrefab(Clone)/NumLabel: 4/4\n"));
		Run("click " + transfer + "CommitButton");
		Until("message/Message: " + Caption.Get("Transfer_Tips"));
		Run("click " + Frame + "message/OKButton");
		string screen = Until("message/Message: " + Caption.Get("Transfer_Success"));
		Assert.Contains("Teammate1/NameLabel: unit_2003", screen);
		Assert.DoesNotContain("transferpage/", screen);
		Assert.Null(Unit(2002));
		Assert.Equal(0, (int)player.userData["karma"]);
	}
}
