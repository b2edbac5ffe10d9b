/*
 * Shows the player's pending gifts as cards in a scrolling grid and lets them claim one gift,
 * claim all gifts, or dismiss a unit gift. Each action calls the server, then refetches the list
 * through updateGiftList. That method rebuilds every card in loadGiftData and scrolls using the
 * cardPosition and lastPosition captured before the action. Claim-all snapshots the previous list,
 * and UnitGiftQueue compares it with the refreshed one to queue the claimed unit IDs.
 * CheckUnitQueue then hands those IDs to the gacha animation, one per call. ReceiveGift and
 * DismissGiftUnit act on tempGiftObj and return at once while it is null.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;
using LitJson;

public class GiftPanel : MonoBehaviour {
    
	/// <summary>
	/// Template cloned for every card; each clone must carry a GiftCard component, because
	/// GenGiftCard reads one from it.
	/// </summary>
	public GameObject itemPrefab;
    public UIGrid itemGrid;
    /// <summary>
    /// Cards currently in the grid, filled by GenGiftCard and emptied, with their GameObjects
    /// destroyed, by clearGiftList.
    /// </summary>
    public List<GiftCard> giftCards;
    public UIScrollView scrollViewUI;

    /// <summary>
    /// When true, claiming skips the server and runs the fake coroutines on the gift data already
    /// loaded.
    /// </summary>
    public bool isFakeData;
    /// <summary>
    /// Gift the player last picked; ReceiveGift and DismissGiftUnit do nothing while it is null,
    /// and their coroutines set it back to null on success.
    /// </summary>
    [HideInInspector]
    public GiftsListsObject tempGiftObj;

    /// <summary>
    /// Gift list as it was before a claim-all; UnitGiftQueue compares it with the refreshed list
    /// and does nothing while it is null.
    /// </summary>
    [HideInInspector]
    public List<GiftsListsObject> oldGiftList;

    /// <summary>
    /// Unit IDs from claimed unit gifts, in old-list order, waiting to be shown by CheckUnitQueue.
    /// </summary>
    [HideInInspector]
    public Queue<int> unitQueue;
    /// <summary>
    /// Per unit ID, how many queued entries have not yet been shown; the value is passed to the
    /// gacha call and decremented after each one.
    /// </summary>
    [HideInInspector]
    public Dictionary<int, int> limitCount;

    /// <summary>
    /// List size used for scrolling after a rebuild: -1 marks the first load after enabling, which
    /// updateGiftList turns into 0; any other value is replaced by the new gift count.
    /// </summary>
    private int newLength;
    /// <summary>
    /// Index the chosen gift had in the list before it was claimed or dismissed; it stays 0 when
    /// nothing was chosen or the gift was not found.
    /// </summary>
    private int cardPosition = 0;
    /// <summary>
    /// Scroll view local position captured together with cardPosition, so a rebuild can return to
    /// where the player was.
    /// </summary>
    private Vector3 lastPosition;
    /// <summary>
    /// User unit library read just before user data is refreshed; the gacha calls test unit IDs
    /// against it to pass an owned flag.
    /// </summary>
    [HideInInspector]
    public List<UnitLibraryObj> oldUnitLibrary;

    // Use this for initialization
    void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    /// <summary>
    /// Starting with -1 and 0 makes the first rebuild after the panel opens take the short-list
    /// branch, which scrolls back to y -20.
    /// </summary>
    void OnEnable()
    {
        //reset and update gift panel list.
        newLength = -1;
        cardPosition = 0;
        UpdateGiftList();
    }

    private void UpdateGiftList()
    {
        StopCoroutine("updateGiftList");
        StartCoroutine(updateGiftList());
    }

    /// <summary>
    /// Fetches the gift list with ListGifts, stores it in ClientData and rebuilds the cards. It
    /// then commits the newGift event and sets the newGift client flag to 1, which hides any
    /// HintChecker keyed on newGift at its next check. A failed ListGifts closes the loading panel
    /// and stops before anything is stored; a failed CommitEvent only stops before the flag is set.
    /// </summary>
    public IEnumerator updateGiftList()
    {
        LobbyMode.instance.LoadingPanel.Show();

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);

        ServerResponseObject SRO = new ServerResponseObject();

        // Stepping the REST enumerator by hand relays its yields through this coroutine, so SRO is
        // filled in once the loop ends.
        IEnumerator e = ServerUtil.RESTCall("ListGifts", param, SRO);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        if (SRO.IsFailed)
        {
            Debug.LogWarning("Failed to get gift list!!!");

            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        ClientData.instance.giftslistsObj = JsonMapper.ToObject<List<GiftsListsObject>>(SRO.Result);

        if (newLength == -1)
        {
            newLength = 0;
        }
        else
        {
            newLength = ClientData.instance.giftslistsObj.Count;
        }

        // Loading closes only after the cards exist, and before the event commit, so the commit
        // runs without blocking the panel.
        loadGiftData();

        LobbyMode.instance.LoadingPanel.Close();

        string[] eventNames = new string[] { "newGift" }; 
        param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("eventNames", eventNames);

        SRO = new ServerResponseObject();

        e = ServerUtil.RESTCall("CommitEvent", param, SRO);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        if (SRO.IsFailed)
        {
            Debug.LogWarning("Failed to get gift list!!!");
            yield break;
        }

        ClientFlag.Set("newGift", 1);

        yield return null;
    }

    /// <summary>
    /// Rebuilds every card from ClientData's gift list, one card per gift, labelled by gift type,
    /// with the dismiss button shown only for unit gifts; it then scrolls according to newLength
    /// and cardPosition.
    /// </summary>
    private void loadGiftData() {
        clearGiftList();//reset gift panel

        List<GiftsListsObject> tempGift = ClientData.instance.giftslistsObj;

        int tempGiftCount = tempGift.Count;
        for (int i = 0; i < tempGiftCount; i++)
        {
            // GenGiftCard already appends to giftCards, which was just emptied, so index i holds
            // the card it returns.
            giftCards[i] = GenGiftCard();
            giftCards[i].indexInList = i;
            giftCards[i].DismissBtn.SetActive(false);

            // Item, skill and unit captions use the gift value as a key suffix; gold and gem use a
            // fixed caption.
            if (tempGift[i].gift.type.Equals("item"))
            {
                giftCards[i].Item.text = Caption.Get("Item_" + tempGift[i].gift.value.ToString());
            }
            else if (tempGift[i].gift.type.Equals("skill"))
            {
                giftCards[i].Item.text = Caption.Get("Skill_" + tempGift[i].gift.value.ToString());
            }
            else if (tempGift[i].gift.type.Equals("gold"))
            {
                giftCards[i].Item.text = Caption.Get("Gold");
            }
            else if (tempGift[i].gift.type.Equals("gem"))
            {
                giftCards[i].Item.text = Caption.Get("Gem");
            }
            else if (tempGift[i].gift.type.Equals("unit"))
            {
                giftCards[i].DismissBtn.SetActive(true);
                giftCards[i].Item.text = Caption.Get("unit_" + tempGift[i].gift.value.ToString());
            }
            else
            {
                // An unknown type still leaves a card in the grid, but its amount, detail, title
                // and GiftCradDetail stay unset.
                Debug.LogError("this gift type can't find");
                continue;
            }

            giftCards[i].Amount.text = "x" + tempGift[i].gift.amount.ToString();//reward amount
            giftCards[i].Detail.text = tempGift[i].message;//message
            giftCards[i].Title.text = tempGift[i].from;//who said to us
            giftCards[i].GiftCradDetail = tempGift[i];//store gift card detail object
        }

        // Example: with 6 gifts the player claims the one at index 5, leaving newLength 5 and
        // cardPosition 5 >= 4, so the view moves to the saved y minus one cell height. Claiming
        // index 1 of 6 keeps the saved y, and with 2 or fewer gifts left the view goes back to
        // -20.
        if (newLength > 2 && cardPosition >= newLength - 1)
        {
            //auto to last line
            EnforceResetPosition(false, Mathf.FloorToInt(lastPosition.y - itemGrid.cellHeight), true);
        }
        else if (newLength > 2)
        {
            EnforceResetPosition(true, Mathf.FloorToInt(lastPosition.y), false);
        }
        else
        {
            EnforceResetPosition(false, -20, false);
        }
        
    }

    /// <summary>
    /// Clones the card prefab under the grid and zeroes its local transform so the grid can place
    /// it. It then links the card back to this panel and appends it to giftCards.
    /// </summary>
    public GiftCard GenGiftCard()
    {
        GameObject tempGo = Instantiate(itemPrefab) as GameObject;
        tempGo.transform.parent = itemGrid.transform;

        MiscUtilities.ResetLocalTransformation(tempGo.transform);

        GiftCard tempGiftCard = tempGo.GetComponent<GiftCard>();
        tempGiftCard.parent = this;
        giftCards.Add(tempGiftCard);

        return tempGiftCard;
    }

    /// <summary>
    /// Plays the confirm sound, then claims everything through the server, or through
    /// fakeReceiveAll when isFakeData is set.
    /// </summary>
    public void ReceiveAllGift()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok");

        if (isFakeData)
        {
            StartCoroutine(fakeReceiveAll());
            return;
        }

        StopCoroutine("recevieAllGifts");
        StartCoroutine(recevieAllGifts());
    }

    /// <summary>
    /// Claims every gift with GetAllGifts, then refreshes the list and the user data in that order.
    /// Next it queues the claimed units, waits for their assets to preload and shows the first
    /// unit. A failed call, or a result other than ok, closes loading and stops with nothing
    /// changed locally.
    /// </summary>
    private IEnumerator recevieAllGifts()
    {
        LobbyMode.instance.LoadingPanel.Show();

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);

        ServerResponseObject SRO = new ServerResponseObject();

        IEnumerator e = ServerUtil.RESTCall("GetAllGifts", param, SRO);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        if (SRO.IsFailed)
        {
            Debug.LogWarning("get all gift failed! [SRO]");

            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        giftResult result = JsonMapper.ToObject<giftResult>(SRO.Result);

        if (!result.result.Equals("ok"))
        {
            Debug.LogWarning("get all gift failed! [result]" + SRO.Result);

            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        //update gift list and call api to update user's data
        oldGiftList = ClientData.instance.giftslistsObj;
        StopCoroutine("updateGiftList");
        // Running updateGiftList inline, rather than starting it, makes this coroutine wait until
        // the refreshed list is stored; oldGiftList, saved just before, keeps the pre-claim list
        // for UnitGiftQueue.
        e = updateGiftList();//update list to know how much unit we get
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        // Read before UpdateUserData runs; CheckUnitQueue tests queued unit IDs against it to set
        // the gacha's owned flag.
        oldUnitLibrary = ClientData.instance.UserData.unitsLibrary;
        StopCoroutine("UpdateUserData");
        e = LobbyMode.instance.UpdateUserData();
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        LobbyMode.instance.LoadingPanel.Close();

        //start to pre download data for gacha
        UnitGiftQueue();

        // Preloading is started on the coroutine hub rather than on this component. The loop below
        // polls DoneLoading every 0.1 seconds with no time limit, refreshing the window with the
        // progress text.
        CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRecevieAllGifts(this));
        LobbyMode.instance.UpdateWindowObject.Message(Caption.Get("pre_download_data"), -1f);
        LobbyMode.instance.UpdateWindowObject.Open(false);
        while (true) 
        {
            yield return new WaitForSeconds(0.1f);
            if (AssetManager.GetInstance().DoneLoading())
                break;
            LobbyMode.instance.UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), -1f);
        }

        LobbyMode.instance.UpdateWindowObject.Close();
        //end download
        yield return new WaitForSeconds(0.5f);

        // Shows only the first queued unit; each further CheckUnitQueue call dequeues the next
        // one.
        CheckUnitQueue();

        Debug.Log(" receive all gifts success~~!");

        yield return null;
    }

    /// <summary>
    /// Saves where the chosen gift sits in the current list, plus the scroll position, then claims
    /// it. Setting newLength to 0 makes the following refresh use the new gift count instead of the
    /// first-load reset. If the giftID is not found, cardPosition stays 0 and lastPosition keeps
    /// its earlier value.
    /// </summary>
    public void ReceiveGift()
    {
        if (tempGiftObj == null)
            return;

        SystemSFX.GetInstance().Play("SFX/System/ok");

        //check card position
        newLength = 0;
        cardPosition = 0;
        int length = ClientData.instance.giftslistsObj.Count;
        for (int i = 0; i < length; i++)
        {
            if (ClientData.instance.giftslistsObj[i].giftID.Equals(tempGiftObj.giftID))
            {
                cardPosition = i;
                lastPosition = scrollViewUI.transform.localPosition;
                break;
            }
        }

        if (isFakeData) 
        {
            StartCoroutine(fakeReceive());
            return;
        }

        StopCoroutine("receiveGift");
        StartCoroutine(receiveGift());
    }

    /// <summary>
    /// Claims tempGiftObj with GetGift. When the server reports units it could not add, it shows a
    /// message chosen by gift type (unit, skill or item; other types leave the caption empty), and
    /// the gift stays selected. On success it starts a list refresh without waiting, waits for user
    /// data, and for a unit gift preloads its assets and plays the gacha.
    /// </summary>
    private IEnumerator receiveGift()
    {
        LobbyMode.instance.LoadingPanel.Show();
        Debug.Log("UID: " + ClientData.instance.UserData.UID + ", giftID: " + tempGiftObj.giftID);

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("giftID", tempGiftObj.giftID);
        
        ServerResponseObject SRO = new ServerResponseObject();

        IEnumerator e = ServerUtil.RESTCall("GetGift", param, SRO);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        if (SRO.IsFailed)
        {
            Debug.LogWarning("get gift failed! [SRO]");

            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        giftResult thisResult = JsonMapper.ToObject<giftResult>(SRO.Result);

        if (!thisResult.result.Equals("ok"))
        {
            Debug.LogWarning("get gift failed! [result]" + thisResult.result);

            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        //show error message
        if (thisResult.unitAddFail.Count > 0)
        {
            string caption = string.Empty;

            if (tempGiftObj.gift.type.Equals("unit"))
            {
                caption = "ClaimGiftFailedUnit";
            }
            else if (tempGiftObj.gift.type.Equals("skill"))
            {
                caption = "ClaimGiftFailedSkill";
            }
            else if (tempGiftObj.gift.type.Equals("item"))
            {
                caption = "ClaimGiftFailedItem";
            }

            LobbyMode.instance.MessageBox.Show(Caption.Get("GiftBox"), Caption.Get(caption),null, false);
            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        // Not awaited: the list refresh runs alongside the user data update below.
        StopCoroutine("updateGiftList");
        StartCoroutine(updateGiftList());

        // Read before the user data refresh; the gacha call tests this gift's unit ID against it
        // for its owned flag.
        oldUnitLibrary = ClientData.instance.UserData.unitsLibrary;
        StopCoroutine("UpdateUserData");
        e = LobbyMode.instance.UpdateUserData();
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        LobbyMode.instance.LoadingPanel.Close();

        //add for ticket gacha
        if (tempGiftObj.gift.type.Equals("unit"))
        {
            // Same preload and polling as claim-all, limited to this gift's unit value.
            CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRecevieGift(tempGiftObj.gift.value));
            LobbyMode.instance.UpdateWindowObject.Message(Caption.Get("pre_download_data"), -1f);
            LobbyMode.instance.UpdateWindowObject.Open(false);
            while (true) 
            {
                yield return new WaitForSeconds(0.1f);
                if (AssetManager.GetInstance().DoneLoading())
                    break;
                LobbyMode.instance.UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), -1f);
            }

            LobbyMode.instance.UpdateWindowObject.Close();
            //end download
            yield return new WaitForSeconds(0.5f);

            //show single gacha scene (animation)
            LobbyMode.instance.InitialGacha(tempGiftObj.gift.value,
                                            oldUnitLibrary.Exists(unitID =>
                                            {
                                                return unitID.id == tempGiftObj.gift.value;
                                            }),-1, null);
        }
        // Clearing the selection means another ReceiveGift call does nothing until a new gift is
        // picked.
        tempGiftObj = null;
        oldUnitLibrary = null;

        Debug.Log(" recevie one gift success~~!");

        yield return null;
    }

    /// <summary>
    /// Captures the position the same way as ReceiveGift, then dismisses the unit gift; there is no
    /// fake-data path here.
    /// </summary>
    public void DismissGiftUnit()
    {
        if (tempGiftObj == null)
            return;

        SystemSFX.GetInstance().Play("SFX/System/ok");

        //check card position
        newLength = 0;
        cardPosition = 0;
        int length = ClientData.instance.giftslistsObj.Count;
        for (int i = 0; i < length; i++)
        {
            if (ClientData.instance.giftslistsObj[i].giftID.Equals(tempGiftObj.giftID))
            {
                cardPosition = i;
                lastPosition = scrollViewUI.transform.localPosition;
                break;
            }
        }

        StopCoroutine("dismissGiftUnit");
        // Starting the coroutine by name lets the StopCoroutine call before it stop an earlier
        // dismissal that is still running.
        StartCoroutine("dismissGiftUnit");
    }

    /// <summary>
    /// Sends DismissGiftUnit for tempGiftObj. On an ok result it refreshes the list and user data
    /// through updateAll and clears the selection; any failure keeps the selection and only closes
    /// loading.
    /// </summary>
    private IEnumerator dismissGiftUnit()
    {
        LobbyMode.instance.LoadingPanel.Show();
        Debug.Log("UID: " + ClientData.instance.UserData.UID + ", giftID: " + tempGiftObj.giftID);

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("giftID", tempGiftObj.giftID);

        ServerResponseObject SRO = new ServerResponseObject();

        IEnumerator e = ServerUtil.RESTCall("DismissGiftUnit", param, SRO);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        if (SRO.IsFailed)
        {
            Debug.LogWarning("dismiss one gift unit failed! [SRO]");

            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        giftResult thisResult = JsonMapper.ToObject<giftResult>(SRO.Result);

        if (!thisResult.result.Equals("ok"))
        {
            Debug.LogWarning("dismiss one gift unit failed! [result]" + thisResult.result);

            LobbyMode.instance.LoadingPanel.Close();
            yield break;
        }

        LobbyMode.instance.LoadingPanel.Close();

        updateAll();
        tempGiftObj = null;

        Debug.Log("dismiss one gift unit success~~!");

        yield return null;
    }

    /// <summary>
    /// Starts both the list refresh and the user data refresh, and returns without waiting for
    /// either.
    /// </summary>
    public void updateAll()
    {
        StopCoroutine("updateGiftList");
        StartCoroutine(updateGiftList());
        StopCoroutine("UpdateUserData");
        StartCoroutine(LobbyMode.instance.UpdateUserData());
    }

    /// <summary>
    /// Destroys every card's GameObject and empties the list; loadGiftData relies on this so its
    /// indexing starts at 0.
    /// </summary>
    private void clearGiftList()
    {
        foreach (GiftCard obj in giftCards)
        {
            Destroy(obj.gameObject);
        }
        giftCards.Clear();
    }

    /// <summary>
    /// Plays the cancel sound, removes the cards, hides the panel and closes the lobby message box.
    /// </summary>
    public void Close()
    {
        SystemSFX.GetInstance().Play("SFX/System/cancel");
        
        clearGiftList();
        gameObject.SetActive(false);
        LobbyMode.instance.CloseMsgBox(null);
    }

    /// <summary>
    /// Tweens the scroll view's local y and its UIPanel clip offset to opposite values over 0.5
    /// seconds with ease-in; for example, finalPositionY -20 gives localPosition y -20 and
    /// clipOffset y 20. ResetPosition runs only when both flags are false, and bottomObj
    /// repositions the grid at once as well as on its next update.
    /// </summary>
    private void EnforceResetPosition(bool donotMove, int finalPositionY = -20, bool bottomObj = false)
    {
        
        if (!donotMove && !bottomObj)
        {
            scrollViewUI.ResetPosition();
        }

        //reset pos
        HOTween.To(scrollViewUI.transform, 0.5f, new TweenParms().
                                                        Prop("localPosition", new Vector3(0, finalPositionY, 0)).
                                                        Ease(EaseType.EaseInQuad));
        HOTween.To(scrollViewUI.GetComponent<UIPanel>(), 0.5f, new TweenParms().
                                                        Prop("clipOffset", new Vector2(0, -finalPositionY)).
                                                        Ease(EaseType.EaseInQuad));
        //repostion grid
        if (!bottomObj)
        {
            itemGrid.repositionNow = true;
        }
        else
        {
            itemGrid.Reposition();
            itemGrid.repositionNow = true;
        }
    }

    #region : fake code :

    /// <summary>
    /// Test path for one gift: plays the gacha for a unit gift, marked as not owned, with no server
    /// call or list change, then clears the selection.
    /// </summary>
    IEnumerator fakeReceive()
    {
        if (tempGiftObj.gift.type.Equals("unit"))
        {
            LobbyMode.instance.InitialGacha(tempGiftObj.gift.value, false, -1, null);
        }
        tempGiftObj = null;

        Debug.Log(" recevie one fake gift");

        yield return null;
    }

    /// <summary>
    /// Test path for claim-all: takes the current list as the pre-claim snapshot, then builds the
    /// unit queue and shows its first entry.
    /// </summary>
    IEnumerator fakeReceiveAll()
    {
        //add for unit gacha, put all unit gift into queue
        oldGiftList = ClientData.instance.giftslistsObj;
        UnitGiftQueue();

        CheckUnitQueue();

        Debug.Log(" receive all fake gifts");

        yield return null;
    }
    #endregion

    /// <summary>
    /// Queues the unit ID of each unit gift in oldGiftList whose giftID no longer appears among the
    /// refreshed list's unit gifts, keeping old-list order, then counts the entries per unit ID.
    /// Example: old unit gifts A (7), B (7) and C (3), with only C left, give queue 7, 7 and
    /// limitCount {7: 2}.
    /// </summary>
    public void UnitGiftQueue()
    {
        if (oldGiftList == null)
            return;

        unitQueue = new Queue<int>();
        List<GiftsListsObject> newGiftList = ClientData.instance.giftslistsObj;
        int oldListCount = oldGiftList.Count;
        int newListCount = newGiftList.Count;

        for (int i = 0; i < oldListCount; i++)
        {
            if (!oldGiftList[i].gift.type.Equals("unit"))
                continue;

            int newGiftValue = oldGiftList[i].gift.value;
            for (int j = 0; j < newListCount; j++)
            {
                if (!newGiftList[j].gift.type.Equals("unit"))
                    continue;

                if (oldGiftList[i].giftID.Equals(newGiftList[j].giftID))
                {
                    // -1 marks a gift that is still present, so unit values below 0 are never
                    // queued.
                    newGiftValue = -1;
                    break;
                }
            }
            if (newGiftValue > -1)
                unitQueue.Enqueue(newGiftValue);
        }

        //add qty[avoid repeat unit]
        limitCount = new Dictionary<int, int>();
        foreach (int i in unitQueue)
        {
            if (!limitCount.ContainsKey(i))
            {
                limitCount.Add(i, 1);//first time
                continue;
            }
            limitCount[i] = limitCount[i] + 1;
        }

    }

    /// <summary>
    /// Dequeues one unit ID and looks it up in oldUnitLibrary, treating it as not owned when that
    /// library is null. It starts the gacha with the remaining count for that ID, then decrements
    /// the count; with queue 7, 7 and count 2, the calls pass 2 and then 1. Does nothing until
    /// UnitGiftQueue has built the queue and counts.
    /// </summary>
    public void CheckUnitQueue()
    {
        if (limitCount == null || unitQueue == null)
            return;

        bool isUnit = false;
        if (unitQueue.Count > 0)
        {
            int fifoUnit = unitQueue.Dequeue();
            if (oldUnitLibrary != null)
            {
                isUnit = oldUnitLibrary.Exists(unitID =>
                {
                    return unitID.id == fifoUnit;
                });
            }

            LobbyMode.instance.InitialGacha(fifoUnit, isUnit, limitCount[fifoUnit], null);
            limitCount[fifoUnit]--;
        }
    }
}
