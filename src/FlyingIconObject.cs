/*
 * Makes an icon button that follows a world object on screen. Awake records shared parent objects
 * in static fields, and Start sets the label and sprite from ID. Each frame, Update moves the icon
 * over Owner and pulses its scale. A click passes ID to the lobby.
 */
using System;
using Holoville.HOTween;
using UnityEngine;

public class FlyingIconObject : MonoBehaviour
{
	public GameObject Owner;
	public string ID;
	public static GameObject ParentLayer;
	public static GameObject guildSetParent;
	public static GameObject homeSetParent;
	public static FlyingIconObject instance;
	private Camera _Camera;
	private Camera _UICamera;

	public FlyingIconObject()
	{
	}

	void Awake()
	{
		if (instance == null)
		{
			instance = this;
		}

		// Without a parent, the icon logs an error and disables itself. Otherwise its grandparent
		// becomes ParentLayer once, and a parent named "Guild" or "Home" is kept in the matching
		// static field; only the first one found is kept.
		Transform parentTransform = this.transform.parent;
		if (parentTransform == null)
		{
			Debug.LogError("!!!!!!!!!!!");
			base.gameObject.SetActive(false);
		}
		else
		{
			if (ParentLayer == null)
			{
				ParentLayer = parentTransform.parent.gameObject;
			}

			if (guildSetParent == null)
			{
				if (parentTransform.name.Equals("Guild"))
				{
					guildSetParent = parentTransform.gameObject;
				}
			}

			if (homeSetParent == null)
			{
				if (parentTransform.name.Equals("Home"))
				{
					homeSetParent = parentTransform.gameObject;
				}
			}
		}
	}

	void Start()
	{
		// An empty ID leaves the label and sprite as they were set up in the scene.
		if (this.ID == string.Empty)
		{
			return;
		}

		GameObject obj = base.gameObject;
		UISprite sprite = obj.GetComponentInChildren<UISprite>();
		UILabel text = obj.GetComponentInChildren<UILabel>();
		text.text = LanguageLoader.GetInstance().GetCaption(this.ID);
		UIButton button = obj.GetComponent<UIButton>();

		sprite.spriteName = this.ID;
		button.normalSprite = this.ID;

		// These IDs all reuse the icon_shop sprite, while the label still uses the caption for the
		// ID.
		if (this.ID.Equals("icon_gift") || this.ID.Equals("icon_iap"))
		{
			sprite.spriteName = "icon_shop";
			button.normalSprite = "icon_shop";
		}
		if (this.ID.Equals("icon_buygems"))
		{
			sprite.spriteName = "icon_shop";
			button.normalSprite = "icon_shop";
		}
		if (this.ID.Equals("icon_gacha"))
		{
			sprite.spriteName = "icon_shop";
			button.normalSprite = "icon_shop";
		}
		if (this.ID.Equals("icon_chat"))
		{
			sprite.spriteName = "icon_shop";
			button.normalSprite = "icon_shop";
		}
		if (this.ID.Equals("icon_raid"))
		{
			sprite.spriteName = "icon_shop";
			button.normalSprite = "icon_shop";
		}
	}
	
	void Update()
	{
		if (this.Owner == null)
		{
			return;
		}

		if (_Camera == null)
		{
			_Camera = Camera.main;
		}
		if (_UICamera == null)
		{
			_UICamera = NGUITools.FindCameraForLayer(base.gameObject.layer);
		}

		// Projects Owner's world position to the screen with the main camera, then back into the
		// UI camera's world space, so the icon sits over the object.
		Vector3 pos = _Camera.WorldToScreenPoint(this.Owner.transform.position);
		pos.z = 0f;
		Vector3 worldPos = _UICamera.ScreenToWorldPoint(pos);
		base.transform.position = new Vector3(worldPos.x, worldPos.y, pos.z);
		
		// The scale pulses from 1 to 1.25 and back about every 1.57 s.
		float num = Mathf.Abs(Mathf.Sin(Time.time * 2f) * 0.25f);
		base.transform.localScale = new Vector3(1f + num, 1f + num, 1f + num);
	}

	public void OnButton()
	{
	}

	public void OnClick()
	{
		LobbyMode.instance.OnIconClick(ID);
	}
}
