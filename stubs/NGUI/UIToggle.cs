// Stand-in for the NGUI library: UIToggle, an on/off control that a click flips.
using UnityEngine;

public class UIToggle : MonoBehaviour
{
	[SerializeField] bool mIsActive = false;

	public bool value { get { return mIsActive; } set { mIsActive = value; } }

	// Sent by the host (as NGUI's event system does) when the object is clicked.
	void OnClick ()
	{
		if (enabled) value = !value;
	}
}
