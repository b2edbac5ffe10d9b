/*
 * Shows a character portrait with an optional speech panel. Clicking the portrait plays a random
 * voice line, limited to once every 0.8 seconds. The player's main unit is drawn from avatar data:
 * the local avatar, or the cached avatar whose UID matches. Any other unit is drawn by its unit
 * id.
 */
using System;
using UnityEngine;

public class Portraits : MonoBehaviour
{
	private enum ActiveMode
	{
		TEAM,
		OTHER
	}

	public MyUnitSprite Face;

	public UILabel gossipText;

	public GameObject panel;

	private float lastTime;

	private UIEventListener eventListener;

	private ActiveMode currentMode = ActiveMode.OTHER;

	private void Start()
	{
		if (eventListener == null)
		{
			eventListener = base.gameObject.GetComponentInChildren<UIEventListener>();
			if (eventListener != null)
			{
				eventListener.onClick = OnEventClick;
			}
		}
	}

	private void Update()
	{
	}

	public void SetupPortraits(int unitID, string UID = "")
	{
		// Clears first, so a negative unitID leaves the portrait empty and the panel hidden.
		Clear();
		if (unitID < 0)
		{
			return;
		}
		if (UnitDataObject.IsMyMainUnit(unitID))
		{
			AvatarObject avatarData = ClientData.instance.AvatarData;
			if (UID != string.Empty)
			{
				// With a UID, the cached avatar with that UID is used. If none matches, the local
				// avatar stays.
				AvatarObject[] fetchAvatarCache = ClientData.instance.FetchAvatarCache;
				foreach (AvatarObject avatarObject in fetchAvatarCache)
				{
					if (avatarObject.UID == UID)
					{
						avatarData = avatarObject;
						break;
					}
				}
			}
			Face.Setup(avatarData);
		}
		else
		{
			Face.Setup(unitID, false);
		}
	}

	public void SetupCharacterGossip(string text)
	{
		panel.SetActive(true);
		gossipText.text = text;
	}

	private void Clear()
	{
		Face.Clear();
		panel.SetActive(false);
		gossipText.text = string.Empty;
	}

	private void OnEventClick(GameObject go)
	{
		if (Time.realtimeSinceStartup - lastTime > 0.8f)
		{
			lastTime = Time.realtimeSinceStartup;
			int num = UnityEngine.Random.Range(0, 4);
			int num2 = 0;
			SceneController.SpeakEvent SpeakType;
			if (num >= 0 && num <= 2)
			{
				SpeakType = SceneController.SpeakEvent.beforeAttack;
				num2 = num;
			}
			else
			{
				SpeakType = SceneController.SpeakEvent.stage;
				num2 = 0;
			}
			CVManager.GetInstance().PlayVoiceOvershadow(Face.ID, SpeakType, num2);
		}
	}
}
