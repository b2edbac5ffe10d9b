// Stand-in for the Unity engine (UnityEngine): MonoBehaviour, the base of the game's scripts; coroutines and Invoke.
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		// Lifecycle state kept by the player loop (Lifecycle, EngineHost).
		internal bool m_awoken;
		internal bool m_started;
		internal bool m_onEnableCalled;

		public static void print(object message) { Debug.Log(message); }

		public Coroutine StartCoroutine(IEnumerator routine) { return Coroutines.Start(this, routine, null); }

		public Coroutine StartCoroutine(string methodName)
		{
			IEnumerator routine = Lifecycle.InvokeMethod(this, methodName, null) as IEnumerator;
			if (routine == null) return null;
			return Coroutines.Start(this, routine, methodName);
		}

		public Coroutine StartCoroutine(string methodName, object value)
		{
			IEnumerator routine = Lifecycle.InvokeMethod(this, methodName, new object[] { value }) as IEnumerator;
			if (routine == null) return null;
			return Coroutines.Start(this, routine, methodName);
		}

		public void StopCoroutine(string methodName) { Coroutines.StopByName(this, methodName); }

		public void StopCoroutine(IEnumerator routine) { Coroutines.StopByRoutine(this, routine); }

		public void StopAllCoroutines() { Coroutines.StopAll(this); }

		public void Invoke(string methodName, float time) { Coroutines.ScheduleInvoke(this, methodName, time); }
	}
}
