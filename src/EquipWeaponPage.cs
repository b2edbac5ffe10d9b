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

	// The other half of the pair: the units that can take the chosen weapon, or the weapons the
	// chosen unit can take, one card each under grid.
	public UIGrid grid;
	public GameObject unitCardPrefab;
	public GameObject weaponCardPrefab;

	/// <summary>
	/// "/equipweaponpage/fixedweapon/" (the weapon detail page) has the weapon chosen and lists
	/// the units; any other address (the unit detail page) has the unit chosen and lists the weapons.
	/// </summary>
	public override void OnOpen(string[] param)
	{
		bool fixedWeapon = param.Length > 2 && param[2] == "fixedweapon";
		if (fixedWeapon)
		{
			// The weapon detail page has closed itself and names no page to go back to.
			selectUnitID = -1;
			goBackURL = "/homepage/";
		}
		else
		{
			selectWeaponUID = null;
		}
		ShowList(fixedWeapon);
		base.OnOpen(param);
	}

	private void ShowList(bool fixedWeapon)
	{
		if (grid == null)
		{
			return;
		}
		for (int i = grid.transform.childCount - 1; i >= 0; i--)
		{
			Destroy(grid.transform.GetChild(i).gameObject);
		}
		WeaponSystem weapons = ClientData.instance.weaponSystem;
		if (fixedWeapon)
		{
			foreach (UnitObject unit in ClientData.instance.UserData.units)
			{
				if (!weapons.CheckUnitCanEquipWeapon(unit.id, selectWeaponUID)) continue;
				GameObject go = NGUITools.AddChild(grid.gameObject, unitCardPrefab);
				go.SetActive(true);
				go.GetComponent<UnitsCard>().Setup(unit.id, UnitCardType.onlyhead, false, false, string.Empty, null, unit);
			}
		}
		else
		{
			foreach (WeaponObject weapon in ClientData.instance.UserData.weapons)
			{
				if (!weapons.CheckUnitCanEquipWeapon(selectUnitID, weapon.uuid)) continue;
				GameObject go = NGUITools.AddChild(grid.gameObject, weaponCardPrefab);
				go.SetActive(true);
				go.GetComponent<WeaponsCard>().Setup(weapon.uuid, WeaponCardType.OnlyIcon);
			}
		}
		grid.Reposition();
	}

	/// <summary>A unit card of the list: the unit the chosen weapon goes to.</summary>
	public void SelectUnitCard(UnitsCard card)
	{
		selectUnitID = card.unitID;
	}

	/// <summary>A weapon card of the list: the weapon that goes to the chosen unit.</summary>
	public void SelectWeaponCard(WeaponsCard card)
	{
		foreach (WeaponsCard other in grid.GetComponentsInChildren<WeaponsCard>())
		{
			other.SelectCard(other == card);
		}
		selectWeaponUID = card.UID;
	}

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
