// Stand-in for the Unity engine (UnityEngine): the message calls Unity makes on scripts (Awake, OnEnable, Start, OnDisable, OnDestroy, SendMessage), by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Lifecycle
	{
		static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();
		static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
		const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// The method a script declares (at any access level, in its class or a base class) with that name and argument count.
		internal static MethodInfo FindMethod(Type type, string name, int argCount)
		{
			string key = type.AssemblyQualifiedName + ":" + name + ":" + argCount;
			MethodInfo found;
			if (s_methods.TryGetValue(key, out found)) return found;
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(Declared))
					if (m.Name == name && m.GetParameters().Length == argCount && !m.ContainsGenericParameters) { found = m; break; }
				if (found != null) break;
			}
			s_methods[key] = found;
			return found;
		}

		internal static object Call(Component target, MethodInfo method, object[] args)
		{
			try
			{
				return method.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				EngineHost.ReportException(e.InnerException ?? e);
			}
			catch (ArgumentException e)
			{
				EngineHost.ReportException(e);
			}
			return null;
		}

		internal static object CallMessage(MonoBehaviour mb, string name)
		{
			MethodInfo m = FindMethod(mb.GetType(), name, 0);
			return m == null ? null : Call(mb, m, null);
		}

		internal static object InvokeMethod(MonoBehaviour mb, string name, object[] args)
		{
			MethodInfo m = FindMethod(mb.GetType(), name, args == null ? 0 : args.Length);
			if (m == null)
			{
				Debug.LogError("Method '" + name + "' not found on " + mb.GetType().Name);
				return null;
			}
			return Call(mb, m, args);
		}

		internal static void SendMessage(GameObject go, string name, object[] args, bool dontRequireReceiver)
		{
			if (!go.activeInHierarchy) return;
			bool received = false;
			foreach (Component c in go.m_components.ToArray())
			{
				if (c.m_destroyed || !(c is MonoBehaviour)) continue;
				MethodInfo m = FindMethod(c.GetType(), name, args == null ? 0 : args.Length);
				object[] callArgs = args;
				if (m == null && args != null) { m = FindMethod(c.GetType(), name, 0); callArgs = null; }
				if (m == null) continue;
				received = true;
				Call(c, m, callArgs);
			}
			if (!received && !dontRequireReceiver)
				Debug.LogError("SendMessage " + name + " has no receiver!");
		}

		internal static Type FindType(string className)
		{
			Type found;
			if (s_types.TryGetValue(className, out found)) return found;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
				foreach (Type t in types)
					if (t != null && (t.Name == className || t.FullName == className) && typeof(Component).IsAssignableFrom(t)) { found = t; break; }
				if (found != null) break;
			}
			s_types[className] = found;
			return found;
		}

		// The class a placeholder uses for a requested component type (the abstract-like engine bases get a concrete one).
		internal static Type Concrete(Type type)
		{
			// AddComponent for Collider or Renderer gives a BoxCollider or MeshRenderer here,
			// where Unity cannot add these bases and logs an error.
			if (type == typeof(Collider)) return typeof(BoxCollider);
			if (type == typeof(Renderer)) return typeof(MeshRenderer);
			if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters) return null;
			if (type == typeof(Transform) || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)) return null;
			return type;
		}

		internal static bool CanAutoAdd(Type type) { return Concrete(type) != null && !EngineHost.NotInPrefabs.Contains(type); }

		// Creates the component and attaches it, without any message.
		internal static Component Attach(GameObject go, Type type)
		{
			Component c;
			try
			{
				c = (Component)Activator.CreateInstance(type, true);
			}
			catch (TargetInvocationException e)
			{
				EngineHost.ReportException(e.InnerException ?? e);
				return null;
			}
			c.m_gameObject = go;
			go.m_components.Add(c);
			if (c is MonoBehaviour && !go.m_isAsset) EngineHost.RegisterBehaviour((MonoBehaviour)c);
			return c;
		}

		// AddComponent: required components first, then the inspector placeholders (fillDepth > 0), then Awake/OnEnable if the object is active.
		internal static Component Add(GameObject go, Type type, int fillDepth)
		{
			if (go == null || go.m_destroyed) return null;
			Type concrete = Concrete(type);
			if (concrete == null)
			{
				Debug.LogError("AddComponent: cannot add a component of type " + type.Name);
				return null;
			}
			foreach (RequireComponent req in concrete.GetCustomAttributes(typeof(RequireComponent), true))
			{
				Type rt = req.m_Type0 == null ? null : Concrete(req.m_Type0);
				if (rt != null && !Has(go, req.m_Type0)) Add(go, rt, fillDepth);
			}
			Component c = Attach(go, concrete);
			if (c == null) return null;
			if (fillDepth > 0) References.Fill(c, fillDepth);
			if (go.m_activeState) Activate(c as MonoBehaviour);
			return c;
		}

		static bool Has(GameObject go, Type type)
		{
			foreach (Component c in go.m_components)
				if (type.IsInstanceOfType(c) && !c.m_destroyed) return true;
			return false;
		}

		static void Activate(MonoBehaviour mb)
		{
			if (mb == null || mb.m_destroyed) return;
			if (!mb.m_awoken)
			{
				mb.m_awoken = true;
				CallMessage(mb, "Awake");
			}
			if (mb.m_enabled && !mb.m_onEnableCalled && !mb.m_destroyed && mb.m_gameObject.m_activeState)
			{
				mb.m_onEnableCalled = true;
				CallMessage(mb, "OnEnable");
			}
		}

		internal static void Deactivate(MonoBehaviour mb)
		{
			if (mb == null) return;
			if (mb.m_onEnableCalled)
			{
				mb.m_onEnableCalled = false;
				CallMessage(mb, "OnDisable");
			}
		}

		internal static void EnabledChanged(Behaviour b)
		{
			MonoBehaviour mb = b as MonoBehaviour;
			if (mb == null || mb.m_gameObject == null || !mb.m_gameObject.m_activeState) return;
			if (b.m_enabled) Activate(mb);
			else Deactivate(mb);
		}

		// Brings the messages in line with the object's active state: Awake/OnEnable when it becomes active in the
		// hierarchy, OnDisable (and its coroutines stopped) when it stops being so; then the same for its children.
		internal static void Refresh(GameObject go)
		{
			Transform parent = go.m_transform.m_parent;
			bool now = !go.m_isAsset && !go.m_destroyed && !go.m_dying && !go.m_building && go.m_activeSelf
				&& (parent == null || parent.m_gameObject.m_activeState);
			if (now == go.m_activeState) return;
			go.m_activeState = now;
			foreach (Component c in go.m_components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb == null || mb.m_destroyed) continue;
				if (now) Activate(mb);
				else
				{
					Deactivate(mb);
					Coroutines.StopAll(mb);
				}
				if (go.m_activeState != now) return;
			}
			foreach (Transform child in go.m_transform.m_children.ToArray())
				Refresh(child.m_gameObject);
		}
	}
}
