// Stand-in for the GHome sign-in SDK (com.snda.ghome.sdk) and its update SDK: answers arrive on the next frame, as the SDK's own answers arrive later than the call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GHomeSdk
{
	internal static class SdkDispatch
	{
		static readonly List<Action> s_pending = new List<Action>();

		static SdkDispatch()
		{
			EngineHost.OnFrame += Run;
		}

		public static void Post(Action answer)
		{
			s_pending.Add(answer);
		}

		static void Run()
		{
			if (s_pending.Count == 0) return;
			Action[] due = s_pending.ToArray();
			s_pending.Clear();
			// Every answer runs; the first failure is rethrown afterwards for the engine to report.
			Exception failure = null;
			foreach (Action answer in due)
			{
				try
				{
					answer();
				}
				catch (Exception e)
				{
					if (failure == null) failure = e;
				}
			}
			if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
		}
	}
}
