using UnityEngine;

/// <summary>
/// Page "/knightspage/": the frame of the guild pages. It holds the tab shown inside it
/// (ActiveTab), the tab bar (showTab) and the back button, which each tab points at the page to
/// close (its location) and the address to go to. serverCoolDownTime is when the guild data was
/// last fetched; pages fetch again 30 s after it, and set it to 0 to force a fetch.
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

	public void ChangeLocation(UIFramePage location, string goURL)
	{
		backButton.location = location;
		backButton.goURL = goURL;
	}
}
