using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The caption table: every text the game shows, by key. The table ships as
/// Resources/Language/&lt;LanguageVer&gt;.txt, UTF-8, one entry a line: the key, a tab, the text
/// ("\n" in the text is a line break; empty lines and lines starting with '#' are skipped).
/// The server can send more entries in the same form (UserData.langDiff, AddNewEntries).
/// </summary>
public class LanguageLoader
{
	/// <summary>
	/// The language version of the table ("TC", "JP" or "Eng"); names the file under
	/// Resources/Language/.
	/// </summary>
	public static string LanguageVer = "TC";

	private static LanguageLoader instance;

	private Dictionary<string, string> captions = new Dictionary<string, string>();
	private bool loaded = false;

	public static LanguageLoader GetInstance()
	{
		if (instance == null)
		{
			instance = new LanguageLoader();
		}
		return instance;
	}

	/// <summary>
	/// (Re)reads the table of LanguageVer. Called at the start; GetCaption reads it on first use
	/// when nothing has called this yet.
	/// </summary>
	public void InitLanguageFile()
	{
		captions.Clear();
		loaded = true;
		TextAsset file = Resources.Load<TextAsset>("Language/" + LanguageVer);
		if (file == null)
		{
			Debug.LogWarning("LanguageLoader: no Resources/Language/" + LanguageVer + ".txt");
			return;
		}
		AddNewEntries(file.text);
	}

	/// <summary>
	/// Adds or replaces entries given as table lines.
	/// </summary>
	public void AddNewEntries(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		string[] lines = text.Replace("\r\n", "\n").Split('\n');
		foreach (string line in lines)
		{
			if (line.Length == 0 || line[0] == '#')
			{
				continue;
			}
			int tab = line.IndexOf('\t');
			if (tab <= 0)
			{
				continue;
			}
			string key = line.Substring(0, tab);
			string value = line.Substring(tab + 1).Replace("\\n", "\n");
			captions[key] = value;
		}
	}

	/// <summary>
	/// The text for key; the key itself when the table has no such entry.
	/// </summary>
	public string GetCaption(string key)
	{
		if (!loaded)
		{
			InitLanguageFile();
		}
		if (key == null)
		{
			return string.Empty;
		}
		string value;
		if (captions.TryGetValue(key, out value))
		{
			return value;
		}
		return key;
	}

	/// <summary>
	/// Maps each of the given texts back to the key that has it (texts no entry has are left out).
	/// </summary>
	public Dictionary<string, string> GenerateRevMap(List<string> texts)
	{
		if (!loaded)
		{
			InitLanguageFile();
		}
		Dictionary<string, string> map = new Dictionary<string, string>();
		HashSet<string> wanted = new HashSet<string>(texts);
		foreach (KeyValuePair<string, string> entry in captions)
		{
			if (wanted.Contains(entry.Value) && !map.ContainsKey(entry.Value))
			{
				map.Add(entry.Value, entry.Key);
			}
		}
		return map;
	}
}
