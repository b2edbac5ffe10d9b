// Stand-in for the Unity engine (UnityEngine): Debug logging, one line each to standard output.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) { Write(LogType.Log, message); }
		public static void LogWarning(object message) { Write(LogType.Warning, message); }
		public static void LogError(object message) { Write(LogType.Error, message); }

		internal static void Write(LogType type, object message)
		{
			string text = message == null ? "Null" : message.ToString();
			string prefix = type == LogType.Warning ? "Warning: " : (type == LogType.Log ? "" : "Error: ");
			lock (typeof(Debug))
			{
				// Writes only this line to standard output, without the stack trace Unity's log
				// adds.
				Console.WriteLine(prefix + text.Replace("\r", "").Replace("\n", "\n  "));
			}
		}
	}

	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4
	}
}
