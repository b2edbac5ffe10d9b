using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Character voices. A voice clip lives in the unit's voice folder (UnitDataObject.GetCVPath(),
/// "Unit/CV/&lt;cv&gt;/") and is named after the event and line index, e.g.
/// "Unit/CV/12/beforeAttack_1". Clips load through AssetManager.LoadAsset. One voice plays at a
/// time. This build has no audio output: the volume and the last voice started are kept.
/// </summary>
public class CVManager {

	static CVManager instance;

	/// <summary>
	/// A PlayVoice within this many seconds of the previous voice is dropped, so lines do not
	/// talk over each other; PlayVoiceOvershadow always plays.
	/// </summary>
	const float VoiceGap = 1.5f;

	private List<Unit> cvUnits = new List<Unit>();

	private float volume = 1f;

	private float lastVoiceTime = float.MinValue;

	/// <summary>
	/// Path of the last voice started, or null.
	/// </summary>
	public string LastVoice { get; private set; }

	public static CVManager GetInstance()
	{
		if (instance == null)
		{
			instance = new CVManager();
		}
		return instance;
	}

	/// <summary>
	/// Adds a battle unit whose lines CVSpeak may voice. Units destroyed since (a previous battle's)
	/// are dropped from the list here.
	/// </summary>
	public void AddUnitToCVList(Unit u)
	{
		cvUnits.RemoveAll(x => x == null);
		if (u != null && !cvUnits.Contains(u))
		{
			cvUnits.Add(u);
		}
	}

	/// <summary>
	/// Voices a battle unit's line for the event. The shown text (line) does not pick the clip;
	/// beforeAttack picks one of its three lines at random, other events use line 0.
	/// </summary>
	public void CVSpeak(SceneController.SpeakEvent speakEvent, Unit u, string line = null)
	{
		if (u == null || !cvUnits.Contains(u))
		{
			return;
		}
		int index = 0;
		if (speakEvent == SceneController.SpeakEvent.beforeAttack)
		{
			index = Random.Range(0, 3);
		}
		PlayVoice(u.UnitID, speakEvent, index);
	}

	public void PlayVoice(int unitID, SceneController.SpeakEvent speakEvent, int index)
	{
		if (Time.realtimeSinceStartup - lastVoiceTime < VoiceGap)
		{
			return;
		}
		Speak(unitID, speakEvent, index);
	}

	/// <summary>
	/// Plays at once, cutting off any voice still playing.
	/// </summary>
	public void PlayVoiceOvershadow(int unitID, SceneController.SpeakEvent speakEvent, int index)
	{
		Speak(unitID, speakEvent, index);
	}

	public void SetVolume(float v)
	{
		volume = Mathf.Clamp01(v);
	}

	void Speak(int unitID, SceneController.SpeakEvent speakEvent, int index)
	{
		if (speakEvent == SceneController.SpeakEvent.none)
		{
			return;
		}
		UnitDataObject udo = ClientData.GetUnitData(unitID);
		if (udo == null)
		{
			return;
		}
		string folder = udo.GetCVPath();
		if (string.IsNullOrEmpty(folder))
		{
			return;
		}
		string path = folder + speakEvent.ToString() + "_" + index.ToString();
		AudioClip clip = AssetManager.GetInstance().LoadAsset(path, typeof(AudioClip)) as AudioClip;
		if (clip == null)
		{
			return;
		}
		LastVoice = path;
		lastVoiceTime = Time.realtimeSinceStartup;
	}
}
