/*
 * Shows the guild's chat board as a scrolling list of message cards, and lets the player post
 * messages and send friend requests from those cards. UpdateRoom fetches up to MaxChatCard posts
 * into PostCache and waits for their assets to preload. Gen then rebuilds the card list from
 * PostCache. SendMsg checks length and a cooldown before posting, and a successful post runs the
 * same refresh inline. Friend requests go through a confirm dialog whose OK button calls
 * SendFriendRequest, which reads the shared static TargetUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class KnightsChatRoomPage : MonoBehaviour
{
    /// <summary>
    /// Static, so it is shared by every instance: SendMakeFriendRequest sets it and adding reads it
    /// later, after the dialog closes.
    /// </summary>
    public static string TargetUID = string.Empty;
    /// <summary>
    /// Used both as the server "limit" for ListGuildBoard and as the card cap in Gen.
    /// </summary>
    public static int MaxChatCard = 100;
    public static double commentGap = 30; // N second 

    public UIScrollView TheScroll;
    public UIGrid TheGrid;
    public GameObject ChatCardPrefab;
    public GameObject ChatMyCard;
    public UIInput InputBox;
    public List<GuildBoardMessage> PostCache;

    private string CurrentTargetUID;
    public List<FriendCard> Cards;
    private string postMessage;
    public MessagePage.Callback doneCallback;
    /// <summary>
    /// Starts at default(DateTime), which has zero ticks, so the first comment always clears the
    /// cooldown check.
    /// </summary>
    private DateTime lastCommentTime;

    // Use this for initialization
    void Start ()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void Open()
    {
        UpdateRoom();
    }

    /// <summary>
    /// Runs the checks first, so an empty, oversized or too-early message never reaches the server
    /// or clears the input box.
    /// </summary>
    public void SendMsg()
    {
        ButtonSFX.ins.Click();

        if (!CheckCanComment())
            return;

        // The text is stored in a field because posting is a coroutine and reads it later.
        postMessage = InputBox.label.text;
        InputBox.value = string.Empty;
        StopCoroutine("posting");
        StartCoroutine(posting());
    }

    /// <summary>
    /// Gathers every failing rule into one warning: a 40-character message sent 10 s after the last
    /// one shows both the max-length and the time-limit texts. Only a passing check moves
    /// lastCommentTime, so failed attempts don't restart the 30 s wait.
    /// </summary>
    public bool CheckCanComment()
    {
        if (InputBox == null)
            return false;

        // check length
        bool isLimit = true;
        string warnStr = string.Empty;

        if (string.IsNullOrEmpty(InputBox.value) || InputBox.value.Length < 1)
        {
            isLimit = false;
            warnStr = Caption.Get("SnsErr_WordCountMin");
        }
        else if (InputBox.value.Length > InputBox.characterLimit)
        {
            isLimit = false;
            warnStr = Caption.Get("SnsErr_WordCountMax");
        }

        // check time
        DateTime now = DateTime.Now;
        // Example: last comment at 12:00:00 and now 12:00:10 gives 10 seconds, which is under
        // commentGap (30), so the comment is blocked.
        var t = now.Ticks - lastCommentTime.Ticks;
        TimeSpan timeSpan = new TimeSpan(t);

        if (timeSpan.TotalSeconds < commentGap)
        {
            isLimit = false;
            warnStr = warnStr + "\n" + Caption.Get("SnsErr_TimeLimit");
        }

        if (isLimit == false)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("SnsErr_Title"), warnStr, null);
        }
        else
        {
            // The stamp is taken when the check passes, before the post reaches the server, so a
            // failed post still starts the cooldown.
            lastCommentTime = now;
        }
        return isLimit;
    }

    /// <summary>
    /// Cards for the player's own posts are ignored. Players already on the friends list get an
    /// error dialog instead of a request.
    /// </summary>
    public void MakeFriend(GameObject go)
    {
        FriendCard fc = go.GetComponent<FriendCard>();
        if (fc == null || fc.UID.Equals(ClientData.instance.UserData.UID) == true)
            return;

        ButtonSFX.ins.Click();

        // 이미 친구인 경우 메시지 표시
        if (ClientData.instance.UserData.friends.Contains(fc.UID))
        {
            MessagePage.Callback cancel = null;
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), string.Format(Caption.Get("WithFriendship"), fc.FriendNameLabel.text), cancel);
            return;
        }

        // 친구 요청하러~!
        SendMakeFriendRequest(fc.UID, fc.FriendNameLabel.text, fc.Lv);
    }

    /// <summary>
    /// The confirm dialog's OK button calls SendFriendRequest with the dialog's GameObject. The
    /// message typed there becomes the invite text, limited to 30 characters.
    /// </summary>
    public void SendMakeFriendRequest(string fUID, string fName, int fLV)
    {
        TargetUID = fUID;
        // Confirm 메시지 띄우고~!
        BaseLobbyMode.instance.OpenInputMsg(
            string.Format(Caption.Get("AddFriendTip"),
                          fName,
                          fLV),                          // 메시지
            Caption.Get("AddFriendTitle"),               // 타이틀
            new MessagePage.Callback(SendFriendRequest), // 확인 버튼 콜백.
            doneCallback,                                // 취소 버튼 콜백
            Caption.Get("AddFriendPosting"),             // 텍스트 박스에 표시될 text 
            30,                                          // 텍스트 박스에서 입력 받을 최대 길이
            true);                                       // 다른 창이 열려있을 때 이 창을 앞으로 보낸다.
    }

    public void SendFriendRequest(GameObject go)
    {
        MessagePage mp = go.GetComponent<MessagePage>();
        if (mp == null)
        {
            Debug.LogWarning("Wrong type. MessagePage is missing");
            return;
        }

        // Falls back to the default invite caption when the dialog has no input box.
        string giveMsg = mp.InputBox != null ? mp.InputBox.label.text : Caption.Get("AddFriendPosting");
        StopCoroutine("adding");
        StartCoroutine(adding(giveMsg));
    }

    /// <summary>
    /// Sends an Invite from the local seqID to TargetUID. The server reply "2" means the target is
    /// the player, "1" means a request is already waiting, and anything else counts as sent. The
    /// board is refreshed after any reply that isn't a network failure.
    /// </summary>
    private IEnumerator adding(string giveMsg = "")
    {
        if (string.IsNullOrEmpty(TargetUID))
            yield break;

        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("owner", ClientData.instance.LocalDataCache.seqID);
        param.Add("target", TargetUID);
        param.Add("message", giveMsg);
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("Invite", param, SRO);
        // Steps the REST call's enumerator by hand and passes each yielded value up, so Unity
        // waits on whatever the call yields.
        while (call.MoveNext())
            yield return call.Current;

        BaseLobbyMode.instance.CloseConnectingPage();

        if (SRO.IsFailed)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Net_Error"), Caption.Get("Cant_Send_Msg"), doneCallback);
        }
        else
        {
            string result = SRO.Result;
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

            UpdateRoom();
        }
    }

    public void UpdateRoom()
    {
        StopCoroutine("updateRoom");
        StartCoroutine(updateRoom());
    }

    /// <summary>
    /// Loads the board in three stages: the REST call, then an asset preload for the fetched posts,
    /// then the card rebuild. The connecting page stays up across all three and closes at the end,
    /// or early on a failed call.
    /// </summary>
    IEnumerator updateRoom()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        Dictionary<string, object> param = new Dictionary<string, object>();
        string[] eventNames = { "newPost" };
        // parameter for listing guild board message
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("type", string.Empty);
        param.Add("guildID", ClientData.instance.UserData.KnightsGuild.guildID);
        param.Add("skip", 0);
        param.Add("limit", MaxChatCard);

        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("ListGuildBoard", param, SRO);
        while (call.MoveNext())
            yield return call.Current;

        if (SRO.IsFailed)
        {
            Debug.Log("ListGuildBoard failed!");
            // On failure this closes the connecting page and exits, and the old cards stay.
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        // Replaces the whole cache with the server's JSON array, parsed into GuildBoardMessage
        // objects.
        PostCache = JsonMapper.ToObject<List<GuildBoardMessage>>(SRO.Result);

        // 캐릭터 목록을 참고 이미지가 있는 애니메이션을 다운로드 받는다.
        CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadKnightsChatRoom(PostCache));

        // Polls once per frame. The progress window opens only while a download is actually under
        // way (progress strictly between 0 and 1) and no window is already open. The loop exits
        // once AssetManager reports that loading is done.
        while (true)
        {
            yield return null;

            // Progress bar
            float progress = AssetManager.GetInstance().GetDLProgress();
            if (progress > 0f && progress < 1f && BaseLobbyMode.instance.isWindowOpen() == false)
                BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);

            BaseLobbyMode.instance.SetWindowProgress(progress);

            // progress number
            BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());

            // 다 받았으면 Progress bar를 정리한다.
            if (AssetManager.GetInstance().DoneLoading())
                break;
        }

        // The frames before and after Gen let the last progress update and the new cards each take
        // effect before the window is closed.
        yield return null;

        Gen();

        yield return null;

        // 다운로드 완료하고 1프레임 해준다.
        if (BaseLobbyMode.instance.isWindowOpen())
        {
            BaseLobbyMode.instance.SetWindowProgress(1f);
            BaseLobbyMode.instance.CloseWindowPage();
        }

        BaseLobbyMode.instance.CloseConnectingPage();
    }

    /// <summary>
    /// Destroys every existing card and builds one per cached post. The player's own posts use
    /// ChatMyCard and all others use ChatCardPrefab. Each card is named after its index in
    /// PostCache. The grid is then flagged to lay out again, and the scroll view is reset on both
    /// sides of the rebuild.
    /// </summary>
    public void Gen()
    {
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }

        if (Cards == null)
            Cards = new List<FriendCard>();

        foreach (FriendCard obj in Cards)
        {
            Destroy(obj.gameObject);
        }

        Cards.Clear();

        for (int j = PostCache.Count, i = 0; i < j; i++)
        {
            if (i < j - MaxChatCard)
                break;

            GameObject cardType;

            // Compares the post's author UID with the logged-in user's UID to pick which prefab to
            // use.
            if (PostCache[i].UID.Equals(ClientData.instance.UserData.UID))
            {
                cardType = GenCard(ChatMyCard);
            }
            else
            {
                cardType = GenCard(ChatCardPrefab);
            }

            cardType.name = i.ToString();
            FriendCard card = cardType.GetComponent<FriendCard>();
            card.Setup(PostCache[i]);
            Cards.Add(card);
        }

        TheGrid.repositionNow = true;

        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    /// <summary>
    /// Clones the prefab under the grid, resets its local position, rotation and scale, and
    /// activates it, so the clone is visible even if the prefab is kept inactive.
    /// </summary>
    public GameObject GenCard(GameObject cardType)
    {
        // If parent is set at this point parent.Add and Destory is called. It ruins TheGrid.repositionNow = true; operation.

        GameObject o = Instantiate(cardType) as GameObject;
        TheGrid.AddChild(o.transform);

        MiscUtilities.ResetLocalTransformation(o.transform);
        o.SetActive(true);
        return o;
    }

    /// <summary>
    /// Posts the message along with the player's name, the guild ID, the latest avatar data, the
    /// first team's unit IDs, and the level of that team's first unit. A reply longer than 5
    /// characters that starts with "error" is used as a caption key for the error dialog. On
    /// success it runs updateRoom inline before closing the connecting page.
    /// </summary>
    private IEnumerator posting()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("msg", postMessage);
        param.Add("guildID", ClientData.instance.UserData.KnightsGuild.guildID);
        param.Add("type", string.Empty);
        param.Add("name", ClientData.instance.AvatarData.name);

        // send first team
        List<int> firstTeam = ClientData.instance.UserData.GetTeamList(0);

        // The level sent is that of the unit whose id matches the first entry of team 0.
        UnitObject main = ClientData.instance.UserData.units.Find(x => x.id == firstTeam[0]);
        param.Add("lv", main.lv);

        // send latest avatar info.
        param.Add("avatarInfo", ClientData.instance.AvatarData);
        param.Add("team", firstTeam);

        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("PostGuildBoard", param, SRO);
        while (call.MoveNext())
            yield return call.Current;

        if (SRO.IsFailed)
        {
            BaseLobbyMode.instance.CloseConnectingPage();
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Net_Error"), Caption.Get("Cant_Send_Msg"));
        }
        else if (SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
        {
            Debug.LogWarning(SRO.Result);
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result));
            UIFrameManager.HandleError(SRO.Result);
            BaseLobbyMode.instance.CloseConnectingPage();
        }
        else
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Send_Msg"), Caption.Get("PostSuc"));
            // Steps updateRoom directly rather than starting it as a separate coroutine, so this
            // coroutine finishes only after the board has reloaded. updateRoom closes the
            // connecting page itself, and the close below comes after that.
            IEnumerator update = updateRoom();
            while (update.MoveNext())
                yield return null;
            // 여기서 Close 여야 덜 boring 하다.
            BaseLobbyMode.instance.CloseConnectingPage();
        }
    }
}

/// <summary>
/// Avatar fields as carried in a board post. ToAvatarObject and SetAvatarInfo copy the same nine
/// fields in each direction.
/// </summary>
public class GuildBoardAvatarInfo
{
    // for faster access
    public string name;
    public string UID;
    public int classID;
    public int faceID;
    public int hairID;
    public int hairColorID;
    public int skinColorID;
    public int eyesColorID;
    public int gender;

    public GuildBoardAvatarInfo()
    {
    }

    public AvatarObject ToAvatarObject()
    {
        AvatarObject ao = new AvatarObject();

        ao.name = name;
        ao.UID = UID;
        ao.classID = classID;
        ao.faceID = faceID;
        ao.hairID = hairID;
        ao.hairColorID = hairColorID;
        ao.skinColorID = skinColorID;
        ao.eyesColorID = eyesColorID;
        ao.gender = gender;

        return ao;
    }

    public void SetAvatarInfo(AvatarObject ao)
    {
        // A null source leaves every field unchanged.
        if (ao == null)
            return;

        name = ao.name;
        UID = ao.UID;
        classID = ao.classID;
        faceID = ao.faceID;
        hairID = ao.hairID;
        hairColorID = ao.hairColorID;
        skinColorID = ao.skinColorID;
        eyesColorID = ao.eyesColorID;
        gender = ao.gender;
    }
}

/// <summary>
/// One board post as parsed from ListGuildBoard's JSON. UID is compared with the player's own UID
/// to choose the card style.
/// </summary>
public class GuildBoardMessage
{
    public string UID { get; set; }
    public string msg { get; set; }
    public string guildID { get; set; }
    public string type { get; set; }
    public string name { get; set; }
    public int lv { get; set; }
    public string date { get; set; }
    public GuildBoardAvatarInfo avatarInfo { get; set; }
    public List<int> team;
    /// <summary>
    /// Keeps -1 unless the parsed JSON supplies a value.
    /// </summary>
    public int titleID = -1;

    public bool active { get; set; }
    public string createdAt { get; set; }
    public string updatedAt { get; set; }
}
