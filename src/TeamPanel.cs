/*
 * Lists unit cards in a grid, with CurrentTeam choosing the mode. Mode 1 is the active team (units
 * can be removed), mode 2 is all owned units (units can be added to or removed from the team),
 * mode 3 is units whose class has targetSkill's skill type, and mode 4 is all units shown for an
 * item, identified by itemID. RefreshUnitInfo clears the cards and rebuilds them through GenCard,
 * then sets labels and buttons for the mode. Modes 3 and 4 raise the panel depths, and Close puts
 * back the depths and the last mode below 3. Team edits set nothing here, but when needRefresh is
 * true, Close commits all three team data sets in the background.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TeamPanel : LobbyPanel
{
    /// <summary>
    /// Mode selector: 1 and 2 are the team tabs, and 3 and 4 are entered from outside through
    /// SelectTeam3rd and SelectTeam4rd.
    /// </summary>
    private int CurrentTeam = 1;
    public UIButton Button1stTeam;
    public UIButton Button2ndTeam;
    public UILabel LimitLabel;
    /// <summary>
    /// Remembers the last mode below 3, so Close can return to it after mode 3 or 4.
    /// </summary>
    private int lastCurrentTeam = 1;
    public UIGrid Grid;
    public UILabel troopsTitleLabel;
    public UILabel troopsLimitLabel;
    /// <summary>
    /// Passed to every card made by GenCard. It stays -1 until SelectTeam4rd sets it.
    /// </summary>
    private int itemID = -1;
    public static TeamPanel instance;
    public bool needRefresh;
    private List<UnitInfo> UnitCards = new List<UnitInfo>();
    public UnitDetailInfo UnitDetailInfo;
    public UnityEngine.GameObject UnitCardPrefab;
    public SpringPanel SpringPanel;
    public UIPanel teamRootPanel;
    public UIPanel bgPanel;
    public UIPanel scrollPanel;
    private int RoomLimit = 30;
    /// <summary>
    /// A team must keep between 1 and 4 units, as checked in ChangeTeam.
    /// </summary>
    private int TeamLimit = 4;
    public Skill targetSkill;

    /// <summary>
    /// Edits the list returned by GetTeamList(-1). In mode 1 it only removes, refusing when one
    /// unit is left, and rebuilds the cards. In other modes it toggles membership: a missing id is
    /// added unless 4 are already listed, and a present id is removed unless it is the last. The
    /// card list is not rebuilt in those modes.
    /// </summary>
    public void ChangeTeam(int id)
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        List<int> teamList = ClientData.instance.UserData.GetTeamList(-1);
        if (this.CurrentTeam == 1)
        {
            if (teamList.Count <= 1)
            {
                LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), Caption.Get("TeamSizeCanNotBeZero"), null, false);
                return;
            }
            teamList.Remove(id);
            this.RefreshUnitInfo();
        }
        else if (!teamList.Contains(id))
        {
            if (teamList.Count < this.TeamLimit)
            {
                teamList.Add(id);
            }
            else
            {
                LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), Caption.Get("TeamSizeLimitReached"), null, false);
            }
        }
        else if (teamList.Count <= 1)
        {
            LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), Caption.Get("TeamSizeCanNotBeZero"), null, false);
        }
        else
        {
            teamList.Remove(id);
        }
    }

    /// <summary>
    /// Destroys every card's GameObject before forgetting the cards, so rebuilding does not leave
    /// orphans in the grid.
    /// </summary>
    private void Clear()
    {
        foreach (UnitInfo info in this.UnitCards)
        {
            UnityEngine.Object.Destroy(info.gameObject);
        }
        this.UnitCards.Clear();
    }

    public override void Close()
    {
        Debug.Log("needRefresh: " + this.needRefresh);
        if (this.needRefresh)
        {
            LobbyMode.instance.RefreshTeammate();
            this.Commit();
            this.needRefresh = false;
        }
        // Leaving mode 3 or 4 restores the previous tab, the lower panel depths, and the change
        // buttons that mode 3 hid. This happens before Clear, so the buttons it touches are the
        // current cards'.
        if (this.CurrentTeam >= 3)
        {
            this.CurrentTeam = this.lastCurrentTeam;
            this.teamRootPanel.depth = 0x11;
            this.scrollPanel.depth = 0x12;
            this.bgPanel.depth = 0x12;
            for (int i = 0; i < this.UnitCards.Count; i++)
            {
                this.UnitCards[i].ChangeButton.gameObject.SetActive(true);
            }
        }
        this.Clear();
        base.Close();
    }

    public void Commit()
    {
        Debug.Log("CommitTeamDataBackground");
        // The three commits are started on LobbyMode, so they keep running after this panel is
        // disabled.
        LobbyMode.instance.StartCoroutine(LobbyMode.instance.CommitTeamDataBackground());
        LobbyMode.instance.StartCoroutine(LobbyMode.instance.CommitKnightGVETeamDataBackground());
        LobbyMode.instance.StartCoroutine(LobbyMode.instance.CommitKnightGVGTeamDataBackground());
    }

    public int getCurrentTeam()
    {
        return this.CurrentTeam;
    }

    public List<int> gotUnitCradIDList()
    {
        List<int> list = new List<int>();
        for (int i = 0; i < this.UnitCards.Count; i++)
        {
            list.Add(this.UnitCards[i].UnitID);
        }
        return list;
    }

    /// <summary>
    /// Makes a card under the grid for the unit id and registers it in UnitCards. In mode 3 the
    /// card's change button is hidden.
    /// </summary>
    public UnityEngine.GameObject GenCard(int id)
    {
        UnityEngine.GameObject item = UnityEngine.Object.Instantiate(this.UnitCardPrefab) as UnityEngine.GameObject;
        item.transform.parent = this.Grid.transform;
        item.transform.localScale = new Vector3(1f, 1f, 1f);
        UnitInfo component = item.GetComponent<UnitInfo>();
        component.TeamPanel = this;
        component.UnitID = id;
        component.itemID = this.itemID;
        component.Refresh();
        if (this.CurrentTeam == 3)
        {
            component.ChangeButton.gameObject.SetActive(false);
        }
        this.UnitCards.Add(component);
        return item;
    }

    protected override void Init()
    {
        // Only the first TeamPanel to initialise becomes the static instance.
        if (instance == null)
        {
            instance = this;
        }
        base.Init();
        this.RefreshUnitInfo();
        this.ResetScrollPostion();
    }

    private void OnEnable()
    {
        // Each enable rebuilds the cards for the current mode and resets the scroll.
        this.Init();
    }

    /// <summary>
    /// num counts the cards made in modes 1, 2 and 4. Only mode 1 shows it. For example, a
    /// three-unit team shows "3/ 4", and mode 2 shows the owned unit count against RoomLimit, such
    /// as "12/ 30".
    /// </summary>
    public void RefreshUnitInfo()
    {
        this.Clear();
        int num = 0;
        List<int> list;
        int count;
        int num3;
        UnityEngine.GameObject gameObject;
        int num4;
        List<int> list3;
        int num11;
        ClassObject obj3;
        int num12;
        int num16;
        UnitDataObject data;
        int num18;
        int num17;
        UnityEngine.GameObject @object;
        if (this.CurrentTeam == 1)
        {
            list = ClientData.instance.UserData.GetTeamList(-1);
            count = list.Count;
            for (num3 = 0; num3 < count; num3++)
            {
                int ID = list[num3];
                gameObject = this.GenCard(ID);
                if (gameObject != null)
                {
                    num++;
                }
            }
        }
        else if (this.CurrentTeam == 2)
        {
            for (num4 = 0; num4 < ClientData.instance.UserData.units.Count; num4++)
            {
                gameObject = this.GenCard(ClientData.instance.UserData.units[num4].id);
                if (gameObject != null)
                {
                    num++;
                }
            }
        }
        else if (this.CurrentTeam == 3)
        {
                // First collects the ids of static classes whose skill list contains targetSkill's
                // type, then makes a card for each owned unit whose class is in that set. The
                // break stops a unit from getting two cards.
                list3 = new List<int>();
                for (num11 = 0; num11 < ClientData.instance.StaticClassData.Length; num11++)
                {
                    obj3 = ClientData.instance.StaticClassData[num11];
                    for (num12 = 0; num12 < obj3.skill.Count; num12++)
                    {
                        if (obj3.skill[num12] == ((int)this.targetSkill.skillType))
                        {
                            list3.Add(obj3.id);
                            break;
                        }
                    }
                }
                for (num16 = 0; num16 < ClientData.instance.UserData.units.Count; num16++)
                {
                    data = ClientData.GetUnitData(ClientData.instance.UserData.units[num16].id);
                    for (num18 = 0; num18 < list3.Count; num18++)
                    {
                        if (data._class == list3[num18])
                        {
                            this.GenCard(data.id);
                            break;
                        }
                    }
                }
        }
        else if (this.CurrentTeam == 4)
        {
            for (num17 = 0; num17 < ClientData.instance.UserData.units.Count; num17++)
            {
                @object = this.GenCard(ClientData.instance.UserData.units[num17].id);
                if (@object != null)
                {
                    num++;
                }
            }
        }
        if (this.CurrentTeam == 4)
        {
            this.troopsTitleLabel.text = Caption.Get("AllUnits");
            this.troopsLimitLabel.text = string.Empty;
            this.LimitLabel.text = string.Empty;
            this.Button1stTeam.gameObject.SetActive(false);
            this.Button2ndTeam.gameObject.SetActive(false);
        }
        else if (this.CurrentTeam < 3)
        {
            this.troopsTitleLabel.text = Caption.Get("Troops");
            this.troopsLimitLabel.text = Caption.Get("TroopsLimit");
            this.Button1stTeam.gameObject.SetActive(true);
            this.Button2ndTeam.gameObject.SetActive(true);
            // Only modes 1 and 2 are saved here, which is what lets Close come back from modes 3
            // and 4.
            this.lastCurrentTeam = this.CurrentTeam;
        }
        else 
        {
            this.troopsTitleLabel.text = Caption.Get("changeSkillInShop");
            this.troopsLimitLabel.text = string.Empty;
            this.LimitLabel.text = string.Empty;
            this.Button1stTeam.gameObject.SetActive(false);
            this.Button2ndTeam.gameObject.SetActive(false);
        }
        if (this.CurrentTeam == 1)
        {
            this.LimitLabel.text = num + "/ " + this.TeamLimit;
        }
        else if (this.CurrentTeam == 2)
        {
            this.LimitLabel.text = ClientData.instance.UserData.units.Count + "/ " + this.RoomLimit;
        }
        this.Grid.repositionNow = true;
    }

    public void ResetScrollPostion()
    {
        SpringPanel component = this.SpringPanel;
        // Enabling the SpringPanel with a new target springs the scroll view back to its start
        // position.
        component.target = new Vector3(-463f, 231f, 0f);
        component.enabled = true;
    }

    public void SelectTeam1st()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        // Selecting the tab that is already current does nothing but play the sound.
        if (this.CurrentTeam != 1)
        {
            this.CurrentTeam = 1;
            this.RefreshUnitInfo();
            // The active tab's label is full alpha and the other is half alpha.
            UILabel componentInChildren = this.Button1stTeam.GetComponentInChildren<UILabel>();
            componentInChildren.alpha = 1f;
            componentInChildren = this.Button2ndTeam.GetComponentInChildren<UILabel>();
            componentInChildren.alpha = 0.5f;
            this.UnitDetailInfo.isOpenByItemPanelSkill = false;
            this.ResetScrollPostion();
        }
    }

    public void SelectTeam2nd()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        if (this.CurrentTeam != 2)
        {
            this.CurrentTeam = 2;
            this.RefreshUnitInfo();
            UILabel componentInChildren = this.Button1stTeam.GetComponentInChildren<UILabel>();
            componentInChildren.alpha = 0.5f;
            componentInChildren = this.Button2ndTeam.GetComponentInChildren<UILabel>();
            componentInChildren.alpha = 1f;
            this.UnitDetailInfo.isOpenByItemPanelSkill = false;
            this.ResetScrollPostion();
        }
    }

    /// <summary>
    /// Switches to the skill-filter mode and raises the panel depths above the normal ones. With
    /// isFirstTime the cards are not rebuilt here; they are rebuilt the next time Init runs from
    /// OnEnable.
    /// </summary>
    public void SelectTeam3rd(int skillID, bool isFirstTime = false)
    {
        this.CurrentTeam = 3;
        this.targetSkill = Skill.GetSkill(skillID);
        this.teamRootPanel.depth = 0x16;
        this.scrollPanel.depth = 0x17;
        this.bgPanel.depth = 0x17;
        this.UnitDetailInfo.isOpenByItemPanelSkill = true;
        if (!isFirstTime)
        {
            this.RefreshUnitInfo();
            this.ResetScrollPostion();
        }
    }

    public void SelectTeam4rd(int targetItemID)
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        this.itemID = targetItemID;
        this.CurrentTeam = 4;
        this.teamRootPanel.depth = 0x16;
        this.scrollPanel.depth = 0x17;
        this.bgPanel.depth = 0x17;
        // Cards are not rebuilt here. Activating an inactive panel triggers OnEnable, and Init
        // then builds the mode 4 list. A panel that is already active keeps its old cards until
        // something else refreshes them.
        if (!base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(true);
        }
    }

    private void Update()
    {
    }
}
