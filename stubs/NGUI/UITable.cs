// Stand-in for the NGUI library: UITable, which stacks its active children top to bottom by their heights.
using System.Collections.Generic;
using UnityEngine;

public class UITable : MonoBehaviour
{
	/// <summary>Set to have the table reposition its children on its next update.</summary>
	public bool repositionNow = false;

	void Start ()
	{
		Reposition();
	}

	void Update ()
	{
		if (repositionNow)
		{
			repositionNow = false;
			Reposition();
		}
	}

	/// <summary>
	/// Places the active children in hierarchy order in one column, each below the last by the
	/// height of its widget (a child without one takes no room).
	/// </summary>
	public void Reposition ()
	{
		repositionNow = false;
		float y = 0f;
		Transform t = transform;
		for (int i = 0; i < t.childCount; ++i)
		{
			Transform child = t.GetChild(i);
			if (!child.gameObject.activeSelf) continue;
			float z = child.localPosition.z;
			child.localPosition = new Vector3(0f, y, z);
			UIWidget w = child.GetComponent<UIWidget>();
			if (w != null) y -= w.height;
		}
	}
}
