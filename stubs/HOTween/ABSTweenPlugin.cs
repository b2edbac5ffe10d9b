// Stand-in for HOTween (Holoville.HOTween.Plugins): the base of the plug-ins that tween a member in a special way.
using UnityEngine;

namespace Holoville.HOTween.Plugins
{
	public abstract class ABSTweenPlugin
	{
		/// <summary>The member's value at eased time t (0 to 1), given its value when the tween began.</summary>
		internal abstract object Evaluate(object target, object startValue, float t);
	}

	/// <summary>Tweens one axis of a Vector3 member and leaves the other two as they are.</summary>
	public abstract class PlugVector3Axis : ABSTweenPlugin
	{
		readonly int m_axis;
		readonly float m_end;

		internal PlugVector3Axis(int axis, float end)
		{
			m_axis = axis;
			m_end = end;
		}

		internal override object Evaluate(object target, object startValue, float t)
		{
			Vector3 v = (Vector3)startValue;
			float from = m_axis == 0 ? v.x : (m_axis == 1 ? v.y : v.z);
			float value = from + (m_end - from) * t;
			if (m_axis == 0) v.x = value;
			else if (m_axis == 1) v.y = value;
			else v.z = value;
			return v;
		}
	}
}
