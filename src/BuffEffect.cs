/*
 * Attaches a buff prefab to an owner: it gets a SongController, created if missing, and starts its
 * buff. It is then placed at the owner's direct child "BuffFXAnchor" if one exists. Otherwise it
 * goes to the last direct child whose name starts with "Bone", else to the owner's own position.
 */
using System;
using UnityEngine;

public class BuffEffect
{
	public BuffEffect(GameObject buffPrefab, Transform Owner)
	{
		this.BuffFX = buffPrefab.GetComponent<SongController>();
		if (this.BuffFX == null)
		{
			this.BuffFX = buffPrefab.AddComponent<SongController>();
		}
		this.BuffFX.CreateBuff();
		buffPrefab.transform.parent = Owner;
		Vector3 position = Owner.position;
		foreach (object obj in Owner)
		{
			Transform transform = (Transform)obj;
			if (transform.name == "BuffFXAnchor")
			{
				position = transform.position;
				break;
			}
			if (transform.name.StartsWith("Bone"))
			{
				position = transform.position;
			}
		}
		buffPrefab.transform.position = position;
	}

	public void RemoveBuffFX()
	{
		this.BuffFX.CloseBuff();
	}

	public SongController BuffFX;
}
