/// <summary>
/// How a battle is played: alone or in a co-op room.
/// </summary>
public enum GameMode
{
    Invalid = -1,
    Single,
    CoOp,
}
