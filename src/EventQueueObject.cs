/// <summary>
/// Pairs two public string fields, type and param, with no behavior.
/// </summary>
public class EventQueueObject
{
    public string type;

    public string param;
}
