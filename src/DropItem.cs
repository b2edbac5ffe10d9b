/// <summary>
/// Describes a drop by a type string, a value id and an amount. GetRarity compares type exactly in
/// lowercase. It reads rare from the unit, skill or item data found by value, uses fixed rarities
/// of 1 for gold and 5 for gem, and gives 0 otherwise. GetObjType lowercases type first, so "Unit"
/// maps to ObjectType.Unit but has rarity 0. Unknown types map to ObjectType.MAX.
/// </summary>
public class DropItem
{
		public enum DropType { Unit, Skill, Item, Gold, Gem }
		public string type { get; set; }

		public int value { get; set; }

		public int amount { get; set; }

		public int C_probability { get; set; }

		public DropItem()
		{
		}

		public int GetRarity()
		{
			int result = 0;
			if (this.type == "unit")
			{
				UnitDataObject unitData = ClientData.GetUnitData(this.value);
				result = unitData.rare;
			}
			else if (this.type == "skill")
			{
				Skill skill = Skill.GetSkill(this.value);
				result = skill.Rare;
			}
			else if (this.type == "item")
			{
				ItemDataObject itemData = ClientData.GetItemData(this.value);
				result = itemData.rare;
			}
			else if (this.type == "gold")
			{
				result = 1;
			}
			else if (this.type == "gem")
			{
				result = 5;
			}
			return result;
		}

		public ObjectType GetObjType()
		{
			switch (this.type.ToLower())
			{
			case "unit":
				return ObjectType.Unit;
			case "skill":
				return ObjectType.Skill;
			case "item":
				return ObjectType.Item;
			case "gold":
				return ObjectType.Gold;
			case "gem":
				return ObjectType.Gem;
			}
			return ObjectType.MAX;
		}
}
