// Stand-in for the NGUI library: NGUITools, helpers for adding children, activating objects and sizing colliders.
using UnityEngine;

static public class NGUITools
{
	/// <summary>
	/// Instantiates the prefab as a child of the parent, keeping the prefab's local position,
	/// rotation and scale under its new parent.
	/// </summary>
	static public GameObject AddChild (GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate(prefab) as GameObject;
		if (go != null && parent != null)
		{
			Transform t = go.transform;
			Vector3 pos = prefab.transform.localPosition;
			Quaternion rot = prefab.transform.localRotation;
			Vector3 scale = prefab.transform.localScale;
			t.parent = parent.transform;
			t.localPosition = pos;
			t.localRotation = rot;
			t.localScale = scale;
		}
		return go;
	}

	static public void SetActive (GameObject go, bool state)
	{
		if (go != null) go.SetActive(state);
	}

	/// <summary>Fits the object's box collider, if any, to its widget's size.</summary>
	static public void UpdateWidgetCollider (GameObject go, bool considerInactive)
	{
		if (go == null) return;
		BoxCollider box = go.GetComponent<BoxCollider>();
		UIWidget w = go.GetComponent<UIWidget>();
		if (box == null || w == null) return;
		box.center = Vector3.zero;
		box.size = new Vector3(w.width, w.height, 0f);
	}

	/// <summary>The first enabled camera in the scene whose culling mask draws the layer, or null.</summary>
	static public Camera FindCameraForLayer (int layer)
	{
		return Camera.First(c => (c.cullingMask & (1 << layer)) != 0);
	}
}
