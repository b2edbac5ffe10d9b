// Stand-in for the Unity engine (UnityEngine): Camera; settings kept, screen/world points map one to one (nothing is drawn).
namespace UnityEngine
{
	public class Camera : Behaviour
	{
		public float aspect = 16f / 9f;
		public float fieldOfView = 60f;
		public float orthographicSize = 5f;
		// The layers this camera draws, a bit a layer; all of them by default.
		public int cullingMask = -1;
		public Rect rect = new Rect(0f, 0f, 1f, 1f);

		public static Camera main { get { return First(c => true); } }

		/// <summary>The first enabled camera of an active object in the scene that matches, or null.</summary>
		internal static Camera First(System.Func<Camera, bool> match)
		{
			foreach (GameObject go in EngineHost.LiveObjects())
			{
				if (!go.activeInHierarchy) continue;
				Camera c = go.GetComponent<Camera>();
				if (c != null && c.enabled && match(c)) return c;
			}
			return null;
		}

		public int pixelWidth { get { return Mathf.RoundToInt(Screen.width * rect.width); } }
		public int pixelHeight { get { return Mathf.RoundToInt(Screen.height * rect.height); } }

		public Vector3 ScreenToWorldPoint(Vector3 position) { return position; }
		public Vector3 WorldToScreenPoint(Vector3 position) { return position; }

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			return new Vector3(position.x / Screen.width, position.y / Screen.height, position.z);
		}
	}
}
