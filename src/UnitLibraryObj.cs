/// <summary>
/// Pairs two integer properties, id and maxLimit, with no behavior.
/// </summary>
public class UnitLibraryObj
{
    public UnitLibraryObj()
    {
    }
    public int id { get; set; }

    public int maxLimit { get; set; }
}
