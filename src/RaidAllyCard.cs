/*
 * Shows one raid party member: head and name from the raid avatar cache, a "self" tag, and one
 * icon per raid buff. Setup stores the member's UID and lays out buff slots from the buff
 * definitions. Update then re-reads the shared raid buff cache every frame. It dims each icon by
 * how much time is left and writes a countdown into that icon's label. The cache lookups match on
 * UID, so UID must be set through Setup before refreshes show anything.
 */
using System;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class RaidAllyCard : MonoBehaviour
{
    public UnitsCard Head;
    public UIGrid BGrid;
    public List<RaidBuffCard> Buffs;
    public UISprite tagSelf;

    public bool isSelf;
    public string UID;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        RefreshAllBuffs();
    }

    void RefreshAllBuffs()
    {
        // Cards keep their last state while the shared cache is null or has no entry for this
        // member.
        if (null != ClientData.instance.raidBuffInfoCaches)
        {
            List<RaidBuffCache> raidBuffCache = ClientData.instance.raidBuffInfoCaches;
            RaidBuffCache thisMemberBuff = raidBuffCache.Find(c =>
                                              {
                                                  return c.UID == UID;
                                              });
            if (thisMemberBuff == null)
                return;

            foreach(RaidBuffCard rbc in Buffs)
            {
                RaidBuff rb = thisMemberBuff.raidBuffs.Find(x => { return x.id == rbc.buffID; });
                if(rb == null)
                {
                    RefreshBuffState(null, rbc);
                    continue;
                }
                RefreshBuffState(rb, rbc);
                RefreshBuffTime(rb, rbc);
            }
        }
    }

    /// <summary>
    /// An expired buff keeps "00:00:00". One day or more left shows a fixed caption, and less than
    /// a day is formatted as hours:minutes:seconds from the span's ticks.
    /// </summary>
    void RefreshBuffTime(RaidBuff raidBuff, RaidBuffCard rbc)
    {
        if (rbc == null)
            return;
        string str = "00:00:00";
        if (raidBuff == null)
        {
            RaidBuffCard.SetLabel(rbc.BuffNumLabel, str);
            return;
        }
        RaidBuffObject raidBuffObject = ClientData.GetRaidBuffObject(raidBuff.id);

        DateTime now = DateTime.Now;
        TimeSpan remainTS = raidBuff.endTime - now;
        if(remainTS.TotalSeconds >= 0)
        {
            if (remainTS.Days >= 1)
                str = Caption.Get("RaidBuffUpTo24HR");
            else
                str = string.Format("{0:HH:mm:ss}", new DateTime(remainTS.Ticks));
        }
        RaidBuffCard.SetLabel(rbc.BuffNumLabel, str);

    }

    /// <summary>
    /// Icon alpha reflects time left: 0.27 when the buff is absent or expired, 0.76 in the last
    /// minute, and full opacity otherwise.
    /// </summary>
    void RefreshBuffState(RaidBuff rb, RaidBuffCard rbCard)
    {
        if (rbCard == null)
            return;
        if (rb == null)
        {
            rbCard.BuffIcon.alpha = 0.27f;
            return;
        }
        DateTime now = DateTime.Now;
        TimeSpan remainTS = rb.endTime - now;

        if (remainTS.TotalSeconds < 0)
        {
            rbCard.BuffIcon.alpha = 0.27f;
        }
        else if (remainTS.TotalSeconds < 60)
        {
            rbCard.BuffIcon.alpha = 0.76f;
        }
        else
        {
            rbCard.BuffIcon.alpha = 1f;
        }
    }

    public void Setup(int unitID, bool tag, string uid)
    {
        Debug.Log("Raid Ally Set up" + unitID + ":" + uid);
        isSelf = tag;
        tagSelf.gameObject.SetActive(isSelf);
        UID = uid;



        // The avatar may be missing from the cache. The head is then set up with null and the name
        // label is left as is.
        AvatarObject ao = ClientData.instance.raidAvatarCache.Find(a =>
                                                                     {
                                                                         return a.UID == UID;
                                                                     });

        Head.Setup(unitID, UnitCardType.onlyhead, false, false, uid, ao, null);
        if(ao != null)
            Head.NameLabel.text = ao.name;
        SetupBuff();
    }

    /// <summary>
    /// Buff definitions are assigned to slots in order. Inactive definitions still take a slot,
    /// which is hidden. Once the next slot is out of range or null, the remaining definitions are
    /// skipped.
    /// </summary>
    public void SetupBuff()
    {
        if (Buffs == null)
            return;
        RaidBuffObject[] buffAry = ClientData.GetRaidBuffObject();
        int idx = -1;
        for (int i = 0; i < buffAry.Length; i++)
        {
            if (idx + 1 >= Buffs.Count || Buffs[idx + 1] == null)
                continue;
            RaidBuffCard rbc = Buffs[++idx];
            rbc.gameObject.SetActive(buffAry[i].Active);
            if (!buffAry[i].Active)
                continue;
            // Member cards are display-only: purchase is off and the card does not refresh from
            // the player's own buffs.
            rbc.Setup(buffAry[i].id, false, false);
        }
        // Asks the grid to lay out again, because slots were shown or hidden above.
        BGrid.repositionNow = true;



    }

}
