/*
 * Team editor showing four unit cards for the current team in the user's team list. In mode 0,
 * selecting a card closes this view and opens the character selector to pick a unit for that slot;
 * in mode 1, the preset unitID goes into the slot at once. Both go through UpdateTeam, which adds,
 * replaces, swaps, moves or removes entries directly in the list returned by GetTeamList. Close
 * runs OnClose, or reopens the main menu, and then starts a background commit of team data. The
 * arrow handlers step teamCurrent and wrap it with teamCap.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

public class UISelectTeam : UISelector {
    /// <summary>
    /// Must hold exactly four cards; Start and Open log an error and stop otherwise.
    /// </summary>
    public List<UnitCard> cards;
    public UIView OpenView;
  
  // below are for team edit mode.
  public UISelectorChar charSelector;
  public UILabel propertyLable;
  
  public UILabel teamNumberLabel;
  string prop;
  public SwitchSelector mainMenu;
  
  public UIActionCallback OnClose;
  
  /// <summary>
  /// 0 picks a unit through charSelector, 1 places unitID directly; set by ChooseTeammate and
  /// SwapTeammate and also read by OnEnable.
  /// </summary>
  public int mode;

  public int unitID = -1; // changing id
  public int cardIdx = -1; // card

  /// <summary>
  /// -1 until the first GoToTeam call, which records the team index held before switching.
  /// </summary>
  int originTeamIdx = -1;
  
    public void ChooseTeammate()
    {
        mode = 0;
    }

    public void SwapTeammate()
    {
        mode = 1;
    }

  IEnumerator SubmitTeam()
  {
      // Waits one frame, then steps CommitTeamDataBackground until it finishes.
      yield return null;
      IEnumerator e = LobbyMode.instance.CommitTeamDataBackground();
      while (e.MoveNext()) yield return e.Current;
  }

  void OnSelectCard(UISelectorNode node)
  {
      if (node == null)
        return;
      var cardSelected = (UnitCard) node.card;
      // cardIdx is the slot position of the selected card within cards.
      cardIdx = cards.FindIndex(ud => ud == cardSelected);
      // A card that is not among this view's cards logs a warning and stops.
      if (cardIdx < 0)
      {
          Debug.LogWarning("!!!!!!!!!!!!!");
          return;
      }
      if (mode == 0)
      {
          // choose who to be teammate.
          charSelector.OnSelect = (n) =>
          {
              if (n == null)
                  return;
              UnitCard card = n.GetComponent<UnitCard>();
              if (card == null)
                  return;
              SystemSFX.GetInstance().Play("SFX/System/add");
              UpdateTeam(card.unitID, cardIdx);
              charSelector.Close();
          };
          charSelector.status = CharPool.Team;
          // Holding shows unit info; an empty card with a negative unitID is ignored.
          charSelector.OnHold = (n) =>
          {
              if (n == null)
                  return;
              UnitCard card =n.GetComponent<UnitCard>();
              if (card == null || card.unitID < 0)
                  return;
              charSelector.ShowUnitInfo(n);
          };

          charSelector.showRemoveCard = true;
          // Hides units already on the team, and hides the remove card when the slot lies past the
          // team's end: with two members, slot 2 offers no remove. Each call also sets the
          // selector status to Char_Own.
          charSelector.filter = (int cardDataID) =>
          {
              charSelector.status = CharPool.Char_Own;
              if (cardIdx >= ClientData.instance.UserData.GetTeamList().Count
              && cardDataID == UnitCard.REMOVE_CARD_ID)
              {
                  return false;
              }
              return !ClientData.instance.UserData.GetTeamList().Contains(cardDataID);
          };

          // Clears every hook set above and reopens this view when the selector closes.
          charSelector.OnClose = (go) =>
          {
              charSelector.showRemoveCard = false;
              charSelector.filter = null;
              charSelector.OnSelect = null;
              charSelector.OnClose = null;
              Open();
          };
          charSelector.Open();
          // A self-clearing OnClose makes the following Close skip opening mainMenu, and later
          // closes fall back to mainMenu.
          OnClose = (gameObject) =>
          {
            OnClose = null;
          };
          this.Close();
      }
      else if (mode == 1)
      {
            if (unitID < 0)
            {
                Debug.LogWarning("!!!!!!!!!!!!!");
                return;
            }
            // Updates the slot with the preset unit and redraws the cards.
            UpdateTeam(unitID, cardIdx);
            RefreshCards();
      }
      
      SystemSFX.GetInstance().Play("SFX/System/tip");
  }
  
  void removeFromTeam(int idx)
  {
    var teams = ClientData.instance.UserData.GetTeamList();
    // The last remaining unit is never removed; an index past the end is ignored.
    if (teams.Count == 1)
      return;
    if (idx < teams.Count)
      teams.RemoveAt(idx);
  }

  void UpdateTeam(int unitIDToJoin, int cardIdxPicked)
    {
        var teams = ClientData.instance.UserData.GetTeamList();
        // i is the unit's current position in the team, or -1 if it is absent.
        var i = teams.FindIndex(team_i => team_i == unitIDToJoin);
        // For a unit not on the team: the remove card removes the slot, a slot past the end
        // appends the unit, and any other slot is overwritten.
        if (i < 0)
        {
            // not in team at this moment.
            if (unitIDToJoin == UnitCard.REMOVE_CARD_ID)
            {
                // its an empty card.
                removeFromTeam(cardIdxPicked);
            }
            else if (cardIdxPicked >= teams.Count)
            {
                // you adding one extra.
                // check if name conflict in team
                string newName = ClientData.GetUnitData(unitIDToJoin).name;
                
                // Appending is refused if any team member's unit data has the same name as the new
                // unit.
                bool nameIsConflict = false;
                foreach(int j in teams)
                {
                    if(ClientData.GetUnitData(j).name == newName)
                    {
                        nameIsConflict = true;
                        break;
                    }
                }
                
                if (!nameIsConflict)
                {
                    teams.Add(unitIDToJoin);
                }
                else
                {
                    string msg = Caption.Get("unit_" + (unitIDToJoin));
                }
                return;
            }
            else
            {
                // you are replacing one.
                teams[cardIdxPicked] = unitIDToJoin;
            }
        }
        else
        {   // in team already.
            // For a unit already on the team, picking its own slot changes nothing.
            if (cardIdxPicked != i)
            {
                if (cardIdxPicked >= teams.Count)
                {
                    // Picking an empty slot moves the unit to the end: [A,B,C] with B into slot 3
                    // becomes [A,B,C,B] and then [A,C,B].
                    teams.Add(teams[i]);
                    removeFromTeam(i);
                }
                else
                {
                    //swap
                    var tmp = teams[cardIdxPicked];
                    // Otherwise the two slots swap: [A,B,C] with C into slot 0 becomes [C,B,A].
                    teams[cardIdxPicked] = teams[i];
                    teams[i] = tmp;
                }
            }
            else
            {
                //unchanged
                return;
            }
        }
    }
	// Use this for initialization
    void OnEnable()
    {
        // Mode 0 leaves no callback, so Close reopens mainMenu. Mode 1 makes Close reopen OpenView
        // as a status view for unitID, reset directlyEquipSkill and close the SwitchSelector on
        // this object.
        if (mode == 0)
        {
            OnClose = null;
        }
        else if (mode == 1)
            OnClose = (GameObject gameObject) =>
            {
                OpenView.Open();
                // OpenView must be a UIStatusView here or the cast throws.
                UIStatusView statusView = (UIStatusView)OpenView;
                statusView.SetUnitID(unitID,CharPool.Team);
                statusView.directlyEquipSkill = -1;
                SwitchSelector swSelector = GetComponent<SwitchSelector>();
                swSelector.Close();
                OnClose = null;
            };
    }
	void Start () {
        
        OnSelect = OnSelectCard;
        // Holding a filled card shows its info through charSelector and closes this view without
        // reopening mainMenu.
        OnHold = n =>
        {
            if (n == null)
                return;
            UnitCard card = n.GetComponent<UnitCard>();
            if (card == null || card.unitID < 0)
                return;
            charSelector.status = CharPool.Team;
            charSelector.ShowUnitInfo(n);
            OnClose = (gameObject) =>
            {
                OnClose = null;
            };
            this.Close();
        };
        if (cards.Count != 4)
        {
            Debug.LogError("Cards missing");
            return;
        }
	}
	
	// Update is called once per frame
	void Update () {
	}

    /// <summary>
    /// Applies prop, which the previous ChangeNextPropertyLabel chose and the label already shows,
    /// to filled cards, then advances to the next property.
    /// </summary>
    public void CycleDisplayProperty()
    {
        foreach (var card in cards)
        {
            if( card.unitID >= 0)
               card.SetShowProperty(prop);
        }
        ChangeNextPropertyLabel();
    }
  public void RefreshCards()
    {
        // Clears the static UnitCard.lvOneStatus flag before the cards are set up.
        UnitCard.lvOneStatus = false;
        var units = ClientData.instance.UserData.GetTeamList();

        if (units == null)
            return;
        int i;
        // Slots beyond the team's length are set up with id -1; filled slots start by showing HP.
        for (i = 0; i < cards.Count; i++)
        {
            if (i >= units.Count)
            {
                cards[i].Setup(ObjectType.Unit, -1);
            }
            else
            {
                cards[i].Setup(ObjectType.Unit, units[i]);
                cards[i].SetShowProperty("HP");
            }
        }

        // teamCurrent is 0-based, so team 0 shows the caption for "Number1".
        int teamNum = ClientData.instance.UserData.teamCurrent + 1;
        teamNumberLabel.text = Caption.Get("TeamNumber", new string[]{
                                                                    Caption.Get("Number"+teamNum)
                                                                    });
    }
    public void GoNextTeam()
    {
      GoToTeam(true);
    }
    public void GoPrevTeam()
    {
      GoToTeam(false);
    }
    private void GoToTeam(bool foward=true)
    {
        var team = ClientData.instance.UserData.teamCurrent;
        if (originTeamIdx == -1)
            originTeamIdx = team;
        
        team = (foward)? team+1:team-1;
        // The stepped index is wrapped into range by MiscUtilities.WrapInt with teamCap and 0.
        team = MiscUtilities.WrapInt(team, ClientData.instance.UserData.teamCap, 0);

        ClientData.instance.UserData.teamCurrent = team;
      RefreshCards();
    }
    public override void Open()
    {
        if (cards.Count != 4)
        {
            Debug.LogError("Cards missing");
            return;
        }
        // Fires the team tutorial event, updates the property label and cards, and then lets the
        // base class fade the view in.
        TeamMode.instance.TriggerTutorialEvent("OpenTeamTeam",
                                               "Tut/Team_group", TeamMode.instance.uiCamera.transform);
        ChangeNextPropertyLabel();
        RefreshCards();
        
        base.Open();
    }
    public override void Close()
    {
      if (OnClose != null)
        OnClose(gameObject);
      else
        mainMenu.Open();
        base.Close();
        // The commit runs on CoroutineHub because this object was just deactivated by base.Close.
        CoroutineHub.GetInstance().StartCoroutine(SubmitTeam());
    }
    
    /// <summary>
    /// GetNextPropStr advances a shared cycle; "Seniority" is skipped by reading the next entry.
    /// "UnitElem" and "HP" get special captions, and the name is kept in prop for the next
    /// CycleDisplayProperty.
    /// </summary>
    public void ChangeNextPropertyLabel()
    {
        string name = UserDataObject.GetNextPropStr();
        if (name.Equals("Seniority"))
          name = UserDataObject.GetNextPropStr();
        if (name.Equals("UnitElem"))
        {
            propertyLable.text = Caption.Get("CharElement");
        }
        else if (name.Equals("HP"))
            propertyLable.text = "HP";
        else
            propertyLable.text = Caption.Get(name);
        prop = name;
    }
}
