// Stand-in for HOTween (Holoville.HOTween.Plugins): moves a Vector3 member along a path of points, straight or curved.
using UnityEngine;

namespace Holoville.HOTween.Plugins
{
	public class PlugVector3Path : ABSTweenPlugin
	{
		readonly Vector3[] m_path;
		readonly bool m_isRelative;
		readonly PathType m_pathType;
		bool m_orientToPath;

		/// <summary>A relative path's points are offsets from where the member starts.</summary>
		public PlugVector3Path(Vector3[] p_path, bool p_isRelative, PathType p_type)
		{
			m_path = p_path;
			m_isRelative = p_isRelative;
			m_pathType = p_type;
		}

		/// <summary>Turns the target Transform to face the way it moves along the path.</summary>
		public PlugVector3Path OrientToPath()
		{
			m_orientToPath = true;
			return this;
		}

		internal override object Evaluate(object target, object startValue, float t)
		{
			Vector3 start = (Vector3)startValue;
			// The path starts where the member starts, then runs through the given points.
			Vector3[] points = new Vector3[m_path.Length + 1];
			points[0] = start;
			for (int i = 0; i < m_path.Length; i++)
			{
				points[i + 1] = m_isRelative ? start + m_path[i] : m_path[i];
			}

			Vector3 pos = PointAt(points, t);
			Transform trans = target as Transform;
			if (m_orientToPath && trans != null)
			{
				Vector3 ahead = PointAt(points, Mathf.Min(t + 0.01f, 1f)) - PointAt(points, Mathf.Max(t - 0.01f, 0f));
				if (ahead.sqrMagnitude > 0f)
				{
					trans.rotation = Quaternion.LookRotation(ahead);
				}
			}
			return pos;
		}

		Vector3 PointAt(Vector3[] points, float t)
		{
			int segments = points.Length - 1;
			if (segments <= 0) return points[0];
			t = Mathf.Clamp01(t);
			float f = t * segments;
			int i = Mathf.Min((int)f, segments - 1);
			float u = f - i;
			Vector3 p1 = points[i];
			Vector3 p2 = points[i + 1];
			if (m_pathType == PathType.Linear)
			{
				return p1 + (p2 - p1) * u;
			}
			// Catmull-Rom through the points, the end points doubled.
			Vector3 p0 = i > 0 ? points[i - 1] : p1;
			Vector3 p3 = i + 2 < points.Length ? points[i + 2] : p2;
			float u2 = u * u;
			float u3 = u2 * u;
			return 0.5f * ((2f * p1) + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 + (3f * p1 - p0 - 3f * p2 + p3) * u3);
		}
	}
}
