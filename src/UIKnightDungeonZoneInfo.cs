/*
 * Shows one guild dungeon zone and drives its button. SetInfo reads the player's remaining wait
 * for zoneId and picks the button caption, and Update keeps calling it while that wait is nonzero
 * so the countdown ticks. A click on an open zone enters it if the player's highest-level main
 * unit meets a design-table level. A click on a closed zone, by a player whose guild job is not
 * "member", opens a confirm dialog; its callback starts a coroutine that asks the server to reopen
 * the zone, resets the dungeon page and reports the result.
 */
using UnityEngine;
using System.Collections;

public class UIKnightDungeonZoneInfo : MonoBehaviour
{    
    public UITexture    bigPic;
    public UILabel      nameLabel;
    public UIProgressBar    progressSlider;
    public UILabel          progressNum;
    public UILabel      timeLable;
    public UILabel      rewardLable;

    public bool bOpen;
    public int zoneId;
    public float CanEnterTime;
    public UILabel buttonLabel;
    /// <summary>
    /// Seconds left from the last SetInfo call; zero means no wait, and it also stops Update from
    /// refreshing.
    /// </summary>
    private int timeLimit;

    void Start()
    {
        Modify();
        SetInfo();
    }
    
    public void Modify()
    {
    }
    void Update()
    {
        // Once the wait reaches zero, SetInfo is no longer called each frame, so the caption stays
        // as last set.
        if(timeLimit != 0)
            SetInfo();
    }

    public void SetInfo()
    {
        timeLimit = (int)ClientData.instance.guildDungeon.GetShortPlayerLeftTime(zoneId);
        if(timeLimit == 0)
        {
            if(bOpen)
                buttonLabel.text = Caption.Get("CanEnterKnightDungeonZone");
            else
            {
                // A non-member guild job gets the open-zone caption; a member, or a null UserData,
                // gets the waiting caption.
                if(ClientData.instance.UserData != null && ClientData.instance.UserData.guildJob != "member")
                    buttonLabel.text = Caption.Get("CanOpenKnightDungeonZone");
                else
                    buttonLabel.text = Caption.Get("WaitOpenKnightDungeonZone");
                // The time label is cleared only when the zone is closed and no wait remains.
                timeLable.text = string.Empty;
            }
        }
        else
            buttonLabel.text = Caption.Get("KnightCountDownS") + timeLimit.ToString() + Caption.Get("timeSecs");
    }
    /// <summary>
    /// Acts only when no wait remains; with a nonzero timeLimit a click does nothing.
    /// </summary>
    public void ClickGoDungeon()
    {
        if(timeLimit == 0)
        {
            if(bOpen)
            {
                UserDataObject userData = ClientData.instance.UserData;
                UnitObject highestLvUnit = null;
                
                // Keeps the highest-level unit among the player's main units; on ties, the first
                // one found is kept.
                for(int i = 0; i < userData.units.Count; ++i)
                {
                    if(UnitDataObject.IsMyMainUnit(userData.units[i].id))
                    {
                        if(highestLvUnit == null || highestLvUnit.GetLv() < userData.units[i].GetLv())
                            highestLvUnit = userData.units[i];
                    }
                }
                // Entry needs that unit's level to be at least design constant 23, and the refusal
                // message shows the same value.
                if(highestLvUnit.GetLv() >= ClientData.instance.constDesignTable.GetConstValue(23))
                {
                    UIFramePage framePage = UIFrameManager.GetPageFromURL("/knightdungeonpage/");
                    KnightDungeonPage knightDungeonPage = framePage.GetComponent<KnightDungeonPage>();
                    // Opens the team list on the dungeon page and hands it this zone's id and
                    // displayed name.
                    knightDungeonPage.OpenTeamList();
                    knightDungeonPage.stageId = zoneId;
                    knightDungeonPage.rightZoneNameLabel.text = nameLabel.text;
                }
                else
                {
                    BaseLobbyMode.instance.OpenMsg(Caption.Get("GuildAchievementsTheme6"), string.Format(Caption.Get("GVELimitLv"), ClientData.instance.constDesignTable.GetConstValue(23)));
                }
            }
            else
            {
                if(ClientData.instance.UserData.guildJob != "member")
                {
                    // The message shows the zone's replace_cost from the design table; confirming
                    // calls reopenDungeon.
                    BaseLobbyMode.instance.OpenMsg(Caption.Get("CheckReOpenKnightDungeonZoneTiltle"), string.Format(Caption.Get("CheckReOpenKnightDungeonZoneMsg"), ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(zoneId).replace_cost), reopenDungeon);
                }
               
            }
        }
    }
    void reopenDungeon(GameObject go)
    {
        StartCoroutine("netReopenDungeon");
    }
    IEnumerator netReopenDungeon()
    {
        KnightGuildDungeonResponseObject responseObject = new KnightGuildDungeonResponseObject();
        IEnumerator reopen = ClientData.instance.guildDungeon.ReopenGuildDungeon(responseObject, zoneId);
        // Steps the inner request by hand and passes each yielded value on to Unity, so
        // responseObject is filled once the loop ends.
        while(reopen.MoveNext())
            yield return reopen.Current;
        // Nothing is shown if the request did not finish; error code 0 counts as success.
        if(responseObject.IsDone)
        {
            if(responseObject.ErrorCode == 0)
            {
                UIFramePage framePage = UIFrameManager.GetPageFromURL("/knightdungeonpage/");
                KnightDungeonPage knightDungeonPage = framePage.GetComponent<KnightDungeonPage>();
                knightDungeonPage.reSetData();
                BaseLobbyMode.instance.OpenMsg(Caption.Get("KnightDungeon"), Caption.Get("KnightDungeonReOpenSuccess"), close);
            }
            else
            {
                BaseLobbyMode.instance.OpenMsg(Caption.Get("KnightDungeon"), responseObject.ToMessage, close);
            }
        }
    }
    void close(GameObject go)
    {
    }
}
