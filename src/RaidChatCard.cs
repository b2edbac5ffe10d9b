/*
 * Fills one raid chat line with the message text, the sender's head and the sender's name, taken
 * from the raid avatar cache by UID.
 */
using UnityEngine;

public class RaidChatCard : MonoBehaviour
{
    public UnitsCard Head;
    public UILabel chat;
    public UILabel name;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
    public void Setup(int unitID, string uid, string chat)
    {
        UnityEngine.Debug.Log("raid chat" + unitID + ":" + uid+":"+chat);
        AvatarObject ao = ClientData.instance.raidAvatarCache.Find(a =>
                                                                     {
                                                                         return a.UID == uid;
                                                                     });
        
        this.chat.text = chat;
        // Starts with the local player's avatar name. It is replaced below when the sender's
        // avatar is found in the cache.
        name.text = ClientData.instance.AvatarData.name;
        bool isMe = uid == ClientData.instance.UserData.UID;

        // Lines from the local player set up the head without an avatar object. Other senders'
        // avatar is passed only when IsMyMainUnit holds for the unit id.
        if (isMe)
            Head.Setup(unitID, UnitCardType.onlyhead, false, false, uid, null, null);
        else
        {
            if(UnitDataObject.IsMyMainUnit(unitID))
                Head.Setup(unitID, UnitCardType.onlyhead, false, false, uid, ao, null);
            else
                Head.Setup(unitID, UnitCardType.onlyhead, false, false, uid, null, null);
        }

        if (ao != null)
            name.text = ao.name;
    }
}
