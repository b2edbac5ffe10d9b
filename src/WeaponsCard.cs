/*
 * Shows one weapon, either an owned instance found by UID or a design entry found by ID, and
 * handles touches on it. Setup and SetUpById both clear the card with ResetData before SetupData
 * fills the icon, stars, name, level, skill text, type, lock and rarity border. A press held for
 * 0.2 s on the most recently pressed card opens the weapon detail panel. A mostly horizontal drag
 * moves a separate proxy card, and dropping it on a slot card fires onMoveDone. SelectCard
 * switches the selected look.
 */
using UnityEngine;

public class WeaponsCard : MonoBehaviour
{

    #region Data

    // UI
    public UISprite BorderSprite;
    public UISprite IconSprite;
    public UILabel NameLabel;
    public UIStarCount Rare;
    public UILabel LvLabel;
    public UILabel TypeLabel;
    public UISprite TypeSprite;
    public UILabel InfoLabel;
    public UISprite BGSprite;
    public UISprite CardSelectTagSprite;

    // other UI
    public SelectBorder selector;
    public WeaponSubPanel weaponInfo;
    /// <summary>
    /// Invoked when a drag ends over a slot card, with the dragged card as source and the slot as
    /// target.
    /// </summary>
    public delegate void OnMoveDone(WeaponsCard source, WeaponsCard target);
    public OnMoveDone onMoveDone;
    public LockCard LockPic;
    public MyUnitSprite unitHead;

    // data
    public string UID;
    public int weaponID;
    public WeaponCardType sType;
    public bool isSelect;
    public bool isFixedSkill;
    public bool isSlot;
    #endregion

    #region function

    private bool canDrag;
    private UIDragScrollView mDragScrollView;
    /// <summary>
    /// Unit holding this weapon; it is compared with -1 before the unit head is shown, and it is
    /// passed to the detail panel.
    /// </summary>
    private int unitID = -1;
    /// <summary>
    /// Proxy card that follows the finger during a move, taken in Start from the UIDragObject's
    /// target.
    /// </summary>
    private WeaponsCard draggingWeaponCard;

    private bool isFirstPress;
    /// <summary>
    /// Last card pressed, shared by all cards, so only that card's Update can open the detail
    /// panel.
    /// </summary>
    private static WeaponsCard weaponCard;

    private string OutofRangeColor = "E42217";

    // The icon atlas the card was built with, used when no external icon map entry applies.
    private UIAtlas defaultIconAtlas;

    private void Start()
    {
        mDragScrollView = GetComponent<UIDragScrollView>();

        UIDragObject dragObj = GetComponent<UIDragObject>();
        if (dragObj != null)
        {
            draggingWeaponCard = dragObj.target.GetComponent<WeaponsCard>();
        }
    }

    private void Update()
    {
        // Opens the panel once per press, on the first frame pressTime reaches 0.2 while the touch
        // is still down. isFirstPress is then cleared. A release sets isPress false, so a short
        // tap never opens it.
        if (BackpackPage.isPress && BackpackPage.pressTime >= 0.2f && weaponInfo != null && isFirstPress && weaponCard != null && weaponCard == this)
        {
            isFirstPress = false;

            ButtonSFX.ins.Open();

            weaponInfo.Setup(UID, this.unitID, string.Empty);
            weaponInfo.gameObject.SetActive(true);            
			weaponInfo.TheGrid.repositionNow=true;
        }
    }

    /// <summary>
    /// Shows either the unit head or the rarity stars, never both; does nothing when there is no
    /// unit head.
    /// </summary>
    public void setUnitHeadChange(bool bHead)
    {
        if (unitHead != null)
        {
            unitHead.gameObject.SetActive(!bHead);
            Rare.gameObject.SetActive(bHead);
        }
    }
    protected void OnDragStart()
    {
        // canDrag stays false after a vertical start, so a later drag start in the same gesture
        // can still begin the move.
        if (draggingWeaponCard != null && !canDrag)
        {
            Vector2 deltaDragVector = UICamera.currentTouch.totalDelta;

            // Movement that is mostly vertical is left to the scroll view.
            if (Mathf.Abs(deltaDragVector.x) < Mathf.Abs(deltaDragVector.y))
            {
                return;
            }

            // disable can't drag scroll view
            if (mDragScrollView != null)
                mDragScrollView.enabled = false;

            // The proxy is placed at the sum of this card's, its parent's and its grandparent's
            // local positions, then offset by the drag so far.
            draggingWeaponCard.transform.localPosition = this.transform.localPosition + this.transform.parent.localPosition + this.transform.parent.parent.localPosition;
            draggingWeaponCard.transform.localPosition += new Vector3(deltaDragVector.x, deltaDragVector.y, 0);

            // Stops UIDragObject from moving this card; only the proxy follows the finger.
            GetComponent<UIDragObject>().CancelMovement();

            // enable dragging card
            if (!draggingWeaponCard.gameObject.activeSelf)
            {
                draggingWeaponCard.Setup(this.UID, this.sType);
                draggingWeaponCard.gameObject.SetActive(true);
            }

            canDrag = true;
        }
    }

    void OnDrag()
    {
    }

    void OnDragEnd()
    {
        // Runs only for a move begun in OnDragStart. The scroll view is re-enabled and canDrag
        // cleared whether or not the drop hit a slot.
        if (draggingWeaponCard != null && canDrag)
        {
            if (draggingWeaponCard.gameObject.activeSelf)
            {
                // disable dragging card
                draggingWeaponCard.gameObject.SetActive(false);


                bool fail = true;
                if (UICamera.hoveredObject != null)
                {
                    // A drop counts only on a WeaponsCard marked isSlot.
                    WeaponsCard checkCard = UICamera.hoveredObject.GetComponent<WeaponsCard>();
                    if (checkCard != null && checkCard.isSlot)
                    {
                        if (this.onMoveDone != null)
                            this.onMoveDone(this, checkCard);
                        fail = false;
                    }
                }

                if (fail)
                {
                    draggingWeaponCard.gameObject.SetActive(false);
                }
            }
            // enable can't drag scroll view
            if (mDragScrollView != null)
                mDragScrollView.enabled = true;
            canDrag = false;
        }

    }
    void OnPress(bool pressedDown)
    {
        // Runs on both press and release. pressTime restarts, isPress follows the touch, and this
        // card becomes the shared weaponCard that Update checks.
        BackpackPage.pressTime = 0;
        BackpackPage.isPress = pressedDown;
        this.isFirstPress = true;
        weaponCard = this;
    }
    #endregion

    #region select card

    readonly private float selectedAlpha = 1.0f;
    readonly private float deselectedAlpha = 0.3f;
    readonly private float deselectedFontAlpha = 0.5f;

    /// <summary>
    /// Does nothing without a selector. Sprite names change on every call, but alpha changes only
    /// when needAlpha is set. Deselected text drops to 0.5 alpha and the tag to 0.3.
    /// </summary>
    public void SelectCard(bool selected, bool needAlpha = false)
    {
        if (selector == null)
            return;

        isSelect = selected;
        selector.SetSelect(isSelect);

        if (selected)
        {
            if (CardSelectTagSprite != null)
            {
                CardSelectTagSprite.spriteName = "board_00_1";
                if (needAlpha)
                    CardSelectTagSprite.alpha = selectedAlpha;
            }

            if (needAlpha)
            {
                if (NameLabel != null)
                    NameLabel.alpha = selectedAlpha;

                if (TypeLabel != null)
                    TypeLabel.alpha = selectedAlpha;

                if (InfoLabel != null)
                    InfoLabel.alpha = selectedAlpha;
            }
        }
        else
        {
            if (CardSelectTagSprite != null)
            {
                CardSelectTagSprite.spriteName = "board_00_2";
                if (needAlpha)
                    CardSelectTagSprite.alpha = deselectedAlpha;
            }

            if (needAlpha)
            {
                if (NameLabel != null)
                    NameLabel.alpha = deselectedFontAlpha;

                if (TypeLabel != null)
                    TypeLabel.alpha = deselectedFontAlpha;

                if (InfoLabel != null)
                    InfoLabel.alpha = deselectedFontAlpha;
            }
        }
    }
    #endregion

    #region setup
    public bool Setup(string uid, WeaponCardType type)
    {
        this.ResetData();

        this.sType = type;

        this.UID = uid;
        // Tries the equipment on the unit holding the UID first, then the general weapon list. A
        // UID found in neither hides the card. A missing design row returns false without hiding
        // the card, which ResetData has already emptied.
        unitID = ClientData.instance.weaponSystem.GetUnitIDByEquipment(this.UID);
        WeaponObject wObj = ClientData.instance.weaponSystem.GetEquipment(this.UID, unitID);
        if (wObj == null)
            wObj = ClientData.instance.weaponSystem.GetWeapon(this.UID);

        if (wObj == null)
        {
            this.gameObject.SetActive(false);
            Debug.LogWarning("weaponUID:" + this.UID + " cannot found.");
            return false;
        }
        this.weaponID = wObj.id;
        WeaponDesignData weapondata = ClientData.instance.weaponDesignTable.GetWeaponDesignData(this.weaponID);
        if (wObj != null && weapondata != null)
        {
            if (unitID != -1 && unitHead != null)
            {
                // The main unit's head is built from the player's avatar data instead of its unit
                // ID.
                if (UnitDataObject.IsMyMainUnit(unitID))
                {
                    unitHead.Setup(ClientData.instance.AvatarData);
                }
                else
                {
                    unitHead.Setup(unitID, false);
                }
            }
            this.SetupData(wObj, weapondata);
            return true;
        }
        else
        {
            Debug.LogWarning("weaponID:" + this.weaponID + " cannot found in table.");
            return false;
        }
    }

    /// <summary>
    /// Builds a card from a design ID alone, with no owned instance, so level, lock and unit head
    /// stay unset; the type defaults to store.
    /// </summary>
    public bool SetUpById(int weaponid, WeaponCardType type = WeaponCardType.store)
    {

        this.ResetData();

        this.sType = type;

        this.weaponID = weaponid;
        WeaponDesignData weapondata = ClientData.instance.weaponDesignTable.GetWeaponDesignData(this.weaponID);
        if (weapondata != null)
        {
            this.SetupData(null, weapondata);
            return true;
        }
        else
        {
            Debug.LogWarning("weaponID:" + this.weaponID + " cannot found in table.");
            return false;
        }
    }
    /// <summary>
    /// The first call saves the icon sprite's starting atlas in defaultIconAtlas before clearing
    /// it. SetupData falls back to that atlas, so ResetData must run first, as both setup methods
    /// do.
    /// </summary>
    public void ResetData()
    {
        this.UID = string.Empty;
        this.weaponID = 0;
        if (IconSprite != null)
        {
            if (defaultIconAtlas == null)
                defaultIconAtlas = IconSprite.atlas;
            IconSprite.atlas = null;
            IconSprite.spriteName = string.Empty;
        }

        if (Rare != null)
        {
            Rare.star = 0;
            Rare.Modify();
        }
        if (BorderSprite != null)
            BorderSprite.spriteName = "box_weapon_00";

        if (NameLabel != null)
            NameLabel.text = string.Empty;


        if (LvLabel != null)
            LvLabel.text = string.Empty;

        if (TypeLabel != null)
            TypeLabel.text = string.Empty;

        if (InfoLabel != null)
            InfoLabel.text = string.Empty;

        if (TypeSprite != null)
            TypeSprite.spriteName = string.Empty;

        if (LockPic != null)
            LockPic.SetShow(false);
    }

    /// <summary>
    /// wObj is null in the design-only case from SetUpById; every instance-specific field is
    /// guarded by that check.
    /// </summary>
    public void SetupData(WeaponObject wObj, WeaponDesignData weapondata)
    {

        string atlasPath, spriteName;
        if (IconSprite != null)
        {
            // An external icon map entry supplies its own atlas and sprite. Otherwise the default
            // atlas is used with a sprite named from the design ID, for example weapon_icon_12 for
            // ID 12.
            if (ClientData.extIconsMap.GetPathAndName(IconType.Weapon, this.weaponID, out atlasPath, out spriteName))
            {
                IconSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(atlasPath);
                IconSprite.spriteName = spriteName;
            }
            else
            {
                IconSprite.atlas = defaultIconAtlas;
                IconSprite.spriteName = string.Format("weapon_icon_{0}", weapondata.id);
            }
        }

        if (Rare != null)
        {
            Rare.star = weapondata.rare;
            Rare.Modify();
        }

        if (NameLabel != null)
            NameLabel.text = Caption.Get("Weapon_" + weapondata.id.ToString());

        if (LvLabel != null && wObj != null)
            LvLabel.text = "等级." + wObj.lv.ToString();

        if (TypeLabel != null)
        {
            // NoTypeLabel blanks the label. An owned weapon outside the store shows its own skill,
            // or a blank when that skill is negative. Store and design-only cards show the
            // design's skill, or keep the label ResetData emptied.
            if (this.sType == WeaponCardType.NoTypeLabel)
            {
                TypeLabel.text = string.Empty;
            }
            else if (wObj != null && sType != WeaponCardType.store)
            {
                if (wObj.skill >= 0)
                    TypeLabel.text = string.Format(Caption.Get("Of"), Skill.GetSkill(wObj.skill).Name);
                else
                    TypeLabel.text = string.Empty;
            }
            else
            {
                int skillId = ClientData.instance.weaponDesignTable.GetDesignDataOneSkill(weapondata.id);
                if (skillId != -1)
                {
                    TypeLabel.text = string.Format(Caption.Get("Of"), Skill.GetSkill(skillId).Name);
                }
            }
        }



        if (InfoLabel != null)
        {
            // Uses the instance's skill when owned and the design's skill otherwise; if neither
            // applies, the text stays empty from ResetData.
            if (wObj != null)
            {
                if (wObj.skill >= 0)
                    InfoLabel.text = Caption.Get("Skill_Info_" + Skill.GetSkill(wObj.skill).id.ToString());
            }
            else
            {
                int skillId = ClientData.instance.weaponDesignTable.GetDesignDataOneSkill(this.weaponID);
                if (skillId > -1)
                    InfoLabel.text = Caption.Get("Skill_Info_" + Skill.GetSkill(skillId).id.ToString());
            }
        }

        if (TypeSprite != null)
            TypeSprite.spriteName = string.Format("weapon_type_{0}", weapondata.type);

        // The lock icon is shown only for owned instances; ResetData hid it otherwise.
        if (LockPic != null && wObj != null)
        {
            LockPic.SetShow(true);
            LockPic.SetLock(wObj.locked);
        }

        if (BorderSprite != null)
        {
            // Rarity above 4 gives box_weapon_03, 4 gives 02, 3 gives 01 and anything lower gives
            // 00.
            if (weapondata.rare > 4)
            {
                BorderSprite.spriteName = "box_weapon_03";
            }
            else if (weapondata.rare > 3)
            {
                BorderSprite.spriteName = "box_weapon_02";
            }
            else if (weapondata.rare > 2)
            {
                BorderSprite.spriteName = "box_weapon_01";
            }
            else
            {
                BorderSprite.spriteName = "box_weapon_00";
            }

        }


    }
    #endregion
}
