/*
 * Draws a unit portrait in one of two ways: as a single loaded image, or as layered skin, cloth,
 * eye, eyeball, hair and highlight sprites taken from a gendered atlas prefab. The image path
 * looks the unit up to find its image number and loads a PNG into the texture. The avatar path
 * hides that texture, maps face and hair choices to atlas sprite indices and tints each layer.
 * Both paths start with Clear, so only the chosen layer set stays visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MyUnitSprite : UnityEngine.MonoBehaviour {
	public UISprite Skin;
	public UISprite Cloth;
	public UISprite Eyes;
	public UISprite Eyeball;
	public UISprite Hair;
	public UISprite HairHighLight;
	public UITexture texture;
	public bool IsSmallCard;

	public int ID = -1;
	public UIPanel Panel;

	void Awake()
	{
		if(texture == null) 
		{
			texture = GetComponentInChildren<UITexture>();
		}
	}

	public void Clear()
	{
		Skin.gameObject.SetActive(false);
		Cloth.gameObject.SetActive(false);
		Eyes.gameObject.SetActive(false);
		Eyeball.gameObject.SetActive(false);
		Hair.gameObject.SetActive(false);
		HairHighLight.gameObject.SetActive(false);
		texture.mainTexture = null;
	}

	/// <summary>
	/// Multiplies into the current colors, so repeated calls compound: two calls with 50% gray
	/// leave 25% of the original. The Setup overloads assign fresh colors to what they show.
	/// </summary>
	public void SetColor(Color color)
	{
		Skin.color = Skin.color * color;
		Cloth.color = Cloth.color * color;
		Eyes.color = Eyes.color * color;
		Eyeball.color = Eyeball.color * color;
		Hair.color = Hair.color * color;
		HairHighLight.color = HairHighLight.color * color;
		texture.color = texture.color * color;
	}

	void Update()
	{


	}

	public void Setup(int unitID, bool isImgID = false)
	{
		Clear();

		Panel = GetComponent<UIPanel>();
		
		int imgID = unitID;
		// With isImgID set, the number is already an image number and no unit lookup is made;
		// otherwise an unknown unit leaves everything cleared.
		if(isImgID) 
		{
		}
		else
		{
			UnitDataObject uo = ClientData.GetUnitData(unitID);
			
			if(uo == null) 
			{
				return;
			}
			imgID = uo.image;
		}

        ID = imgID;

        Skin.gameObject.SetActive(false);
        Cloth.gameObject.SetActive(false);
        Eyes.gameObject.SetActive(false);
        Eyeball.gameObject.SetActive(false);
        Hair.gameObject.SetActive(false);
        HairHighLight.gameObject.SetActive(false);

		if(texture != null) 
		{
			texture.transform.gameObject.SetActive(true);

			if(ID < 0) 
			{
				texture.mainTexture = null;
				return;
			}

			Texture2D tex;

			string path = "Unit/Image/";

			if(IsSmallCard)
			{
				path += "small/s";
			}

			// For example, image 12 loads Unit/Image/12.png, or Unit/Image/small/s12.png on a
			// small card.
			tex = AssetManager.GetInstance().LoadAsset(path+imgID.ToString()+".png") as Texture2D;
			if(tex == null) 
			{
				texture.mainTexture = null;
			}
			else
			{
				if(texture.mainTexture != null) {
					UnityEngine.Object.DestroyImmediate(texture.mainTexture, true);
				}

				texture.mainTexture = tex;

				if(!IsSmallCard)
				{
					// Large cards are fitted to a height of 680. A 400x800 image gets a scale of
					// 0.85, which is doubled to 1.7 for the width because the image is taller than
					// 600, so it ends at 680x680.
					texture.height = 680;

					float resizingScale = 1.0f;
					resizingScale = ((float)texture.height / tex.height);
					
					
					float widthScale = resizingScale;
					// 特別判定一些比較高的圖片
					if(tex.height > 600)
					{
						widthScale *= 2;
					}
					
					texture.width = (int)(tex.width * widthScale);
					texture.height = (int)(tex.height * resizingScale);
				}

			}
            texture.color = UnityEngine.Color.white;
		}
	} // end of public void Setup(int unitID)

	public void Setup(AvatarObject AO)
	{
		Setup(AO.gender, AO.faceID, AO.hairID, AO.eyesColorID, AO.hairColorID, AO.skinColorID);
	}

	void SpriteResize(UISprite u)
	{
		u.width = 499;
		u.height = 600;
	}

	
	/// <summary>
	/// Eyes and hair arrive as style IDs and become 1-based positions in the gender's style list.
	/// IDs absent from the list pass through unchanged, and both values are capped at 6. For
	/// example, eye list [3, 7, 12] with eyes 7 gives eyes_2 and eyeball_2. Gender 1 loads the male
	/// atlas and any other value the female one, while the style lists are chosen by gender == 0.
	/// </summary>
	public void Setup(int gender, int eyes, int hair, int eyeColorID, int hairColorID, int skinColorID)
	{
		Clear();

		
		Panel = GetComponent<UIPanel>();
		
		if(texture != null) 
		{
			texture.transform.gameObject.SetActive(false);
		}
		
		CharactorGen c = new CharactorGen();
		
		List<int> eyeList = null;
		eyeList = c.GetAvatarHairEyeList(gender == 0, 1);
		for(int i = 0; i < eyeList.Count; i++)
		{
			if(eyeList[i] == eyes)
			{
				eyes = i+1;
				break;
			}
		}
		List<int> hairList = null;
		hairList = c.GetAvatarHairEyeList(gender == 0, 0);
		for(int i = 0; i < hairList.Count; i++)
		{
			if(hairList[i] == hair)
			{
				hair = i+1;
				break;			
			}
		}

		GameObject gObj;

		if(IsSmallCard)
		{
			if(gender == 1) // Male
			{
				gObj = AssetManager.GetInstance().LoadAsset("Unit/_builtin/Card/Prefab_MyUnitMaleSmall") as GameObject;
			}
			else // Female
			{
				gObj = AssetManager.GetInstance().LoadAsset("Unit/_builtin/Card/Prefab_MyUnitFemaleSmall") as GameObject;
			}			
		}
		else
		{
			if(gender == 1) // Male
			{
				gObj = AssetManager.GetInstance().LoadAsset("Unit/_builtin/Card/Prefab_MyUnitMale") as GameObject;
			}
			else // Female
			{
				gObj = AssetManager.GetInstance().LoadAsset("Unit/_builtin/Card/Prefab_MyUnitFemale") as GameObject;
			}
		}
		
		if(eyes > 6) eyes = 6;
		if(hair > 6) hair = 6;
		// When the prefab is missing, every layer stays hidden from Clear.
		if(gObj == null) 
		{
			Debug.Log("[MyUnitSprite] faild");
			return;
		}

		UIAtlas myUnitAtlas = gObj.GetComponent<UIAtlas>();
		
		Skin.atlas = myUnitAtlas;
		Skin.spriteName = "skin";
		
		Cloth.atlas = myUnitAtlas;
		Cloth.spriteName = "cloth";
		
		Eyes.atlas = myUnitAtlas;
		Eyes.spriteName = "eyes_"+eyes;
		
		Eyeball.atlas = myUnitAtlas;
		Eyeball.spriteName = "eyeball_"+eyes;
		
		Hair.atlas = myUnitAtlas;
		Hair.spriteName = "hair_"+hair;
		
		HairHighLight.atlas = myUnitAtlas;
		HairHighLight.spriteName = "hair_hl_"+hair;
		
		Color skinColor = CharactorGen.GetSkinColor(skinColorID);
		Color hairColor = CharactorGen.GetColor(hairColorID);
		Color eyeColor = CharactorGen.GetColor(eyeColorID);

		Skin.color = skinColor;
		Eyeball.color = eyeColor;
		Eyes.color = Color.white;
		HairHighLight.color = Color.white;
		Cloth.color = Color.white;

		Hair.color = hairColor;
		// This is set after the white color, whose alpha of 1 would otherwise replace it.
		HairHighLight.alpha = 0.37f;
		
		Skin.gameObject.SetActive(true);
		Cloth.gameObject.SetActive(true);
		Eyes.gameObject.SetActive(true);
		Eyeball.gameObject.SetActive(true);
		Hair.gameObject.SetActive(true);
		HairHighLight.gameObject.SetActive(true);

		// Large cards stretch every layer to 499x600; small cards keep their existing sprite
		// sizes.
		if(!IsSmallCard)
		{
			SpriteResize(Skin);
			SpriteResize(Cloth);
			SpriteResize(Eyes);
			SpriteResize(Eyeball);
			SpriteResize(Hair);			
			SpriteResize(HairHighLight);			
		}
		
	}
}
