using UnityEngine;
using System.Collections;

/// <summary>
/// Page "/equipweaponpage/": puts a weapon from the inventory on a unit. The unit detail page
/// opens it with the unit chosen, the weapon detail page with the weapon chosen; Equip sends the
/// pair through WeaponSystem (the weapon goes to the unit's next free slot and becomes its
/// selected weapon), then the page goes back.
/// </summary>
public class EquipWeaponPage : UIFramePage
{
	private int selectUnitID = -1;
	private string selectWeaponUID = null;
	private string goBackURL = null;

	public void SetSelectUnit(int unitID)
	{
		selectUnitID = unitID;
	}

	public void SetSelectWeapon(string uuid)
	{
		selectWeaponUID = uuid;
	}

	public void SetGoBackUnitDetailURL(string url)
	{
		goBackURL = url;
	}

	public void Equip()
	{
		if (selectUnitID < 0 || string.IsNullOrEmpty(selectWeaponUID))
		{
			return;
		}
		StartCoroutine(EquipWeapon());
	}

	private IEnumerator EquipWeapon()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		WeaponResponseObject wro = new WeaponResponseObject();
		// The slot index past the end is clamped by the request to the next free slot.
		IEnumerator call = ClientData.instance.weaponSystem.EquipWeaponRequest(wro, selectWeaponUID, selectUnitID, int.MaxValue);
		while (call.MoveNext())
		{
			yield return call.Current;
		}
		while (!wro.IsDone)
		{
			yield return null;
		}
		BaseLobbyMode.instance.CloseConnectingPage();
		if (wro.ErrorCode != WeaponErrorCode.Success)
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), wro.ToMessage, null);
			yield break;
		}
		selectWeaponUID = null;
		GoBack();
	}

	public void GoBack()
	{
		UIFrameManager.CloseURL(URL);
		if (!string.IsNullOrEmpty(goBackURL))
		{
			UIFrameManager.GoURL(goBackURL);
		}
	}
}
