/*
 * Runs the lobby's quest browser. Tab buttons choose a category, and openList builds one area card
 * for each quest group that passes the tab's id range, its time window and the clearance of its
 * prerequisite areas. openQuestList then shows a title card plus one QuestInfo card for each
 * visible stage of an area. Instantiated cards are parented to the grid and tracked in Cards,
 * AreaLists and TitleCards, so the clear methods can destroy them on tab changes and on Close.
 * memberIds, filled on enable from the player's units, gates the BRANCH tab.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using LitJson;

public class QuestPanel : LobbyPanel
{
    public enum QuestTab { MAIN, BRANCH, IRREGULAR, GAIDEN, GUILD };
    /// <summary>
    /// Remembered so backToCurrentTab can rebuild the same tab's list, and so tab switches play the
    /// ok sound only when the tab actually changes.
    /// </summary>
    QuestTab currentPage = QuestTab.MAIN;

    public GameObject QuestCardPrefab = null;
    public GameObject AreaTitlePrefab = null;
    public GameObject QuestAreaCardPrefab = null;
    public QuestDiffPanel diffcultyPanel;

    public SpringPanel sp;
    public UIGrid Grid;
    public UIScrollView scrollViewUI;

    public UIButton mainBtn;
    public UIButton branchBtn;
    public UIButton irregularBtn;

    /// <summary>
    /// Cards and AreaLists own the instantiated card objects; the clear methods destroy the objects
    /// and empty the lists.
    /// </summary>
    List<QuestInfo> Cards = new List<QuestInfo>();
    List<QuestAreaInfo> AreaLists = new List<QuestAreaInfo>();
    QuestTitleInfo TitleCards;
    List<int> memberIds = new List<int>();

    /// <summary>
    /// All three tab labels are dimmed to half alpha, then the chosen one is set back to full.
    /// GAIDEN and GUILD have no button, so for them all three stay dimmed.
    /// </summary>
    void selectedPage(QuestTab tab)
    {
        clearAreaList();
        clearQuestList();

        currentPage = tab;

        //Show off current tab
        mainBtn.GetComponentInChildren<UILabel>().alpha = 0.5f;
        branchBtn.GetComponentInChildren<UILabel>().alpha = 0.5f;
        irregularBtn.GetComponentInChildren<UILabel>().alpha = 0.5f;

        switch (tab)
        {
            case QuestTab.MAIN:
                mainBtn.GetComponentInChildren<UILabel>().alpha = 1f;
                break;
            case QuestTab.BRANCH:
                branchBtn.GetComponentInChildren<UILabel>().alpha = 1f;
                break;
            case QuestTab.IRREGULAR:
                irregularBtn.GetComponentInChildren<UILabel>().alpha = 1f;
                break;
        }

        Grid.repositionNow = true;
    }

    /// <summary>
    /// Called from the title card's back action; rebuilds the area list for the remembered tab and
    /// does nothing for GAIDEN or GUILD.
    /// </summary>
    public void backToCurrentTab()
    {
        SystemSFX.GetInstance().Play("SFX/System/cancel");
        switch(currentPage)
        {
            case QuestTab.MAIN:
                openMainQuest();
                break;
            case QuestTab.BRANCH:
                openBranchQuest();
                break;
            case QuestTab.IRREGULAR:
                openIrregularQuest();
                break;
        }
    }

    void Awake()
    {
        if (diffcultyPanel == null)
            Debug.LogError("QuestDiffPanel not referred to!!");
    }

    // Use this for initialization
    void OnEnable()
    {
        // Adds the ids of owned units each time the panel is enabled; Close empties the list
        // again.
        foreach (UnitObject unit in ClientData.instance.UserData.units)
        {
            memberIds.Add(unit.id);
        }

        if(sp)
        {
            // Springs the scroll panel to a fixed offset each time the panel opens.
            sp.target = new Vector3(0f, -8f, 0f);
            sp.enabled = true;
        }

        //hack! make DiffPanel awake()'s ready! 
        if (QuestDiffPanel.GetInstance() == null)
        {
            // Turning the panel on and straight off lets its Awake run while it stays hidden.
            diffcultyPanel.gameObject.SetActive(true);
            diffcultyPanel.gameObject.SetActive(false);
        }
    }

    public override void Close()
    {
        clearAreaList();
        clearQuestList();
        memberIds.Clear();
        base.Close();
    }

    /// <summary>
    /// Shows one area's stages. Only the area cards are cleared here, and the title card's labels
    /// are blanked.
    /// </summary>
    public void openQuestList(int areaId)
    {
        clearAreaList();
        if (scrollViewUI != null)
            scrollViewUI.ResetPosition();

        GameObject objTitleCard = Instantiate(AreaTitlePrefab) as GameObject;
        objTitleCard.transform.parent = Grid.transform;
        objTitleCard.transform.localScale = new Vector3(1, 1, 1);
        TitleCards = objTitleCard.GetComponent<QuestTitleInfo>();
        TitleCards.theParent = this;
        //UPDATE FONT
        {
            TitleCards.NameLabel.text = string.Empty;
            TitleCards.ContentLabel.text = string.Empty;
        }

        QuestObject[] quests = QuestObject.GetQuestObjects(areaId);
        Dictionary<string, int> QuestProgress = ClientData.instance.UserData.questProgress;

        int progress = 0;
        // Progress is keyed by the area id as a string; a missing key counts as zero stages
        // cleared.
        if (QuestProgress != null && QuestProgress.ContainsKey(areaId.ToString()))
        {
            progress = QuestProgress[areaId.ToString()];
        }

        QuestObject quest = null;
        // Stage ids run from the quest count down to 1, so cards are created newest first; ids
        // with no quest are skipped.
        for (int i = quests.Length; i > 0; i--)
        {
            quest = QuestObject.GetQuestObject(i, areaId);

            if (quest == null)
                continue;

            //see only 1 level advance of current unlocked level
            if (i > progress + 1 && quest.prevQuests != null && quest.prevQuests[0] >= 0)
                continue;

            // add and render Card
            GameObject objQuestCard = Instantiate(QuestCardPrefab) as GameObject;
            objQuestCard.transform.parent = Grid.transform;
            objQuestCard.transform.localScale = new Vector3(1, 1, 1);
            QuestInfo info = objQuestCard.GetComponent<QuestInfo>();
            // The card reads these ids in its own Start, which runs after this setup.
            info.StageID = i;
            info.AreaID = areaId;
            info.AreaName = string.Empty;
            info.isPvP = false;
            Cards.Add(info);
        }
        Grid.repositionNow = true;
    }

    void clearQuestList()
    {
        if (TitleCards != null)
        {
            GameObject.Destroy(TitleCards.gameObject);
        }
        foreach (QuestInfo info in Cards)
        {
            GameObject.Destroy(info.gameObject);
        }
        Cards.Clear();
    }

    void clearAreaList()
    {
        foreach (QuestAreaInfo info in AreaLists)
        {
            GameObject.Destroy(info.gameObject);
        }
        AreaLists.Clear();
    }

    public void openMainQuest()
    {
        // The ok sound plays only when switching to a different tab, not on reselecting the
        // current one.
        if ((int)currentPage != (int)QuestTab.MAIN)
            SystemSFX.GetInstance().Play("SFX/System/ok");
        selectedPage(QuestTab.MAIN);
        openList();
    }

    public void openBranchQuest()
    {
        if (currentPage != QuestTab.BRANCH)
            SystemSFX.GetInstance().Play("SFX/System/ok");
        selectedPage(QuestTab.BRANCH);
        openList();
    }

    public void openIrregularQuest()
    {
        if (currentPage != QuestTab.IRREGULAR)
            SystemSFX.GetInstance().Play("SFX/System/ok");
        selectedPage(QuestTab.IRREGULAR);
        openList();
    }

    static bool isQuestTimeOK(QuestGroupObject obj)
    {
        return obj.IsQuestTimeOK();
    }

    public void openList()
    {
        int count = 1;
        if (scrollViewUI != null)
            scrollViewUI.ResetPosition();
        Dictionary<string, int> QuestProgress = ClientData.instance.UserData.questProgress;
        // Groups are walked from last to first, so later groups are added to the grid first.
        for (int i = QuestGroupObject.GetQuestGroups().Length - 1; i >= 0; i--)
        {
            QuestGroupObject group = QuestGroupObject.GetQuestGroups()[i];
            switch (currentPage)
            {
                // MAIN takes group ids up to 1999. BRANCH takes 2000–2999, and only when the id
                // matches an owned unit's id. IRREGULAR takes 4999 and up; other tabs are not
                // filtered.
                case QuestTab.MAIN:
                    if (group.groupId > 1999)
                        continue;
                    break;
                case QuestTab.BRANCH:
                    if (group.groupId < 2000 || 2999 < group.groupId)
                        continue;
                    if (!memberIds.Contains(group.groupId))
                        continue;
                    break;
                case QuestTab.IRREGULAR:
                    if (group.groupId < 4999)
                        continue;
                    break;
            }

            // check if current time is good
            if (!isQuestTimeOK(group))
                continue;

            //check prevQuest completion
            bool CleardQuests = true;
            // Every prerequisite area must be fully cleared, meaning its progress must reach its
            // number of quests. Example: a prerequisite with 8 quests and progress 7 hides the
            // group.
            foreach (int prevId in group.prevQuests)
            {
                int progress = 0;
                if (QuestProgress != null && QuestProgress.ContainsKey(prevId.ToString()))
                {
                    progress = QuestProgress[prevId.ToString()];
                }

                QuestObject[] quests = QuestObject.GetQuestObjects(prevId);

                if (progress < quests.Length)
                {
                    CleardQuests = false;
                    break;
                }
            }

            if (!CleardQuests)
            {
                count++;
                continue;
            }

            // Groups with groupCondition 0 are not shown even when they are unlocked.
            if (group.groupCondition == 0)
                continue;

            GameObject objQuestCard = Instantiate(QuestAreaCardPrefab) as GameObject;
            objQuestCard.transform.parent = Grid.transform;
            objQuestCard.transform.localScale = new Vector3(1, 1, 1);
            QuestAreaInfo Questinfo = objQuestCard.GetComponent<QuestAreaInfo>();
            // The area card gets its group id as AreaID and this panel as its parent.
            Questinfo.AreaID = group.groupId;
            Questinfo.theParent = this;
            AreaLists.Add(Questinfo);
            count++;
        }
        Grid.repositionNow = true;
    }

    // Update is called once per frame
    void Update()
    {
    }
}
