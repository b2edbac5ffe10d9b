/*
 * Shows one activity-store entry. Setup hides all four icon cards and shows the one that fits the
 * shop type; packs use their icon type and icon ID instead. It sets name, rarity, info, quantity
 * and remaining purchase limit, and greys the card when the limit is zero. Update calls
 * ShowLeftTime each frame against the TimePeriod given to Setup. SelectCard toggles the selection
 * marker.
 */
using System;
using UnityEngine;

public class PurchaseItemCard : MonoBehaviour
{
	public ItemCard itemCard;
	public UnitsCard unitsCard;
	public StuffsCard stuffsCard;
	public WeaponsCard weaponCard;
	public UILabel NameLabel;
	
	public UIStarCount Rare;
	
	public UILabel NumLabel;
	
	public UILabel InfoLabel;

	public UILabel TimeTitleLabel;
	public UILabel TimeLabel;

	public UILabel BuyNumLabel;
	
	public GameObject NumTitleLabel;
	public GameObject NumPic;	//pic Icon

	public GameObject selectPic;

	public GameObject blackPic;

	public int storeID;
	public ShopItemType sType;

	public bool isSelect = false;

	/// <summary>
	/// Replaced by the period passed to Setup. Update reads it every frame, including before Setup
	/// runs.
	/// </summary>
	private TimePeriod time = new TimePeriod();


	private static UIAtlas defaultAtlas;

	// Use this for initialization
	void Start(){
		
	}
	
	// Update is called once per frame
	void Update() 
	{
		ShowLeftTime();
	}

	void Awake()
	{
	}
		
	public void Setup(ClientData.ActivityStoreContent sitem, TimePeriod Ttime)
	{
		time = Ttime;

        // Hiding every icon card first makes a reused card show only the icon chosen below.
        ResetData();

        storeID = sitem.shopID;
        sType = (ShopItemType)(sitem.shopType);

        // The icon ID and type start as the entry's own. Packs instead map iconType text, in any
        // case, to a type and use iconID. E.g. iconType "Weapon" shows weaponCard for that iconID,
        // and unrecognised text falls back to Item.
        int tmpID = sitem.id;
        ShopItemType tmpType = sType;
        if (sType == ShopItemType.Pack)
        {
			string str = sitem.iconType.ToLowerInvariant();
			switch (str) 
			{ 
				case "item": 
					tmpType = ShopItemType.Item; 
					break; 
				case "skill": 
					tmpType = ShopItemType.Skill; 
					break; 
				case "unit": 
					tmpType = ShopItemType.Unit; 
					break; 
				case "weapon": 
					tmpType = ShopItemType.Weapon; 
					break; 
				case "gem": 
					tmpType = ShopItemType.Gem; 
					break; 
				case "gold": 
					tmpType = ShopItemType.Gold; 
					break; 
				default: 
					tmpType = ShopItemType.Item; 
					break; 
			} 

			tmpID = sitem.iconID;
        }

        // The name caption follows sType, not the pack's icon type: packs use their own name as
        // the key, others prefix the id.
        if ((int)sType == 0)
            NameLabel.text = Caption.Get("Item_" + sitem.id.ToString());
        else if (sType == ShopItemType.Pack)
			NameLabel.text = Caption.Get(sitem.name);
        else if (sType == ShopItemType.Skill)
			NameLabel.text = Caption.Get("Skill_" + sitem.id.ToString());
        else if (sType == ShopItemType.Unit)
            NameLabel.text = Caption.Get("unit_" + sitem.id.ToString());
        else if (sType == ShopItemType.Weapon)
			NameLabel.text = Caption.Get("Weapon_" + sitem.id.ToString());
        else if (sType == ShopItemType.Gem)
            NameLabel.text = Caption.Get("Gem");
        else if (sType == ShopItemType.Gold)
            NameLabel.text = Caption.Get("Gold");

        if ((int)tmpType == 0)
        { 
            itemCard.gameObject.SetActive(true);
            itemCard.Setup(tmpID, StuffCardType.OnlyIcon);
        }
        else if (tmpType == ShopItemType.Skill)
        {
            stuffsCard.gameObject.SetActive(true);
            stuffsCard.Setup(tmpID, StuffCardType.OnlyIcon, true);
        }
        else if (tmpType == ShopItemType.Unit)
        {
            unitsCard.gameObject.SetActive(true);
            unitsCard.Setup(tmpID, UnitCardType.onlyhead, true, false, string.Empty, null, null);
        }
        else if (tmpType == ShopItemType.Weapon)
        {
            weaponCard.gameObject.SetActive(true);
            weaponCard.SetUpById(tmpID, WeaponCardType.store);
        }
		else if (tmpType == ShopItemType.Gem)
		{
			itemCard.gameObject.SetActive(true);
			itemCard.SetupCurrency("Gem");
		}
		else if (tmpType == ShopItemType.Gold)
        {
            itemCard.gameObject.SetActive(true);
            itemCard.SetupCurrency("Gold");
        }

        // Packs show their own rarity and hide the element sprite on the unit and skill cards.
        if (sType == ShopItemType.Pack)
        {
            if (Rare != null)
            {
                Rare.star = sitem.rare;
                Rare.Modify();
            }

            if (unitsCard.ElementSprite != null)
                unitsCard.ElementSprite.gameObject.SetActive(false);
            if (stuffsCard.ElementSprite != null)
                stuffsCard.ElementSprite.gameObject.SetActive(false);
        }

        if (InfoLabel != null)
        {
			if (!string.IsNullOrEmpty(sitem.info))
				InfoLabel.text = Caption.Get( sitem.info);
        }

		BuyNumLabel.text = "X " + sitem.num.ToString();

		// A limit of -1 hides the remaining count together with its title and icon.
		if (sitem.limit != -1)	//can buy amount
        {
			NumLabel.text = sitem.limit.ToString();
            NumTitleLabel.SetActive(true);
            NumPic.SetActive(true);
        }
        else
        {
            NumLabel.text = String.Empty;
            NumTitleLabel.SetActive(false);
            NumPic.SetActive(false);
        }

        // A limit of 0 shows blackPic over the card.
        if (sitem.limit == 0)
        {
            blackPic.SetActive(true);
        }
        else 
        {
            blackPic.SetActive(false);
        }
	}

    public void ResetData()
    {
		if (NumLabel != null)
			NumLabel.text = String.Empty;
		if (InfoLabel != null)
			InfoLabel.text = String.Empty;

        itemCard.gameObject.SetActive(false);
        unitsCard.gameObject.SetActive(false);
        stuffsCard.gameObject.SetActive(false);
        weaponCard.gameObject.SetActive(false);
    }

	void ShowLeftTime()
	{
		// A period with both dates null or both empty counts as none, so the title is hidden and
		// the label cleared. Inside a period the largest nonzero unit is shown: 1 day 3 hours
		// gives "1" plus the Days caption, and 5 hours gives "5" plus Hours. More than 365 days
		// shows the forever caption.
		if ((time.dateBegin == null && time.dateEnd == null) || ((time.dateBegin == string.Empty && time.dateEnd == string.Empty)))
		{
			TimeTitleLabel.gameObject.SetActive(false);
			TimeLabel.text = string.Empty;
		}
		else
		{
			DateTime tt = ClientData.GetApproxServerTime();
			
			if (time.IsInTime(tt))
			{
				TimeTitleLabel.gameObject.SetActive(true);
				
				TimeSpan ts = time.GetEndTime() - tt;
				
				if (ts.Days > 365)
				{
					TimeLabel.text = Caption.Get("Forever");
				}
				else if (ts.Days != 0)
				{
					TimeLabel.text = ts.Days.ToString() + Caption.Get("Days");
				}
				else if (ts.Hours != 0)
				{
					TimeLabel.text = ts.Hours.ToString() + Caption.Get("Hours");
				}
				else
				{
					TimeLabel.text = ts.Minutes.ToString() + Caption.Get("Minutes");
				}
			}
			else
			{
				TimeTitleLabel.gameObject.SetActive(false);
				TimeLabel.text = Caption.Get("OutOfTime");
			}
		}
	}
	
    public void SelectCard(bool bSelect)
    {
        selectPic.SetActive(bSelect);
    }
}
