/// <summary>
/// Kind of a reward, prize or owned thing. The numbers are the server's type numbers and match
/// ShopItemType, so the two are cast into each other; MAX marks an unknown kind.
/// </summary>
public enum ObjectType
{
	Unit = 0,
	Skill = 1,
	Item = 2,
	Gold = 3,
	Gem = 4,
	Weapon = 5,
	MAX
}
