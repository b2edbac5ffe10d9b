/// <summary>
/// How much a skill or item card shows.
/// </summary>
public enum StuffCardType
{
	OnlyIcon,
	ShortData
}
