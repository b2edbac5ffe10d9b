// Stand-in for the Unity engine (UnityEngine): what a coroutine may yield (WaitForSeconds, WaitForEndOfFrame, Coroutine, AsyncOperation).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_seconds;
		public WaitForSeconds(float seconds) { m_seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour m_owner;
		internal IEnumerator m_routine;
		internal string m_methodName;
		internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
		internal object m_waitFor;
		internal float m_resumeTime;
		internal int m_resumeFrame;
		internal bool m_done;

		internal Coroutine() { }
	}

	public class AsyncOperation : YieldInstruction
	{
		internal bool m_done;

		public bool isDone { get { return m_done; } }
		/// <summary>
		/// Gives only 0 or 1 in this stub, unlike Unity, where progress passes through values in
		/// between while the operation runs.
		/// </summary>
		public float progress { get { return m_done ? 1f : 0f; } }
		public int priority { get; set; }
	}
}
