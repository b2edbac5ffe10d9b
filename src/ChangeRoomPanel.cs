using UnityEngine;
using System;

public class ChangeRoomPanel : MonoBehaviour
{
	public UIInput RoomInput;
	public SNSPanel parent;

	/// <summary>
	/// Empty or non-numeric text leaves the dialog open without changing room.
	/// </summary>
	public void OK()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");
		int room;
		if (!int.TryParse(RoomInput.value, out room))
			return;
		parent.ChangeRoom(room, string.Empty, null);
		gameObject.SetActive(false);
	}

	public void No()
	{
		SystemSFX.GetInstance().Play("SFX/System/cancel");
		gameObject.SetActive(false);
	}

	void Start()
	{

	}

	/// <summary>
	/// Raises the enable event.
	/// </summary>
	void OnEnable()
	{
		// Each time the dialog opens, the field is prefilled with the current room.
		RoomInput.value = ClientData.instance.UserData.room.ToString();
	}

	void Update()
	{
	
	}
}
