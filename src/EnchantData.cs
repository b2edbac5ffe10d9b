/// <summary>
/// One enchant on a weapon: the stat it raises (type, a stat key as in the weapon attributes) and
/// by how much (value). Read from the server's "enchant" answers and the user's weapon data.
/// </summary>
public class EnchantData
{
	public int type;
	public int value;
}
