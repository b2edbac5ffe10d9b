/*
 * Edits the player's knight teams in two modes, GVG and GVE. The mode is read from the text of
 * changeModeLabel and is not kept in a field. Opening the page or switching mode runs setUnit,
 * which selects that mode's current team, sets up the right-hand portrait panel and restarts
 * preloadOwnUnits. preloadOwnUnits loads unit cards behind a window or a connecting page. Choosing
 * a teammate hands its unit ID, team slot and mode to the unit list page.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class EditKnightTeamPage : UIFramePage {
  public ShareKnightTeamListPage Teammates;
  public SecondTabSwitcher TeamSwitcher;

  public SelectKnightListPage UnitListPage;

  public SwitchContentPage RightPage;

  public DraggingUnitCard draggingUnitCard;

  public int teamIdx;
  public int selectUnitID;

  public enum editMode {
    GVG = 0,
    GVE = 1
  };

  public UILabel changeModeLabel;

  void Awake () {
    // Looked up by URL on Awake, replacing any assigned value. OnClose closes this page too.
    RightPage = UIFrameManager.GetPageFromURL("/switchcontentpage/") as SwitchContentPage;
  }
  
  void Update () {

  }

  public override void OnOpen(string[] param) {
    BaseLobbyMode.instance.TriggerTutorial("Tut/knights_teammates");
    // Preload cards & Open LoadingPage
    setUnit ();

    base.OnOpen(param);
  }

  public override void OnClose () {
    if (RightPage != null) {
      UIFrameManager.CloseURL(RightPage.URL);
    }

    base.OnClose();
  }

  public void SelectTeammate(UnitsCard target) {
    if (target == null || UnitListPage == null) {
      Debug.LogError("WTF?!!! target : " + target + ", SelectUnit : " + UnitListPage);
      return;
    }
    
    selectUnitID = target.unitID;
    teamIdx = Teammates.GetTeammateIdx(target);
    UnitListPage.backButton.SetGoURL("/editknightteampage/");
    UnitListPage.SetSwitchTarget(selectUnitID, teamIdx, EditMode());
  }

  private IEnumerator preloadOwnUnits() {
    if (BaseLobbyMode.instance.isFirstTimeOpenTeam) {
      BaseLobbyMode.instance.OpenWindowPage(Caption.Get("CreateCard_Title"),
        Caption.Get("CreateCard_Msg"));
    }
    else {
      BaseLobbyMode.instance.OpenConnectingPage();
    }

    List<int> IDList = new List<int>();
    foreach (UnitObject uo in ClientData.instance.UserData.units)
      IDList.Add(uo.id);

    // Only the IDs that CheckNeedCreate returns are loaded. On the first open, an empty list
    // closes the window without waiting.
    IDList = SelectListPage.CheckNeedCreate(IDList);

    IEnumerator e = BaseLobbyMode.instance.LoadCards(IDList);
    while (e.MoveNext()) {
      yield return e.Current;
    }

    BaseLobbyMode.instance.SetWindowProgress(1.0f);
    yield return null;

    if (BaseLobbyMode.instance.isFirstTimeOpenTeam) {
      if (IDList.Count > 0)
        BaseLobbyMode.instance.CloseWindowPage();
      else
        BaseLobbyMode.instance.CloseWindowNoWait();
      BaseLobbyMode.instance.isFirstTimeOpenTeam = false;
    }
    else {
      BaseLobbyMode.instance.CloseConnectingPage();
    }
  }

  public editMode EditMode() {
    // Any label text other than the GVE caption counts as GVG.
    if (string.Equals (changeModeLabel.text, Caption.Get ("GVEMode"))) {
      return editMode.GVE;
    } else {
      return editMode.GVG;
    }
  }

  public void ClickChangeMode() {
    if (EditMode() == editMode.GVE) {
      changeModeLabel.text = Caption.Get ("GVGMode");
    } else {
      changeModeLabel.text = Caption.Get ("GVEMode");
    }
    setUnit ();
  }

  private void setUnit () {
    Teammates.SetTeammateUsgae(true);
    int teamCurrentIdx = 0;
    if (EditMode () == editMode.GVE) {
      teamCurrentIdx = ClientData.instance.UserData.knightGVETeamCurrent;
    } else {
      teamCurrentIdx = ClientData.instance.UserData.knightGVGTeamCurrent;
    }
    TeamSwitcher.refreshFirst = true;
    TeamSwitcher.SetTeamIdx(teamCurrentIdx);
    SwitchContentPage.SetupPortraitGossip(RightPage, ListType.Teammate);
    // Preload cards& open.
    StopCoroutine("preloadOwnUnits");
    // Started by name, so the StopCoroutine call above can stop an earlier run first.
    StartCoroutine("preloadOwnUnits");
  }
}
