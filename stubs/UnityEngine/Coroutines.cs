// Stand-in for the Unity engine (UnityEngine): the coroutine and Invoke scheduler the player loop (EngineHost.Step) runs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Keeps the running coroutines and pending Invoke calls in lists the player loop drives: Start
	/// runs a routine up to its first wait, a yielded IEnumerator is stacked and stepped in place,
	/// and Run resumes each coroutine whose wait is met in the given phase. A coroutine whose
	/// object is destroyed or inactive is only marked done, and done ones leave the list after each
	/// pass.
	/// </summary>
	internal static class Coroutines
	{
		internal enum Phase { Fixed, Normal, EndOfFrame }

		sealed class PendingInvoke
		{
			public MonoBehaviour owner;
			public string method;
			public float time;
		}

		static List<Coroutine> s_running = new List<Coroutine>();
		static List<PendingInvoke> s_invokes = new List<PendingInvoke>();

		internal static void Reset()
		{
			s_running = new List<Coroutine>();
			s_invokes = new List<PendingInvoke>();
		}

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			if (routine == null) return null;
			if (owner.m_destroyed || owner.m_gameObject == null || !owner.m_gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine();
			c.m_owner = owner;
			c.m_routine = routine;
			c.m_methodName = methodName;
			c.m_stack.Push(routine);
			s_running.Add(c);
			Advance(c);
			return c;
		}

		// Runs the coroutine until it yields something to wait for, or ends.
		static void Advance(Coroutine c)
		{
			while (!c.m_done)
			{
				IEnumerator top = c.m_stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					EngineHost.ReportException(e);
					Finish(c);
					return;
				}
				if (c.m_done) return;
				if (!more)
				{
					c.m_stack.Pop();
					if (c.m_stack.Count == 0) { Finish(c); return; }
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator)
				{
					c.m_stack.Push((IEnumerator)y);
					continue;
				}
				c.m_waitFor = y;
				c.m_resumeFrame = Time.s_frameCount + 1;
				if (y is WaitForSeconds) c.m_resumeTime = Time.s_time + ((WaitForSeconds)y).m_seconds;
				return;
			}
		}

		// A coroutine that waits for this one goes on at once, as in Unity.
		static void Finish(Coroutine c)
		{
			c.m_done = true;
			foreach (Coroutine w in s_running.ToArray())
				if (!w.m_done && w.m_waitFor == (object)c) Advance(w);
		}

		static bool Ready(Coroutine c, Phase phase)
		{
			object y = c.m_waitFor;
			if (y is WaitForEndOfFrame) return phase == Phase.EndOfFrame;
			if (phase == Phase.EndOfFrame) return false;
			if (y is WaitForFixedUpdate) return phase == Phase.Fixed && Time.s_frameCount >= c.m_resumeFrame;
			if (phase == Phase.Fixed) return false;
			if (y is WaitForSeconds) return Time.s_time >= c.m_resumeTime - 1E-05f && Time.s_frameCount >= c.m_resumeFrame;
			if (y is Coroutine) return ((Coroutine)y).m_done;
			if (y is WWW) return ((WWW)y).isDone;
			if (y is AsyncOperation) return ((AsyncOperation)y).isDone;
			return Time.s_frameCount >= c.m_resumeFrame;
		}

		internal static void Run(Phase phase)
		{
			foreach (Coroutine c in s_running.ToArray())
			{
				if (c.m_done) continue;
				MonoBehaviour owner = c.m_owner;
				if (owner.m_destroyed || owner.m_gameObject == null || owner.m_gameObject.m_destroyed || !owner.m_gameObject.activeInHierarchy)
				{
					c.m_done = true;
					continue;
				}
				if (Ready(c, phase)) Advance(c);
			}
			s_running.RemoveAll(c => c.m_done);
		}

		internal static void StopByName(MonoBehaviour owner, string methodName)
		{
			foreach (Coroutine c in s_running)
				if (c.m_owner == (object)owner && c.m_methodName == methodName) c.m_done = true;
		}

		internal static void StopByRoutine(MonoBehaviour owner, IEnumerator routine)
		{
			foreach (Coroutine c in s_running)
				if (c.m_owner == (object)owner && c.m_routine == routine) c.m_done = true;
		}

		internal static void StopAll(MonoBehaviour owner)
		{
			foreach (Coroutine c in s_running)
				if (c.m_owner == (object)owner) c.m_done = true;
		}

		internal static void ScheduleInvoke(MonoBehaviour owner, string method, float time)
		{
			PendingInvoke p = new PendingInvoke();
			p.owner = owner;
			p.method = method;
			p.time = Time.s_time + time;
			s_invokes.Add(p);
		}

		internal static void RunInvokes()
		{
			foreach (PendingInvoke p in s_invokes.ToArray())
			{
				if (Time.s_time < p.time - 1E-05f) continue;
				s_invokes.Remove(p);
				if (p.owner.m_destroyed) continue;
				Lifecycle.InvokeMethod(p.owner, p.method, null);
			}
		}
	}
}
