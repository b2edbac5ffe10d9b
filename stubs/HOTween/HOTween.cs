// Stand-in for HOTween (Holoville.HOTween): starts tweens and advances them once a frame, by Time.deltaTime, from the engine's frame hook.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Holoville.HOTween
{
	public static class HOTween
	{
		static readonly List<Tween> s_tweens = new List<Tween>();

		static HOTween()
		{
			EngineHost.OnFrame += Update;
		}

		/// <summary>
		/// Tweens the target's named members (fields or properties) from their values when the tween
		/// begins (after the delay) to the values in p_parms, over p_duration seconds of frames.
		/// </summary>
		public static void To(object p_target, float p_duration, TweenParms p_parms)
		{
			if (p_target == null || p_parms == null) return;
			s_tweens.Add(new Tween(p_target, p_duration, p_parms));
		}

		/// <summary>Stops the target's tweens where they are; returns how many were stopped.</summary>
		public static int Kill(object p_target)
		{
			return s_tweens.RemoveAll(t => t.target == p_target);
		}

		/// <summary>True while a tween of the target runs or waits out its delay.</summary>
		public static bool IsTweening(object p_target)
		{
			return s_tweens.Exists(t => t.target == p_target);
		}

		static void Update()
		{
			float dt = Time.deltaTime;
			// A tween that fails is dropped; the others still run, and the first failure is rethrown
			// afterwards for the engine to report.
			Exception failure = null;
			foreach (Tween tween in s_tweens.ToArray())
			{
				bool done;
				try
				{
					done = tween.Step(dt);
				}
				catch (Exception e)
				{
					if (failure == null) failure = e;
					done = true;
				}
				if (done) s_tweens.Remove(tween);
			}
			if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
		}
	}
}
