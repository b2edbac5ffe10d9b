// Stand-in for HOTween (Holoville.HOTween): the settings of one tween (members to tween, ease, delay, callbacks); every setter chains.
using System.Collections.Generic;
using Holoville.HOTween.Core;

namespace Holoville.HOTween
{
	public class TweenParms
	{
		internal sealed class PropData
		{
			public string name;
			public object endValue;
			public bool isRelative;
		}

		internal readonly List<PropData> props = new List<PropData>();
		internal EaseType easeType = EaseType.EaseOutQuad;
		internal float delay;
		internal TweenDelegate.TweenCallback onPlay;
		internal TweenDelegate.TweenCallback onUpdate;
		internal TweenDelegate.TweenCallback onComplete;

		/// <summary>The end value may be a plain value (float, int, Vector2, Vector3, Quaternion, Color) or a plug-in.</summary>
		public TweenParms Prop(string p_propName, object p_endVal)
		{
			return Prop(p_propName, p_endVal, false);
		}

		/// <summary>A relative end value is added to the member's value when the tween begins.</summary>
		public TweenParms Prop(string p_propName, object p_endVal, bool p_isRelative)
		{
			PropData data = new PropData();
			data.name = p_propName;
			data.endValue = p_endVal;
			data.isRelative = p_isRelative;
			props.Add(data);
			return this;
		}

		public TweenParms Ease(EaseType p_easeType)
		{
			easeType = p_easeType;
			return this;
		}

		public TweenParms Delay(float p_delay)
		{
			delay = p_delay;
			return this;
		}

		public TweenParms OnPlay(TweenDelegate.TweenCallback p_function)
		{
			onPlay = p_function;
			return this;
		}

		public TweenParms OnUpdate(TweenDelegate.TweenCallback p_function)
		{
			onUpdate = p_function;
			return this;
		}

		public TweenParms OnComplete(TweenDelegate.TweenCallback p_function)
		{
			onComplete = p_function;
			return this;
		}
	}
}
