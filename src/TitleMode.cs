/*
 * Keeps avatar customization choices and color lookups. CharactorGen holds hair, face, color and
 * gender IDs, and on first access it builds static color arrays from ClientData.avatarColors. It
 * also loads a gender-specific hair/eye style table from JSON on first use. MyUnitRefresh pushes
 * these choices onto an AvatarConfig and, when a TitleMode instance exists, maps its 1-based style
 * numbers to real IDs and updates its sprites, labels and preview. Static GetColor and
 * GetSkinColor use a lazily created shared CharactorGen, and GlobalStates holds a static tutorial
 * flag and the current mode.
 */
using UnityEngine;
using System.Collections.Generic;

public class CharactorGen
{
	/// <summary>
	/// Shared by all instances and filled only once, so later changes to ClientData.avatarColors
	/// are not picked up.
	/// </summary>
	private static UnityEngine.Color[] oColors;
	
    public UnityEngine.Color[] otherColors
    {
        get
        {
            if(oColors == null)
            {
                oColors = new Color[ClientData.avatarColors.otherColor.Count] ;
                for (int i = 0; i < ClientData.avatarColors.otherColor.Count; i++)
                {
                    oColors[i] = ClientData.avatarColors.otherColor[i].GetColor();
                }
            }
            return oColors;
        }
    }
	
	/// <summary>
	/// Returns the first index whose r, g and b each differ by less than ep (0.0001), ignoring
	/// alpha. With no match it returns 0, which is the same result as a match at index 0.
	/// </summary>
	public int ColorToID(Color c)
	{
		for(int i = 0; i < otherColors.Length; i++)
		{
			if(UnityEngine.Mathf.Abs(otherColors[i].r - c.r) < ep 
			   && UnityEngine.Mathf.Abs(otherColors[i].g - c.g) < ep
			   && UnityEngine.Mathf.Abs(otherColors[i].b - c.b) < ep)
			{
				return i;
			}
		}
		return 0;
	}
	
	/// <summary>
	/// Uses the same matching against skin colors, and an unmatched color also gives 0.
	/// </summary>
	public int SkinColorToID(Color c)
	{
		for(int i = 0; i < skinColors.Length; i++)
		{
			if(UnityEngine.Mathf.Abs(skinColors[i].r - c.r) < ep 
			   && UnityEngine.Mathf.Abs(skinColors[i].g - c.g) < ep
			   && UnityEngine.Mathf.Abs(skinColors[i].b - c.b) < ep)
			{
				return i;
			}
		}
		return 0;
	}

    private static UnityEngine.Color[] sColors;
    public UnityEngine.Color[] skinColors
    {
        get
        {
            if(sColors == null)
            {
                sColors = new Color[ClientData.avatarColors.skinColor.Count];
                for (int i = 0; i < ClientData.avatarColors.skinColor.Count; i++)
                {
                    sColors[i] = ClientData.avatarColors.skinColor[i].GetColor();
                }
            }
            return sColors;
        }
    }

    public void Setup(AvatarObject ao)
    {
        HairID = ao.hairID;
        FaceID = ao.faceID;
        HairColorID = ao.hairColorID;
        EyesColorID = ao.eyesColorID;
        SkinColorID = ao.skinColorID;
    }

    /// <summary>
    /// These defaults stay in use until Setup copies IDs from an AvatarObject.
    /// </summary>
    public int HairID = 3;

    public int FaceID = 2;

    public int HairColorID = 3;

    public int EyesColorID = 4;

    public int SkinColorID = 1;

    /// <summary>
    /// MyUnitRefresh treats 0 as female, and Setup does not copy this field.
    /// </summary>
    public int Gender;

    // AvatarObject.gender: 0 is a girl, 1 a boy.
    public enum charGender { GIRL, BOY }

    /// <summary>
    /// Lazily created and used only by the static color getters.
    /// </summary>
    private static CharactorGen cg;
    private float ep = 0.0001f;


    /// <summary>
    /// Loaded on first use per instance, unlike the static color arrays.
    /// </summary>
    private AvatarHairEyeList avatarHairEyeList;
    #region AvatarHairEye
    public class AvatarHairEyeList
    {
        public List<int> MaleHairList;
        public List<int> MaleEyesList;

        public List<int> FemaleHairList;
        public List<int> FemaleEyesList;

        /// <summary>
        /// partID 0 selects hair, and any other value selects eyes. Returns null when that list is
        /// absent from the JSON.
        /// </summary>
        public List<int> GetList(bool isFemale, int partID)
        {
            if(isFemale)
            {
                if(partID == 0)
                {
                    return FemaleHairList;
                }
                return FemaleEyesList;
            }
            else
            {
                if(partID == 0)
                {
                    return MaleHairList;
                }
                return MaleEyesList;
            }
        }

        /// <summary>
        /// Maps a 0-based style index to a part ID, or returns -1 when the list is missing or
        /// styleID is at or past its end.
        /// </summary>
        public int GetID(bool isFemale, int partID, int styleID)
        {
            List<int> l = GetList(isFemale, partID);
            if(l != null && styleID < l.Count)
            {
                return l[styleID];
            }
            return -1;
        }
    }

    /// <summary>
    /// Both accessors load the table when it is missing, so either one may be called first.
    /// </summary>
    public int GetAvatarHairEyeID(bool isFemale, int partID, int styleID)
    {
        //avatar style
        if (avatarHairEyeList == null)
        {
            AssetManager am = AssetManager.GetInstance();
            string txt = am.LoadTXT("StaticData/AvatarHairEyeStyle.txt");
            avatarHairEyeList = LitJson.JsonMapper.ToObject<AvatarHairEyeList>(txt);
        }
        return avatarHairEyeList.GetID(isFemale, partID, styleID);
    }

    public List<int> GetAvatarHairEyeList(bool isFemale, int partID)
    {
        if (avatarHairEyeList == null)
        {
            AssetManager am = AssetManager.GetInstance();
            string txt = am.LoadTXT("StaticData/AvatarHairEyeStyle.txt");
            avatarHairEyeList = LitJson.JsonMapper.ToObject<AvatarHairEyeList>(txt);
        }
        return avatarHairEyeList.GetList(isFemale, partID);
    }
    #endregion

    /// <summary>
    /// Any id at or past the array end returns white.
    /// </summary>
    public static Color GetSkinColor(int id)
    {
        if (cg == null)
        {
            CharactorGen db = new CharactorGen();
            cg = db;
        }
		
        if (cg.skinColors == null || cg.skinColors.Length <= id)
        {
            return Color.white;
        }

        return cg.skinColors[id];
    }

	public static Color GetColor(int id)
	{
		if(cg == null)
		{
			CharactorGen db = new CharactorGen();
			cg = db;
		}
		
		// Out-of-range ids log a warning and fall back to the first color. For example, with 8
		// colors, id 8 returns color 0.
		if(cg.otherColors.GetLength(0) <= id)
		{
			Debug.LogWarning("COLOR "+id);
			return cg.otherColors[0];
		}
		
		return cg.otherColors[id];
		
	}

    public static void MyUnitRefresh(GameObject MyUnit, CharactorGen CharactorGen)
    {
        AvatarConfig ac = MyUnit.GetComponent<AvatarConfig>();

        ac.HairID = CharactorGen.HairID;
        ac.HeadID = CharactorGen.FaceID;

        // Color IDs index the arrays directly, so they must already be in range.
        ac.HairColor = CharactorGen.otherColors[CharactorGen.HairColorID];
        ac.EyeColor = CharactorGen.otherColors[CharactorGen.EyesColorID];
        ac.SkinColor = CharactorGen.skinColors[CharactorGen.SkinColorID];

        if (TitleMode.instance != null)
        {
            TitleMode.instance.HairColorSprite.color = CharactorGen.otherColors[CharactorGen.HairColorID];
            TitleMode.instance.EyesColorSprite.color = CharactorGen.otherColors[CharactorGen.EyesColorID];
            TitleMode.instance.SkinColorSprite.color = CharactorGen.skinColors[CharactorGen.SkinColorID];

            // Title styles are 1-based (style 1 becomes index 0) and overwrite the IDs set above.
            // The labels show two digits, so style 3 reads "03".
            CharactorGen.HairID = CharactorGen.GetAvatarHairEyeID(CharactorGen.Gender == 0, 0, TitleMode.hairStyle - 1);
            CharactorGen.FaceID = CharactorGen.GetAvatarHairEyeID(CharactorGen.Gender == 0, 1, TitleMode.faceStyle - 1);
            ac.HairID = CharactorGen.HairID;
            ac.HeadID = CharactorGen.FaceID;

            TitleMode.instance.HairIDLabel.text = string.Format("{0:00}", TitleMode.hairStyle);
            TitleMode.instance.FaceIDLabel.text = string.Format("{0:00}", TitleMode.faceStyle);

            TitleMode.instance.MyUnitSprite.Setup(CharactorGen.Gender, CharactorGen.FaceID, CharactorGen.HairID, 
                CharactorGen.EyesColorID, CharactorGen.HairColorID, CharactorGen.SkinColorID);
        }
        // Runs last so the config is refreshed with the final IDs and colors.
        ac.Refresh();
    }

}

public class TransferAcc
{
    public string UID;
    public int code;
}

public class GlobalStates
{
    public static bool tutorial;

    public static Mode CurrentMode
    {
        get
        {
            return currentMode;
        }
        set
        {
            currentMode = value;
        }
    }

    private static Mode currentMode;

    public enum Mode
    {
        InitMode,
        TitleMode,
        LobbyMode,
        StageMode,
        KightsGuildArenaMode,
    }
}
