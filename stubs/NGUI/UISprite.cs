// Stand-in for the NGUI library: UISprite, a widget showing one named sprite of an atlas.
using UnityEngine;

public class UISprite : UIBasicSprite
{
	UIAtlas mAtlas;
	[SerializeField] string mSpriteName;

	public UIAtlas atlas { get { return mAtlas; } set { mAtlas = value; } }

	public string spriteName { get { return mSpriteName; } set { mSpriteName = value; } }

	/// <summary>True when there is an atlas and a sprite name to show from it.</summary>
	public bool isValid { get { return mAtlas != null && !string.IsNullOrEmpty(mSpriteName); } }
}
