// Stand-in for the Unity engine (UnityEngine): the Android bridge (AndroidJavaObject, AndroidJavaClass, AndroidJavaProxy). Java class
// names are routed to C# objects that other stand-ins register; calls reach their members by name through reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class AndroidJavaObject : IDisposable
	{
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
		static readonly Dictionary<string, Func<object>> s_classes = new Dictionary<string, Func<object>>
		{
			{ "java.util.HashMap", () => new JavaHashMap() },
			{ "com.unity3d.player.UnityPlayer", () => new JavaUnityPlayer() },
		};

		readonly string m_className;
		object m_target;

		/// <summary>Routes a Java class name to a C# stand-in: factory makes the object that its calls reach (static and instance alike).</summary>
		public static void Register(string javaClassName, Func<object> factory)
		{
			lock (s_classes) s_classes[javaClassName] = factory;
		}

		public AndroidJavaObject(string className, params object[] args) { m_className = className; }

		internal AndroidJavaObject(object target, bool wrap) { m_target = target; m_className = target.GetType().FullName; }

		// The C# object standing in for this Java object (made by the registered factory on first use).
		internal object Target
		{
			get
			{
				if (m_target == null)
				{
					Func<object> factory;
					lock (s_classes) s_classes.TryGetValue(m_className, out factory);
					if (factory == null) throw new InvalidOperationException("java.lang.ClassNotFoundException: " + m_className);
					m_target = factory();
				}
				return m_target;
			}
		}

		public void Call(string methodName, params object[] args) { Invoke(Target, methodName, args); }

		public T Call<T>(string methodName, params object[] args) { return Convert<T>(Invoke(Target, methodName, args)); }

		public T CallStatic<T>(string methodName, params object[] args) { return Convert<T>(Invoke(Target, methodName, args)); }

		public T GetStatic<T>(string fieldName)
		{
			object target = Target;
			Type type = target.GetType();
			FieldInfo f = type.GetField(fieldName, Any);
			if (f != null) return Convert<T>(f.GetValue(f.IsStatic ? null : target));
			PropertyInfo p = type.GetProperty(fieldName, Any);
			if (p != null) return Convert<T>(p.GetValue(target));
			throw new InvalidOperationException("java.lang.NoSuchFieldError: " + m_className + "." + fieldName);
		}

		public void Dispose() { }

		internal static object Invoke(object target, string methodName, object[] args)
		{
			if (args == null) args = new object[0];
			foreach (MethodInfo m in target.GetType().GetMethods(Any))
			{
				if (m.Name != methodName || m.GetParameters().Length != args.Length) continue;
				object[] callArgs = ConvertArgs(m.GetParameters(), args);
				try
				{
					return m.Invoke(m.IsStatic ? null : target, callArgs);
				}
				catch (TargetInvocationException e)
				{
					throw e.InnerException ?? e;
				}
			}
			throw new InvalidOperationException("java.lang.NoSuchMethodError: " + target.GetType().Name + "." + methodName + " with " + args.Length + " arguments");
		}

		// An AndroidJavaObject reaches a C# parameter as the object it stands for, unless the parameter takes the wrapper;
		// a plain object reaches an AndroidJavaObject parameter wrapped.
		internal static object[] ConvertArgs(ParameterInfo[] parameters, object[] args)
		{
			object[] result = new object[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				Type pt = parameters[i].ParameterType;
				object a = args[i];
				if (a is AndroidJavaObject && !pt.IsInstanceOfType(a)) a = ((AndroidJavaObject)a).Target;
				else if (a != null && typeof(AndroidJavaObject).IsAssignableFrom(pt) && !(a is AndroidJavaObject)) a = new AndroidJavaObject(a, true);
				if (a != null && !pt.IsInstanceOfType(a) && a is IConvertible && typeof(IConvertible).IsAssignableFrom(pt))
					a = System.Convert.ChangeType(a, pt);
				result[i] = a;
			}
			return result;
		}

		internal static T Convert<T>(object value)
		{
			if (value == null) return default(T);
			if (typeof(T) == typeof(AndroidJavaObject) && !(value is AndroidJavaObject)) return (T)(object)new AndroidJavaObject(value, true);
			if (value is T) return (T)value;
			if (typeof(T) == typeof(string)) return (T)(object)value.ToString();
			return (T)System.Convert.ChangeType(value, typeof(T));
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className) { }
	}

	public class AndroidJavaProxy
	{
		readonly string m_interfaceName;

		public AndroidJavaProxy(string javaInterface) { m_interfaceName = javaInterface; }

		/// <summary>What the Java side does when it calls the interface: the subclass's method of that name runs (any access level).</summary>
		public object Invoke(string methodName, params object[] args)
		{
			if (args == null) args = new object[0];
			for (Type t = GetType(); t != null && t != typeof(AndroidJavaProxy); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name != methodName || m.GetParameters().Length != args.Length) continue;
					try
					{
						return m.Invoke(this, AndroidJavaObject.ConvertArgs(m.GetParameters(), args));
					}
					catch (TargetInvocationException e)
					{
						throw e.InnerException ?? e;
					}
				}
			}
			throw new InvalidOperationException("No such proxy method: " + m_interfaceName + "." + methodName);
		}
	}

	// java.util.HashMap as far as the bridge uses it: put, get, entrySet().iterator(), hasNext/next, getKey/getValue.
	internal sealed class JavaHashMap
	{
		readonly List<KeyValuePair<object, object>> m_entries = new List<KeyValuePair<object, object>>();

		public object put(object key, object value)
		{
			int i = m_entries.FindIndex(e => Equals(e.Key, key));
			object old = i < 0 ? null : m_entries[i].Value;
			if (i < 0) m_entries.Add(new KeyValuePair<object, object>(key, value));
			else m_entries[i] = new KeyValuePair<object, object>(key, value);
			return old;
		}

		public object get(object key)
		{
			int i = m_entries.FindIndex(e => Equals(e.Key, key));
			return i < 0 ? null : m_entries[i].Value;
		}

		public JavaIterable entrySet() { return new JavaIterable(m_entries); }
	}

	internal sealed class JavaIterable
	{
		readonly List<KeyValuePair<object, object>> m_entries;
		internal JavaIterable(List<KeyValuePair<object, object>> entries) { m_entries = new List<KeyValuePair<object, object>>(entries); }
		public JavaIterator iterator() { return new JavaIterator(m_entries); }
	}

	internal sealed class JavaIterator
	{
		readonly List<KeyValuePair<object, object>> m_entries;
		int m_next;
		internal JavaIterator(List<KeyValuePair<object, object>> entries) { m_entries = entries; }
		public bool hasNext() { return m_next < m_entries.Count; }
		public JavaEntry next() { return new JavaEntry(m_entries[m_next++]); }
	}

	internal sealed class JavaEntry
	{
		readonly KeyValuePair<object, object> m_entry;
		internal JavaEntry(KeyValuePair<object, object> entry) { m_entry = entry; }
		public object getKey() { return m_entry.Key; }
		public object getValue() { return m_entry.Value; }
	}

	// com.unity3d.player.UnityPlayer: only its currentActivity, an opaque object passed on to the SDK.
	internal sealed class JavaUnityPlayer
	{
		public static readonly object currentActivity = new JavaActivity();
	}

	internal sealed class JavaActivity { }
}
