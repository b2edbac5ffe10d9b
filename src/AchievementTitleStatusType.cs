/// <summary>
/// Title progress states; filter status buttons map to them by index.
/// </summary>
public enum AchievementTitleStatusType
{
	Undone,
	DoneButNotReceived,
	DoneAndReceived
}
