/// <summary>
/// State of a quest goal; ordered so that anything below Succeeded is not yet won.
/// </summary>
public enum QuestStatusType
{
    InProgress,
    Failed,
    Succeeded,
}
