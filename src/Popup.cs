using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Speech bubble that follows a unit on screen: the speaker's name and a line, shown for a few
/// seconds on the scene's popup layer. Init binds the scene's world and UI cameras (the bubble
/// is placed where the owner appears through the world camera) and how many bubbles may be up
/// at once; Show makes one from the UI/Prefab/Popup prefab.
/// </summary>
public class Popup : MonoBehaviour {

	public UILabel NameLabel;

	public UILabel MsgLabel;

	/// <summary>
	/// The transform the bubble follows.
	/// </summary>
	[HideInInspector]
	public Transform NewOwner;

	/// <summary>
	/// Set before Show for a battle line: that bubble replaces the speaker's earlier one. Show
	/// clears it again.
	/// </summary>
	public static bool isBattleSpeaker = false;

	private static Camera worldCamera;

	private static Camera uiCamera;

	private static int maxPopups = 1;

	private static List<Popup> live = new List<Popup>();

	private const string PrefabPath = "UI/Prefab/Popup";

	private float liveTime;

	private float age;

	/// <summary>
	/// True while as many bubbles are up as Init allows; ambient talkers wait instead of showing.
	/// </summary>
	public static bool waitAndBlockPop
	{
		get
		{
			live.RemoveAll(p => p == null);
			return live.Count >= maxPopups;
		}
	}

	public static void Init(Camera world, Camera ui, int max)
	{
		ClearAll();
		worldCamera = world;
		uiCamera = ui;
		maxPopups = Mathf.Max(1, max);
	}

	/// <summary>
	/// Shows name and msg over owner for liveSeconds, as a child of layer. When the limit is
	/// reached the oldest bubble goes first.
	/// </summary>
	public static void Show(string name, string msg, Transform owner, Transform layer, float liveSeconds)
	{
		bool battleLine = isBattleSpeaker;
		isBattleSpeaker = false;

		live.RemoveAll(p => p == null);
		if (battleLine)
		{
			for (int i = live.Count - 1; i >= 0; i--)
			{
				if (live[i].NewOwner == owner)
				{
					live[i].Remove();
				}
			}
		}
		while (live.Count >= maxPopups && live.Count > 0)
		{
			live[0].Remove();
		}

		GameObject prefab = Resources.Load(PrefabPath) as GameObject;
		if (prefab == null)
		{
			Debug.LogWarning("Popup prefab not found: " + PrefabPath);
			return;
		}
		GameObject go = Instantiate(prefab) as GameObject;
		if (layer != null)
		{
			go.transform.parent = layer;
		}
		MiscUtilities.ResetLocalTransformation(go.transform);

		Popup popup = go.GetComponent<Popup>();
		if (popup == null)
		{
			popup = go.AddComponent<Popup>();
		}
		if (popup.NameLabel != null)
		{
			popup.NameLabel.text = name;
		}
		if (popup.MsgLabel != null)
		{
			popup.MsgLabel.text = msg;
		}
		popup.NewOwner = owner;
		popup.liveTime = liveSeconds;
		popup.age = 0f;
		go.SetActive(true);
		popup.Follow();
		live.Add(popup);
	}

	/// <summary>
	/// Removes every bubble that Show made.
	/// </summary>
	public static void ClearAll()
	{
		for (int i = live.Count - 1; i >= 0; i--)
		{
			if (live[i] != null)
			{
				live[i].Remove();
			}
		}
		live.Clear();
	}

	void LateUpdate()
	{
		age += Time.deltaTime;
		// A bubble whose speaker is gone, or whose time is up, is removed.
		if (age >= liveTime || NewOwner == null)
		{
			Remove();
			return;
		}
		Follow();
	}

	void Follow()
	{
		if (NewOwner == null || worldCamera == null || uiCamera == null)
		{
			return;
		}
		Vector3 screen = worldCamera.WorldToScreenPoint(NewOwner.position);
		screen.z = 0f;
		transform.position = uiCamera.ScreenToWorldPoint(screen);
	}

	void Remove()
	{
		live.Remove(this);
		Destroy(gameObject);
	}

	void OnDestroy()
	{
		live.Remove(this);
	}
}
