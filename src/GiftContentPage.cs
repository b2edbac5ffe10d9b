/*
 * Drives the gift box page: it fetches the player's gift list from the server, preloads the images
 * the gifts need, and fills a recycled scrolling grid with gift cards. Each claim or dismiss
 * button starts a coroutine that calls a REST endpoint through ServerUtil. On success it reruns
 * updateGiftList to rebuild the list and refreshes user data through BaseLobbyMode. Single-gift
 * actions keep their target in tempGiftObj from the button handler, through any confirmation
 * dialogs, into the coroutine. The isLockRAButUnit flag guards the bulk claim buttons while one of
 * their requests is in flight.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.GZip;
using Holoville.HOTween;

using LitJson;

/**
 * 礼物盒表单.
 */
public class GiftContentPage : UIFramePage
{
	//{ Public Variable
	public GameObject ActiveSelectCard;					//玩家选中的卡片；
	public UIRecycleScrollView TheScroll;				//回流滚轴；
	/// <summary>
	/// Pooled grid that fills its rows from the gift list; openList sets its item count and
	/// OnRecycleItemChange fills rows as they scroll into view.
	/// </summary>
	public UIRecycleGrid TheGrid;
	public GameObject giftCardPrefab;					//礼物卡Prefab
	public UILabel GiftCapLabel;						//礼物盒的容量提示；
	public UILabel NoGiftLabel;							//当没得礼物的提示
	public GameObject CategoryListPage;					//领取模块所示种类表
	//} Public Variable

	//{ Private Variable
	private int giftCount;								//玩家的礼物数量；
	/// <summary>
	/// Created on first use by clearList, which destroys whatever cards it holds.
	/// </summary>
	private List<GameObject> CardList;					//礼物卡片的列表；
	/// <summary>
	/// Index in the gift list of the gift picked by ReceiveGift or DismissGiftUnit; it stays 0 when
	/// that gift is not found.
	/// </summary>
	private int cardPosition;							//遍历到的卡片号码；
	/// <summary>
	/// Local position of TheScroll, recorded when the picked gift is found in the list.
	/// </summary>
	private Vector3 lastPosition;						//卡片的位置；
	/// <summary>
	/// The gift a single-gift action works on, set by ReceiveGift or Dismiss and read by the
	/// coroutines they start. The success paths reset it to null; the failure paths leave it set.
	/// </summary>
	private GiftsListsObject tempGiftObj;				//是这个User第几张礼物卡；
	/// <summary>
	/// Set by receiveAllButUnitWeapon and receiveGiftByType and cleared on both their success and
	/// failure paths. Only ReceiveAllButUnit checks it, so a category claim in progress also blocks
	/// that button, but ChoseReceiveCategory itself never waits on it.
	/// </summary>
	private bool isLockRAButUnit;						// click lock on receiveAllButUnitWeapon
	//} Private Variable

	//礼物卡新增判断变数，大于1增加新galobe有限数量
	private int newLength = -1;

	#region MonoBehaviour
	//{ MonoBehaviour
	private void Start ()
	{

	}
	/// <summary>
	/// 逐帧
	/// </summary>
	private void Update ()
	{
	}
	//} MonoBehaviour
	#endregion

	#region Callback
	//{ Callback
	/// <summary>
	/// 游戏界面开启回调函数.
	/// </summary>
	public override void OnOpen(string[] param)
	{
		// Starts the fetch before the base open runs, so the list fills in later, when the server
		// call and preloading finish.
		UpdateGiftList();

		base.OnOpen(param);
	}
	
	/// <summary>
	/// 游戏界面关闭回调函数.
	/// </summary>
	public override void OnClose()
	{
		// Destroys the tracked cards so a later open starts from an empty CardList.
		clearList();
		ActiveSelectCard = null;

		base.OnClose();
	}
	//} Callback
	#endregion

	#region Card Behavior
	//{ Card Behavior
	
	/// <summary>
	/// 选卡确认
	/// </summary>
	public void openList()
	{
		// Rebuilds the grid from ClientData.instance.giftslistsObj, which updateGiftList must have
		// filled first.
		clearList();

		if(TheScroll != null)
		{
			TheScroll.ResetPosition();
		}

		if(TheGrid != null)
		{
			int allItemCount = ClientData.instance.giftslistsObj.Count;

			// The item count tells the recycle grid how many data rows exist, so it can size the
			// scroll area beyond the pooled children.
			TheGrid.AllItemCount = allItemCount;
			TheGrid.Reposition();

			List<UIRecycleScrollViewItem> childGrids = TheGrid.GetChildList(true);
			TheScroll.movement = UIScrollView.Movement.Vertical;
			// Hides every pooled child first; only those bound to a gift below are shown again, so
			// leftover rows from a longer list stay hidden.
			for (int i = 0; i < childGrids.Count; ++i) {
				childGrids [i].gameObject.SetActive (false);
			}

			for (int i = 0; i < allItemCount; i++) {
				GameObject card = null;
				// Grows the pool up to five cards, then reuses existing children. With a fresh
				// grid and 3 gifts, the loop creates 3 cards. With 10 gifts, it creates 5 cards
				// for i = 0 to 4 and breaks at i = 5. OnRecycleItemChange then binds the other
				// gifts during drags.
				if (childGrids.Count < 5 && childGrids.Count <= allItemCount) {
					card = Instantiate (giftCardPrefab) as GameObject;
					TheGrid.AddChild (card.transform);
					card.SetActive (true);
					MiscUtilities.ResetLocalTransformation (card.transform);
					TheGrid.Reposition ();
					// Reloads the child list after each add so the count check above sees the new
					// card.
					childGrids = TheGrid.GetChildList (false);
				} else if (i < childGrids.Count) {
					card = childGrids [i].gameObject;
					card.SetActive (true);
					MiscUtilities.ResetLocalTransformation (card.transform);
				} else {
					break;
				}
				card.SetActive (true);
				GiftsCard targetCard = card.GetComponent<GiftsCard> ();
				// Binds gift i to the card; the card's order in the grid follows this index.
				targetCard.Setup (ClientData.instance.giftslistsObj [i]);
			}

			// Registered after the initial binding, so scrolling rebinds pooled rows through
			// OnRecycleItemChange.
			TheGrid.onDragChangeItem = new UIRecycleGrid.OnDragItemChangeIndex (OnRecycleItemChange);

			TheGrid.Reposition();
			TheGrid.repositionNow = true;
		}

		if(TheScroll != null)
		{
			TheScroll.ResetPosition();
		}
		// Read by UpdateGiftCap right below, and drives the "no gifts" label, which shows only
		// when the count is 0.
		giftCount = ClientData.instance.giftslistsObj.Count;
		if(NoGiftLabel != null)
		{
			NoGiftLabel.gameObject.SetActive(giftCount <= 0);
		}

		UpdateGiftCap();
	}

	/// <summary>
	/// Called by the grid when a pooled row moves to data index `index`. It binds the gift at that
	/// index and returns true. For an index at or past the end of the list, it returns false and
	/// leaves the row untouched.
	/// </summary>
	private bool OnRecycleItemChange(int index, UIRecycleScrollViewItem item)
	{
		int dataLength = ClientData.instance.giftslistsObj.Count;
		if (index < dataLength)
		{
			item.gameObject.SetActive(true);
			GiftsCard card = item.GetComponent<GiftsCard>();
			card.Setup(ClientData.instance.giftslistsObj[index]);
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// 卡片钱箱
	/// </summary>
	public void clearList()
	{
		if(CardList == null)
		{
			CardList = new List<GameObject>();
		}
		// Destroys each tracked card and then empties the list, so a second call does nothing.
		foreach(GameObject obj in CardList)
		{
			UnityEngine.Object.Destroy(obj);
		}
		CardList.Clear();
	}

	//} Card Behavior
	#endregion

	#region Server Call

	private void UpdateGiftList()
	{
		StopCoroutine("updateGiftList");
		// Passes true so the connecting page is shown for the whole fetch.
		StartCoroutine(updateGiftList(true));
	}

	/// <summary>
	/// Fetches the list with ListGifts and replaces ClientData's gift list with the parsed result.
	/// It preloads unit images, rebuilds the grid with openList and commits the "newGift" event.
	/// The other coroutines run this inline by stepping it with MoveNext, which is why it is public
	/// and returns the enumerator.
	/// </summary>
	public IEnumerator updateGiftList(bool openConnectPage)
	{
		if (openConnectPage)
			BaseLobbyMode.instance.OpenConnectingPage();

		//get target card data, but from server, so it must wait.
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator response = ServerUtil.RESTCall("ListGifts", param, SRO);
		while (response.MoveNext())
		{
			yield return response.Current;
		}

		// Wrong, break...
		if (SRO.IsFailed)
		{
			// On failure the old list and grid are left as they were, and only the connecting page
			// is closed.
			Debug.LogWarning("Failed to get gift list!!!");
			if (openConnectPage)
				BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		// Right, get...
		ClientData.instance.giftslistsObj = JsonMapper.ToObject<List<GiftsListsObject>>(SRO.Result);
		// 如果长度为-1 等于0
		if(newLength == -1)
		{
			// The first fetch sets newLength to 0; each later fetch sets it to the new list
			// length. ReceiveGift and DismissGiftUnit reset it to 0.
			newLength = 0;
		}
		else
		{
			newLength = ClientData.instance.giftslistsObj.Count;
		}
		
		// Pre-load assets before display gift list.
		var ids = new List<int>();
		// Collects the distinct values of "unit" gifts. Gifts [unit 5, unit 5, item 7, unit 9]
		// give ids [5, 9].
		foreach (var glo in ClientData.instance.giftslistsObj)
		{
			if (!glo.gift.type.Equals("unit"))
				continue;
			if (ids.Contains(glo.gift.value))
				continue;
			ids.Add(glo.gift.value);
		}
		// Runs on the shared CoroutineHub, so the preload continues even if this page's coroutines
		// are stopped; the loop below only polls its progress.
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadUnitImages(ids));

		while (true)
		{
			yield return null;

			float dlProgress = AssetManager.GetInstance().GetDLProgress();
			// Opens the progress window only while a download is partly done and no window is
			// open. A preload that finishes instantly never shows the window.
			if ((dlProgress > 0f) && (dlProgress < 1f) && !BaseLobbyMode.instance.isWindowOpen())
				BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
			BaseLobbyMode.instance.SetWindowProgress(dlProgress);
			BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());

			// Polls once per frame until the asset manager reports all loading done; there is no
			// timeout.
			if (AssetManager.GetInstance().DoneLoading())
				break;
		}
		yield return null;

		if (BaseLobbyMode.instance.isWindowOpen())
		{
			BaseLobbyMode.instance.SetWindowProgress(1f);
			BaseLobbyMode.instance.CloseWindowPage();
		}

		// The grid is rebuilt only after the preload, so the cards can use images that are already
		// loaded.
		openList();
		if (openConnectPage)
			BaseLobbyMode.instance.CloseConnectingPage();

		IEnumerator commit = BaseLobbyMode.instance.CommitEvent("newGift");
		while (commit.MoveNext())
		{
			yield return commit.Current;
		}
		
		yield return null;
	}

	public void ReceiveAllGift()
	{
		// Claims every gift with GetAllGifts, then shows unit results through the lobby's unit
		// queue.
		ButtonSFX.ins.Ok();
		// The coroutine is started from an enumerator, not by name.
		StopCoroutine("recevieAllGifts");
		StartCoroutine(recevieAllGifts());
	}

	private IEnumerator recevieAllGifts()
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		//get target card data, but from server, so it must wait.
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator response = ServerUtil.RESTCall("GetAllGifts", param, SRO);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		// Wrong, break...
		if (SRO.IsFailed)
		{
			Debug.LogWarning("get all gift failed! [SRO]");
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		
		// Right, get...
		var thisResult = JsonMapper.ToObject<giftResult>(SRO.Result);
		// A response can succeed at transport level and still be rejected; anything but "ok" stops
		// here with no refresh.
		if (!thisResult.result.Equals("ok"))
		{
			Debug.LogWarning("get all gift failed! [result]" + SRO.Result);
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		// 利用变数暂时储存，后续需要处理unitQueue里的内容.
		BaseLobbyMode.instance.oldGiftList = ClientData.instance.giftslistsObj;

		// 更新礼物信息
		StopCoroutine("updateGiftList");
		response = updateGiftList(false);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		// Copies are taken before UpdateUserData so they keep the pre-claim units and library
		// after the user data is replaced.
		BaseLobbyMode.instance.oldUnitLibrary = new List<UnitLibraryObj>(ClientData.instance.UserData.unitsLibrary);
		BaseLobbyMode.instance.oldUnits = new List<UnitObject>(ClientData.instance.UserData.units);
		response = BaseLobbyMode.instance.UpdateUserData(true);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		// Builds the lobby's unit queue from the claim result; the preload below reads limitCount
		// and unitQueue from it.
		BaseLobbyMode.instance.UnitGiftQueue(thisResult);

		// calling pre-loader...
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRecevieAllGifts(BaseLobbyMode.instance.limitCount, BaseLobbyMode.instance.unitQueue));
		
		while (true)
		{
			yield return new WaitForSeconds(0.08f);
			
			float dlProgress = AssetManager.GetInstance().GetDLProgress();
			if ((dlProgress > 0f) && (dlProgress < 1f) && !BaseLobbyMode.instance.isWindowOpen())
				BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
			BaseLobbyMode.instance.SetWindowProgress(dlProgress);
			BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
			
			if (AssetManager.GetInstance().DoneLoading())
				break;
		}

		if (BaseLobbyMode.instance.isWindowOpen())
		{
			BaseLobbyMode.instance.SetWindowProgress(1f);
			BaseLobbyMode.instance.CloseWindowPage();
		}

		yield return new WaitForSeconds(0.5f);
		// Runs after the preload and a half-second pause, so the queued units are shown with their
		// assets ready.
		BaseLobbyMode.instance.CheckUnitQueue();

		//兑换不成功的话会弹出错误信息
		if(thisResult.unitAddFail.Count > 0)
		{
			// Collects distinct caption keys for the gifts the server could not add, so one
			// message lists each kind of failure once.
			List<string> normalProp = new List<string>();
			int k = 0;
			while(k < thisResult.unitAddFail.Count)
			{
				// Looks each failed giftID up in the refreshed list; IDs no longer in the list add
				// nothing.
				var target = ClientData.instance.giftslistsObj.Find(x => x.giftID == thisResult.unitAddFail[k]);
				if(target != null)
				{
					if(target.gift.type.Equals("unit"))
					{
						int unitNum = ClientData.instance.UserData.units.Count;
						int unitCap = ClientData.instance.UserData.unitCap;
						// A unit the player does not own, with the roster exactly full, is
						// reported as a cap error. With unitCap 100 and 100 units, a new unit
						// gives "error_unitBuyTooMuch"; an owned unit gives the generic unit
						// failure.
						if(ClientData.instance.GetUnit(target.gift.value) == null && unitNum == unitCap)
						{
							if(!normalProp.Contains("error_unitBuyTooMuch"))
							{
								normalProp.Add("error_unitBuyTooMuch");
							}
						}
						else
						{
							if(!normalProp.Contains("NoTtleClaimGiftFailedUnit"))
							{
								normalProp.Add("NoTtleClaimGiftFailedUnit");
							}
						}
					}
					else if(!normalProp.Contains("NoTtleClaimGiftFailedSkill") && target.gift.type.Equals("skill"))
					{
						normalProp.Add("NoTtleClaimGiftFailedSkill");
					}
					else if(!normalProp.Contains("NoTtleClaimGiftFailedItem") && target.gift.type.Equals("item"))
					{
						normalProp.Add("NoTtleClaimGiftFailedItem");
					}
					else if(!normalProp.Contains("error_weaponBuyTooMuch") && target.gift.type.Equals("weapon"))
					{
						normalProp.Add("error_weaponBuyTooMuch");
					}
				}
				k++;
			}

			if(normalProp.Count > 0)
			{
				// Starts the message with the header caption and adds one line per collected key,
				// in the order collected.
				string caption = Caption.Get("ClaimGiftFailed2");
				int j = 0;
				while(j < normalProp.Count)
				{
					caption = caption + "\n" + Caption.Get(normalProp[j]);
					j++;
				}
				BaseLobbyMode.instance.OpenMsg( Caption.Get("GiftBox"), caption , null);
			}
		}
		// Closed at the end, after any failure message has been opened.
		BaseLobbyMode.instance.CloseConnectingPage();

		Debug.Log(" receive all gifts success~~!");
		
		// reset...
		yield return null;
	}

	/// <summary>
	/// 如果礼物是unit则打开unit抽卡界面
	/// </summary>
	public void ReceiveGift( GiftsCard target )
	{
		if(target == null)
		{
			return;
		}
		// The card's data is stored here because receiveGift is started by name and takes no
		// arguments.
		tempGiftObj = target.objData;
		ButtonSFX.ins.Ok();

		newLength = 0;

		//遍历卡片列表做判断
		cardPosition = 0;
		// Finds the gift by giftID in the current list to record its index and the scroll
		// position.
		for(int i = 0; i < ClientData.instance.giftslistsObj.Count; ++i)
		{
			if(ClientData.instance.giftslistsObj[i].giftID.Equals(tempGiftObj.giftID))
			{
				cardPosition = i;
				lastPosition = TheScroll.transform.localPosition;
				break;
			}
		}

		StopCoroutine("receiveGift");
		// Started by name so the StopCoroutine call before it can stop an earlier run.
		StartCoroutine("receiveGift");
	}

	/// <summary>
	/// Claims tempGiftObj with GetGift. Failures are reported per gift type. On success it
	/// refreshes the list and user data. For a unit it preloads and starts the gacha reveal, and
	/// for a weapon it shows the weapon panel.
	/// </summary>
	private IEnumerator receiveGift()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		
		Debug.Log("UID: "+ClientData.instance.UserData.UID + ", giftID: " + tempGiftObj.giftID);
		//get target card data, but from server, so it must wait.
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("giftID", tempGiftObj.giftID);
		
		// Read before the claim, so the cap check below uses the roster as it was before the
		// request.
		int unitNum = ClientData.instance.UserData.units.Count;
		int unitCap = ClientData.instance.UserData.unitCap;
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator response = ServerUtil.RESTCall("GetGift", param, SRO);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		// Wrong, break...
		if (SRO.IsFailed)
		{
			Debug.LogWarning("get gift failed! [SRO]");
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		
		// Right, get...
		var thisResult = JsonMapper.ToObject<giftResult>(SRO.Result);
		if (!thisResult.result.Equals("ok"))
		{
			Debug.LogWarning("get gift failed! [result]" + thisResult.result);
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		// Any failed add ends the claim here with a message, and the list and user data are not
		// refreshed.
		if(thisResult.unitAddFail.Count > 0)
		{
			string caption = string.Empty;
			if(tempGiftObj.gift.type.Equals("unit"))
			{
				// Same cap rule as the claim-all path: a unit not yet owned, with the roster
				// exactly full, is reported as the cap error.
				if(ClientData.instance.GetUnit(tempGiftObj.gift.value) == null && unitNum == unitCap)
				{
					caption = Caption.Get("ClaimGiftFailed") + "\n" + Caption.Get("error_unitBuyTooMuch");
				}
				else
				{
					caption = Caption.Get("ClaimGiftFailedUnit");
				}
			}
			else if(tempGiftObj.gift.type.Equals("skill"))
			{
				caption = Caption.Get("ClaimGiftFailedSkill");
			}
			else if(tempGiftObj.gift.type.Equals("item"))
			{
				caption = Caption.Get("ClaimGiftFailedItem");
			}
			else if(tempGiftObj.gift.type.Equals("weapon"))
			{
				caption = Caption.Get("ClaimGiftFailed") + "\n" + Caption.Get("error_weaponBuyTooMuch");
			}
			BaseLobbyMode.instance.CloseConnectingPage();
			BaseLobbyMode.instance.OpenMsg( Caption.Get("GiftBox"), caption , null);
			yield break;
		}

		StopCoroutine("updateGiftList");
		response = updateGiftList(false);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		// 先更新暂存，才能顺利更新资料
		BaseLobbyMode.instance.oldUnitLibrary = new List<UnitLibraryObj>(ClientData.instance.UserData.unitsLibrary);
		// Snapshot taken before UpdateUserData, so the result page and InitialGacha can compare
		// against the pre-claim state.
		BaseLobbyMode.instance.oldUnits = new List<UnitObject>(ClientData.instance.UserData.units);
		
		response = BaseLobbyMode.instance.UpdateUserData(true);
		while (response.MoveNext())
		{
			yield return response.Current;
		}

		// set unit
		bool isUnit = tempGiftObj.gift.type.Equals("unit");
		bool isWeapon = tempGiftObj.gift.type.Equals("weapon");
		// Builds a single-entry result for the gacha result page: this unit, amount 1.
		if (isUnit)
		{
			var inputUnits = new List<LotteryResponseData>();
			var lrd = new LotteryResponseData();
			lrd.id = tempGiftObj.gift.value;
			lrd.type = 2; // 2 = unit, 3 = kisekae
			lrd.amount = 1;
			inputUnits.Add(lrd);
			// 区分kisekae和unit
			if (isUnit)
			{
				// set unit param
				BaseLobbyMode.instance.gachaResultPage.Setup(inputUnits, BaseLobbyMode.instance.oldUnits ,BaseLobbyMode.instance.oldUnitLibrary, true, false);
				
				// Preloads only this unit's assets and polls every 0.08 s until loading is done.
				CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRecevieGift(tempGiftObj.gift.value));
				
				while (true)
			{
				yield return new WaitForSeconds(0.08f);
				
				float dlProgress = AssetManager.GetInstance().GetDLProgress();
				if ((dlProgress > 0f) && (dlProgress < 1f) && !BaseLobbyMode.instance.isWindowOpen())
					BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
				BaseLobbyMode.instance.SetWindowProgress(dlProgress);
				BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
				
				if (AssetManager.GetInstance().DoneLoading())
					break;
			}
				
				if (BaseLobbyMode.instance.isWindowOpen())
				{
					BaseLobbyMode.instance.SetWindowProgress(1f);
					BaseLobbyMode.instance.CloseWindowPage();
				}
			}
			else
			{
				// set unit param
				BaseLobbyMode.instance.gachaResultPage.Setup(inputUnits, null, null, true, false);
			}
			yield return new WaitForSeconds(0.5f);
			// 区分kisekae和unit
			if (isUnit)
			{
				// The second argument is true when the unit was already in the library before this
				// claim.
				BaseLobbyMode.instance.InitialGacha(tempGiftObj.gift.value, BaseLobbyMode.instance.oldUnitLibrary.Exists(unitID => (unitID.id).Equals(tempGiftObj.gift.value)), -1, null, false);
			}
			else
			{
				BaseLobbyMode.instance.InitialGacha(tempGiftObj.gift.value, true, -1, null, true);
			}
		}
		else if(isWeapon)
		{
			var inputUnits = new List<LotteryResponseData>();
			int i = 0;
			// Creates one weapon result entry for each entry in the server's otherRes, each
			// carrying that entry's data.
			while(i < thisResult.otherRes.Count)
			{
				var lrd = new LotteryResponseData();
				lrd.id = tempGiftObj.gift.value;
				lrd.type = 9; // 2 = unit, 3 = kisekae, 9 = weapon
				lrd.amount = 1;
				lrd.otherResult = thisResult.otherRes[i];
				inputUnits.Add(lrd);
				i++;
			}
			BaseLobbyMode.instance.gachaResultPage.Setup(inputUnits, null, null, true, false);
			
			yield return new WaitForSeconds(0.5f);
			
			BaseLobbyMode.instance.InitialGacha(tempGiftObj.gift.value, true, -1, null, true);

			// Opens the weapon panel with the first result entry.
			BaseLobbyMode.instance.ShowGachaWeaponPanel(inputUnits[0]);
		}

		// Cleared after success so a later dismiss or claim cannot reuse this gift.
		tempGiftObj = null;
		BaseLobbyMode.instance.oldUnitLibrary = null;
		
		Debug.Log(" recevie one gift success~~!");
		BaseLobbyMode.instance.CloseConnectingPage();
		yield return null;
	}

	/// <summary>
	/// Ignores presses while a bulk claim holds the lock; otherwise it claims through
	/// GetGiftButUnitWeapon.
	/// </summary>
	public void ReceiveAllButUnit()
	{
		// click lock
		if (isLockRAButUnit)
			return;
		
		ButtonSFX.ins.Ok();
		StopCoroutine("receiveAllButUnitWeapon");
		StartCoroutine("receiveAllButUnitWeapon");
	}

	private IEnumerator receiveAllButUnitWeapon()
	{
		isLockRAButUnit = true;
		BaseLobbyMode.instance.OpenConnectingPage();
		// The short wait before the request lets the connecting page appear first.
		yield return new WaitForSeconds(0.15f);
		
		//get target card data, but from server, so it must wait.
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator response = ServerUtil.RESTCall("GetGiftButUnitWeapon", param, SRO);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		// Wrong, break...
		if (SRO.IsFailed)
		{
			// The failure text is used as a caption key; the message is opened before the
			// connecting page closes.
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), Caption.Get(SRO.Result), null);
			yield return null;
			
			BaseLobbyMode.instance.CloseConnectingPage();
			// The lock is released on failure too, so the button works again.
			isLockRAButUnit = false;
			yield break;
		}
		
		response = updateGiftList(false);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		response = BaseLobbyMode.instance.UpdateUserData(true);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		yield return new WaitForSeconds(0.15f);

		BaseLobbyMode.instance.CloseConnectingPage();
		// Released only after the list and user data have both been refreshed.
		isLockRAButUnit = false;
	}
	/// <summary>
	/// 开启分解单一Unit界面
	/// </summary>
	public void Dismiss(GiftsCard gsc)
	{
		ButtonSFX.ins.Ok();

		// The gift's value is used as the unit data id, to show the dismissal reward.
		int id = gsc.objData.gift.value;
		tempGiftObj = gsc.objData;

		// 开启派遣确认页
		UnitDataObject thisData = ClientData.GetUnitData(id);
		UnitDataObject thisUnit = ClientData.GetUnitData(id);
		// The reward shown is GetKP(1) for that unit, formatted into the reward caption along with
		// the Karma caption.
		string saleKPPrice = thisUnit.GetKP(1).ToString();
		// First of two confirmations: accepting opens the second through AcceptDismiss.
		BaseLobbyMode.instance.OpenMsg(Caption.Get("TeamDismissTitle"), 
		                               Caption.Get("TeamDismissCaption") + "\n" + 
		                               string.Format(Caption.Get("TeamDismissReward"), saleKPPrice, Caption.Get("Karma")), 
		                               new MessagePage.Callback(AcceptDismiss), null);
	}

	/// <summary>
	/// 开启单一回馈提货团物品分解界面
	/// </summary>
	public void AcceptDismiss(GameObject go)
	{
		StopCoroutine("AcceptingDismiss");
		StartCoroutine("AcceptingDismiss");
	}
	
	private IEnumerator AcceptingDismiss()
	{
		// Waits 0.3 s so the first message can close before the second opens.
		yield return new WaitForSeconds(0.3f);
		int unitID = tempGiftObj.gift.value;
		UnitDataObject thisData = ClientData.GetUnitData(unitID);
		UnitDataObject thisUnit = ClientData.GetUnitData(unitID);
		string saleKPPrice = thisUnit.GetKP(1).ToString();
		// Second confirmation; accepting it calls DismissGiftUnit, which performs the dismissal.
		BaseLobbyMode.instance.OpenMsg(Caption.Get("TeamDismissTitle"), 
		                               Caption.Get("TeamDismissDoubleCaption") + "\n" + 
		                               string.Format(Caption.Get("TeamDismissReward"), saleKPPrice, Caption.Get("Karma")), 
		                               new MessagePage.Callback(DismissGiftUnit), null);
	}
	/// <summary>
	/// 调用分解回馈提货团中的单一Unit
	/// </summary>
	/// <param name="go">切换的小窗口选项</param>
	public void DismissGiftUnit(GameObject go)
	{
		// Does nothing when no gift is pending, for example after a finished dismissal cleared it.
		if(tempGiftObj == null)
		{
			return;
		}

		newLength = 0;

		//遍历卡片列表做判断
		cardPosition = 0;
		for(int i = 0; i < ClientData.instance.giftslistsObj.Count; ++i)
		{
			if(ClientData.instance.giftslistsObj[i].giftID.Equals(tempGiftObj.giftID))
			{
				cardPosition = i;
				lastPosition = TheScroll.transform.localPosition;
				break;
			}
		}
		
		StopCoroutine("dismissGiftUnit");
		// Started by name so it can be stopped by name and does not run twice at once.
		StartCoroutine("dismissGiftUnit");
	}

	/// <summary>
	/// 分解单一物品
	/// </summary>
	private IEnumerator dismissGiftUnit()
	{
		// Sends DismissGiftUnit for tempGiftObj and checks both the transport result and the "ok"
		// field before refreshing.
		BaseLobbyMode.instance.OpenConnectingPage();

		Debug.Log("UID: " + ClientData.instance.UserData.UID + ", giftID: " + tempGiftObj.giftID);

		//get target card data, but from server, so it must wait.
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("giftID", tempGiftObj.giftID);

		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator response = ServerUtil.RESTCall("DismissGiftUnit", param, SRO);
		while (response.MoveNext())
		{
			yield return response.Current;
		}

		// Wrong, break...
		if (SRO.IsFailed)
		{
			Debug.LogWarning("dismiss one gift unit failed! [SRO]");
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		// Right, get...
		var thisResult = JsonMapper.ToObject<giftResult>(SRO.Result);
		if (!thisResult.result.Equals("ok"))
		{
			Debug.LogWarning("dismiss one gift unit failed! [result]" + thisResult.result);
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		// Closed before updateAll, which opens the connecting page again for its own fetch.
		BaseLobbyMode.instance.CloseConnectingPage();

		// update card & userdata
		updateAll();

		// updateAll only starts coroutines, so this runs before the refresh finishes.
		tempGiftObj = null;
		Debug.Log("dismiss one gift unit success~~!");
		yield return null;
	}

	/// <summary>
	/// 分解所有回馈提货团高星级卡
	/// </summary>
	public void DismissButSRUnit()
	{
		ButtonSFX.ins.Ok();
		// First of two confirmations before the bulk dismissal; each answer starts the next step.
		BaseLobbyMode.instance.OpenMsg(Caption.Get("TeamDismissTitle"), 
		                               Caption.Get("DismissButRare"), 
		                               new MessagePage.Callback(DismissButSRUnitAnsOne), null);
	}
	
	private void DismissButSRUnitAnsOne(GameObject go)
	{
		StopCoroutine("DismissButSRUnitDouble");
		StartCoroutine("DismissButSRUnitDouble");
	}

	private IEnumerator DismissButSRUnitDouble()
	{
		// The 0.25 s gap lets the first message close before the second opens.
		yield return new WaitForSeconds(0.25f);

		BaseLobbyMode.instance.OpenMsg(Caption.Get("TeamDismissTitle"), 
		                               Caption.Get("DismissButRareDouble"), 
		                               new MessagePage.Callback(DismissButSRUnitAnsTwo), null);
	}

	private void DismissButSRUnitAnsTwo(GameObject go)
	{
		StopCoroutine("dismissButSRUnit");
		StartCoroutine("dismissButSRUnit");
	}

	private IEnumerator dismissButSRUnit()
	{
		// Calls DismissButSRUnit after both confirmations, then refreshes the list and user data
		// in sequence.
		BaseLobbyMode.instance.OpenConnectingPage();
		yield return new WaitForSeconds(0.1f);
		
		//get target card data, but from server, so it must wait.
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator response = ServerUtil.RESTCall("DismissButSRUnit", param, SRO);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		// Wrong, break...
		if (SRO.IsFailed)
		{
			string errResult = Caption.Get(SRO.Result);
			// Falls back to the raw server text when it has no caption entry.
			if (string.IsNullOrEmpty(errResult))
			{
				errResult = SRO.Result;
			}
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), errResult, null);
			yield return null;
			
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		
		response = updateGiftList(false);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		// Passed false here, while the claim paths pass true.
		response = BaseLobbyMode.instance.UpdateUserData(false);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		yield return new WaitForSeconds(0.15f);
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	/// <summary>
	/// 更新卡片信息
	/// </summary>
	public void updateAll()
	{
		StopCoroutine("updateGiftList");
		// Starts the list fetch and the user-data refresh as parallel coroutines, without waiting
		// for either to finish.
		StartCoroutine(updateGiftList(true));
		StartCoroutine(BaseLobbyMode.instance.UpdateUserData(false));
	}
	
	/// <summary>
	/// 手动强制以动画移除遮罩
	/// <param name="donotMove"> 是否不移动 </param>
	/// <param name="finalPositionY"> 遮罩最终停止Y轴</param>
	/// <param name="bottomObj"> 是否出现在底部</param>
	/// </summary>
	private void EnforceResetPosition(bool donotMove, int finalPositionY = -20, bool bottomObj = false)
	{
		// Snaps the scroll back first unless told not to move or the target is at the bottom. Then
		// it tweens the scroll to Y = finalPositionY and the panel clip offset to the opposite Y
		// over 0.5 s. With the default -20, the position goes to y = -20 and the clip offset to y
		// = 20, so the visible area stays aligned with the moved content.
		if(!donotMove && !bottomObj)
		{
			TheScroll.ResetPosition();
		}
		//动态移动出现cell
		HOTween.To(TheScroll.transform, 0.5f, new TweenParms().Prop("localPosition", new Vector3(0, finalPositionY, 0)).Ease(EaseType.EaseInQuad));
		HOTween.To(TheScroll.GetComponent<UIPanel>(), 0.5f, new TweenParms().Prop("clipOffset", new Vector2(0, -finalPositionY)).Ease(EaseType.EaseInQuad));

		if(!bottomObj)
		{
			TheGrid.repositionNow = true;
		}
		else
		{
			// For a bottom target the grid is laid out at once as well as flagged for
			// repositioning.
			TheGrid.Reposition();
			TheGrid.repositionNow = true;
		}
	}


	/// <summary>
	/// 更新标题
	/// </summary>
	public void UpdateGiftCap()
	{
		if(GiftCapLabel == null)
		{
			return;
		}

		// Shows the current count over the max caption; 12 gifts give "12/" followed by the
		// GiftCap_Max text.
		GiftCapLabel.text = giftCount.ToString() + "/" + Caption.Get("GiftCap_Max");
	}

	/// <summary>
	/// 拆封按钮显示选择列表
	/// </summary>
	public void OpenCategoryList()
	{
		if(CategoryListPage == null)
		{
			return;
		}
		// Shows the category list; ChoseReceiveCategory is called from its buttons.
		CategoryListPage.SetActive(true);
	}

	/// <summary>
	/// 关闭所有类型选择列表
	/// </summary>
	public void CloseCategoryList()
	{
		if(CategoryListPage == null)
		{
			return;
		}
		CategoryListPage.SetActive(false);
	}

	/// <summary>
	/// 选择领取种类
	/// </summary>
	public void ChoseReceiveCategory(GameObject categoryBtn)
	{
		// A null button shows an error message and sends no request.
		if(categoryBtn == null)
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), Caption.Get("btnCallbackError"), null);
			return;
		}
		
		StopCoroutine("receiveGiftByType");
		// The button's GameObject name is sent as the category, so button names must match the
		// server's category names.
		StartCoroutine(receiveGiftByType(categoryBtn.name));
	}

	/// <summary> 依据类型领取 </summary>
	private IEnumerator receiveGiftByType(string categoryName)
	{
		// click lock
		isLockRAButUnit = true;

		// Sets the lock shared with ReceiveAllButUnit before the request.
		BaseLobbyMode.instance.OpenConnectingPage();
		yield return new WaitForSeconds(0.15f);
		
		//get target card data, but from server, so it must wait.
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("category", categoryName);
		
		ServerResponseObject SRO = new ServerResponseObject();
		// Calls GetAllGiftByCategory, then follows the same steps as the claim-all path: snapshot,
		// refresh, unit queue, preload and reveal.
		IEnumerator response = ServerUtil.RESTCall("GetAllGiftByCategory", param, SRO);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		
		// Wrong, break...
		if (SRO.IsFailed)
		{
			string errResult = Caption.Get(SRO.Result);
			if (string.IsNullOrEmpty(errResult))
			{
				errResult = SRO.Result;
			}
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), errResult, null);
			yield return null;
			
			BaseLobbyMode.instance.CloseConnectingPage();
			isLockRAButUnit = false;
			yield break;
		}

		// Unlike the claim-all path, the "ok" field and unitAddFail are not checked here; the
		// parsed result goes straight to UnitGiftQueue.
		var result = JsonMapper.ToObject<giftResult>(SRO.Result);

		// 利用变数暂时储存，后续需要处理unitQueue里的内容.
		BaseLobbyMode.instance.oldGiftList = ClientData.instance.giftslistsObj;
		
		// 更新礼物信息
		StopCoroutine("updateGiftList");
		response = updateGiftList(false);
		while (response.MoveNext())
		{
			yield return response.Current;
		}

		BaseLobbyMode.instance.oldUnitLibrary = new List<UnitLibraryObj>(ClientData.instance.UserData.unitsLibrary);
		BaseLobbyMode.instance.oldUnits = new List<UnitObject>(ClientData.instance.UserData.units);
		response = BaseLobbyMode.instance.UpdateUserData(true);
		while (response.MoveNext())
		{
			yield return response.Current;
		}
		BaseLobbyMode.instance.UnitGiftQueue(result);
		// calling pre-loader...
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadRecevieAllGifts(BaseLobbyMode.instance.limitCount, BaseLobbyMode.instance.unitQueue));
		
		while (true)
		{
			yield return new WaitForSeconds(0.08f);
			
			float dlProgress = AssetManager.GetInstance().GetDLProgress();
			if ((dlProgress > 0f) && (dlProgress < 1f) && !BaseLobbyMode.instance.isWindowOpen())
				BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
			BaseLobbyMode.instance.SetWindowProgress(dlProgress);
			BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
			
			if (AssetManager.GetInstance().DoneLoading())
				break;
		}
		
		if (BaseLobbyMode.instance.isWindowOpen())
		{
			BaseLobbyMode.instance.SetWindowProgress(1f);
			BaseLobbyMode.instance.CloseWindowPage();
		}

		yield return new WaitForSeconds(0.5f);
		// Shows queued units after the preload and a half-second pause, then closes the connecting
		// page and releases the lock.
		BaseLobbyMode.instance.CheckUnitQueue();
		BaseLobbyMode.instance.CloseConnectingPage();
		isLockRAButUnit = false;
		
		// reset...
		yield return null;
	}
	
	//} Server Call
	#endregion
}
