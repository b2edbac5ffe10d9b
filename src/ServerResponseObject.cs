/// <summary>
/// What one ServerUtil.RESTCall (or LoginProcessing) brought back; the caller creates it empty
/// and reads it after the call's enumerator has finished.
/// </summary>
public class ServerResponseObject
{
	/// <summary>
	/// The server's answer as it came: "error" is empty on success, otherwise the server's error
	/// code or caption key (e.g. "-2" on login when there is no such account).
	/// </summary>
	public class ResponseStatus
	{
		public string error = string.Empty;
		public string result = string.Empty;
	}

	/// <summary>
	/// True when the call did not succeed: the server answered an error, or there was no answer.
	/// </summary>
	public bool IsFailed;

	/// <summary>
	/// True when there was no usable answer at all (no connection, HTTP error, unreadable reply);
	/// Result is then "errorConnectFail".
	/// </summary>
	public bool IsDisconnect;

	/// <summary>
	/// On success the answer's text (JSON for JsonMapper.ToObject, or a plain value such as
	/// "ok"); on failure the error payload, or the error key itself when the answer has none.
	/// </summary>
	public string Result = string.Empty;

	public ResponseStatus Status = new ResponseStatus();
}
