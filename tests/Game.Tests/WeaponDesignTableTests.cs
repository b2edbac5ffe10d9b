/*
 * Checks three design-table parsers against inline JSON arrays of rows: each test parses a string,
 * then asserts lookups on present rows and the defaults returned for absent rows or columns.
 */
using Xunit;

// The rules the weapon jobs rest on: level-up experience, reform and enchant costs, constants.
public class WeaponDesignTableTests
{
	[Fact]
	public void NeedExpIsReadFromTheRowOfTheLevelAndTheGrowType()
	{
		var table = WeaponLvUpDesignTable.ParseDesignData(
			"[{\"lv\":1,\"exp_1\":10,\"exp_2\":20,\"exp_3\":30,\"exp_4\":40,\"exp_5\":50},{\"lv\":2,\"exp_1\":15,\"exp_3\":45}]");

		Assert.Equal(20, table.GetNeedExp(1, "exp_2"));
		Assert.Equal(45, table.GetNeedExp(2, "exp_3"));
		// Level 3 has no row, so the result is 0; "EXP_1" also gives 0, so column names match
		// case-sensitively.
		Assert.Equal(0, table.GetNeedExp(3, "exp_1"));
		Assert.Equal(0, table.GetNeedExp(1, "EXP_1"));
	}

	[Fact]
	public void ReformCostsSkipTheEmptySlotsAndEnchantCostsAreThreeGems()
	{
		var table = WeaponCostDesignTable.ParseDesignData(
			"[{\"id\":7,\"gem_1\":5,\"gem_2\":0,\"gem_3\":9,\"type_1\":\"item\",\"item_1\":101,\"num_1\":2,"
			+ "\"type_2\":\"0\",\"item_2\":0,\"num_2\":0,\"type_3\":\"coin\",\"item_3\":0,\"num_3\":300}]");

		var main = table.GetMainCostData(7);
		// Slot 2, with type "0" and zero item and amount, is dropped, so three slots give two
		// costs in slot order.
		Assert.Equal(2, main.Count);
		Assert.Equal("item", main[0].type);
		Assert.Equal(101, main[0].itemID);
		Assert.Equal(2, main[0].amount);
		Assert.Equal("coin", main[1].type);
		Assert.Equal(300, main[1].amount);

		var sub = table.GetSubCostData(7);
		// Unlike reform costs, the zero gem_2 is kept, so enchant costs stay three gems in gem_1
		// to gem_3 order.
		Assert.Equal(new[] { 5, 0, 9 }, sub.ConvertAll(c => c.amount).ToArray());
		Assert.All(sub, c => Assert.Equal("gem", c.type));

		// An unknown id gives empty lists rather than null.
		Assert.Empty(table.GetMainCostData(8));
		Assert.Empty(table.GetSubCostData(8));
	}

	[Fact]
	public void ConstValueOfAnUnknownIdIsMinusOneAndARepeatedIdKeepsTheLast()
	{
		var table = ConstDesignTable.ParseDesignData("[{\"id\":1,\"value\":3},{\"id\":2,\"value\":8},{\"id\":1,\"value\":4}]");

		// Id 1 appears twice, and the later row's 4 replaces 3.
		Assert.Equal(4, table.GetConstValue(1));
		Assert.Equal(8, table.GetConstValue(2));
		Assert.Equal(-1, table.GetConstValue(99));
	}
}
