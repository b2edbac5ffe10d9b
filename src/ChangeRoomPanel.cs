using UnityEngine;
using System;

public class ChangeRoomPanel : MonoBehaviour
{
	public UIInput RoomInput;
	public SNSPanel parent;

	/// <summary>
	/// Convert.ToInt32 throws on non-numeric text; empty text gives 0 and null gives 0.
	/// </summary>
	public void OK()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");
		parent.ChangeRoom(Convert.ToInt32(RoomInput.value), string.Empty, null);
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
