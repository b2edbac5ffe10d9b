/// <summary>
/// Bits of QuestObject.miscFlag (see QuestPreviewObject.MiscFlag for the first ones).
/// </summary>
public enum eQuestMiscFlag
{
    NoRetry = 1,
    NoSaveLoad = 2,
    NoAutoPlay = 4,
    DisableScroll = 8,
}
