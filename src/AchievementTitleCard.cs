/*
 * Renders one achievement title entry. Both public Setup overloads store a status, either passed
 * in or looked up by id in the user data. They then share a private Setup that styles the label by
 * completion state, marks the title the user currently wears and sets its localized name. Select
 * only tints the background.
 */
using UnityEngine;

public class AchievementTitleCard : MonoBehaviour
{
	public UILabel titleNameLabel;
	public TweenColor titleNameLabelTweener;
	public GameObject selectedIcon;
	public UISprite background;

	public AchievementTitleStatus status;

	bool isSelected = false;

	public void Setup(AchievementTitleStatus _status)
	{
		this.status = _status;
		Setup();
	}

	public void Setup(int id)
	{
		status = ClientData.instance.UserData.GetAchievementTitle(id);
		Setup();
	}

	void Setup()
	{
		// A null status, for example an id the user data doesn't know, leaves every widget as it
		// was.
		if (status == null)
			return;

		switch (status.status)
		{
			case AchievementTitleStatusType.Undone:
				background.spriteName = "board_07";
				titleNameLabelTweener.enabled = false;
				titleNameLabel.color = new Color(.35f, .35f, .35f);
				break;
			// Finished but unclaimed titles keep the color tween running instead of getting a
			// fixed label color.
			case AchievementTitleStatusType.DoneButNotReceived:
				background.spriteName = "board_07";
				titleNameLabelTweener.enabled = true;
				titleNameLabelTweener.Play();
				break;
			case AchievementTitleStatusType.DoneAndReceived:
				background.spriteName = "board_07";
				titleNameLabelTweener.enabled = false;
				titleNameLabel.color = Color.white;
				break;
		}

		// The selected icon appears only when this title's ID equals the user's current titleID.
		selectedIcon.SetActive(status.titleID == ClientData.instance.UserData.titleID);
		titleNameLabel.text = Caption.GetAchievementTitleName(status.titleID);
	}

	public void Select(bool _isSelected)
	{
		isSelected = _isSelected;
		background.color = isSelected ? Color.white : Color.gray;
	}

	// Use this for initialization
	void Start()
	{

	}

	// Update is called once per frame

	void Update()
	{

	}
}
