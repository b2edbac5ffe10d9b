/// <summary>
/// Which list a character or skill selector shows: the team, the player's own units, the unit
/// library, or skills.
/// </summary>
public enum CharPool
{
    Team,
    Char_Own,
    Char_Library,
    Skill,
}
