/// <summary>
/// State of a quest goal. CoopQuest.CheckConditions starts from Failed (Succeeded when no enemy is
/// left) and keeps the lowest result, so the order is Succeeded below InProgress below Failed: the
/// win goals are joined with "or" (QuestMenu), so any goal met wins, and WipeEnemyInTurns (always
/// InProgress) wins once no enemy is left.
/// </summary>
public enum QuestStatusType
{
    Succeeded,
    InProgress,
    Failed,
}
