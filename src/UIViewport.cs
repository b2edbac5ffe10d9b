using UnityEngine;

/// <summary>
/// This script, when attached to a camera, will fit the camera's viewport rect
/// to the screen area between the topLeft and bottomRight transforms as seen by
/// the source camera, and scale its orthographic size to match that area.
/// </summary>

[RequireComponent(typeof(Camera))]
[AddComponentMenu("NGUI/UI/Viewport Camera")]
[ExecuteInEditMode]
public class UIViewport : MonoBehaviour
{
	public Camera sourceCamera;
	public Transform topLeft;
	public Transform bottomRight;
	public float fullSize = 1.0f;

	Camera mCam;

	void Start ()
	{
		mCam = camera;
		if (sourceCamera == null) sourceCamera = Camera.main;
	}

	void LateUpdate ()
	{
        if (topLeft != null && bottomRight != null)
        {
            Vector3 topLeftPoints = sourceCamera.WorldToScreenPoint(topLeft.position);
            Vector3 bottomRightPoints = sourceCamera.WorldToScreenPoint(bottomRight.position);
            // Viewport rects are normalized, with the origin at the bottom left, so x comes from
            // topLeft and y from bottomRight. For a 1000x800 screen with markers at (100,600) and
            // (500,200), the rect is (0.1, 0.25, 0.4, 0.5).
            Rect r = new Rect(topLeftPoints.x / Screen.width, bottomRightPoints.y / Screen.height,
                (bottomRightPoints.x - topLeftPoints.x) / Screen.width,
                (topLeftPoints.y - bottomRightPoints.y) / Screen.height);
            // The orthographic size scales with the share of screen height, so a height of 0.5
            // with fullSize 1 gives 0.5.
            float s = fullSize * r.height;
            if (r != mCam.rect) mCam.rect = r;
            if (mCam.orthographicSize != s) mCam.orthographicSize = s;
        }
	}
}
