/// <summary>
/// Which text of a shop thing Caption.GetItemCaption gives: its name, its description, or (for
/// a skill type number) the type's name.
/// </summary>
public enum CaptionType
{
	Name,
	Info,
	SkillType
}
