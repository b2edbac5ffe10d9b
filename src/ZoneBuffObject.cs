/// <summary>
/// Holds a buffId together with integer x, y and during values, with no behavior.
/// </summary>
public class ZoneBuffObject
{
    public ZoneBuffObject()
    {
    }
    public int buffId { get; set; }
    public int x { get; set; }
    public int y { get; set; }
    public int during { get; set; }
}
