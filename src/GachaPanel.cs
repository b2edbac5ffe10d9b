/*
 * LotteryResponseData holds the fields of a lottery result, and GachaPanel only has a close
 * action.
 */
using Holoville.HOTween;
using UnityEngine;

public class LotteryResponseData
{
	public int id;
	public int type;
	public int amount;
	public string otherResult;
}

public class GachaPanel : MonoBehaviour
{
	public GachaPanel()
	{
	}

	void Start()
	{
	}

	void Update()
	{
	}

	/// <summary>
	/// Plays the cancel sound, hides the panel and tells the lobby to close its message box.
	/// </summary>
	public void Close()
	{
		SystemSFX.GetInstance().Play("SFX/System/cancel");
		
		base.gameObject.SetActive(false);
		LobbyMode.instance.CloseMsgBox(null);
	}
}
