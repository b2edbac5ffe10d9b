// Stand-in for the NGUI library: UIPanel, a clipped, ordered group of widgets (alpha, depth, clip offset).
using UnityEngine;

public class UIPanel : UIRect
{
	[SerializeField] float mAlpha = 1f;
	[SerializeField] int mDepth = 0;
	[SerializeField] Vector2 mClipOffset = Vector2.zero;

	public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }

	public int depth { get { return mDepth; } set { mDepth = value; } }

	public Vector2 clipOffset { get { return mClipOffset; } set { mClipOffset = value; } }
}
