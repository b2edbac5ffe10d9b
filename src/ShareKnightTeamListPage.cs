/*
 * Shows one knight team as a row of unit cards for the parent EditKnightTeamPage. RefreshCards
 * picks the GVE or GVG team from the parent's edit mode, stores the chosen index as current, and
 * fills the cards. It then either flags the GVE team for commit or starts a background GVG commit.
 * The other methods toggle the cards' status display, show either the grid or the can't-use label,
 * and find a card's slot.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class ShareKnightTeamListPage : MonoBehaviour
{
    public GameObject parent;
    public UnitsCard[] card;
    public UILabel CantUseTeamLabel;

    public UIGrid GridUI;

    public ShiningSprite shiningState;

    

	private string disableSpriteName = "button_05_2";
	private string enableSpriteName = "button_05";
	private string selectSpriteName = "button_05_1";

    public bool CanUseTeam = false;
	private bool needRefresh = false;

    public bool isSwitchTeam = false;

	// Use this for initialization
	void Awake ()
    {
		if (string.IsNullOrEmpty(disableSpriteName)) //empty with auto generation?
		{
			disableSpriteName = "button_05_2";
		}
		if (string.IsNullOrEmpty(enableSpriteName)) //empty with auto generation?
		{
			enableSpriteName = "button_05";
		}
		if (string.IsNullOrEmpty(selectSpriteName)) //empty with auto generation?
		{
			selectSpriteName = "button_05_1";
		}

        if (shiningState != null)
            shiningState.ShiningStarted = true;

	}

    // Use this for initialization
    void Start ()
    {
    }
	
	// Update is called once per frame
	void Update ()
    {
    }

	public void SwitchStatusDisplay()
	{
        // The attention shine is hidden on the first status toggle after it has started playing.
        if (shiningState != null && shiningState.isSpritePlaying())
        {
            shiningState.gameObject.SetActive(false);
        }

        if (card == null)
            return;

        ButtonSFX.ins.Switch();

        foreach (UnitsCard item in card)
        {
            if (item == null)
                continue;

            // Each card is passed its own current StatusAbility visibility rather than one shared
            // flag.
            item.SwitchStatus(item.StatusAbility.activeInHierarchy);
        }

    }

	public void DragSwapCard(bool isSwap)
	{
		if (isSwap){
			needRefresh = isSwap;
        }
	}

	public void RefreshCards(int idx)
	{
        EditKnightTeamPage team = parent.GetComponent<EditKnightTeamPage>();

        // Returns before touching user data while the team is disabled through SetTeammateUsgae.
        if (!CanUseTeam)
            return;

		List<int> unitList = new List<int>();
        bool gveTeam = false;
        int leaderId = -1;

        // With no EditKnightTeamPage on the parent, the GVE team is used. needRefresh is set only
        // when the index actually changes.
        if (team == null || team.EditMode() == EditKnightTeamPage.editMode.GVE)
        {
            if (ClientData.instance.UserData.knightGVETeamCurrent != idx)
                needRefresh = true;

            ClientData.instance.UserData.knightGVETeamCurrent = idx;
            unitList = ClientData.instance.UserData.GetKnightGVETeamList(idx);

            gveTeam = true;

            UnitObject leader = ClientData.instance.UserData.GetGvELeader();
            // Stays -1 when there is no leader. Both branches read the leader from GetGvELeader.
            leaderId = leader == null ? leaderId : leader.id;
        }
        else
        {
            if (ClientData.instance.UserData.knightGVGTeamCurrent != idx)
                needRefresh = true;

            ClientData.instance.UserData.knightGVGTeamCurrent = idx;
            unitList = ClientData.instance.UserData.GetKnightGVGTeamList(idx);

            gveTeam = false;

            UnitObject leader = ClientData.instance.UserData.GetGvELeader();
            leaderId = leader == null ? leaderId : leader.id;
        }

        if (unitList == null)
            return;
        // Slots past the end of the team list get id -1; for example, a two-unit list fills cards
        // 0 and 1 and sets the rest to -1.
        for (int i = 0; i < card.Length; ++i)
        {
            int id = -1;

            if (i < unitList.Count)
                id = unitList[i];

            card[i].Setup(id, UnitCardType.shortdata,false,false);
            card[i].OpenIdentitySprite(id == leaderId, "leader");
            card[i].OpenQuestionMark(team != null && id < 0); //Premium feature
        }
        
        // For GVE this only sets a static flag for a later commit, while for GVG the commit is
        // started right away on CoroutineHub.
        if (gveTeam)
        {
            BaseLobbyMode.deployCommitGVETeammate = true;
        }
        else
        {
            CoroutineHub.GetInstance().StartCoroutine(BaseLobbyMode.instance.CommitKnightGVGTeamDataBackground(true));
        }


        // Set the Dialog of Portrait here...
        if (team != null)
            SwitchContentPage.SetupPortraitGossip(team.RightPage, ListType.Teammate);

	}

    public void SetTeammateUsgae(bool usage)
    {
        CanUseTeam = usage;
		GridUI.gameObject.SetActive(CanUseTeam);

        if (CantUseTeamLabel != null) CantUseTeamLabel.gameObject.SetActive(!CanUseTeam);
    }


    /// <summary>
    /// Matches by unitID and returns the first hit, or -1. With card ids [5, -1, -1], a target
    /// whose unitID is -1 gets 1.
    /// </summary>
    public int GetTeammateIdx(UnitsCard target)
    {
        if (card == null)
            return -1;
        for (int i = 0; i < card.Length; ++i)
        {
            if (card[i].unitID == target.unitID)
                return i;
        }
        return -1;
    }
}
