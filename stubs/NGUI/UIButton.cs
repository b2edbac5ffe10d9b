// Stand-in for the NGUI library: UIButton, a clickable control that runs its onClick list when clicked.
using System.Collections.Generic;
using UnityEngine;

public class UIButton : UIButtonColor
{
	public List<EventDelegate> onClick = new List<EventDelegate>();

	[SerializeField] string mNormalSprite;
	bool mIsEnabled = true;

	/// <summary>The sprite shown in the normal state; setting it shows it on this object's sprite.</summary>
	public string normalSprite
	{
		get { return mNormalSprite; }
		set
		{
			mNormalSprite = value;
			if (mState == State.Normal)
			{
				UISprite sp = GetComponent<UISprite>();
				if (sp != null) sp.spriteName = value;
			}
		}
	}

	/// <summary>Whether the button takes clicks; turning it off greys it and turns off its collider.</summary>
	public override bool isEnabled
	{
		get { return enabled && mIsEnabled; }
		set
		{
			mIsEnabled = value;
			Collider col = GetComponent<Collider>();
			if (col != null) col.enabled = value;
			SetState(value ? State.Normal : State.Disabled, false);
		}
	}

	public override void SetState (State state, bool instant)
	{
		base.SetState(state, instant);
		if (state == State.Normal && !string.IsNullOrEmpty(mNormalSprite))
		{
			UISprite sp = GetComponent<UISprite>();
			if (sp != null) sp.spriteName = mNormalSprite;
		}
	}

	// Sent by the host (as NGUI's event system does) when the object is clicked.
	protected virtual void OnClick ()
	{
		if (isEnabled) EventDelegate.Execute(onClick);
	}
}
