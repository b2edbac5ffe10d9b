/// <summary>
/// State of a quest goal. CoopQuest.CheckConditions starts from Failed (Succeeded when no enemy is
/// left) and keeps the lowest result, so the order is InProgress below Succeeded below Failed: an unmet
/// goal holds the stage back, and goals that are all met win it.
/// </summary>
public enum QuestStatusType
{
    InProgress,
    Succeeded,
    Failed,
}
