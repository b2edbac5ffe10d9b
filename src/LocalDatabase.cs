using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// The static-data tables delivered by the server: the zip downloaded at the start
/// (clientData.zip, one UTF-8 text file per table, named by its asset path such as
/// "StaticData/Skill.txt"), then the tables the server sends with the user data (AddTable).
/// Tables are kept in memory and under Application.persistentDataPath/clientData/, by the same
/// path that AssetManager.LoadTXT asks for.
/// </summary>
public static class LocalDatabase
{
	private static Dictionary<string, string> tables = new Dictionary<string, string>();

	/// <summary>
	/// Progress of the zip download, 0 to 1.
	/// </summary>
	public static float DownloadingProgress = 0f;

	/// <summary>
	/// Set once the downloaded tables are unpacked and can be read.
	/// </summary>
	public static bool HasLocalCache = false;

	private static string CacheFolder
	{
		get { return Path.Combine(Application.persistentDataPath, "clientData"); }
	}

	// "/StaticData\Skill.txt" and "StaticData/Skill.txt" name the same table.
	private static string Normalize(string path)
	{
		return (path ?? string.Empty).Replace('\\', '/').TrimStart('/');
	}

	private static string FileOf(string path)
	{
		return Path.Combine(CacheFolder, Normalize(path));
	}

	/// <summary>
	/// Downloads the static-data zip from url and unpacks it, retrying every second until it
	/// succeeds; HasLocalCache turns true at the end.
	/// </summary>
	public static IEnumerator InitialDownload(string url)
	{
		HasLocalCache = false;
		DownloadingProgress = 0f;

		while (true)
		{
			WWW downloader = new WWW(url);
			while (!downloader.isDone)
			{
				DownloadingProgress = downloader.progress;
				yield return null;
			}

			if (downloader.error == null)
			{
				try
				{
					Unpack(downloader.bytes);
					break;
				}
				catch (Exception e)
				{
					Debug.LogWarning("LocalDatabase: unreadable static data from " + url + ": " + e.Message);
				}
			}
			else
			{
				Debug.LogWarning("LocalDatabase: download failed from " + url + ": " + downloader.error);
			}

			yield return new WaitForSeconds(1f);
		}

		DownloadingProgress = 1f;
		HasLocalCache = true;
	}

	private static void Unpack(byte[] zipBytes)
	{
		Dictionary<string, string> unpacked = new Dictionary<string, string>();
		using (ZipArchive archive = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read))
		{
			foreach (ZipArchiveEntry entry in archive.Entries)
			{
				// Folder entries have no name.
				if (string.IsNullOrEmpty(entry.Name))
				{
					continue;
				}
				using (StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8))
				{
					unpacked[Normalize(entry.FullName)] = reader.ReadToEnd();
				}
			}
		}
		foreach (KeyValuePair<string, string> table in unpacked)
		{
			AddTable(table.Key, table.Value);
		}
	}

	/// <summary>
	/// Whether a server-delivered table exists for the asset path.
	/// </summary>
	public static bool ServerTableExist(string path)
	{
		return tables.ContainsKey(Normalize(path)) || File.Exists(FileOf(path));
	}

	/// <summary>
	/// The table's text, or an empty string when there is none.
	/// </summary>
	public static string GetTable(string path)
	{
		string key = Normalize(path);
		string text;
		if (tables.TryGetValue(key, out text))
		{
			return text;
		}
		string file = FileOf(key);
		if (File.Exists(file))
		{
			text = File.ReadAllText(file, Encoding.UTF8);
			tables[key] = text;
			return text;
		}
		return string.Empty;
	}

	/// <summary>
	/// Stores (or replaces) a table, in memory and on disk.
	/// </summary>
	public static void AddTable(string path, string text)
	{
		string key = Normalize(path);
		if (key.Length == 0 || key.Contains(".."))
		{
			return;
		}
		tables[key] = text ?? string.Empty;
		string file = FileOf(key);
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		File.WriteAllText(file, tables[key], Encoding.UTF8);
	}
}
