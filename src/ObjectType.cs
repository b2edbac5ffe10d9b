/// <summary>
/// Kind of a reward, prize or owned thing. The numbers are the server's type numbers and match
/// ShopItemType, so the two are cast into each other; MAX marks an unknown kind.
/// </summary>
public enum ObjectType
{
	Item = 0,
	Skill = 1,
	Unit = 2,
	Gold = 3,
	Gem = 4,
	Weapon = 9,
	MAX
}
