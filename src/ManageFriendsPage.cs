/*
 * Drives the friends screen. On open it reads the page URL to pick one of two modes: a 100-per-tab
 * page of the player's friend list, or the pending invitations from the CheckInvitation call. It
 * then downloads user data and avatars for those IDs and builds one card per ID in the grid. Each
 * card is renamed by a zero-padded sort index so the grid can order it, and the first card is
 * highlighted and shown in the right-hand page. Accept, reject, reject-all and delete each call
 * the server and then rerun updateFriendList. The shared fields queryIDList and invitations are
 * rebuilt on each refresh and read by the card builder and by SetCardPosition.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using Holoville.HOTween;
using System;

public class ManageFriendsPage : UIFramePage
{
	/// <summary>
	/// Field names passed to FetchUserData with the friend data queries; the array is public and
	/// static, so every instance shares it.
	/// </summary>
	public static string[] friendIgnoreArr = new string[]
	{
		"PVP",		//挑戰紀錄
		"Stage",	//解鎖關卡紀錄
		
		"Item",		//放素材
		"Skills",	//技能資料
		"Gold",		//金幣
		"Gem",		//鑽石
		"Friends",	//好友名單
		"LotteryProbability",	//抽獎機率
		"Title",	//稱號 放太多了！
		
	};
	public SwitchContentPage RightPage;
	public SecondTabSwitcher SwitchFirendList;
	public UIScrollView TheScroll;
	public UIGrid TheGrid;
	public GameObject FriendCardPrefab;

	//sort
	public UILabel SortLabel;

	//cap
	public UILabel FriendCapLabel;
	public ChatRoomPage chatRoom;
	public UILabel FriendTipLabel;

	public ButtonController sortBtn;
	public UIButton RejectAllBtn;
	/// <summary>
	/// Minus one until the first list build. updateFriendList sets it to 0 on that first pass and
	/// to the number of queried IDs afterwards, and SetCardPosition sets it back to 0.
	/// </summary>
	private int newLength = -1;

	/// <summary>
	/// Page size for the friend tabs: tab n holds the friends at indices n*100 up to n*100+99.
	/// </summary>
	private int displayRange		//每次抓幾人
	{get{ return 100; }}

    /// <summary>
    /// Falls back to Level only when no key was set yet, so a key chosen earlier survives; the
    /// label text comes from RefreshSortCap.
    /// </summary>
    private void Start()
    {
        if (string.IsNullOrEmpty(sortingKey))
        {
            sortingKey = "Level";
            RefreshSortCap();
            if (SortLabel != null)
                SortLabel.text = sortCap;
        }
    }
	
	public FriendCard ActiveFriend;
	public List<FriendCard> Cards;
	
	/// <summary>
	/// 0 shows the friend list and 1 shows incoming invitations; OnOpen sets it from the page URL.
	/// </summary>
	private int secondTab; //是否為新加入好友
	
	/// <summary>
	/// Refreshes the count/cap label every frame, so it follows friend list changes without an
	/// explicit call.
	/// </summary>
	private void Update()
	{
		UpdateFriendCap();
	}
	
	/// <summary>
	/// Opens the right-hand page under its "sns/" sub URL with its status panel hidden. It then
	/// picks the tab mode, syncs the sort label and starts the list refresh before the base open
	/// runs.
	/// </summary>
	public override void OnOpen(string[] param)
	{
		if( RightPage!=null )
		{
			UIFrameManager.GoURL( RightPage.URL + "sns/" );
			RightPage.StatusBase.SetActive(false);
		}
		
		//設定Tab
		if( string.Equals( URL, "/managefriendspage/" ) )
			secondTab = 0;
		else
			secondTab = 1;
		
        if (!string.IsNullOrEmpty(sortingKey))
        {
            RefreshSortCap();
            if (SortLabel != null)
                SortLabel.text = sortCap;
        }
        openFriendList();
		
		base.OnOpen(param);
	}
	
	public override void OnClose()
	{
		if( RightPage!=null )
		{
			UIFrameManager.CloseURL( RightPage.URL );
		}
		
		base.OnClose();
	}
	
	/// <summary>
	/// Example: 37 friends with a cap of 50 shows "37/50".
	/// </summary>
	private void UpdateFriendCap()
	{
		if( FriendCapLabel!=null )
			FriendCapLabel.text = ClientData.instance.UserData.friends.Count.ToString() + "/" + ClientData.instance.UserData.friendCap.ToString();
	}
	
	/// <summary>
	/// Tab objects are named "Tab_" plus an index, so "Tab_2" selects tab 2. Clicking the tab that
	/// is already selected returns early and skips the reload.
	/// </summary>
	public void SetFriendList(GameObject tab)
	{		
		string objName = tab.name.Substring("Tab_".Length);
		int tabIndex = int.Parse (objName);
		if (this.SwitchFirendList.GetTabIdx () == tabIndex)
			return;
		
		this.SwitchFirendList.selectTab_Idx(tab);
		
		openFriendList();
	}
	
	public void openFriendList()
	{
		// Restarts the refresh with the connecting overlay shown.
		StopCoroutine( "updateFriendList" );
        StartCoroutine(updateFriendList(true));
    }
	
	
	/// <summary>
	/// Destroys every card's GameObject and empties Cards, creating the list first if it was never
	/// assigned.
	/// </summary>
	public void clearList()
	{
		if(Cards == null)
		{
			Cards = new List<FriendCard>();
		}

		foreach (FriendCard card in Cards)
		{
			Destroy( card.gameObject );
		}
		
		Cards.Clear();
	}

    //取得好友名單
    private IEnumerator updateFriendList(bool needConnectingPage)
    {
        // Builds queryIDList for the current mode, then passes it to OpenByIDList. The flag lets
        // callers that show their own overlay, such as deleteFriend and ReplyFriend, skip this
        // one. A failed invitation query closes the overlay and rebuilds nothing.
        if (needConnectingPage)
            BaseLobbyMode.instance.OpenConnectingPage();
        // Both are reset before either branch, so invitations stays null in friend-list mode;
        // RejectAllBtn and the empty-list tip both test that null.
        queryIDList = new List<string>();
        invitations = null;
        if (secondTab == 0 && SwitchFirendList != null)
        {
            int disableIdx = 0;
            // Counts the tabs that hold friends and passes the count on as the first tab to
            // disable. Example: 250 friends gives 250/100+1 = 3, so tabs 0 to 2 are usable. 200
            // friends also gives 3, and the exact-multiple check lowers it to 2.
            disableIdx = (ClientData.instance.UserData.friends.Count / this.displayRange) + 1;
            if (ClientData.instance.UserData.friends.Count % this.displayRange == 0)
                disableIdx--;
            this.SwitchFirendList.SetDisableStartIdx(disableIdx);

            for (int i = 0; i < ClientData.instance.UserData.friends.Count; i++)
            {
                // Keeps only the slice for the selected tab; tab 1 takes indices 100 to 199.
                if (i >= this.SwitchFirendList.GetTabIdx() * this.displayRange &&
                    i < (this.SwitchFirendList.GetTabIdx() + 1) * this.displayRange)
                {
                    queryIDList.Add(ClientData.instance.UserData.friends[i]);
                }
            }
        }
        else if (secondTab == 1)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            ServerResponseObject SRO = new ServerResponseObject();

            //call api
            var e = ServerUtil.RESTCall("CheckInvitation", param, SRO);
            while (e.MoveNext()) yield return e.Current;

            if (SRO.IsFailed)
            {
                Debug.Log("checkNewFriend Failed");
                if (needConnectingPage)
                    BaseLobbyMode.instance.CloseConnectingPage();
                yield break;
            }
            // Each invitation's owner is added in server order, so queryIDList[i] and
            // invitations[i] describe the same request; OpenByIDList relies on that pairing to
            // attach messages.
            invitations = JsonMapper.ToObject<InvitationObject[]>(SRO.Result);

            for (int i = 0; i < invitations.Length; i++)
            {
                queryIDList.Add(invitations[i].owner);
            }
        }
        RejectAllBtn.gameObject.SetActive(invitations != null);


        // First run: -1 becomes 0; later runs store the ID count.
        if (newLength == -1)			//第一次Frawing
        {
            newLength = 0;
        }
        else
            newLength = queryIDList.Count;

        var re = OpenByIDList();
        while (re.MoveNext()) yield return re.Current;

        // Clears what the right page showed before a card is selected again below.
        RightPage.CloseDisplayObject();

        if (needConnectingPage)
            BaseLobbyMode.instance.CloseConnectingPage();

        //選第一個好友
        if (queryIDList != null && queryIDList.Count > 0)
        {
            // After SortUnit, the grid's first child is the top-sorted card.
            Transform tf = TheGrid.GetChild(0);
            if (tf != null)
            {
                GameObject go = tf.gameObject;
                SelectCard(go);
            }
        }
        else if (RightPage != null)
        {
            RightPage.StatusBase.SetActive(false);
        }
    }
	
	
	InvitationObject[] invitations;
	/// <summary>
	/// Clears old cards, shows the empty tip when there are no IDs, then downloads user data and
	/// avatars for all IDs. It builds a card for each ID that has both; IDs missing either are
	/// skipped, and only cards whose Setup succeeds are tracked in Cards.
	/// </summary>
	private IEnumerator OpenByIDList()
	{
		clearList();

        // The tip text depends on the mode: non-null invitations means the request view.
        FriendTipLabel.gameObject.SetActive(queryIDList.Count == 0);
        if (invitations != null)
            FriendTipLabel.text = Caption.Get("NoFriendRequestTips");
        else
            FriendTipLabel.text = Caption.Get("NoFriendTips");
		
		if (queryIDList.Count == 0)
		{
            if (SortLabel != null)
                SortLabel.text = sortCap;
			yield break;
		}

		#region QueryUserDataList
        //下載玩家資料

        var ie = ClientData.instance.FetchUserData(queryIDList, friendIgnoreArr);
        var sro = new ServerResponseObject();
        var ie2 = ClientData.instance.FetchAvatar(queryIDList,sro);

        while (ie.MoveNext() || ie2.MoveNext())
        {
            yield return ie.Current;
            yield return ie2.Current;
        }
		#endregion

        if (TheScroll != null)
            TheScroll.ResetPosition();

        {
            Dictionary<string, string> DisplayMsgList = new Dictionary<string, string>();
            for (int i = 0; i < queryIDList.Count; i++)
            {
                UserDataObject uo = ClientData.instance.GetUserDataWithUID(queryIDList[i]);
                AvatarObject ao = ClientData.instance.GetAvatarWithUID(queryIDList[i]);
                if (uo == null || ao == null) continue;
                FriendCard fc = FriendGenCard();

                // Only people who are not yet friends get an invitation message, and the index
                // check keeps it paired with invitations[i]. When a UID appears more than once,
                // its first message is kept.
                if (!ClientData.instance.UserData.friends.Contains(queryIDList[i]))
                {
                	if( invitations!=null && i<invitations.Length && 
                	   invitations[i]!=null && !DisplayMsgList.ContainsKey(queryIDList[i]) )	//有這段代表是請求>加好友 理由放上去
                    	DisplayMsgList.Add( queryIDList[i], invitations[i].message );
                }

                // The message is left empty here because SortUnit below overwrites it with the
                // sort caption; the stored invitation messages are applied after sorting.
                bool setupSuccess = fc.Setup(queryIDList[i], ao, true, uo, string.Empty, false);

                if (setupSuccess)
                {
                    Cards.Add(fc);
                }
                else
                {
                    Debug.LogWarning("create fail: UID=" + queryIDList[i]);
                }
            }

            TheGrid.repositionNow = true;
            if (TheScroll != null)
                TheScroll.ResetPosition();
            
            SortUnit();

            //排完了把名字換回來
            for (int i = 0; i < Cards.Count; ++i)
            {
                if (DisplayMsgList.ContainsKey(Cards[i].UID))
                {
                	Cards[i].RefreshMsg(DisplayMsgList[Cards[i].UID]);
                }
            }
        }

        yield break;
    }
	
	/// <summary>
	/// Builds a combined list with invitation owners first, then every friend, and loads their data
	/// and avatars. It creates cards that show the invitation message for non-friends. It does not
	/// toggle the connecting overlay.
	/// </summary>
	private IEnumerator checkNewFriend()
	{
		clearList();
		
		Dictionary<string,object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		
		//call api
		var e = ServerUtil.RESTCall("CheckInvitation", param, SRO);
		while (e.MoveNext()) yield return e.Current;
		
		if(SRO.IsFailed)
		{
			Debug.Log("checkNewFriend Failed");
			yield break;
		}
		
		string result = SRO.Result;
		invitations = JsonMapper.ToObject<InvitationObject[]>(result);
		
		queryIDList = new List<string>();
		int count = invitations.Length;
		
		for(int i = 0;i<count;i++)
			queryIDList.Add( invitations[i].owner );
		
		count = ClientData.instance.UserData.friends.Count;
		for(int i = 0;i<count;i++)
			queryIDList.Add ( ClientData.instance.UserData.friends[i] );

        if (queryIDList.Count == 0)
		{
			yield break;
		}

        var ie = ClientData.instance.FetchUserData(queryIDList, friendIgnoreArr);
        // Steps each download once, then drains them one after the other.
        if (ie.MoveNext()) yield return ie.Current;
        var sro = new ServerResponseObject();
        var ie2 = ClientData.instance.FetchAvatar(queryIDList, sro);
        if (ie2.MoveNext()) yield return ie2.Current;

        while (ie.MoveNext()) yield return ie.Current;
        while (ie2.MoveNext()) yield return ie2.Current;

		if (TheScroll != null)
			TheScroll.ResetPosition();
		
		for( int i=0;i<queryIDList.Count;i++ )
		{
            UserDataObject uo = ClientData.instance.GetUserDataWithUID(queryIDList[i] );
            AvatarObject ao = ClientData.instance.GetAvatarWithUID( queryIDList[i] );
			if (uo == null || ao == null) continue;
			FriendCard fc = FriendGenCard();
			
			string DisplayMsg = string.Empty;
			
			// Invitation owners fill the first invitations.Length slots, so for them index i also
			// addresses their invitation.
			if( !ClientData.instance.UserData.friends.Contains( queryIDList[i] ))
				DisplayMsg = invitations[i].message;
			
			bool createSuccess = fc.Setup( queryIDList[i], ao, false, uo, DisplayMsg, false );
			
			if( createSuccess )
			{
				Cards.Add( fc );
			}
		}
		
		TheGrid.repositionNow = true;
		
		if (TheScroll != null)
			TheScroll.ResetPosition();
		
		SortUnit();
	}
	
	/// <summary>
	/// Instantiates the prefab under TheGrid, resets its local transform and activates it. The
	/// returned FriendCard is not added to Cards here.
	/// </summary>
	public FriendCard FriendGenCard()
	{
		GameObject go = GameObject.Instantiate( FriendCardPrefab ) as GameObject;

        //調整位置
		TheGrid.AddChild( go.transform );
		MiscUtilities.ResetLocalTransformation( go.transform );
	
		go.SetActive(true);
		return go.GetComponent<FriendCard>();
	}
	
	/// <summary>
	/// Records the card position, then asks for confirmation using the friend's shown name. Only
	/// the confirm callback starts the delete, on the CoroutineHub instance rather than on this
	/// page.
	/// </summary>
	public void DeleteFriend( GameObject friend )
	{
        ButtonSFX.ins.Cancel();
		FriendCard fc = friend.GetComponent<FriendCard>();
        SetCardPosition( fc );
        BaseLobbyMode.instance.OpenMsg(Caption.Get("DelFriendshipCaption"), 
               string.Format( Caption.Get("DelFriendship"), fc.FriendNameLabel.text),
                ( GameObject go ) =>
        {
            CoroutineHub.GetInstance().StartCoroutine( deleteFriend(fc.UID) );
        },
            null);	//callback, cancelback

    }
	
	/// <summary>
	/// Whether or not the server call fails, reloads the user's data and then the friend list
	/// without a second overlay, so the cards match the server.
	/// </summary>
	private IEnumerator deleteFriend( string UID )
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		
		Dictionary<string,object> param = new Dictionary<string, object>();
		param.Add ( "target", UID );
		ServerResponseObject SRO = new ServerResponseObject();
		
		//call api
		var e = ServerUtil.RESTCall("DeleteFriend", param, SRO );
		while (e.MoveNext()) yield return e.Current;
		
		if( SRO.IsFailed )
		{
			BaseLobbyMode.instance.OpenMsg("刪除好友","刪除失敗",null);
		}
		else
		{
			string result = SRO.Result;
			Debug.Log (result);
		}
		
		var e3 = BaseLobbyMode.instance.UpdateUserData(false);
		while (e3.MoveNext()) yield return e3.Current;
		var e2 = updateFriendList(false);
		while (e2.MoveNext()) yield return e2.Current;
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	public void Sorting()
	{
        // Returns when the sort button is missing or points to a different sorting page. Otherwise
        // it opens the sorting page with SortUnit as the callback that applies the chosen key.
        if (sortBtn == null || !sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL))	//btn設定分類非與當前同一分類
        {
            return;
        }
        BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, SortUnit);
        sortBtn.OnIconClick();
    }
	
	/// <summary>
	/// Renames each child to a 10-digit index plus its UID, so index 999999968 with UID U123 gives
	/// "0999999968U123". Repositioning the grid then lets a name-ordered layout follow the index.
	/// The first card's leader selector gets ShiningSprite, and the other cards stop shining.
	/// </summary>
	public void SortUnit()
	{
		if (TheScroll != null)
			TheScroll.ResetPosition();
		foreach (Transform t in TheGrid.GetChildList ())
		{
			//refresh sort data
			FriendCard card = t.GetComponent<FriendCard> ();
			int sortIndex = GetSortIndex (card);
			card.gameObject.name = string.Format("{0:0000000000}", sortIndex) + card.UID;
		}

        if (SortLabel != null)
            SortLabel.text = sortCap;

        TheGrid.Reposition();

        if (TheGrid.cullUnseen)
            TheGrid.CullContent();

        //change content object active
        List<Transform> childList = TheGrid.GetChildList();
        for(int i=0;i<childList.Count;i++){
        	FriendCard card = childList[i].GetComponent<FriendCard>();
            if (card == null)
                continue;
            //必須先disable，再讓他enable，才會開啟該好關閉的SGNTextureLoader
            card.gameObject.SetActive(false);

            card.gameObject.SetActive(true);
            
            ShiningSprite ss = card.LeaderUnit.selector.gameObject.GetComponent<ShiningSprite>();
            // Only the top card shines; the component is added the first time it is needed and
            // reused later.
            if (i == 0)
            {
                if (ss == null)
                    ss = card.LeaderUnit.selector.gameObject.AddComponent<ShiningSprite>();
                ss.ShiningStarted = true;
                ss.Shining();
            }
            else
            {
                if (ss != null)
                    ss.StopShining();
            }
        }

        if (TheScroll != null)
            TheScroll.ResetPosition();
    }
	
	/// <summary>
	/// Finds the leader unit of the card's owner: the main unit by the IsMyMainUnit rule, otherwise
	/// by unit ID. It derives a number from sortingKey, writes the sort caption to the card, and
	/// returns a value where smaller sorts first. Returns 999999 when no unit is found.
	/// </summary>
	private int GetSortIndex( FriendCard fc )
	{
		UserDataObject udo = ClientData.instance.GetUserDataWithUID( fc.UID );
		UnitObject uo;
                
        if (UnitDataObject.IsMyMainUnit(fc.LeaderUnit.unitID))
        {
        	uo = udo.units.Find(unitobject => UnitDataObject.IsMyMainUnit(unitobject.id));
        }
        else
        {
        	uo = udo.GetUnitObjByID(fc.LeaderUnit.unitID);
        }

        if (uo == null)
        {
			Debug.LogError("what ???????");
			return 999999;
        }

        int sortIndex = -1;
        if (sortingKey.Equals("ID"))
        {
            // IDs are "U" plus digits; "U12345" gives 12345.
            sortIndex = int.Parse(fc.UID.Substring("U".Length));
        }
        else if (sortingKey.Equals("LastLogin"))
        {
            // Seconds since the friend's last login, measured against the approximate server time.
            TimeSpan timespan = new TimeSpan(ClientData.GetApproxServerTime(false).Ticks - fc.lastLogin.Ticks);
            sortIndex = Convert.ToInt32( timespan.TotalSeconds);
        }
        else
        {
            sortIndex = uo.GetPropertyByStr(sortingKey);
        }

		sortIndex += 1;//改至1為基準
        // The keys listed here are inverted twice, here and on return, so they sort ascending; all
        // other keys are inverted once and sort descending. Example: Level 30 becomes 31 and
        // returns 999999968, ahead of Level 10 at 999999988. A LastLogin of 100 seconds becomes
        // 101 and returns 101, so the most recent login comes first.
        if (sortingKey.Equals("LastLogin") || sortingKey.Equals("UnitElem") || sortingKey.Equals("Seniority"))
            sortIndex = 999999999 - sortIndex;
        // The card caption is the sort label plus the value, shaped per key below.
        string cardName = sortCap + ": ";
		switch (sortingKey)
		{
			// UNIT SORT
			case "ID":
				cardName += fc.UID.Substring("U".Length);
				break;
			case "UnitElem":
				cardName += Caption.Get("Element_" + uo.GetPropertyByStr(sortingKey).ToString());
				break;
			case "UnitClass":
				cardName += Caption.Get("class_" + uo.GetClass().ToString());
				break;
			case "MoveType":
				cardName += Caption.Get("MovingType_" + uo.GetPropertyByStr(sortingKey).ToString());
				break;
			case "Rare":
				UnitDataObject ud = ClientData.GetUnitData(uo.id);
				if (ud != null)
				{
					// One star per rarity point, so rarity 3 gives three stars.
					for (int i = 0; i < ud.rare; i++)
					{
						cardName += "★";
					}
				}
				break;
			case "LastLogin":
				cardName = string.Empty;		//隱西你呦
				break;
			default:
				cardName += uo.GetPropertyByStr(sortingKey).ToString();
				break;
		}

        fc.RefreshMsg(cardName);
        return 999999999 - sortIndex;
    }
	
	public void BuyFriendCap()
	{
        // Shows a confirmation whose confirm action is BaseLobbyMode.buyFriendCap.
        ButtonSFX.ins.Ok();
		BaseLobbyMode.instance.OpenMsg(Caption.Get("buyFriendCap_title"), Caption.Get("buyFriendCap_Disc"),
		                               BaseLobbyMode.instance.buyFriendCap, null);
	}
	
	public void SelectCard( GameObject go)
	{
        // Unhighlights the previous card and shows this one in the right page. It then loads the
        // card's SNS content with the current message text, or an empty string when the card has
        // no message label.
        ButtonSFX.ins.Click();
		if( ActiveFriend != null )
		{
			ActiveFriend.LeaderUnit.SelectCard(false);
		}
		
		RightPage.SetDisplayObject(go);
		
		ActiveFriend = go.GetComponent<FriendCard>();
		ActiveFriend.LeaderUnit.SelectCard(true);
		
		RightPage.SetupSnsContent(ActiveFriend.UID,
		                          ActiveFriend.MsgLabel == null ? string.Empty : ActiveFriend.MsgLabel.text); //更新自己內容
	}
	
	public void ChatWitchThisGuy(GameObject go)
	{
        ButtonSFX.ins.Ok();
        FriendCard fc = go.GetComponent<FriendCard>();
		// Does nothing when the object has no FriendCard or no chat room is set; otherwise it
		// opens a room keyed by the friend's UID and shown name.
		if (fc == null || this.chatRoom == null)
			return;

        this.chatRoom.ChangeRoom(-1, fc.FriendNameLabel.text, fc.UID);
	}
	
	public void Accept( GameObject go )
	{
        // Accept and Reject both record the card's position, then run ReplyFriend with the
        // matching answer.
        ButtonSFX.ins.Ok();
		FriendCard fc = go.GetComponent<FriendCard>();
        if (fc == null)
            return;
        SetCardPosition(fc);
        StartCoroutine( ReplyFriend(fc, true) );
    }
	
	public void Reject( GameObject go )
	{
        ButtonSFX.ins.Ok();
		FriendCard fc = go.GetComponent<FriendCard>();
        if (fc == null) return;
        SetCardPosition( fc );
        StartCoroutine( ReplyFriend(fc, false) );
    }
	
	private IEnumerator ReplyFriend( FriendCard fc, bool isAccept )
	{
		// Sends the reply and reloads the list under the same overlay, then closes the display
		// object and the overlay.
		BaseLobbyMode.instance.OpenConnectingPage();
		
		var e = ans(isAccept, fc.UID);
		while (e.MoveNext()) yield return e.Current;
		var e2 = updateFriendList (false);
		while (e2.MoveNext()) yield return e2.Current;

        RightPage.CloseDisplayObject();
		
        BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	private IEnumerator ans( bool isAccept, string UID )
	{
		// Sends "accept" or "reject" with the target UID. On a failed accept, result "-3" shows
		// the own-list-full message, "-4" the target-list-full message, and any other code the
		// unknown-target message. A successful accept reloads user data so the new friend appears
		// in the friends list.
		Dictionary<string,object> param = new Dictionary<string, object>();
		if(isAccept)
			param.Add("reply","accept" );
		else
			param.Add("reply","reject" );
		param.Add ("target", UID );
		ServerResponseObject SRO = new ServerResponseObject();
		
		//call api
		var e = ServerUtil.RESTCall("ReplyNewFriend", param, SRO);
		if(isAccept)
		{
			while (e.MoveNext()) yield return e.Current;

            if (SRO.IsFailed)
            {
                BaseLobbyMode.instance.CloseConnectingPage();

                if (SRO.Result == "-3")
                    BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("FailFriendMyListFull"), null);
                else if (SRO.Result == "-4")
                    BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("FailFriendTargetListFull"), null);
                else
                    BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("FailFriendUnknownTarget"), null);
            }
            else
			{
				string result = SRO.Result;
				Debug.Log (result);
				
				e = BaseLobbyMode.instance.UpdateUserData(false);
				while (e.MoveNext()) yield return e.Current;
			}
		}
		else
		{
			while (e.MoveNext()) yield return e.Current;

			if(SRO.IsFailed)
				BaseLobbyMode.instance.OpenMsg("Error","?",null);
		}
	}
	
	//一鍵全拒絕
	public void RejectAll()
	{
		// Warns and returns when no invitations are loaded, which includes friend-list mode, where
		// invitations is null.
		if( invitations == null ||invitations.Length == 0 )
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"),Caption.Get("SnsRejectAllEmpty_Msg"),null);
			return;
		}
		
		StopCoroutine("rejectAll");
        StartCoroutine( rejectAll() );
	}
	
	private IEnumerator rejectAll()
	{
		// Closes the overlay before any error message, then reruns the full refresh with its own
		// overlay, so the list is reloaded even after a failure.
		BaseLobbyMode.instance.OpenConnectingPage();
		
		Dictionary<string,object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		
		//call api
		var e = ServerUtil.RESTCall("RejectAllFriend", param, SRO );
		while (e.MoveNext()) yield return e.Current;
		
		BaseLobbyMode.instance.CloseConnectingPage();
		if(SRO.IsFailed)
		{
			BaseLobbyMode.instance.OpenMsg( Caption.Get("Error"),string.Format( Caption.Get("error_WithCode"), SRO.Result ) ,null);
		}

        e = updateFriendList(true);
        while (e.MoveNext()) yield return e.Current;
        yield break;
	}
	
	//時間縮短hoTween 不合 ResetPosition
	private void EnforceResetPosition( bool donotMove,int finalPositionY = -20, bool bottomObj = false)
	{
		// Unless donotMove or bottomObj is set, resets the scroll first. It then tweens the panel
		// position and its clip offset by opposite amounts over 0.5 seconds, so finalPositionY -20
		// moves the panel to y -20 and the clip offset to y 20.
		if( !donotMove && !bottomObj )
			TheScroll.ResetPosition();
		HOTween.To( TheScroll.transform, 0.5f, new TweenParms().Prop("localPosition", new Vector3(0,finalPositionY,0) ).Ease( EaseType.EaseInQuad ) );
		HOTween.To( TheScroll.GetComponent<UIPanel>(), 0.5f, new TweenParms().Prop("clipOffset", new Vector2( 0f,-finalPositionY) ).Ease( EaseType.EaseInQuad ) );
		
		if(!bottomObj)
		{
            
            TheGrid.repositionNow = true;
		}
		else
        {
            TheGrid.Reposition();
		    TheGrid.repositionNow = true;
		}
        
	}
	
	public void SetCardPosition(FriendCard fc)
	{
		// Finds the card's index in queryIDList and remembers the scroll position at that moment;
		// cardPosition stays 0 when the UID is not in the list.
		if(queryIDList!=null)
		{
			newLength = 0;	
			cardPosition = 0;
			for(int i = 0;i<queryIDList.Count;i++)
			{
				if(queryIDList[i].Equals( fc.UID))
				{
					cardPosition = i;
					lastPosition = TheScroll.transform.localPosition;
					break;
				}
			}
		}
	}
	private int cardPosition;
	private Vector3 lastPosition;
	private List<string> queryIDList;
	
	public enum FriendTab
	{
		IsFriend,
		Request,
	}
}
