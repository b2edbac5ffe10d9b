/*
 * A chat entry card. Clicking it fills in the parent SNS panel's add-friend popup with the
 * sender's name, UID and level, then opens it. When the sender is already a friend, an error
 * message is shown instead, and clicks on the player's own messages do nothing.
 */
using UnityEngine;

public class SNSCardObject : MonoBehaviour
{
	public AvatarObject ao;
}

public class ChatObject : SNSCardObject
{
    public UILabel Name;
    public int Lv;
    public UILabel Msg;
    public UILabel Date;
    public MyUnitSprite Face;
    public string UID;

    public SNSPanel parent;

    void Start()
    {

    }

    void Update()
    {

    }

    void OnClick()
    {
        // The friend check runs before the self check, so the friend error takes precedence.
        if (ClientData.instance.UserData.friends.Contains(UID))
        {
            LobbyMode.instance.MessageBox.Show(LanguageLoader.GetInstance().GetCaption("Error"), string.Format(LanguageLoader.GetInstance().GetCaption("WithFriendship"), Name.text), null, false);
            return;
        }
        if (UID == ClientData.instance.UserData.UID) return;
        parent.addFriendPanel.TargetName = Name.text;
        parent.addFriendPanel.TargetUID = UID;
        parent.addFriendPanel.TargetLv = Lv;
        parent.AddFriendPopup();
    }
}
