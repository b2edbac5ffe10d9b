/*
 * Shows one received gift as a card. Setup stores the gift record, clears every label and icon
 * through ResetData, and then SetupData fills them: first from the gift content (name, icon,
 * amount), then from the record's message and sender. The gift's type string picks which of the
 * four icon objects is shown and which caption key gives the name. OpenInfo maps the same type
 * string onto an ObjectType and opens a shared reward detail card, and CloseInfo hides it again.
 * OpenInfo reads objData, so Setup must have run first.
 */
using UnityEngine;

public class GiftsCard : MonoBehaviour {
    public GameObject UnitPrefab;
    public GameObject SkillPrefab;
    public GameObject ItemPrefab;
    public GameObject WeaponPrefab;

    public UILabel NameLabel;
    public UILabel CountLabel;
    public UILabel CoolDownLabel;
    public UILabel InfoLabel;
    public UILabel SenderLabel;
    public GameObject DismissBtn;

    public RewardCard rewardInfoCard;

    public SelectBorder selector;
    /// <summary>
    /// Mirrors the last value passed to SelectCard, and stays unchanged when selector is
    /// unassigned.
    /// </summary>
    public bool isSelect = false;

    public string giftID;
    internal GiftsListsObject objData;
    /// <summary>
    /// Limits the click sound to once per opening: the first OpenInfo sets it and only CloseInfo
    /// clears it, so repeated OpenInfo calls without a close stay silent.
    /// </summary>
    bool isPlayedSound = false;

    // Use this for initialization
    void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    public void OpenInfo()
    {
        if (rewardInfoCard != null)
        {
            if (!isPlayedSound)
            {
                ButtonSFX.ins.Click();
                isPlayedSound = true;
            }
            // ObjectType.MAX stands for an unmatched type string; any type other than the six
            // listed keeps it, and no detail card is opened.
            ObjectType type = ObjectType.MAX;
            switch (objData.gift.type)
            {
                case "item":
                    type = ObjectType.Item;
                    break;
                case "skill":
                    type = ObjectType.Skill;
                    break;
                case "gold":
                    type = ObjectType.Gold;
                    break;
                case "gem":
                    type = ObjectType.Gem;
                    break;
                case "unit":
                    type = ObjectType.Unit;
                    break;
                case "weapon":
                    type = ObjectType.Weapon;
                    break;
            }
            if (type != ObjectType.MAX)
            {
                // Passes the gift's value and amount straight through with a fixed 0 and true, and
                // the detail card is made visible only after it has been set up.
                rewardInfoCard.Setup(type, objData.gift.value, objData.gift.amount, 0, true);
                rewardInfoCard.gameObject.SetActive(true);
            }
        }
    }

    public void CloseInfo()
    {
        if (rewardInfoCard != null)
        {
            rewardInfoCard.gameObject.SetActive(false);
            isPlayedSound = false;
        }
    }

    public void SelectCard(bool selected)
    {
        if (selector == null)
        {
            return;
        }
        isSelect = selected;
        selector.SetSelect(isSelect);
    }

    public void Setup(GiftsListsObject gObj)
    {
        giftID = gObj.giftID;
        objData = gObj;

        // Resetting first clears text left by a previous gift, because SetupData writes only the
        // fields that apply to the new type (for example, only units turn the dismiss button on).
        ResetData();
        SetupData(gObj);
    }

    public void ResetData()
    {
        if (UnitPrefab != null)
        {
            UnitPrefab.SetActive(false);
        }
        if (SkillPrefab != null)
        {
            SkillPrefab.SetActive(false);
        }
        if (ItemPrefab != null)
        {
            ItemPrefab.SetActive(false);
        }
        if (NameLabel != null)
        {
            NameLabel.text = string.Empty;
        }
        if (CountLabel != null)
        {
            CountLabel.text = string.Empty;
        }
        if (CoolDownLabel != null)
        {
            CoolDownLabel.text = string.Empty;
        }
        if (InfoLabel != null)
        {
            InfoLabel.text = string.Empty;
        }
        if (SenderLabel != null)
        {
            SenderLabel.text = string.Empty;
        }
        if (DismissBtn != null)
        {
            DismissBtn.SetActive(false);
        }
    }

    public void SetupData(GiftContent content)
    {
        // Every icon object is hidden before one is chosen, so only the object matching the
        // current type stays visible afterwards.
        if (ItemPrefab.activeInHierarchy)
            ItemPrefab.SetActive(false);
        if (SkillPrefab.activeInHierarchy)
            SkillPrefab.SetActive(false);
        if (UnitPrefab.activeInHierarchy)
            UnitPrefab.SetActive(false);
        if (WeaponPrefab.activeInHierarchy)
            WeaponPrefab.SetActive(false);
        // Type strings are matched exactly and case-sensitively, unlike ItemCard.SetupCurrency,
        // which ignores case.
        if (content.type.Equals("item"))
        {
            if (NameLabel != null)
            {
                NameLabel.text = Caption.Get("Item_" + content.value.ToString());
            }
            if (ItemPrefab != null)
            {
                ItemCard card = ItemPrefab.GetComponent<ItemCard>();
                card.Setup(content.value, StuffCardType.OnlyIcon);
                ItemPrefab.SetActive(true);
            }
        }
        else if (content.type.Equals("skill"))
        {
            if (NameLabel != null)
            {
                NameLabel.text = Caption.Get("Skill_" + content.value.ToString());
            }
            if (SkillPrefab != null)
            {
                StuffsCard card = SkillPrefab.GetComponent<StuffsCard>();
                card.Setup(content.value, StuffCardType.OnlyIcon, true);
                SkillPrefab.SetActive(true);
            }
        }
        else if (content.type.Equals("gold"))
        {
            if (NameLabel != null)
            {
                NameLabel.text = Caption.Get("Gold");
            }
            if (ItemPrefab != null)
            {
                ItemCard card = ItemPrefab.GetComponent<ItemCard>();
                // Gold and gem reuse the item icon card. SetupCurrency puts the player's current
                // balance into that card's own number label, while the gift amount goes to
                // CountLabel below.
                card.SetupCurrency(content.type);
                ItemPrefab.SetActive(true);
            }
        }
        else if (content.type.Equals("gem"))
        {
            if (NameLabel != null)
            {
                NameLabel.text = Caption.Get("Gem");
            }
            if (ItemPrefab != null)
            {
                ItemCard card = ItemPrefab.GetComponent<ItemCard>();
                card.SetupCurrency(content.type);
                ItemPrefab.SetActive(true);
            }
        }
        else if (content.type.Equals("unit"))
        {
            // Only unit gifts show the dismiss button; ResetData hides it for every other type.
            if (DismissBtn != null)
            {
                DismissBtn.SetActive(true);
            }
            if (NameLabel != null)
            {
                NameLabel.text = Caption.Get("unit_" + content.value.ToString());
            }
            if (UnitPrefab != null)
            {
                UnitsCard card = UnitPrefab.GetComponent<UnitsCard>();
                card.setOnlyHead(content.value, false, false, false);
                UnitPrefab.SetActive(true);
            }
        }
        else if (content.type.Equals("weapon"))
        {
            // The name caption is keyed by the design id taken from the weapon design table, which
            // is looked up by the gift value.
            WeaponDesignData wdd = ClientData.instance.weaponDesignTable.GetWeaponDesignData(content.value);
            if (NameLabel != null)
            {
                NameLabel.text = Caption.Get("Weapon_" + wdd.id.ToString());
            }
            if (WeaponPrefab != null)
            {
                WeaponsCard card = WeaponPrefab.GetComponent<WeaponsCard>();
                card.SetUpById(content.value, WeaponCardType.store);
                WeaponPrefab.SetActive(true);
            }
        }
        else
            Debug.LogError("this gift type can't find");
        if (CountLabel != null)
        {
            // For example, an amount of 5 shows as "x5".
            CountLabel.text = "x" + content.amount.ToString();
        }
    }
    public void SetupData(GiftsListsObject go)
    {
        SetupData(go.gift);
        // The cooldown label is left blank for gifts. The message and sender come from the gift
        // record rather than from its content.
        if (CoolDownLabel != null)
        {
            CoolDownLabel.text = string.Empty;
        }
        if (InfoLabel != null)
        {
            InfoLabel.text = go.message;
        }
        if (SenderLabel != null)
        {
            SenderLabel.text = go.from;
        }
    }
}
