using UnityEngine;

/// <summary>
/// The look of an avatar model: hair and head style, colours, and what its hands hold.
/// Refresh shows the chosen styles among the model's children named "Hair&lt;id&gt;" and
/// "Head&lt;id&gt;"; the hands hold the weapon models named "Weapon&lt;id&gt;" under "LeftHand" and
/// "RightHand".
/// </summary>
public class AvatarConfig : MonoBehaviour
{
	// "b" for a male avatar, "g" for a female one.
	public string Gender = "b";
	public int HairID;
	public int HeadID;
	public Color HairColor = Color.white;
	public Color EyeColor = Color.white;
	public Color SkinColor = Color.white;

	// Light level the model is drawn with, 1 being full light.
	float globalLighting = 1f;

	public void Refresh()
	{
		ShowOnly(transform, "Hair", HairID);
		ShowOnly(transform, "Head", HeadID);
	}

	public void SetGlobalLighting(float lighting)
	{
		globalLighting = lighting;
	}

	public void ChangeLeftHand(int id)
	{
		Transform hand = transform.Find("LeftHand");
		if (hand != null) ShowOnly(hand, "Weapon", id);
	}

	public void ChangeRightHand(int id)
	{
		Transform hand = transform.Find("RightHand");
		if (hand != null) ShowOnly(hand, "Weapon", id);
	}

	/// <summary>
	/// Among the children whose name starts with prefix, shows prefix+id and hides the others.
	/// </summary>
	static void ShowOnly(Transform parent, string prefix, int id)
	{
		string wanted = prefix + id;
		for (int i = 0; i < parent.childCount; i++)
		{
			Transform child = parent.GetChild(i);
			if (child.name.StartsWith(prefix))
				child.gameObject.SetActive(child.name == wanted);
		}
	}
}
