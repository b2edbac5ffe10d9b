// Stand-in for the Unity engine (UnityEngine): Application, level loading through EngineHost's scene table, paths and platform.
using System.IO;

namespace UnityEngine
{
	public static class Application
	{
		public static RuntimePlatform platform { get { return EngineHost.Platform; } }

		public static bool isPlaying { get { return true; } }

		public static ThreadPriority backgroundLoadingPriority { get; set; }

		public static string persistentDataPath
		{
			get
			{
				string path = EngineHost.PersistentDataPath;
				if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static string dataPath
		{
			get
			{
				if (!string.IsNullOrEmpty(EngineHost.DataPath)) return EngineHost.DataPath;
				string res = EngineHost.ResourcesRoot;
				string parent = res == null ? null : Path.GetDirectoryName(Path.GetFullPath(res).TrimEnd('/', '\\'));
				return parent ?? Path.Combine(Path.GetTempPath(), "unity-standin", "data");
			}
		}

		public static int levelCount { get { return EngineHost.SceneCount; } }

		public static int loadedLevel { get { return EngineHost.LoadedLevel; } }

		public static string loadedLevelName { get { return EngineHost.LoadedLevelName; } }

		public static void LoadLevel(string name) { EngineHost.RequestLoad(name, -1, false); }

		public static void LoadLevel(int index) { EngineHost.RequestLoad(null, index, false); }

		public static void LoadLevelAdditive(string name) { EngineHost.RequestLoad(name, -1, true); }

		public static AsyncOperation LoadLevelAsync(string name) { return EngineHost.RequestLoad(name, -1, false); }

		public static AsyncOperation LoadLevelAdditiveAsync(string name) { return EngineHost.RequestLoad(name, -1, true); }

		/// <summary>
		/// Only logs the address, where Unity opens it.
		/// </summary>
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

		/// <summary>
		/// Only sets a flag for the host, where Unity ends the player.
		/// </summary>
		public static void Quit() { EngineHost.QuitRequested = true; }
	}

	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13
	}

	public enum ThreadPriority
	{
		Low = 0,
		BelowNormal = 1,
		Normal = 2,
		High = 4
	}
}
