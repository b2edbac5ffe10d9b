/// <summary>
/// QuestInfo.txt groupCondition: Normal groups are the ones shown and looked up.
/// </summary>
public enum PreviewQuestCondition
{
    Normal = 0,
}
