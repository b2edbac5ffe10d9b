// Stand-in for the Unity engine (UnityEngine): GameObject, a named node holding components, with active state and lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal Transform m_transform;
		internal bool m_activeSelf = true;
		// What the lifecycle last saw: true once Awake/OnEnable ran for the current active period.
		internal bool m_activeState;
		// Not in a scene: a prefab from Resources or an object being built; no lifecycle, not found by Find.
		internal bool m_isAsset;
		// A placeholder prefab (or a copy of one): GetComponent<T>() adds a missing T.
		internal bool m_autoAdd;
		internal bool m_dontDestroyOnLoad;
		// Being built (a scene or an Instantiate copy): messages wait until the build is done.
		internal bool m_building;
		// Being destroyed: counts as inactive while OnDisable/OnDestroy run.
		internal bool m_dying;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name) : this(name, false) { }

		internal GameObject(string name, bool asset)
		{
			this.name = name;
			m_isAsset = asset;
			m_transform = new Transform();
			m_transform.m_gameObject = this;
			m_components.Add(m_transform);
			if (!asset) EngineHost.Register(this);
			Lifecycle.Refresh(this);
		}

		public Transform transform { get { return m_transform; } }
		public GameObject gameObject { get { return this; } }

		public bool activeSelf { get { return m_activeSelf; } }

		/// <summary>The render layer (0 to 31); cameras draw the layers in their culling mask.</summary>
		public int layer;

		public bool activeInHierarchy
		{
			get
			{
				if (!m_activeSelf) return false;
				Transform p = m_transform.m_parent;
				return p == null || p.m_gameObject.activeInHierarchy;
			}
		}

		public bool active { get { return activeInHierarchy; } }

		public void SetActive(bool value)
		{
			if (m_activeSelf == value) return;
			m_activeSelf = value;
			Lifecycle.Refresh(this);
		}

		public Animation animation { get { return GetComponent<Animation>(); } }
		public Collider collider { get { return GetComponent<Collider>(); } }
		public Renderer renderer { get { return GetComponent<Renderer>(); } }

		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			string path = name.TrimStart('/');
			int slash = path.IndexOf('/');
			string first = slash < 0 ? path : path.Substring(0, slash);
			foreach (GameObject go in EngineHost.LiveObjects())
			{
				if (!go.activeInHierarchy) continue;
				if (name.StartsWith("/") && go.m_transform.m_parent != null) continue;
				if (slash < 0)
				{
					if (go.name == path) return go;
				}
				else if (go.name == first)
				{
					Transform t = go.m_transform.Find(path.Substring(slash + 1));
					if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
				}
			}
			return null;
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type componentType) { return Lifecycle.Add(this, componentType, 0); }

		public Component AddComponent(string className)
		{
			Type t = Lifecycle.FindType(className);
			if (t == null)
			{
				Debug.LogError("AddComponent: class '" + className + "' not found");
				return null;
			}
			return AddComponent(t);
		}

		public T GetComponent<T>()
		{
			foreach (Component c in m_components)
				if (c is T && !c.m_destroyed) return (T)(object)c;
			// A placeholder adds and returns the missing component here, where Unity's
			// GetComponent never adds one and returns null.
			if (m_autoAdd && Lifecycle.CanAutoAdd(typeof(T)))
				return (T)(object)Lifecycle.Add(this, typeof(T), EngineHost.FillDepth);
			return default(T);
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in m_components)
				if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
			if (m_autoAdd && Lifecycle.CanAutoAdd(type))
				return Lifecycle.Add(this, type, EngineHost.FillDepth);
			return null;
		}

		public T GetComponentInChildren<T>()
		{
			if (!activeInHierarchy) return default(T);
			foreach (Component c in m_components)
				if (c is T && !c.m_destroyed) return (T)(object)c;
			foreach (Transform child in m_transform.m_children)
			{
				if (!child.m_gameObject.activeInHierarchy) continue;
				T found = child.m_gameObject.GetComponentInChildren<T>();
				if (found != null) return found;
			}
			if (m_autoAdd && Lifecycle.CanAutoAdd(typeof(T)))
				return (T)(object)Lifecycle.Add(this, typeof(T), EngineHost.FillDepth);
			return default(T);
		}

		public T GetComponentInParent<T>()
		{
			// Inactive objects are searched too, where Unity by default looks only at active ones.
			for (Transform t = m_transform; t != null; t = t.m_parent)
				foreach (Component c in t.m_gameObject.m_components)
					if (c is T && !c.m_destroyed) return (T)(object)c;
			return default(T);
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			Collect(list, includeInactive);
			return list.ToArray();
		}

		void Collect<T>(List<T> list, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) return;
			foreach (Component c in m_components)
				if (c is T && !c.m_destroyed) list.Add((T)(object)c);
			foreach (Transform child in m_transform.m_children.ToArray())
				child.m_gameObject.Collect(list, includeInactive);
		}

		public void SendMessage(string methodName) { Lifecycle.SendMessage(this, methodName, null, false); }

		public void SendMessage(string methodName, object value) { Lifecycle.SendMessage(this, methodName, new object[] { value }, false); }
	}
}
