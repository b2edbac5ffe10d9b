/// <summary>
/// Defines bit flags that a ClientMsgObject combines in its act field. Each IsX property masks act
/// with one flag, and each SetX method ORs one flag in, so flags accumulate and are never cleared
/// by these methods. For example act = 5 (Success | ReloadData) makes IsSuccess and IsReloadData
/// true and every other property false.
/// </summary>
public class ClientMsgAct {
	public static int Success  = 1<<0;
	public static int ShowMsg  = 1<<1;
	public static int ReloadData = 1<<2;
	public static int RetrySendServer = 1<<3;
	public static int BackToTitle = 1<<4;
    public static int ResetData = 1 << 5;
}

/// <summary>
/// msg and args travel alongside the flags; nothing in this class reads or checks them.
/// </summary>
public class ClientMsgObject {
	public string msg;
	public int act;
	public object[] args;
	
	public bool IsSuccess { get { return (act & ClientMsgAct.Success) == ClientMsgAct.Success; } }
	public bool IsShowMsg { get { return (act & ClientMsgAct.ShowMsg) == ClientMsgAct.ShowMsg; } }
	public bool IsReloadData { get { return (act & ClientMsgAct.ReloadData) == ClientMsgAct.ReloadData; } }
	public bool IsRetrySendServer { get { return (act & ClientMsgAct.RetrySendServer) == ClientMsgAct.RetrySendServer; } }
	public bool IsBackToTitle { get { return (act & ClientMsgAct.BackToTitle) == ClientMsgAct.BackToTitle; } }
    public bool IsResetData { get { return (act & ClientMsgAct.ResetData) == ClientMsgAct.ResetData; } }

	public void SetSuccessAct() { act |= ClientMsgAct.Success; }
	public void SetShowMsgAct() { act |= ClientMsgAct.ShowMsg; }
	public void SetReloadAct() { act |= ClientMsgAct.ReloadData; }
	public void SetRetryAct() { act |= ClientMsgAct.RetrySendServer; }
	public void SetBackToTitleAct() { act |= ClientMsgAct.BackToTitle; }
}
