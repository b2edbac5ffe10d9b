/*
 * Fills a teammate card from the client's stored unit data and lets the player flip between a
 * stats panel and a skills panel. Setup clears every label through ResetAllProperty, then, for a
 * non-negative ID, writes the unit's eight stats, three skill slots and passive skill as caption
 * text. Each skill slot is tinted to show whether it is empty, holds that slot's default skill, or
 * holds another skill. SwitchStatus is separate from Setup and only swaps which panel object is
 * active.
 */
using UnityEngine;

public class TeammateCard : MonoBehaviour
{
    /// <summary>
    /// Set by Setup after the labels are cleared; a negative value leaves the card blank.
    /// </summary>
    public int unitID;

    public UnitsCard unitHead;

    public GameObject StatusAbility;
    public GameObject StatusSkill;
    public UILabel HP;
    public UILabel Attack;
    public UILabel Defence;
    public UILabel MagicPower;
    public UILabel Dodge;
    public UILabel Accuracy;
    public UILabel CriticalHit;
    public UILabel Move;

    public UILabel Skill1;
    public UILabel Skill2;
    public UILabel Skill3;
    public UILabel PSkill;

    static Color skillEquipColor = new Color(1f, 1f, 1f, 1f);
    /// <summary>
    /// Pale yellow tint for a slot whose skill equals that slot's default skill.
    /// </summary>
    static Color skillFixColor = new Color(0.997f, 0.997f, 0.5f, 1f);
    /// <summary>
    /// Grey, partly transparent tint for an empty slot.
    /// </summary>
    static Color skillBadColor = new Color(0.7f, 0.7f, 0.7f, 0.7f);    

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void SwitchStatus()
    {
        // The skills panel takes the ability panel's old state, so the two end up opposite: if
        // abilities were showing, they hide and skills show.
        bool activeStatusAbility = StatusAbility.activeInHierarchy;
        StatusAbility.SetActive(!activeStatusAbility);
        StatusSkill.SetActive(activeStatusAbility);
    }

    /// <summary>
    /// ResetAllProperty clears only text, so tints from an earlier unit stay until a slot is filled
    /// again here.
    /// </summary>
    public void Setup(int id)
    {
        ResetAllProperty();
        unitID = id;

        if (unitID >= 0)
        {
            UserDataObject userData = ClientData.instance.UserData;
            UnitObject unitObj = userData.GetUnitObjByID(unitID);
            HP.text = unitObj.GetHp().ToString();
            Attack.text = unitObj.GetAttack().ToString();
            Defence.text = unitObj.GetDefence().ToString();
            MagicPower.text = unitObj.GetMagicPower().ToString();
            Dodge.text = unitObj.GetDodge().ToString();
            Accuracy.text = unitObj.GetHitRate().ToString();
            CriticalHit.text = unitObj.GetCritHit().ToString();
            Move.text = unitObj.GetMove().ToString();
            // A negative skill value means an empty slot. Example: skill1 = 5 and
            // GetDefaultSkill(0) = 5 gives the yellow tint and caption key "Skill_5"; skill1 = -1
            // gives "Skill_None" in grey.
            if (unitObj.skill1 >= 0)
            {
                Skill1.color = skillEquipColor;
                if (unitObj.skill1 == unitObj.GetDefaultSkill(0) && unitObj.GetDefaultSkill(0) != -1)
                {
                    Skill1.color = skillFixColor;
                }

                Skill1.text = Caption.Get("Skill_" + unitObj.skill1.ToString());
            }
            else
            {
                Skill1.text = Caption.Get("Skill_None");
                Skill1.color = skillBadColor;
            }
            if (unitObj.skill2 >= 0)
            {
                Skill2.color = skillEquipColor;
                if (unitObj.skill2 == unitObj.GetDefaultSkill(1) && unitObj.GetDefaultSkill(1) != -1)
                {
                    Skill2.color = skillFixColor;
                }
                Skill2.text = Caption.Get("Skill_" + unitObj.skill2.ToString());
            }
            else
            {
                Skill2.text = Caption.Get("Skill_None");
                Skill2.color = skillBadColor;
            }
            if (unitObj.skill3 >= 0)
            {
                Skill3.color = skillEquipColor;
                if (unitObj.skill3 == unitObj.GetDefaultSkill(2) && unitObj.GetDefaultSkill(2) != -1)
                {
                    Skill3.color = skillFixColor;
                }
                Skill3.text = Caption.Get("Skill_" + unitObj.skill3.ToString());
            }
            else
            {
                Skill3.text = Caption.Get("Skill_None");
                Skill3.color = skillBadColor;
            }

            // The passive skill comes from the unit data looked up by ID rather than the user's
            // unit object; if none is found the label keeps its cleared text.
            UnitDataObject enemyData = ClientData.GetUnitData(unitID);
            if (enemyData != null)
            {
                PSkill.text = Caption.Get("P_Skill_" + enemyData.passiveSkill);
            }
        }
    }

    public void ResetAllProperty()
    {
        HP.text = "";
        Attack.text = "";
        Defence.text = "";
        MagicPower.text = "";
        Dodge.text = "";
        Accuracy.text = "";
        CriticalHit.text = "";
        Move.text = "";

        Skill1.text = "";
        Skill2.text = "";
        Skill3.text = "";
        PSkill.text = "";
    }
}
