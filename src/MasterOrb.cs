/// <summary>
/// Element orbs, numbered as Unit.Element numbers its elements (Shade is Darkness, Wood is Wind).
/// </summary>
public static class MasterOrb
{
    public enum Element
    {
        None = 0,
        Light = 1,
        Shade = 2,
        Earth = 3,
        Water = 4,
        Fire = 5,
        Wood = 6,
    }
}
