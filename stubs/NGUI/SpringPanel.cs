// Stand-in for the NGUI library: SpringPanel, which moves a scroll panel to a target position, then turns itself off.
using UnityEngine;

public class SpringPanel : MonoBehaviour
{
	public Vector3 target = Vector3.zero;

	/// <summary>
	/// Arrives at once: the panel's local position becomes the target, its clip offset moves the
	/// other way by the same amount (so the content stays where it is on screen), and the spring stops.
	/// </summary>
	void Update ()
	{
		Vector3 before = transform.localPosition;
		transform.localPosition = target;
		UIPanel panel = GetComponent<UIPanel>();
		if (panel != null)
		{
			Vector2 co = panel.clipOffset;
			panel.clipOffset = new Vector2(co.x - (target.x - before.x), co.y - (target.y - before.y));
		}
		enabled = false;
	}
}
