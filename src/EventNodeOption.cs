/// <summary>
/// One branch choice of an EventNode, reached through EventNode.Next(index).
/// </summary>
public class EventNodeOption
{
    public string name; 

    public string message;

    public string to;
    public string femaleTo;
    public string maleTo;

    public EventNode next = null;
}
