using UnityEngine;
using System.Collections;

/// <summary>
/// Runs coroutines for objects that are not MonoBehaviours, or that may be deactivated or
/// destroyed before their coroutine ends. The hub lives on its own object that survives scene
/// loads, so a coroutine started here keeps running across LoadLevel.
/// </summary>
public class CoroutineHub : MonoBehaviour {

	static CoroutineHub instance;

	/// <summary>
	/// The hub is created on first use.
	/// </summary>
	public static CoroutineHub GetInstance()
	{
		if (instance == null)
		{
			GameObject go = new GameObject("CoroutineHub");
			DontDestroyOnLoad(go);
			instance = go.AddComponent<CoroutineHub>();
		}
		return instance;
	}

	void Awake()
	{
		// A second hub (for example one placed in a scene) leaves the first one in charge.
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
}
