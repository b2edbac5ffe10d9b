/*
 * Shows a status panel for the unit that the static CurrentUnit points to. Each frame, Update
 * compares CurrentUnit with LastCurrentUnit. On a change it fades the panels in and slides the
 * face portrait in, or fades everything out when no unit is set. Showing a unit fills in its name,
 * class, level, rarity, element, HP and passive skill, and builds buff icons from the unit's own
 * buffs plus any active song that affects it. Icon counts are gathered in totalBuffList before
 * CreateBuffIcon turns them into cloned sprites, and the HP bar blinks at or below a fifth.
 */
using UnityEngine;
using System.Collections.Generic;
using Holoville.HOTween;
using Holoville.HOTween.Plugins;

public class BattlePanel : MonoBehaviour {
    /// <summary>
    /// Set by other scripts such as the action menu; Update detects the change rather than being
    /// told about it.
    /// </summary>
    public static Unit CurrentUnit;
    public static Unit LastCurrentUnit;

    /// <summary>
    /// Maps a buff or icon id to the number shown beside its icon; rebuilt each time a unit is
    /// shown.
    /// </summary>
    public Dictionary<int, int> totalBuffList = new Dictionary<int, int>();

    public MyUnitSprite Face;
    public UILabel Name;
    public UISprite Element;
    public UILabel Class;
    public UILabel Lv;
    public UILabel HP, MHP;
    public UISprite HPBar;
    public UIStarCount Rare;
    public UISprite ClassCluster;
    public UIPanel Panel, Panel2;

    public GameObject StatusIcon;
    public List<GameObject> statusList = new List<GameObject>();

    public UILabel PSkillUI;
    public UIButton PSkillButton;

    /// <summary>
    /// Stays true from showing a unit until a fade-out tween completes, so clearing CurrentUnit
    /// still triggers the hide branch while the panel is visible.
    /// </summary>
    bool showing;
    Vector3 FacePos;

    void Start() {
        // The face's resting position; both slide tweens are measured from it.
        FacePos = Face.transform.localPosition;
    }

    void Update() {
        if (SceneController.GetInstance()==null)
            return;
        var gs = SceneController.GetInstance().gameState;

        if (CurrentUnit != LastCurrentUnit || (CurrentUnit == null && showing)) {
            if (CurrentUnit != null) {
                showing = true;
                SystemSFX.GetInstance().Play("SFX/System/tip");
                AvatarObject ao = null;
                // Props use face -1, the player's main unit uses its avatar (preferring
                // aoOverride), and any other unit uses its unit id.
                if (!CurrentUnit.isProp) {
                    if (UnitDataObject.IsMyMainUnit(CurrentUnit.UnitID)) {
                        if (CurrentUnit.aoOverride == null) {
                            ao = SceneController.GetInstance().GetAvatarObject(CurrentUnit);
                        } else {
                            ao = CurrentUnit.aoOverride;
                        }

                        Face.Setup(ao.gender, ao.faceID, ao.hairID, ao.eyesColorID, ao.hairColorID, ao.skinColorID);
                    } else {
                        Face.Setup(CurrentUnit.UnitID);
                    }
                } else {
                    Face.Setup(-1);
                }
                totalBuffList.Clear();
                var classObject = ClientData.instance.GetClassData(CurrentUnit.UnitClass);
                if (classObject != null) {
                    ClassCluster.spriteName = "c" + classObject.cluster.ToString();
                } else {
                    ClassCluster.spriteName = string.Empty;
                }
                var tmpBuffDic = new Dictionary<int, int>();
                // Buffs with activation times show their remaining uses; other buffs show how many
                // copies the unit has. For example, two copies of buff 5 without activation times
                // give 2, and buff 7 with 3 activations and 1 used also gives 2.
                for (int i = 0; i < CurrentUnit.buffs.Count; i++) {
                    var buff = CurrentUnit.buffs[i];
                    if (buff.activationTimes > 0) {
                        // A later buff with the same id replaces the earlier entry.
                        tmpBuffDic[buff.id] = buff.activationTimes - buff.timesUsed;
                    }
                    else if (!tmpBuffDic.ContainsKey(buff.id)) {
                        tmpBuffDic.Add(buff.id, 1);
                    }
                    else {
                        tmpBuffDic[buff.id]++;
                    }
                }
                foreach (var pair in tmpBuffDic) {
                    var id = string.Empty;
                    if (pair.Value > 1) {
                        id = "x" + pair.Value.ToString();
                    }
                    
                    addStatusIcon(pair.Key, pair.Value);
                }
                ////staus by song
                if (SceneController.GetInstance().AliveTactics.isSinging) {
                    var add = false;
                    var tactic = SceneController.GetInstance().AliveTactics;
                    // A song's buffs are shown when its usage covers both sides, when it covers
                    // allies and this unit is friendly to the singer, or when it covers enemies
                    // and this unit is not; a self-reducing song never shows them on the singer
                    // itself.
                    if (Skill.UsageAlly(tactic.SongSKill.usage) && Skill.UsageEnemy (tactic.SongSKill.usage)) {
                        add = true;
                    } else if (Skill.UsageAlly (tactic.SongSKill.usage) && CurrentUnit.IsFriendly (tactic.UseUnit)) {
                        add = true;
                    } else if (Skill.UsageEnemy (tactic.SongSKill.usage) && !CurrentUnit.IsFriendly (tactic.UseUnit)) {
                        add = true;
                    }

                    if (tactic.SongSKill.IsReduceSelf && CurrentUnit == tactic.UseUnit) {
                        add = false;
                    }

                    if (add) {
                        // Each song buff adds 1 to any count already held for the same id.
                        foreach (var buffid in tactic.SongSKill.buffIDs) {
                            addStatusIcon (buffid, 1);
                        }
                    }
                }
                //staus by song
                var tp = new TweenParms();
                // Both panels fade to full alpha over 0.75 s while the face is placed 500 units
                // left of its resting spot and slides back.
                tp.Ease(EaseType.EaseOutCubic);
                tp.Prop("alpha", 1);
                HOTween.To(Panel, 0.75f, tp);
                HOTween.To(Panel2, 0.75f, tp);

                var startPos = FacePos;
                startPos.x -= 500.0f;

                tp = new TweenParms();
                tp.Ease(EaseType.EaseOutCubic);
                tp.Prop("localPosition", FacePos);
                HOTween.To(Face.transform, 0.75f, tp);


                Face.transform.localPosition = startPos;


                HP.text = CurrentUnit.HP.ToString();
                // The ratio of the whole HP values drives the bar; for example, 30 of 120 gives
                // 0.25.
                var HPRatio = (float)((int)CurrentUnit.HP) / (float)((int)CurrentUnit.MaxHP);
                HPBar.fillAmount = HPRatio;
                if (!CurrentUnit.isProp) {
                    // Name priority is an override name first, then the caption for a non-main
                    // unit, then the avatar name, with a fixed fallback when no avatar was found.
                    if (!string.IsNullOrEmpty(CurrentUnit.nameOverride)) {
                        Name.text = CurrentUnit.nameOverride;
                    } else if (!UnitDataObject.IsMyMainUnit(CurrentUnit.UnitID)) {
                        Name.text = Caption.Get("unit_" + CurrentUnit.UnitID.ToString());
                    }else {
                        Name.text = ao == null ? "名稱未設定" : ao.name;
                    }
                } else {
                    Name.text = Caption.Get("prop_" + CurrentUnit.UnitID.ToString());
                }
                var ud = !CurrentUnit.isProp ? ClientData.GetUnitData(CurrentUnit.UnitID) : ClientData.GetPropData(CurrentUnit.UnitID);

                // Missing unit or prop data falls back to the Default class caption and zero
                // stars.
                var _class = ud == null ? "Default" : ud._class.ToString();
                Rare.star = ud == null ? 0 : ud.rare;
                Rare.Modify();
                if (CurrentUnit.isProp) {
                    Class.text = Caption.Get("prop_c_" + _class.ToString());
                    Lv.text = string.Empty;
                }else {
                    Class.text = Caption.Get("class_" + _class.ToString());
                    Lv.text = CurrentUnit.Lv.ToString();
                }
                // ud can be null here, as the lines above allow for.
                Element.spriteName = ud == null ? string.Empty : UnitsCard.GetElementSpriteName(ud.element);

                var passiveSkill = CurrentUnit.passiveSkills as PassiveSkill;
                // The passive skill button shows only when the unit's passive is a PassiveSkill
                // with an id of at least 1.
                if (passiveSkill != null && passiveSkill.id >= 1) {
                    PSkillButton.gameObject.SetActive(true);
                    PSkillUI.text = CurrentUnit.passiveSkills.name;
                } else {
                    PSkillButton.gameObject.SetActive(false);
                }
                CreateBuffIcon();

            } else {
                var tp = new TweenParms();
                tp.Ease(EaseType.EaseOutCubic);
                tp.Prop("alpha", 0);
                HOTween.To(Panel, 0.5f, tp);
                HOTween.To(Panel2, 0.5f, tp);

                var startPos = FacePos;
                startPos.x -= 500.0f;

                tp = new TweenParms();
                tp.Ease(EaseType.EaseOutCubic);
                tp.Prop("localPosition", startPos);
                // showing clears only once the face has finished sliding out.
                tp.OnComplete(() => {
                    showing = false;
                });
                HOTween.To(Face.transform, 0.5f, tp);

                DestroyBuffIcon();
            }

            LastCurrentUnit = CurrentUnit;
        }

        if (HPBar != null) {
            // At or below 20% HP the bar's alpha follows |sin(5t)|, which pulses about every 0.63
            // s.
            if (HPBar.fillAmount <= 0.2f) {
                HPBar.alpha = Mathf.Abs(Mathf.Sin(Time.time * 5f));
            } else {
                HPBar.alpha = 1f;
            }
        }

        return;
    }

    /// <summary>
    /// Adds to an existing count instead of replacing it, so the unit's own buffs and song buffs
    /// with the same id add up.
    /// </summary>
    private void addStatusIcon(int index , int number)
    {
        if (!totalBuffList.ContainsKey(index))
        {
            totalBuffList.Add(index, number);
        }
        else
        {
            totalBuffList[index] += number;
        }
    }

    private void CreateBuffIcon()
    {
        // Old icons are removed first so that repeated calls do not stack duplicates.
        if (statusList.Count > 0)
        {
            DestroyBuffIcon();
        }
        foreach (KeyValuePair<int, int> item in totalBuffList)
        {
            GameObject g = Instantiate(StatusIcon) as GameObject;
            g.SetActive(true);
            UISprite s = g.GetComponent<UISprite>();
            s.transform.parent = StatusIcon.transform.parent;
            s.transform.localScale = StatusIcon.transform.localScale;
            s.transform.localPosition = StatusIcon.transform.localPosition;
            // Each icon is cloned from the StatusIcon template and shifted right by its width
            // times its index; with 40-wide icons, the third icon sits 80 to the right.
            int offset = statusList.Count;
            if(offset>0)
            {
                Vector3 vOffset = new Vector3(s.localSize.x * offset, 0, 0);
                s.transform.localPosition = s.transform.localPosition + vOffset;
            }
            var orignAltas = s.atlas;

            // A result of -1 from Buff.GetIconID means the buff id itself names the icon.
            var buffId = Buff.GetIconID(item.Key);
            if (buffId == -1) 
                buffId = item.Key;

            string path;
            string spriteName;
            // A mapped external atlas is used when it loads; if loading yields null, the
            // template's atlas and the numeric sprite name are used instead.
            if (ClientData.extIconsMap.GetPathAndName(IconType.Buff, buffId, out path, out spriteName)) {
                s.atlas = AssetManager.GetInstance().LoadTextureAtlas(path);
                s.spriteName = spriteName;
                if (s.atlas == null) {
                    s.atlas = orignAltas;
                    s.spriteName = buffId.ToString();
                }
            }
            else {
                s.spriteName = buffId.ToString();
            }
            s.GetComponentInChildren<UILabel>().text = item.Value.ToString();
            statusList.Add(s.gameObject);
        }
    }
    private void DestroyBuffIcon()
    {
        // DestroyImmediate removes the icons at once, before CreateBuffIcon clones new ones.
        statusList.ForEach(t => DestroyImmediate(t));
        statusList.Clear();
    }
}
