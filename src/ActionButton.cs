/*
 * Drives one button in the battle action bar. Setup turns it into either a skill button (icon,
 * caption, description, cooldown overlay and morale cost) or a plain command button labelled by
 * its action, and OnMouseUp sends its clicks to StageInputHandler. Skill state is read from
 * BattlePanel.CurrentUnit and Skill.GetSkill only when Setup runs, so Setup must run again when
 * the unit or its cooldowns change. SwitchCancelSkill toggles the selected look, and IsSelected
 * reads it back from the Cancel label. GetPrefabRef loads the prefab once and records where the
 * description panel sits; Setup positions descriptions from that value, which stays zero until
 * GetPrefabRef has loaded the prefab.
 */
using UnityEngine;

public class ActionButton : MonoBehaviour {

    public static Vector3 offset = new Vector3(270, 0, 0);
    public static Vector3 scale = Vector3.one;
    public static float delay = 0.01f;
    public static float delayDelta = 0.05f;

    public static Vector3 tweenStartOffset = new Vector3(0, -500, 0);

    /// <summary>
    /// Every button's Start and Update clear this at the start of each frame.
    /// </summary>
    public static bool actionButtonClicked;

    public static bool blockUnitSelection;

    // pre-defined color for fixed skill overlayer
    public static Color bannedFixedC = new Color(0.5f, 0.5f, 0.3f);
    public static Color fixedC = new Color(1, 1, 0.5f);

    // pre-defined color for banned skill overlayer
    public static Color bannedC = new Color(0.46f, 0.46f, 0.46f);
    public static Color normalC = new Color(1, 1, 1); // normal skill overlayer

    public GameObject BoostGO;
    public UISprite Icon;
    public UILabel cap;
    public UILabel Num;
    public UILabel MoraleCostLabel; // skill morale cost
    public UISprite CDImage;
    public UILabel CDLabel;

    public UILabel skillDescLabel;
    public GameObject descObj;
    public UILabel Cancel;
    public UISprite Frame;
    public GameObject GlowFrame;
	public GameState.Actions Actions;
    public int ActionID;
    public Unit.EquipSkill equippedSkill;
    public bool IsFixedSkill;

    public bool skillBanned = false;

    /// <summary>
    /// Shared by all buttons and captured from Icon on the first Setup call. Setup restores it
    /// whenever a skill icon leaves the atlas null.
    /// </summary>
    static UIAtlas defaultAtlas = null;

    /// <summary>
    /// -1 marks a button that is not a skill button. OnMouseUp only checks castability when this is
    /// 0 or more.
    /// </summary>
    int _skillID = -1;
    public static GameObject prefab = null;

    /// <summary>
    /// Local position of the description panel in the prefab, read once by GetPrefabRef.
    /// </summary>
    static Vector3 DesOrigPos;

    /// <summary>
    /// Loads the prefab from Resources on the first call and caches it. The description position is
    /// read only during that first load, from the prefab's own ActionButton component.
    /// </summary>
    public static GameObject GetPrefabRef()
    {
        if (prefab == null)
        {
            prefab = Resources.Load("UI/ActionButton") as GameObject;
            var comp = prefab.GetComponent<ActionButton>();
            if (comp != null)
            {
                DesOrigPos = comp.descObj.transform.localPosition;
            }
        }

        return prefab;
    }

    public static bool IsClicked()
    {
        return blockUnitSelection;
    }

	// Use this for initialization
	void Start () {
        actionButtonClicked = false;
	}
	
	// Update is called once per frame
	void Update () {
        actionButtonClicked = false;
        if (CDImage.gameObject.activeSelf)
        {
            // Sin runs from -1 to 1, so alpha swings 0.125 either side of 0.5, with one full cycle
            // about every 2.09 seconds (2π/3).
            var alpha = 0.5f + Mathf.Sin(Time.time * 3f) * 0.125f; // blink from 0.375~0.625
            CDImage.alpha = alpha;
        }
	}

    /// <summary>
    /// Checks run in order. An open message box swallows the click. A skill that cannot be cast
    /// plays the select sound and reports a bypassed click. A banned skill only raises the
    /// handler's flag. Anything else plays the add sound and is passed to ButtonClicked.
    /// </summary>
    public void OnMouseUp()
    {
        // special check for message box open
        if (StageMode.instance.MsgBox.showing)
        {
            return;
        }

        // special check for CD skill
        if (_skillID != -1)
        {
            // Castability is read again from the current unit at click time, so a click does not
            // depend on the cooldown overlay built during Setup.
            var curUnit = BattlePanel.CurrentUnit;
            var canCast = curUnit.CanSkillCast(_skillID);

            if (!canCast)
            {
                SystemSFX.GetInstance().Play("SFX/System/select");
                StageInputHandler.GetInstance().ButtonClickedByPassed(this);
                return;
            }
        }

        if (Actions == GameState.Actions.Skill && skillBanned)
        {
            StageInputHandler.GetInstance().ExButtonClickFlag(); // clicked, but not processed
        }
        else
        {
            SystemSFX.GetInstance().Play("SFX/System/add");
            StageInputHandler.GetInstance().ButtonClicked(this);
        }
    }

    /// <summary>
    /// Command actions, and Skill with a negative id, take the second branch: it resets _skillID to
    /// -1 and shows only the Cancel label as text. skillBanned is set only in the skill branch, so
    /// a reused button keeps its earlier value.
    /// </summary>
    public void Setup(GameState.Actions ac, int skillID = -1, bool banned = false)
    {
        // Captured before the skill branch below can reassign Icon.atlas.
        if (defaultAtlas == null)
        {
            defaultAtlas = Icon.atlas;
        }

        Actions = ac;

        if (ac == GameState.Actions.Skill && skillID >= 0)
        {
            skillBanned = banned;
            _skillID = skillID;
            Cancel.text = Caption.Get("ActionCancel");

            Frame.spriteName = "box_01_1";

            //Captions
            cap.text = Caption.Get("Skill_" + skillID);

            // Icon source
            string path;
            string name;
            // A skill with an external icon mapping uses the stage's skill atlas and the mapped
            // sprite name. Any other skill uses a zero-padded name in the current atlas, so id 7
            // gives skill_007.
            if (ClientData.extIconsMap.GetPathAndName(IconType.Skill, skillID, out path, out name))
            {
                Icon.atlas = StageMode.instance.SkillAtlas;
                Icon.spriteName = name;
            }
            else
            {
                Icon.spriteName = string.Format("skill_{0:000}", skillID);
            }

            // StageMode's SkillAtlas may be null, in which case the default atlas is put back.
            if (Icon.atlas == null)
            {
                Icon.atlas = defaultAtlas;
            }

            StuffsCard.CheckSkillIcon(Icon, skillID);

            skillDescLabel.text = Caption.Get("Skill_Info_" + skillID);
            descObj.SetActive(false);
            GlowFrame.SetActive(false);
            Icon.gameObject.SetActive(true);
            cap.gameObject.SetActive(true);
            Cancel.gameObject.SetActive(false);
            // The banned tint goes on the frame, icon, caption and count; the morale check further
            // down sets Icon.color again.
            Frame.color = !banned ? normalC : bannedC;
            Icon.color = !banned ? normalC : bannedC;
            cap.color = !banned ? normalC : bannedC;
            Num.color = !banned ? normalC : bannedC;

            // Moves the description panel left by the button's own x, so the panels of all buttons
            // land at the same spot in the parent. For example, an original x of 100 with the
            // button at 270 gives -170.
            var offsetV = DesOrigPos;
            offsetV.x = DesOrigPos.x - this.transform.localPosition.x;
            descObj.transform.localPosition = offsetV;

            // CD time
            var curUnit = BattlePanel.CurrentUnit;
            var remainCDTime = curUnit.GetSkillCDTime(skillID);
            var totalCDTime = Skill.GetSkill(skillID).CDTime;

            var canCast = curUnit.CanSkillCast(skillID);
            var hasEnoughMorale = curUnit.HasEnoaghMorale(skillID);
            if (canCast)
            {
                CDImage.gameObject.SetActive(false);
                CDLabel.gameObject.SetActive(false);
            }
            else
            {
                // Fraction of the cooldown still left, so 2 of 5 turns gives a 0.4 fill. It is
                // applied only while turns remain; a skill that cannot be cast with no turns left
                // shows an empty overlay and no label.
                var fillAmount = (float)remainCDTime / (float)totalCDTime;
                CDImage.gameObject.SetActive(true);
                CDLabel.gameObject.SetActive(true);

                if (remainCDTime > 0)
                {
                    CDLabel.text = remainCDTime.ToString() + "T";
                    CDImage.fillAmount = fillAmount;
                }
                else
                {
                    CDLabel.text = string.Empty;
                    CDImage.fillAmount = 0;
                }
            }

            // Boost text
            if (!hasEnoughMorale)
            {
                // BoostGO stays visible only when the unit has enough morale, the skill costs
                // morale and the skill can be cast. Each of the three checks only ever hides it.
                BoostGO.SetActive(false);
                Icon.color = new Color(0.75f, 0.21f, 0.21f);
            }
            else
            {
                BoostGO.SetActive(true);
                Icon.color = new Color(1, 1, 1);
            }

            // Hide PLUS if no cost
            if (Skill.GetSkill(skillID).MoraleCost <= 0)
            {
                BoostGO.SetActive(false);
            }

            // Hide PLUS if skill in CD
            if (!canCast)
            {
                BoostGO.SetActive(false);
            }

            // Morale cost
            if (Skill.GetSkill(skillID).MoraleCost > 0)
            {
                MoraleCostLabel.transform.parent.gameObject.SetActive(true);
                // Shown as a negative number, so a cost of 3 reads -3. The label's parent is
                // toggled, so the whole cost badge hides when the cost is zero or less.
                MoraleCostLabel.text = "-" + Skill.GetSkill(skillID).MoraleCost;
            }
            else
            {
                MoraleCostLabel.transform.parent.gameObject.SetActive(false);
            }
        }
        else
        {
            _skillID = -1;
            // OK has its own frame sprite, and every other command shares box_01_0. An action not
            // named here keeps whatever Cancel text the button already had.
            if (ac == GameState.Actions.OK)
            {
                Frame.spriteName = "box_01_3";
                Cancel.text = Caption.Get("ActionYes");
            }
            else
            {
                Frame.spriteName = "box_01_0";
                if (ac == GameState.Actions.Stay)
                {
                    Cancel.text = Caption.Get("ActionStay");
                }
                else if (ac == GameState.Actions.End)
                {
                    Cancel.text = Caption.Get("ActionSongStop");
                }
                else if (ac == GameState.Actions.KeepSinging)
                {
                    Cancel.text = Caption.Get("ActionSongContinue");
                }
                else if (ac == GameState.Actions.Cancel)
                {
                    Cancel.text = Caption.Get("ActionCancel");
                }
            }

            // Morale cost
            MoraleCostLabel.transform.parent.gameObject.SetActive(false);

            descObj.SetActive(false);
            GlowFrame.SetActive(false);
            Icon.gameObject.SetActive(false);
            cap.gameObject.SetActive(false);
            Cancel.gameObject.SetActive(true);
            CDImage.gameObject.SetActive(false);
            CDLabel.gameObject.SetActive(false);
            BoostGO.SetActive(false);

        }
    }

    /// <summary>
    /// Shows or hides the selected state: the glow frame and the Cancel label together, and the
    /// description panel only for skill buttons.
    /// </summary>
    public void SwitchCancelSkill(bool showCancel)
    {
        GlowFrame.SetActive(showCancel);
        Cancel.gameObject.SetActive(showCancel);
        descObj.SetActive(showCancel && Actions == GameState.Actions.Skill);
    }

    /// <summary>
    /// Selection is inferred from the Cancel label being active. Setup leaves Cancel shown on
    /// command buttons, so this returns true for them right after Setup.
    /// </summary>
    public bool IsSelected()
    {
        return Cancel.gameObject.activeSelf;
    }
}
