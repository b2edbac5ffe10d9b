/// <summary>
/// Special quest areas; the value is the area id (StaticData/QuestData/&lt;id&gt;.txt).
/// </summary>
public static class QuestType
{
    public enum Type
    {
        Tutorial = 0,
    }
}
