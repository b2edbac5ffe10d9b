/// <summary>
/// Turn numbers as GameState.CurrentTurn holds them (GameState.Turn as int).
/// </summary>
public static class GameTurn
{
    public const int PLAYER_TURN = (int)GameState.Turn.Player;
}
