/*
 * Lists the player's skills as instantiated cards, and when a skill is chosen, sets up
 * UISelectorChar to pick a unit that can equip it. SelectSkill installs a unit filter and close
 * callbacks on the unit list and the status view, and those callbacks undo the setup and bring the
 * skill list back. Cards are rebuilt on every Open and destroyed when the object is disabled.
 */
using UnityEngine;
using System.Collections.Generic;

public class UISelectorSkill : UISelector {

	public SwitchSelector  Switch;
    public UIView       OpenView;
    public UIGrid grid;

    public BaseCard.CardPredicate filter;
    public GameObject skillCardPrefab;

    public UIActionCallback OnClose;

    private bool sorted = false;
    /// <summary>
    /// A public field that no shown code reads.
    /// </summary>
    public  int  mode = 0;
    public UIButton unequipButton;
    public UIButton cancelButton;

    void SelectSkill(UISelectorNode node) {
        if (node == null) {
            return;
        }
        SkillCard card = node.GetComponent<SkillCard>();
        if (card == null) {
            return;
        }
        // OpenView must be a UISelectorChar, and that selector's OpenView a UIStatusView, or these
        // casts throw.
        UISelectorChar charList = (UISelectorChar)OpenView;
        charList.status = CharPool.Skill;
        charList.filterSkillID = card.skillID;
        // A unit passes only if it has unit data, is owned, can equip the skill and does not
        // already hold it in any of its three skill slots.
        charList.filter = delegate(int unitID) {
            UnitDataObject unitData = ClientData.GetUnitData(unitID);
            if (unitData == null) {
                return false;
            }

            UnitObject unitObj = ClientData.instance.UserData.units.Find(obj => obj.id == unitID);
            if (unitObj == null) {
                return false;
            }

            if (!unitData.CanEquipSkill(card.skillID)) {
                return false;
            }
      
            if (unitObj.skill1 == card.skillID || unitObj.skill2 == card.skillID || unitObj.skill3 == card.skillID) {
                return false;
            }


            return true;
        };
        // The unit list's close undoes this setup and clears its own handler, so it runs once, and
        // it reopens the skill list only if BackLastPage set goBack.
        charList.OnClose = delegate(GameObject go) {
            charList.filterSkillID = -1;
            charList.filter = null;
            charList.OnClose = null;
            if (charList.goBack)
            {
                Open();
                charList.goBack = false;
            }
        };

        

        UIStatusView    status = (UIStatusView)charList.OpenView;
        // Closing the status view after a unit is chosen returns to the skill list rather than the
        // unit list.
        status.OnClose = (behaviourObj) =>   {

            status.Close();
            Open();
            
        };


        SystemSFX.GetInstance().Play("SFX/System/tip");
        OpenView.Open();
        Switch.Close();
        
        gameObject.SetActive(false);
    }

    void OnDisable() {
        // Cards are destroyed here, unlike the unit list's pooled cards, because Open instantiates
        // new ones each time.
        foreach (Transform obj in grid.transform) {
            Destroy(obj.gameObject);
        }
    }

    void Start() {
        
    }

    void OnEnable() {
        sorted = false;
        InitialPosition();
    }

    void InitialPosition()
    {
        UIScrollView scroll = grid.transform.parent.GetComponent<UIScrollView>();
        if (scroll != null)
        {
            scroll.ResetPosition();
        }
    }

    /// <summary>
    /// Repositions the grid once on the first frame after each enable, when layout can be applied.
    /// </summary>
    void Update() {
        if (!sorted) {
            grid.enabled = true;
            grid.Reposition();
            sorted = true;
        }
    }

    public override void Open() {
        if (grid == null) {
            Debug.LogWarning("!!!!!!!!!!!!!");
            return;
        }

        TeamMode.instance.TriggerTutorialEvent("OpenTeamSkill", "Tut/Team_skill", TeamMode.instance.uiCamera.transform );

        List<Transform> children = grid.GetChildList();
        // The list is cleared before the cards are rebuilt.
        children.Clear();


        if (skillCardPrefab == null) {
            // Loaded from Resources only when no prefab was assigned; if loading also fails, the
            // list is not opened.
            skillCardPrefab = Resources.Load("UI/Prefab/ui2/SkillCard") as GameObject;
        }
        if (skillCardPrefab == null) {
            Debug.LogWarning("!!!!!!!!!!!!!");
            return;
        }

        for (int i = 0; i < ClientData.instance.UserData.skills.Count; i++) {
            if (filter != null && !filter(ClientData.instance.UserData.skills[i].id)) {
                continue;
            }


            // Skills with a count of zero or less are not listed.
            if (ClientData.instance.UserData.skills[i].num <= 0)//有數量限制
            {
                continue;
            }

            GameObject obj = Object.Instantiate(skillCardPrefab) as GameObject;

            UISelectorNode node = obj.GetComponent<UISelectorNode>();
            if (node == null) {
                Debug.LogWarning("!!!!!!!!!!!");
                continue;
            }
            node.Setup(ObjectType.Skill, ClientData.instance.UserData.skills[i].id);

            obj.transform.parent = grid.transform;
            MiscUtilities.ResetLocalTransformation(obj.transform);
            children.Add(obj.transform);
        }

        // The unequip and cancel buttons are hidden when no filter is set; Close shows them again
        // for the next opening.
        if (filter == null) {
            unequipButton.gameObject.SetActive(false);
            cancelButton.gameObject.SetActive(false);
        }

        if (OnSelect == null) {
            OnSelect = SelectSkill;
        }

        grid.Reposition();
        base.Open();
    }

    public override void Close() {
        if (OnClose != null) {
            OnClose(this.gameObject);
        }
        unequipButton.gameObject.SetActive(true);
        cancelButton.gameObject.SetActive(true);
        OnSelect = null;
        base.Close();
    }


    /// <summary>
    /// Clears the filter, callbacks and pending skill IDs on this list, the unit list and the
    /// status view, then calls base.Close directly, so OnClose is not invoked.
    /// </summary>
    public void ResetAllSkillSetting()
    {
        OnClose = null;
        OnSelect = null;
        filter = null;

        UISelectorChar   charList   = (UISelectorChar)OpenView;
        UIStatusView     status     = (UIStatusView)charList.OpenView;
        charList.filterSkillID        = -1;
        status.directlyEquipSkill   = -1;
        unequipButton.gameObject.SetActive(true);
        cancelButton.gameObject.SetActive(true);
        base.Close();
    }
}
