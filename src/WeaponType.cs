/// <summary>
/// Weapon kind, the design data's type number. The tens digit is the weapon's tab (WeaponLabel),
/// e.g. 21 is in tab 2; the filters list every value here. Special (91) keeps the owner's own
/// model weapon.
/// </summary>
public enum WeaponType
{
	SwordAndShield = 11,
	MaceAndShield = 12,
	Sword = 21,
	Dagger = 22,
	GreatSword = 31,
	Spear = 32,
	Staff = 33,
	Bow = 41,
	Gun = 42,
	Special = 91
}
