// Stand-in for the Unity engine (UnityEngine): AssetBundle; a blank bundle whose assets are placeholders (as Resources gives for missing files).
using System;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		public static AssetBundle CreateFromMemoryImmediate(byte[] binary)
		{
			return binary == null ? null : new AssetBundle();
		}

		public Object Load(string name) { return Resources.Placeholder(name, typeof(Object)); }

		public Object Load(string name, Type type) { return Resources.Placeholder(name, type); }

		public Object[] LoadAll(Type type) { return (Object[])Array.CreateInstance(type, 0); }

		public void Unload(bool unloadAllLoadedObjects) { }
	}
}
