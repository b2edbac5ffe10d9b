// Stand-in for the NGUI library: UILabel, a widget showing text.
using UnityEngine;

public class UILabel : UIWidget
{
	[SerializeField] string mText = "";
	[SerializeField] bool mApplyGradient = false;
	[SerializeField] Color mGradientTop = Color.white;

	public string text { get { return mText; } set { mText = value ?? ""; } }

	public bool applyGradient { get { return mApplyGradient; } set { mApplyGradient = value; } }

	public Color gradientTop { get { return mGradientTop; } set { mGradientTop = value; } }
}
