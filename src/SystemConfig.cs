using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

/// <summary>
/// The client configuration, downloaded at the start (InitMode) before anything else runs.
/// Where to download it from is the one setting shipped with the game: Resources/SystemConfig.txt,
/// a JSON object {"config_url": "http://127.0.0.1:PORT/SystemConfig"}.
/// The download is one JSON object of strings that becomes <see cref="global"/>, e.g.
/// {"game_server_protocol":"http", "game_server_address":"127.0.0.1", "game_server_port":"PORT",
///  "game_server_version":"1.0", "thirdPT_version":"1", "isOfflineState":"false",
///  "isMockServerFileStatic":"false", "isLocalStaticData":"true", "isUseAssetBundle":"false"}
/// (plus "canRecordSameFunction" when server replies are to be recorded, see ServerUtil).
/// </summary>
public class SystemConfig
{
	public static SystemConfig instance = new SystemConfig();

	/// <summary>
	/// The configuration values by key; all values are strings ("true"/"false" for switches).
	/// </summary>
	public Dictionary<string, string> global = new Dictionary<string, string>();

	private const string SettingFile = "SystemConfig";

	/// <summary>
	/// Downloads the configuration into instance.global, retrying every second until it arrives
	/// (InitMode shows a notice while this takes long).
	/// </summary>
	public static IEnumerator LoadConfigFromURL()
	{
		string url = null;
		TextAsset setting = Resources.Load<TextAsset>(SettingFile);
		if (setting != null)
		{
			Dictionary<string, string> values = ToStrings(JsonMapper.ToObject(setting.text));
			if (values != null)
			{
				values.TryGetValue("config_url", out url);
			}
		}
		if (string.IsNullOrEmpty(url))
		{
			Debug.LogError("SystemConfig: no config_url in Resources/" + SettingFile + ".txt");
			yield break;
		}

		while (true)
		{
			WWW downloader = new WWW(url);
			yield return downloader;

			if (downloader.error == null)
			{
				Dictionary<string, string> config = null;
				try
				{
					config = ToStrings(JsonMapper.ToObject(downloader.text));
				}
				catch (Exception e)
				{
					Debug.LogWarning("SystemConfig: unreadable configuration: " + e.Message);
				}
				if (config != null)
				{
					instance.global = config;
					yield break;
				}
			}
			else
			{
				Debug.LogWarning("SystemConfig: download failed: " + downloader.error);
			}

			yield return new WaitForSeconds(1f);
		}
	}

	// A JSON object's values as strings: numbers and booleans by their text ("8765", "true").
	private static Dictionary<string, string> ToStrings(JsonData data)
	{
		Dictionary<string, string> result = new Dictionary<string, string>();
		if (data == null || !data.IsObject)
		{
			return null;
		}
		foreach (string key in data.Keys)
		{
			JsonData value = data[key];
			if (value == null)
			{
				result[key] = string.Empty;
			}
			else if (value.IsString)
			{
				result[key] = (string)value;
			}
			else if (value.IsBoolean)
			{
				result[key] = (bool)value ? "true" : "false";
			}
			else if (value.IsObject || value.IsArray)
			{
				result[key] = value.ToJson();
			}
			else
			{
				result[key] = value.ToString();
			}
		}
		return result;
	}
}
