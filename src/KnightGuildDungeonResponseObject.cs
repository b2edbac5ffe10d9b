/// <summary>
/// Result of a guild dungeon request. IsDone turns true once Done runs; ErrorCode 0 is success,
/// 101 asks the caller to send again. ToMessage is the caption of the server's message key.
/// </summary>
public class KnightGuildDungeonResponseObject
{
	public KnightGuildDungeonResponseObject()
	{
		IsDone = false;
	}

	public bool IsDone { get; private set; }
	public int ErrorCode { get; private set; }
	string messageKey;

	public string ToMessage
	{
		get { return string.IsNullOrEmpty(messageKey) ? string.Empty : Caption.Get(messageKey); }
	}

	public void Done(int errorCode, string messageKey = null)
	{
		ErrorCode = errorCode;
		this.messageKey = messageKey;
		IsDone = true;
	}
}
