// Stand-in for the game-update SDK (glupgrade): a local check that always finds the game up to date; answers arrive on the next frame.
using System;
using GHomeSdk;

public static class glupgrade
{
	/// <summary>What checkNetworkStatus answers: not 0, the network is there.</summary>
	const int NetworkConnected = 1;

	static readonly glucallback s_callback = new glucallback();

	public static void gluInit()
	{
	}

	public static void SetGameId(string gameId)
	{
	}

	public static void SetChannelId(string channelId)
	{
	}

	public static void SetDataSubmitUrl(string url)
	{
	}

	public static void SetVerCtrlUrl(string url)
	{
	}

	public static glucallback getCallback()
	{
		return s_callback;
	}

	public static int checkNetworkStatus()
	{
		return NetworkConnected;
	}

	/// <summary>Answers through _onUpgradeInfoResult with code 0: no update is needed.</summary>
	public static void InitUpgradeAsync(int timeoutMs, string areaId)
	{
		Answer(s_callback._onUpgradeInfoResult, "{\"code\":0,\"msg\":\"up to date\"}");
	}

	/// <summary>There is nothing to download, so the download starts and finishes at once.</summary>
	public static void startUpdate()
	{
		Answer(s_callback._onDownloadStart, "{\"code\":0,\"msg\":\"\"}");
		Answer(s_callback._onDownloadFinish, "{\"code\":0,\"msg\":\"\"}");
	}

	public static void stopUpdate()
	{
		Answer(s_callback._onDownloadCancel, "{\"code\":0,\"msg\":\"\"}");
	}

	static void Answer(Action<string> handler, string json)
	{
		SdkDispatch.Post(() =>
		{
			if (handler != null) handler(json);
		});
	}
}
