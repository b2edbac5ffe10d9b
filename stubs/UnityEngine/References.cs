// Stand-in for the Unity engine (UnityEngine): blank placeholders for the inspector references a scene or prefab would have set.
using System;
using System.Reflection;

namespace UnityEngine
{
	internal static class References
	{
		const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// Each null public or [SerializeField] field (not [HideInInspector]) of a UnityEngine.Object type gets a placeholder; a component
		// placeholder lives on a new child object named after the field and is itself filled one level less deep.
		internal static void Fill(Component c, int depth)
		{
			if (depth <= 0 || c == null || c.m_destroyed || c.GetType().Namespace == "UnityEngine") return;
			for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(Declared))
				{
					if (f.IsInitOnly || f.IsNotSerialized) continue;
					if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
					// Hidden from the inspector: nobody could have set it in a scene.
					if (f.IsDefined(typeof(HideInInspector), true)) continue;
					if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
					if (c.m_gameObject.m_autoAdd && EngineHost.NotInPrefabs.Contains(f.FieldType)) continue;
					Object current = f.GetValue(c) as Object;
					if (current) continue;
					Object placeholder = Make(c.m_gameObject, f.Name, f.FieldType, depth);
					if (placeholder != null) f.SetValue(c, placeholder);
				}
			}
		}

		static Object Make(GameObject owner, string name, Type type, int depth)
		{
			if (type == typeof(GameObject) || type == typeof(Object)) return NewChild(owner, name);
			if (type == typeof(Transform)) return NewChild(owner, name).transform;
			if (typeof(Component).IsAssignableFrom(type))
			{
				Type concrete = Lifecycle.Concrete(type);
				if (concrete == null) return null;
				return Lifecycle.Add(NewChild(owner, name), concrete, depth - 1);
			}
			if (type.IsAbstract) return null;
			try
			{
				Object asset = (Object)Activator.CreateInstance(type, true);
				asset.name = name;
				return asset;
			}
			catch (Exception)
			{
				return null;
			}
		}

		static GameObject NewChild(GameObject owner, string name)
		{
			GameObject child = new GameObject(name, owner.m_isAsset);
			child.m_autoAdd = owner.m_autoAdd;
			child.m_transform.SetParent(owner.m_transform, false);
			return child;
		}
	}
}
