/*
 * Fills one row of a guild application list from a member's user data: the leader unit's head
 * icon, the name, level, message and time since last activity. Setup returns false, leaving the
 * row's fields unset, when the user data or the leader cannot be found.
 */
using UnityEngine;
using System;

public class KnightsApplyCard : MonoBehaviour {
    public UILabel nameLabel;
    public UILabel levelLabel;
    public UILabel lastLoginLabel;
    public UnitsCard LeaderUnit;
    public UILabel msgLabel;

    public CheckBox checkBox;

    public string UID;
    private int Lv;
    private AvatarObject ao;

	public bool Setup(string memberUID, string msg, AvatarObject aObj, UserDataObject uObj = null)
    {
        // Falls back to the client's cached user data for the UID when none is passed in.
        if (uObj == null)
        {
            uObj = ClientData.instance.GetUserDataWithUID(memberUID);
        }
        if (uObj == null)
        {
            return false;
        }
        // The check box is cleared before the leader check, so it ends up unchecked even when
        // Setup returns false for a missing leader.
        checkBox.IsChecked = false;

        UnitObject leader = uObj.GetLeader();
        int mainUnitID = UserDataObject.GetMainUnitID(uObj);
        string name = uObj.GetUnitObjByID(mainUnitID).GetLocalName();

        if (leader == null)
        {
            return false;
        }
        
        int unitID = leader.id;
        UID = memberUID;
        Lv = leader.GetLv();
        ao = aObj;
        if (ao != null)
        {
            // An avatar's name takes precedence over the main unit's local name.
            name = ao.name;
        }

        LeaderUnit.Setup(unitID, UnitCardType.onlyhead, false, false, UID, ao);
        if (UnitDataObject.IsMyMainUnit(unitID))
        {
            LeaderUnit.NameLabel.text = string.Empty;
        }
        LeaderUnit.Rare.star = ClientData.GetUnitData(unitID).rare;
        LeaderUnit.SetBorder(ClientData.GetUnitData(unitID).rare);
        nameLabel.text = name;
        if (msgLabel != null)
        {
            msgLabel.text = msg;
        }
        if (lastLoginLabel != null)
        {
            DateTime now = ClientData.GetApproxServerTime();
            DateTime last = ClientData.ServerTimeToLocalTime(uObj.lastAPUpdate);
            TimeSpan diff = new TimeSpan(now.Ticks - last.Ticks);
            // TotalDays and TotalHours are formatted with "#", which rounds to a whole number: 1.7
            // days shows 2 and 5.7 hours shows 6. Under one hour, a fixed string is shown instead
            // of a count.
            if (diff.TotalDays >= 1)
            {
                lastLoginLabel.text = string.Format("{0:#}", diff.TotalDays) + "天前";
            }
            else if (diff.TotalHours < 1)
            {
                lastLoginLabel.text = "現在";
            }
            else
            {
                lastLoginLabel.text = string.Format("{0:#}", diff.TotalHours) + "小時前";
            }
        }
        levelLabel.text = "Lv." + Lv.ToString();
        return true;

    }
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

}
