/// <summary>
/// Holds two public integer fields, point and rank, with no behavior.
/// </summary>
public class RaidPoint
{
	public int point;

	public int rank;
}
