/*
 * Draws an item as an icon card, or a currency balance in the same layout. Setup resets and then
 * fills two groups of fields: the look (icon, name, rarity stars, border) through ResetStatus and
 * SetupStatus, and the numbers (owned count, description) through ResetData and SetupData. Icons
 * come from an external atlas when the icon map has an entry for the item, and otherwise from a
 * default atlas shared by every instance. SetupCurrency replaces the item path with a currency
 * icon and the player's balance of that currency.
 */
using UnityEngine;

public class ItemCard : MonoBehaviour {
    public UISprite BorderSprite;
    public UISprite IconSprite;
    public UISprite CurrencySprite;
    public UILabel NameLabel;
    public UIStarCount Rare;
    public UILabel NumLabel;
    public UILabel InfoLabel;

    public UISprite BGSprite;
    public string FixedBGSprite = "board_00_2";
    public string EquipBGSprite = "board_00_1";
    public string SelectBGSprite = "board_00";

    public SelectBorder selector;
    public int itemID;
    public StuffCardType sType;

    public bool isSelect = false;

    /// <summary>
    /// Static, so it is captured once from the first card's IconSprite and then shared by every
    /// ItemCard as the fallback after an external atlas has been swapped in.
    /// </summary>
    static UIAtlas defaultAtlas = null;

    // Use this for initialization
    void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}

    void Awake()
    {
        if (defaultAtlas == null)
        {
            defaultAtlas = IconSprite.atlas;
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


    public void Setup(int id, StuffCardType type)
    {
        itemID = id;
        sType = type;

        ResetStatus();
        ResetData();
        // An id with no Item record leaves the card in the blank state set by the two resets
        // above.
        Item item = Item.getItemById(itemID);
        if (item != null)
        {
            SetupStatus(item);
            SetupData();
        }
    }
    public void SetupCurrency(string type)
    {
        ResetStatus();
        int _num = 0;
        // Matching ignores case, so "Gold" and "gold" both read the gold balance; any other string
        // leaves the count at 0 after the warning.
        if (type.ToLower().Equals("gold"))
        {
            _num = ClientData.instance.UserData.gold;
        }
        else if (type.ToLower().Equals("gem"))
        {
            _num = ClientData.instance.UserData.gem;
        }
        else if (type.ToLower().Equals("karma"))
        {
            _num = ClientData.instance.UserData.karma;
        }
        else
        {
            Debug.LogWarning("Wrong Currency Type : " + type);
        }

        if (CurrencySprite != null)
        {
            CurrencySprite.spriteName = GetCurrencyForItemName(type);
        }

        if (NumLabel != null)
        {
            NumLabel.text = _num.ToString();;
        }
    }
    public void ResetStatus()
    {
        if (IconSprite != null)
        {
            IconSprite.spriteName = string.Empty;
        }
        if (NameLabel != null)
        {
            NameLabel.text = string.Empty;
        }
        if (Rare != null)
        {
            Rare.star = 0;
            Rare.Modify();
        }
        // Resets the border to the rarity-0 circle border, the counterpart of the rarity-based
        // border set in SetupStatus.
        BorderSprite.spriteName = UnitsCard.GetCircleBorderName(0);
        if (CurrencySprite != null)
        {
            CurrencySprite.spriteName = string.Empty;
        }
    }
    public void SetupStatus(Item item)
    {
        if (defaultAtlas == null)
        {
            defaultAtlas = IconSprite.atlas;
        }

        if (IconSprite != null)
        {
            string path;
            string spriteName;
            // Prefers an external icon from the icon map; otherwise it uses the default atlas with
            // the generated item_icon name.
            if (ClientData.extIconsMap.GetPathAndName(IconType.Item, itemID, out path, out spriteName))
            {
                IconSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(path);
                IconSprite.spriteName = spriteName;
            }
            else
            {
                IconSprite.atlas = defaultAtlas;
                IconSprite.spriteName = GetItemIconName(itemID);
            }

            // Also falls back when the external atlas failed to load, so a failed load still ends
            // on the default atlas and the generated name.
            if (IconSprite.atlas == null)
            {
                IconSprite.atlas = defaultAtlas;
                IconSprite.spriteName = GetItemIconName(itemID);
            }
        }
        if (NameLabel != null)
        {
            NameLabel.text = Caption.Get("Item_" + itemID.ToString());
        }
        if (Rare != null)
        {
            Rare.star = item.rare;
            Rare.Modify();
        }
        BorderSprite.spriteName = UnitsCard.GetCircleBorderName(item.rare);
        if (CurrencySprite != null)
        {
            CurrencySprite.spriteName = string.Empty;
        }
    }

    public void ResetData()
    {
        if (NumLabel != null)
        {
            NumLabel.text = string.Empty;
        }
        if (InfoLabel != null)
        {
            InfoLabel.text = string.Empty;
        }
    }
    public void SetupData()
    {
        if (NumLabel != null)
        {
            // Shows the owned quantity; for example, holding 3 gives "x3".
            NumLabel.text = "x" + ClientData.instance.GetItemNum(itemID).ToString();
        }
        if (InfoLabel != null)
        {
            InfoLabel.text = Caption.Get("Item_Info_" + itemID.ToString());
        }
    }

    public static string GetItemIconName(int id)
    {
        // Ids below 100 are padded to two digits: 7 gives item_icon_07, 42 gives item_icon_42 and
        // 123 gives item_icon_123.
        string itemIconSuffix = (id >= 100) ? id.ToString() : string.Format("{0:00}", id);
        return "item_icon_" + itemIconSuffix;
    }
    public static string GetCurrencyForItemName(string type)
    {
        if (!string.IsNullOrEmpty(type))
        {
            // For example, "Gem" gives icon_gem1, while null or empty gives an empty name.
            return "icon_" + type.ToLower() + "1";
        }
        else
        {
            return string.Empty;
        }
    }
}
