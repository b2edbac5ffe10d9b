using UnityEngine;

/// <summary>
/// The head slot of a unit model. SetGA passes the model's global alpha ("_GA") to the head's
/// renderers, as WeaponSlot does for weapons.
/// </summary>
public class HeadSlot : MonoBehaviour
{
	public void SetGA(float f)
	{
		Renderer[] renderers = GetComponentsInChildren<Renderer>();
		for (int i = 0; i < renderers.Length; i++)
		{
			renderers[i].material.SetFloat("_GA", f);
		}
	}
}
