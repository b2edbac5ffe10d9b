// Stand-in for HOTween (Holoville.HOTween): one running tween, setting its target's members by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using Holoville.HOTween.Core;
using Holoville.HOTween.Plugins;
using UnityEngine;

namespace Holoville.HOTween
{
	internal sealed class Tween
	{
		sealed class PropTween
		{
			public string name;
			public FieldInfo field;
			public PropertyInfo property;
			public Type type;
			public object endArg;
			public bool isRelative;
			public object start;
			public object end;

			public object Get(object target)
			{
				return field != null ? field.GetValue(target) : property.GetValue(target, null);
			}

			public void Set(object target, object value)
			{
				if (field != null) field.SetValue(target, value);
				else property.SetValue(target, value, null);
			}
		}

		readonly object m_target;
		readonly float m_duration;
		readonly EaseType m_ease;
		readonly float m_delay;
		readonly TweenDelegate.TweenCallback m_onPlay;
		readonly TweenDelegate.TweenCallback m_onUpdate;
		readonly TweenDelegate.TweenCallback m_onComplete;
		readonly List<PropTween> m_props = new List<PropTween>();
		float m_delayElapsed;
		float m_elapsed;
		bool m_started;

		internal object target { get { return m_target; } }

		/// <summary>
		/// Only the ease, the delay, the three callbacks and the member list are read from parms.
		/// HOTween itself also applies settings such as a loop count, but here every tween plays
		/// once and ends.
		/// </summary>
		public Tween(object target, float duration, TweenParms parms)
		{
			m_target = target;
			m_duration = duration;
			m_ease = parms.easeType;
			m_delay = parms.delay;
			m_onPlay = parms.onPlay;
			m_onUpdate = parms.onUpdate;
			m_onComplete = parms.onComplete;
			foreach (TweenParms.PropData data in parms.props)
			{
				PropTween prop = new PropTween();
				prop.name = data.name;
				prop.endArg = data.endValue;
				prop.isRelative = data.isRelative;
				if (!FindMember(target.GetType(), prop))
				{
					Debug.LogWarning("HOTween: " + target.GetType().Name + " has no member named \"" + data.name + "\" to tween; it is skipped.");
					continue;
				}
				m_props.Add(prop);
			}
		}

		static bool FindMember(Type type, PropTween prop)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type t = type; t != null; t = t.BaseType)
			{
				PropertyInfo p = t.GetProperty(prop.name, flags);
				if (p != null && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
				{
					prop.property = p;
					prop.type = p.PropertyType;
					return true;
				}
				FieldInfo f = t.GetField(prop.name, flags);
				if (f != null)
				{
					prop.field = f;
					prop.type = f.FieldType;
					return true;
				}
			}
			return false;
		}

		/// <summary>Advances by dt seconds; true when the tween has ended (or its target is gone).</summary>
		public bool Step(float dt)
		{
			UnityEngine.Object unityTarget = m_target as UnityEngine.Object;
			if (!ReferenceEquals(unityTarget, null) && unityTarget == null)
			{
				return true;
			}

			if (!m_started)
			{
				m_delayElapsed += dt;
				if (m_delayElapsed < m_delay) return false;
				dt = m_delayElapsed - m_delay;
				Begin();
				m_started = true;
				if (m_onPlay != null) m_onPlay();
			}

			m_elapsed += dt;
			bool complete = m_elapsed >= m_duration;
			float t = complete ? 1f : m_elapsed / m_duration;
			float eased = complete ? 1f : Ease.Evaluate(m_ease, t);
			foreach (PropTween prop in m_props)
			{
				ABSTweenPlugin plugin = prop.endArg as ABSTweenPlugin;
				object value = plugin != null ? plugin.Evaluate(m_target, prop.start, eased) : Interpolate(prop, eased, complete);
				prop.Set(m_target, value);
			}
			if (m_onUpdate != null) m_onUpdate();
			if (complete && m_onComplete != null) m_onComplete();
			return complete;
		}

		/// <summary>Reads each member's start value and works out its end value.</summary>
		void Begin()
		{
			foreach (PropTween prop in m_props)
			{
				prop.start = prop.Get(m_target);
				if (prop.endArg is ABSTweenPlugin) continue;
				if (prop.type == typeof(Quaternion))
				{
					// Rotations tween their Euler angles, each by the shorter way round.
					Vector3 startEuler = Normalized((Quaternion)prop.start).eulerAngles;
					Vector3 endEuler = prop.endArg is Vector3 ? (Vector3)prop.endArg : Normalized((Quaternion)prop.endArg).eulerAngles;
					if (prop.isRelative) endEuler = startEuler + endEuler;
					else endEuler = new Vector3(Shortest(startEuler.x, endEuler.x), Shortest(startEuler.y, endEuler.y), Shortest(startEuler.z, endEuler.z));
					prop.start = startEuler;
					prop.end = endEuler;
					continue;
				}
				object end = Convert(prop.endArg, prop.type);
				prop.end = prop.isRelative ? Add(prop.start, end) : end;
			}
		}

		static Quaternion Normalized(Quaternion q)
		{
			float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
			return n > 0f ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : Quaternion.identity;
		}

		static float Shortest(float from, float to)
		{
			float diff = (to - from) % 360f;
			if (diff > 180f) diff -= 360f;
			else if (diff < -180f) diff += 360f;
			return from + diff;
		}

		static object Convert(object value, Type type)
		{
			if (value == null || value.GetType() == type) return value;
			if (type == typeof(float) || type == typeof(int) || type == typeof(double)) return System.Convert.ChangeType(value, type);
			if (type == typeof(Vector3) && value is Vector2) return (Vector3)(Vector2)value;
			if (type == typeof(Vector2) && value is Vector3) return (Vector2)(Vector3)value;
			return value;
		}

		static object Add(object a, object b)
		{
			if (a is float) return (float)a + (float)b;
			if (a is int) return (int)a + (int)b;
			if (a is double) return (double)a + (double)b;
			if (a is Vector2) return (Vector2)a + (Vector2)b;
			if (a is Vector3) return (Vector3)a + (Vector3)b;
			if (a is Color) { Color x = (Color)a, y = (Color)b; return new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
			return b;
		}

		static object Interpolate(PropTween prop, float t, bool complete)
		{
			object a = prop.start;
			object b = prop.end;
			if (prop.type == typeof(Quaternion))
			{
				return Quaternion.Euler((Vector3)a + ((Vector3)b - (Vector3)a) * t);
			}
			if (complete) return b;
			if (a is float) return (float)a + ((float)b - (float)a) * t;
			if (a is int) return (int)Math.Round((int)a + ((int)b - (int)a) * (double)t);
			if (a is double) return (double)a + ((double)b - (double)a) * t;
			if (a is Vector2) return (Vector2)a + ((Vector2)b - (Vector2)a) * t;
			if (a is Vector3) return (Vector3)a + ((Vector3)b - (Vector3)a) * t;
			if (a is Color)
			{
				Color x = (Color)a, y = (Color)b;
				return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
			}
			return t >= 1f ? b : a;
		}
	}
}
