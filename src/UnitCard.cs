using UnityEngine;

/// <summary>
/// Selector card of one unit (UI/Prefab/ui2/CharCard): portrait, name and one property value,
/// the one the list is sorted by. REMOVE_CARD_ID is the card that takes a unit out of a slot.
/// lvOneStatus, shared by all cards, shows level-one values (the library).
/// </summary>
public class UnitCard : BaseCard
{
	public static int REMOVE_CARD_ID = -2;
	public static bool lvOneStatus = false;

	public int unitID = -1;
	public MyUnitSprite unitSprite;
	public UILabel NameLabel;
	public UILabel PropertyLabel;
	public GameObject RemoveMark;

	/// <summary>
	/// Only unit cards; other object types are ignored with a warning.
	/// </summary>
	public override void Setup(ObjectType type, int id)
	{
		if (type != ObjectType.Unit)
		{
			Debug.LogWarning("Misused");
			return;
		}
		unitID = id;
		bool isRemove = (unitID == REMOVE_CARD_ID);
		if (RemoveMark != null)
		{
			RemoveMark.SetActive(isRemove);
		}
		if (unitID < 0)
		{
			if (NameLabel != null)
			{
				NameLabel.text = string.Empty;
			}
			if (PropertyLabel != null)
			{
				PropertyLabel.text = string.Empty;
			}
			return;
		}
		if (unitSprite != null)
		{
			if (UnitDataObject.IsMyMainUnit(unitID))
			{
				unitSprite.Setup(ClientData.instance.AvatarData);
			}
			else
			{
				unitSprite.Setup(unitID, false);
			}
		}
		if (NameLabel != null)
		{
			UnitObject uo = ClientData.instance.UserData.GetUnitObjByID(unitID);
			NameLabel.text = uo != null ? uo.GetLocalName(ClientData.instance.AvatarData) : Caption.Get("unit_" + unitID.ToString());
		}
	}

	/// <summary>
	/// The portrait is reloaded only for real units whose texture has been unloaded.
	/// </summary>
	public void CheckReloadThumb()
	{
		if (unitID < 0 || unitSprite == null || unitSprite.texture.mainTexture != null)
		{
			return;
		}
		if (UnitDataObject.IsMyMainUnit(unitID))
		{
			unitSprite.Setup(ClientData.instance.AvatarData);
		}
		else
		{
			unitSprite.Setup(unitID, false);
		}
	}

	/// <summary>
	/// Shows the named property (a sorting key such as "HP") as caption and value. Cards with a
	/// negative id show nothing.
	/// </summary>
	public void SetShowProperty(string prop)
	{
		if (PropertyLabel == null)
		{
			return;
		}
		if (unitID < 0)
		{
			PropertyLabel.text = string.Empty;
			return;
		}
		UnitObject uo = lvOneStatus ? UnitsCard.GetLvOneUnitObject(unitID) : ClientData.instance.UserData.GetUnitObjByID(unitID);
		if (uo == null)
		{
			uo = UnitsCard.GetLvOneUnitObject(unitID);
		}
		PropertyLabel.text = Caption.Get(prop) + " " + uo.GetPropertyByStr(prop).ToString();
	}
}
