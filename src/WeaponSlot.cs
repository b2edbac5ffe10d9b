/*
 * A weapon mount on a unit. defWeapon falls back to the slot's own Renderer. EquipWeapon(string)
 * loads and instantiates a prefab, then hands it to EquipWeapon(GameObject). That method hides the
 * default weapon, removes the other children, and parents the new weapon with a reset local
 * transform. It keeps the new weapon's renderers so SetGA can set "_GA" on them and on the
 * default.
 */
using System;
using UnityEngine;

public class WeaponSlot : MonoBehaviour
{
	public Renderer defWeapon;

	private Renderer[] currentWeapons;

	public bool isMainHand = true;

	private void Start()
	{
		if (defWeapon == null)
		{
			defWeapon = GetComponent<Renderer>();
		}
	}

	private void Update()
	{
	}

	public void EquipWeapon(string path = null)
	{
		if (defWeapon == null)
		{
			defWeapon = GetComponent<Renderer>();
		}
		// An empty path or SPName leaves the current weapon as it is.
		if (string.IsNullOrEmpty(path) || path.Equals(WeapenModelName.SPName))
		{
			return;
		}
		// "0" only hides the default renderer. With no default renderer it falls through, no load
		// happens, and null is passed on, which changes nothing.
		if (path.Equals("0") && defWeapon != null)
		{
			defWeapon.enabled = false;
			return;
		}
		GameObject gameObject = null;
		GameObject gameObject2 = null;
		if (!path.Equals("0"))
		{
			gameObject = (AssetManager.GetInstance().LoadAsset(path, null) as GameObject);
			if (gameObject != null)
			{
				gameObject2 = (UnityEngine.Object.Instantiate(gameObject) as GameObject);
			}
		}
		// A failed load passes null, so the current weapon remains.
		this.EquipWeapon(gameObject2);
	}

	public void EquipWeapon(GameObject weapon)
	{
		if (weapon == null)
		{
			return;
		}
		Transform transform = null;
		if (defWeapon != null)
		{
			defWeapon.enabled = false;
			transform = defWeapon.transform;
		}
		// Every child is deactivated. Only the default weapon's transform survives; the rest are
		// destroyed.
		foreach (object obj in base.transform)
		{
			Transform transform2 = (Transform)obj;
			transform2.gameObject.SetActive(false);
			if (transform2 != transform)
			{
				UnityEngine.Object.Destroy(transform2.gameObject);
			}
		}
		// Captured before parenting, so the renderers belong to the new weapon alone.
		this.currentWeapons = weapon.GetComponentsInChildren<Renderer>();
		weapon.transform.parent = base.transform;
		MiscUtilities.ResetLocalTransformation(weapon.transform);
	}

	public void SetGA(float f)
	{
		if (this.currentWeapons != null && this.currentWeapons.Length > 0)
		{
			for (int i = 0; i < this.currentWeapons.Length; i++)
			{
				this.currentWeapons[i].material.SetFloat("_GA", f);
			}
		}
		if (this.defWeapon != null)
		{
			this.defWeapon.material.SetFloat("_GA", f);
		}
	}
}
