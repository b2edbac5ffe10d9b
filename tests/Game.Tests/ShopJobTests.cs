using System;
using System.IO;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static HostSteps;

// The gacha and shop jobs as a player runs them: the host's scene table from scene 0 to
// the lobby against the server stand-in in-process, then the bottom bar's gacha and shop buttons,
// the shop's tabs and the club button. The account is the sign-in SDK's 10001 with an avatar.
public class ShopJobTests : IDisposable
{
	const string Frame = "____GameObject/UIFrame/";
	const string Panel = Frame + "switchcontentpage/ShopContent/";
	readonly string resources = EngineHost.ResourcesRoot;
	readonly string data = Path.Combine(Path.GetTempPath(), "shopjob-" + Guid.NewGuid().ToString("N"));
	readonly GameServer.Server server;
	readonly GameServer.Player player;

	public ShopJobTests()
	{
		int port = FreePort();
		server = GameServer.Server.Start(port, 0);
		player = server.Players.Create("10001");
		player.avatar = new JsonObject { ["name"] = "Shopa", ["UID"] = "10001", ["classID"] = 0, ["faceID"] = 1, ["hairID"] = 1, ["hairColorID"] = 0, ["skinColorID"] = 0, ["eyesColorID"] = 0, ["gender"] = 0 };
		player.userData["units"] = new JsonArray(new JsonObject { ["id"] = 0, ["lv"] = 1, ["exp"] = 0, ["userID"] = "10001" });
		player.userData["team"] = new JsonObject { ["t0"] = new JsonArray(0), ["t1"] = new JsonArray(), ["t2"] = new JsonArray() };
		player.userData["clubEndDate"] = DateTime.Now.AddDays(10).ToString("yyyy-MM-dd HH:mm:ss");

		EngineHost.Reset();
		Device(data, port);
		Login("bottomicon/ShopButton", 600);
	}

	public void Dispose()
	{
		Clean(server, data, resources);
	}

	int Own(string kind, int id)
	{
		foreach (JsonNode n in (JsonArray)player.userData[kind])
			if ((int)n["id"] == id) return (int)n["num"];
		return 0;
	}

	// A draw takes its price from the record and shows the prize; a lottery the player cannot
	// pay for, or one whose daily draws are used up, shows the game's error and gives nothing.
	[Fact]
	public void GachaDrawPaysShowsThePrizeAndRefusesWhatCannotBePaid()
	{
		string card = Frame + "gachacontentpage/TheGrid/GachaCardPrefab(Clone)/BuyButton";
		Run("click " + Frame + "bottomicon/GachaButton");
		Until("GachaCardPrefab(Clone)/TitleLabel: Lottery_2");

		Run("click " + card + "#1");
		Until("gachamessage/Message: Lottery ask: Gem");
		Run("click " + Frame + "gachamessage/YesButton");
		Until("message/Message: Error not enough gem");
		Run("click " + Frame + "message/OKButton");

		string[] prizes = { "Weapon_1", "Weapon_2", "unit_4002" };
		for (int i = 0; i < prizes.Length; i++)
		{
			Run("click " + card + "#2");
			Until("gachamessage/Message: Gacha limitGacha left: ");
			Run("click " + Frame + "gachamessage/YesButton");
			Until("UIGachaLevelObject/prizeLabel: " + prizes[i]);
			Assert.Equal(900 - 100 * i, (int)player.userData["gold"]);
			Run("click ____GameObject/SceneRoot/UIGachaLevelObject/BackButton");
			EngineHost.Step(30);
		}
		Assert.Equal(2, ((JsonArray)player.userData["weapons"]).Count);
		Assert.Contains(4002, ClientData.instance.UserData.units.ConvertAll(u => u.id));

		Run("click " + card + "#2");
		Until("gachamessage/Message: Gacha limitGacha left: 0");
		Run("click " + Frame + "gachamessage/YesButton");
		Until("message/Message: Error lottery malfunctioned");
		Assert.Equal(700, (int)player.userData["gold"]);
	}

	// A ten draw whose reveals are skipped: the result page lists every prize of the draw (units
	// and items alike) and its close button goes back to the lotteries.
	[Fact]
	public void SkippedTenDrawListsEveryPrizeOnTheResultPage()
	{
		player.userData["gem"] = 50;
		Run("click " + Frame + "bottomicon/GachaButton");
		Until("GachaCardPrefab(Clone)/TitleLabel: Lottery_1");
		Run("click " + Frame + "gachacontentpage/TheGrid/GachaCardPrefab(Clone)/BuyButton#1");
		Run("click " + Frame + "gachamessage/OKButton");
		Until("UIGachaLevelObject/prizeLabel: unit_2001");
		Run("click ____GameObject/SceneRoot/UIGachaLevelObject/SkipButton");
		Until("gacharesultpage/titleLabel: Skip gacha title");
		// The page shows its cards over a few frames.
		EngineHost.Step(30);
		string screen = GameHost.Screen();
		Assert.Equal(0, (int)player.userData["gem"]);
		Assert.Equal(8, Count(screen, "gacharesultpage/theGrid/resultObject(Clone)/unitObj/NameLabel: unit_"));
		Assert.Equal(2, Count(screen, "gacharesultpage/theGrid/resultObject(Clone)/itemObj/NameLabel: Item_1"));
		Run("click " + Frame + "gacharesultpage/CloseButton");
		screen = Until("GachaCardPrefab(Clone)/TitleLabel: Lottery_1");
		Assert.DoesNotContain("gacharesultpage/", screen);
	}

	// The karma tab: a unit, then as many of a skill as the karma left pays for (the amount
	// stops there), each taken from the record; a unit dearer than what is left is refused.
	[Fact]
	public void KarmaTabSellsUnitsAndSkillsForKarma()
	{
		player.userData["karma"] = 150;
		Run("click " + Frame + "bottomicon/ShopButton");
		Until(Panel + "TotalPriceLabel:");
		Run("click " + Frame + "shoppage/KarmaTab");
		Until(Panel + "CurrencyLabel: Karma");
		Until("karmapurchasepage/TheGrid/CardPrefab(Clone)/NameLabel: unit_3003");
		Run("click " + Panel + "purchaseButton");
		Until("message/Message: Karma buy caption: 100, Karma");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Karma buy success: unit_2003");
		Assert.Equal(50, (int)player.userData["karma"]);
		Assert.Contains(2003, ClientData.instance.UserData.units.ConvertAll(u => u.id));
		Run("click " + Frame + "message/OKButton");
		Run("click ____GameObject/SceneRoot/UIGachaLevelObject/BackButton");

		Run("click " + Frame + "karmapurchasepage/SkillTab");
		Until(Panel + "TotalPriceLabel: 20\n");
		for (int i = 0; i < 3; i++) Run("click " + Panel + "AmountUpButton");
		Until(Panel + "TotalPriceLabel: 40\n");
		Run("click " + Panel + "purchaseButton");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Karma buy success: Skill_2");
		Assert.Equal(10, (int)player.userData["karma"]);
		Assert.Equal(2, Own("skills", 2));
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "karmapurchasepage/UnitTab");
		Until("karmapurchasepage/TheGrid/CardPrefab(Clone)/NameLabel: unit_3003");
		Run("click " + Frame + "karmapurchasepage/TheGrid/CardPrefab(Clone)#2");
		Until(Panel + "UnitCardPrefab/NameLabel: unit_3003");
		Run("click " + Panel + "purchaseButton");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Error not enough karma");
		Assert.Equal(10, (int)player.userData["karma"]);
		Assert.DoesNotContain(3003, ClientData.instance.UserData.units.ConvertAll(u => u.id));
	}

	static int Count(string text, string part)
	{
		int n = 0;
		for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
		return n;
	}

	// The item tab lists the shop's items; the amount picker sets how many, and the purchase takes
	// price times amount of the item's currency. Too little of it shows the game's error.
	[Fact]
	public void ShopSellsTheChosenAmountForItsCurrency()
	{
		Run("click " + Frame + "bottomicon/ShopButton");
		Until(Panel + "TotalPriceLabel: 50\n");
		Run("click " + Panel + "AmountUpButton");
		Run("click " + Panel + "AmountUpButton");
		Run("click " + Panel + "purchaseButton");
		Until("message/Message: Karma buy caption: 150, Gold");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Karma buy success: Item_1");
		Assert.Equal(850, (int)player.userData["gold"]);
		Assert.Equal(3, Own("items", 1));
		Assert.Equal(3, ClientData.instance.UserData.GetItemCount(1));
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "purchaseitempage/TheGrid/ItemPrefab(Clone)#2");
		Until(Panel + "CurrencyLabel: Gem");
		Run("click " + Panel + "purchaseButton");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Error not enough gem");
		Assert.Equal(0, Own("items", 2));
	}

	// The trade tab lists the activity shops; a shop's goods are paid in their own currency (an
	// item the player lacks is refused) within what is left of their limit.
	[Fact]
	public void ActivityShopSellsAZonesGoods()
	{
		Run("click " + Frame + "bottomicon/ShopButton");
		Until(Panel + "TotalPriceLabel:");
		Run("click " + Frame + "shoppage/TradeTab");
		Until("PurchaseMainZoneCard(Clone)/NameLabel: ActivityShop_2");
		Run("click " + Frame + "purchasetradeitempage/ActivityGrid/PurchaseMainZoneCard(Clone)#1");
		Until(Panel + "CurrencyLabel: Item_9");
		Run("click " + Panel + "purchaseButton");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Error out of item");
		Run("click " + Frame + "message/OKButton");
		// The zone's goods are listed again after any purchase.
		EngineHost.Step(30);
		Until("PurchaseContent(Clone)/NameLabel: Skill_6");

		Run("click " + Frame + "purchasetradeitempage/TheGrid/PurchaseContent(Clone)#2");
		Until(Panel + "CurrencyLabel: Gold");
		Run("click " + Panel + "purchaseButton");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Karma buy success: Skill_6");
		Assert.Equal(800, (int)player.userData["gold"]);
		Assert.Equal(1, Own("skills", 6));
	}

	// Gems for money: the gem tab lists the store's packs with their prices; paying through the
	// sign-in SDK is not completed, so the game shows its failure message and no gems come.
	[Fact]
	public void GemPurchaseUnpaidShowsTheFailureAndGivesNothing()
	{
		Run("click " + Frame + "bottomicon/ShopButton");
		Until(Panel + "TotalPriceLabel:");
		Run("click " + Frame + "shoppage/GemTab");
		Until("GemCardPrefab(Clone)/PriceLabel: ￥128");
		Run("click " + Frame + "purchasegempage/TheGrid/GemCardPrefab(Clone)/BuyButton#1");
		string screen = Until("message/Message: Error iap contact us");
		Assert.Contains("message/Title: Trade fail", screen);
		Assert.Equal(0, (int)player.userData["gem"]);
	}

	// The club: with a running service (ten days left) the daily gift is given once a day, after
	// which the page refuses another; adding service days goes through the store, which answers
	// unpaid, so the game shows its failure and nothing changes.
	[Fact]
	public void ClubGiftOnceADayAndAddingServiceIsUnpaid()
	{
		Run("click " + Frame + "homepage/ClubButton");
		Until("clubpage/serviceDayLabel: Club serv day9");
		Run("click " + Frame + "clubpage/receiveBtn");
		Run("click " + Frame + "message/YesButton");
		Until("message/Message: Club receive success");
		Assert.Equal(5, (int)player.userData["gem"]);
		Assert.False(ClubPage.CanReceiveClub(true));
		Run("click " + Frame + "message/OKButton");

		Run("click " + Frame + "clubpage/AddServiceBtn");
		Until("message/Message: Club add serv msg: 30");
		Run("click " + Frame + "message/YesButton");
		Until("message/Title: Trade fail");
		Assert.Equal(5, (int)player.userData["gem"]);
		Assert.Equal(ClientData.instance.UserData.clubEndDate, (string)player.userData["clubEndDate"]);
	}

	// Supply skills before a stage (DeployPage.BuySkills hands its list to the lobby's BuyStuffs):
	// each skill at its shop price in gold, all or nothing; more than the record's gold is refused
	// with the game's error and nothing is bought.
	[Fact]
	public void SupplySkillsAreBoughtAtShopPricesAllOrNothing()
	{
		bool bought = false;
		Buy(() => bought = true, new[] { 1, 2 }, new[] { 5, 1 });
		Assert.True(bought);
		Assert.Equal(900, (int)player.userData["gold"]);
		Assert.Equal(2, ClientData.instance.UserData.GetSkillCount(1));
		Assert.Equal(1, ClientData.instance.UserData.GetSkillCount(5));

		bought = false;
		Buy(() => bought = true, new[] { 1, 20 }, new[] { 5, 10 });
		Until("message/Message: Error: error_NotEnough_gold");
		Assert.False(bought);
		Assert.Equal(900, (int)player.userData["gold"]);
		Assert.Equal(2, Own("skills", 1));
	}

	static void Buy(Action success, params int[][] skills)
	{
		System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> items = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
		foreach (int[] skill in skills)
			items.Add(new System.Collections.Generic.Dictionary<string, object> { { "type", 1 }, { "ID", skill[0] }, { "count", skill[1] } });
		bool done = false;
		CoroutineHub.GetInstance().StartCoroutine(Call(BaseLobbyMode.instance.BuyStuffs(items, () => success()), () => done = true));
		Assert.True(EngineHost.RunUntil(() => done, 200));
	}

	static System.Collections.IEnumerator Call(System.Collections.IEnumerator e, Action done)
	{
		while (e.MoveNext()) yield return e.Current;
		done();
	}
}
