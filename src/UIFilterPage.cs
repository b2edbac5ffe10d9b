/*
 * Filter page for rarity plus one of skill type, unit element or weapon type, with options to hide
 * high-level and unowned entries. The caller runs SetUp first to pass the lists, flags, callback
 * and allowed values, then opens the page; OnOpen's third parameter chooses which section is
 * shown. Each click toggles a rarity or value in the shared lists or flips a flag, then CallUpdate
 * redraws the buttons through Refresh and passes the new state to the callback. Refresh caches
 * each button's FilterBtnValue and sprite, paints selected buttons with activeSName and the rest
 * with normalSName, and hides value buttons outside showValues.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>LimitBreak用フィルター画面</summary>
public class UIFilterPage : UIFramePage
{
    /// <summary>
    /// Gets the rarity list, the value list (skill type, element or weapon type by mode), the
    /// high-level exclusion flag and the unowned exclusion flag.
    /// </summary>
    public delegate void NeedUpdate(List<int> newRares, List<int> newValues, bool newNoShowLv, bool newNoShowNotHave);

    /// <summary>更新時に呼ばれる</summary>
    public NeedUpdate nUpdate;

    /// <summary>レアリティ選択ボタン</summary>
    [SerializeField]
    private List<UIButton> rareButtons;

    /// <summary>スキルタイプ選択ボタン</summary>
    [SerializeField]
    private List<UIButton> skillTypeButtons;

    /// <summary>属性選択ボタン</summary>
    [SerializeField]
    private List<UIButton> unitElementButtons;

    /// <summary>武器タイプ選択ボタン</summary>
    [SerializeField]
    private List<UIButton> weaponTypeButtons;

    /// <summary>Lvの高いスキルを除外するボタン</summary>
    [SerializeField]
    private UIButton notShowLvSkillButton;

    /// <summary>Lvの高いキャラを除外するボタン</summary>
    [SerializeField]
    private UIButton notShowLvUnitButton;

    /// <summary>Lvの高い武器を除外するボタン</summary>
    [SerializeField]
    private UIButton notShowLvWeaponButton;

    /// <summary>持っていないスキルを除外するボタン</summary>
    [SerializeField]
    private UIButton notShowNotHaveButton;

    /// <summary>スキルタイプフィルター選択領域</summary>
    [SerializeField]
    private GameObject forSkillType;

    /// <summary>属性フィルター選択領域</summary>
    [SerializeField]
    private GameObject forUnitElement;

    /// <summary>武器タイプフィルター選択領域</summary>
    [SerializeField]
    private GameObject forWeaponType;

    /// <summary>スキルフィルター選択リスト</summary>
    [SerializeField]
    private UIGrid forSkillGrid;

    /// <summary>キャラフィルター選択リスト</summary>
    [SerializeField]
    private UIGrid forUnitGrid;

    /// <summary>武器フィルター選択リスト</summary>
    [SerializeField]
    private UIGrid forWeaponGrid;

    /// <summary>スキル選択スクロールビュー</summary>
    private UIScrollView forSkillScrollView;

    /// <summary>武器選択スクロールビュー</summary>
    private UIScrollView forWeaponScrollView;

    /// <summary>ボタンとそれ自身に乗っているスプライトのペアリスト</summary>
    private Dictionary<UIButton, UISprite> buttonSprites;

    /// <summary>ボタンとそれに乗っているFilterBtnValueマッピング</summary>
    private Dictionary<UIButton, FilterBtnValue> buttonFilterValues;

    /// <summary>レアリティ設定リスト</summary>
    private List<int> rares;

    /// <summary>スキルタイプ設定リスト</summary>
    private List<int> values;

    /// <summary>表示対象リスト</summary>
    private List<int> showValues;

    /// <summary>Lvの高いスキルを除外する</summary>
    private bool noShowLv;

    /// <summary>持っていないスキルを除外する</summary>
    private bool noShowNotHave;

    /// <summary>スキル</summary>
    private bool filterSkill;

    /// <summary>キャラ</summary>
    private bool filterUnit;

    /// <summary>武器</summary>
    private bool filterWeapon;

    /// <summary>ボタンが選択されてない時の画像名</summary>
    private string normalSName = "button_01";

    /// <summary>ボタンが選択された時の画像名</summary>
    private string activeSName = "button_02";

    /// <summary>
    /// 初期化する<br />
    /// Setup <br />
    /// </summary>
    /// <param name="setRares">初期選択されているレアリティ</param>
    /// <param name="setValues">初期選択されているスキルタイプ</param>
    /// <param name="setNoShowLv">初期選択されているLvの高いスキルを除外するか</param>
    /// <param name="setNoShowNotHave">初期選択されている持っていないスキルを除外するか</param>
    /// <param name="setCb">更新時に呼ばれるコールバック</param>
    /// <param name="showValues">表示対象とするもののリスト</param>
    public void SetUp(List<int> setRares, List<int> setValues, bool setNoShowLv, bool setNoShowNotHave, NeedUpdate setCb, List<int> showValues)
    {
        // The caller's list objects are stored as they are, so the toggles below change them in
        // place and the callback gets back the same lists.
        rares = setRares;
        values = setValues;
        noShowLv = setNoShowLv;
        noShowNotHave = setNoShowNotHave;
        // An empty allowed-values list leaves showValues empty, which Refresh reads as "show every
        // value button".
        if (showValues.Count < 1)
        {
            if (this.showValues == null)
            {
                this.showValues = new List<int>();
            }
            else
            {
                this.showValues.Clear();
            }
        }
        else if (showValues.Count > 0)
        {
            this.showValues = showValues;
        }

        // Replaces any earlier callback; null is allowed and CallUpdate then only redraws.
        nUpdate = setCb;
    }

    /// <summary>
    /// 開いた時
    /// </summary>
    /// <param name="param">設定情報</param>
    public override void OnOpen(string[] param)
    {
        // At most one mode can be true, since each compares the same third parameter; with fewer
        // than three parameters no section is shown.
        filterSkill = param.Length > 2 && param[2].Equals("skill");
        filterUnit = param.Length > 2 && param[2].Equals("unit");
        filterWeapon = param.Length > 2 && param[2].Equals("weapon");

        // The first redraw after opening also scrolls the skill and weapon lists back to the top.
        Refresh(true);
    }

    /// <summary>
    /// レアリティ指定ボタンが押された時
    /// </summary>
    /// <param name="fbValue">レアリティボタン設定値</param>
    public void OnClickRareButton(FilterBtnValue fbValue)
    {
        // Toggles membership, so a second click on the same rarity removes it again.
        if (rares.Contains(fbValue.rare))
        {
            rares.Remove(fbValue.rare);
        }
        else
        {
            rares.Add(fbValue.rare);
        }

        CallUpdate();
    }

    /// <summary>
    /// スキルタイプ・属性タイプ・武器タイプ指定ボタンが押された時
    /// </summary>
    /// <param name="fbValue">ボタン設定値</param>
    public void OnClickValueButton(FilterBtnValue fbValue)
    {
        // Reads the field that matches the mode: skill type, element type for units, otherwise
        // weapon type. The ternary casts element and weapon type to Skill.Type so its branches
        // share one type, then the int value is used, matching the ints Refresh compares against.
        int value = (int)(filterSkill ? fbValue.skillType : (filterUnit ? (Skill.Type)fbValue.elementType : (Skill.Type)fbValue.weaponType));

        // Same toggle rule as the rarity list: present values are removed and absent ones added.
        if (values.Contains(value))
        {
            values.Remove(value);
        }
        else
        {
            values.Add(value);
        }

        CallUpdate();
    }

    /// <summary>
    /// Lvの高いスキルを除外するボタンが押された時
    /// </summary>
    public void OnClickNotShowLvButton()
    {
        // One flag serves the skill, unit and weapon high-level buttons; Refresh paints only the
        // button for the current mode.
        noShowLv = !noShowLv;

        CallUpdate();
    }

    /// <summary>
    /// 持っていないスキルを除外するボタンが押された時
    /// </summary>
    public void OnClickNotShowNotHaveButton()
    {
        // Only the skill section has a button showing this flag.
        noShowNotHave = !noShowNotHave;

        CallUpdate();
    }

    /// <summary>
    /// 閉じる時
    /// </summary>
    public void OnClickClose()
    {
        // Closing sends no update; every change was already reported when it was clicked.
        UIFrameManager.CloseURL(this.URL);
    }

    private void Awake()
    {
    }

    private void Start()
    {
    }

    /// <summary>
    /// フィルター画像の更新
    /// </summary>
    /// <param name="resetPos">スクロールビューを先頭に戻すか</param>
    private void Refresh(bool resetPos = false)
    {
        // Caches are made on first use and keep each button's lookups for the page's lifetime, so
        // GetComponent runs only once per button.
        if (buttonSprites == null)
        {
            buttonSprites = new Dictionary<UIButton, UISprite>();
        }
        if (buttonFilterValues == null)
        {
            buttonFilterValues = new Dictionary<UIButton, FilterBtnValue>();
        }

        // The sections are switched before the activeInHierarchy checks below, so only the current
        // mode's buttons are updated.
        forUnitElement.SetActive(filterUnit);
        forSkillType.SetActive(filterSkill);
        forWeaponType.SetActive(filterWeapon);

        // The scroll views are found on first use and reset only when asked; the unit section has
        // no scroll reset here.
        if (resetPos)
        {
            if (filterSkill)
            {
                if (forSkillScrollView == null)
                {
                    forSkillScrollView = forSkillType.GetComponentInChildren<UIScrollView>();
                }
                forSkillScrollView.ResetPosition();
            }

            if (filterWeapon)
            {
                if (forWeaponScrollView == null)
                {
                    forWeaponScrollView = forWeaponType.GetComponentInChildren<UIScrollView>();
                }
                forWeaponScrollView.ResetPosition();
            }
        }

        // Rarity buttons are painted in every mode, since rarity is shared by all three filters.
        for (int i = 0; i < rareButtons.Count; i++)
        {
            FilterBtnValue btnValue = null;
            // A cache miss leaves the value null, which triggers a one-time lookup and stores the
            // result.
            buttonFilterValues.TryGetValue(rareButtons[i], out btnValue);
            if (btnValue == null)
            {
                btnValue = rareButtons[i].GetComponent<FilterBtnValue>();
                buttonFilterValues.Add(rareButtons[i], btnValue);
            }

            UISprite sprite = null;
            buttonSprites.TryGetValue(rareButtons[i], out sprite);
            if (sprite == null)
            {
                sprite = rareButtons[i].GetComponentInChildren<UISprite>();
                buttonSprites.Add(rareButtons[i], sprite);
            }

            if (rares.Contains(btnValue.rare))
            {
                sprite.spriteName = activeSName;
            }
            else
            {
                sprite.spriteName = normalSName;
            }
        }

        // activeInHierarchy is also false when a parent is inactive, so an inactive section skips
        // its whole loop.
        if (forSkillType.activeInHierarchy)
        {
            bool needRepo = false;
            for (int i = 0; i < skillTypeButtons.Count; i++)
            {
                FilterBtnValue btnValue = null;
                buttonFilterValues.TryGetValue(skillTypeButtons[i], out btnValue);
                if (btnValue == null)
                {
                    btnValue = skillTypeButtons[i].GetComponent<FilterBtnValue>();
                    buttonFilterValues.Add(skillTypeButtons[i], btnValue);
                }

                UISprite sprite = null;
                buttonSprites.TryGetValue(skillTypeButtons[i], out sprite);
                if (sprite == null)
                {
                    sprite = skillTypeButtons[i].GetComponentInChildren<UISprite>();
                    buttonSprites.Add(skillTypeButtons[i], sprite);
                }

                bool tmpShow = true;
                // A button stays visible when showValues is empty or contains its skill type; with
                // showValues {1, 3}, a button of type 2 is hidden.
                if (showValues.Count > 0 && !showValues.Contains((int)btnValue.skillType))
                {
                    tmpShow = false;
                }

                // The button is toggled and a re-layout flagged only when its visibility actually
                // changes, so repeated redraws do not reposition the grid.
                if (skillTypeButtons[i].gameObject.activeInHierarchy != tmpShow)
                {
                    skillTypeButtons[i].gameObject.SetActive(tmpShow);
                    needRepo = true;
                }

                if (values.Contains((int)btnValue.skillType))
                {
                    sprite.spriteName = activeSName;
                }
                else
                {
                    sprite.spriteName = normalSName;
                }
            }
            // Repositioning closes the gaps left by hidden buttons.
            if (needRepo)
            {
                forSkillGrid.Reposition();
            }
        }

        // Same visibility and paint rules as the skill section, keyed on element type.
        if (forUnitElement.activeInHierarchy)
        {
            bool needRepo = false;
            for (int i = 0; i < unitElementButtons.Count; i++)
            {
                FilterBtnValue btnValue = null;
                buttonFilterValues.TryGetValue(unitElementButtons[i], out btnValue);
                if (btnValue == null)
                {
                    btnValue = unitElementButtons[i].GetComponent<FilterBtnValue>();
                    buttonFilterValues.Add(unitElementButtons[i], btnValue);
                }

                UISprite sprite = null;
                buttonSprites.TryGetValue(unitElementButtons[i], out sprite);
                if (sprite == null)
                {
                    sprite = unitElementButtons[i].GetComponentInChildren<UISprite>();
                    buttonSprites.Add(unitElementButtons[i], sprite);
                }

                bool tmpShow = true;
                if (showValues.Count > 0 && !showValues.Contains((int)btnValue.elementType))
                {
                    tmpShow = false;
                }

                if (unitElementButtons[i].gameObject.activeInHierarchy != tmpShow)
                {
                    unitElementButtons[i].gameObject.SetActive(tmpShow);
                    needRepo = true;
                }

                if (values.Contains((int)btnValue.elementType))
                {
                    sprite.spriteName = activeSName;
                }
                else
                {
                    sprite.spriteName = normalSName;
                }
            }
            if (needRepo)
            {
                forUnitGrid.Reposition();
            }
        }

        // Same rules again, keyed on weapon type.
        if (forWeaponType.activeInHierarchy)
        {
            bool needRepo = false;
            for (int i = 0; i < weaponTypeButtons.Count; i++)
            {
                FilterBtnValue btnValue = null;
                buttonFilterValues.TryGetValue(weaponTypeButtons[i], out btnValue);
                if (btnValue == null)
                {
                    btnValue = weaponTypeButtons[i].GetComponent<FilterBtnValue>();
                    buttonFilterValues.Add(weaponTypeButtons[i], btnValue);
                }

                UISprite sprite = null;
                buttonSprites.TryGetValue(weaponTypeButtons[i], out sprite);
                if (sprite == null)
                {
                    sprite = weaponTypeButtons[i].GetComponentInChildren<UISprite>();
                    buttonSprites.Add(weaponTypeButtons[i], sprite);
                }

                bool tmpShow = true;
                if (showValues.Count > 0 && !showValues.Contains((int)btnValue.weaponType))
                {
                    tmpShow = false;
                }

                if (weaponTypeButtons[i].gameObject.activeInHierarchy != tmpShow)
                {
                    weaponTypeButtons[i].gameObject.SetActive(tmpShow);
                    needRepo = true;
                }

                if (values.Contains((int)btnValue.weaponType))
                {
                    sprite.spriteName = activeSName;
                }
                else
                {
                    sprite.spriteName = normalSName;
                }
            }
            if (needRepo)
            {
                forWeaponGrid.Reposition();
            }
        }

        // The three high-level buttons share spr; mode flags are exclusive, so at most one of them
        // is painted per redraw.
        UISprite spr = null;
        if (filterSkill && notShowLvSkillButton != null)
        {
            buttonSprites.TryGetValue(notShowLvSkillButton, out spr);
            if (spr == null)
            {
                spr = notShowLvSkillButton.GetComponentInChildren<UISprite>();
                buttonSprites.Add(notShowLvSkillButton, spr);
            }
            // Selected state comes from noShowLv, not from a list.
            spr.spriteName = noShowLv ? activeSName : normalSName;
        }

        if (filterUnit && notShowLvUnitButton != null)
        {
            buttonSprites.TryGetValue(notShowLvUnitButton, out spr);
            if (spr == null)
            {
                spr = notShowLvUnitButton.GetComponentInChildren<UISprite>();
                buttonSprites.Add(notShowLvUnitButton, spr);
            }
            spr.spriteName = noShowLv ? activeSName : normalSName;
        }

        if (filterWeapon && notShowLvWeaponButton != null)
        {
            buttonSprites.TryGetValue(notShowLvWeaponButton, out spr);
            if (spr == null)
            {
                spr = notShowLvWeaponButton.GetComponentInChildren<UISprite>();
                buttonSprites.Add(notShowLvWeaponButton, spr);
            }
            spr.spriteName = noShowLv ? activeSName : normalSName;
        }

        // spr is reset first because an earlier branch may have left a sprite from another button
        // in it.
        if (filterSkill && notShowNotHaveButton != null)
        {
            spr = null;
            buttonSprites.TryGetValue(notShowNotHaveButton, out spr);
            if (spr == null)
            {
                spr = notShowNotHaveButton.GetComponentInChildren<UISprite>();
                buttonSprites.Add(notShowNotHaveButton, spr);
            }
            spr.spriteName = noShowNotHave ? activeSName : normalSName;
        }
    }

    /// <summary>
    /// 更新を呼び出し値を渡す
    /// </summary>
    private void CallUpdate()
    {
        // Redraws before the callback so the buttons already match the state being reported.
        Refresh(false);

        if (nUpdate != null)
        {
            nUpdate(rares, values, noShowLv, noShowNotHave);
        }
    }
}
