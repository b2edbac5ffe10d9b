/*
 * Drives the guild screen for a member: a row of tabs for members, chat, join requests and
 * management, over one visible panel at a time. OnOpen hides everything and runs GetGuild.
 * GetGuild refreshes user and guild data unless that was done within the last 30 seconds, then
 * calls SetGroup. SetGroup shows the tabs the player's guild job allows and opens the member list.
 * currentPage tracks the active panel so each tab handler can hide the previous one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KnightsGroupPage : UIFramePage
{
    public GameObject memberList;
    public GameObject chatRoom;
    public GameObject applyList;
    public GameObject guildManage;

    public GameObject memberListTab;
    public GameObject chatRoomTab;
    public GameObject applyListTab;
    public GameObject guildManageTab;

    private GameObject currentPage;
    private KnightsGuildObject guildObject;
    public void SetKnightsGuild(KnightsGuildObject _guildObject)
    {
        guildObject = _guildObject;
    }

    void CloseAll()
    {
        memberList.SetActive(false);
        chatRoom.SetActive(false);
        applyList.SetActive(false);
        guildManage.SetActive(false);

        memberListTab.SetActive(false);
        chatRoomTab.SetActive(false);
        applyListTab.SetActive(false);
        guildManageTab.SetActive(false);
    }

    public override void OnOpen(string[] param)
    {
        CloseAll();

        StopCoroutine("GetGuild");
        StartCoroutine(GetGuild());
        
        base.OnOpen(param);
    }

    /// <summary>
    /// The cooldown stamp is shared through KnightsTabPage. Example: a refresh at 100 s and a
    /// reopen at 120 s reuse the cached guild, while one at 140 s fetches again.
    /// </summary>
    IEnumerator GetGuild()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        BaseLobbyMode.instance.TriggerTutorial("Tut/knights_organize");

        //若30秒內兩次都呼叫，不跟server要求
        if (KnightsTabPage.serverCoolDownTime == 0 || UnityEngine.Time.realtimeSinceStartup - KnightsTabPage.serverCoolDownTime > 30)
        {
            IEnumerator userUpdate = BaseLobbyMode.instance.OnlyUpdateUserData();
            IEnumerator guildUpdate = ClientData.instance.UserData.UpdateKnightsGuild();
            // The user data update finishes before the guild update starts, since the enumerators
            // are stepped one after the other.
            while (userUpdate.MoveNext())
                yield return userUpdate.Current;
            while (guildUpdate.MoveNext())
                yield return guildUpdate.Current;
            KnightsTabPage.serverCoolDownTime = UnityEngine.Time.realtimeSinceStartup;
        }
        guildObject = ClientData.instance.UserData.KnightsGuild;
        SetGroup();
    }

    /// <summary>
    /// Member and chat tabs are always shown. The apply tab appears only if the player's guild job
    /// lists the ReplyRequestJoinGuild action.
    /// </summary>
    private void SetGroup()
    {
        memberListTab.SetActive(true);
        chatRoomTab.SetActive(true);

        KnightsGuildSetting rank = ClientData.GetGuildSetting();

        foreach (KnightsGuildPermission p in rank.Permission)
        {
            if (p.Job == ClientData.instance.UserData.guildJob)
            {
                if (p.Actions.Contains("ReplyRequestJoinGuild") == true)
                {
                    applyListTab.SetActive(true);
                }
            }
        }
        memberListTab.GetComponent<UIToggle>().value = true;
        OnMemberListTab();
    }

    public void OnMemberListTab()
    {
        // The click sound plays only when switching from another panel, so the automatic first
        // open from SetGroup is silent.
        if (currentPage != null)
        {
            currentPage.SetActive(false);
            ButtonSFX.ins.Click();
        }

        currentPage = memberList;
        guildManage.SetActive(false);
        currentPage.SetActive(true);


        KnightsMemberListPage ml = currentPage.GetComponent<KnightsMemberListPage>();

        // Only a president registers the callback, and the null check keeps it from being assigned
        // more than once.
        if (ClientData.instance.UserData.guildJob == "president")
        {
            if (ml.onChangePresident == null)
                ml.onChangePresident = OnManagePermissionChange;
        }

        currentPage.GetComponent<KnightsMemberListPage>().Open(guildObject);
    }

    public void OnChatRoomTab()
    {
        if (currentPage != null)
        {
            currentPage.SetActive(false);
        }                 

        ButtonSFX.ins.Click();

        currentPage = chatRoom;
        currentPage.SetActive(true);
        currentPage.GetComponent<KnightsChatRoomPage>().Open();
    }

    public void OnApplyListTab()
    {
        if (currentPage != null)
        {
            currentPage.SetActive(false);
        }

        ButtonSFX.ins.Click();

        currentPage = applyList;
        currentPage.SetActive(true);
        currentPage.GetComponent<KnightsApplyListPage>().Open(guildObject);
    }

    public void OnGuildManageTab()
    {
        if (currentPage != null)
        {
            currentPage.SetActive(false);
        }

        ButtonSFX.ins.Click();

        currentPage = guildManage;
        currentPage.SetActive(true);

        KnightsMemberListPage ml = currentPage.GetComponent<KnightsMemberListPage>();
        if (ClientData.instance.UserData.guildJob == "president")
        {
            if (ml.onChangePresident == null)
                ml.onChangePresident = OnManagePermissionChange;
        }
        ml.Open(guildObject);
    }

    /// <summary>
    /// After a presidency change the player's job may differ, so the tabs are hidden and rebuilt
    /// from the permissions before the member list is reopened.
    /// </summary>
    private void OnManagePermissionChange()
    {
        //resetUI
        CloseAll();
        SetGroup();

        UIToggle tmpToggle = memberListTab.GetComponent<UIToggle>();
        tmpToggle.value = true;
        OnMemberListTab();
    }

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }
}
