// Stand-in for the NGUI library: UITexture, a widget showing a whole texture.
using UnityEngine;

public class UITexture : UIBasicSprite
{
	[SerializeField] Rect mRect = new Rect(0f, 0f, 1f, 1f);

	public override Texture mainTexture { get { return mTexture; } set { mTexture = value; } }

	public Rect uvRect { get { return mRect; } set { mRect = value; } }

	/// <summary>Sizes the widget to the texture's pixel size.</summary>
	public override void MakePixelPerfect ()
	{
		if (mTexture == null) return;
		width = mTexture.width;
		height = mTexture.height;
	}
}
