/// <summary>
/// Sort keys of the weapon lists (WeaponSystem.SortWeapons); parsed from the sorting page's key
/// names, so the names are the keys.
/// </summary>
public enum WeaponListSortType
{
	Seniority,
	ID,
	Level,
	Rare,
	WeaponType
}
