/*
 * Shows a showcase of units built from a list of ids and animates the panels around it. Initialize
 * turns the ids into unit data records and resets the cycle index. SetupUI then moves to the next
 * record and fills the model viewer, weapon slots, unit sprite, labels and stat numbers from it.
 * FadeIn and FadeOut tween the name panel, info panel, unit camera and sprite panel between fixed
 * positions and alpha values. Close stops the coroutine started by QwQ, plays FadeOut and destroys
 * the loaded model and the children under the viewer's Maker transform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Holoville.HOTween;

public class GachaShowWheel : MonoBehaviour
{
    public UIWidget ModelViewerRect;
    public ModelViewer ModelFrame;
    public Camera cam;
    public UIPanel NamePanel;
    public UIPanel InfoPanel;

    public MyUnitSprite UnitSprite;
    public Camera UCamera;

    public GameObject StatusGO;
    public GameObject SkillGO;
    public GameObject GO;

    public UILabel NameLabel;
    public UILabel TitleLabel;
    public UILabel ClassLabel;
    public UISprite ElemSprite;
    public UIStarCount Rare;

    public UILabel Skill1Label;
    public UILabel Skill2Label;
    public UILabel Skill3Label;

    public UILabel AtkLabel;
    public UILabel HPLabel;
    public UILabel MagLabel;

    /// <summary>
    /// Records in the order their ids were passed to Initialize; ids with no unit data are skipped,
    /// so this can be shorter than the id list.
    /// </summary>
    List<UnitDataObject> pickUpsUDO = new List<UnitDataObject>();

    /// <summary>
    /// Starts at -1 so that the first advance in SetupUI passes 0 to WrapInt and shows the first
    /// record.
    /// </summary>
    int loopIdx = -1;
	/// <summary>
	/// The GO object and the unit camera stay hidden from startup.
	/// </summary>
	void Start ()
    {
        GO.SetActive(false);
        UCamera.gameObject.SetActive(false);

	}
	
	/// <summary>
	/// The coroutine is started by name because Close stops it by the same string, and a
	/// string-based stop only affects coroutines started by name.
	/// </summary>
	[ContextMenu("QwQ")]
    public void QwQ()
    {
        StartCoroutine("_loop");
    }

    public IEnumerator _loop()
    {
        yield break;
    }
	
    [ContextMenu("FadeOut")]
    public void FadeOut()
    {
        // The camera snaps to x 0.22, where FadeIn leaves it, then slides to 1.5 over 0.63s. This
        // gives the tween a known start even if FadeIn is still running.
        Vector3 buff = UCamera.transform.localPosition;
        buff.x = 0.22f;
        UCamera.transform.localPosition = buff;
        buff.x = 1.5f;
        TweenParms tParams = new TweenParms().Ease(EaseType.Linear).Prop("localPosition", buff);
        HOTween.To(UCamera.transform, 0.63f, tParams);

        // The sprite panel snaps to FadeIn's end x of 1316.39, then slides back to 1006.39 while
        // its alpha goes from 1 to 0. Both tweens take 0.93s, so the panel is fully transparent
        // when it stops.
        UIPanel panel = UnitSprite.GetComponent<UIPanel>();
        buff = panel.transform.localPosition;
        buff.x = 1316.39f;
        panel.transform.localPosition = buff;
        buff.x = 1006.39f;
        tParams = new TweenParms().Ease(EaseType.Linear).Prop("localPosition", buff);
        HOTween.To(panel.transform, 0.93f, tParams);

        panel.alpha = 1;
        tParams = new TweenParms().Ease(EaseType.Linear).Prop("alpha", 0);
        HOTween.To(panel, 0.93f, tParams);
    }
    [ContextMenu("FadeIn")]
    public void FadeIn()
    {
        // The name panel fades in and slides from x -170 to -74 over 0.63s. The info panel below
        // does the same from 1700 to 1540 over the same time.
        NamePanel.alpha = 0;
        TweenParms tParams = new TweenParms().Ease(EaseType.Linear).Prop("alpha", 1);
        HOTween.To(NamePanel, 0.63f, tParams);

        Vector3 p = NamePanel.transform.localPosition;
        p.x = -170f;
        NamePanel.transform.localPosition = p;
        p.x = -74f;
        tParams = new TweenParms().Ease(EaseType.Linear).Prop("localPosition", p);
        HOTween.To(NamePanel.transform, 0.63f, tParams);

        InfoPanel.alpha = 0;
        tParams = new TweenParms().Ease(EaseType.Linear).Prop("alpha", 1);
        HOTween.To(InfoPanel, 0.63f, tParams);

        p = InfoPanel.transform.localPosition;
        p.x = 1700;
        InfoPanel.transform.localPosition = p;
        p.x = 1540;
        tParams = new TweenParms().Ease(EaseType.Linear).Prop("localPosition", p);
        HOTween.To(InfoPanel.transform, 0.63f, tParams);

        // The camera moves from 1.52 to 0.22 with an ease-out after a 0.45s delay, so it settles
        // at 0.45 + 0.73 = 1.18s, after the panels.
        p = UCamera.transform.localPosition;
        p.x = 1.52f;
        UCamera.transform.localPosition = p;
        p.x = 0.22f;
        tParams = new TweenParms().Ease(EaseType.EaseOutExpo).Prop("localPosition", p).Delay(0.45f);
        HOTween.To(UCamera.transform, 0.73f, tParams);

        UIPanel panel = UnitSprite.GetComponent<UIPanel>();

        // The sprite panel starts 0.35s in, slides over 1.23s and fades over 1.263s, so its alpha
        // finishes just after the movement.
        p = panel.transform.localPosition;
        p.x = 1006.39f;
        panel.transform.localPosition = p;
        p.x = 1316.39f;
        tParams = new TweenParms().Ease(EaseType.EaseOutExpo).Prop("localPosition", p).Delay(0.35f);
        HOTween.To(panel.transform, 1.23f, tParams);

        panel.alpha = 0;
        tParams = new TweenParms().Ease(EaseType.EaseOutExpo).Delay(0.35f).Prop("alpha", 1);
        HOTween.To(panel, 1.263f, tParams);
    }
	void Update ()
    {

        
	}
    public void Close()
    {
        // The name must match the string used in QwQ for the stop to take effect.
        StopCoroutine("_loop");

        FadeOut();
        if (ModelFrame.charModel != null)
        {
            Destroy(ModelFrame.charModel);
        }

        // Destroy only takes effect at the end of the frame, so iterating the transform while
        // destroying its children stays valid. SetActive(false) hides each child at once.
        if (ModelFrame.Maker.transform.childCount != 0)
        {
            foreach (Transform c in ModelFrame.Maker.transform)
            {
                c.gameObject.SetActive(false);
                Destroy(c.gameObject);
            }
        }
    }
    public void Initialize(List<int> pickUps)
    {
        // A null or empty list returns early and leaves the previous records and index untouched.
        if (pickUps == null || pickUps.Count < 1)
            return;

        pickUpsUDO.Clear();
        loopIdx = -1;

        foreach (var id in pickUps)
        {
            var udo = ClientData.GetUnitData(id);
            if (udo == null) continue;
            pickUpsUDO.Add(udo);
        }
    }

    void SetupUI()
    {
        if (pickUpsUDO == null || pickUpsUDO.Count < 1)
            return;
        // Each call moves one step on by passing loopIdx + 1 and the record count to WrapInt,
        // whose result indexes pickUpsUDO.
        loopIdx = MiscUtilities.WrapInt(loopIdx + 1, pickUpsUDO.Count);

        UnitDataObject udo = pickUpsUDO[loopIdx];
        if (udo == null)
            return;

        // The frame is activated before its camera and model are set up.
        ModelFrame.gameObject.SetActive(true);

        ModelFrame.SetupCamera(cam, ModelViewerRect);
        ModelFrame.Setup(udo.id,true);

        var weaponData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(udo.weapon);
        if (weaponData != null)
        {
            // For weapon type 91, nothing is attached to the slots. Slots on inactive children are
            // included, and each slot gets the main or sub model according to isMainHand.
            if (weaponData.type != 91)
            {
                var slots = ModelFrame.charModel.transform.GetComponentsInChildren<WeaponSlot>(true);
                if (slots != null && slots.Length > 0)
                {
                    for (int i = 0; i < slots.Length; ++i)
                    {
                        if (slots[i].isMainHand)
                            slots[i].EquipWeapon(weaponData.model_main);
                        else
                            slots[i].EquipWeapon(weaponData.model_sub);
                    }
                }
            }
        }

        UnitSprite.Setup(udo.id);

        // Caption keys are a prefix plus the unit id or class, for example "unit_" followed by the
        // id.
        NameLabel.text = Caption.Get("unit_" + udo.id.ToString());
        TitleLabel.text = Caption.Get("title_" + udo.id.ToString());
        ClassLabel.text = Caption.Get("class_" + udo.GetClass().ToString());
        ElemSprite.spriteName = UnitsCard.GetElementSpriteName(udo.GetElement());
        Rare.star = udo.rare; Rare.Modify();

        // Each skill label shows only when fixedSkill has that many entries. With two skills,
        // labels 1 and 2 show and label 3 is hidden.
        Skill1Label.gameObject.SetActive(udo.fixedSkill.Count > 0);
        if (udo.fixedSkill.Count > 0) Skill1Label.text = Caption.Get("Skill_" + udo.fixedSkill[0]);

        Skill2Label.gameObject.SetActive(udo.fixedSkill.Count > 1);
        if (udo.fixedSkill.Count > 1) Skill2Label.text = Caption.Get("Skill_" + udo.fixedSkill[1]);

        Skill3Label.gameObject.SetActive(udo.fixedSkill.Count > 2);
        if (udo.fixedSkill.Count > 2) Skill3Label.text = Caption.Get("Skill_" + udo.fixedSkill[2]);

        // Stats use the level that GetLevel derives from the exp of the unit object returned for
        // limit 6. Each stat's max value and curve type go to its own calculation.
        var uo = UnitsCard.GetLvMaxUnitObjectByLimit(udo.id, 6);

        AtkLabel.text = UnitNumericalData.getNewAtk(udo.maxAtk, (UnitNumericalData.TalentType)udo.curveAtk, uo.GetLevel(uo.exp)).ToString();
        HPLabel.text = UnitNumericalData.getNewHp(udo.maxHP, (UnitNumericalData.TalentType)udo.curveHP, uo.GetLevel(uo.exp)).ToString();
        MagLabel.text = UnitNumericalData.getNewMp(udo.maxMag, (UnitNumericalData.TalentType)udo.curveMag, uo.GetLevel(uo.exp)).ToString();
    }

    /// <summary>
    /// CloseModel and OpenModel only toggle visibility, whereas Close destroys the model.
    /// </summary>
    public void CloseModel()
    {
        ModelFrame.SetVisibility(false);
    }

    public void OpenModel()
    {
        ModelFrame.SetVisibility(true);
    }
}
