/// <summary>
/// Holds three public integer fields: id, basePoint and hostBonus.
/// </summary>
public class RaidDataObject
{
	public int id;

	public int basePoint;

	public int hostBonus;
}
