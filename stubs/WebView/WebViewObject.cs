// Stand-in for the unity-webview plug-in (WebViewObject): keeps the page address, margins and visibility; no page is shown or run, so no page sends messages.
using System;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
	Action<string> m_callback;

	/// <summary>The last address loaded.</summary>
	public string Url { get; private set; }

	public bool Visible { get; private set; }

	/// <summary>Left, top, right and bottom, as SetMargins received them.</summary>
	public int[] Margins { get; private set; }

	/// <summary>The callback receives the messages a page sends; no page runs here, so it is never called.</summary>
	public void Init(Action<string> cb)
	{
		m_callback = cb;
	}

	public void LoadURL(string url)
	{
		Url = url;
	}

	public void SetMargins(int left, int top, int right, int bottom)
	{
		Margins = new int[] { left, top, right, bottom };
	}

	public void SetVisibility(bool v)
	{
		Visible = v;
	}
}
