/// <summary>
/// Unit class ids (UnitDataObject._class) that code refers to by name.
/// </summary>
public enum UnitClass
{
    LIN_ZU = 0,
}
