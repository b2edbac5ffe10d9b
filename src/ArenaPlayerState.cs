/// <summary>
/// The player's state in the guild arena, the server's "state" number.
/// </summary>
public enum ArenaPlayerState
{
	None = 0,
	Attacking = 1
}
