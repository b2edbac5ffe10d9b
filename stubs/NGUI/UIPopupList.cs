// Stand-in for the NGUI library: UIPopupList, a drop-down list of strings with the chosen one as its value.
using System.Collections.Generic;
using UnityEngine;

public class UIPopupList : MonoBehaviour
{
	/// <summary>The list whose onChange list is running.</summary>
	static public UIPopupList current;

	public List<string> items = new List<string>();
	public List<object> itemData = new List<object>();
	public List<EventDelegate> onChange = new List<EventDelegate>();

	[SerializeField] string mSelectedItem;

	/// <summary>The chosen item; setting a different one runs onChange.</summary>
	public string value
	{
		get { return mSelectedItem; }
		set
		{
			if (mSelectedItem == value) return;
			mSelectedItem = value;
			UIPopupList old = current;
			current = this;
			EventDelegate.Execute(onChange);
			current = old;
		}
	}

	public void AddItem (string text)
	{
		items.Add(text);
		itemData.Add(null);
	}

	public void Clear ()
	{
		items.Clear();
		itemData.Clear();
	}
}
