using UnityEngine;

/// <summary>
/// Progress window page of the lobby frame ("/window/&lt;title&gt;/&lt;message&gt;"): a title, a message
/// and a progress bar that the opener refreshes while a download runs.
/// </summary>
public class WindowPage : UIFramePage
{
	public UILabel TitleLabel;

	public UILabel Label;

	public UIProgressBar progressBar;

	/// <summary>
	/// param is the split address: "", "window", title, then the message (kept whole even if it
	/// holds '/').
	/// </summary>
	public override void OnOpen(string[] param)
	{
		string title = (param != null && param.Length > 2) ? param[2] : string.Empty;
		string msg = (param != null && param.Length > 3) ? string.Join("/", param, 3, param.Length - 3) : string.Empty;
		if (TitleLabel != null)
		{
			TitleLabel.text = title;
		}
		RefreshMsg(msg);
		RefreshProgress(0f);
		base.OnOpen(param);
	}

	public void RefreshMsg(string msg)
	{
		if (Label != null)
		{
			Label.text = msg;
		}
	}

	/// <summary>
	/// Progress from 0 to 1; values outside are clamped.
	/// </summary>
	public void RefreshProgress(float progress)
	{
		if (progressBar != null)
		{
			progressBar.value = Mathf.Clamp01(progress);
		}
	}
}
