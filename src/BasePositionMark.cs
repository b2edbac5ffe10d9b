/*
 * Scene markers register themselves at Start into one of two static lists, one for guild scenes
 * and one for all others, and the static methods place unit objects onto free markers. AddUnit
 * chooses a marker, calls Setup to record the unit and give it an idle clip, then moves the unit
 * to the marker's pose and parents it under the marker's parent. A marker is free while its
 * UnitObj is null. RemoveUnit frees a slot without destroying the unit, Clear destroys the units
 * of one list, and Reset empties both lists. Any marker's Awake must run before the static methods
 * touch the lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BasePositionMark : MonoBehaviour
{
	private void Awake()
	{
		// Both lists are rebuilt together if either one is null, so the first marker to wake
		// creates them.
		if (BasePositionMark.Markers == null || BasePositionMark.GuildMarkers == null)
		{
			BasePositionMark.Markers = new List<BasePositionMark>();
			BasePositionMark.GuildMarkers = new List<BasePositionMark>();
		}
		MeshRenderer component = base.GetComponent<MeshRenderer>();
		if (component != null)
		{
			// Hides the marker's own mesh, so only the placed unit is seen.
			component.enabled = false;
		}
	}

	/// <summary>
	/// Only drops registrations; units stay alive, and markers register again only in their Start.
	/// </summary>
	public static void Reset()
	{
		BasePositionMark.Markers.Clear();
		BasePositionMark.GuildMarkers.Clear();
	}

	/// <summary>
	/// Returns false when no free marker exists in the chosen list.
	/// </summary>
	public static bool AddUnit(GameObject unit, bool isGuildUnit = false)
	{
		BasePositionMark basePositionMark = null;
		List<BasePositionMark> list = new List<BasePositionMark>();
		if (isGuildUnit)
		{
			foreach (BasePositionMark basePositionMark2 in BasePositionMark.GuildMarkers)
			{
				if (basePositionMark2.UnitObj == null)
				{
					list.Add(basePositionMark2);
				}
			}
			if (list.Count == 0)
			{
				return false;
			}
			basePositionMark = list[UnityEngine.Random.Range(0, list.Count)];
		}
		else
		{
			// A spot from LobbyUnitPlacer is used without checking its UnitObj; the random free
			// regular marker is only a fallback when it returns null.
			basePositionMark = LobbyUnitPlacer.GetNextSpot();
			if (basePositionMark == null)
			{
				foreach (BasePositionMark basePositionMark3 in BasePositionMark.Markers)
				{
					if (basePositionMark3.UnitObj == null)
					{
						list.Add(basePositionMark3);
					}
				}
				if (list.Count == 0)
				{
					return false;
				}
				basePositionMark = list[UnityEngine.Random.Range(0, list.Count)];
			}
		}
		if (basePositionMark == null)
		{
			return false;
		}
		basePositionMark.Setup(unit);
		unit.transform.position = basePositionMark.transform.position;
		unit.transform.rotation = basePositionMark.transform.rotation;
		Vector3 localScale = unit.transform.localScale;
		unit.transform.localScale = localScale;
		unit.transform.parent = basePositionMark.gameObject.transform.parent;
		Animation anim = unit.animation;
		// After 0.05 s the "Idle" state gets a random normalized time between 0 and 0.8. This
		// relies on Setup having added the "Idle" clip first.
		CoroutineHub.GetInstance().StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.05f, delegate
		{
			float normalizedTime = UnityEngine.Random.Range(0f, 0.8f);
			AnimationState animationState = anim["Idle"];
			animationState.normalizedTime = normalizedTime;
		}));
		return true;
	}

	/// <summary>
	/// Clears at most the first matching marker in each list and leaves the unit object alive.
	/// </summary>
	public static void RemoveUnit(GameObject unit)
	{
		foreach (BasePositionMark basePositionMark in BasePositionMark.Markers)
		{
			if (basePositionMark.UnitObj == unit)
			{
				basePositionMark.UnitObj = null;
				break;
			}
		}
		foreach (BasePositionMark basePositionMark2 in BasePositionMark.GuildMarkers)
		{
			if (basePositionMark2.UnitObj == unit)
			{
				basePositionMark2.UnitObj = null;
				break;
			}
		}
	}

	/// <summary>
	/// Destroys and unlinks the units of only one list, chosen by isGuild.
	/// </summary>
	public static void Clear(bool isGuild = false)
	{
		if (!isGuild)
		{
			foreach (BasePositionMark basePositionMark in BasePositionMark.Markers)
			{
				if (basePositionMark.UnitObj != null)
				{
					UnityEngine.Object.Destroy(basePositionMark.UnitObj);
					basePositionMark.UnitObj = null;
				}
			}
		}
		else
		{
			foreach (BasePositionMark basePositionMark2 in BasePositionMark.GuildMarkers)
			{
				if (basePositionMark2.UnitObj != null)
				{
					UnityEngine.Object.Destroy(basePositionMark2.UnitObj);
					basePositionMark2.UnitObj = null;
				}
			}
		}
	}

	private void Start()
	{
		// Registration happens in Start, after Awake has created the lists.
		if (this.IsGuildSceneMaker)
		{
			BasePositionMark.GuildMarkers.Add(this);
		}
		else
		{
			BasePositionMark.Markers.Add(this);
		}
	}

	private void Update()
	{
	}

	/// <summary>
	/// Looks up the clip path for animName in the unit's class config, using the FakeUnit's UnitID.
	/// An unknown unit or class logs an error and returns before any clip is added, but UnitObj is
	/// already set. idleAnim stays between calls, so a later failed lookup keeps the earlier clip.
	/// IdleAnimation is used only while idleAnim is null.
	/// </summary>
	public void Setup(GameObject u)
	{
		this.UnitObj = u;
		FakeUnit component = this.UnitObj.GetComponent<FakeUnit>();
		if (component != null && !string.IsNullOrEmpty(this.animName))
		{
			UnitDataObject unitData = ClientData.GetUnitData(component.UnitID);
			if (unitData == null)
			{
				Debug.LogError("Invalid unit ID:" + component.UnitID.ToString());
				return;
			}
			ClientData.ClassConfig classConfig = ClientData.instance.GetClassConfig(unitData._class);
			if (classConfig == null)
			{
				Debug.LogError("Invalid unit ID:" + component.UnitID.ToString());
				return;
			}
			string clipPath = string.Empty;
			if (classConfig.animation != null && classConfig.animation.TryGetValue(this.animName, out clipPath))
			{
				this.idleAnim = AssetManager.GetInstance().LoadAnimClip(clipPath);
			}
		}
		if (this.idleAnim == null)
		{
			this.idleAnim = this.IdleAnimation;
		}
		Animation component2 = u.GetComponent<Animation>();
		component2.AddClip(this.idleAnim, "Idle");
		component2.Play("Idle");
		// Weapon slots on the placed unit are switched off.
		WeaponSlot[] componentsInChildren = u.GetComponentsInChildren<WeaponSlot>();
		foreach (WeaponSlot weaponSlot in componentsInChildren)
		{
			weaponSlot.gameObject.SetActive(false);
		}
	}

	internal static List<BasePositionMark> Markers;

	private static List<BasePositionMark> GuildMarkers;

	public GameObject UnitObj;

	public bool IsGuildSceneMaker;

	public AnimationClip IdleAnimation;

	public string animName = string.Empty;

	private AnimationClip idleAnim;
}
