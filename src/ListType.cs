/// <summary>
/// What a unit list page is showing.
/// </summary>
public enum ListType
{
	Units,
	Team,
	Teammate,
	UnitLibrary
}
