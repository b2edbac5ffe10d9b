/// <summary>
/// How much a weapon card (WeaponsCard) shows.
/// </summary>
public enum WeaponCardType
{
	OnlyIcon,
	ShortData,
	NoTypeLabel,
	store
}
