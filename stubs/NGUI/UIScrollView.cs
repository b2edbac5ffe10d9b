// Stand-in for the NGUI library: UIScrollView, a draggable panel of content (position kept, nothing moves by itself).
using UnityEngine;

public class UIScrollView : MonoBehaviour
{
	public enum Movement
	{
		Horizontal,
		Vertical,
	}

	public delegate void OnDragNotification ();

	public Movement movement = Movement.Horizontal;
	public UIProgressBar verticalScrollBar;

	public OnDragNotification onDragStarted;
	public OnDragNotification onDragFinished;
	public OnDragNotification onStoppedMoving;

	bool mDragging = false;

	/// <summary>True while the user drags the content; the host sends no drags, so it stays false.</summary>
	public bool isDragging { get { return mDragging; } }

	/// <summary>Scrolls back to the start: the content's clip offset to zero and the scroll bar to its top.</summary>
	public void ResetPosition ()
	{
		UIPanel panel = GetComponent<UIPanel>();
		if (panel != null)
		{
			Vector2 co = panel.clipOffset;
			transform.localPosition = new Vector3(transform.localPosition.x + co.x, transform.localPosition.y + co.y, transform.localPosition.z);
			panel.clipOffset = Vector2.zero;
		}
		if (verticalScrollBar != null) verticalScrollBar.value = 0f;
	}
}
