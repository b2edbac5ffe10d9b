using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

/// <summary>
/// Paged list of guild invitations. loadedItems counts the guild cards filled so far. itemsEnd
/// stops further page requests once a short page has arrived.
/// </summary>
public class KnightsInviteViewPage : UIFramePage
{
	private List<KnightsInfoCard> infoCardList = new List<KnightsInfoCard>();

	private int loadedItems;

	private bool itemsEnd;

	public string knightsInfoURL;

	public KnightsInfoPage knightInfoPage;

	public GameObject knightInvitePrefab;

	public UIScrollView TheScroll;

	public UIGrid itemGrid;

	public UIScrollBar scrollbar;

	public GameObject emptyLabelObj;

	public ButtonController sortBtn;

	public UILabel SortLabel;

	public GuildSearchPage guildSearchPage;

	public override void OnOpen(string[] param)
	{
		loadedItems = 0;
		itemsEnd = false;
		// Stopping by name only stops coroutines started by name, so this does not stop the
		// StartCoroutine(IEnumerator) calls made here.
		StopCoroutine("GetInviteKnightsGuild");
		StartCoroutine(GetInviteKnightsGuild());
		base.OnOpen(param);
	}

	public override void OnClose()
	{
		foreach (KnightsInfoCard infoCard in infoCardList)
		{
			infoCard.gameObject.SetActive(false);
		}
		base.OnClose();
	}

	public void OpenGuildSearchPage()
	{
		ButtonSFX.ins.Open();
		guildSearchPage.Setup(string.Empty, string.Empty, Search, null);
	}

	private void Search(GameObject go)
	{
		itemsEnd = false;
		loadedItems = 0;
		StopCoroutine("GetInviteKnightsGuild");
		StartCoroutine(GetInviteKnightsGuild(true));
	}

	public void OnScrollbarValueChange()
	{
		// Loads the next page when the list is scrolled to the end.
		if (scrollbar.value >= 1f && !itemsEnd)
		{
			StopCoroutine("GetInviteKnightsGuild");
			StartCoroutine(GetInviteKnightsGuild());
		}
	}

	private IEnumerator GetInviteKnightsGuild(bool isSearch = false)
	{
		if (itemsEnd)
		{
			yield break;
		}
		BaseLobbyMode.instance.OpenConnectingPage();
		int begin = loadedItems;
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		if (!isSearch)
		{
			param.Add("limit", ClientData.GetGuildSetting().ItemLimitPerPage);
		}
		param.Add("skip", loadedItems);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator serCall = ServerUtil.RESTCall("ListInviteJoinGuild", param, SRO);
		while (serCall.MoveNext())
		{
			yield return serCall.Current;
		}
		if (SRO.IsFailed)
		{
			Debug.LogWarning("ListInviteJoinGuild failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result);
		}
		else
		{
			List<InviteJoinGuildObject> newResult = JsonMapper.ToObject<List<InviteJoinGuildObject>>(SRO.Result);
			// A page shorter than the configured size is treated as the last one.
			if (newResult.Count < ClientData.GetGuildSetting().ItemLimitPerPage)
			{
				itemsEnd = true;
			}
			emptyLabelObj.SetActive(loadedItems + newResult.Count < 1);
			List<string> presidentIDList = new List<string>();
			List<string> guildIDList = new List<string>();
			List<KnightsGuildObject> guildObjectList = new List<KnightsGuildObject>();
			foreach (InviteJoinGuildObject item in newResult)
			{
				if (item.UID != ClientData.instance.UserData.UID)
				{
					Debug.LogWarning("UID different? " + ClientData.instance.UserData.UID);
				}
				guildIDList.Add(item.guildID);
			}
			param = new Dictionary<string, object>();
			param.Add("guildIDs", guildIDList);
			SRO = new ServerResponseObject();
			serCall = ServerUtil.RESTCall("GetGuildList", param, SRO);
			while (serCall.MoveNext())
			{
				yield return serCall.Current;
			}
			if (SRO.IsFailed)
			{
				Debug.LogWarning("GetGuildList failed!!!");
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result);
			}
			else if (SRO.Result == "[]")
			{
				Debug.LogWarning("GetGuildList failed!!! ");
			}
			else
			{
				List<KnightsGuildObject> guildObjects = JsonMapper.ToObject<List<KnightsGuildObject>>(SRO.Result);
				foreach (KnightsGuildObject guildObject in guildObjects)
				{
					loadedItems++;
					GameObject go = null;
					// Cards are pooled. New ones are created only when the count goes past the
					// pool, and they are added to infoCardList only for non-null guilds.
					if (loadedItems > infoCardList.Count)
					{
						go = UnityEngine.Object.Instantiate(knightInvitePrefab) as GameObject;
						go.transform.parent = itemGrid.transform;
						go.transform.localScale = Vector3.one;
						go.name += loadedItems;
					}
					if (guildObject == null)
					{
						Debug.LogError("Guild Json fault!\n" + SRO.Result);
					}
					else
					{
						presidentIDList.Add(guildObject.leaderID);
						if (go != null)
						{
							infoCardList.Add(go.GetComponent<KnightsInfoCard>());
						}
						guildObjectList.Add(guildObject);
					}
				}
			}
			SRO = new ServerResponseObject();
			serCall = ClientData.instance.FetchAvatar(presidentIDList, SRO);
			IEnumerator fetchUserDataCall = ClientData.instance.FetchUserData(presidentIDList, ManageFriendsPage.friendIgnoreArr);
			// Steps both calls together until both finish. Once serCall is done, its Current is
			// still yielded on each pass.
			while (serCall.MoveNext() || fetchUserDataCall.MoveNext())
			{
				yield return serCall.Current;
				yield return fetchUserDataCall.Current;
			}
			if (!SRO.IsFailed)
			{
				// Fills the cards from begin, the item count before this page, so pages append
				// after the cards already shown.
				for (int i = 0; i < guildObjectList.Count && begin + i < infoCardList.Count; i++)
				{
					infoCardList[begin + i].gameObject.SetActive(true);
					infoCardList[begin + i].SetKnightsInfo(guildObjectList[i]);
				}
			}
			// Hides pooled cards beyond the current results, for example after a search restarted
			// from zero.
			for (int j = begin + guildObjectList.Count; j < infoCardList.Count; j++)
			{
				infoCardList[j].gameObject.SetActive(false);
				infoCardList[j].SetKnightsInfo(null);
			}
			// Search filters only the invitations already loaded, on the client. Each filter set
			// to "NoAssign" or left empty is ignored.
			if (isSearch)
			{
				for (int k = 0; k < infoCardList.Count; k++)
				{
					if (infoCardList[k].guildObject == null)
					{
						infoCardList[k].gameObject.SetActive(false);
						continue;
					}
					bool Show = true;
					if (guildSearchPage.nameInput.value != string.Empty)
					{
						Show = Show && infoCardList[k].guildObject.name.Contains(guildSearchPage.nameInput.value);
					}
					if (guildSearchPage.joinValue != "NoAssign")
					{
						Show = Show && infoCardList[k].guildObject.joinMethod == guildSearchPage.joinValue;
					}
					if (guildSearchPage.directionValue != "NoAssign")
					{
						Show = Show && infoCardList[k].guildObject.direction == guildSearchPage.directionValue;
					}
					infoCardList[k].gameObject.SetActive(Show);
				}
			}
			itemGrid.repositionNow = true;
			itemGrid.Reposition();
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	public void AcceptInvite(KnightsGuildObject guildObject)
	{
		ButtonSFX.ins.Click();
		StopCoroutine("Accept");
		StartCoroutine(Accept(guildObject));
	}

	private IEnumerator Accept(KnightsGuildObject guildObject)
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("guildID", guildObject.guildID);
		param.Add("reply", true);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator serCall = ServerUtil.RESTCall("ReplyInviteJoinGuild", param, SRO);
		while (serCall.MoveNext())
		{
			yield return serCall.Current;
		}
		if (SRO.IsFailed)
		{
			Debug.LogWarning("ReplyInviteJoinGuild failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result);
		}
		else if (SRO.Result == "ok")
		{
			knightInfoPage.SetKnightsGuild(guildObject, false);
			yield return new WaitForSeconds(0.3f);
			BaseLobbyMode.instance.OpenMsg(string.Empty, Caption.Get("ApplySendSuccessAndJoined"));
			KnightsTabPage.serverCoolDownTime = 0f;
			UIFrameManager.CloseURL(URL);
			UIFrameManager.CloseURL("/knightspage/");
			UIFrameManager.GoURL("/knightspage/");
		}
		// Runs whether the reply succeeded or failed.
		base.gameObject.SetActive(false);
		if (itemGrid != null)
		{
			itemGrid.repositionNow = true;
			itemGrid.Reposition();
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	public void DeclineInvite(KnightsInfoCard infoCard)
	{
		ButtonSFX.ins.Click();
		StopCoroutine("Decline");
		StartCoroutine(Decline(infoCard));
	}

	public void DeclineInviteAll()
	{
		ButtonSFX.ins.Click();
		StopCoroutine("Decline");
		StartCoroutine(Decline(null));
	}

	private IEnumerator Decline(KnightsInfoCard infoCard)
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		// Without a guildID, the decline applies to all invitations, as used by DeclineInviteAll.
		if (infoCard != null && infoCard.guildObject != null)
		{
			param.Add("guildID", infoCard.guildObject.guildID);
		}
		param.Add("reply", false);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator serCall = ServerUtil.RESTCall("ReplyInviteJoinGuild", param, SRO);
		while (serCall.MoveNext())
		{
			yield return serCall.Current;
		}
		if (SRO.IsFailed)
		{
			Debug.LogWarning("ReplyInviteJoinGuild failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result);
		}
		else if (SRO.Result == "ok")
		{
			if (infoCard != null && infoCard.guildObject != null)
			{
				infoCard.gameObject.SetActive(false);
			}
			else
			{
				for (int i = 0; i < infoCardList.Count; i++)
				{
					infoCardList[i].gameObject.SetActive(false);
				}
			}
		}
		if (itemGrid != null)
		{
			itemGrid.repositionNow = true;
			itemGrid.Reposition();
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	public void Sorting()
	{
		if (!(sortBtn == null) && sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL))
		{
			ButtonSFX.ins.Click();
			BaseLobbyMode.instance.OpenSortingPage(this, sortingKey, SortGuild);
			sortBtn.OnIconClick();
		}
	}

	public void SortGuild()
	{
		if (TheScroll != null)
		{
			TheScroll.ResetPosition();
		}
		foreach (Transform child in itemGrid.GetChildList())
		{
			KnightsInfoCard component = child.GetComponent<KnightsInfoCard>();
			component.gameObject.name = GetSortName(component);
		}
		if (SortLabel != null)
		{
			SortLabel.text = sortCap;
		}
		itemGrid.Reposition();
		if (itemGrid.cullUnseen)
		{
			itemGrid.CullContent();
		}
		if (TheScroll != null)
		{
			TheScroll.ResetPosition();
		}
	}

	/// <summary>
	/// UIGrid orders the cards by object name, so the sort key is written into the name.
	/// Subtracting from 999999 and zero-padding to 6 digits makes larger values sort first. For
	/// example, 30 members gives "999969", which comes before 5 members, "999994".
	/// </summary>
	private string GetSortName(KnightsInfoCard kc)
	{
		int sortValue = -1;
		if (sortingKey.Equals("GuildMember"))
		{
			sortValue = 999999 - kc.guildObject.memberAmount;
			return string.Format("{0:000000}", sortValue);
		}
		if (sortingKey.Equals("GuildRanking"))
		{
			sortValue = 999999 - kc.guildObject.rank;
			return string.Format("{0:000000}", sortValue);
		}
		if (sortingKey.Equals("GuildLevel"))
		{
			sortValue = 999999 - kc.guildObject.level;
			return string.Format("{0:000000}", sortValue);
		}
		if (sortingKey.Equals("GuildCreateTime"))
		{
			// Tick strings are not zero-padded, so they compare correctly only while they have the
			// same number of digits.
			return kc.guildObject.createdAt.Ticks.ToString();
		}
		return kc.guildObject.name;
	}

	private void OnEnable()
	{
		sortingKey = "GuildCreateTime";
		RefreshSortCap();
		if (SortLabel != null)
		{
			SortLabel.text = sortCap;
		}
	}

	private void Start()
	{
	}

	private void Update()
	{
	}
}
