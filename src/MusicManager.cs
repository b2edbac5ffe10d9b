using UnityEngine;
using System.Collections;

/// <summary>
/// Background music: one track at a time, cross-faded on change. Tracks are loaded through
/// AssetManager.LoadAsset (a BGM bundle, or Resources when bundles are off). This build has no
/// audio output: the track name (current), loop flag, volume and fade level are only kept.
/// </summary>
public static class MusicManager {

	/// <summary>
	/// Resource path of the track playing (or fading in), null when stopped.
	/// </summary>
	public static string current { get; private set; }

	private static AudioSource player;

	private static AudioClip clip;

	private static bool loop = true;

	private static float volume = 1f;

	/// <summary>
	/// 0 to 1; the fades move this, the settings slider moves volume.
	/// </summary>
	private static float fadeLevel = 0f;

	private static float volumeFrom = 1f;

	private static float volumeTo = 1f;

	private static float volumeFadeTime = 0f;

	private static float volumeFadeStart = 0f;

	private static int playToken = 0;

	/// <summary>
	/// The audio source the music plays on; created on first use on an object kept across scenes.
	/// </summary>
	public static AudioSource getMusicPlayer()
	{
		if (player == null)
		{
			GameObject go = new GameObject("MusicPlayer");
			Object.DontDestroyOnLoad(go);
			player = go.AddComponent<AudioSource>();
		}
		return player;
	}

	/// <summary>
	/// Fades the current track out over fadeOutTime, then starts name and fades it in over
	/// fadeInTime. Asking for the track already playing does nothing. Each play loops until
	/// setLoop(false).
	/// </summary>
	public static void play(string name, float fadeOutTime = 0f, float fadeInTime = 0f)
	{
		if (string.IsNullOrEmpty(name))
		{
			return;
		}
		if (name == current)
		{
			return;
		}
		getMusicPlayer();
		current = name;
		loop = true;
		playToken++;
		CoroutineHub.GetInstance().StartCoroutine(Switching(name, fadeOutTime, fadeInTime, playToken));
	}

	/// <summary>
	/// Fades the music out over fadeOutTime and stops it.
	/// </summary>
	public static void stop(float fadeOutTime)
	{
		current = null;
		playToken++;
		CoroutineHub.GetInstance().StartCoroutine(Switching(null, fadeOutTime, 0f, playToken));
	}

	public static void setLoop(bool b)
	{
		loop = b;
	}

	/// <summary>
	/// Sets the music volume (0 to 1) over fadeTime seconds; 0 sets it at once.
	/// </summary>
	public static void setVolume(float value, float fadeTime)
	{
		value = Mathf.Clamp01(value);
		if (fadeTime <= 0f)
		{
			volume = value;
			volumeFadeTime = 0f;
			return;
		}
		volumeFrom = volume;
		volumeTo = value;
		volumeFadeTime = fadeTime;
		volumeFadeStart = Time.realtimeSinceStartup;
		CoroutineHub.GetInstance().StartCoroutine(VolumeFading(volumeFadeStart));
	}

	static IEnumerator VolumeFading(float startedAt)
	{
		while (volumeFadeTime > 0f && volumeFadeStart == startedAt)
		{
			float k = Mathf.Clamp01((Time.realtimeSinceStartup - volumeFadeStart) / volumeFadeTime);
			volume = Mathf.Lerp(volumeFrom, volumeTo, k);
			if (k >= 1f)
			{
				volumeFadeTime = 0f;
				yield break;
			}
			yield return null;
		}
	}

	static IEnumerator Switching(string name, float fadeOutTime, float fadeInTime, int token)
	{
		// Fade the old track out, unless nothing is playing.
		if (clip != null && fadeLevel > 0f)
		{
			float from = fadeLevel;
			float t = 0f;
			while (t < fadeOutTime)
			{
				if (token != playToken)
				{
					yield break;
				}
				t += Time.deltaTime;
				fadeLevel = Mathf.Lerp(from, 0f, Mathf.Clamp01(t / fadeOutTime));
				yield return null;
			}
		}
		if (token != playToken)
		{
			yield break;
		}
		fadeLevel = 0f;
		clip = null;
		if (name == null)
		{
			yield break;
		}

		clip = AssetManager.GetInstance().LoadAsset(name, typeof(AudioClip)) as AudioClip;
		if (clip == null)
		{
			Debug.LogWarning("BGM not found: " + name);
		}

		float ti = 0f;
		while (ti < fadeInTime)
		{
			if (token != playToken)
			{
				yield break;
			}
			ti += Time.deltaTime;
			fadeLevel = Mathf.Clamp01(ti / fadeInTime);
			yield return null;
		}
		if (token == playToken)
		{
			fadeLevel = 1f;
		}
	}
}
