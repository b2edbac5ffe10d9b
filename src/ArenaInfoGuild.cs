/// <summary>
/// Side of a guild arena log entry (GuildArenaInfo.guild), as the server numbers it.
/// </summary>
public enum ArenaInfoGuild
{
	Our = 0,
	Enemy = 1
}
