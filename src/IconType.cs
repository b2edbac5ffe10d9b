/// <summary>
/// Which icon set an icon comes from (ExtIconsMap).
/// </summary>
public enum IconType
{
	Invalid,
	Item,
	Skill,
	Weapon,
	Buff,
	Building,
	Achievement,
	Misc
}
