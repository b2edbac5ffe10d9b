/*
 * Shows one open raid room in the room search list: room number, member count, description, quest
 * name, creation time, and the host's lead unit. Setup parses the numeric room id from the room
 * UID and reads the host from the raid user and avatar caches. UpdateMemberCount can be called on
 * its own to refresh the count.
 */
using System;
using LitJson;
using UnityEngine;

public class RaidCard : MonoBehaviour
{
    public RaidSearchPage parent;
    /// <summary>
    /// Shared by all room cards as the denominator of the member count.
    /// </summary>
    public static int MaxMember = 4;

    public UnitsCard Host;
    public UILabel IDLabel;
    public UILabel PersonCountLabel;
    public UILabel RoomInfoLabel;
    public UILabel TimeLabel;
    public UILabel RaidDiffLabel;

    public int roomID;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void Setup(SocketUtil.RoomObject room)
    {
        string roomUID =  room.roomUID;
        // Drops the first seven characters of the room UID. The rest must parse as an integer,
        // since it becomes roomID.
        roomUID = roomUID.Substring(7);
        roomID = int.Parse(roomUID);
        IDLabel.text = roomUID;
        UpdateMemberCount(room.member.Count);
        RoomInfoLabel.text = room.description;
        // The room's quest must exist, since its name fields are read without a null check.
        QuestObject qo = QuestObject.GetQuestObject(room.questID, room.areaID);
        if(!String.IsNullOrEmpty(qo.nameOR))
        {
            RaidDiffLabel.text = qo.nameOR;
        }
        else
        {
            RaidDiffLabel.text = Caption.Get(qo.name);
        }

        TimeLabel.text = room.createdAt.ToLocalTime().ToString();

        string hostUID = room.hostID;
        UserDataObject uo = ClientData.instance.raidUserDataCache.Find(uod => { return uod.UID == room.hostID; });
        AvatarObject ao = ClientData.instance.raidAvatarCache.Find(aor => { return aor.UID == room.hostID; });

        // The host head is set only when the host's team list -1 has at least one unit, and the
        // first unit in it is shown.
        if (uo != null && uo.GetTeamList(-1) != null && uo.GetTeamList(-1).Count > 0)
        {
            Host.Setup(uo.GetTeamList(-1)[0], UnitCardType.shortdata, false, false, room.hostID, ao, null);
            Host.ResetName(ao);
        }

        
    }

    public void UpdateMemberCount(int count)
    {
        if (PersonCountLabel != null)
            PersonCountLabel.text = count.ToString() + "/" + MaxMember;
    }
}
