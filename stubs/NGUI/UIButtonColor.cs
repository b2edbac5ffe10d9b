// Stand-in for the NGUI library: UIButtonColor, a control whose widget colour follows its state (normal, disabled).
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	public enum State
	{
		Normal,
		Disabled,
	}

	public Color hover = Color.white;
	public Color pressed = Color.white;
	public Color disabledColor = Color.grey;

	protected State mState = State.Normal;
	Color mDefaultColor;
	bool mDefaultSet = false;

	/// <summary>The colour of the normal state; taken from the widget until set.</summary>
	public Color defaultColor
	{
		get
		{
			if (!mDefaultSet)
			{
				UIWidget w = GetComponent<UIWidget>();
				mDefaultColor = (w != null) ? w.color : Color.white;
				mDefaultSet = true;
			}
			return mDefaultColor;
		}
		set
		{
			mDefaultColor = value;
			mDefaultSet = true;
			if (mState == State.Normal) ApplyColor(value);
		}
	}

	public virtual bool isEnabled { get { return enabled; } set { enabled = value; } }

	/// <summary>Changes the state and gives the widget that state's colour (at once: nothing animates).</summary>
	public virtual void SetState (State state, bool instant)
	{
		Color c = defaultColor;
		mState = state;
		ApplyColor(state == State.Disabled ? disabledColor : c);
	}

	void ApplyColor (Color c)
	{
		UIWidget w = GetComponent<UIWidget>();
		if (w != null) w.color = c;
	}
}
