/// <summary>
/// What a guild arena log entry reports (GuildArenaInfo.type), as the server numbers it.
/// </summary>
public enum ArenaInfoType
{
	EnterArena = 0,
	AttackEnemy = 1,
	AttackEnemyWin = 2,
	AttackEnemyCastleWin = 3,
	RepairCastle = 4,
	ToFackAttacker = 5
}
