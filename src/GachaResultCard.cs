/*
 * Shows one reward from a gacha draw. Callers set the public fields, and the card draws itself in
 * OnEnable by activating only the sub-card that matches type. Units show a limit counter, or a
 * gacha_inGift caption instead when isFull is set. Skills and items show their amount. Weapons
 * load by UUID or by id.
 */
using UnityEngine;


public class GachaResultCard : MonoBehaviour
{
	public UnitsCard unitObj;
	public UILimitCount limitCount;
	public UILabel msgLabel;
	public UISprite newSprite;

	public StuffsCard skillObj;
	public ItemCard itemObj;
	public WeaponsCard weaponObj;

	public int id;
	public ObjectType type;
	public int amount;

	[HideInInspector]
	public int limit;
	[HideInInspector]
	public bool isNew;
	[HideInInspector]
	public bool isFull;

	[HideInInspector]
	public string weaponUUID = string.Empty;

	// Use this for initialization
	void Start()
	{
	}

	// Update is called once per frame

	void Update()
	{
	}



	/// <summary>
	/// Reads only the public fields, so they must be set before the object is enabled.
	/// </summary>
	void OnEnable()
	{
		unitObj.gameObject.SetActive(type == ObjectType.Unit);
		skillObj.gameObject.SetActive(type == ObjectType.Skill);
		itemObj.gameObject.SetActive(type == ObjectType.Item);
		weaponObj.gameObject.SetActive(type == ObjectType.Weapon);

		if (type == ObjectType.Unit)
		{
			unitObj.Setup(id, UnitCardType.shortdata);

			limitCount.limit = limit;
			limitCount.Modify();

			if (isFull)
			{
				msgLabel.text = Caption.Get("gacha_inGift");
				msgLabel.gameObject.SetActive(true);
				limitCount.gameObject.SetActive(false);
			}
			else
			{
				msgLabel.gameObject.SetActive(false);
				limitCount.gameObject.SetActive(true);
			}

			newSprite.gameObject.SetActive(isNew);
		}
		else if (type == ObjectType.Skill || type == ObjectType.Item)
		{

			//skill & item 卡片只有取代原本型態而已
			if (type == ObjectType.Skill)
				skillObj.Setup(id, StuffCardType.OnlyIcon);
			else
				itemObj.Setup(id, StuffCardType.OnlyIcon);

			// For example amount 3 gives the GiftCap caption followed by " x3".
			msgLabel.text = Caption.Get("GiftCap") + " x" + amount.ToString();
			msgLabel.gameObject.SetActive(true);
		}
		else if (type == ObjectType.Weapon)
		{

			// A UUID takes precedence over the id; if the weapon card's setup returns false, the
			// whole result card is deactivated.
			if (!string.IsNullOrEmpty(weaponUUID))
				base.gameObject.SetActive(weaponObj.Setup(weaponUUID, WeaponCardType.OnlyIcon));
			else
				base.gameObject.SetActive(weaponObj.SetUpById(id, WeaponCardType.NoTypeLabel));
			msgLabel.text = string.Empty;
		}
	}
}
