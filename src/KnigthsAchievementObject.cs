using UnityEngine;

/// <summary>
/// One guild achievement on the guild info page: icon, name, description, and whether the guild
/// has reached it with its progress (num of max).
/// </summary>
public class KnigthsAchievementObject : MonoBehaviour
{
	public GuildAchievement achievement;
	public UISprite iconSprite;
	public UILabel nameLabel;
	public UILabel descLabel;
	public UILabel progressLabel;
	public UIProgressBar progressBar;
	public GameObject activeMark;

	/// <summary>
	/// A null achievement hides the object.
	/// </summary>
	public void Setup(GuildAchievement item)
	{
		achievement = item;
		if (item == null)
		{
			gameObject.SetActive(false);
			return;
		}
		if (iconSprite != null)
		{
			iconSprite.spriteName = item.icon;
		}
		if (nameLabel != null)
		{
			nameLabel.text = Caption.Get(item.name);
		}
		if (descLabel != null)
		{
			descLabel.text = Caption.Get(item.desc);
		}
	}

	public void SetActive(bool active, int num, int max)
	{
		if (activeMark != null)
		{
			activeMark.SetActive(active);
		}
		if (progressLabel != null)
		{
			progressLabel.text = num.ToString() + "/" + max.ToString();
		}
		if (progressBar != null)
		{
			progressBar.value = max > 0 ? Mathf.Clamp01((float)num / max) : 0f;
		}
	}
}
