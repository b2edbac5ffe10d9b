// Stand-in for the NGUI library: UITextList, a scrolling list of text lines.
using System.Collections.Generic;
using UnityEngine;

public class UITextList : MonoBehaviour
{
	protected List<string> mParagraphs = new List<string>();

	public void Add (string text)
	{
		mParagraphs.Add(text);
	}

	public void Clear ()
	{
		mParagraphs.Clear();
	}
}
