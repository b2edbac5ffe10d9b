// Stand-in for the game-update SDK (glupgrade): the callbacks it calls with a JSON text ({"code":..,"msg":..,"data":{..}}).
using System;

public class glucallback
{
	public Action<string> _onUpgradeInfoResult;
	public Action<string> _onDownloadStart;
	public Action<string> _onDownloadChange;
	public Action<string> _onDownloadFinish;
	public Action<string> _onDownloadCancel;
	public Action<string> _onMD5CheckStart;
	public Action<string> _onMD5CheckFinish;
	public Action<string> _onError;
}
