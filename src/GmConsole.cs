using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Developer console: a typed line runs the command its first word names (registered by
/// GM.RegisterGmCommand) with the line's words; the GM commands print their results here and run
/// their server requests on it. Lines go to the log and are kept (the newest MaxLines); the
/// newest ShownLines show on logLabel.
/// </summary>
public class GmConsole : MonoBehaviour {

	private static GmConsole _instance;

	const int MaxLines = 200;
	const int ShownLines = 30;

	public UIInput input;
	public UILabel logLabel;

	private List<string> lines = new List<string>();
	private Dictionary<string, Func<string[], string>> commands = new Dictionary<string, Func<string[], string>>();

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

	public void RegisterCommand(string name, Func<string[], string> command)
	{
		commands[name] = command;
	}

	/// <summary>
	/// Runs the typed line and empties the field. What a command answers (a mistake in its
	/// arguments) is printed.
	/// </summary>
	public void Submit()
	{
		string line = input == null || input.value == null ? string.Empty : input.value.Trim();
		if (line.Length == 0)
		{
			return;
		}
		input.value = string.Empty;
		PrintLog("> " + line, LogType.Log);
		string[] param = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		Func<string[], string> command;
		if (!commands.TryGetValue(param[0], out command))
		{
			PrintLog("Unknown command: " + param[0], LogType.Warning);
			return;
		}
		string result = command(param);
		if (!string.IsNullOrEmpty(result))
		{
			PrintLog(result, LogType.Warning);
		}
	}

	public void PrintLog(string msg, LogType type)
	{
		lines.Add(msg);
		if (lines.Count > MaxLines)
		{
			lines.RemoveRange(0, lines.Count - MaxLines);
		}
		if (logLabel != null)
		{
			logLabel.text = string.Join("\n", lines.GetRange(Math.Max(0, lines.Count - ShownLines), Math.Min(ShownLines, lines.Count)).ToArray());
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
