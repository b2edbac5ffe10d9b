/// <summary>
/// QuestInfo.txt groupCondition: 0 is a dead area (QuestSectionPage, TabPage), Normal groups are the
/// ones the editor shows and looks up.
/// </summary>
public enum PreviewQuestCondition
{
    Normal = 1,
}
