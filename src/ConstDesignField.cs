/// <summary>
/// Ids of the const design table rows that are read by name.
/// </summary>
public static class ConstDesignField
{
	public const int gvg_dungeon_break_dp_cost = 24;
	public const int gvg_dungeon_dps_point = 25;
	public const int gvg_dungeon_tune_dp_interval = 26;
}
