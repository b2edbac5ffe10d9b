using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Developer console output: the GM commands print their results here and run their server
/// requests on it. Lines go to the log and are kept (the newest MaxLines).
/// </summary>
public class GmConsole : MonoBehaviour {

	private static GmConsole _instance;

	const int MaxLines = 200;

	private List<string> lines = new List<string>();

	/// <summary>
	/// The console; made on first use on an object kept across scenes.
	/// </summary>
	public static GmConsole instance
	{
		get
		{
			if (_instance == null)
			{
				GameObject go = new GameObject("GmConsole");
				DontDestroyOnLoad(go);
				_instance = go.AddComponent<GmConsole>();
			}
			return _instance;
		}
	}

	void Awake()
	{
		if (_instance == null)
		{
			_instance = this;
		}
	}

	void OnDestroy()
	{
		if (_instance == this)
		{
			_instance = null;
		}
	}

	public void PrintLog(string msg, LogType type)
	{
		lines.Add(msg);
		if (lines.Count > MaxLines)
		{
			lines.RemoveRange(0, lines.Count - MaxLines);
		}
		if (type == LogType.Warning)
		{
			Debug.LogWarning(msg);
		}
		else
		{
			Debug.Log(msg);
		}
	}
}
