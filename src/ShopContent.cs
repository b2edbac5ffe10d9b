/*
 * Drives one shop entry's detail panel. It shows the item on the matching card prefab, shows the
 * price in a currency or in a traded item or skill, lets the player pick a quantity, and sends the
 * purchase to the server. SetupShopContent or SetupActivityShopContent loads the entry into shared
 * fields (itemID, itemType, itemPrice, priceType, priceID, itemCurrency), and bActivityShop
 * records which one ran so that later calls follow the same source. AmountUp and AmountDown change
 * the quantity, either directly or repeated by Update while a press is held. CommitPurchse
 * confirms the purchase and starts BuyItem or BuyActivityItem, which call the server, report the
 * result and rebuild the panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Holoville.HOTween;
using LitJson;

public class ShopContent : MonoBehaviour
{
	private SwitchContentPage Parent;
	/// <summary>
	/// Quantity the player has chosen. It is reset to 1 on every setup and after every purchase
	/// attempt, and it is never allowed below 1.
	/// </summary>
	private int purchaseCount;
	/// <summary>
	/// How many the player already owns, used by AmountUp's caps. It is the unit's limit (-1 if the
	/// unit is not owned), the skill or item count, the total weapon count, or 0 for packs, gems
	/// and gold.
	/// </summary>
	private int itemCount;
	[HideInInspector]
	public int MaxLimit = 6;
	/// <summary>
	/// Global cap on owned plus purchased amount, applied to every item type.
	/// </summary>
	public static int ItemNumLimit = 99999;
	private int itemPrice = 99999;
	/// <summary>
	/// -1 means the price is paid in itemCurrency, 0 means it is paid with the item priceID, and 1
	/// means it is paid with the skill priceID.
	/// </summary>
	private int priceType = -1;
	private int priceID = -1;
	private bool onHold;
	/// <summary>
	/// Seconds between auto-repeat steps while a button is held. It starts at modifiedRate_One and
	/// is raised as modifiedTimes grows.
	/// </summary>
	private float modifiedRate;
	private float modifiedRate_One = 0.08f;
	private float modifiedRate_Ten = 0.14f;
	private float modifiedRate_Hund = 0.25f;
	private float modifiedRate_Thou = 0.25f;
	/// <summary>
	/// Seconds a button must stay pressed before auto-repeat starts.
	/// </summary>
	private float startHoldRange = 0.35f;
	/// <summary>
	/// Auto-repeat steps taken during the current hold. More than 10, 20 or 30 switches to the
	/// larger step sizes.
	/// </summary>
	private int modifiedTimes;
	/// <summary>
	/// Signed step for the current hold: +1 or -1 at press, growing to ±10, ±100 or ±1000. 0 means
	/// no hold is active.
	/// </summary>
	private int modifiedRange;
	/// <summary>
	/// float.MaxValue marks "not pressed". Time.realtimeSinceStartup minus this value is hugely
	/// negative, so neither timing check in Update can pass.
	/// </summary>
	private float startPress = 3.4028235E+38f;
	private ClientData.ShopItem shopItem;
	private ClientData.ActivityStoreContent activityShopItem;
	private int itemID;
	private ShopItemType itemType;
	private GameCurrency itemCurrency;
	private GameObject ActivePrefab;

	public GameObject UnitCardPrefab;

	public GameObject SkillCardPrefab;

	public GameObject ItemCardPrefab;

	public GameObject UnitStat;

	public GameObject StuffStat;

	public GameObject WeaponPrefab;

	public UILabel TotalPriceLabel;

	public UISprite SaleSprite;

	public UILabel PurchaseLabel;

	public UISprite CurrencySprite;

	public UISprite tradeItemSprite;

	public UISprite tradeSkillSprite;

	public UILabel CurrencyLabel;

	//equippable
	public UIButton CheckEquippableBtn;
	internal string shopType = string.Empty;

	/* Pack UI Begin */

	public GameObject ItemCountObject;

	public GameObject UnitInfoObject;

	public GameObject SkillInfoObject;

	public GameObject ItemIconObject;

	public GameObject WeaponInfoObject;

	public GameObject ItemOwnObj;

	private bool hasBonus;

	public UILabel NumPossessedLabel;

	public GameObject purchaseButton;

	private bool bActivityShop;

	private int activityZoneID;

	private int activityStoreID;

	public PurchaseThingsPage purchaseThingsPage;

	//equippable
	private static UIAtlas defaultItemAtlas;
	private static UIAtlas defaultSkillAtlas;
	private string equippablePageURL = "/equippableunitspage/";

	/// <summary>
	/// Per-entry purchase limit for activity stores. -1 means AmountUp applies no activity limit.
	/// </summary>
	private int activityStoreLimit = -1;

	/// <summary>
	/// The default atlases are static and are filled only by the first instance to wake. They are
	/// read from the scene-assigned sprites before any setup call swaps in an external atlas, and
	/// they serve as the fallback whenever an external icon cannot be loaded.
	/// </summary>
	private void Awake()
	{
		if (Parent == null)
		{
			Parent = GetComponentInParent<SwitchContentPage>();
		}
		if (defaultItemAtlas == null)
		{
			defaultItemAtlas = tradeItemSprite.atlas;
		}
		if (defaultSkillAtlas == null)
		{
			defaultSkillAtlas = tradeSkillSprite.atlas;
		}
	}

	private void Start()
	{
	}

	/// <summary>
	/// Hold-to-repeat: once the press has lasted startHoldRange (0.35 s), onHold turns on, and a
	/// step fires every modifiedRate seconds. In the frame onHold turns on, the elapsed time
	/// already exceeds 0.08 s, so the first step fires at once.
	/// </summary>
	private void Update()
	{
		if (!onHold && Time.realtimeSinceStartup - startPress >= startHoldRange)
		{
			onHold = true;
		}
		if (onHold && Time.realtimeSinceStartup - startPress >= modifiedRate)
		{
			// Restarting the timer from now makes each step wait a full modifiedRate interval.
			startPress = Time.realtimeSinceStartup;
			modifiedTimes++;
			// Acceleration trace: steps 1-10 move by 1 every 0.08 s, steps 11-20 by 10 every 0.14
			// s, steps 21-30 by 100 every 0.25 s, and later steps by 1000 every 0.25 s.
			if (modifiedTimes > 30)
			{
				modifiedRate = modifiedRate_Thou;
			}
			else if (modifiedTimes > 20)
			{
				modifiedRate = modifiedRate_Hund;
			}
			else if (modifiedTimes > 10)
			{
				modifiedRate = modifiedRate_Ten;
			}
			if (modifiedRange > 0)
			{
				if (modifiedTimes > 30)
				{
					modifiedRange = 1000;
				}
				else if (modifiedTimes > 20)
				{
					modifiedRange = 100;
				}
				else if (modifiedTimes > 10)
				{
					modifiedRange = 10;
				}
				AmountUp();
				// Returning here means the same frame never runs both directions. The sign of
				// modifiedRange alone picks AmountUp or AmountDown.
				return;
			}
			if (modifiedRange < 0)
			{
				if (modifiedTimes > 30)
				{
					modifiedRange = -1000;
				}
				else if (modifiedTimes > 20)
				{
					modifiedRange = -100;
				}
				else if (modifiedTimes > 10)
				{
					modifiedRange = -10;
				}
				AmountDown();
			}
		}
	}

	public void SetupShopContent(ClientData.ShopItem sitem)
	{
		// Restores the non-pack layout in case this panel last showed an activity pack.
		UsePackUI(false);
		bActivityShop = false;
		// Hides every card prefab from the previous entry before one is picked again. On the first
		// call ActivePrefab is null, and the switch below sets it.
		if (ActivePrefab != null)
		{
			ActivePrefab.SetActive(false);
			UnitCardPrefab.SetActive(false);
			SkillCardPrefab.SetActive(false);
			ItemCardPrefab.SetActive(false);
			WeaponPrefab.SetActive(false);
		}
		shopItem = sitem;
		itemID = sitem.id;
		itemType = sitem.type;
		itemCurrency = sitem.currency;

		itemPrice = sitem.price;
		priceType = sitem.priceType;
		priceID = sitem.priceID;

		// Chooses which activity record scales the price, based on the shop kind.
		string dataType = string.Empty;
		if (string.Equals(shopType, "karma"))
		{
			dataType = "kpShopMul";
		}
		else if (string.Equals(shopType, "normal"))
		{
			dataType = "shopMul";
		}

		ClientData.ActivityDataObject activityMulObj = ClientData.instance.GetActivityDataObject(
			delegate(ClientData.ActivityDataObject data)
			{
				if (data.type != dataType)
					return false;
				return true;
			});
		if (activityMulObj != null)
		{
			// The record's value is a per-mille multiplier, computed with integer division.
			// Example: price 500 and value 800 give 500 * 800 / 1000 = 400. The result is then
			// raised to at least 1.
			itemPrice = itemPrice * activityMulObj.value / 1000;
		}
		if (itemPrice < 1)
			itemPrice = 1;

		// hasBonus makes RefreshPurchase show the original price struck through above the new one.
		hasBonus = activityMulObj != null && itemPrice != sitem.price;
		
		tradeItemSprite.gameObject.SetActive(false);
		tradeSkillSprite.gameObject.SetActive(false);
		// Each newly loaded entry starts at a quantity of 1.
		purchaseCount = 1;
		switch (itemType)
		{
			case ShopItemType.Unit:
				ActivePrefab = UnitCardPrefab;
				ActivePrefab.GetComponent<UnitsCard>().Setup(itemID, UnitCardType.fulldetail, true, false, string.Empty, null, null);
				UnitStat.SetActive(true);
				StuffStat.SetActive(false);
				UnitObject unitObj = ClientData.instance.UserData.units.Find(delegate(UnitObject UO)
				{
					return UO.id == itemID;
				});
				// Units are looked up in the player's roster, and -1 marks a unit the player does
				// not own.
				itemCount = ((unitObj == null) ? -1 : unitObj.limit);
				break;
			case ShopItemType.Skill:
				ActivePrefab = SkillCardPrefab;
				ActivePrefab.GetComponent<StuffsCard>().Setup(itemID, StuffCardType.ShortData, false);
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				itemCount = ClientData.instance.GetSkillNum(itemID);
				break;
			case ShopItemType.Item:
				ActivePrefab = ItemCardPrefab;
				ActivePrefab.GetComponent<ItemCard>().Setup(itemID, StuffCardType.ShortData);
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				itemCount = ClientData.instance.GetItemNum(itemID);
				break;
			case ShopItemType.Weapon:
				ActivePrefab = WeaponPrefab;
				ActivePrefab.GetComponent<WeaponsCard>().SetUpById(itemID, WeaponCardType.store);
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				// Weapons use the total weapon count, not a per-ID count, because AmountUp checks
				// it against the overall weapon limit.
				itemCount = ClientData.instance.weaponSystem.GetWeaponCount();
				break;
		}
		//equippable
		CheckEquippableBtn.gameObject.SetActive(itemType == ShopItemType.Skill || itemType == ShopItemType.Weapon);
		ActivePrefab.SetActive(true);
		if (priceType != -1)
		{
            string prefix, name, prefix2, name2;
			if (priceType == 0)
			{
				tradeItemSprite.gameObject.SetActive(true);
				tradeSkillSprite.gameObject.SetActive(false);
				CurrencySprite.gameObject.SetActive(false);
                // The icon map gives an external atlas path and sprite name for the traded item.
                // If that atlas fails to load, the code falls back to the default atlas and the
                // item's standard icon name.
                if (ClientData.extIconsMap.GetPathAndName(IconType.Item, priceID, out prefix, out name))
                {
                    tradeItemSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(prefix);
                    tradeItemSprite.spriteName = name;
                    if (tradeItemSprite.atlas == null)
                    {
                        tradeItemSprite.atlas = defaultItemAtlas;
                        tradeItemSprite.spriteName = ItemCard.GetItemIconName(priceID);
                    }
                }
                else
                {
                    // When the map has no entry, the default atlas and the item's own sprite
                    // name are used.
                    tradeItemSprite.atlas = defaultItemAtlas;
                    tradeItemSprite.spriteName = ItemCard.GetItemIconName(priceID);
                }
				CurrencyLabel.text = Caption.Get("Item_" + priceID);
				// Shows how many of the traded item the player holds, then slides the ownership
				// panel into view.
				NumPossessedLabel.text = "x" + ClientData.instance.UserData.GetItemCount(priceID);
				OpenOwnObj();
			}
			else if (priceType == 1)
			{
				tradeItemSprite.gameObject.SetActive(false);
				tradeSkillSprite.gameObject.SetActive(true);
				CurrencySprite.gameObject.SetActive(false);
                // Same lookup and fallback as the item case, using the skill icon map and the
                // default skill atlas.
                if (ClientData.extIconsMap.GetPathAndName(IconType.Skill, priceID, out prefix2, out name2))
                {
                    tradeSkillSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(prefix2);
                    tradeSkillSprite.spriteName = name2;
                    if (tradeSkillSprite.atlas == null)
                    {
                        tradeSkillSprite.atlas = defaultSkillAtlas;
                        tradeSkillSprite.spriteName = StuffsCard.GetSkillIconName(priceID);
                    }
                }
                else
                {
                    tradeSkillSprite.atlas = defaultSkillAtlas;
                    tradeSkillSprite.spriteName = StuffsCard.GetSkillIconName(priceID);
                }
				CurrencyLabel.text = Caption.Get("Skill_" + priceID);
				NumPossessedLabel.text = "x" + ClientData.instance.UserData.GetSkillCount(priceID);
				OpenOwnObj();
			}
		}
		else
		{
			tradeItemSprite.gameObject.SetActive(false);
			tradeSkillSprite.gameObject.SetActive(false);
			CurrencySprite.gameObject.SetActive(true);
			// The currency sprite name is built from the enum name. For example, Gold becomes
			// "icon_gold".
			CurrencySprite.spriteName = "icon_" + itemCurrency.ToString().ToLower();
			CurrencyLabel.text = Caption.Get(itemCurrency.ToString());
			// Currency prices need no ownership panel, so it is put back at its resting position.
			ResetOwnObj();
		}
		// The sale badge uses the same test as hasBonus.
		SaleSprite.gameObject.SetActive(activityMulObj != null && itemPrice != sitem.price);
		RefreshPurchase();
	}

	private void UsePackUI(bool use)
	{
		bool flag = !use;
		if (UnitInfoObject != null)
		{
			UnitInfoObject.SetActive(flag);
		}
		if (UnitCardPrefab.GetComponent<UnitsCard>().ElementSprite != null)
		{
			UnitCardPrefab.GetComponent<UnitsCard>().ElementSprite.gameObject.SetActive(flag);
		}
		if (SkillInfoObject != null)
		{
			SkillInfoObject.SetActive(flag);
		}
		if (ItemIconObject != null)
		{
			ItemIconObject.SetActive(flag);
		}
		if (ItemCountObject != null)
		{
			ItemCountObject.SetActive(flag);
		}
		if (WeaponInfoObject != null)
		{
			WeaponInfoObject.SetActive(flag);
		}
	}

	/// <summary>
	/// Activity-store counterpart of SetupShopContent. It maps the store record's fields onto the
	/// same shared state, and it also handles packs, gems and gold. The zone ID is kept for the
	/// purchase request and for reloading the zone afterwards.
	/// </summary>
	public void SetupActivityShopContent(ClientData.ActivityStoreContent sitem, int zoneId)
	{
		UsePackUI(false);
		bActivityShop = true;
		activityZoneID = zoneId;
		activityStoreID = sitem.shopID;
		activityStoreLimit = sitem.limit;
		if (ActivePrefab != null)
		{
			ActivePrefab.SetActive(false);
			UnitCardPrefab.SetActive(false);
			SkillCardPrefab.SetActive(false);
			ItemCardPrefab.SetActive(false);
			WeaponPrefab.SetActive(false);
		}
		activityShopItem = sitem;
		// For shopType 8 the record's iconID serves as the item ID.
		if (sitem.shopType != 8)
		{
			itemID = sitem.id;
		}
		else
		{
			itemID = sitem.iconID;
		}
		// The numeric shopType is cast directly to ShopItemType, so the two numbering schemes have
		// to match.
		itemType = (ShopItemType)sitem.shopType;

		itemPrice = sitem.price;
		priceID = sitem.currencyID;
		// Maps the record's currency string onto the shared fields. "item" and "skill" prices are
		// trade prices (priceType 0 or 1), and the rest are plain currencies (priceType -1). An
		// unmatched string leaves itemCurrency and priceType as they were.
		if (sitem.currency == "respectPoint")
		{
			itemCurrency = GameCurrency.RespectPoint;
			priceType = -1;
		}
		else if (sitem.currency == "item")
		{
			itemCurrency = GameCurrency.Gem;
			priceType = 0;
		}
		else if (sitem.currency == "skill")
		{
			itemCurrency = GameCurrency.Gem;
			priceType = 1;
		}
		else if (sitem.currency == "gold")
		{
			itemCurrency = GameCurrency.Gold;
			priceType = -1;
		}
		else if (sitem.currency == "gem")
		{
			itemCurrency = GameCurrency.Gem;
			priceType = -1;
		}
		else if (sitem.currency == "karma")
		{
			itemCurrency = GameCurrency.Karma;
			priceType = -1;
		}
		// A limit of 0 disables purchasing this entry.
		if (sitem.limit == 0)
		{
			purchaseButton.GetComponent<UIButton>().isEnabled = false;
		}
		else
		{
			purchaseButton.GetComponent<UIButton>().isEnabled = true;
		}
		tradeItemSprite.gameObject.SetActive(false);
		tradeSkillSprite.gameObject.SetActive(false);
		purchaseCount = 1;
		switch (itemType)
		{
			case ShopItemType.Unit:
			{
				ActivePrefab = UnitCardPrefab;
				ActivePrefab.GetComponent<UnitsCard>().Setup(itemID, UnitCardType.fulldetail, true, false, string.Empty, null, null);
				UnitStat.SetActive(true);
				StuffStat.SetActive(false);
				UnitObject unitObj = ClientData.instance.UserData.units.Find(delegate(UnitObject UO)
				{
					return UO.id == itemID;
				});
				itemCount = ((unitObj == null) ? -1 : unitObj.limit);
				break;
			}
			case ShopItemType.Skill:
				ActivePrefab = SkillCardPrefab;
				ActivePrefab.GetComponent<StuffsCard>().Setup(itemID, StuffCardType.ShortData, false);
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				itemCount = ClientData.instance.GetSkillNum(itemID);
				break;
			case ShopItemType.Item:
				ActivePrefab = ItemCardPrefab;
				ActivePrefab.GetComponent<ItemCard>().Setup(itemID, StuffCardType.ShortData);
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				itemCount = ClientData.instance.GetItemNum(itemID);
				break;
			case ShopItemType.Weapon:
				ActivePrefab = WeaponPrefab;
				ActivePrefab.GetComponent<WeaponsCard>().SetUpById(itemID, WeaponCardType.store);
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				itemCount = ClientData.instance.weaponSystem.GetWeaponCount();
				break;
			// Packs reuse the item card as their base. UsePackUI(true) hides the info sections,
			// and the icon type then decides which card shows the pack's icon.
			case ShopItemType.Pack:
			{
				ActivePrefab = ItemCardPrefab;
				UsePackUI(true);
				#region icon switch case conversion

				string iconType = activityShopItem.iconType.ToLowerInvariant();
				int iconID = activityShopItem.iconID;
				switch (iconType)
				{
					case "item":
					{
						// The item icon section is shown again only for item icons and unknown
						// icon types.
						ItemIconObject.SetActive(true);
						ActivePrefab.GetComponent<ItemCard>().Setup(iconID, StuffCardType.ShortData);
					}
					break;

					case "skill":
					{
						SkillCardPrefab.GetComponent<StuffsCard>().Setup(iconID, StuffCardType.ShortData, false);
						SkillCardPrefab.SetActive(true);
					}
					break;

					case "unit":
					{
						UnitCardPrefab.GetComponent<UnitsCard>().Setup(iconID, UnitCardType.fulldetail, true, false, string.Empty, null, null);
						UnitCardPrefab.SetActive(true);
					}
					break;

					case "weapon":
					{
						WeaponPrefab.GetComponent<WeaponsCard>().SetUpById(iconID, WeaponCardType.store);
					}
					break;

					case "gem":
					{
						ItemCardPrefab.GetComponent<ItemCard>().SetupCurrency("Gem");
					}
					break;

					case "gold":
					{
						ItemCardPrefab.GetComponent<ItemCard>().SetupCurrency("Gold");
					}
					break;

					default:
					{
						ItemIconObject.SetActive(true);
						ActivePrefab.GetComponent<ItemCard>().Setup(iconID, StuffCardType.ShortData);
					}
					break;
				}
				#endregion
				// Pack name, description and rarity come from the store record and overwrite what
				// the icon setup wrote on the item card.
				ActivePrefab.GetComponent<ItemCard>().NameLabel.text = Caption.Get(sitem.name);
				ActivePrefab.GetComponent<ItemCard>().InfoLabel.text = Caption.Get(sitem.info);
				ActivePrefab.GetComponent<ItemCard>().Rare.star = sitem.rare;
				ActivePrefab.GetComponent<ItemCard>().Rare.Modify();
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				// Packs, gems and gold have no owned count, so only the global and affordability
				// caps limit them.
				itemCount = 0;
				break;
			}
			case ShopItemType.Gem:
			{
				ActivePrefab = ItemCardPrefab;
				ActivePrefab.GetComponent<ItemCard>().SetupCurrency("Gem");
				ActivePrefab.GetComponent<ItemCard>().NameLabel.text = Caption.Get("Gem");
				ActivePrefab.GetComponent<ItemCard>().InfoLabel.text = string.Empty;
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				itemCount = 0;
				break;
			}
			case ShopItemType.Gold:
			{
				ActivePrefab = ItemCardPrefab;
				ActivePrefab.GetComponent<ItemCard>().SetupCurrency("Gold");
				ActivePrefab.GetComponent<ItemCard>().NameLabel.text = Caption.Get("Gold");
				ActivePrefab.GetComponent<ItemCard>().InfoLabel.text = string.Empty;
				UnitStat.SetActive(false);
				StuffStat.SetActive(true);
				itemCount = 0;
				break;
			}
		}
		//equippable
		CheckEquippableBtn.gameObject.SetActive(itemType == ShopItemType.Skill || itemType == ShopItemType.Weapon);
		ActivePrefab.SetActive(true);
		if (priceType != -1)
		{
            string prefix, name, prefix2, name2;
			if (priceType == 0)
			{
				tradeItemSprite.gameObject.SetActive(true);
				tradeSkillSprite.gameObject.SetActive(false);
				CurrencySprite.gameObject.SetActive(false);
                if (ClientData.extIconsMap.GetPathAndName(IconType.Item, priceID, out prefix, out name))
                {
                    tradeItemSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(prefix);
                    tradeItemSprite.spriteName = name;
                    if (tradeItemSprite.atlas == null)
                    {
                        tradeItemSprite.atlas = defaultItemAtlas;
                        tradeItemSprite.spriteName = ItemCard.GetItemIconName(priceID);
                    }
                }
                else
                {
                    tradeItemSprite.atlas = defaultItemAtlas;
                    tradeItemSprite.spriteName = ItemCard.GetItemIconName(priceID);
                }
				CurrencyLabel.text = Caption.Get("Item_" + priceID);
				NumPossessedLabel.text = "x" + ClientData.instance.UserData.GetItemCount(priceID);
				OpenOwnObj();
			}
			else if (priceType == 1)
			{
				tradeItemSprite.gameObject.SetActive(false);
				tradeSkillSprite.gameObject.SetActive(true);
				CurrencySprite.gameObject.SetActive(false);
                if (ClientData.extIconsMap.GetPathAndName(IconType.Skill, priceID, out prefix2, out name2))
                {
                    tradeSkillSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(prefix2);
                    tradeSkillSprite.spriteName = name2;
                    if (tradeSkillSprite.atlas == null)
                    {
                        tradeSkillSprite.atlas = defaultSkillAtlas;
                        tradeSkillSprite.spriteName = StuffsCard.GetSkillIconName(priceID);
                    }
                }
                else
                {
                    tradeSkillSprite.atlas = defaultSkillAtlas;
                    tradeSkillSprite.spriteName = StuffsCard.GetSkillIconName(priceID);
                }
				CurrencyLabel.text = Caption.Get("Skill_" + priceID);
				NumPossessedLabel.text = "x" + ClientData.instance.UserData.GetSkillCount(priceID);
				OpenOwnObj();
			}
		}
		else
		{
			tradeItemSprite.gameObject.SetActive(false);
			tradeSkillSprite.gameObject.SetActive(false);
			CurrencySprite.gameObject.SetActive(true);
			CurrencySprite.spriteName = "icon_" + itemCurrency.ToString().ToLower();
			// Unlike the regular shop, this label shows the raw enum name rather than a caption.
			CurrencyLabel.text = itemCurrency.ToString();
			ResetOwnObj();
		}
		SaleSprite.gameObject.SetActive(itemPrice != sitem.price);
		RefreshPurchase();
	}

	/// <summary>
	/// With a bonus, the label shows the unit price before and after the multiplier on two lines,
	/// using NGUI [s] strike-through markup, and it is not multiplied by the quantity. Without a
	/// bonus, it shows the total, for example 3 × 250 = 750.
	/// </summary>
	public void RefreshPurchase()
	{
		if (hasBonus)
		{
			if (shopItem != null && !bActivityShop)
			{
				TotalPriceLabel.text = string.Format("[s]{0}[/s]\n{1}", shopItem.price, itemPrice);
			}
			else if (activityShopItem != null && bActivityShop)
			{
				TotalPriceLabel.text = string.Format("[s]{0}[/s]\n{1}", activityShopItem.price, itemPrice);
			}
		}
		else
		{
			TotalPriceLabel.text = (itemPrice * purchaseCount).ToString();
		}
		PurchaseLabel.text = purchaseCount.ToString();
	}

	/// <summary>
	/// Raises the quantity by 1, or by the current hold step, then applies the caps in order. The
	/// order matters: the activity limit comes first, then the unit cap, the weapon cap,
	/// ItemNumLimit, and affordability, and a final floor of 1 comes last, so the label never drops
	/// below 1 even when the player cannot afford one.
	/// </summary>
	public void AmountUp()
	{
		// num is the player's balance in whatever pays for this entry. It stays 0 for
		// RespectPoint.
		int num = 0;
		if (priceType == -1)
		{
			if (itemCurrency == GameCurrency.Gold)
			{
				num = ClientData.instance.UserData.gold;
			}
			else if (itemCurrency == GameCurrency.Gem)
			{
				num = ClientData.instance.UserData.gem;
			}
			else if (itemCurrency == GameCurrency.Karma)
			{
				num = ClientData.instance.UserData.karma;
			}
			else if (itemCurrency == GameCurrency.RespectPoint)
			{
			}
		}
		else if (priceType == 0)
		{
			num = ClientData.instance.UserData.GetItemCount(priceID);
		}
		else if (priceType == 1)
		{
			num = ClientData.instance.UserData.GetSkillCount(priceID);
		}
		purchaseCount = ((modifiedRange != 0) ? (purchaseCount + modifiedRange) : (purchaseCount + 1));
		bool flag = false;
		
		if (bActivityShop && activityStoreLimit != -1 && purchaseCount > activityStoreLimit)
		{
			purchaseCount = activityStoreLimit;
			flag = true;
		}
		if (itemType == ShopItemType.Unit && purchaseCount + itemCount > MaxLimit)
		{
			purchaseCount = MaxLimit - itemCount;
			flag = true;
		}

		if (itemType == ShopItemType.Weapon && purchaseCount + itemCount > ClientData.instance.weaponSystem.GetWeaponLimit())
		{
			purchaseCount = ClientData.instance.weaponSystem.GetWeaponLimit() - itemCount;
			flag = true;
		}

		if (purchaseCount + itemCount > ItemNumLimit)
		{
			purchaseCount = ItemNumLimit - itemCount;
			flag = true;
		}
		// Affordability trace: with 1000 gold and a price of 300, raising the count to 4 costs
		// 1200, which is more than 1000, so the count becomes 1000 / 300 = 3.
		if (purchaseCount * itemPrice > num)
		{
			purchaseCount = num / itemPrice;
			flag = true;
		}
		if (purchaseCount < 1)
		{
			purchaseCount = 1;
			flag = true;
		}
		RefreshPurchase();
		// Hitting any cap ends the auto-repeat hold and plays the cancel sound, so a held button
		// stops at the limit.
		if (flag)
		{
			OnRelease();
			ButtonSFX.ins.Cancel();
			return;
		}
		ButtonSFX.ins.Ok();
	}

	public void AmountDown()
	{
		// A hold step is negative, so its absolute value is subtracted. Any result below 1 is
		// clamped back to 1, which ends the hold.
		purchaseCount = ((modifiedRange != 0) ? (purchaseCount - Mathf.Abs(modifiedRange)) : (purchaseCount - 1));
		bool flag = false;
		if (purchaseCount < 1)
		{
			purchaseCount = 1;
			flag = true;
		}
		RefreshPurchase();
		if (flag)
		{
			OnRelease();
			ButtonSFX.ins.Cancel();
			return;
		}
		ButtonSFX.ins.Ok();
	}

	/// <summary>
	/// Builds the confirmation text from the source record's listed price (not itemPrice) times the
	/// quantity, plus the currency or traded item or skill name. For trade prices in the regular
	/// shop, the price stays 0.
	/// </summary>
	public void CommitPurchse()
	{
		ButtonSFX.ins.Ok();
		string text = string.Empty;
		int price = 0;
		if (priceType != -1)
		{
			text = ((priceType == 0) ? Caption.Get("Item_" + priceID) : Caption.Get("Skill_" + priceID));
			if (bActivityShop)
			{
				price = activityShopItem.price;
			}
		}
		else if (shopItem != null && !bActivityShop)
		{
			text = Caption.Get(shopItem.currency.ToString());
			price = shopItem.price;
		}
		else if (activityShopItem != null && bActivityShop)
		{
			text = Caption.Get(activityShopItem.currency.ToString());
			price = activityShopItem.price;
		}
		if (bActivityShop)
		{
			// The purchase coroutine runs on CoroutineHub rather than this component, so it keeps
			// running even if this panel is deactivated while the request is in flight.
			BaseLobbyMode.instance.OpenMsg(Caption.Get("KarmaPurchaseItem"), string.Format(Caption.Get("KarmaBuyCaption"), price * purchaseCount, text), delegate(GameObject go)
			{
				CoroutineHub.GetInstance().StartCoroutine(BuyActivityItem());
			}, null);
			return;
		}
		BaseLobbyMode.instance.OpenMsg(Caption.Get("KarmaPurchaseItem"), string.Format(Caption.Get("KarmaBuyCaption"), price * purchaseCount, text), delegate(GameObject go)
		{
			CoroutineHub.GetInstance().StartCoroutine(BuyItem());
		}, null);
	}

	/// <summary>
	/// Sends the activity-store purchase and handles the outcome. The request runs inline by
	/// pumping its enumerator with MoveNext and yielding each step. The connecting page stays open
	/// until the panel has been rebuilt at the end.
	/// </summary>
	private IEnumerator BuyActivityItem()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.LocalDataCache.seqID);
		param.Add("activityID", activityZoneID);
		param.Add("shopID", activityStoreID);
		param.Add("amount", purchaseCount);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator it = ServerUtil.RESTCall("BuyActivityItem", param, SRO);
		while (it.MoveNext())
		{
			yield return it.Current;
		}
		// A transport failure that is a disconnect reloads scene 0 after the message is closed.
		// Other failures show the result code.
		if (SRO.IsFailed)
		{
			if (SRO.IsDisconnect)
			{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("Net_Error"), delegate(GameObject go)
				{
					Application.LoadLevel(0);
				});
			}
			else
			{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_WithCode", SRO.Result), null);
			}
		}
		else if (SRO.Result.StartsWith("error_"))
		{
			string errmsg = SRO.Result;
			if (errmsg == "error_BuyingTooMuch")
			{
				if (itemType == ShopItemType.Unit)
				{
					if (ClientData.instance.UserData.GetUnitObjByID(itemID) == null)
					{
						errmsg = Caption.Get("error_unitBuyTooMuch");
					}
					else
					{
						errmsg = Caption.Get("error_LotteryMalfunctioned");
					}
				}
				else
				{
					errmsg = Caption.Get(errmsg);
				}
			}
			else
			{
				errmsg = Caption.Get(errmsg);
			}
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), errmsg, null);
		}
		else
		{
			// Keeps references to the unit library and roster from before the refresh, so the
			// gacha result page can compare them with the new data.
			BaseLobbyMode.instance.oldUnitLibrary = ClientData.instance.UserData.unitsLibrary;
			List<UnitObject> oldUnitObj = ClientData.instance.UserData.units;
			it = BaseLobbyMode.instance.UpdateUserData(false);
			while (it.MoveNext())
			{
				yield return it.Current;
			}
			string successResponse = string.Empty;
			string succesTitle = string.Empty;
			successResponse = string.Format(Caption.Get("KarmaBuySuccess"), Caption.Get((itemType != ShopItemType.Unit) ? itemType.ToString() : "unit") + "_" + itemID);
			succesTitle = Caption.Get("KarmaPurchaseItem");
			if (itemType == ShopItemType.Unit)
			{
				// One result entry is built per purchased unit, each with type 2 and amount 1.
				// Buying 3 units therefore gives three entries for the same ID.
				List<LotteryResponseData> inputUnits = new List<LotteryResponseData>();
				for (int i = 0; i < purchaseCount; i++)
				{
					LotteryResponseData lotteryResponseData = new LotteryResponseData();
					lotteryResponseData.id = itemID;
					lotteryResponseData.type = 2;
					lotteryResponseData.amount = 1;
					inputUnits.Add(lotteryResponseData);
				}
				BaseLobbyMode.instance.gachaResultPage.Setup(inputUnits, oldUnitObj, BaseLobbyMode.instance.oldUnitLibrary, false, false);
				UnitShopQueue();
				CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRecevieAllGifts(BaseLobbyMode.instance.limitCount, BaseLobbyMode.instance.unitQueue));
				// Polls the asset preload every 0.1 s. A progress window opens only while a
				// download is partly done, and the loop exits once loading reports done.
				while (true)
				{
					yield return new WaitForSeconds(0.1f);
					float dlProgress = AssetManager.GetInstance().GetDLProgress();
					if (dlProgress > 0f && dlProgress < 1f && !BaseLobbyMode.instance.isWindowOpen())
					{
						BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
					}
					BaseLobbyMode.instance.SetWindowProgress(dlProgress);
					BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
					if (AssetManager.GetInstance().DoneLoading())
					{
						break;
					}
				}
				if (BaseLobbyMode.instance.isWindowOpen())
				{
					BaseLobbyMode.instance.SetWindowProgress(1f);
					BaseLobbyMode.instance.CloseWindowPage();
				}
				yield return new WaitForSeconds(0.5f);
				BaseLobbyMode.instance.CheckUnitQueue();
			}
			BaseLobbyMode.instance.OpenMsg(succesTitle, successResponse, null);
		}
		// Runs on every outcome: it resets the quantity, waits for the gacha screen to close, then
		// reloads the zone and rebuilds this panel with fresh counts.
		purchaseCount = 1;
		RefreshPurchase();
		while (BaseLobbyMode.instance.GachaUI.activeSelf)
		{
			yield return null;
		}
		purchaseThingsPage.ClickActivityZone(activityZoneID, null);
		RefreshContent();
		yield return null;
		BaseLobbyMode.instance.CloseConnectingPage();
		yield break;
	}

	/// <summary>
	/// Regular-shop counterpart of BuyActivityItem. It sends the item type, ID, count and currency
	/// name, plus a flag for karma or trade shops, to "BuyStuff".
	/// </summary>
	private IEnumerator BuyItem()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.LocalDataCache.seqID);
		param.Add("itemType", (int)itemType);
		param.Add("itemID", itemID);
		param.Add("itemCount", purchaseCount);
		param.Add("currency", itemCurrency.ToString());
		if (string.Equals(shopType, "karma"))
			param.Add("buyKPItem", true);
		else if (string.Equals(shopType, "trade"))
			param.Add("buyTradeItem", true);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator it = ServerUtil.RESTCall("BuyStuff", param, SRO);
		while (it.MoveNext())
		{
			yield return it.Current;
		}
		if (SRO.IsFailed)
		{
			if (SRO.IsDisconnect)
			{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("Net_Error"), delegate(GameObject go)
				{
					Application.LoadLevel(0);
				});
			}
			else
			{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_WithCode", SRO.Result), null);
			}
		}
		else if (SRO.Result.StartsWith("error_"))
		{
			string errorStr = SRO.Result;
			if (errorStr == "error_BuyingTooMuch")
			{
				if (itemType == ShopItemType.Unit)
				{
					if (ClientData.instance.UserData.GetUnitObjByID(itemID) == null)
					{
						errorStr = Caption.Get("error_unitBuyTooMuch");
					}
					else
					{
						errorStr = Caption.Get("error_LotteryMalfunctioned");
					}
				}
				else
				{
					errorStr = Caption.Get(errorStr);
				}
			}
			else
			{
				errorStr = Caption.Get(errorStr);
			}
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), errorStr, null);
		}
		else
		{
			// The success body is parsed directly as the new UserData. The old roster reference is
			// taken first so the result page keeps the pre-purchase list.
			BaseLobbyMode.instance.oldUnitLibrary = ClientData.instance.UserData.unitsLibrary;
			List<UnitObject> oldUnitObj = ClientData.instance.UserData.units;
			ClientData.instance.UserData = JsonMapper.ToObject<UserDataObject>(SRO.Result);
			string successResponse = string.Empty;
			string succesTitle = string.Empty;
			successResponse = string.Format(Caption.Get("KarmaBuySuccess"), Caption.Get((itemType != ShopItemType.Unit) ? itemType.ToString() : "unit") + "_" + itemID);
			succesTitle = Caption.Get("KarmaPurchaseItem");
			if (itemType == ShopItemType.Unit)
			{
				List<LotteryResponseData> inputUnits = new List<LotteryResponseData>();
				for (int i = 0; i < purchaseCount; i++)
				{
					LotteryResponseData lotteryResponseData = new LotteryResponseData();
					lotteryResponseData.id = itemID;
					lotteryResponseData.type = 2;
					lotteryResponseData.amount = 1;
					inputUnits.Add(lotteryResponseData);
				}
				BaseLobbyMode.instance.gachaResultPage.Setup(inputUnits, oldUnitObj, BaseLobbyMode.instance.oldUnitLibrary, false, false);
				UnitShopQueue();
				CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRecevieAllGifts(BaseLobbyMode.instance.limitCount, BaseLobbyMode.instance.unitQueue));
				while (true)
				{
					yield return new WaitForSeconds(0.1f);
					float dlProgress = AssetManager.GetInstance().GetDLProgress();
					if (dlProgress > 0f && dlProgress < 1f && !BaseLobbyMode.instance.isWindowOpen())
					{
						BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
					}
					BaseLobbyMode.instance.SetWindowProgress(dlProgress);
					BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
					if (AssetManager.GetInstance().DoneLoading())
					{
						break;
					}
				}
				if (BaseLobbyMode.instance.isWindowOpen())
				{
					BaseLobbyMode.instance.SetWindowProgress(1f);
					BaseLobbyMode.instance.CloseWindowPage();
				}
				yield return new WaitForSeconds(0.5f);
				BaseLobbyMode.instance.CheckUnitQueue();
			}
			BaseLobbyMode.instance.OpenMsg(succesTitle, successResponse, null);
			// After the success message, user data is fetched again from the server.
			it = BaseLobbyMode.instance.UpdateUserData(false);
			while (it.MoveNext())
			{
				yield return it.Current;
			}
		}
		purchaseCount = 1;
		RefreshPurchase();
		while (BaseLobbyMode.instance.GachaUI.activeSelf)
		{
			yield return null;
		}
		RefreshContent();
		yield return null;
		// If the shop's active target carries a UnitsCard, it is refreshed to reflect the
		// purchase.
		UnitsCard uc = Parent.ShopActiveTarget.GetComponent<UnitsCard>();
		if (uc != null)
			uc.Refresh();
		BaseLobbyMode.instance.CloseConnectingPage();
		yield break;
	}

	/// <summary>
	/// Rebuilds the lobby's unit queue with purchaseCount copies of itemID, then counts them per
	/// ID. Example: with purchaseCount 3, the queue holds three copies of the ID and limitCount
	/// maps that ID to 3. A negative itemID leaves the queue untouched.
	/// </summary>
	public void UnitShopQueue()
	{
		if (itemID < 0)
		{
			return;
		}
		BaseLobbyMode.instance.limitCount = new Dictionary<int, int>();
		BaseLobbyMode.instance.unitQueue = new List<int>();
		for (int i = 0; i < purchaseCount; i++)
		{
			BaseLobbyMode.instance.unitQueue.Add(itemID);
			BaseLobbyMode.instance.InitWeaponFlag(itemType == ShopItemType.Weapon);
		}
		foreach (int item in BaseLobbyMode.instance.unitQueue)
		{
			if (!BaseLobbyMode.instance.limitCount.ContainsKey(item))
			{
				BaseLobbyMode.instance.limitCount.Add(item, 1);
			}
			else
			{
				BaseLobbyMode.instance.limitCount[item]++;
			}
		}
	}

	/// <summary>
	/// Arms hold-to-repeat upward. Update acts on this only after startHoldRange has passed.
	/// </summary>
	public void OnPressAmountUp()
	{
		startPress = Time.realtimeSinceStartup;
		modifiedTimes = 0;
		modifiedRange = 1;
		modifiedRate = modifiedRate_One;
	}

	public void OnPressAmountDown()
	{
		startPress = Time.realtimeSinceStartup;
		modifiedTimes = 0;
		modifiedRange = -1;
		modifiedRate = modifiedRate_One;
	}

	/// <summary>
	/// Puts the sentinel back and clears the step, which ends hold-to-repeat. AmountUp and
	/// AmountDown also call this when they hit a limit.
	/// </summary>
	public void OnRelease()
	{
		startPress = 3.4028235E+38f;
		onHold = false;
		modifiedTimes = 0;
		modifiedRange = 0;
	}

	/// <summary>
	/// Only unit cards have a status view. The current visibility of StatusAbility is passed in so
	/// the card can switch to the other view.
	/// </summary>
	public void SwitchStatusDisplay()
	{
		if (ActivePrefab == null)
		{
			return;
		}
		ButtonSFX.ins.Switch();
		UnitsCard component = ActivePrefab.GetComponent<UnitsCard>();
		if (component != null)
		{
			component.SwitchStatus(component.StatusAbility.activeInHierarchy);
		}
	}

	/// <summary>
	/// Re-runs whichever setup matches bActivityShop with the stored record, which re-reads owned
	/// counts and balances after a purchase.
	/// </summary>
	public void RefreshContent()
	{
		if (shopItem != null && !bActivityShop)
		{
			SetupShopContent(shopItem);
			return;
		}
		if (activityShopItem != null && bActivityShop)
		{
			SetupActivityShopContent(activityShopItem, activityZoneID);
		}
	}

	public void RefreshActivityContent()
	{
	}

	//equippable
	public void CheckEquippableUnits()
	{
		ButtonSFX.ins.Open();
		if (itemType != ShopItemType.Skill && itemType != ShopItemType.Weapon)
			return;
		UIFramePage page = UIFrameManager.GetPageFromURL(equippablePageURL);
		SelectListPage page2 = page != null ? page.GetComponent<SelectListPage>() : null;
		if (page2 == null)
			return;
		if (itemType == ShopItemType.Skill)
		{
			page2.FilteUnits = FilteUnits;
		}
		else
		{
			page2.FilteUnits = FilteUnitsByWeapon;
		}
		UIFrameManager.GoURL(page.URL);
	}

	/// <summary>
	/// Unknown unit IDs are excluded. The weapon system decides whether the unit can equip this
	/// weapon.
	/// </summary>
	public bool FilteUnitsByWeapon(int unitid)
	{
		UnitDataObject unit = ClientData.GetUnitData(unitid);
		if (unit == null)
		{
			return false;
		}
		return ClientData.instance.weaponSystem.CheckUnitCanEquipWeapon(unitid, itemID);
	}

	public bool FilteUnits(int unitid)
	{
		UnitDataObject data = ClientData.GetUnitData(unitid);
		if (data == null)
			return false;
		return data.CanEquipSkill(itemID);
	}

	public void CloseEquippablePage()
	{
		ButtonSFX.ins.Close();
		UIFrameManager.CloseURL(equippablePageURL);
	}

	/// <summary>
	/// Resting position of the ownership panel, and the starting point for OpenOwnObj's slide.
	/// </summary>
	private void ResetOwnObj()
	{
		ItemOwnObj.transform.localPosition = new Vector3(6f, -780f, 0f);
	}

	/// <summary>
	/// Snaps the panel back first so the 0.3 s ease-in-out slide to x = -313.4 replays from the
	/// same start on every setup.
	/// </summary>
	private void OpenOwnObj()
	{
		ResetOwnObj();
		TweenParms tweenParms = new TweenParms();
		tweenParms.Prop("localPosition", new Vector3(-313.4f, ItemOwnObj.transform.localPosition.y, 0f));
		tweenParms.Ease(EaseType.EaseInOutQuint);
		HOTween.To(ItemOwnObj.transform, 0.3f, tweenParms);
	}
}
