/*
 * Sort-key picker for a parent page. Setup stores the parent, the current key and an optional
 * close callback; OnOpen chooses the button group from the third parameter, highlights the current
 * key, and greys out keys not allowed for that context. SelectSortKey writes the chosen key to the
 * parent, moves the highlight and closes; OnClose runs the callback and clears the button list for
 * the next open.
 */
using UnityEngine;
using System.Collections.Generic;

public class UISortingPage : UIFramePage
{
    public UIFramePage Parent;
    public UIGrid UnitGrid;
    public UIGrid SkillGrid;
    public UIGrid WeaponGrid;
    public UIGrid GuildGrid;

    public List<UIButton> UnitBtnList;
    public List<UIButton> SkillBtnList;
    public List<UIButton> WeaponBtnList;
    public List<UIButton> GuildBtnList;
    public UISprite SelectSprite;

    public GameObject ForUnits;
    public GameObject ForSkills;
    public GameObject ForWeapons;
    public GameObject ForGuilds;

    private string selectKey;
    private bool isUnits = false;
    private bool isSkills = false;
    private bool isWeapons = false;
    private bool isGuilds = false;

    /// <summary>
    /// Filled lazily by SetActiveTarget from the group for the current mode, and cleared on close
    /// so the next open can pick another group.
    /// </summary>
    private List<UIButton> sortObj = new List<UIButton>();

    private string normalSName = "button_01";
    private string activeSName = "button_02";
    private string disableSName = "button_09";

    private static Color32 defaultColor = new Color32(0xff, 0xec, 0xc7, 0xff);
    private static Color32 disableColor = new Color32(0x94, 0x7b, 0x49, 0xff);

    void Start()
    {

    }
    void Update()
    {

    }


    public override void OnOpen(string[] param)
    {
        // "units", "friends" and "library" all use the unit button group; "skills" and "skillslib"
        // share the skill group.
        isUnits = param.Length > 2 && (param[2].Equals("units") || param[2].Equals("friends") || param[2].Equals("library"));
        isSkills = param.Length > 2 && (param[2].Equals("skills") || param[2].Equals("skillslib"));
        isWeapons = param.Length > 2 && param[2].Equals("weapons");
        isGuilds = param.Length > 2 && param[2].Equals("guilds");

        ForUnits.SetActive(isUnits);
        ForSkills.SetActive(isSkills);
        ForWeapons.SetActive(isWeapons);
        if (ForGuilds != null)
        {
            ForGuilds.SetActive(isGuilds);
        }

        // Called before the loop because it also fills sortObj, which the loop walks.
        SetActiveTarget(null, selectKey);

        foreach (UIButton btn in this.sortObj)
        {
            if (param.Length < 3)
                continue;

            //ID/LastLoginTimeの切り替え
            if (btn.name.Equals("ID"))
            {
                // For friends the ID button is hidden and LastLogin shown; every other context
                // does the reverse.
                btn.gameObject.SetActive(!param[2].Equals("friends"));
            }
            else if (btn.name.Equals("LastLogin"))
            {
                btn.gameObject.SetActive(param[2].Equals("friends"));
            }

            bool opt = canUseCondition(btn.name, param[2]);
            if (opt)
            {
                btn.defaultColor = defaultColor;
            }
            else
            {
                btn.defaultColor = disableColor;
            }
            // A key that is not allowed gets the grey colour, the disabled sprite and a disabled
            // button.
            btn.enabled = opt;

            UILabel sbl = btn.GetComponentInChildren<UILabel>();
            // In the friends list the ID button's label reads the "UserID" caption; elsewhere it
            // shows the button name.
            if (sbl != null && btn.name.Equals("ID"))
            {
                if (param[2].Equals("friends"))
                {
                    sbl.text = Caption.Get("UserID");
                }
                else
                {
                    sbl.text = btn.name;
                }
            }

            UISprite sp = btn.GetComponentInChildren<UISprite>();
            if (sp != null)
            {
                if (opt)
                {
                    sp.spriteName = normalSName;
                }
                else
                {
                    sp.spriteName = disableSName;
                }
            }
        }

        UnitGrid.repositionNow = true;
        SkillGrid.repositionNow = true;
        if (this.GuildGrid != null)
            this.GuildGrid.repositionNow = true;

        base.OnOpen(param);
    }

    public override void OnClose()
    {
        // Back is invoked when set, before the button list is cleared.
        if (Back != null)
            Back();

        sortObj.Clear();

        base.OnClose();
    }

    public void Setup(UIFramePage parent, string defaultKey, SendBack back = null)
    {
        this.Parent = parent;
        this.selectKey = defaultKey;
        this.Back = back;
    }

    /// <summary>
    /// An empty context allows every key. Friends block LimitBreak and Seniority; library blocks
    /// Seniority, Level and LimitBreak; skillslib blocks Seniority and NumPossessed.
    /// </summary>
    public bool canUseCondition(string btnName, string oriented)
    {
        if (string.IsNullOrEmpty(oriented))
            return true;

        if (oriented.Equals("friends"))
        {
            if (btnName.Equals("LimitBreak"))
                return false;

            if (btnName.Equals("Seniority"))
                return false;
        }
        else if (oriented.Equals("library"))
        {
            if (btnName.Equals("Seniority"))
                return false;
            if (btnName.Equals("Level"))
                return false;
            if (btnName.Equals("LimitBreak"))
                return false;
        }
        else if (oriented.Equals("skillslib"))
        {
            if (btnName.Equals("Seniority"))
                return false;
            if (btnName.Equals("NumPossessed"))
                return false;
        }

        return true;
    }

    public void SelectSortKey(UIButton target)
    {
        ButtonSFX.ins.Close();

        if (target != null)
        {
            // A new key clears the static weapon selection when that list exists.
            if (SelectWeaponListPage.selectWeaponID != null)
            {
                SelectWeaponListPage.selectWeaponID.Clear();
            }
            selectKey = target.name;
            // The parent gets the button's name as its sort key and redraws its sort caption.
            Parent.sortingKey = target.name;
            Parent.RefreshSortCap();
            this.SelectSprite.enabled = true;
            SetActiveTarget(target);
        }

        // The page closes even when no button was passed.
        UIFrameManager.CloseURL(URL);
    }

    public void SetActiveTarget(UIButton target, string keyName = "")
    {
        // The list is only rebuilt while empty, so a filled list keeps its group until OnClose
        // clears it.
        if (this.sortObj.Count == 0 && isUnits)
        {
            this.sortObj = new List<UIButton>(UnitBtnList);
        }
        else if (this.sortObj.Count == 0 && isSkills)
        {
            this.sortObj = new List<UIButton>(SkillBtnList);
        }
        else if (this.sortObj.Count == 0 && isWeapons)
        {
            this.sortObj = new List<UIButton>(WeaponBtnList);
        }
        else if (this.sortObj.Count == 0 && isGuilds)
        {
            this.sortObj = new List<UIButton>(GuildBtnList);
        }

        // With no button given, the key name is matched against button names; no match, or no key,
        // leaves the highlight where it was.
        if (target == null && !string.IsNullOrEmpty(keyName))
        {
            target = this.sortObj.Find(x => x.name.Equals(keyName));
        }

        if (target == null)
        {
            return;
        }

        // The highlight sprite is moved under the chosen button and its local transform reset so
        // it sits on that button.
        SelectSprite.transform.parent = target.transform;
        MiscUtilities.ResetLocalTransformation(SelectSprite.transform);
    }
}
