// Stand-in for the Unity engine (UnityEngine): Resources; text assets from files under EngineHost.ResourcesRoot, blank placeholders for prefabs and art.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<string, Object> s_cache = new Dictionary<string, Object>();
		static readonly string[] TextExtensions = { "", ".txt", ".json", ".bytes" };
		static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		public static Object Load(string path, Type systemTypeInstance)
		{
			if (path == null) return null;
			Type type = systemTypeInstance ?? typeof(Object);
			if (type == typeof(TextAsset) || type == typeof(Object))
			{
				string file = FindFile(path, TextExtensions);
				if (file != null) return new TextAsset(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(file));
				if (type == typeof(TextAsset)) return null;
			}
			if (typeof(Texture).IsAssignableFrom(type))
			{
				string image = FindFile(path, ImageExtensions);
				if (image != null) return Texture2D.FromBytes(Path.GetFileName(path), File.ReadAllBytes(image));
			}
			// A missing asset gives a blank placeholder in this stub, such as a cached empty
			// prefab for an untyped path, unlike Unity, whose Resources.Load returns null.
			return Placeholder(path, type);
		}

		// The blank stand-in for an asset that has no file: a prefab (GameObject), a component of a prefab, or art named by its path.
		internal static Object Placeholder(string path, Type type)
		{
			if (type == typeof(Object)) type = GuessType(path);
			string key = type.FullName + ":" + path;
			Object cached;
			if (s_cache.TryGetValue(key, out cached) && cached) return cached;
			Object result;
			if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
			{
				GameObject prefab = Prefab(path);
				result = type == typeof(GameObject) ? (Object)prefab : prefab.GetComponent(type);
			}
			else if (type.IsAbstract || !typeof(Object).IsAssignableFrom(type)) return null;
			else
			{
				result = (Object)Activator.CreateInstance(type == typeof(Texture) ? typeof(Texture2D) : type, true);
				result.name = Path.GetFileName(path);
			}
			if (result != null) s_cache[key] = result;
			return result;
		}

		static GameObject Prefab(string path)
		{
			string key = "prefab:" + path;
			Object cached;
			if (s_cache.TryGetValue(key, out cached) && cached) return (GameObject)cached;
			GameObject prefab = new GameObject(Path.GetFileName(path), true);
			prefab.m_autoAdd = true;
			s_cache[key] = prefab;
			return prefab;
		}

		// An untyped Load of a missing file is a prefab, unless the folder names say animation or sound.
		static Type GuessType(string path)
		{
			string p = "/" + path.ToLowerInvariant() + "/";
			if (p.Contains("/animation/")) return typeof(AnimationClip);
			if (p.Contains("/bgm/") || p.Contains("/sound/") || p.Contains("/se/") || p.Contains("/audio/") || p.Contains("/voice/")) return typeof(AudioClip);
			return typeof(GameObject);
		}

		static string FindFile(string path, string[] extensions)
		{
			string root = EngineHost.ResourcesRoot;
			if (root == null || !Directory.Exists(root)) return null;
			string full = Path.Combine(root, path.TrimStart('/'));
			foreach (string ext in extensions)
				if (File.Exists(full + ext)) return full + ext;
			return null;
		}

		public static T[] LoadAll<T>(string path) where T : Object
		{
			List<T> list = new List<T>();
			string root = EngineHost.ResourcesRoot;
			string dir = root == null ? null : Path.Combine(root, path.TrimStart('/'));
			if (dir == null || !Directory.Exists(dir)) return list.ToArray();
			string[] files = Directory.GetFiles(dir);
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				if (file.EndsWith(".meta")) continue;
				string rel = Path.Combine(path, Path.GetFileNameWithoutExtension(file));
				T item = Load(rel, typeof(T)) as T;
				if (item != null) list.Add(item);
			}
			return list.ToArray();
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			// This stub unloads nothing and returns an operation already marked done, unlike
			// Unity, which frees unreferenced assets.
			AsyncOperation op = new AsyncOperation();
			op.m_done = true;
			return op;
		}

		internal static void ClearCache() { s_cache.Clear(); }
	}
}
