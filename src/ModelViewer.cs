/*
 * Shows one unit or weapon model under the Maker object, rendered by this component's own camera.
 * Setup destroys the old model, loads and instantiates the new asset, and adds FakeUnit to it. For
 * units it also applies avatar or character generation and an idle animation. unitID and weaponID
 * record what is shown, with -1 marking the inactive kind. Update keeps the "Idle2" clip looping
 * in unit mode, and SetupCamera fits the camera viewport to a UI widget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ModelViewer : MonoBehaviour
{
	public Camera camera;

	public int unitID = -999;

	public int weaponID = -999;

	public GameObject Maker;

	public GameObject charModel;

	private Rect viewportRect;

	private bool bUnitMode = true;

	private int unitClass = -1;

	private bool showWeapon = true;

	public void Setup(int uid, bool bUnit = true, bool showWeapon = true)
	{
		bUnitMode = bUnit;
		if (this.showWeapon != showWeapon)
		{
			this.showWeapon = showWeapon;
		}
		if (bUnit)
		{
			if (uid < 0)
			{
				return;
			}
			// When the same unit is requested again, the existing model is kept and only its
			// animation and weapon setup are re-applied. This picks up a changed showWeapon.
			if (unitID == uid && charModel != null)
			{
				Refresh();
				return;
			}
		}
		else if (weaponID == uid || uid < 0)
		{
			return;
		}
		if (charModel != null)
		{
			UnityEngine.Object.Destroy(charModel);
		}
		if (Maker.transform.childCount != 0)
		{
			foreach (Transform item in Maker.transform)
			{
				// Deactivated first because Destroy takes effect only at the end of the frame, so
				// this hides the child at once.
				item.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(item.gameObject);
			}
		}
		if (bUnit)
		{
			unitID = uid;
			weaponID = -1;
		}
		else
		{
			weaponID = uid;
			unitID = -1;
		}
		string text = string.Empty;
		UnitDataObject unitData = null;
		ClientData.ClassConfig classConfig = null;
		unitClass = -1;
		bool isMainUnit = false;
		if (bUnit)
		{
			unitData = ClientData.GetUnitData(uid);
			classConfig = ((unitData != null) ? ClientData.instance.GetClassConfig(unitData._class) : null);
			isMainUnit = UnitDataObject.IsMyMainUnit(uid);
			// By this point the old model is already destroyed and unitID updated, so a missing
			// unit or class config leaves the viewer empty.
			if (unitData == null || classConfig == null)
			{
				Debug.LogWarning(string.Empty);
				return;
			}
			text = unitData.GetModelPath();
			unitClass = unitData._class;
		}
		else
		{
			text = ClientData.instance.weaponDesignTable.GetModelViewName(weaponID);
		}
		UnityEngine.Object @object = AssetManager.GetInstance().LoadAsset(text);
		if (@object == null)
		{
			return;
		}
		GameObject gameObject = UnityEngine.Object.Instantiate(@object) as GameObject;
		gameObject.transform.parent = Maker.transform;
		MiscUtilities.ResetLocalTransformation(gameObject.transform);
		FakeUnit fakeUnit = gameObject.AddComponent<FakeUnit>();
		DebugUI.SendMsg("[ModelViewer] SetupModel (" + uid + ")");
		if (bUnit)
		{
			// The player's own main unit skips AvatarConfig. Its look comes instead from a
			// CharactorGen built from the local AvatarData, applied after the animations.
			if (!isMainUnit)
			{
				AvatarConfig component = gameObject.GetComponent<AvatarConfig>();
				if (component != null)
				{
					component.Refresh();
					component.SetGlobalLighting(1f);
				}
			}
			RefreshUnitAnimAndWeapon(gameObject, unitClass);
			if (isMainUnit)
			{
				CharactorGen charactorGen = new CharactorGen();
				charactorGen.Setup(ClientData.instance.AvatarData);
				CharactorGen.MyUnitRefresh(gameObject, charactorGen);
			}
		}
		charModel = gameObject;
	}

	public void Refresh()
	{
		if (unitID != -1)
		{
			RefreshUnitAnimAndWeapon(charModel, unitClass);
		}
	}

	public void RefreshUnitAnimAndWeapon(GameObject unitModel, int classID)
	{
		if (unitID == -1)
		{
			return;
		}
		if (unitModel == null)
		{
			Debug.LogError("Missing unit model!");
			return;
		}
		Animation component = unitModel.GetComponent<Animation>();
		foreach (Transform item in unitModel.transform)
		{
			Horse component2 = item.GetComponent<Horse>();
			if (component2 != null)
			{
				component2.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(component2.gameObject);
			}
		}
		// Horse children are removed before the class animation config is applied.
		Dictionary<string, string> dictionary = ModelRoot.LoadClassAnimConfig(unitModel, classID, unitID, showWeapon);
		string value = string.Empty;
		if (dictionary == null || !dictionary.TryGetValue("ViewerIdle", out value))
		{
			value = "Unit/Animation/DemoIdle";
		}
		// The rider idle clip is replaced with the default demo idle, in line with the removed
		// Horse children.
		if (value.Equals("Unit/Animation/Rider/Idle"))
		{
			value = "Unit/Animation/DemoIdle";
		}
		AnimationClip animationClip = AssetManager.GetInstance().LoadAnimClip(value);
		component.clip = animationClip;
		component.playAutomatically = false;
		// The clip is stored both as the default clip and under "Idle2", which Update plays.
		// playAutomatically is off, so playback starts only from Update.
		component.AddClip(animationClip, "Idle2");
	}

	public void SetupCamera(Camera uiCam, UIWidget frame)
	{
		if (!(uiCam == null) && !(frame == null))
		{
			camera.aspect = frame.aspectRatio;
			Vector3[] worldCorners = frame.worldCorners;
			Vector3 vector = uiCam.WorldToViewportPoint(worldCorners[0]);
			Vector3 vector2 = uiCam.WorldToViewportPoint(worldCorners[2]);
			// NGUI worldCorners[0] is bottom-left and [2] is top-right. Example: if they map to
			// (0.25,0.2) and (0.75,0.8), the rect is x=0.25, y=0.2, w=0.5, h=0.6.
			viewportRect.Set(vector.x, vector.y, Mathf.Abs(vector2.x - vector.x), Mathf.Abs(vector2.y - vector.y));
			camera.rect = viewportRect;
		}
	}

	private void OnEnable()
	{
	}

	private void Update()
	{
		if (bUnitMode && charModel != null && !charModel.animation.IsPlaying("Idle2"))
		{
			charModel.animation.Play("Idle2");
		}
	}

	public void SetVisibility(bool b)
	{
		base.gameObject.SetActive(b);
		// The camera stays off for 0.1 s after the object is shown. The coroutine runs on
		// CoroutineHub, so it is not tied to this object. It turns the camera on only if the
		// object is still active by then.
		camera.enabled = false;
		if (b)
		{
			CoroutineHub.GetInstance().StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.1f, delegate
			{
				camera.enabled = base.gameObject.activeSelf;
			}));
		}
	}

	public void DestroyModel()
	{
		if (charModel != null)
		{
			UnityEngine.Object.Destroy(charModel);
		}
		if (Maker.transform.childCount != 0)
		{
			foreach (Transform item in Maker.transform)
			{
				item.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(item.gameObject);
			}
		}
		// Resets the recorded ids after the model and the Maker children are destroyed.
		unitID = 0;
		weaponID = -999;
	}
}
