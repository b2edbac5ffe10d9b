/// <summary>
/// Hands out lobby display spots in the order the scene lists them.
/// </summary>
public static class LobbyUnitPlacer
{
    /// <summary>
    /// First lobby marker that holds no unit, or null when all are taken (or none exist).
    /// </summary>
    public static BasePositionMark GetNextSpot()
    {
        if (BasePositionMark.Markers == null)
            return null;

        foreach (BasePositionMark mark in BasePositionMark.Markers)
        {
            if (mark != null && mark.UnitObj == null)
                return mark;
        }
        return null;
    }
}
