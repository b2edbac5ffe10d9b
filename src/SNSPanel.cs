/*
 * Runs a lobby social panel that shows either room chat posts or a friend list in one shared grid
 * of cards. A room change is committed to the server only when the room is new. updateRoom then
 * clears the new-post event, fetches posts into PostCache, waits for asset preloading and rebuilds
 * the cards with Gen. Posting sends the message with the player's level, avatar and team, then
 * reloads the room. The friend list loads invitation senders and known friends and builds a
 * request or friend card for each. Chat and friend cards share the Cards list, so each rebuild
 * first destroys whatever is there.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// Shape of one friend invitation as parsed from the CheckInvitation result; only owner and message
/// are read here.
/// </summary>
public class InvitationObject
{
    public string message { set; get; }
    public string owner { set; get; }
    public string target { set; get; }
    public string objectId { set; get; }
    public string createdAt { set; get; }
    public string updatedAt { set; get; }
}


public class _Date
{
    public string __type { set; get; }
    public string iso { set; get; }
}

/// <summary>
/// One chat post as parsed from the Fetch result. Gen reads name, msg, createdAt, lv, userID,
/// avatarInfo and the first team entry, so each post is expected to carry a team with at least one
/// entry.
/// </summary>
public class ChatPostObject
{
    public string userID { set; get; }
    public string msg { set; get; }
    public int room { set; get; }
    public string name { set; get; }
    public int lv { set; get; }
	public AvatarObject avatarInfo { set; get; }
    public List<int> team = null;
    public int titleID = -1;
    public string objectId { set; get; }
    public string createdAt { set; get; }
    public string updatedAt { set; get; }
}

public class SNSPanel : MonoBehaviour
{
    public GameObject ChatObjectPrefab;
    public GameObject FriendObjectPrefab;

    /// <summary>
    /// Posts from the last successful Fetch; Gen builds one card per entry, in order.
    /// </summary>
    public ChatPostObject[] PostCache;
    /// <summary>
    /// Every card currently in the grid, chat and friend cards alike; created on first use by Gen
    /// or updateFriendList and emptied by destroying each card.
    /// </summary>
    public List<SNSCardObject> Cards = null;
    public UIGrid Grid;
	public SpringPanel SpringPanel;
    public PostInputPanel PostInputPanel;
    public AddFriendPanel addFriendPanel;
    public ChangeRoomPanel ChangeRoomPanel;
    
    public UILabel RoomNumber;

    /// <summary>
    /// Null for a numbered room; otherwise the user whose conversation is fetched and to whom new
    /// posts are addressed, always sent with room -1.
    /// </summary>
    private string CurrentTargetUID = null;

    public void OpenChangeRoom()
    {
        SystemSFX.GetInstance().Play("SFX/System/tip");
        ChangeRoomPanel.gameObject.SetActive(true);
    }

    /// <summary>
    /// A negative room selects the conversation with currentTargetUID and shows title as the
    /// heading. A room of zero or more shows the localized "Room" caption followed by the number
    /// and clears the target; for example, ChangeRoom(3) shows that caption plus 3.
    /// </summary>
    public void ChangeRoom(int room, string title = "", string currentTargetUID = null)
    {
        if (room < 0)
        {
            CurrentTargetUID = currentTargetUID;
            RoomNumber.text = title;
        }
        else
        {
            RoomNumber.text = Caption.Get("Room") + room.ToString();
            CurrentTargetUID = null;
        }
        this.StartCoroutine(CommitRoom(room));
    }

    /// <summary>
    /// Asks the server only when the room is a real one and differs from the stored room; otherwise
    /// it just reloads posts. The local room changes only after the server accepts. Posts and guild
    /// info are refreshed either way, even after an error box.
    /// </summary>
    private IEnumerator CommitRoom(int room)
    {
        Debug.Log("Commit Room");
        if (room < 0 || ClientData.instance.UserData.room == room)
        {
            UpdateRoom();
            yield break;
        }

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("room", room);

        var sro = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("CommitRoom", param, sro);
        while (e.MoveNext()) yield return e.Current;
        if (sro.IsFailed)
        {
            LobbyMode.instance.MessageBox.Show("Error", sro.Result, null);
        }
        else
        {
            //正常以server的結果為準
            ClientData.instance.UserData.room = room;
        }
        UpdateRoom();
        LobbyMode.instance.RefreshGuild();
    }

    /// <summary>
    /// Instantiates a chat card under the grid and resets its local scale to 1 after reparenting.
    /// Its face comes from the avatar when one is given, otherwise from id. The card is added to
    /// Cards so the next rebuild destroys it.
    /// </summary>
    public ChatObject GenCard(int id, AvatarObject ao = null)
    {
        GameObject next = Instantiate(ChatObjectPrefab) as GameObject;
        next.transform.parent = Grid.transform;
        next.transform.localScale = new Vector3(1, 1, 1);

        var ins = next.GetComponent<ChatObject>();
        ins.parent = this;
		ins.ao = ao;
        if (ao != null)
        {
			ins.Face.Setup (ao.gender,ao.faceID, ao.hairID,ao.eyesColorID,ao.hairColorID,ao.skinColorID);
        }
        else
        {
            ins.Face.Setup(id, false);
        }
        Cards.Add(ins);

        return ins;
    }

    /// <summary>
    /// Returns the scroll view to its start by letting the spring panel ease to local position (0,
    /// -32, 0).
    /// </summary>
    public void ResetScrollPostion()
    {
        SpringPanel sp = SpringPanel;
        sp.target = new Vector3(0, -32, 0);
        sp.enabled = true;
    }



    /// <summary>
    /// Rebuilds the chat view: destroys the old cards, creates one card per cached post, then has
    /// the grid reposition and resets the scroll.
    /// </summary>
    public void Gen()
    {
        if (Cards == null)
            Cards = new List<SNSCardObject>();

        foreach (SNSCardObject info in Cards)
        {
            Destroy(info.gameObject);
        }
        Cards.Clear();

        int station_count = PostCache.Length;

        for (int i = 0; i < station_count; i++)
        {
            ChatObject ins;
            // Posts whose first team entry is below 2000 get a face built from the post's avatar
            // info; all others get a face from that id alone.
            if (PostCache[i].team[0] < 2000)
            {
                ins = GenCard(PostCache[i].team[0], PostCache[i].avatarInfo);
            }
            else
            {
                ins = GenCard(PostCache[i].team[0]);
            }
            ins.Name.text = PostCache[i].name;
            ins.Msg.text = PostCache[i].msg;
            DateTime createdAt = new DateTime(); ;
            createdAt = DateTime.Parse(PostCache[i].createdAt);
            ins.Lv = PostCache[i].lv;
            ins.UID = PostCache[i].userID;
			
			
			
			// Shows the abbreviated month and day followed by the short time, both in the current
			// culture; an English culture gives, for example, "Mar 5 3:04 PM".
			ins.Date.text = string.Format ("{0:MMM d}", createdAt)+" "+ string.Format ("{0:t}", createdAt);
            ins.gameObject.name = i.ToString();
        }
        Grid.repositionNow = true;
        ResetScrollPostion();
    }
    
    /// <summary>
    /// Restarts the load so only one copy runs. StopCoroutine with a string only stops coroutines
    /// started with that same string, which is why the coroutine is started by name.
    /// </summary>
    public void UpdateRoom()
    {
        StopCoroutine("updateRoom");
        StartCoroutine("updateRoom");
    }

    /// <summary>
    /// Clears the new-post notification first, then loads posts. A failed event commit is only
    /// logged, and loading still goes on.
    /// </summary>
    private IEnumerator updateRoom()
    {
        LobbyMode.instance.LoadingPanel.Show();

        Dictionary<string, object> param = new Dictionary<string, object>();

        string[] eventNames = new string[1];
        eventNames[0] = "newPost";

        param.Add("UID", ClientData.instance.LocalDataCache.seqID);
        param.Add("eventNames", eventNames);

        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("CommitEvent", param, SRO);
        while (e.MoveNext()) yield return e.Current;
        if (SRO.IsFailed)
        {
            Debug.Log("CommitEvent Background Is Faulted!");
        }
        else
        {
            // Replaces the local event queue with a new list that drops every newPost event and
            // keeps the rest in their order.
            List<EventQueueObject> tmp = ClientData.instance.UserData.eventQueue;
            ClientData.instance.UserData.eventQueue = new List<EventQueueObject>();
            foreach (EventQueueObject eventObj in tmp)
            {
                if (eventObj.type != "newPost")
                {
                    ClientData.instance.UserData.eventQueue.Add(eventObj);
                }
            }
            ClientFlag.Set("newPost", 1);
            Debug.Log("CommitEvent Background OK!");
        }

        // A conversation is fetched with room -1 plus the target; a numbered room sends only its
        // number.
        param = new Dictionary<string, object>();
        if (CurrentTargetUID == null)
        {
            param.Add("room", ClientData.instance.UserData.room);
        }
        else
        {
            param.Add("room", -1);
            param.Add("target", CurrentTargetUID);
        }

        ServerResponseObject sro = new ServerResponseObject();
        e = ServerUtil.RESTCall("Fetch", param, sro);
        while (e.MoveNext()) yield return e.Current;
        // On failure an error box is shown and the loading panel closes; the existing cards stay
        // in place.
        if (sro.IsFailed)
        {
            LobbyMode.instance.MessageBox.Show("Error", string.Empty, null);
            LobbyMode.instance.LoadingPanel.Close();
        }
        else
        {
            string result = sro.Result;
            Debug.Log(result);
            LobbyMode.instance.LoadingPanel.Close();
            PostCache = JsonMapper.ToObject<ChatPostObject[]>(result);
            // The preload runs on the shared coroutine host, so stopping or disabling this panel
            // does not stop it. The loop below polls every 0.1 seconds and shows progress text
            // until the asset manager reports that loading is done.
            CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadSNSPanel(this));
            LobbyMode.instance.UpdateWindowObject.Message(Caption.Get("pre_download_data"));
            LobbyMode.instance.UpdateWindowObject.Open(false);

            while (true)
            {
                yield return new WaitForSeconds(0.1f);
                if (AssetManager.GetInstance().DoneLoading())
                {
                    break;
                }
                LobbyMode.instance.UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString());
            }
            yield return new WaitForSeconds(0.2f);
            Gen();

            yield return new WaitForSeconds(0.3f);
            LobbyMode.instance.UpdateWindowObject.Close();
        }
    }

    /// <summary>
    /// Message text handed from Post to the posting coroutine. A second Post before the first send
    /// finishes overwrites it and restarts the send.
    /// </summary>
    private string postMessage;

    public void Post(string msg)
    {
        postMessage = msg;
        StopCoroutine("posting");
        StartCoroutine("posting");
    }

    public void OpenInputBox()
    {
        PostInputPanel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Destroys the matching card and removes it from Cards. Returning right after Remove stops the
    /// foreach from continuing over the changed list. A card that is not in Cards is ignored.
    /// </summary>
    public void RemoveCard(SNSCardObject ins)
    {
        foreach (SNSCardObject info in Cards)
        {
            if (ins == info)
            {
                Destroy(info.gameObject);
                Cards.Remove(ins);
                Grid.repositionNow = true;
                ResetScrollPostion();
                return;
            }
        }
    }

    /// <summary>
    /// Only hides the card and keeps it in Cards, so the next rebuild still destroys it.
    /// </summary>
    public void HideCard(SNSCardObject ins)
    {
        foreach (SNSCardObject info in Cards)
        {
            if (ins == info)
            {
                info.gameObject.SetActive(false);
                Grid.repositionNow = true;
                ResetScrollPostion();
                return;
            }
        }
    }

    /// <summary>
    /// Builds the post from the local user's ID, avatar name, main unit level, avatar and team
    /// list. It is addressed to the target user with room -1, or else to the current room. On
    /// success it shows a confirmation and reloads the room; on failure it only shows an error box.
    /// </summary>
    private IEnumerator posting()
    {
        LobbyMode.instance.LoadingPanel.Show();


        Dictionary<string, object> param = new Dictionary<string, object>();

        param.Add("userID", ClientData.instance.LocalDataCache.seqID);
        param.Add("msg", postMessage);
        param.Add("name", ClientData.instance.AvatarData.name);

        if (CurrentTargetUID != null)
        {
            param.Add("target", CurrentTargetUID);
            param.Add("room", -1);
        }
        else
        {
            param.Add("room", ClientData.instance.UserData.room);
        }



        // The level comes from the first owned unit that IsMyMainUnit accepts.
        UnitObject UO = ClientData.instance.UserData.units.Find((UnitObject o) => { return UnitDataObject.IsMyMainUnit(o.id); });

        param.Add("lv", UO.lv);

        param.Add("avatarInfo", ClientData.instance.AvatarData);


        param.Add("team", ClientData.instance.UserData.GetTeamList(-1));
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("PostComment", param, SRO);
        while (e.MoveNext()) yield return e.Current;
        if (SRO.IsFailed)
        {
            LobbyMode.instance.MessageBox.Show(Caption.Get("Net_Error"), Caption.Get("Cant_Send_Msg"), null);
            LobbyMode.instance.LoadingPanel.Close();
        }
        else
        {
            LobbyMode.instance.LoadingPanel.Close();
            LobbyMode.instance.MessageBox.Show(Caption.Get("Send_Msg"), Caption.Get("PostSuc"), null);
            UpdateRoom();
        }
    }

    /// <summary>
    /// Each time the panel is shown, it returns to the player's own room and reloads it. The room
    /// label is set here because UpdateRoom only loads posts.
    /// </summary>
    void OnEnable()
    {
        CurrentTargetUID = null;
        UpdateRoom();
        RoomNumber.text = Caption.Get("Room") + ClientData.instance.UserData.room.ToString();

        addFriendPanel.isLobbyMode = true;
    }

    public void OpenFriendList()
    {
        SystemSFX.GetInstance().Play("SFX/System/tip");
        UpdateFriendList();
    }

    public void UpdateFriendList()
    {
        StopCoroutine("updateFriendList");
        StartCoroutine("updateFriendList");
    }

    /// <summary>
    /// Builds cards for every invitation sender first, then for every known friend. Because senders
    /// come first, index i matches invitations[i] for each of them, which the request branch below
    /// relies on.
    /// </summary>
    private IEnumerator checkNewFriend()
    {
        //check new friend request
        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("CheckInvitation", param, SRO);
        while (e.MoveNext()) yield return e.Current;
        if (SRO.IsFailed)
        {
            Debug.Log("checkNewFriend Failed");
        }
        else
        {
            string result = SRO.Result;
            Debug.Log("checkNewFriend :" + result);
            InvitationObject[] invitations = JsonMapper.ToObject<InvitationObject[]>(result);
            List<string> queryIDList = new List<string>();
            int count = invitations.Length;
            for (int i = 0; i < count; i++)
                queryIDList.Add(invitations[i].owner);

            count = ClientData.instance.UserData.friends.Count;
            Debug.Log("Friend Couunt:" + count);
            for (int i = 0; i < count; i++)
                queryIDList.Add(ClientData.instance.UserData.friends[i]);

            // With nobody to show, the grid is left empty.
            if (queryIDList.Count == 0)
                yield break;
            else
            {
                // Each fetch is stepped once so both requests get started, then each is drained to
                // its end in turn.
                e = ClientData.instance.FetchUserData(queryIDList,ManageFriendsPage.friendIgnoreArr);
                if (e.MoveNext()) yield return e.Current;
                
                ServerResponseObject sro = new ServerResponseObject();
                IEnumerator e2 = ClientData.instance.FetchAvatar(queryIDList, sro);
                if (e2.MoveNext()) yield return e2.Current;

                while (e.MoveNext()) yield return e.Current;
                while (e2.MoveNext()) yield return e2.Current;
                if (sro.IsFailed)
                {
                    Debug.Log("FetchAvatar Failed");
                    yield break;
                }

                // User and avatar data are read from the client caches that the two fetches
                // filled.
                for (int i = 0; i < queryIDList.Count; i++)
                {
                    UserDataObject uo = ClientData.instance.GetUserDataWithUID(queryIDList[i]);
                    AvatarObject ao = ClientData.instance.GetAvatarWithUID(queryIDList[i]);
                    List<int> team = uo.GetTeamList(-1);
                    // Users without a team list or an avatar are skipped and get no card.
                    if (team == null || ao == null)
                        continue;
                    FriendObject newFO;
                    // If IsMyMainUnit accepts the team leader, the face comes from the avatar;
                    // otherwise it comes from the unit id.
                    if (UnitDataObject.IsMyMainUnit(team[0]))
                    {
                        newFO = FriendGenCard(team[0], ao);
                    }
                    else
                    {
                        newFO = FriendGenCard(team[0]);
                    }
                    // The level is taken from the unit matching the team leader. If several units
                    // match, the last one wins; if none match, Lv keeps its prior value.
                    foreach (UnitObject unitObj in uo.units)
                    {
                        if (unitObj.id == team[0])
                        {
                            newFO.Lv = unitObj.lv;
                        }
                    }
                    newFO.AvatarName = ao.name;
                    // Someone not yet in the friend list is a pending request and gets accept and
                    // reject buttons plus the invitation message. An existing friend gets a
                    // level-and-name title with channel and delete buttons.
                    if (!ClientData.instance.UserData.friends.Contains(queryIDList[i]))
                    {
                        newFO.Name.text = Caption.Get("From") + ao.name + Caption.Get("Request");
                        newFO.UID = queryIDList[i];
                        newFO.parent = this;
                        newFO.LeftLabel.text = invitations[i].message;
                        newFO.RightLabel.text = string.Empty;
                        newFO.AcceptButton.gameObject.SetActive(true);
                        newFO.RejectButton.gameObject.SetActive(true);
                        newFO.ChannelButton.gameObject.SetActive(false);
                        newFO.DeleteButton.gameObject.SetActive(false);
                    }
                    else
                    {
                        newFO.Name.text = "Lv." + newFO.Lv.ToString() + " " + ao.name;
                        newFO.UID = queryIDList[i];
                        //表示為正式
                        newFO.parent = this;
                        newFO.LeftLabel.text = string.Empty;
                        newFO.RightLabel.text = string.Empty;
                        newFO.AcceptButton.gameObject.SetActive(false);
                        newFO.RejectButton.gameObject.SetActive(false);
                        newFO.ChannelButton.gameObject.SetActive(true);
                        newFO.DeleteButton.gameObject.SetActive(true);
                    }
                }

            }
        }
    }

    /// <summary>
    /// Clears all cards and refreshes the user's own data so the friend list is current. It then
    /// builds the friend cards, repositions the grid and closes the loading panel.
    /// </summary>
    private IEnumerator updateFriendList()
    {
        LobbyMode.instance.LoadingPanel.Show();
        
        if (Cards == null)
            Cards = new List<SNSCardObject>();
        foreach (SNSCardObject info in Cards)
        {
            Destroy(info.gameObject);
        }

        Cards.Clear();

        IEnumerator e = LobbyMode.instance.UpdateUserData();
        while (e.MoveNext()) yield return e.Current;
        IEnumerator r = checkNewFriend();
        while (r.MoveNext()) yield return r.Current;
        Grid.repositionNow = true;
        ResetScrollPostion();
        LobbyMode.instance.LoadingPanel.Close();

        yield break;
    }

    /// <summary>
    /// Works like GenCard but uses the friend prefab and does not set the card's parent panel;
    /// checkNewFriend sets that.
    /// </summary>
    public FriendObject FriendGenCard(int id, AvatarObject ao = null)
    {
        GameObject next = Instantiate(FriendObjectPrefab) as GameObject;
        next.transform.parent = Grid.transform;
        next.transform.localScale = new Vector3(1, 1, 1);

        var ins = next.GetComponent<FriendObject>();
        ins.ao = ao;
        if (ao != null)
        {
            ins.Face.Setup(ao.gender,ao.faceID, ao.hairID, ao.eyesColorID, ao.hairColorID, ao.skinColorID);
        }
        else
        {

            ins.Face.Setup(id, false);
        }
        Cards.Add(ins);

        return ins;
    }
    /// <summary>
    /// Hiding the object also stops the coroutines running on this panel; the lobby message box is
    /// closed as well.
    /// </summary>
    public void Close()
    {
        SystemSFX.GetInstance().Play("SFX/System/cancel");
        gameObject.SetActive(false);
        LobbyMode.instance.CloseMsgBox(null);
    }

    void Update()
    {
    }

    public void AddFriendPopup()
    {
        addFriendPanel.gameObject.SetActive(true);
    }
}
