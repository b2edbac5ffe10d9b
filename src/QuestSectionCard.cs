/*
 * Fills one quest-section card in the quest menu from the section's quest-group data and keeps its
 * time-left label current. Setting SectionID runs Start again, so the card can be refilled for a
 * new section after it is created. Start picks between two layouts. A section card shows a
 * completion percentage. A unit card (isUnitCard) shows the unit's head, element and rarity
 * frames, plus a marker while quests remain. Update calls ShowLeftTime every frame to recompute
 * the countdown from the approximate server clock. EnterSection passes the section to the
 * QuestStagePage reached through the button.
 */
using System;
using UnityEngine;


public class QuestSectionCard : MonoBehaviour
{
    /// <summary>
    /// Stage page that EnterSection tells which section to open; if left unassigned, Start finds it
    /// from the button's goURL.
    /// </summary>
    public QuestStagePage TargetPage;
    public UIFramePage theParent;
    public ButtonController myButton;
    public UILabel NameLabel;
    public UILabel InfoLabel;
    public UITexture MapTexture;
    public UILabel ProgressLabel;
    public UILabel QuestCountLabel;
    public UISprite QuestSprite;

    /// <summary>
    /// Unit head used only in the unit-card layout; set up with SectionID as the unit id.
    /// </summary>
    public MyUnitSprite head;
    public UISprite ElementSprite;
    public UISprite BorderSprite;
    public UISprite ElemBorderSprite;
    /// <summary>
    /// Optional countdown label; when it is null, ShowLeftTime does nothing.
    /// </summary>
    [SerializeField]
    UILabel leftTimeLabel;

    [SerializeField]
    int sectionID;
    /// <summary>
    /// The setter stores the id and then calls Start, so every label and sprite is rebuilt for the
    /// new section.
    /// </summary>
    public int SectionID
    {
        get { return sectionID; }
        set
        {
            sectionID = value;
            Start();
        }
    }
    [HideInInspector]
    public Texture2D mapTextureSource;

    public bool isUnitCard;

    // Use this for initialization
    void Start()
    {
        // Nothing is filled when no quest area exists for the id, and the card keeps whatever it
        // showed before.
        QuestGroupObject area = QuestGroupObject.GetQuestArea(SectionID);
        if (area != null)
        {
            if (myButton != null)
            {
                if (myButton.location == null)
                    myButton.location = theParent;
                if (TargetPage == null)
                {
                    // Resolves the stage page from the button's target URL, so EnterSection has a
                    // page to call.
                    UIFramePage page = UIFrameManager.GetPageFromURL(myButton.goURL);
                    TargetPage = page.GetComponent<QuestStagePage>();
                }
            }
            if (NameLabel != null)
                NameLabel.text = LanguageLoader.GetInstance().GetCaption(area.name);
            if (InfoLabel != null) InfoLabel.text = LanguageLoader.GetInstance().GetCaption("QuestInfo_" + area.name);
            // Overwrites the backing field with the area's groupId, so SectionID from here on
            // reads the group id that was looked up.
            sectionID = area.groupId;

            // The map picture is shown only when both the widget and a source texture are present;
            // otherwise the widget is hidden.
            if (MapTexture != null && mapTextureSource != null)
            {
                MapTexture.gameObject.SetActive(true);
                MapTexture.mainTexture = mapTextureSource;
            }
            else if (MapTexture != null)
                MapTexture.gameObject.SetActive(false);

            if (!isUnitCard)
            {
                ProgressLabel.text = string.Empty;
                int progress = 0;

                // A percentage is computed only for sections with completion rewards; sections
                // without them show "0%".
                if (null != area.completionRewards && area.completionRewards.Count > 0)
                {
                    var qc = ClientData.instance.UserData.questComplete;

                    if (null != qc && qc.ContainsKey(SectionID.ToString()))
                    {
                        int totalQuest = 0;
                        // totalQuest counts levels across all quests in the section, not quests.
                        QuestObject[] quests = QuestObject.GetQuestObjects(SectionID);
                        if (quests != null)
                        {
                            for (int q = 0; q < quests.Length; q++)
                            {
                                totalQuest += quests[q].levels.Count;
                            }
                        }
                        if (totalQuest > 0)
                            progress = ClientData.instance.UserData.questComplete[SectionID.ToString()][0] * 100 / totalQuest;
                    }

                    if (false == ProgressLabel.gameObject.activeInHierarchy)
                        ProgressLabel.gameObject.SetActive(true);
                }

                ProgressLabel.text = progress.ToString() + "%";
            }
            else  //顯示個人任務UI
            {
                head.Setup(SectionID, false);

                // Element and frame sprites are set only when unit data exists for the id;
                // otherwise they keep their previous sprites.
                UnitDataObject target = ClientData.GetUnitData(SectionID);
                if (target != null)
                {
                    string element = UnitsCard.GetElementSpriteName(target.GetElement());
                    if (!String.IsNullOrEmpty(element))
                        ElementSprite.spriteName = element;
                    // The element icon is hidden when no sprite name maps to the unit's element.
                    ElementSprite.gameObject.SetActive(!String.IsNullOrEmpty(element));

                    BorderSprite.spriteName = UnitsCard.GetUnitBorderName(target.rare);
                    ElemBorderSprite.spriteName = UnitsCard.GetElemBorderName(target.rare);
                }

                QuestObject[] quests = QuestObject.GetQuestObjects(SectionID);

                int maxPro = quests != null ? quests.Length : 0;
                var data = ClientData.instance.UserData.questProgress;

                int nowPro = 0;
                if (null != data && data.ContainsKey(SectionID.ToString()))
                {
                    nowPro = data[SectionID.ToString()];
                }

                // Remaining quests = quests in the section minus the stored progress count. The
                // quest marker shows while any remain, and the count label is always hidden.
                int remane = maxPro - nowPro;
                QuestCountLabel.gameObject.SetActive(false);
                QuestSprite.gameObject.SetActive(remane > 0);
            }
        }
    }

    void Update()
    {
        ShowLeftTime();
    }

    public void EnterSection()
    {
        // Needs TargetPage set, either in the inspector or by Start through the button URL.
        TargetPage.SetSectionID(sectionID);
    }

    void ShowLeftTime()
    {
        if (leftTimeLabel != null)
        {
            QuestGroupObject quest = QuestGroupObject.GetQuestArea(SectionID);

            string leftTimeCap = Caption.Get("QuestLeftTime");
            // Sets the no-time caption when the quest's time check fails. The branch below can
            // still overwrite this text when the time window is valid.
            if(quest != null && !quest.IsQuestTimeOK())
            {
                leftTimeLabel.text = Caption.Get("QuestLeftNoTime");
            }
            // Without a valid time window, the countdown is hidden.
            if (quest != null && quest.time != null && quest.time.IsValid())
            {
                DateTime cur = ClientData.GetApproxServerTime(false);
                DateTime end = quest.time.GetEndTime();

                if (cur > end)
                    leftTimeLabel.text = Caption.Get("QuestLeftNoTime");
                else
                {
                    // A window covering all 24 hours but only some weekdays ends at midnight after
                    // the last allowed day in the current run.
                    if (quest.time.hourBegin == 0 && quest.time.hourEnd == 24)
                    {
                        if (quest.time.weekdays.Count < 7)
                        {
                            int daysAfter = 0;
                            // Weekdays are numbered as DayOfWeek: Sunday 0 to Saturday 6.
                            int dc = (int)cur.DayOfWeek;
                            // On Saturday, the next day's number wraps to 0. Sunday is counted
                            // here and the scan restarts from Monday, because dc + 1 would
                            // otherwise be 7 and never match.
                            if(cur.DayOfWeek == DayOfWeek.Saturday && quest.time.weekdays.Contains(0))
                            {
                                daysAfter++;
                                dc = 0;
                            }
                            dc += 1;
                            // Counts allowed days following today. For example, on Wednesday (3)
                            // with weekdays {3,4,5}, Thursday and Friday match, so daysAfter = 2
                            // and end is midnight + 3 days, the start of Saturday.
                            while (quest.time.weekdays.Contains(dc))
                            {
                                daysAfter++;
                                dc = (dc + 1) % 7;
                            }
                            var roughTime = new DateTime(cur.Year, cur.Month, cur.Day, 0, 0, 0);
                            end = roughTime.AddDays(daysAfter + 1);
                            
                        }
                    }
                    else
                        end = new DateTime(cur.Year, cur.Month, cur.Day, 0, 0, 0).AddHours(quest.time.hourEnd);
                    TimeSpan span = end - cur;
                    // Spans over a year are treated as open-ended, and the label is hidden.
                    if (span.Days > 365)
                    {
                        leftTimeLabel.gameObject.SetActive(false);
                        return;
                    }
                    else
                        leftTimeLabel.gameObject.SetActive(true);
                    // The caption format takes days, hours and minutes as arguments 0, 1 and 2.
                    leftTimeLabel.text = string.Format(leftTimeCap, span.Days, span.Hours, span.Minutes);
                    
                }
            }
            else
                leftTimeLabel.gameObject.SetActive(false);
        }
    }
}
