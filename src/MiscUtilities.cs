using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Small helpers shared by the game: index wrapping, bit flags, shuffles, delayed calls and
/// transform resets.
/// </summary>
public static class MiscUtilities {

	/// <summary>
	/// Wraps value into [min, max): WrapInt(5, 5) is 0 and WrapInt(-1, 5) is 4. An empty range
	/// (max &lt;= min) gives min.
	/// </summary>
	public static int WrapInt(int value, int max, int min = 0)
	{
		int range = max - min;
		if (range <= 0)
		{
			return min;
		}
		int r = (value - min) % range;
		if (r < 0)
		{
			r += range;
		}
		return r + min;
	}

	/// <summary>
	/// True when any bit of flag is set in value.
	/// </summary>
	public static bool BitFlagAnd(int value, int flag)
	{
		return (value & flag) != 0;
	}

	/// <summary>
	/// The argument with the larger magnitude, sign kept: AbsMax(-5, 3) is -5. Ties give a.
	/// </summary>
	public static int AbsMax(int a, int b)
	{
		return Mathf.Abs(b) > Mathf.Abs(a) ? b : a;
	}

	/// <summary>
	/// NaN or an infinity.
	/// </summary>
	public static bool IsInvalidFloat(float f)
	{
		return float.IsNaN(f) || float.IsInfinity(f);
	}

	/// <summary>
	/// Shuffles the list in place (Fisher-Yates) with UnityEngine.Random.
	/// </summary>
	public static void RandomShuffle<T>(IList<T> list)
	{
		if (list == null)
		{
			return;
		}
		for (int i = list.Count - 1; i > 0; i--)
		{
			int j = UnityEngine.Random.Range(0, i + 1);
			T tmp = list[i];
			list[i] = list[j];
			list[j] = tmp;
		}
	}

	public static void Swap<T>(IList<T> list, int a, int b)
	{
		T tmp = list[a];
		list[a] = list[b];
		list[b] = tmp;
	}

	/// <summary>
	/// Snaps value to the nearest of steps equal divisions between min and max, so
	/// SnapToStep(3, 0, 10, 5) is 4. A non-positive step count or an empty range returns value.
	/// </summary>
	public static float SnapToStep(float value, float min, float max, int steps)
	{
		if (steps <= 0 || max <= min)
		{
			return value;
		}
		float step = (max - min) / steps;
		float snapped = min + Mathf.Round((value - min) / step) * step;
		return Mathf.Clamp(snapped, min, max);
	}

	/// <summary>
	/// Writes value clamped per axis to [min, max] into result.
	/// </summary>
	public static void ClampVector(Vector3 value, Vector3 min, Vector3 max, ref Vector3 result)
	{
		result = new Vector3(Mathf.Clamp(value.x, min.x, max.x),
		                     Mathf.Clamp(value.y, min.y, max.y),
		                     Mathf.Clamp(value.z, min.z, max.z));
	}

	/// <summary>
	/// Coroutine that waits delay seconds (at least one frame) and then calls action once.
	/// </summary>
	public static IEnumerator DelayedLambda0Arg(float delay, Action action)
	{
		yield return new WaitForSeconds(delay);
		if (action != null)
		{
			action();
		}
	}

	/// <summary>
	/// Local position zero, no local rotation, local scale one. Also callable as
	/// transform.ResetLocalTransformation().
	/// </summary>
	public static void ResetLocalTransformation(this Transform t)
	{
		if (t == null)
		{
			return;
		}
		t.localPosition = Vector3.zero;
		t.localRotation = Quaternion.identity;
		t.localScale = Vector3.one;
	}

	/// <summary>
	/// Debug.Log with an optional rich-text colour, e.g. Log("x", "red") logs
	/// "&lt;color=red&gt;x&lt;/color&gt;".
	/// </summary>
	public static void Log(string msg, string color = null)
	{
		if (string.IsNullOrEmpty(color))
		{
			Debug.Log(msg);
		}
		else
		{
			Debug.Log("<color=" + color + ">" + msg + "</color>");
		}
	}
}
