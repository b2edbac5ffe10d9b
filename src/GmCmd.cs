/// <summary>
/// GM console weapon commands, parsed from the command word by name (case sensitive); none is
/// any word that is not listed.
/// </summary>
public enum GmCmd
{
	none,
	weapons,
	equipments,
	unitcanequip,
	weaponexp,
	equip,
	sellweapon,
	selectweapon,
	expandwslot,
	reform,
	enchant,
	resetreform,
	weaponlock,
	revertenchant,
}
