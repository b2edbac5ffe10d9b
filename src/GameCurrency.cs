/// <summary>
/// Currency a shop price is paid in; sent to the server by name (ToString()).
/// </summary>
public enum GameCurrency
{
	Gold,
	Gem,
	Karma,
	RespectPoint
}
