/// <summary>
/// Wraps a single public string field, newID, with no behavior.
/// </summary>
public class ServerResponse
{
    public string newID;
}
