using System.Collections.Generic;
using LitJson;

/// <summary>
/// Small settings and markers kept on the device (new-gift/new-post marks, tutorial and hint
/// keys, sort keys, the supply-skill time, ...). All flags live in one JSON object of strings in
/// the local file "ClientFlag" and are written back on every change.
/// </summary>
public static class ClientFlag
{
	private const string FILE = "ClientFlag";

	private static Dictionary<string, string> flags;

	private static void Load()
	{
		if (flags != null)
		{
			return;
		}
		string text = LocalFileHandler.instance.Load(FILE);
		if (!string.IsNullOrEmpty(text))
		{
			try
			{
				flags = JsonMapper.ToObject<Dictionary<string, string>>(text);
			}
			catch (JsonException)
			{
				flags = null;
			}
		}
		if (flags == null)
		{
			flags = new Dictionary<string, string>();
		}
	}

	private static void Save()
	{
		LocalFileHandler.instance.Save(JsonMapper.ToJson(flags), FILE);
	}

	/// <summary>
	/// The flag as a number; 0 when it was never set.
	/// </summary>
	public static int Get(string key)
	{
		int value;
		if (int.TryParse(GetStr(key), out value))
		{
			return value;
		}
		return 0;
	}

	public static void Set(string key, int value)
	{
		SetStr(key, value.ToString());
	}

	/// <summary>
	/// The flag as text; an empty string when it was never set.
	/// </summary>
	public static string GetStr(string key)
	{
		Load();
		string value;
		if (key != null && flags.TryGetValue(key, out value) && value != null)
		{
			return value;
		}
		return string.Empty;
	}

	public static void SetStr(string key, string value)
	{
		Load();
		flags[key] = value ?? string.Empty;
		Save();
	}
}
