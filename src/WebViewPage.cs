using UnityEngine;
using System;

/// <summary>
/// Overlay that shows a web page (activity details, guild and ranking pages) in the native web
/// view of its WebViewFrame, with a close button wired to CloseActivityDetail.
/// </summary>
public class WebViewPage : MonoBehaviour
{
	public WebViewFrame webViewFrame;

	private Action onClosed;

	private bool opened = false;

	/// <summary>
	/// Opens url. onClosed, if given, runs once when the page is closed again.
	/// </summary>
	public void OpenActivityDetail(string url, Action onClosed = null)
	{
		if (string.IsNullOrEmpty(url))
		{
			Debug.LogWarning("WebViewPage: no URL to open");
			return;
		}
		this.onClosed = onClosed;
		opened = true;
		gameObject.SetActive(true);
		if (webViewFrame != null)
		{
			webViewFrame.ShowURL(url);
		}
	}

	/// <summary>
	/// Hides the web view and the overlay. Does nothing when not open.
	/// </summary>
	public void CloseActivityDetail()
	{
		if (!opened)
		{
			return;
		}
		opened = false;
		if (webViewFrame != null)
		{
			webViewFrame.SetVisibility(false);
		}
		gameObject.SetActive(false);
		Action cb = onClosed;
		onClosed = null;
		if (cb != null)
		{
			cb();
		}
	}
}
