// Stand-in for HOTween (Holoville.HOTween): the ease curves, mapping linear time 0..1 to eased progress.
using System;

namespace Holoville.HOTween
{
	internal static class Ease
	{
		/// <summary>Eased progress at time t (0 to 1); 0 at 0 and 1 at 1, overshooting for Back and Elastic.</summary>
		public static float Evaluate(EaseType type, float t)
		{
			if (type == EaseType.Linear) return t;
			int family = ((int)type - 1) / 3;
			int form = ((int)type - 1) % 3;
			Func<float, float> easeIn = EaseIn(family);
			switch (form)
			{
				case 0:
					return easeIn(t);
				case 1:
					return 1f - easeIn(1f - t);
				default:
					return t < 0.5f ? easeIn(t * 2f) * 0.5f : 1f - easeIn((1f - t) * 2f) * 0.5f;
			}
		}

		/// <summary>The ease-in curve of a family, in EaseType's order (Sine, Quad, ... Bounce, Strong).</summary>
		static Func<float, float> EaseIn(int family)
		{
			switch (family)
			{
				case 0: return t => 1f - (float)Math.Cos(t * Math.PI / 2);
				case 1: return t => t * t;
				case 2: return t => t * t * t;
				case 3: return t => t * t * t * t;
				case 4: return t => t * t * t * t * t;
				case 5: return t => t <= 0f ? 0f : (float)Math.Pow(2, 10 * (t - 1));
				case 6: return t => 1f - (float)Math.Sqrt(1f - t * t);
				case 7:
					return t =>
					{
						if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
						const float p = 0.3f;
						return -(float)(Math.Pow(2, 10 * (t - 1)) * Math.Sin((t - 1 - p / 4) * (2 * Math.PI) / p));
					};
				case 8:
					return t =>
					{
						const float s = 1.70158f;
						return t * t * ((s + 1) * t - s);
					};
				case 9: return t => 1f - BounceOut(1f - t);
				default: return t => t * t * t * t;
			}
		}

		static float BounceOut(float t)
		{
			if (t < 1f / 2.75f) return 7.5625f * t * t;
			if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
			if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
			t -= 2.625f / 2.75f;
			return 7.5625f * t * t + 0.984375f;
		}
	}
}
