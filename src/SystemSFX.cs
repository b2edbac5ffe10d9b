using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Plays the interface and battle sound effects. Named sounds ("SFX/System/ok") are loaded from
/// Resources once and kept. This build has no audio output: the effect volume and the name of
/// the last sound played are kept and can be read back.
/// </summary>
public class SystemSFX : MonoBehaviour {

	static SystemSFX instance;

	private Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

	private float volume = 1f;

	private int fadeToken = 0;

	/// <summary>
	/// Name (resource path or clip name) of the last sound played, or null.
	/// </summary>
	public string LastPlayed { get; private set; }

	public static SystemSFX GetInstance()
	{
		if (instance == null)
		{
			GameObject go = new GameObject("SystemSFX");
			DontDestroyOnLoad(go);
			instance = go.AddComponent<SystemSFX>();
		}
		return instance;
	}

	void Awake()
	{
		if (instance == null)
		{
			instance = this;
		}
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	/// <summary>
	/// Plays the sound at the resource path name after delay seconds (0 plays now).
	/// </summary>
	public void Play(string name, float delay = 0f)
	{
		if (string.IsNullOrEmpty(name))
		{
			return;
		}
		if (delay > 0f)
		{
			StartCoroutine(PlayDelayed(name, delay));
			return;
		}
		GetClip(name);
		LastPlayed = name;
	}

	public void Play(AudioClip clip)
	{
		if (clip == null)
		{
			return;
		}
		LastPlayed = clip.name;
	}

	/// <summary>
	/// Plays clip on the given source (a unit's own source, so the sound comes from the unit).
	/// </summary>
	public void Play(AudioSource source, AudioClip clip)
	{
		if (clip == null)
		{
			return;
		}
		LastPlayed = clip.name;
	}

	/// <summary>
	/// Sets the effect volume (0 to 1), moving to it over fadeTime seconds when fadeTime is above 0.
	/// </summary>
	public void setSFXVolume(float value, float fadeTime = 0f)
	{
		value = Mathf.Clamp01(value);
		fadeToken++;
		if (fadeTime <= 0f)
		{
			volume = value;
			return;
		}
		StartCoroutine(Fading(value, fadeTime, fadeToken));
	}

	public float getSFXVolume()
	{
		return volume;
	}

	IEnumerator PlayDelayed(string name, float delay)
	{
		yield return new WaitForSeconds(delay);
		Play(name, 0f);
	}

	IEnumerator Fading(float target, float fadeTime, int token)
	{
		float from = volume;
		float t = 0f;
		while (t < fadeTime)
		{
			// A later setSFXVolume call takes over.
			if (token != fadeToken)
			{
				yield break;
			}
			t += Time.deltaTime;
			volume = Mathf.Lerp(from, target, Mathf.Clamp01(t / fadeTime));
			yield return null;
		}
		if (token == fadeToken)
		{
			volume = target;
		}
	}

	AudioClip GetClip(string name)
	{
		AudioClip clip;
		if (!clips.TryGetValue(name, out clip) || clip == null)
		{
			clip = Resources.Load(name, typeof(AudioClip)) as AudioClip;
			clips[name] = clip;
		}
		return clip;
	}
}
