// Stand-in for the NGUI library: UICamera, the camera that delivers input events, and the current event's state.
using UnityEngine;

public class UICamera : MonoBehaviour
{
	public class MouseOrTouch
	{
		public Vector2 totalDelta;
	}

	/// <summary>The camera of the event being handled (the UI camera once one is enabled).</summary>
	static public Camera currentCamera;

	/// <summary>The touch of the event being handled; the host fills it when it sends drags.</summary>
	static public MouseOrTouch currentTouch = new MouseOrTouch();

	/// <summary>The object under the pointer; the host sets it.</summary>
	static public GameObject hoveredObject;

	public LayerMask eventReceiverMask;

	void OnEnable ()
	{
		if (currentCamera == null) currentCamera = GetComponent<Camera>();
	}
}
