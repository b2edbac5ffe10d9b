using System.Collections;
using UnityEngine;

/// <summary>
/// Page "/knightspage/": the frame of the guild pages. It holds the tab shown inside it
/// (ActiveTab), the tab bar (showTab) and the back button, which each tab points at the page to
/// close (its location) and the address to go to. serverCoolDownTime is when the guild data was
/// last fetched; pages fetch again 30 s after it, and set it to 0 to force a fetch.
/// Opening it opens its first tab: the guild's info page for a member of a guild, the page that
/// creates or finds one for anyone else (the user data is fetched first unless fresh).
/// </summary>
public class KnightsTabPage : UIFramePage
{
	public static float serverCoolDownTime = 0f;

	public ButtonController backButton;
	public string homeURL = "/homepage/";
	public UIFramePage ActiveTab;
	public GameObject tabBar;

	public bool showTab
	{
		set
		{
			if (tabBar != null)
			{
				tabBar.SetActive(value);
			}
		}
	}

	public string freeMainURL = "/knightsfreemain/";
	public string infoURL = "/knightsinfo/";

	public override void OnOpen(string[] param)
	{
		base.OnOpen(param);
		StopCoroutine("OpenFirstTab");
		StartCoroutine("OpenFirstTab");
	}

	public override void OnClose()
	{
		if (ActiveTab != null && ActiveTab != this)
		{
			UIFrameManager.CloseURL(ActiveTab.URL);
		}
		base.OnClose();
	}

	IEnumerator OpenFirstTab()
	{
		if (serverCoolDownTime == 0f || Time.realtimeSinceStartup - serverCoolDownTime > 30f)
		{
			IEnumerator update = BaseLobbyMode.instance.OnlyUpdateUserData();
			while (update.MoveNext())
			{
				yield return update.Current;
			}
		}
		if (ActiveTab != null && ActiveTab != this)
		{
			UIFrameManager.CloseURL(ActiveTab.URL);
		}
		bool inGuild = !string.IsNullOrEmpty(ClientData.instance.UserData.guildID);
		showTab = inGuild;
		ActiveTab = UIFrameManager.GetPageFromURL(inGuild ? infoURL : freeMainURL);
		UIFrameManager.GoURL(inGuild ? infoURL : freeMainURL);
	}

	public void ChangeLocation(UIFramePage location, string goURL)
	{
		backButton.location = location;
		backButton.goURL = goURL;
	}
}
