// Stand-in for the NGUI library: UIEventListener, a component that turns click messages into a delegate call.
using UnityEngine;

public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate (GameObject go);

	public VoidDelegate onClick;

	void OnClick ()
	{
		if (onClick != null) onClick(gameObject);
	}

	/// <summary>The object's listener, added if it has none.</summary>
	static public UIEventListener Get (GameObject go)
	{
		UIEventListener listener = go.GetComponent<UIEventListener>();
		if (listener == null) listener = go.AddComponent<UIEventListener>();
		return listener;
	}
}
