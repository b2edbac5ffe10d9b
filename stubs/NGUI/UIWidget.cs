// Stand-in for the NGUI library: UIWidget, a sized, coloured element of the user interface (no drawing).
using UnityEngine;

public class UIWidget : UIRect
{
	[SerializeField] protected Color mColor = Color.white;
	[SerializeField] protected int mWidth = 100;
	[SerializeField] protected int mHeight = 100;
	[SerializeField] protected int mDepth = 0;
	protected Texture mTexture;

	public Color color { get { return mColor; } set { mColor = value; } }

	public override float alpha
	{
		get { return mColor.a; }
		set { Color c = mColor; c.a = value; mColor = c; }
	}

	public int width { get { return mWidth; } set { mWidth = value; } }

	public int height { get { return mHeight; } set { mHeight = value; } }

	public int depth { get { return mDepth; } set { mDepth = value; } }

	public Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }

	public float aspectRatio { get { return mHeight == 0 ? 0f : (float)mWidth / mHeight; } }

	public virtual Texture mainTexture { get { return mTexture; } set { mTexture = value; } }

	/// <summary>Corners in world space, centred on the transform: bottom-left, top-left, top-right, bottom-right.</summary>
	public Vector3[] worldCorners
	{
		get
		{
			Vector3 p = transform.position;
			Vector3 s = transform.localScale;
			float hw = mWidth * 0.5f * s.x;
			float hh = mHeight * 0.5f * s.y;
			return new Vector3[]
			{
				new Vector3(p.x - hw, p.y - hh, p.z),
				new Vector3(p.x - hw, p.y + hh, p.z),
				new Vector3(p.x + hw, p.y + hh, p.z),
				new Vector3(p.x + hw, p.y - hh, p.z),
			};
		}
	}

	public virtual void MakePixelPerfect () { }

	/// <summary>Fits the box collider on this object, if any, to the widget's size.</summary>
	public void ResizeCollider ()
	{
		NGUITools.UpdateWidgetCollider(gameObject, false);
	}
}
