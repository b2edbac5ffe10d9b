/*
 * Prepares the team editing page and passes a picked teammate on to the unit list page. On open it
 * routes the right-hand panel to its team sub-URL, marks the teammate list for team use and
 * selects the user's current team. It then starts a coroutine that loads cards for the user's
 * units behind a progress window or a connecting page. Picking a teammate card stores that card's
 * unit ID and team slot index, and hands both to the unit list page, whose back button is set to
 * return here.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class EditTeamPage : UIFramePage
{
    public ShareTeamListPage Teammates;
    public SecondTabSwitcher TeamSwitcher;
    public SelectListPage UnitListPage;
    public SwitchContentPage RightPage;
    public DraggingUnitCard draggingUnitCard;
    public int teamIdx;
    public int selectUnitID;

    #region UnityFunc
    void Start()
    {
    }

    void Update()
    {
    }
    #endregion


    #region OverrideUIFramePage
    public override void OnOpen(string[] param)
    {
        if (RightPage != null)
        {
            UIFrameManager.GoURL(RightPage.URL + "team/");
        }

        Teammates.SetTeammateUsgae(true);

        int teamCurrent = ClientData.instance.UserData.teamCurrent;
        TeamSwitcher.refreshFirst = true;
        TeamSwitcher.SetTeamIdx(teamCurrent);

        SwitchContentPage.SetupPortraitGossip(RightPage, ListType.Teammate);

        // StopCoroutine by name stops only coroutines started by name, so this pairing keeps a
        // quick reopen from running two preloads at once.
        StopCoroutine("preloadOwnUnits");
        StartCoroutine("preloadOwnUnits");

        base.OnOpen(param);
    }

    public override void OnClose()
    {
        if (RightPage != null)
        {
            UIFrameManager.CloseURL(RightPage.URL);
        }
        base.OnClose();
    }
    #endregion

    #region Method

    public void SelectTeammate(UnitsCard target)
    {
        if (target == null || UnitListPage == null)
        {
            Debug.LogError("WTF?!!! target : " + target + ", SelectUnit : " + UnitListPage);
            return;
        }

        selectUnitID = target.unitID;
        teamIdx = Teammates.GetTeammateIdx(target);

        UnitListPage.backButton.SetGoURL("/editteampage/");
        UnitListPage.SetSwitchTarget(selectUnitID, teamIdx);
    }

    private IEnumerator preloadOwnUnits()
    {
        // The first open shows a titled window, and later opens show the connecting page. The
        // closing steps further down must match whichever one was opened here.
        if (BaseLobbyMode.instance.isFirstTimeOpenTeam)
        {
            BaseLobbyMode.instance.OpenWindowPage(Caption.Get("CreateCard_Title"), Caption.Get("CreateCard_Msg"));
        }
        else
        {
            BaseLobbyMode.instance.OpenConnectingPage();
        }

        List<int> IDList = new List<int>();
        foreach (var uo in ClientData.instance.UserData.units)
        {
            IDList.Add(uo.id);
        }

        IDList = SelectListPage.CheckNeedCreate(IDList);

        IEnumerator itor;
        itor = BaseLobbyMode.instance.LoadCards(IDList);
        // Steps the nested enumerator by hand and yields each of its values, so Unity waits on
        // whatever LoadCards yields.
        while (itor.MoveNext())
        {
            yield return itor.Current;
        }

        BaseLobbyMode.instance.SetWindowProgress(1f);
        yield return null;

        // If any cards had to be created the window is closed normally, otherwise it is closed
        // without waiting. The flag is then cleared, so every later open uses the connecting page.
        if (BaseLobbyMode.instance.isFirstTimeOpenTeam)
        {
            if (IDList.Count > 0)
            {
                BaseLobbyMode.instance.CloseWindowPage();
            }
            else
            {
                BaseLobbyMode.instance.CloseWindowNoWait();
            }
            BaseLobbyMode.instance.isFirstTimeOpenTeam = false;
        }
        else
        {
            BaseLobbyMode.instance.CloseConnectingPage();
        }
    }
    #endregion
}
