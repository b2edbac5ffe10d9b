/// <summary>
/// The scroll view over a UIRecycleGrid. It scrolls as any NGUI scroll view does (its panel's clip
/// offset); the grid inside reads that offset to know which part of its list is in view.
/// </summary>
public class UIRecycleScrollView : UIScrollView
{
}
