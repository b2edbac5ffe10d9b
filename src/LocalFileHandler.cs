using System.IO;
using UnityEngine;

/// <summary>
/// Text files the game keeps on the device, named by a plain file name (userDataCache,
/// RC_TacticsSave, serverrecords.txt, ...) under Application.persistentDataPath.
/// </summary>
public class LocalFileHandler
{
	private static LocalFileHandler _instance;

	public static LocalFileHandler instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new LocalFileHandler();
			}
			return _instance;
		}
	}

	private string PathOf(string name)
	{
		return Path.Combine(Application.persistentDataPath, name);
	}

	/// <summary>
	/// The file's text, or an empty string when there is no such file.
	/// </summary>
	public string Load(string name)
	{
		string path = PathOf(name);
		if (!File.Exists(path))
		{
			return string.Empty;
		}
		return File.ReadAllText(path);
	}

	/// <summary>
	/// Writes the whole file; saving an empty string is how the game clears a file.
	/// </summary>
	public void Save(string text, string name)
	{
		string path = PathOf(name);
		string folder = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(folder))
		{
			Directory.CreateDirectory(folder);
		}
		File.WriteAllText(path, text ?? string.Empty);
	}

	public bool FileExsist(string name)
	{
		return File.Exists(PathOf(name));
	}
}
