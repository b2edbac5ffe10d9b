using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A grid that shows a long list (AllItemCount entries) with a small pool of objects, its
/// children. Entry i sits in the cell of i (maxPerLine entries a line; lines go down when the
/// scroll view above moves vertically, else across) and is shown by pool object i % pool size.
/// The pool covers the lines from the first one in view; when scrolling moves that line, each
/// entry newly covered is handed to onDragChangeItem with its object, which fills it, or says
/// false (past the end of the data) and the object is hidden.
/// </summary>
public class UIRecycleGrid : MonoBehaviour
{
	public delegate bool OnDragItemChangeIndex(int index, UIRecycleScrollViewItem item);

	public int maxPerLine = 1;
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public bool repositionNow = false;
	public OnDragItemChangeIndex onDragChangeItem;

	private int mAllItemCount = 0;
	private int mFirstLine = 0;
	private UIScrollView mScrollView;

	public int AllItemCount
	{
		get { return mAllItemCount; }
		set { mAllItemCount = Mathf.Max(0, value); }
	}

	void Update()
	{
		if (repositionNow)
		{
			Reposition();
		}
		List<UIRecycleScrollViewItem> items = GetChildList(true);
		int firstLine = GetFirstLineInView(items.Count);
		if (firstLine != mFirstLine)
		{
			MoveWindow(items, firstLine);
		}
	}

	/// <summary>
	/// The pool objects in hierarchy order, all of them or only the active ones. A child that has
	/// no UIRecycleScrollViewItem yet is given one.
	/// </summary>
	public List<UIRecycleScrollViewItem> GetChildList(bool includeInactive = true)
	{
		List<UIRecycleScrollViewItem> list = new List<UIRecycleScrollViewItem>();
		for (int i = 0; i < transform.childCount; i++)
		{
			Transform child = transform.GetChild(i);
			UIRecycleScrollViewItem item = child.GetComponent<UIRecycleScrollViewItem>();
			if (item == null)
			{
				item = child.gameObject.AddComponent<UIRecycleScrollViewItem>();
			}
			if (includeInactive || child.gameObject.activeSelf)
			{
				list.Add(item);
			}
		}
		return list;
	}

	public Transform GetChild(int index)
	{
		List<UIRecycleScrollViewItem> list = GetChildList(true);
		return (index >= 0 && index < list.Count) ? list[index].transform : null;
	}

	public void AddChild(Transform trans)
	{
		AddChild(trans, true);
	}

	/// <summary>
	/// Adds an object to the pool; with sort set, the grid is laid out again at once.
	/// </summary>
	public void AddChild(Transform trans, bool sort)
	{
		if (trans == null)
		{
			return;
		}
		trans.parent = transform;
		if (sort)
		{
			Reposition();
		}
	}

	/// <summary>
	/// Places every pool object in the cell of the entry it stands for, for the lines now in
	/// view. Nothing is filled or hidden here.
	/// </summary>
	public void Reposition()
	{
		repositionNow = false;
		List<UIRecycleScrollViewItem> items = GetChildList(true);
		mFirstLine = GetFirstLineInView(items.Count);
		int first = mFirstLine * PerLine;
		for (int i = first; i < first + items.Count; i++)
		{
			Place(items[i % items.Count], i);
		}
	}

	private int PerLine
	{
		get { return Mathf.Max(1, maxPerLine); }
	}

	private bool IsVertical
	{
		get
		{
			UIScrollView sv = FindScrollView();
			return sv == null || sv.movement == UIScrollView.Movement.Vertical;
		}
	}

	private UIScrollView FindScrollView()
	{
		if (mScrollView == null)
		{
			for (Transform t = transform.parent; t != null && mScrollView == null; t = t.parent)
			{
				mScrollView = t.GetComponent<UIScrollView>();
			}
		}
		return mScrollView;
	}

	/// <summary>
	/// The first line in view, from how far the scroll view has moved its content (the negated
	/// clip offset of its panel along the scroll direction), kept so that the pool never runs past
	/// the last line.
	/// </summary>
	private int GetFirstLineInView(int poolSize)
	{
		UIScrollView sv = FindScrollView();
		UIPanel panel = sv != null ? sv.GetComponent<UIPanel>() : null;
		if (panel == null || poolSize == 0)
		{
			return 0;
		}
		bool vertical = IsVertical;
		float moved = vertical ? -panel.clipOffset.y : panel.clipOffset.x;
		float cell = vertical ? cellHeight : cellWidth;
		int line = cell > 0f ? Mathf.FloorToInt(moved / cell) : 0;
		int lineCount = (mAllItemCount + PerLine - 1) / PerLine;
		int lastFirstLine = Mathf.Max(0, lineCount - poolSize / PerLine);
		return Mathf.Clamp(line, 0, lastFirstLine);
	}

	/// <summary>
	/// Moves the pool to start at firstLine: the entries that come into the pool's range are given
	/// to their objects; entries that stay keep their objects and data.
	/// </summary>
	private void MoveWindow(List<UIRecycleScrollViewItem> items, int firstLine)
	{
		int oldFirst = mFirstLine * PerLine;
		int newFirst = firstLine * PerLine;
		mFirstLine = firstLine;
		int count = items.Count;
		for (int i = newFirst; i < newFirst + count; i++)
		{
			UIRecycleScrollViewItem item = items[i % count];
			bool alreadyShown = i >= oldFirst && i < oldFirst + count && item.index == i;
			Place(item, i);
			if (alreadyShown || onDragChangeItem == null)
			{
				continue;
			}
			if (!onDragChangeItem(i, item))
			{
				item.gameObject.SetActive(false);
			}
		}
	}

	private void Place(UIRecycleScrollViewItem item, int index)
	{
		item.index = index;
		int line = index / PerLine;
		int pos = index % PerLine;
		float z = item.transform.localPosition.z;
		if (IsVertical)
		{
			item.transform.localPosition = new Vector3(cellWidth * pos, -cellHeight * line, z);
		}
		else
		{
			item.transform.localPosition = new Vector3(cellWidth * line, -cellHeight * pos, z);
		}
	}
}
