/// <summary>
/// One thing a gem product grants (GameBillerRecord.items / firstTime): its type, id (value) and
/// amount.
/// </summary>
public class GameBillerItem
{
	public string type;
	public int value;
	public float amount;
}
