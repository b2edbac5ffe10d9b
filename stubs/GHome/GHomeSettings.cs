// Stand-in for the GHome sign-in SDK (com.snda.ghome.sdk): the account it signs in as, read from ghome.json beside these files, or named by $GHOME_USERID.
using System;
using System.IO;
using System.Text.Json;

namespace GHomeSdk
{
	internal sealed class GHomeSettings
	{
		public string userid = "10001";
		public string ticket = "local-ticket-10001";
		public string channelCode = "A1";

		static GHomeSettings s_current;

		public static GHomeSettings Current
		{
			get
			{
				if (s_current == null) s_current = Load();
				return s_current;
			}
		}

		/// <summary>
		/// ghome.json beside the program, else stubs/GHome/ghome.json found by walking up from the
		/// program's or the working folder; the defaults above when there is none.
		/// </summary>
		static GHomeSettings Load()
		{
			GHomeSettings settings = new GHomeSettings();
			string path = FindFile();
			if (path != null)
			using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
			{
				JsonElement root = doc.RootElement;
				JsonElement e;
				if (root.TryGetProperty("userid", out e)) settings.userid = e.ToString();
				if (root.TryGetProperty("ticket", out e)) settings.ticket = e.ToString();
				if (root.TryGetProperty("channelCode", out e)) settings.channelCode = e.ToString();
			}
			// GHOME_USERID picks another account (a second player on the same machine).
			string account = Environment.GetEnvironmentVariable("GHOME_USERID");
			if (!string.IsNullOrEmpty(account))
			{
				settings.userid = account;
				settings.ticket = "local-ticket-" + account;
			}
			return settings;
		}

		static string FindFile()
		{
			string beside = Path.Combine(AppContext.BaseDirectory, "ghome.json");
			if (File.Exists(beside)) return beside;
			foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
			{
				for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
				{
					string candidate = Path.Combine(d.FullName, "stubs", "GHome", "ghome.json");
					if (File.Exists(candidate)) return candidate;
				}
			}
			return null;
		}
	}
}
