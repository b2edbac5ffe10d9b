// Stand-in for the Unity engine (UnityEngine): Input; no device: a key is down only when EngineHost.KeysDown holds it for a frame (EngineHost may set the mouse position).
namespace UnityEngine
{
	public static class Input
	{
		public static Vector3 mousePosition { get { return EngineHost.MousePosition; } }

		public static float GetAxis(string axisName) { return 0f; }
		public static bool GetKeyDown(KeyCode key) { return EngineHost.KeysDown.Contains(key); }
		public static bool GetKeyUp(KeyCode key) { return false; }
		public static bool GetMouseButton(int button) { return false; }
	}

	public enum KeyCode
	{
		None = 0,
		Return = 13,
		Escape = 27,
		Space = 32,
		A = 97, B = 98, C = 99, D = 100, E = 101, G = 103, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113,
		R = 114, S = 115, U = 117, V = 118, W = 119, X = 120,
		KeypadPlus = 270,
		UpArrow = 273,
		DownArrow = 274,
		RightArrow = 275,
		LeftArrow = 276,
		LeftShift = 304
	}
}
