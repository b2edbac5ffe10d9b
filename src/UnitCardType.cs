/// <summary>
/// How much a unit card (UnitsCard) shows.
/// </summary>
public enum UnitCardType
{
	onlyhead,
	shortdata,
	fulldetail,
	fullForTeam,
	onHold
}
