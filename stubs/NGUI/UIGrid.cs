// Stand-in for the NGUI library: UIGrid, which lays out its active children in cells, row by row.
using System.Collections.Generic;
using UnityEngine;

public class UIGrid : MonoBehaviour
{
	public enum Sorting
	{
		None,
		Alphabetic,
	}

	public Sorting sorting = Sorting.None;
	public int maxPerLine = 0;
	public float cellWidth = 200f;
	public float cellHeight = 200f;

	/// <summary>Set to have the grid reposition its children on its next update.</summary>
	public bool repositionNow = false;

	/// <summary>When set, the owners call CullContent after filling the grid.</summary>
	public bool cullUnseen = false;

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

	/// <summary>The active children in layout order (hierarchy order, or by name when sorting is Alphabetic).</summary>
	public List<Transform> GetChildList ()
	{
		List<Transform> list = new List<Transform>();
		Transform t = transform;
		for (int i = 0; i < t.childCount; ++i)
		{
			Transform child = t.GetChild(i);
			if (child.gameObject.activeSelf) list.Add(child);
		}
		if (sorting == Sorting.Alphabetic)
		{
			// A stable sort, so children with the same name keep their hierarchy order.
			List<Transform> sorted = new List<Transform>(list);
			list.Clear();
			foreach (Transform c in sorted)
			{
				int at = list.Count;
				while (at > 0 && string.CompareOrdinal(list[at - 1].name, c.name) > 0) --at;
				list.Insert(at, c);
			}
		}
		return list;
	}

	public Transform GetChild (int index)
	{
		List<Transform> list = GetChildList();
		return (index >= 0 && index < list.Count) ? list[index] : null;
	}

	public void AddChild (Transform trans)
	{
		AddChild(trans, true);
	}

	/// <summary>Makes the object a child of the grid; when sort is set, lays the grid out again at once.</summary>
	public void AddChild (Transform trans, bool sort)
	{
		if (trans == null) return;
		trans.parent = transform;
		if (sort) Reposition();
	}

	/// <summary>
	/// Places each active child in its cell: left to right, starting a new row after maxPerLine
	/// children (never, when it is 0), each row cellHeight below the last. Depth (z) is kept.
	/// </summary>
	public void Reposition ()
	{
		repositionNow = false;
		List<Transform> list = GetChildList();
		int x = 0;
		int y = 0;
		foreach (Transform t in list)
		{
			float z = t.localPosition.z;
			t.localPosition = new Vector3(cellWidth * x, -cellHeight * y, z);
			if (++x >= maxPerLine && maxPerLine > 0)
			{
				x = 0;
				++y;
			}
		}
	}

	/// <summary>
	/// Hides the children outside the visible area. Nothing is drawn here, so every child counts as
	/// seen and none is hidden.
	/// </summary>
	public void CullContent ()
	{
	}
}
