/*
 * Shows one guild's member roster as a paged, scroll-loaded grid of pooled member cards, and lets
 * a permitted user act on a selected card. Open resets paging and starts GetMemberList, which asks
 * the server for one page of member IDs, fetches their avatars and user data, and fills cards from
 * the current offset; scrolling to the bottom requests the next page. SelectCard stores the chosen
 * card in activeMember, which OpenManageBox and the kick and job-change coroutines then act on.
 * The same cards also drive editing the user's own intro and sending a friend request. Each server
 * step shows the connecting page around a ServerUtil.RESTCall.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KnightsMemberListPage : MonoBehaviour
{
    /// <summary>
    /// Guild being listed; SetGuildJob passes it back to Open to reload the roster after a job
    /// change.
    /// </summary>
    private KnightsGuildObject guildObject;
    public delegate void OnChangePresident();
    /// <summary>
    /// Raised after a successful change to "president"; when set, the roster is not reloaded here.
    /// </summary>
    public OnChangePresident onChangePresident;
	
	// Members Grid
	public UIGrid itemGrid;
	public GameObject memberCardPrefab;
	/// <summary>
	/// Number of member IDs received so far, used as the "skip" offset for the next page and as the
	/// pool index of that page's first card.
	/// </summary>
	private int loadedItems;
	/// <summary>
	/// Card pool that only grows: a card is instantiated only when loadedItems passes its size, so
	/// reopening reuses and re-fills existing cards.
	/// </summary>
	private List<KnightsMemberCard> memberCardList = new List<KnightsMemberCard>();
	/// <summary>
	/// True while GetMemberList runs, so OnScrollbarValueChange will not start an overlapping page
	/// request.
	/// </summary>
	private bool isLoading;
	/// <summary>
	/// Set when a page returns fewer IDs than the page limit; stops further page requests until
	/// Open resets it.
	/// </summary>
	private bool itemsEnd;
	
	//scrollbar
	public UIScrollBar scrollbar;
	
	//Button
	private bool isManage;
	/// <summary>
	/// Card last chosen in SelectCard; KickFromGuild and SetGuildJob read its UID, so it must be
	/// set before the manage box buttons are used.
	/// </summary>
	private KnightsMemberCard activeMember;
	public GameObject manageButton;

    public MessagePage manageMsg;

	//Right Page
	private SwitchContentPage RightPage;
	
	//Member Ignore
    public static string[] memberIgnoreArr = {
		"PVP", "Stage", "Item", "Skills", "Gold", "Gem", "Friends", "LotteryProbability", "Title"
    };

    /// <summary>
    /// Resets paging and the scrollbar, works out whether the user may manage members, then loads
    /// the first page.
    /// </summary>
    public void Open(KnightsGuildObject _guildObject)
    {
		scrollbar.value = 0;
		RightPage = null;
		isManage = false;
        guildObject = _guildObject;
        loadedItems = 0;
        itemsEnd = false;
		manageButton.SetActive(false);
		
		// isManage becomes true if the permission entry for the user's own guild job holds at
		// least one of the three member-management actions.
		KnightsGuildSetting setting = ClientData.GetGuildSetting();
		foreach(KnightsGuildPermission per in setting.Permission){
			if(per.Job == ClientData.instance.UserData.guildJob){
				if(per.Actions.Contains("KickFromGuild") || per.Actions.Contains("SetPresident") || per.Actions.Contains("SetVicePresident")){
					isManage = true;
				}
			}
		}
		
        // The list is loaded fresh from offset zero because loadedItems and itemsEnd were just
        // reset.
        StopCoroutine("GetMemberList");
        StartCoroutine(GetMemberList());
    }

    /// <summary>
    /// Cards are only hidden, not destroyed, so the next Open can refill the same pool.
    /// </summary>
    void OnDisable()
    {
        if (memberCardList != null)
            foreach (KnightsMemberCard kmc in memberCardList)
                kmc.gameObject.SetActive(false);
		manageButton.SetActive(false);
		if(RightPage != null)
			UIFrameManager.CloseURL(RightPage.URL);
    }
	
	/// <summary>
	/// Enables or disables a button by its collider and UIButton, and tints its direct child
	/// widgets white or grey; labels are skipped so their text colour is kept.
	/// </summary>
	private void ButtonSwitch(GameObject target, bool turnOn)
	{
        target.collider.enabled = turnOn;
        UIButton btn = target.GetComponent<UIButton>();
        if (btn != null)
	    {
	        btn.enabled = turnOn;
		}
		
		List<UIWidget> widgetlist = new List<UIWidget>();
		for (int i=0; i<target.transform.childCount; i++)
		{
            UIWidget widget = target.transform.GetChild(i).GetComponent<UIWidget>();
            if (widget != null)
            {
				widgetlist.Add(widget);
			}
		}

        for(int i = 0;i<widgetlist.Count;i++)
        {
            if (widgetlist[i].GetComponent<UILabel>() == null)
                widgetlist[i].color = turnOn ? Color.white : Color.grey;
        }
	}
    /// <summary>
    /// Fills the three-button manage box for activeMember: OK sets president, No kicks, and Yes
    /// demotes to member or promotes to vice-president depending on the target's current job.
    /// </summary>
    public void OpenManageBox()
    {
        ButtonSFX.ins.Open();
		if(manageMsg != null)
		{
            // Only a target whose job is exactly "member" gets the vice-president option; any
            // other job gets the demote-to-member option.
            bool isMemberJob = activeMember.userDataObj.guildJob == "member";
            if (isMemberJob)
                manageMsg.Setup(Caption.Get("guildManage"), string.Empty, OnSetPresident, OnSetVicePresident,OnKickFromGuild);
            else
                manageMsg.Setup(Caption.Get("guildManage"), string.Empty, OnSetPresident, OnSetMember, OnKickFromGuild);
            UILabel label;
            // Relabels the Yes button's text to match the callback wired to it just above.
            for(int i = 0;i<manageMsg.YesButton.transform.childCount;i++)
            {
                label = manageMsg.YesButton.transform.GetChild(i).GetComponent<UILabel>();
                if (label != null)
                    label.text = Caption.Get(isMemberJob ? "SetVice-President" :"SetMember");
            }
			// Each button stays clickable only if the user's job grants the action that button
			// triggers.
			KnightsGuildSetting setting = ClientData.GetGuildSetting();
			foreach(KnightsGuildPermission per in setting.Permission){
				if(per.Job == ClientData.instance.UserData.guildJob){
					ButtonSwitch(manageMsg.OKButton.gameObject, per.Actions.Contains("SetPresident"));
                    ButtonSwitch(manageMsg.YesButton.gameObject, isMemberJob ? per.Actions.Contains("SetVicePresident") : per.Actions.Contains("SetMember"));
					ButtonSwitch(manageMsg.NoButton.gameObject, per.Actions.Contains("KickFromGuild"));
				}
			}
		}
	}
	
	private void OnKickFromGuild(GameObject go){
		StartCoroutine(KickFromGuild());
	}
	
	/// <summary>
	/// Asks the server to remove activeMember from the user's guild and, on success, drops the card
	/// from view.
	/// </summary>
	private IEnumerator KickFromGuild(){
		
		// open connect page
		BaseLobbyMode.instance.OpenConnectingPage();
		
		// set params
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("guildID", ClientData.instance.UserData.KnightsGuild.guildID);
		param.Add("targetUID", activeMember.UID);
		
		ServerResponseObject SRO = new ServerResponseObject();
		
        // fetch data
		IEnumerator e = ServerUtil.RESTCall("KickFromGuild", param, SRO);
		while (e.MoveNext())
			yield return e.Current;
				
		// 實作失敗
		if (SRO.IsFailed)
		{
			Debug.LogWarning("KickFromGuild failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result, null);
		}

		else if (SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
		{
			// A reply longer than five characters that starts with "error" is a server-side
			// refusal; the whole string is also used as the caption key for the message.
			Debug.LogWarning(SRO.Result);
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), null);
			UIFrameManager.HandleError(SRO.Result);
		}

        // 實作成功
        else
        {
			// The card is only hidden; loadedItems is not decreased, so later page offsets still
			// count the removed member.
			activeMember.gameObject.SetActive(false);
			
		    //Close RightPage
		    if(RightPage != null)
			    UIFrameManager.CloseURL(RightPage.URL);
					
			//Manage Button
			manageButton.SetActive(false);
			
			// 整理排列
			itemGrid.repositionNow = true;
			// Repositioning closes the gap left by the hidden card, and the scrollbar returns to
			// the top.
			itemGrid.Reposition();
			scrollbar.value = 0;

        }

        BaseLobbyMode.instance.CloseConnectingPage();

	
	}

    private void OnSetMember(GameObject go)
    {

        StartCoroutine(SetGuildJob("member"));


    }
    private void OnSetVicePresident(GameObject go)
    {

        StartCoroutine(SetGuildJob("vice-president"));

    }
    /// <summary>
    /// Sends the new job for activeMember, then refreshes that member's data and the user's own
    /// data before reloading the roster or handing off to onChangePresident.
    /// </summary>
    private IEnumerator SetGuildJob(string job)
    {

        // open connect page
        BaseLobbyMode.instance.OpenConnectingPage();

        // set params
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("guildID", ClientData.instance.UserData.KnightsGuild.guildID);
        param.Add("targetUID", activeMember.UID);
        param.Add("job", job);

        ServerResponseObject SRO = new ServerResponseObject();

        // fetch data
        IEnumerator e = ServerUtil.RESTCall("SetGuildJob", param, SRO);
        while (e.MoveNext())
            yield return e.Current;

        // 實作失敗
        if (SRO.IsFailed)
        {
            Debug.LogWarning("SetGuildJob failed!!!");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result, null);
            BaseLobbyMode.instance.CloseConnectingPage();
        }

        else if (SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
        {
            Debug.LogWarning(SRO.Result);
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), null);
            UIFrameManager.HandleError(SRO.Result);
            BaseLobbyMode.instance.CloseConnectingPage();
        }

        // 實作成功
        else
        {
            // Only a change to "president" can take the onChangePresident exit below.
            bool isChangePresident = job == "president";
            
            // 更新單張名片資訊
            List<string> idList = new List<string>();
            idList.Add(activeMember.UID);
             SRO = new ServerResponseObject();
            // Re-fetches just the changed member so the open detail page shows the new job.
            e = ClientData.instance.FetchUserData(idList, memberIgnoreArr);
            while (e.MoveNext())
                yield return e.Current;

            // The detail page is refreshed with the card's current message text, or an empty
            // string when the card has no message label.
            if (RightPage != null)
                RightPage.SetupKnightsGuildContent(activeMember.UID, activeMember.msgLabel == null ? string.Empty:activeMember.msgLabel.text);

            // 更新會長圖
            e = BaseLobbyMode.instance.OnlyUpdateUserData();
            while (e.MoveNext())
                yield return e.Current;

            // With a handler set, the coroutine ends here and the roster is not reloaded by this
            // page.
            if (isChangePresident && onChangePresident != null)
            {
                onChangePresident();

                yield break;
            }

            // 重取公會人員名冊
            Open(this.guildObject);
        }
    }

    private void OnSetPresident(GameObject go)
    {
        StartCoroutine(SetGuildJob("president"));

    }

    /// <summary>
    /// Puts the given input field into edit mode.
    /// </summary>
    public void EditMsgLabel(UIInput msgLabelInput)
    {
        ButtonSFX.ins.Click();
        msgLabelInput.isSelected = true;

    }
    /// <summary>
    /// Ends editing and sends the typed intro to the server.
    /// </summary>
    public void SubmitMsgLabel(KnightsMemberCard memberCard)
    {
        memberCard.msgLabelInput.isSelected = false;
		StopCoroutine("SetGuildSelfIntro");
        StartCoroutine(SetGuildSelfIntro(memberCard));
    }

	/// <summary>
	/// Saves the user's own guild intro; only a successful reply updates the card and the cached
	/// selfIntro.
	/// </summary>
	private IEnumerator SetGuildSelfIntro(KnightsMemberCard memberCard)
	{
		
		// open connect page
		BaseLobbyMode.instance.OpenConnectingPage();
		
		// set params
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("msg", memberCard.msgLabelInput.value);
		
		ServerResponseObject SRO = new ServerResponseObject();
		
        // fetch data
		IEnumerator e = ServerUtil.RESTCall("SetGuildSelfIntro", param, SRO);
		while (e.MoveNext())
			yield return e.Current;
				
		// 實作失敗
		if (SRO.IsFailed)
		{
			Debug.LogWarning("SetGuildSelfIntro failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result, null);
		}

		else if (SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
		{
			Debug.LogWarning(SRO.Result);
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), null);
			UIFrameManager.HandleError(SRO.Result);
		}

        // 實作成功
        else
        {
			// The sent text becomes the card's stored message, so later displays show it.
			memberCard.SetOriginMsg(memberCard.msgLabelInput.value);
			memberCard.DisplayOriginMsg();
			ClientData.instance.UserData.selfIntro = memberCard.msgLabelInput.value;
        }

        BaseLobbyMode.instance.CloseConnectingPage();

	
	}
	
    /// <summary>
    /// Hooked to the scrollbar: reaching the bottom (value 1) loads the next page unless the list
    /// has ended or a load is running.
    /// </summary>
    public void OnScrollbarValueChange()
    {
        if (scrollbar.value >= 1 && !itemsEnd && !isLoading)
        {
            StopCoroutine("GetMemberList");
            StartCoroutine(GetMemberList());
        }
    }

    /// <summary>
    /// Loads one page, for example with a limit of 20: a first reply of 20 IDs fills cards 0 to 19
    /// and sets loadedItems to 20; a second reply of 7 sets itemsEnd, fills cards 20 to 26 and
    /// leaves loadedItems at 27.
    /// </summary>
    private IEnumerator GetMemberList()
    {
		isLoading = true;
		if(itemsEnd)
		{
			isLoading = false;
			yield break;
		}
		// The page's starting offset is kept because loadedItems is advanced while the reply is
		// read.
		int begin = loadedItems;

        // open connect page
        BaseLobbyMode.instance.OpenConnectingPage();

        // set params
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("guildName", guildObject.name);
		param.Add("guildID", guildObject.guildID);
		// The page size comes from the guild setting and is compared with the reply length below.
		param.Add("limit", ClientData.GetGuildSetting().ItemLimitPerMemberPage);
        param.Add("skip", loadedItems);
		

        ServerResponseObject SRO = new ServerResponseObject();

        // fetch data
        IEnumerator e = ServerUtil.RESTCall("ListGuildMembers", param, SRO);
        while (e.MoveNext())
            yield return e.Current;

        // 實作失敗
        if (SRO.IsFailed)
        {
            Debug.LogWarning("ListGuildMembers failed!!!");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result, null);
        }

        // 實作成功
        else
        {
			//Getting Result from Server
            List<string> newResult = JsonMapper.ToObject<List<string>>(SRO.Result);
			// A full page never sets the end flag, so when the total is an exact multiple of the
			// limit, one more request returns an empty page and sets it.
			if(newResult.Count < ClientData.GetGuildSetting().ItemLimitPerMemberPage)
				itemsEnd = true;
			List<string> idList = new List<string>();
			foreach(string item in newResult)
			{
				loadedItems++;
				// A new card is made only when the pool has fewer cards than IDs loaded so far.
				if(loadedItems > memberCardList.Count)
				{
					GameObject go = Instantiate(memberCardPrefab) as GameObject;
					go.transform.parent = itemGrid.transform;
					go.transform.localScale = Vector3.one;
					// The suffix is the running count padded to three digits, for example 7 gives
					// "007".
					go.name = go.name + loadedItems.ToString("D3");
					memberCardList.Add(go.GetComponent<KnightsMemberCard>());
				}
				idList.Add(item);
			}
			
			//Getting Avatar
			SRO = new ServerResponseObject();
			e = ClientData.instance.FetchAvatar(idList, SRO);
			while (e.MoveNext())
				yield return e.Current;
				
		    // If the avatar fetch fails, no card is filled for this page, yet loadedItems has
		    // already moved past it.
		    if (!SRO.IsFailed)
		    {
				//Getting UserData
				SRO = new ServerResponseObject();
				e = ClientData.instance.FetchUserData(idList, memberIgnoreArr);
				while (e.MoveNext())
					yield return e.Current;
				
				for(int i=0;i<idList.Count; i++)
				{
					// Card i + begin matches the i-th ID of this page, so earlier pages keep their
					// cards.
					memberCardList[i + begin].gameObject.SetActive(true);
					memberCardList[i + begin].Setup(idList[i], ClientData.instance.GetAvatarWithUID(idList[i]), ClientData.instance.GetUserDataWithUID(idList[i]));
				}
				if(RightPage != null)
				{
					// An open detail page is reloaded and its portraits updated from the guild
					// icon and leader.
					UIFrameManager.GoURL(RightPage.URL + "knights/");
					RightPage.SetupPortraits(guildObject.iconID, guildObject.leaderID);
				}
			}
			
            itemGrid.repositionNow = true;
            itemGrid.Reposition();
        }
		
		//ListGuildMembers End
        BaseLobbyMode.instance.CloseConnectingPage();
		isLoading = false;
	}
	
    /// <summary>
    /// Only users with manage rights can select a card; selecting one's own card records it but
    /// does not open the manage box.
    /// </summary>
    public void SelectCard(GameObject go)
    {
		if(isManage == false)
			return;
		if(go == null)
			return;
        ButtonSFX.ins.Click();
		activeMember = go.GetComponent<KnightsMemberCard>();
		if(activeMember == null)
			return;
		
		if(isManage && activeMember.UID != ClientData.instance.UserData.UID)
		{
			OpenManageBox();
        }
	}

    /// <summary>
    /// Starts a friend request to a card's member; one's own card does nothing, and an existing
    /// friend gets a message instead.
    /// </summary>
    public void MakeFriend(GameObject go){
        KnightsMemberCard memberCard = go.GetComponent<KnightsMemberCard>();
        if (memberCard == null || memberCard.UID.Equals(ClientData.instance.UserData.UID))
            return;
		
        ButtonSFX.ins.Click();
		if(ClientData.instance.UserData.friends.Contains(memberCard.UID)) {
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), string.Format(Caption.Get("WithFriendship"), memberCard.nameLabel.text), null);
			return;
		}
		
		// The target is kept in a field because the input dialog's callback only receives the
		// dialog object.
		friendsUID = memberCard.UID;
		
        BaseLobbyMode.instance.OpenInputMsg(string.Format(Caption.Get("AddFriendTip"), memberCard.nameLabel.text, memberCard.Lv), Caption.Get("AddFriendTitle"), SendFriendRequest,null, Caption.Get("AddFriendPosting"),30, true);
    }

    private string friendsUID = string.Empty;
    /// <summary>
    /// Reads the typed message from the dialog, or uses the default posting caption when the dialog
    /// has no input box.
    /// </summary>
    public void SendFriendRequest(GameObject go)
    {
        MessagePage page = go.GetComponent<MessagePage>();
        if (page == null)
        {
            Debug.LogWarning("Wrong type. MessagePage is missing");
            return;
        }
        string msg = page.InputBox != null ? page.InputBox.label.text : Caption.Get("AddFriendPosting");

        StopCoroutine("adding");
        StartCoroutine(adding(msg));
    }
	
    /// <summary>
    /// Sends the invite for friendsUID and shows the result; nothing is sent when no target is
    /// stored.
    /// </summary>
    IEnumerator adding(string giveMsg ="")//寄出申請交友信
    {
        if (string.IsNullOrEmpty(friendsUID))
            yield break;

        BaseLobbyMode.instance.OpenConnectingPage();

        // set params
        Dictionary<string, object> param = new Dictionary<string, object>();
        // The sender is identified by the cached seqID, not by the UID used in the guild calls.
        param.Add("owner", ClientData.instance.LocalDataCache.seqID);
        param.Add("target", friendsUID); 
        param.Add("message", giveMsg);
        
        ServerResponseObject SRO = new ServerResponseObject();
		
        // fetch data
        IEnumerator e = ServerUtil.RESTCall("Invite", param, SRO);
        while (e.MoveNext())
            yield return e.Current;

        BaseLobbyMode.instance.CloseConnectingPage();

        // handle error and return
        if (SRO.IsFailed)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Net_Error"), Caption.Get("Cant_Send_Msg"), null);
            yield break;
        }
		else
		{
			string result = SRO.Result;
	        // A reply of "2" shows the CanNotBefriendSelf caption, "1" shows BefriendWaitForReply,
	        // and any other reply is logged and treated as sent.
	        if (result == "2")
	            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("CanNotBefriendSelf"), null);
	        else if (result == "1")
	            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("BefriendWaitForReply"), null);
            else
            {
                Debug.Log(result);
	            BaseLobbyMode.instance.OpenMsg(Caption.Get("Success"), Caption.Get("FriendRequestSent"), null);
            }
		}
		
		// The target is cleared only after a reply that did not fail; on a failed call it stays
		// set.
		friendsUID = string.Empty;
    }
	
    // Use this for initialization
    void Start() 
	{
}
	
    // Update is called once per frame
    void Update() 
	{
    }
}
