// Stand-in for the Unity engine (UnityEngine): Time, advanced by a fixed step each frame by EngineHost.Step (deterministic).
namespace UnityEngine
{
	public static class Time
	{
		internal static float s_time;
		internal static float s_deltaTime;
		internal static int s_frameCount;

		public static float time { get { return s_time; } }
		public static float deltaTime { get { return s_deltaTime * timeScale; } }
		public static float timeScale = 1f;
		public static float unscaledDeltaTime { get { return s_deltaTime; } }
		public static float realtimeSinceStartup { get { return s_time; } }
		public static int frameCount { get { return s_frameCount; } }
	}
}
