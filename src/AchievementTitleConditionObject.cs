/*
 * One condition row of an achievement title: Setup sets the tick icon and help text and stores the
 * progress numbers. OpenProgressBar shows the bar and its label only when progress display is
 * enabled, playing a click once until CloseProgressBar resets that.
 */
using UnityEngine;

public class AchievementTitleConditionObject : MonoBehaviour
{
	public UISprite statusIcon;
	public UILabel content;
	
	public GameObject progresBarObject;
	public UIProgressBar progresBar;
	public UILabel progressLabel;
	
	private int amount;
	private int amountMax;
	private bool showProgress;

	private bool isPlayedSound;

	public void Setup(bool done, string help, int currentProgress, int maxProgress, bool needShowProgress)
	{
		if(done)
		{
			statusIcon.spriteName = "icon_tick";
		}
		else
		{
			statusIcon.spriteName = "icon_tick01";
		}
		
		amount = currentProgress;
		amountMax = maxProgress;
		showProgress = needShowProgress;

		content.text = help;

		isPlayedSound = false;
	}
	
	void Start ()
	{
	}
	
	void Update ()
	{
	}
	
	public void OpenProgressBar()
	{
		if(showProgress)
		{
			if(!isPlayedSound)
			{
				ButtonSFX.ins.Click();
				isPlayedSound = true;
			}

			// The 1.0f forces float division, so 3 of 10 gives a value of 0.3 and the label
			// "3/10".
			progresBar.value = 1.0f * amount / amountMax;
			progressLabel.text = amount.ToString() +"/"+ amountMax.ToString();
			
			progresBarObject.SetActive(true);
		}
	}
	
	public void CloseProgressBar()
	{
		isPlayedSound = false;
		progresBarObject.SetActive(false);
	}
}
