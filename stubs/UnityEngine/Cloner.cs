// Stand-in for the Unity engine (UnityEngine): Instantiate's deep copy of an object tree, its components and their serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	internal static class Cloner
	{
		const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly object Skip = new object();

		internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
		{
			if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject source = original as GameObject;
			if (source == null && original is Component) source = ((Component)original).m_gameObject;
			if (source == null)
			{
				Object asset = original.CopyAsset();
				asset.name = original.name + "(Clone)";
				return asset;
			}
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			List<Component> sources = new List<Component>();
			List<GameObject> created = EngineHost.BeginBuild();
			GameObject copy;
			try
			{
				copy = CopyTree(source, map, sources);
				copy.name = source.name + "(Clone)";
				foreach (Component c in sources) CopyFields(c, (Component)map[c], map);
				if (position.HasValue) copy.m_transform.position = position.Value;
				if (rotation.HasValue) copy.m_transform.rotation = rotation.Value;
			}
			finally
			{
				EngineHost.EndBuild(created);
			}
			Object result;
			return map.TryGetValue(original, out result) ? result : copy;
		}

		static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<Component> sources)
		{
			GameObject go = new GameObject(src.name, false);
			map[src] = go;
			go.m_activeSelf = src.m_activeSelf;
			go.m_autoAdd = src.m_autoAdd;
			Transform st = src.m_transform, dt = go.m_transform;
			map[st] = dt;
			dt.localPosition = st.localPosition;
			dt.localRotation = st.localRotation;
			dt.localScale = st.localScale;
			foreach (Component c in src.m_components.ToArray())
			{
				if (c is Transform || c.m_destroyed) continue;
				Component d = Lifecycle.Attach(go, c.GetType());
				if (d == null) continue;
				Behaviour b = d as Behaviour;
				if (b != null) b.m_enabled = ((Behaviour)c).m_enabled;
				map[c] = d;
				sources.Add(c);
			}
			foreach (Transform child in st.m_children.ToArray())
			{
				if (child.m_gameObject.m_destroyed) continue;
				GameObject cc = CopyTree(child.m_gameObject, map, sources);
				cc.m_transform.SetParent(dt, false);
			}
			return go;
		}

		// Fields of the game's scripts are copied as Unity serializes them (public or [SerializeField], not readonly,
		// not [NonSerialized], of a serializable type); the stand-ins' own fields are all copied.
		static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
		{
			for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				bool standIn = t.Assembly == typeof(Object).Assembly;
				foreach (FieldInfo f in t.GetFields(Declared))
				{
					if (f.IsLiteral) continue;
					if (!standIn && (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)))) continue;
					object value = CopyValue(f.GetValue(src), map, standIn, 0);
					if (value != Skip) f.SetValue(dst, value);
				}
			}
		}

		static object CopyValue(object value, Dictionary<Object, Object> map, bool standIn, int depth)
		{
			// A null field stays null in the copy, where Unity gives a null array, list or plain
			// serializable object an empty or new one.
			if (value == null) return null;
			Object o = value as Object;
			if (!ReferenceEquals(o, null))
			{
				Object mapped;
				return map.TryGetValue(o, out mapped) ? mapped : o;
			}
			Type type = value.GetType();
			if (type.IsPrimitive || type.IsEnum || type.IsValueType || value is string) return value;
			if (value is Delegate || depth > 8) return Skip;
			if (value is Array)
			{
				Array src = (Array)value;
				Array copy = Array.CreateInstance(type.GetElementType(), src.Length);
				for (int i = 0; i < src.Length; i++)
				{
					object v = CopyValue(src.GetValue(i), map, standIn, depth + 1);
					if (v != Skip) copy.SetValue(v, i);
				}
				return copy;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList copy = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)value)
				{
					object v = CopyValue(item, map, standIn, depth + 1);
					copy.Add(v == Skip ? null : v);
				}
				return copy;
			}
			if (type.IsSerializable && !(value is IEnumerable) && type.Namespace != "System")
			{
				object copy = RuntimeHelpers.GetUninitializedObject(type);
				for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
					foreach (FieldInfo f in t.GetFields(Declared))
					{
						// Private fields of a nested object are copied too, where Unity copies
						// only its public and [SerializeField] ones.
						object v = CopyValue(f.GetValue(value), map, true, depth + 1);
						f.SetValue(copy, v == Skip ? null : v);
					}
				return copy;
			}
			return standIn ? value : Skip;
		}
	}
}
