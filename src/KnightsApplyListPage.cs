/*
 * Shows a paged list of requests to join a guild and lets the viewer accept or reject the checked
 * ones. Open resets paging and starts GetApplyList, which asks ListGuildRequests for one page,
 * skipping the requests already loaded. It grows a pool of cards as needed, fetches avatars and
 * user data for the page's UIDs, and then fills the cards. Scrolling to the bottom loads the next
 * page until a short page marks the end. Agree and Decline gather the UIDs of visible, checked
 * cards and pass them to ReplyRequestJoinGuild, which hides those cards on success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TinyJSON;
using LitJson;
using Newtonsoft.Json;
using ExitGames.Client.Photon;

public class KnightsApplyListPage : MonoBehaviour
{
	public UIGrid itemGrid;
	public GameObject applyCardPrefab;
	public UIScrollBar scrollbar;
	public GameObject emptyLabelObj;
    public SwitchContentPage RightPage;
    /// <summary>
    /// Pooled cards, kept across Open calls: index k holds the k-th loaded request, so the list
    /// only grows and unused cards are hidden rather than removed.
    /// </summary>
    private List<KnightsApplyCard> applyCardList = new List<KnightsApplyCard>();
	private KnightsGuildObject guildObject;
	/// <summary>
	/// Count of requests received so far; it is the skip value for the next page and the base index
	/// into applyCardList for that page.
	/// </summary>
	private int loadedItems = 0;
	/// <summary>
	/// Stays true while a page request is running, so scroll events do not start an overlapping
	/// load.
	/// </summary>
	private bool isLoading = false;
	/// <summary>
	/// Set once a page comes back shorter than the page size; no further pages are requested after
	/// that.
	/// </summary>
	private bool itemsEnd = false;
	private KnightsApplyCard activeApply;

	/// <summary>
	/// Resets scroll position and paging state but keeps the pooled cards, then loads the first
	/// page for the given guild.
	/// </summary>
	public void Open(KnightsGuildObject _guildObject)
	{
		this.scrollbar.value = 0;
		this.RightPage = null;
		this.guildObject = _guildObject;
		this.loadedItems = 0;
		this.itemsEnd = false;
		this.StopCoroutine("GetApplyList");
		this.StartCoroutine(this.GetApplyList());
		if(this.RightPage  != null)
		{
			UIFrameManager.GoURL(this.RightPage.URL+"knights/");
			this.RightPage.SetupPortraits(this.guildObject.iconID, string.Empty);
		}
	}

	void OnDisable()
	{
		if(this.applyCardList != null)
		{
			foreach(KnightsApplyCard itemCard in this.applyCardList)
				itemCard.gameObject.SetActive(false);
		}
		if(this.RightPage != null)
			UIFrameManager.CloseURL(this.RightPage.URL);
	}

	public void OnScrollbarValueChange()
	{
		// Loads more only when the list is scrolled fully to the bottom (value 1), paging has not
		// ended and no load is running.
		if(this.scrollbar.value >= 1 && !this.itemsEnd && !this.isLoading)
		{
			this.StopCoroutine("GetApplyList");
			this.StartCoroutine(this.GetApplyList());
		}
	}

	IEnumerator GetApplyList()
	{
		this.isLoading = true;
		if(this.itemsEnd)
		{
			this.isLoading = false;
			yield break;
		}

		BaseLobbyMode.instance.OpenConnectingPage();

		// First card index for this page, captured before the loop advances loadedItems. For
		// example, with 20 already loaded, a page of 20 fills cards 20 to 39.
		int begin = this.loadedItems;
		Dictionary<string, System.Object> param = new Dictionary<string, System.Object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("guildID", this.guildObject.guildID);
		param.Add("limit", ClientData.GetGuildSetting().ItemLimitPerMemberPage);
		param.Add("skip", this.loadedItems);
		ServerResponseObject SRO = new ServerResponseObject();
		// The nested request is stepped by hand so that SRO holds its result before this method
		// continues.
		IEnumerator e = ServerUtil.RESTCall("ListGuildRequests", param, SRO);
		while(e.MoveNext())
			yield return e.Current;

		if (SRO.IsFailed)
		{
			Debug.LogWarning("ListGuildRequests failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error "+SRO.Result, null);
		}
		else
		{
			Debug.LogWarning(SRO.Result);
			List<ListGuildRequestsResult> newResult = JsonMapper.ToObject<List<ListGuildRequestsResult>>(SRO.Result);

			// A page shorter than the page size ends paging, e.g. page size 20 with 7 results
			// means no further request. The request itself sends ItemLimitPerMemberPage as its
			// limit, and this check uses the same value.
			if(newResult.Count < ClientData.GetGuildSetting().ItemLimitPerMemberPage)
			{
				this.itemsEnd = true;
				// The empty label is shown only when nothing at all was loaded, e.g. a first page
				// with 0 results.
				this.emptyLabelObj.SetActive((this.loadedItems + newResult.Count < 1) ? true : false);
			}
		
			List<string> idList = new List<string>();
			foreach(ListGuildRequestsResult item in newResult)
			{
				this.loadedItems ++;
				GameObject go = null;
				// A new card is created only when the pool is smaller than the loaded count. With
				// 20 pooled cards, request 21 instantiates a card whose name ends in "021".
				if(this.loadedItems > this.applyCardList.Count)
				{
					go = GameObject.Instantiate(this.applyCardPrefab) as GameObject;
					go.transform.parent = this.itemGrid.transform;
					go.transform.localScale = Vector3.one;
					go.name = go.name + this.loadedItems.ToString("D3");
					this.applyCardList.Add(go.GetComponent<KnightsApplyCard>());
				}
				idList.Add(item.UID);
			}

			SRO = new ServerResponseObject();
			e = ClientData.instance.FetchAvatar(idList, SRO);
			while(e.MoveNext())
				yield return e.Current;
			// If the avatar fetch fails, this page's cards are not filled or shown, although
			// loadedItems has already moved past them.
			if (!SRO.IsFailed)
			{
				SRO = new ServerResponseObject();
				e = ClientData.instance.FetchUserData(idList, KnightsMemberListPage.memberIgnoreArr);
				while(e.MoveNext())
					yield return e.Current;
				
				// idList follows newResult's order, so card begin+i belongs to the i-th request;
				// the inner search takes the first request with that UID.
				for(int i = 0; i < idList.Count; i ++)
				{
					ListGuildRequestsResult requestResult = null;
					foreach(ListGuildRequestsResult request in newResult)
					{
						if(request.UID == idList[i])
						{
							requestResult = request;
							break;
						}
					}
					if(requestResult == null)
						continue;
					this.applyCardList[begin+i].gameObject.SetActive(true);
					this.applyCardList[begin + i].Setup(requestResult.UID, requestResult.msg, ClientData.instance.GetAvatarWithUID(requestResult.UID), ClientData.instance.GetUserDataWithUID(requestResult.UID));
				}
			}

			this.itemGrid.repositionNow = true;
			this.itemGrid.Reposition();
		}

		// The connecting page closes on both failure and success, and isLoading is cleared last so
		// a new load can start.
		BaseLobbyMode.instance.CloseConnectingPage();
		this.isLoading = false;
	}

	/// <summary>
	/// Clears the highlight on the previously selected card, highlights the tapped card, and passes
	/// its UID and message to RightPage when one is set.
	/// </summary>
	public void SelectCard(GameObject go)
	{
		ButtonSFX.ins.Click();
		if(this.activeApply != null)
			this.activeApply.LeaderUnit.SelectCard(false);
		if(this.RightPage != null)
			this.RightPage.SetDisplayObject(go);
		this.activeApply = go.GetComponent<KnightsApplyCard>();
		this.activeApply.LeaderUnit.SelectCard(true);
		if(this.RightPage != null)
			this.RightPage.SetupSnsContent(this.activeApply.UID, (this.activeApply.msgLabel != null) ? this.activeApply.msgLabel.text : string.Empty);
	}
	/// <summary>
	/// Checks every pooled card, including hidden ones; Agree and Decline filter by activeSelf, so
	/// hidden cards are not sent.
	/// </summary>
	public void SelectAll()
	{
		ButtonSFX.ins.Click();
		for(int i = 0; i < this.applyCardList.Count; i ++)
		{
			this.applyCardList[i].checkBox.IsChecked = true;
		}
	}

	public void Agree()
	{
		ButtonSFX.ins.Click();

		List<string> targetUIDList = new List<string>();
		for(int i = 0; i < this.applyCardList.Count; i ++)
		{
			if(this.applyCardList[i].gameObject.activeSelf && this.applyCardList[i].checkBox.IsChecked)
				targetUIDList.Add(this.applyCardList[i].UID);
		}
		if(targetUIDList.Count == 0)
			return;

		// Refuses more acceptances than there are free places. For example, with 30 maximum and 28
		// members, 2 are free, so 3 checked cards show an error.
		if(targetUIDList.Count > (this.guildObject.maxMemberAmount - this.guildObject.memberAmount))
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_knightsAgreeTooMuch"), null);
			return;
		}

		this.StopCoroutine("ReplyRequestJoinGuild");
		this.StartCoroutine(this.ReplyRequestJoinGuild(true, targetUIDList.ToArray()));
	}
	public void Decline()
	{
		ButtonSFX.ins.Click();

		List<string> targetUIDList = new List<string>();
		for(int i = 0; i < this.applyCardList.Count; i ++)
		{
			if(this.applyCardList[i].gameObject.activeSelf && this.applyCardList[i].checkBox.IsChecked)
				targetUIDList.Add(this.applyCardList[i].UID);
		}
		if(targetUIDList.Count == 0)
			return;

		this.StopCoroutine("ReplyRequestJoinGuild");
		this.StartCoroutine(this.ReplyRequestJoinGuild(false, targetUIDList.ToArray()));
	}

	/// <summary>
	/// Sends the accept (reply true) or reject (reply false) decision for the given UIDs. A result
	/// text starting with "error" is shown as a caption key; any other result counts as success.
	/// </summary>
	private IEnumerator ReplyRequestJoinGuild(bool reply, string[] targetUIDArr)
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		Dictionary<string, System.Object> param = new Dictionary<string, System.Object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("targetUIDArr", targetUIDArr);
		param.Add("guildID", this.guildObject.guildID);
		param.Add("reply", reply);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("ReplyRequestJoinGuild", param, SRO);
		while(e.MoveNext())
			yield return e.Current;

		if (SRO.IsFailed)
		{
			Debug.LogWarning("ReplyRequestJoinGuild failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error "+SRO.Result, null);
		}
		else if(SRO.Result.Length >= 5 && SRO.Result.Substring(0, 5) == "error")
		{
			// The error text is used as the caption key for the message shown.
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), null);
			UIFrameManager.HandleError(SRO.Result);
			// For error_HasGuild the checked cards are hidden, the same as after a success.
			if(SRO.Result == "error_HasGuild")
			{
				for(int i = 0; i < this.applyCardList.Count; i ++)
				{
					if(this.applyCardList[i].checkBox.IsChecked)
						this.applyCardList[i].gameObject.SetActive(false);
				}
			}
		}
		else
		{
			ReplyRequestJoinGuildResult newResult = JsonMapper.ToObject<ReplyRequestJoinGuildResult>(SRO.Result);
			Debug.LogWarning(SRO.Result);
			if(reply)
			{
				// One accepted applicant gets a single-join message; several get a message that
				// includes the guild name.
				if(targetUIDArr.Length == 1)
					BaseLobbyMode.instance.OpenFixedMsg(string.Empty, Caption.Get("ReplyJoinGuildSuccess"), null);
				else
					BaseLobbyMode.instance.OpenFixedMsg(string.Empty, Caption.Get("ReplyMultiJoinGuildSuccess", new string[]{this.guildObject.name}), null);
			}
			else
			{
				BaseLobbyMode.instance.OpenFixedMsg(string.Empty, Caption.Get("ReplyJoinGuildSuccessReject"), null);
			}

			// Cards are hidden, not removed, so loadedItems and the indices for later pages stay
			// valid.
			for(int i = 0; i < this.applyCardList.Count; i ++)
			{
				if(this.applyCardList[i].checkBox.IsChecked)
					this.applyCardList[i].gameObject.SetActive(false);
			}
			this.itemGrid.repositionNow = true;
			this.itemGrid.Reposition();

			if(this.RightPage != null)
				UIFrameManager.CloseURL(this.RightPage.URL);
		}

		BaseLobbyMode.instance.CloseConnectingPage();
		yield break;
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

/// <summary>
/// Shape of the JSON success reply that ReplyRequestJoinGuild parses with JsonMapper.
/// </summary>
public class ReplyRequestJoinGuildResult
{
	public string result {get; set;}
	public List<string> members {get; set;}
	public ReplyRequestJoinGuildResult(){}
}

/// <summary>
/// One element of the JSON array from ListGuildRequests; this page reads only UID and msg.
/// </summary>
public class ListGuildRequestsResult
{
	public string UID {get; set;}
	public string guildName {get; set;}
	public string msg {get; set;}
	public DateTime createdAt {get; set;}
	public ListGuildRequestsResult(){}
}
