/*
 * Shows the posts of one chat room numbered 1 to 999, or the posts aimed at one target user, and
 * lets the player post, change room and send friend requests from a post's card. Opening the page
 * runs updateRoom, which clears pending "newPost" events on the server, fetches the posts into
 * PostCache, waits for their assets to preload and then rebuilds the cards in Gen. ChangeRoom and
 * CommitRoom decide between room mode and target mode through CurrentTargetUID, which updateRoom
 * and posting read later to choose their request fields. The static TargetUID carries the
 * friend-request target from SendMakeFriendRequest to the adding coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ChatRoomPage : UIFramePage
{
    /// <summary>
    /// Static and shared by every instance; SendMakeFriendRequest sets it and adding reads it, and
    /// adding sends nothing while it is empty.
    /// </summary>
    public static string TargetUID = string.Empty;
    /// <summary>
    /// Upper bound on cards that Gen builds; only the newest MaxChatCard posts are shown.
    /// </summary>
    public static int MaxChatCard = 100;
    /// <summary>
    /// Minimum number of seconds between two accepted comments, enforced in CheckCanComment.
    /// </summary>
    public static double commentGap = 30;
    //variables
    public UIScrollView TheScroll;
    public UIGrid TheGrid;
    public GameObject ChatCardPrefab;
    public GameObject ChatMyCard;
    public UIInput InputBox;
    public UILabel RoomNumber;
    public TabPage tab;

    //temp
    public ChatPostObject[] PostCache;
    /// <summary>
    /// Null means room mode, where fetching and posting use the user's room; any other value
    /// switches both to room -1 with this user as target.
    /// </summary>
    private string CurrentTargetUID;
    public List<FriendCard> Cards;
    private string postMessage;
    /// <summary>
    /// Passed on to the message boxes of the friend-request flow.
    /// </summary>
    public MessagePage.Callback doneCallback;
    /// <summary>
    /// Starts as DateTime.MinValue, so the first comment after the page loads always passes the
    /// time check.
    /// </summary>
    private DateTime lastCommentTime;
    /// <summary>
    /// Shared prompt page used by AskChangeRoom; it is looked up once in Start.
    /// </summary>
    private MessagePage AskRoomPage;

    void Start()
    {
        if (RoomNumber != null)
        {
            // Label reads as the "Room" caption followed by the stored room number.
            RoomNumber.text = Caption.Get("Room") + ClientData.instance.UserData.room;
        }

        if (AskRoomPage == null)
        {
            // Finds the room prompt by its frame URL so that AskChangeRoom can reuse it.
            UIFramePage page = UIFrameManager.GetPageFromURL("/askchangeroommsg");
            AskRoomPage = page.GetComponent<MessagePage>();
        }
    }

    void Update()
    {

    }

    public override void OnOpen(string[] param)
    {
        // Refreshes the posts before the base class opens the page.
        UpdateRoom();
        base.OnOpen(param);
    }

    public override void OnClose()
    {
        base.OnClose();
    }

    /// <summary>
    /// Logs an error and stops if the prompt page was never found.
    /// </summary>
    public void AskChangeRoom()
    {

        if (AskRoomPage == null)
        {
            Debug.LogError("message page is missing.");
            return;
        }

        // Runs when the prompt is confirmed and passes the parsed number to ChangeRoom, which
        // checks its range.
        MessagePage.Callback doneYeah = delegate(GameObject go)
        {
            MessagePage mp = go.GetComponent<MessagePage>();
            string roomValueStr = mp.InputBox.value;
            // An empty input falls back to room 10. Non-numeric text reads as room 0, which
            // ChangeRoom refuses.
            int newRoom;
            int.TryParse(string.IsNullOrEmpty(roomValueStr) ? "10" : roomValueStr, out newRoom);
            ChangeRoom(newRoom);
        };

        string title = Caption.Get("ChangeRoom");
        string msg = Caption.Get("ChangeRoom_Tips");

        // The prompt is opened with the user's current room as its default text.
        AskRoomPage.Setup(title, msg, doneYeah, null,
        ClientData.instance.UserData.room.ToString(), true, 3);
    }

    /// <summary>
    /// Room 0 or less together with a target UID switches to that user's posts and shows title as
    /// the label; any other call keeps room mode and checks the range.
    /// </summary>
    public void ChangeRoom(int room, string title = "", string currentTargetUID = null)
    {
        // In target mode room stays below 1, so CommitRoom skips the server and only rebuilds the
        // tabs.
        if (room < 1 && !string.IsNullOrEmpty(currentTargetUID))
        {
            // for show 対戦, converter to target user's 対戦. 
            CurrentTargetUID = currentTargetUID;
            RoomNumber.text = title;
        }
        else
        {
            CurrentTargetUID = null;

            // Example: room 1200 shows the error and falls back to the user's own room, and
            // CommitRoom then sees an unchanged room and makes no server call.
            if (room < 1 || room > 999)
            {
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ChangeRoom_Tips")
                , null);

                // 強制轉換使用者自己的戦場房間
                room = ClientData.instance.UserData.room;
            }

            RoomNumber.text = Caption.Get("Room") + room;
        }

        // 自己的房間
        CoroutineHub.GetInstance().StartCoroutine(CommitRoom(room));
    }

    /// <summary>
    /// Sends the room to the server only when it is in range and differs from the stored one; in
    /// every other case it goes straight to SetupChatRoom.
    /// </summary>
    IEnumerator CommitRoom(int room)
    {
        if (room < 1 || room > 999 || ClientData.instance.UserData.room == room)
        {
            SetupChatRoom();

        }
        else
        {
            var param = new Dictionary<string, object>()
			{
				{"room", room}
			};
            var sro = new ServerResponseObject();
            // Waits for the "CommitRoom" REST call to finish before reading its result.
            yield return StartCoroutine(ServerUtil.RESTCall("CommitRoom", param, sro));
            if (sro.IsFailed)
            {
                BaseLobbyMode.instance.OpenMsg("Error", sro.Result, null);
            }
            else
            {
                // The local room changes only after the server accepts it; on failure the server's
                // result text is shown and the tabs are left as they were.
                ClientData.instance.UserData.room = room;
                SetupChatRoom();
            }
        }
    }

    /// <summary>
    /// Does nothing unless a first tab exists. It then closes the second and third tabs, switches
    /// to tab A and goes to the active tab's URL again.
    /// </summary>
    public void SetupChatRoom()
    {
        if (tab.AllTabs == null || tab.AllTabs[0] == null)
        {
            return;
        }

        if (tab.AllTabs[1] != null)
        {
            UIFrameManager.CloseURL(tab.AllTabs[1].URL);
        }

        if (tab.AllTabs[2] != null)
        {
            UIFrameManager.CloseURL(tab.AllTabs[2].URL);
        }

        tab.openTabA();

        // reopen url.
        UIFrameManager.GoURL(tab.ActiveTab.URL);
    }

    // message
    public void SendMsg()
    {
        // Plays the click sound even when the checks below reject the message.
        ButtonSFX.ins.Click();

        // A rejected message stays in the input box.
        if (!CheckCanComment())
            return;
        // The text is copied from the input's label before the box is cleared, and posting reads
        // it from postMessage.
        postMessage = InputBox.label.text;
        InputBox.value = string.Empty;

        StopCoroutine("posting");
        StartCoroutine(posting());
    }

    /// <summary>
    /// Collects the errors into a single message: an empty or over-long text and a comment sent too
    /// soon can both appear, separated by a newline.
    /// </summary>
    public bool CheckCanComment()
    {
        if (InputBox == null)
            return false;

        bool rtn = true;
        string msg = string.Empty;

        // The text must have between 1 and InputBox.characterLimit characters.
        if (string.IsNullOrEmpty(InputBox.value) || InputBox.value.Length < 1)
        {
            rtn = false;
            msg = Caption.Get("SnsErr_WordCountMin");
        }
        else if (InputBox.value.Length > InputBox.characterLimit)
        {
            rtn = false;
            msg = Caption.Get("SnsErr_WordCountMax");
        }

        var currentTime = DateTime.Now;
        // Elapsed time since the last accepted comment, measured on the local clock.
        var timeGap = currentTime.Ticks - lastCommentTime.Ticks;
        TimeSpan checkLimit = new TimeSpan(timeGap);

        // Example: a send 12 seconds after the previous accepted one gives 12 < 30, so the
        // time-limit error is added.
        if (checkLimit.TotalSeconds < commentGap)
        {
            rtn = false;
            msg = msg + "\n" + Caption.Get("SnsErr_TimeLimit");
        }

        if (!rtn)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("SnsErr_Title"), msg, null);
        }
        else
        {
            // The time is saved as soon as the check passes, before the post is sent, so a post
            // that later fails still starts a new wait.
            lastCommentTime = currentTime;
        }

        return rtn;
    }

    // making a new friend
    public void MakeFriend(GameObject go)
    {
        // Clicks on objects without a FriendCard, and on the player's own card, are ignored
        // silently.
        FriendCard fc = go.GetComponent<FriendCard>();

        if (fc == null || fc.UID.Equals(ClientData.instance.UserData.UID))
            return;

        ButtonSFX.ins.Click();

        // 自己是否與該名使用者已為好友
        if (ClientData.instance.UserData.friends.Contains(fc.UID))
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error")
                , string.Format(Caption.Get("WithFriendship"), fc.FriendNameLabel.text), null);
            return;
        }

        // The card's name label and level fill the invitation prompt.
        SendMakeFriendRequest(fc.UID, fc.FriendNameLabel.text, fc.Lv);
    }

    //送出交友
    public void SendMakeFriendRequest(string fUID, string fName, int fLV)
    {
        // Stored before the prompt opens because the confirm callback only receives the message
        // page.
        TargetUID = fUID;

        //交友聊幾句吧
        BaseLobbyMode.instance.OpenInputMsg(string.Format(Caption.Get("AddFriendTip"), fName, fLV),
        Caption.Get("AddFriendTitle"), SendFriendRequest, doneCallback, Caption.Get("AddFriendPosting"), 30);
    }

    // 送出交友要求
    public void SendFriendRequest(GameObject go)
    {
        MessagePage msgPage = go.GetComponent<MessagePage>();

        if (msgPage == null)
        {
            Debug.LogWarning("Wrong type. MessagePage is missing");
            return;
        }

        // Uses the typed text from the prompt, or the default posting caption when the page has no
        // input box.
        string giveMsg = msgPage.InputBox == null ? Caption.Get("AddFriendPosting") : msgPage.InputBox.label.text;

        StopCoroutine("adding");
        StartCoroutine(adding(giveMsg));
    }

    IEnumerator adding(string giveMsg = "")
    {
        // Without a target the coroutine ends before the connecting page opens.
        if (string.IsNullOrEmpty(TargetUID))
            yield break;

        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("owner", ClientData.instance.LocalDataCache.seqID);
        param.Add("target", TargetUID);
        param.Add("message", giveMsg);

        var sro = new ServerResponseObject();
        yield return StartCoroutine(ServerUtil.RESTCall("Invite", param, sro));
        BaseLobbyMode.instance.CloseConnectingPage();
        if (sro.IsFailed)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Net_Error"), Caption.Get("Cant_Send_Msg"), doneCallback);
        }
        else
        {
            string result = sro.Result;
            // Result "2" means the target is the sender and "1" means a reply is still awaited;
            // any other result counts as a sent request and is written to the log.
            if (result == "2")
            {
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("CanNotBefriendSelf"), doneCallback);
            }
            else if (result == "1")
            {
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("BefriendWaitForReply"), doneCallback);
            }
            else
            {
                Debug.Log(result);
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Success"), Caption.Get("FriendRequestSent"), doneCallback);
            }

            // Every reply that is not a network failure refreshes the room; on a failure the posts
            // are left as they are.
            UpdateRoom();
        }
    }


    // update room
    public void UpdateRoom()
    {
        // Restarts the refresh coroutine.
        StopCoroutine("updateRoom");
        StartCoroutine(updateRoom());
    }

    /// <summary>
    /// Runs in two server steps and the connecting page stays open through both. A failed
    /// CommitEvent is only logged and the fetch still runs.
    /// </summary>
    IEnumerator updateRoom()
    {
        // 刷新戰場
        BaseLobbyMode.instance.OpenConnectingPage();

        // CommitEvent
        Dictionary<string, object> param = new Dictionary<string, object>();
        // Only "newPost" events are committed here; other event types stay in the local queue.
        string[] eventNames = { "newPost" };
        param.Add("UID", ClientData.instance.LocalDataCache.seqID);
        param.Add("eventNames", eventNames);
        ServerResponseObject SRO = new ServerResponseObject();
        yield return StartCoroutine(ServerUtil.RESTCall("CommitEvent", param, SRO));
        if (SRO.IsFailed)
        {
            // if commit event failed. keep going
            Debug.Log("CommitEvent Background Is Faulted!");
        }
        else
        {
            // clean latest events.
            var preEvent = ClientData.instance.UserData.eventQueue;
            // Builds a new queue with every event except "newPost", so the earlier list is not
            // changed while it is being read.
            ClientData.instance.UserData.eventQueue = new List<EventQueueObject>();
            foreach (var eventObj in preEvent)
            {
                if (eventObj.type != "newPost")
                {
                    ClientData.instance.UserData.eventQueue.Add(eventObj);
                }
            }

            // ClientFlag for refresh badge.
            ClientFlag.Set("newPost", 1);
        }

        //get lastest chat
        param = new Dictionary<string, object>();

        // Room mode asks for the stored room. Target mode sends room -1 together with the target
        // UID.
        if (CurrentTargetUID == null)
        {
            param.Add("room", ClientData.instance.UserData.room);
        }
        else
        {
            // room < 1 will fetch who comment to current user.
            param.Add("room", -1);
            param.Add("target", CurrentTargetUID);
        }

        ServerResponseObject sro = new ServerResponseObject();
        // A failed fetch closes the connecting page, shows an error with no text and leaves the
        // current cards on screen.
        yield return StartCoroutine(ServerUtil.RESTCall("Fetch", param, sro));
        if (sro.IsFailed)
        {
            BaseLobbyMode.instance.CloseConnectingPage();
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), string.Empty, null);
        }
        else
        {
            string result = sro.Result;
            Debug.Log(result);

            // The reply is parsed as a JSON array of posts and replaces PostCache, which Gen
            // reads.
            PostCache = LitJson.JsonMapper.ToObject<ChatPostObject[]>(result);

            // for chat room prefetch.
            CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadSNSChatRoom(PostCache));
            // Polls once per frame until AssetManager reports that loading is done. The progress
            // window opens only while progress is strictly between 0 and 1 and no window is open,
            // so a preload that finishes at once shows no window.
            while (true)
            {
                yield return null;
                // if download progress is not done.
                // show download progress dialog.
                float progressVal = AssetManager.GetInstance().GetDLProgress();

                // open downloader
                if (progressVal > 0 && progressVal < 1f
                    && !BaseLobbyMode.instance.isWindowOpen())
                {
                    BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
                }

                // Progress and the download count text are written every frame, even while no
                // window is open.
                BaseLobbyMode.instance.SetWindowProgress(progressVal);
                BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
                if (AssetManager.GetInstance().DoneLoading())
                {
                    break;
                }
            }

            // Waits one frame after loading before the cards are built.
            yield return null;

            // generate room.
            Gen();
            yield return null;

            // close downloader
            if (BaseLobbyMode.instance.isWindowOpen())
            {
                // The bar is set to full just before the window closes.
                BaseLobbyMode.instance.SetWindowProgress(1f);
                BaseLobbyMode.instance.CloseWindowPage();
            }

            // The connecting page closes only after the cards are built.
            BaseLobbyMode.instance.CloseConnectingPage();
        }


    }

    // post
    public void Gen()
    {
        //show lastest info
        if (TheScroll != null)
        {
            // The scroll is reset both before the old cards are removed and after the new ones are
            // laid out.
            TheScroll.ResetPosition();
        }


        //clear
        if (Cards == null)
        {
            // Created on first use; every earlier card object is destroyed and the list emptied
            // before rebuilding.
            Cards = new List<FriendCard>();
        }

        foreach (var card in Cards)
        {
            Destroy(card.gameObject);
        }
        Cards.Clear();

        //generate new cards
        int len = PostCache.Length;
        // Walks from the newest post backwards and stops once MaxChatCard cards exist. Example:
        // 150 posts with a limit of 100 build indexes 149 down to 50, and index 49 breaks the
        // loop.
        for (int i = len - 1; i >= 0; i--)
        {
            if (i < len - MaxChatCard)
            {
                break;
            }

            GameObject tempCard = null;
            // Posts whose userID matches the player's UID use the ChatMyCard prefab; all others,
            // including posts with no userID, use ChatCardPrefab.
            if (PostCache[i].userID != null &&
                PostCache[i].userID.Equals(ClientData.instance.UserData.UID))
            {
                tempCard = GenCard(ChatMyCard);
            }
            else
            {
                tempCard = GenCard(ChatCardPrefab);
            }

            // Each card object is named after its post's index in PostCache.
            tempCard.name = i.ToString();
            FriendCard card = tempCard.GetComponent<FriendCard>();
            card.Setup(PostCache[i]);
            Cards.Add(card);
        }

        // Asks the grid to lay out the new children again.
        TheGrid.repositionNow = true;
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    /// <summary>
    /// Instantiates the given prefab, parents it under TheGrid, resets its local transform and
    /// activates it.
    /// </summary>
    public GameObject GenCard(GameObject cardType)
    {
        var go = Instantiate(cardType) as GameObject;
        TheGrid.AddChild(go.transform);
        MiscUtilities.ResetLocalTransformation(go.transform);
        go.SetActive(true);
        return go;
    }

    /// <summary>
    /// Sends the saved message with the sender's name, avatar data, first team and the level of
    /// that team's first unit, addressed either to the target user (room -1) or to the stored room.
    /// </summary>
    IEnumerator posting()
    {
        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("userID", ClientData.instance.LocalDataCache.seqID);
        param.Add("msg", postMessage);
        param.Add("name", ClientData.instance.AvatarData.name);
        
        // Mirrors the target or room choice made in updateRoom.
        if (CurrentTargetUID != null)
        {
            param.Add("target", CurrentTargetUID);
            param.Add("room", -1);
        }else
        {
            param.Add("room", ClientData.instance.UserData.room);
        }

        var firstTeam = ClientData.instance.UserData.GetTeamList(0);
        // The level is taken from the unit whose id matches the first entry of team 0.
        var lvForIndex = ClientData.instance.UserData.units.Find(unit => unit.id == firstTeam[0]);
        param.Add("lv", lvForIndex.lv);
        param.Add("avatarInfo", ClientData.instance.AvatarData);
        param.Add("team", firstTeam);
        
        ServerResponseObject SRO = new ServerResponseObject();
        yield return StartCoroutine(ServerUtil.RESTCall("PostComment", param, SRO));
        if (SRO.IsFailed)
        {
            BaseLobbyMode.instance.CloseConnectingPage();
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Net_Error"), Caption.Get("Cant_Send_Msg"), null);
        }
        else
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Send_Msg"), Caption.Get("PostSuc"), null);
            // Steps through updateRoom inside this coroutine, so the refresh finishes before this
            // coroutine closes the connecting page.
            IEnumerator roomUpdate = updateRoom();
            while (roomUpdate.MoveNext())
            {
                yield return roomUpdate.Current;
            }
            BaseLobbyMode.instance.CloseConnectingPage();
        }
    }
}
