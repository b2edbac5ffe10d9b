using UnityEngine;

/// <summary>
/// Another player's avatar walking in the guild hall, made from one of their chat posts. Clicking
/// it shows their name and that post in a speech popup.
/// </summary>
public class GuildUnit : MonoBehaviour
{
	public string Name;
	public ChatPostObject ChatPostObject;

	void OnClick()
	{
		if (ChatPostObject == null || Popup.waitAndBlockPop)
		{
			return;
		}
		Popup.Show(Name, ChatPostObject.msg, transform, LobbyMode.instance.PopupLayer.transform, 6f);
	}
}
