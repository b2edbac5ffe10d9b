using System.Collections.Generic;

/// <summary>
/// One weapon the player owns, as the server sends it in the user data (UserDataObject.weapons and
/// equipments): uuid names this copy, id its design data row. reform holds, per forge slot, the
/// index (0 to 2) of the base stat that slot raises; enchant holds the enchants by slot.
/// </summary>
public class WeaponObject
{
	public string uuid;
	public int id;
	public int lv = 1;
	public int exp;
	public int skill;
	public bool locked;
	public List<int> reform = new List<int>();
	public List<EnchantData> enchant = new List<EnchantData>();
}
