/*
 * Lets the player choose how many of one material item to feed into a unit or skill upgrade, using
 * tap-and-hold buttons that repeat and speed up. The press handlers arm a timer, and Update turns
 * it into repeated AmountUp or AmountDown steps. Each step clamps the count to the item limit, the
 * amount owned and the experience still needed for the target's max level. RefreshUse then
 * recomputes this card's experience and asks the parent page to refresh its totals. OnRelease
 * disarms the timer, and every clamp calls it, so a hold stops at a limit.
 */
using UnityEngine;
public class UpgradeCard : MonoBehaviour
{
    public UpgradePage parent;
    public ItemCard itemCard;
    public UILabel UseLabel;
    public UILabel TotalExpLabel;
    public int itemID;
    public static int ItemNumLimit = 99999;
    private int totalExp = 999999;
    private int useCount;
    private bool isReachMaxLv;
    private void Start()
    {

    }

    /// <summary>
    /// startPress stays at float.MaxValue while idle, so neither check passes. After a press,
    /// onHold is set once 0.35 s pass, and because 0.35 ≥ 0.08 the first step fires in that same
    /// frame. Later steps fire every modifiedRate seconds. Steps 11–20 move by 10, steps 21–30 by
    /// 100 and later steps by 1000, with a longer interval at each tier.
    /// </summary>
    void Update()
    {
        if (!onHold && (Time.realtimeSinceStartup - startPress >= startHoldRange))
        {
            onHold = true;
        }
        if (onHold && (Time.realtimeSinceStartup - startPress >= modifiedRate))
        {
            startPress = Time.realtimeSinceStartup;
            modifiedTimes++;
            if (modifiedTimes > 30)
                modifiedRate = modifiedRate_Thou;
            else if (modifiedTimes > 20)
                modifiedRate = modifiedRate_Hund;
            else if (modifiedTimes > 10)
                modifiedRate = modifiedRate_Ten;
            if (modifiedRange > 0)
            {
                // Only the magnitude is replaced; the sign set by the press handler keeps the
                // direction.
                if (modifiedTimes > 30)
                    modifiedRange = 1000;
                else if (modifiedTimes > 20)
                    modifiedRange = 100;
                else if (modifiedTimes > 10)
                    modifiedRange = 10;
                AmountUp();
            }
            else if (modifiedRange < 0)
            {
                if (modifiedTimes > 30)
                    modifiedRange = -1000;
                else if (modifiedTimes > 20)
                    modifiedRange = -100;
                else if (modifiedTimes > 10)
                    modifiedRange = -10;
                AmountDown();
            }
        }
    }

    /// <summary>
    /// Experience per item is basicValue. For a skill upgrade it is scaled by the item's effectType
    /// entry for the skill's element, read as a percent; an element index past the list keeps the
    /// scale at 1. For example, basicValue 100, entry 150 and 3 items give floor(100 × 1.5 × 3) =
    /// 450. If the item data is missing, totalExp keeps its previous value.
    /// </summary>
    public void RefreshUse()
    {
        ItemDataObject _IObj = ClientData.GetItemData(itemID);
        if (_IObj != null)
        {
            float oneItemExp = 1.0f;
            if (parent.isUpgradeSkill())
            {
                Skill _sObj = Skill.GetSkill(parent.skillID);
                if (_sObj.Element < _IObj.effectType.Count)
                    oneItemExp = _IObj.effectType[_sObj.Element] * 0.01f;
            }
            totalExp = Mathf.FloorToInt(_IObj.basicValue * oneItemExp * useCount);
        }
        UseLabel.text = useCount.ToString();
        TotalExpLabel.text = totalExp.ToString();

        // Lets the page recompute the combined result from all cards.
        if (parent != null)
            parent.RefreshResult();
    }

    public int GetUseCount()
    {
        return this.useCount;
    }

    public int GetTotalExp()
    {
        return this.totalExp;
    }

    public void Setup(int id)
    {
        itemID = id;
        itemCard.Setup(itemID, StuffCardType.OnlyIcon);
        this.useCount = 0;
        this.totalExp = 0;
        this.RefreshUse();
    }

    public void AmountUp()
    {
        // Adds nothing while the page reports the target already at max level.
        if (parent.reachMaxLv)
            return;

        // With no hold step in progress the count rises by one; otherwise it rises by the current
        // step size.
        if (modifiedRange != 0)
            this.useCount = this.useCount + modifiedRange;
        else
            this.useCount = this.useCount + 1;
        bool isShake = false;
        // Clamps first to the global limit and then to the amount owned; either clamp marks the
        // step as refused.
        if (this.useCount > ItemNumLimit)
        {
            this.useCount = ItemNumLimit;
            isShake = true;
        }
        if (this.useCount > ClientData.instance.GetItemNum(this.itemID))
        {
            this.useCount = ClientData.instance.GetItemNum(this.itemID);
            isShake = true;
        }
		// If the combined experience passes the max-level requirement, whole items are removed
		// from this card. For a unit, 250 excess with basicValue 100 removes 2 items, and integer
		// division leaves 50 beyond the cap.
		if(parent.isUpgradeUnit())
		{
			int outOfRangeExp = this.GetOutofRangeExp();
			if(outOfRangeExp > 0){
				int outOfRangeLv = this.GetOutofRangeLevel();
				if(outOfRangeLv >= 0 ){
					ItemDataObject itemData = ClientData.GetItemData(itemID);
					this.useCount -= ( outOfRangeExp / itemData.basicValue);
				}
                isShake = true;
			}
		} else if(parent.isUpgradeSkill()) {
			// Divides by the element-scaled experience per item, as RefreshUse does; the float
			// quotient is truncated toward zero.
			int outOfRangeExp = this.GetOutofRangeExp();
			if(outOfRangeExp > 0){
				int outOfRangeLv = this.GetOutofRangeLevel();
				if(outOfRangeLv >= 0 ){
					ItemDataObject itemData = ClientData.GetItemData(itemID);
					Skill skill = Skill.GetSkill(parent.skillID);
					if(skill != null && itemData != null) {
						if (skill.Element < itemData.effectType.Count)
							this.useCount -= (int)( outOfRangeExp / (itemData.basicValue * itemData.effectType[skill.Element] * 0.01f));
						else
							this.useCount -= (int)( outOfRangeExp / (itemData.basicValue * 1.0f));
					}
				}
				isShake = true;
			}
		}
        
        // Removing excess can push the count below zero, so it is floored at 0.
        if (this.useCount < 0)
        {
            this.useCount = 0;
            isShake = true;
        }


        this.RefreshUse();

        // A clamped step ends the hold through OnRelease and plays the cancel sound; a normal step
        // plays the ok sound.
        if (isShake)
        {
            this.OnRelease();
            ButtonSFX.ins.Cancel();
        }
        else
        {           
            ButtonSFX.ins.Ok();
        }
    }

    /// <summary>
    /// Subtracts the step size, ignoring its sign, or one, and floors at zero; reaching the floor
    /// ends the hold as in AmountUp.
    /// </summary>
    public void AmountDown()
    {
        if (modifiedRange != 0)
            this.useCount = this.useCount - Mathf.Abs(modifiedRange);
        else
            this.useCount = this.useCount - 1;
        bool isShake = false;
        if (this.useCount < 0)
        {
            this.useCount = 0;
            isShake = true;
        }
        this.RefreshUse();
        if (isShake)
        {
            this.OnRelease();
            ButtonSFX.ins.Cancel();
        }
        else
        {            
            ButtonSFX.ins.Ok();
        }
    }

    public void OnPressAmountUp()
    {
        this.startPress = Time.realtimeSinceStartup;
        modifiedTimes = 0;
        modifiedRange = 1;
        modifiedRate = modifiedRate_One;
    }

    public void OnPressAmountDown()
    {
        this.startPress = Time.realtimeSinceStartup;
        modifiedTimes = 0;
        modifiedRange = -1;
        modifiedRate = modifiedRate_One;
    }

    /// <summary>
    /// Restores the idle sentinel and clears the step state so that Update stops repeating.
    /// </summary>
    public void OnRelease()
    {
        this.startPress = float.MaxValue;
        this.onHold = false;
        modifiedTimes = 0;
        modifiedRange = 0;
    }

    /// <summary>
    /// Returns the target's current exp, plus every other card's contribution, plus this card's,
    /// minus the exp needed for max level. For example, 900 + 300 + 450 − 1500 = 150 of overflow.
    /// Returns 0 when the page is in neither mode or the target is not found.
    /// </summary>
    public int GetOutofRangeExp()
    {
        int giveToThisCard = 0;
        ItemDataObject itemData = ClientData.GetItemData(itemID);
        if (itemData != null)
        {
            float oneItemExp = 1.0f;
            if (parent.isUpgradeSkill())
            {
                Skill _sObj = Skill.GetSkill(parent.skillID);
                if (_sObj.Element < itemData.effectType.Count)
                    oneItemExp = itemData.effectType[_sObj.Element] * 0.01f;
            }
            giveToThisCard = Mathf.FloorToInt(itemData.basicValue * oneItemExp * useCount);
        }
        if (parent.isUpgradeUnit())
        {
            UnitObject unit = ClientData.instance.GetUnit(parent.unitID);
            if (unit != null)
            {
                return unit.exp + parent.GetExpExceptID(this.itemID) + giveToThisCard - unit.GetLevelExp(unit.GetMaxLv());
            }
        }
        else if (parent.isUpgradeSkill())
        {
            SkillObject skill = ClientData.instance.GetSkill(parent.skillID);
            Skill skillData = Skill.GetSkill(parent.skillID);
            if (skill != null && skillData != null)
            {
                return skill.exp + parent.GetExpExceptID(this.itemID) + giveToThisCard - skill.GetLevelExp(skillData.GetMaxLv());
            }
        }
        return 0;
    }

    /// <summary>
    /// Converts the same combined exp to a level and subtracts the max level; a result of 0 or more
    /// is what AmountUp requires before it removes items.
    /// </summary>
    public int GetOutofRangeLevel()
    {
        int exp = 0;
        ItemDataObject itemData = ClientData.GetItemData(itemID);
        if (itemData != null)
        {
            float oneItemExp = 1.0f;
            if (parent.isUpgradeSkill())
            {
                Skill _sObj = Skill.GetSkill(parent.skillID);
                if (_sObj.Element < itemData.effectType.Count)
                    oneItemExp = itemData.effectType[_sObj.Element] * 0.01f;
            }
            exp = Mathf.FloorToInt(itemData.basicValue * oneItemExp * useCount);
        }
        if (parent.isUpgradeUnit())
        {
            UnitObject unit = ClientData.instance.GetUnit(parent.unitID);
            if (unit != null)
            {
                return unit.GetLevel(unit.exp + parent.GetExpExceptID(this.itemID) + exp) - unit.GetMaxLv();
            }
        }
        else if (parent.isUpgradeSkill())
        {
            SkillObject skill = ClientData.instance.GetSkill(parent.skillID);
            Skill skillData = Skill.GetSkill(parent.skillID);
            if (skill != null && skillData != null)
            {
                return skill.GetLevel(skill.exp + parent.GetExpExceptID(this.itemID) + exp) - skillData.GetMaxLv();
            }
        }
        return 0;
    }

    private bool onHold = false;
    private float startHoldRange = 0.35f;
    private float startPress = float.MaxValue;

    private float modifiedRate;
    private float modifiedRate_One = 0.08f;
    private float modifiedRate_Ten = 0.14f;
    private float modifiedRate_Hund = 0.2f;
    private float modifiedRate_Thou = 0.25f;
    private int modifiedRange = 0;
    private int modifiedTimes = 0;
}
