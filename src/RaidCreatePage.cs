/*
 * Lists the raids that are currently open as selectable boss cards and creates a raid room for the
 * chosen boss. OpeningBossList fetches raid data for each region not yet cached, downloads each
 * boss image into the images cache and sets up one card per quest. ChooseBoss records the
 * selection and ReceiveInfoData records the room description text. CreateRoom checks AP and then
 * starts CreatingNewRaid, which creates the room over REST, opens the socket and loads the room
 * before going to the raid waiting page.
 */
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class RaidCreatePage : UIFramePage
{
    public TabPage RootTabPage;

    public UIScrollView TheScroll;
    public UIGrid TheGrid;



    public UnityEngine.GameObject RaidBossCardPrefab;

    public UILabel RoomIDLabel;
    public UILabel APCostLabel;

    /// <summary>
    /// Selected boss; CreateRoom does nothing while it is null, and clearList resets it.
    /// </summary>
    public RaidBossCard choosedBoss;

    public UILabel Description;

    private List<RaidBossCard> bossList;

    /// <summary>
    /// Assigned nowhere in this class.
    /// </summary>
    private static MessagePage.Callback bdb;

    /// <summary>
    /// Downloaded boss textures keyed by image URL, so a URL is fetched only until one download
    /// succeeds.
    /// </summary>
    public Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Room description sent as "description" when the room is created; it stays empty unless
    /// ReceiveInfoData runs.
    /// </summary>
    private string roomInfo = string.Empty;

    void Start()
    {
    }

    void Update()
    {
    }

    public override void OnOpen(string[] param)
    {
        openBossList();
        base.OnOpen(param);
    }

    public override void OnClose()
    {
        clearList();
        base.OnClose();
    }

    public void ChooseBoss(RaidBossCard boss)
    {
        ButtonSFX.ins.Ok();
        // Clears the selection on every other card, then selects this one and shows its AP cost
        // and name.
        foreach (RaidBossCard bi in bossList)
        {
            if (bi != boss)
            {
                bi.SetChoose(false, true);
            }
        }

        choosedBoss = boss;
        choosedBoss.SetChoose(true, false);

        APCostLabel.text = string.Format(Caption.Get("APCost"), boss.APCost);
        RoomIDLabel.text = boss.QuestNameLabel.text;
    }

    public void ReceiveInfoData()
    {
        // UIInput.current is the input field that fired the callback.
        roomInfo = UIInput.current.value;
        Debug.Log(" room info : " + roomInfo);
    }

    public void CreateRoom()
    {
        Debug.Log(" create room!");
        ButtonSFX.ins.Open();
        if (choosedBoss == null)
        {
            return;
        }

        QuestObject _quest = QuestObject.GetQuestObject(choosedBoss.bossID, choosedBoss.groupID);
        if (_quest == null)
        {
            return;
        }

        // AP is stored as a string and parsed here; a non-numeric value makes float.Parse throw.
        if (_quest.cost > float.Parse(ClientData.instance.UserData.AP))
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_APNotEnough"), delegate(GameObject go) { return; });

            return;
        }

        // Runs on the lobby object, so the coroutine keeps going after this page closes its own
        // URL at the end.
        BaseLobbyMode.instance.StopCoroutine("CreatingNewRaid");
        BaseLobbyMode.instance.StartCoroutine(CreatingNewRaid());
    }

    public void openBossList()
    {
        StopCoroutine("OpeningBossList");
        StartCoroutine(OpeningBossList());
    }

    public void clearList()
    {
        // Resets the selection and labels as well as destroying the cards; the list is created on
        // first use.
        choosedBoss = null;

        RoomIDLabel.text = string.Empty;
        APCostLabel.text = "0";
        Description.text = Caption.Get("EnterDescript");

        if (null == bossList)
        {
            bossList = new List<RaidBossCard>();
        }

        foreach (RaidBossCard bi in bossList)
        {
            Destroy(bi.gameObject);
        }

        bossList.Clear();
    }

    private IEnumerator OpeningBossList()
    {

        BaseLobbyMode.instance.OpenConnectingPage();

        clearList();

        ResetScroll();

        // Keys pair the region id with a second int, and the value is the raid quest shown for
        // that region.
        Dictionary<KeyValuePair<int, int>, QuestObject> raidRaidQuests = QuestGroupObject.GetCurrentRaidQuest();

        foreach (KeyValuePair<KeyValuePair<int, int>, QuestObject> quest in raidRaidQuests)
        {
            int regionId = quest.Key.Key;

            QuestGroupObject group = QuestGroupObject.GetQuestArea(quest.Key.Key);
            if (group == null)
            {
                continue;
            }

            //GetRaidData
            if (!ClientData.instance.raidDataList.ContainsKey(regionId))
            {
                for (IEnumerator e = AcquireRaidData(regionId); e.MoveNext(); )
                {
                    yield return e.Current;
                }
            }

            RaidDataObject[] raidData = ClientData.instance.raidDataList[regionId];

            GameObject gameObj = Instantiate(RaidBossCardPrefab) as GameObject;
            TheGrid.AddChild(gameObj.transform);
            MiscUtilities.ResetLocalTransformation(gameObj.transform);
            gameObj.SetActive(true);

            RaidBossCard bossCard = gameObj.GetComponent<RaidBossCard>();

            // Waits for the boss image before setting up the card, so the cards appear one at a
            // time.
            for (IEnumerator e1 = DownloadingTex(group.imgUrl); e1.MoveNext(); )
            {
                yield return e1.Current;
            }

            // If the image download failed, images has no entry for the url and the card gets no
            // texture.
            Texture2D bossTex;
            images.TryGetValue(group.imgUrl, out bossTex);
            bossCard.Setup(quest.Value.id, regionId, quest.Value, bossTex);
            bossCard.SetChoose(false, false);
            bossList.Add(bossCard);
        }

        ResetScroll();
        TheGrid.repositionNow = true;

        BaseLobbyMode.instance.CloseConnectingPage();
    }

    public void ResetScroll()
    {
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    /// <summary>
    /// Thin wrapper so the loop above can step the shared fetch.
    /// </summary>
    private IEnumerator AcquireRaidData(int regionID)
    {
        return ClientData.AcquireRaidData(regionID);
    }

    private IEnumerator CreatingNewRaid()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        ServerResponseObject sro2 = new ServerResponseObject();
        Dictionary<string, object> createParam = new Dictionary<string, object>();
        createParam.Add("questID", choosedBoss.bossID);
        createParam.Add("areaID", choosedBoss.groupID);
        // Rooms are always created at difficulty 0.
        createParam.Add("difficulty", 0);
        createParam.Add("description", roomInfo);
        for (IEnumerator e2 = ServerUtil.RESTCall("CreateRoom", createParam, sro2); e2.MoveNext(); )
        {
            yield return e2.Current;
        }

        // Reports the failure through LobbyMode's message box and loading panel and stops; the
        // connecting page opened above is not closed on this path.
        if (sro2.IsFailed)
        {
            Debug.Log("connect fail " + sro2.Result);

            LobbyMode.instance.MessageBox.Show("connect fail ", sro2.Result, null, false);
            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        Debug.Log("roomRes" + sro2.Result);
        // The CreateRoom reply gives the room data needed for the socket connection.
        ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro2.Result);

        //Connect
        SocketUtil.SocketResponse res = new SocketUtil.SocketResponse();
        for (IEnumerator e3 = SocketUtil.Connecting(ClientData.instance.raidCache, res); e3.MoveNext(); )
        {
            yield return e3.Current;
        }

        Debug.Log("SocketUtil.Connecting:" + res.error + ":" + res.result);

        // A nonzero socket error shows a message, closes the connecting page and stops before
        // GetRoom.
        if (res.error != 0)
        {
            bool waiting = true;

            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", res.error.ToString()), delegate(GameObject go) { waiting = false; return; });

            BaseLobbyMode.instance.CloseConnectingPage();

            yield break;
        }

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("roomUID", ClientData.instance.raidCache.roomUID);
        param.Add("UID", ClientData.instance.UserData.UID);
        ServerResponseObject sro = new ServerResponseObject();
        for (IEnumerator e = ServerUtil.RESTCall("GetRoom", param, sro); e.MoveNext(); )
        {
            yield return e.Current;
        }
        Debug.Log("GetRoom:" + sro.Result);
        if (sro.IsFailed == false && string.IsNullOrEmpty(sro.Result) == false)
        {
            // Replaces the cached room with the GetRoom reply, then this page is closed and the
            // waiting page opened.
            ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);
            UIFrameManager.CloseURL(URL);
            UIFrameManager.GoURL("/raidwaitingpage/");
        }
        else
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", sro.Result), delegate(GameObject go) { return; });
        }

        Debug.Log("Create new raid");

        BaseLobbyMode.instance.CloseConnectingPage();
    }

    private IEnumerator DownloadingTex(string url)
    {
        int index = 0;
        // Loops once per activity entry but only downloads while the URL is not cached, so after
        // one success the rest of the loop does nothing; with no activity entries nothing is
        // downloaded.
        while (index < ClientData.instance.activityInfos.Length)
        {
            ActivityInfo activity = ClientData.instance.activityInfos[index];

            // empty pic
            if (images.ContainsKey(url) == false)
            {
                WWW downloader = new WWW(url);
                yield return downloader;

                if (string.IsNullOrEmpty(downloader.error) == false)
                {
                    Debug.LogError("Download \"" + activity.bannerURL + "\" failed!!" + downloader.error);
                }
                else
                {
                    Texture2D tex = downloader.texture;
                    images.Add(url, tex);
                }
            }

            index += 1;
        }
    }
}
