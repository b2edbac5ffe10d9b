/// <summary>
/// Weapon tab, the design data's label number. The tab of a WeaponType value is its tens digit.
/// None (and All, the same value) filters nothing.
/// </summary>
public enum WeaponLabel
{
	None = 0,
	All = None,
	WithShield = 1,
	OneHand = 2,
	Hands = 3,
	Shoot = 4,
	Special = 9
}
