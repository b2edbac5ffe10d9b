// Stand-in for the Unity engine (UnityEngine): Animation, AnimationState, Animator and their enums; clips are kept by name, playing is only recorded.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Animation : Behaviour
	{
		readonly Dictionary<string, AnimationState> m_states = new Dictionary<string, AnimationState>();
		string m_playing;

		public AnimationClip clip;
		public bool playAutomatically = true;
		public WrapMode wrapMode;
		public AnimationCullingType cullingType;

		public void AddClip(AnimationClip clip, string newName)
		{
			m_states[newName] = new AnimationState(clip, newName);
		}

		public AnimationClip GetClip(string name)
		{
			AnimationState s;
			return m_states.TryGetValue(name, out s) ? s.m_clip : null;
		}

		public AnimationState this[string name]
		{
			get
			{
				AnimationState s;
				return m_states.TryGetValue(name, out s) ? s : null;
			}
		}

		public bool Play(string animation) { return Play(animation, PlayMode.StopSameLayer); }

		public bool Play(string animation, PlayMode mode)
		{
			if (!m_states.ContainsKey(animation)) return false;
			m_playing = animation;
			return true;
		}

		/// <summary>
		/// fadeLength is ignored and the clip switches at once, where Unity blends over that time.
		/// </summary>
		public void CrossFade(string animation, float fadeLength) { Play(animation); }

		/// <summary>
		/// Stays true until another clip is played, since no clip ever ends here; in Unity a clip
		/// stops playing at its end.
		/// </summary>
		public bool IsPlaying(string name) { return m_playing == name; }
	}

	public sealed class AnimationState
	{
		internal readonly AnimationClip m_clip;

		internal AnimationState(AnimationClip clip, string name) { m_clip = clip; this.name = name; }

		public string name { get; private set; }
		public float normalizedTime { get; set; }
		public float speed { get; set; } = 1f;
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

		public void SetBool(string name, bool value) { m_bools[name] = value; }
	}

	public enum WrapMode
	{
		Default = 0,
		Once = 1,
		Loop = 2,
		PingPong = 4,
		ClampForever = 8
	}

	public enum PlayMode
	{
		StopSameLayer = 0,
		StopAll = 4
	}

	public enum AnimationCullingType
	{
		AlwaysAnimate = 0,
		BasedOnRenderers = 1
	}
}
