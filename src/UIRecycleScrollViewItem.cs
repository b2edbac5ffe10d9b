using UnityEngine;

/// <summary>
/// One pooled object of a UIRecycleGrid. index is the list position it shows now (-1 before the
/// grid has placed it).
/// </summary>
public class UIRecycleScrollViewItem : MonoBehaviour
{
	public int index = -1;
}
