/// <summary>
/// Kind of a shop entry; the store's shopType number and the BuyStuff "itemType" parameter. The
/// numbers match ObjectType; 8 is a pack, shown by its iconID.
/// </summary>
public enum ShopItemType
{
	Item = 0,
	Skill = 1,
	Unit = 2,
	Gold = 3,
	Gem = 4,
	Weapon = 9,
	Pack = 8
}
