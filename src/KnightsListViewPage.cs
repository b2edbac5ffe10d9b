/*
 * Lists guilds in a scrolling grid, fetching them page by page from the server, and lets the
 * player search, view recommendations, open a guild's details, apply to join and re-sort the shown
 * cards. OnOpen, Search, scrolling to the end and Recommend each stop the fetch coroutines by name
 * and start one of the two fetch coroutines. Each fetch calls a REST endpoint, fetches leader
 * avatars and user data, then fills pooled KnightsInfoCard objects kept in infoCardList.
 * loadedItems, recommendedItems, itemsEnd and loading carry paging state between fetches.
 * ApplyJoin opens an input box whose callback stores the message and runs Apply, which sends the
 * join request and then clears the stored fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KnightsListViewPage : UIFramePage
{
	/// <summary>
	/// Count of guild-list results taken so far. It is sent as the skip value and is also the point
	/// past which new cards must be created.
	/// </summary>
	private int loadedItems = 0;
	/// <summary>
	/// Skip value for recommended guilds, reset to 0 when a later page comes back empty so the
	/// recommendations start over.
	/// </summary>
	private int recommendedItems = 0;
	/// <summary>
	/// Set when a page returns fewer items than the page limit. After that GetKnightsGuildList
	/// returns at once, so scrolling fetches nothing more.
	/// </summary>
	private bool itemsEnd = false;

	public string knightsInfoURL;
	public KnightsInfoPage knightInfoPage;
	/// <summary>
	/// Pooled cards reused across fetches; cards past the current results are hidden, not
	/// destroyed.
	/// </summary>
	public List<KnightsInfoCard> infoCardList = new List<KnightsInfoCard>();
	public GameObject knightInfoPrefab;
	public GameObject emptyLabelObj;
	public UIGrid itemGrid;
	public UIScrollBar scrollbar;
	public UIScrollView TheScroll;

	public ButtonController sortBtn;
	public UILabel SortLabel;

	/// <summary>
	/// True while GetKnightsGuildList runs, so a scrollbar change cannot start a second page
	/// request on top of it.
	/// </summary>
	private bool loading = false;

	public GuildSearchPage guildSearchPage;
	/// <summary>
	/// Filters of the last list request, reused by OnScrollbarValueChange to ask for the next page
	/// with the same search.
	/// </summary>
	private string searchGuildName;
	private string searchDirection;
	private string searchJoinMethod;

	// Apply params For MessagePage callback
	private bool lockApply = false;
	/// <summary>
	/// Held between ApplyJoin, SendApplyRequest and Apply; an empty ID makes Apply do nothing.
	/// </summary>
	private string applyGuildID = string.Empty;
	private string applyGuildMsg = string.Empty;

	public override void OnOpen(string[] param)
	{
		// Paging restarts from skip 0, so cards are filled again from the front of the pool.
		loadedItems = 0;
		recommendedItems = 0;
		itemsEnd = false;

		UIFramePage knightsTabPage = UIFrameManager.GetPageFromURL("/knightspage/");
		if(knightsTabPage != null)
			((KnightsTabPage)knightsTabPage).ChangeLocation(this,"/knightsfreemain/");
		StopCoroutine("GetKnightsGuildList");
		StopCoroutine("GetRecommendedGuilds");
		// Empty filters mean GetKnightsGuildList sends an empty name and leaves out direction and
		// join method.
		StartCoroutine(GetKnightsGuildList(string.Empty, string.Empty,string.Empty));
		base.OnOpen(param);

	}


	public override void OnClose()
	{
		// Cards are only hidden so the next fetch can reuse them.
		foreach(KnightsInfoCard go in infoCardList)
			go.gameObject.SetActive(false);

		base.OnClose();
	}

	public void OpenGuildSearchPage()
	{
		ButtonSFX.ins.Open();
		guildSearchPage.Setup(string.Empty,string.Empty, Search,null);
	}

	//Search Page callback
	private void Search(GameObject go)
	{
		// A new search restarts paging at skip 0 even if the previous search had reached its end.
		itemsEnd = false;
		loadedItems = 0;
		string searchName = string.Empty;
		string _searchDirection = string.Empty;
		string _searchJoinMethod = string.Empty;

		if(guildSearchPage.nameInput.value != string.Empty)
		{
			searchName = guildSearchPage.nameInput.value;
		}
		// "NoAssign" means nothing was chosen; the filter stays empty so that parameter is not
		// sent.
		if(guildSearchPage.joinValue != "NoAssign")
			_searchJoinMethod = guildSearchPage.joinValue;

		if(guildSearchPage.directionValue != "NoAssign")
			_searchDirection = guildSearchPage.directionValue;

		StopCoroutine("GetKnightsGuildList");
		StopCoroutine("GetRecommendedGuilds");
		StartCoroutine(GetKnightsGuildList(searchName, _searchDirection, _searchJoinMethod));

	}

	public void ApplyJoin(KnightsGuildObject guildObject)
	{
		// A null guild only plays the cancel sound and opens no input box.
		if(guildObject == null)
		{
			ButtonSFX.ins.Cancel();
			return;
		}
		ButtonSFX.ins.Click();
		applyGuildID = guildObject.guildID;
		BaseLobbyMode.instance.OpenInputMsg(Caption.Get("knightsApplyJoin") + Caption.Get("knightApplyTitle", new string[]{guildObject.name}),Caption.Get("knightApplyMsg"), SendApplyRequest, null,Caption.Get("AddFriendPosting"),30,true);
	}

	private void SendApplyRequest(GameObject go)
	{
		if(go == null) return;
		MessagePage msg = go.GetComponent<MessagePage>();
		if(msg == null) return;

		// Without an input box the default posting caption is sent as the message.
		applyGuildMsg = (msg.InputBox != null) ? msg.InputBox.label.text : Caption.Get("AddFriendPosting");

		KnightsInfoPage.IsDetail = false;
		StopCoroutine("Apply");
		StartCoroutine("Apply");

	}

	private IEnumerator Apply()
	{
		// lockApply stays set until the request finishes, so a second Apply started meanwhile
		// exits at once.
		if(lockApply || string.IsNullOrEmpty(applyGuildID)) yield break;

		BaseLobbyMode.instance.OpenConnectingPage();

		lockApply = true;

		Dictionary<string,object> param = new Dictionary<string,object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("guildID", applyGuildID);
		param.Add("msg", applyGuildMsg);

		ServerResponseObject SRO = new ServerResponseObject();

		yield return StartCoroutine(ServerUtil.RESTCall("RequestJoinGuild",param,SRO));

		if(SRO.IsFailed)
		{
			Debug.LogWarning("RequestJoinGuild failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),"Error " + SRO.Result,null);
		}
		else
		{
			// "ok" means the application was sent and "joined" means the player joined at once.
			// Any result longer than five characters starting with "error" is shown through its
			// caption text, so a bare "error" shows nothing.
			if(SRO.Result == "ok")
				BaseLobbyMode.instance.OpenMsg(string.Empty,Caption.Get("ApplySendSuccess"),null);
			else if(SRO.Result == "joined")
			{
				KnightsTabPage.serverCoolDownTime = 0f;
				BaseLobbyMode.instance.OpenMsg(string.Empty,Caption.Get("ApplySendSuccessAndJoined"),null);
				// After joining, this page and the tab page are closed, then the tab page is
				// opened again.
				UIFrameManager.CloseURL(base.URL);
				UIFrameManager.CloseURL("/knightspage/");
				UIFrameManager.GoURL("/knightspage/");
			}
			else if(SRO.Result.Length > 5 && SRO.Result.Substring(0,5) == "error")
				BaseLobbyMode.instance.OpenMsg(string.Empty,Caption.Get(SRO.Result),null);
		}

		BaseLobbyMode.instance.CloseConnectingPage();

		// Runs after success or failure, so the next application starts from clean fields.
		this.applyGuildID = string.Empty;
		this.applyGuildMsg = string.Empty;
		lockApply = false;

	}

	public void WatchDetail(KnightsGuildObject guildObject)
	{
		ButtonSFX.ins.Click();
		knightInfoPage.SetKnightsGuild(guildObject,true);
		UIFrameManager.CloseURL(base.URL);
		UIFrameManager.GoURL(knightsInfoURL);
	}

	public void OnScrollbarValueChange()
	{
		// A value of 1 or more means the view is scrolled to its end; the next page is then loaded
		// with the stored filters.
		if(scrollbar.value >= 1 && !itemsEnd && !loading)
		{
			StopCoroutine("GetKnightsGuildList");
			StopCoroutine("GetRecommendedGuilds");
			StartCoroutine(GetKnightsGuildList(searchGuildName, searchDirection, searchJoinMethod));
		}
	}

	public void Recommend()
	{

		ButtonSFX.ins.Click();
		StopCoroutine("GetKnightsGuildList");
		StopCoroutine("GetRecommendedGuilds");
		StartCoroutine(this.GetRecommendedGuilds());
	}

	private IEnumerator GetRecommendedGuilds()
	{

		BaseLobbyMode.instance.OpenConnectingPage();

		Dictionary<string,object> param = new Dictionary<string,object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("limit", ClientData.GetGuildSetting().ItemLimitPerPage);
		param.Add("skip", recommendedItems);

		ServerResponseObject SRO = new ServerResponseObject();

		yield return StartCoroutine(ServerUtil.RESTCall("GetRecommendedGuilds",param,SRO));

		if(SRO.IsFailed)
		{
			Debug.LogWarning("GetGuildList failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),"Error " + SRO.Result,null);
		}
		else
		{
			List<KnightsGuildObject> newResult = LitJson.JsonMapper.ToObject<List<KnightsGuildObject>>(SRO.Result);
			// An empty page after earlier pages wraps around: the skip is reset and the first page
			// is requested again.
			if(newResult.Count == 0 && recommendedItems > 0)
			{
				recommendedItems = 0;
				StartCoroutine(GetRecommendedGuilds());
				yield break;
			}

			// With a limit of 20, a page of 13 results sets itemsEnd.
			if(newResult.Count < ClientData.GetGuildSetting().ItemLimitPerPage)
				itemsEnd = true;

			emptyLabelObj.SetActive(newResult.Count < 1);

			List<string> presidentIDList = new List<string>();
			List<KnightsGuildObject> guildObjectList = new List<KnightsGuildObject>();
			// Recommended pages always fill cards from index 0, so loaded counts from 1 for this
			// page alone and a card is created only when loaded exceeds the pool size.
			int loaded = 0;
			foreach(KnightsGuildObject item in newResult)
			{
				recommendedItems ++;
				loaded ++;
				GameObject newObj = null;
				if(loaded > infoCardList.Count)
				{
					newObj = Instantiate(knightInfoPrefab) as GameObject;
					newObj.transform.parent = itemGrid.transform;
					newObj.transform.localScale = Vector3.one;
					newObj.name = newObj.name + loaded.ToString();
					infoCardList.Add(newObj.GetComponent<KnightsInfoCard>());
				}

				presidentIDList.Add(item.leaderID);
				guildObjectList.Add(item);
			}

			SRO = new ServerResponseObject();

			yield return StartCoroutine(ClientData.instance.FetchAvatar(presidentIDList, SRO));
			yield return StartCoroutine(ClientData.instance.FetchUserData(presidentIDList,ManageFriendsPage.friendIgnoreArr));

			// Cards are filled only if the avatar fetch succeeded; either way, cards past this
			// page's results are hidden.
			if(!SRO.IsFailed)
			{
				for(int i = 0 ; i < guildObjectList.Count ; i ++)
				{
					infoCardList[i].gameObject.SetActive(true);
					infoCardList[i].SetKnightsInfo(guildObjectList[i],false);
				}
			}

			for(int i = guildObjectList.Count ; i < infoCardList.Count ; i ++)
			{
				infoCardList[i].gameObject.SetActive(false);
			}

			itemGrid.repositionNow = true;
			itemGrid.Reposition();
			scrollbar.value = 0;

		}

		BaseLobbyMode.instance.CloseConnectingPage();

	}

	private IEnumerator GetKnightsGuildList(string _guildName, string _direction,string _joinMethod)
	{

		this.searchGuildName = _guildName;
		this.searchDirection = _direction;
		this.searchJoinMethod = _joinMethod;

		loading = true;

		if(itemsEnd)
		{
			loading = false;
			yield break;
		}

		BaseLobbyMode.instance.OpenConnectingPage();

		// First card index for this page, taken before loadedItems is advanced.
		int begin = loadedItems;

		Dictionary<string,object> param = new Dictionary<string,object>();
		param.Add("guildID", string.Empty);
		param.Add("guildName", searchGuildName);
		param.Add("limit", ClientData.GetGuildSetting().ItemLimitPerPage);
		param.Add("skip", loadedItems);
		// An empty filter is left out of the request.
		if(searchDirection != string.Empty)
			param.Add("direction",searchDirection);
		if(searchJoinMethod != string.Empty)
			param.Add("joinMethod",searchJoinMethod);

		ServerResponseObject SRO = new ServerResponseObject();

		yield return StartCoroutine(ServerUtil.RESTCall("GetGuildList",param,SRO));

		if(SRO.IsFailed)
		{
			Debug.LogWarning("GetGuildList failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),"Error " + SRO.Result,null);
		}
		else
		{
			List<string> presidentIDList = new List<string>();
			List<KnightsGuildObject> guildObjectList = new List<KnightsGuildObject>();

			List<KnightsGuildObject> newResult = LitJson.JsonMapper.ToObject<List<KnightsGuildObject>>(SRO.Result);
			if(newResult.Count < ClientData.GetGuildSetting().ItemLimitPerPage)
				itemsEnd = true;

			emptyLabelObj.SetActive(newResult.Count < 1);

			foreach(KnightsGuildObject item in newResult)
			{
				loadedItems ++;
				GameObject newObj = null;
				// With 20 pooled cards and loadedItems at 20, five results raise it to 25 and
				// create cards 21 to 25. They are filled at indexes 20 to 24, and any card from
				// index 25 on is hidden.
				if(loadedItems > infoCardList.Count)
				{
					newObj = Instantiate(knightInfoPrefab) as GameObject;
					newObj.transform.parent = itemGrid.transform;
					newObj.transform.localScale = Vector3.one;
					newObj.name = newObj.name + loadedItems.ToString();
					infoCardList.Add(newObj.GetComponent<KnightsInfoCard>());
				}

				presidentIDList.Add(item.leaderID);
				guildObjectList.Add(item);
			}

			SRO = new ServerResponseObject();

			IEnumerator avatarRoutine = ClientData.instance.FetchAvatar(presidentIDList, SRO);
			IEnumerator userDataRoutine = ClientData.instance.FetchUserData(presidentIDList,ManageFriendsPage.friendIgnoreArr);
			// Both fetch routines are stepped by hand here and each step's Current value is
			// yielded, until MoveNext returns false.
			while(avatarRoutine.MoveNext() || userDataRoutine.MoveNext())
			{
				yield return avatarRoutine.Current;
				yield return userDataRoutine.Current;
			}

			if(!SRO.IsFailed)
			{
				for(int i = 0 ; i < guildObjectList.Count ; i ++)
				{
					infoCardList[begin + i].gameObject.SetActive(true);
					infoCardList[begin + i].SetKnightsInfo(guildObjectList[i],false);
				}
			}

			for(int i = begin + guildObjectList.Count ; i < infoCardList.Count ; i ++)
			{
				infoCardList[i].gameObject.SetActive(false);
			}

			itemGrid.repositionNow = true;
			itemGrid.Reposition();
			// The scrollbar is moved back to 0 once the grid is repositioned.
			scrollbar.value = 0;

		}

		BaseLobbyMode.instance.CloseConnectingPage();

		loading = false;
	}

	public void Sorting()
	{
		// Opens the sorting page only when the sort button leads to it; SortGuild runs as its
		// callback.
		if(sortBtn == null || !sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL))
			return;
		ButtonSFX.ins.Open();
		BaseLobbyMode.instance.OpenSortingPage(this,sortingKey,new SendBack(SortGuild));

		sortBtn.OnIconClick();

	}

	public void SortGuild()
	{
		if(TheScroll != null)
			TheScroll.ResetPosition();

		// Each card is renamed with a sort prefix plus the guild ID, so cards with equal prefixes
		// still get different names.
		foreach(Transform child in itemGrid.GetChildList())
		{
			KnightsInfoCard kc = child.GetComponent<KnightsInfoCard>();
			kc.gameObject.name = GetSortName(kc) + kc.guildObject.guildID;
		}

		if(SortLabel != null)
			SortLabel.text = sortCap;

		itemGrid.Reposition();

		// After repositioning, cards outside the visible area are culled when the grid is set to
		// do so.
		if(itemGrid.cullUnseen)
			itemGrid.CullContent();

		if(TheScroll != null)
			TheScroll.ResetPosition();

	}

	private string GetSortName(KnightsInfoCard kc)
	{
		int name = -1;

		if(sortingKey.Equals("GuildMember"))
		{
			// Subtracting from 999999 and padding to six digits makes larger values give smaller
			// names. For example, 25 members gives "999974" and 3 members gives "999996", so
			// ordering the names as text puts bigger guilds first.
			name = 999999 - kc.guildObject.memberAmount;
			return string.Format("{0:000000}",name);
		}
		else if(sortingKey.Equals("GuildRanking"))
		{
			name = 999999 - kc.guildObject.rank;
			return string.Format("{0:000000}",name);
		}
		else if(sortingKey.Equals("GuildLevel"))
		{
			name = 999999 - kc.guildObject.level;
			return string.Format("{0:000000}",name);
		}
		else if(sortingKey.Equals("GuildCreateTime"))
		{
			// Creation time uses the raw tick count as the name prefix.
			return kc.guildObject.createdAt.Ticks.ToString();
		}
		else
		{
			return kc.guildObject.name;
		}
	}

	void OnEnable()
	{
		// Each time the page is enabled, the sort key goes back to creation time and the label
		// shows its caption.
		sortingKey = "GuildCreateTime";
		RefreshSortCap();

		if(SortLabel != null)
			SortLabel.text = sortCap;
	}

	// Use this for initialization
	void Start ()
	{

	}

	// Update is called once per frame
	void Update ()
	{

	}
}
