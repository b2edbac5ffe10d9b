/*
 * Shows the current team as unit cards, plus an optional ally card taken from a friend.
 * RefreshCards fills the team cards for an index and records it as current. RefreshAlly looks the
 * friend up by UID in the client's friend caches, then either sets the ally caches and
 * QuestPassData or clears them when nothing matches. The usage and visibility setters decide which
 * grids, labels and ally button are shown or enabled. A one-shot needRefresh flag, together with
 * BaseLobbyMode.deployCommitTeammate, marks that the teammates changed.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class ShareTeamListPage : MonoBehaviour
{
    public GameObject parent;
    public UnitsCard[] card;
    public UIPanel AllyPanel;
    public GameObject AllyObj;
    public UILabel CantUseTeamLabel;
    public UILabel CantUseAllyLabel;

    public UIGrid GridUI;
    public UIGrid NotShareGridUI;

    public ButtonController allyButton;
    public UISprite allySprite;

    public ShiningSprite shiningState;

    public bool noAlly = true;

	private UnitsCard allyCard;

	private string disableSpriteName = "button_05_2";
	private string enableSpriteName = "button_05";
	private string selectSpriteName = "button_05_1";

    public bool CanUseTeam = false;
    public bool ShowAlly = false;
    public bool CanUseAlly = false;
	private bool needRefresh = false;

    public bool isSwitchTeam = false;

    /// <summary>
    /// One flag covers all cards and the ally card; it is reset to hidden each time the object is
    /// enabled.
    /// </summary>
    private bool cardStatusVisible = false;

	// Use this for initialization
	void Awake ()
    {

        // Cached once here; RefreshAlly retries the lookup if it was still null.
        if (AllyPanel != null)
            allyCard = AllyPanel.GetComponentInChildren<UnitsCard>();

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

    void OnEnable()
    {
        SetCardStatusVisible(false);
    }

    public void SetAllySprite(bool likeButton = false)
    {
		UIButton button = allyButton.GetComponent<UIButton>();

		// A usable ally gets the select sprite when likeButton is set and the enable sprite
		// otherwise; an unusable ally gets the disable sprite. The UIButton is enabled only when
		// the ally can be used.
		if(CanUseAlly)
        {
            if(likeButton)
                allySprite.spriteName = selectSpriteName;
            else
			    allySprite.spriteName = enableSpriteName;
        } 
		else if (allySprite != null) 
		{
			allySprite.spriteName = disableSpriteName;
		}
		
		if (button != null) 
		{
			button.enabled = CanUseAlly;
		}
    }

	public void SwitchStatusDisplay()
	{
        if (shiningState != null && shiningState.isSpritePlaying())
        {
            shiningState.gameObject.SetActive(false);
        }

        if (card == null)
            return;

        ButtonSFX.ins.Switch();
        // Toggles the shared flag instead of reading each card, so the team cards and the ally
        // card always show the same state.
        cardStatusVisible = !cardStatusVisible;
        SetCardStatusVisible(cardStatusVisible);

    }

    private void SetCardStatusVisible(bool visible)
    {
        foreach (UnitsCard item in card)
        {
            if (item == null)
                continue;

            item.SwitchStatus(visible);
        }

        // The ally card follows only while the ally panel is shown.
        if (ShowAlly && allyCard != null)
            allyCard.SwitchStatus(visible);
    }

    public void DragSwapCard(bool isSwap)
	{
		if (isSwap){
			needRefresh = isSwap;
            // A swap also marks the teammates for commit through the static lobby flag; passing
            // false leaves both flags as they are.
            BaseLobbyMode.deployCommitTeammate = isSwap;
        }
	}

	public void RefreshCards(int idx)
	{
        if (!CanUseTeam)
            return;

        EditTeamPage team = parent.GetComponent<EditTeamPage>();

        // The index is stored before the list is read, so a null list leaves the cards unchanged
        // even though the index is already set.
        ClientData.instance.UserData.teamCurrent = idx;
		List<int> unitList = ClientData.instance.UserData.GetTeamList(idx);

        if (unitList == null)
            return;
        for (int i = 0; i < card.Length; ++i)
        {
            int id = -1;

            if (i < unitList.Count)
                id = unitList[i];

            card[i].Setup(id, UnitCardType.shortdata,false,false);
            card[i].OpenIdentitySprite(id == ClientData.instance.UserData.GetLeader().id, "leader");
            card[i].OpenQuestionMark(team != null && id < 0); //Premium feature
        }


        // Set the Dialog of Portrait here...
        if (team != null)
            SwitchContentPage.SetupPortraitGossip(team.RightPage, ListType.Teammate);
	}

    public void SetRefreshTeammate()
    {
        needRefresh = true;
        BaseLobbyMode.deployCommitTeammate = true;
    }

    public bool CheckNeedRefreshTeammate()
    {
        // One-shot check: the first call after SetRefreshTeammate or a swap returns true and
        // clears the flag, and the next call returns false. deployCommitTeammate is not cleared
        // here.
        if (needRefresh)
        {
            needRefresh = false; // clear the flag
            return true;
        }
        return false;
    }

	public void RefreshAlly(int id, string UID="")
    {
        if (AllyPanel != null && allyCard == null)
        {
            allyCard = AllyPanel.GetComponentInChildren<UnitsCard>();
        }
        if (allyCard == null)
        {
			return;
		}
        
        // The cache is cleared first so that it ends up set only when a friend with this UID is
        // found; the loop stops at the first match.
        ClientData.instance.allyUserCache = null;

        if (ClientData.instance.friendUserDataCache != null)
        {
			foreach(UserDataObject ud in ClientData.instance.friendUserDataCache)
            {
				if(ud.UID != UID)
					continue;
				UnitObject unit = ud.units.Find(uo => uo.id == id);

				ClientData.instance.allyUserCache = ud;
				break;
			}

            // The avatar lookup runs only when the friend cache exists; otherwise allyAvatarCache
            // keeps its earlier value until it is cleared below.
            if(ClientData.instance.friendAvatarCache != null)
				ClientData.instance.allyAvatarCache = ClientData.instance.friendAvatarCache.Find(x => x.UID.Equals(UID));
        }

        // The card is set up before the match is checked, so it is redrawn even when no friend
        // matches, for example with id -1 and the empty UID passed by CallOffAlly.
        allyCard.Setup(id, UnitCardType.shortdata,false,false,UID,ClientData.instance.allyAvatarCache,null);
        allyCard.ResetName(ClientData.instance.allyAvatarCache);
        allyCard.OpenIdentitySprite(true, "friend");
        allyCard.OpenQuestionMark(id < 0); //Premium feature

        // Makes sure the ally selector has a ShiningSprite and forces it to shine at all times.
        ShiningSprite shining = allyCard.selector.gameObject.GetComponent<ShiningSprite>();
        if (shining == null)
            shining = allyCard.selector.gameObject.AddComponent<ShiningSprite>();

        shining.AlwaysShining = true; //force shining for ally

        // When nothing matched, both ally caches and QuestPassData's ally fields are cleared and
        // noAlly is set.
        if (ClientData.instance.allyUserCache == null)
        {
            noAlly = true;

            ClientData.instance.allyUserCache = null;
			ClientData.instance.allyAvatarCache = null;
			QuestPassData.allyIsFriend = false;
			QuestPassData.allyUID = string.Empty;

			return;
		}

		noAlly = false;

		AvatarObject avatar = ClientData.instance.allyAvatarCache;
		QuestPassData.allyIsFriend = true;
		QuestPassData.allyUID = avatar.UID;
	}

    public void SetTeammateUsgae(bool usage)
    {
        CanUseTeam = usage;
		GridUI.gameObject.SetActive(CanUseTeam);
		
		if(NotShareGridUI != null) NotShareGridUI.gameObject.SetActive(CanUseTeam);
        
        if (CantUseTeamLabel != null) CantUseTeamLabel.gameObject.SetActive(!CanUseTeam);
    }

    public void SetAllyUsage(bool usage)
    {
        CanUseAlly = usage;
        SetAllySprite();

        if (AllyObj != null)
            AllyObj.SetActive(CanUseAlly);

        if (CantUseAllyLabel != null)
            CantUseAllyLabel.gameObject.SetActive(!CanUseAlly);
    }

    public void SetAllyVisible(bool visible)
    {
        ShowAlly = visible;

        if (AllyPanel != null)
            AllyPanel.gameObject.SetActive(ShowAlly);

        // Usage follows visibility: a hidden ally, or a missing panel, disables the ally button
        // and shows CantUseAllyLabel.
        if (!ShowAlly || AllyPanel == null)
            SetAllyUsage(false);
        else
            SetAllyUsage(true);
    }

    public void CallOffAlly()
    {
        // With an ally set, it is cleared through RefreshAlly(-1, empty UID); with none, the ally
        // button's icon click is triggered instead.
        if (!CanUseAlly)
            return;

        if (!noAlly)
            RefreshAlly(-1, string.Empty);
        else
            allyButton.OnIconClick();
    }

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
