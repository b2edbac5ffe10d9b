/*
 * Runs the friend search page. Opening it fetches the player's invite code and a list of suggested
 * friends, and a search looks up users by an entered id. Both paths hand a UID list to
 * CreateNewList, which fetches user data and avatars, preloads leader units and rebuilds the
 * FriendCard objects in the grid. The shared flags isSuggest and hasResult decide the title and
 * the empty-result text. Tapping a card opens an input dialog whose confirm callback sends an
 * invite to the stored TargetUID.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class SearchFriendsPage : UIFramePage {

	public UIScrollView TheScroll;
	public UIGrid TheGrid;
	public GameObject CardPrefab;
	public UIInput searchFirendInput;

	/// <summary>
	/// Holds the card GameObjects currently in the grid. clearSearchResultList destroys them and
	/// creates the list on first use.
	/// </summary>
	private List<FriendCard> searchList;
	public UILabel ResultTitleLabel;
	public bool hasSearchResult = false;
	public UILabel NoneSearchResultLabel;

	public GameObject InvitationObj;
	public UILabel MyInviteCodeLabel;
	public UILabel UserIDLabel;
	public bool canUseInviteCode = true;

	/// <summary>
	/// Holds the last searched text, which is inserted into the no-result message.
	/// </summary>
	private string forAnsFUID = string.Empty;
	/// <summary>
	/// Set by SendMakeFriendRequest and read later by adding, once the dialog is confirmed. When it
	/// is empty, adding exits without a request.
	/// </summary>
	private string TargetUID;

	private bool isSuggest = false;
	private bool hasResult = false;

	//Start is called before the first frame update
	void Start () {
		ClientData.MasterDataSwitcher master = ClientData.GetMasterData();
		if (master != null && master.canUseInvitation) {
			openInviteCode(true);
		} else {
			openInviteCode(false);
		}
	}
	
	//Update is called once per frame
	void Update (){
	}
	
	public override void OnOpen(string[] param){

		GetInviteCode();
		if(!string.IsNullOrEmpty(ClientData.instance.UserData.publicID)){
			UserIDLabel.text = ClientData.instance.UserData.publicID;
		}

		StopCoroutine("getSuggestFriends");
		StartCoroutine(getSuggestFriends());

		base.OnOpen(param);
	}

	public override void OnClose() {
		base.OnClose();
	}

	private void UpdateResultLabel() {
		// Without results this also clears the cards. The search message formats the searched id
		// into its caption.
		ResultTitleLabel.text = (isSuggest)? Caption.Get("RecommendedFriends_Title") : Caption.Get("SearchFriendResult");
		NoneSearchResultLabel.gameObject.SetActive(!hasResult);
		if (!hasResult) {
			clearSearchResultList();
			NoneSearchResultLabel.text = (isSuggest)? Caption.Get("NoneRecommendedFriendsResult") : string.Format(Caption.Get("NoneSearchFriendResult"), forAnsFUID);
		}
	}

	private IEnumerator getSuggestFriends() {
		BaseLobbyMode.instance.OpenConnectingPage();

		isSuggest = true;
		UnitObject mainUO = ClientData.instance.UserData.units.Find(x => UnitDataObject.IsMyMainUnit(x.id));

		Dictionary<string,object> param = new Dictionary<string, object>();
		param.Add("UID" , ClientData.instance.UserData.UID);
		// SuggestFriends receives the user's UID and the level of the unit IsMyMainUnit matches.
		param.Add("level" , mainUO.GetLv());

		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("SuggestFriends", param, SRO);
		// Pumps the inner enumerator by hand, yielding each Current so Unity waits on whatever the
		// REST call yields.
		while (e.MoveNext()) {
			yield return e.Current;
		}
		// A failed call counts as no result and shows the empty-suggestion text.
		hasResult = !SRO.IsFailed;
		if (SRO.IsFailed) {
			UpdateResultLabel();
			BaseLobbyMode.instance.CloseConnectingPage();
		} else {
			// The result is parsed as a JSON array of UID strings.
			List<String> UIDList = JsonMapper.ToObject<List<String>>(SRO.Result);
			e = CreateNewList(UIDList, true);
			while (e.MoveNext()) {
				yield return e.Current;
			}
			BaseLobbyMode.instance.CloseConnectingPage();
		}
		yield break;
	}

	public void SearchFriends() {
		ButtonSFX.ins.Ok();
		StopCoroutine("searchFriend");
		StartCoroutine(searchFriend(searchFirendInput.value));
	}

	private IEnumerator searchFriend(string fUID) {
		isSuggest = false;
		BaseLobbyMode.instance.OpenConnectingPage();

		// Old cards are removed before the request, so earlier results are not visible while
		// waiting.
		clearSearchResultList();

		forAnsFUID = fUID;

		Dictionary<string,object> param = new Dictionary<string, object>();
		param.Add("f0" , fUID);
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator e2 = ServerUtil.RESTCall("FetchUserUID", param, sro);
		while (e2.MoveNext()) {
			yield return e2.Current;
		}

		if (sro.IsFailed) {
			Debug.Log("fail");
		} else {
			List<String> sList = JsonMapper.ToObject<List<String>>(sro.Result);
			IEnumerator e = CreateNewList(sList, false);
			while (e.MoveNext()) {
				yield return e.Current;
			}
		}

		BaseLobbyMode.instance.CloseConnectingPage();
		yield break;
	}

	private IEnumerator CreateNewList(List<String> UIDList, bool isSuggest) {
		// Both enumerators are created first and then drained in order, user data before avatars.
		// Their results are read back from FetchUserDataCache and FetchAvatarCache.
		IEnumerator e = ClientData.instance.FetchUserData(UIDList, ManageFriendsPage.friendIgnoreArr);
		IEnumerator e2 = ClientData.instance.FetchAvatar(UIDList, new ServerResponseObject());
		while (e.MoveNext()) {
			yield return e.Current;
		}
		while (e2.MoveNext()) {
			yield return e2.Current;
		}

		// With no fetched users, the empty message is shown and the connecting page is closed
		// here.
		if (ClientData.instance.FetchUserDataCache == null || ClientData.instance.FetchUserDataCache.Length < 1) {
			hasResult = false;
			UpdateResultLabel();
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		// Collects distinct leader unit ids, skipping users without units and leaders matching
		// IsMyMainUnit. For example, leaders 5, 5 and 8 preload [5, 8].
		List<int> idToPreload = new List<int> ();
		foreach(UserDataObject udo in ClientData.instance.FetchUserDataCache) {
			if (udo.units == null || udo.units.Count < 1) continue;

			UnitObject uo = udo.GetLeader();
			if (uo == null || UnitDataObject.IsMyMainUnit(uo.id)) continue;

			if (!idToPreload.Contains(uo.id)) {
				idToPreload.Add(uo.id);
			}
		}
		e = AssetManager.GetInstance().PreLoadUnits(idToPreload);
		while (e.MoveNext()) {
			yield return e.Current;
		}

		hasResult = true;
		clearSearchResultList();
		if (TheScroll != null) {
			TheScroll.ResetPosition();
		}
		// Players without units are skipped; the empty message shows only if no card is made.
		foreach(UserDataObject udo in ClientData.instance.FetchUserDataCache) {
			if(udo.units == null || udo.units.Count < 1) {
				continue;
			}
			// Runs for every user with units, switching the label out of its empty state while
			// hasResult is true.
			UpdateResultLabel();

			AvatarObject ao = null;
			// Linear match by UID. ao stays null when no avatar matches and is passed to Setup as
			// is.
			foreach(AvatarObject ava in ClientData.instance.FetchAvatarCache) {
				if(ava.UID.Equals(udo.UID)) {
					ao = ava;
					break;
				}
			}
			
			FriendCard fc = CreateFreindCard();
			// The card joins searchList only after Setup succeeds. On a cast failure it is removed
			// and destroyed, so the grid and the list stay in step.
			try {
				fc.Setup(udo.UID, ao , false , udo, string.Empty, true);
				searchList.Add(fc);
			} catch(InvalidCastException e3) {
				Debug.LogWarning("error: " + e3.ToString());
				if (searchList.Contains(fc)){
					searchList.Remove(fc);
				}
				fc.gameObject.SetActive(false);
				Destroy(fc.gameObject);
			}
		}
		// When every user was skipped or failed Setup, the empty message is shown after all.
		if (searchList.Count < 1) {
			hasResult = false;
			UpdateResultLabel();
		}
		// Asks the grid to lay out the new children; the scroll is reset again afterwards to
		// match.
		TheGrid.repositionNow = true;
		if (TheScroll != null) {
			TheScroll.ResetPosition();
		}

		yield break;
	}

	public void MakeFriend(GameObject go){
		ButtonSFX.ins.Ok();
		FriendCard c = go.GetComponent<FriendCard>();
		
		// Ignores the player's own card. Existing friends get an error message instead of a
		// request.
		if(c == null || c.UID.Equals(ClientData.instance.UserData.UID))
			return;
		if(ClientData.instance.UserData.friends.Contains(c.UID)){
			//Friend already
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), String.Format(Caption.Get("WithFriendship"), c.FriendNameLabel.text), null);
			return;
		}
		SendMakeFriendRequest(c.UID, c.FriendNameLabel.text, c.Lv);
	}

	public void SendMakeFriendRequest(string fUID, string fName, int fLV){
		TargetUID = fUID;
		BaseLobbyMode.instance.OpenInputMsg(string.Format(Caption.Get("AddFriendTip"), fName, fLV), Caption.Get("AddFriendTitle"), 
		                                    SendFriendRequest,
		                                    null,
		                                    Caption.Get("AddFriendPosting"),
		                                    30,
		                                    true);
	}
	
	public void SendFriendRequest(GameObject go) {
		MessagePage mp = go.GetComponent<MessagePage>();
		
		if(mp == null) {
			Debug.LogWarning("Wrong type. MessagePage is missing");
			return;
		}
		
		// Uses the dialog's typed text, falling back to the default posting caption when the
		// dialog has no input box.
		string writeMsg = ((mp.InputBox != null)?mp.InputBox.label.text:Caption.Get("AddFriendPosting"));
				
		StopCoroutine("adding");
		StartCoroutine(adding(writeMsg));
	}
	
	IEnumerator adding(string giveMsg = ""){
		if (string.IsNullOrEmpty(TargetUID)) {
			yield break;
		}

		BaseLobbyMode.instance.OpenConnectingPage();

		Dictionary<string,object> param = new Dictionary<string, object>();
		// The owner is sent as LocalDataCache.seqID, while the target is a UID.
		param.Add("owner" , ClientData.instance.LocalDataCache.seqID);
		param.Add("target" , TargetUID);
		param.Add("message" , giveMsg);

		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("Invite", param, SRO);
		while (e.MoveNext()) {
			yield return e.Current;
		}

		BaseLobbyMode.instance.CloseConnectingPage();
		if(SRO.IsFailed){
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Net_Error"), Caption.Get("Cant_Send_Msg"), null);
		}else{
			string ans = SRO.Result;
			// Result "2" means the target is the player, "1" means a reply is pending, and any
			// other result is reported as success.
			if(ans == "2"){//can't Add myself
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("CanNotBefriendSelf"), null);
			} else if(ans == "1"){
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("BefriendWaitForReply"), null);
			}else{
				Debug.Log(ans);
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Success"), Caption.Get("FriendRequestSent"), null);
			}
		}
	}
	
	public void openInviteCode(bool open){
		canUseInviteCode = open;
		if (InvitationObj != null) {
			InvitationObj.SetActive(canUseInviteCode);
		}
	}
	
	public void GetInviteCode(){
		StopCoroutine("gettingInviteCode");
		StartCoroutine(gettingInviteCode());
	}
	
	IEnumerator gettingInviteCode(){

		BaseLobbyMode.instance.OpenConnectingPage();
		
		Dictionary<string,object> param = new Dictionary<string, object>();
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("GetInviteCode", param, SRO);
		while (e.MoveNext()) {
			yield return e.Current;
		}

		BaseLobbyMode.instance.CloseConnectingPage();
		
		if(SRO.IsFailed){
			// On failure the label shows an error caption built with the returned result.
			MyInviteCodeLabel.text = Caption.Get("error_WithCode", SRO.Result);
			yield break;
		}else{
			MyInviteCodeLabel.text = SRO.Result;
		}
	}

	// Clear all search results
	public void clearSearchResultList() {
		if (searchList == null) {
			searchList = new List<FriendCard>();
		}

		foreach(FriendCard sc in searchList) {
			Destroy(sc.gameObject);
		}
		searchList.Clear();
	}

	public FriendCard CreateFreindCard() {
		// Parents the new card to the grid and resets its local transform before activating it.
		// The returned component is whatever FriendCard the prefab carries.
		GameObject go = GameObject.Instantiate(CardPrefab) as GameObject;
		TheGrid.AddChild(go.transform);
		MiscUtilities.ResetLocalTransformation(go.transform);
		go.SetActive(true);
		return go.GetComponent<FriendCard>();
	}

	public void OpenInviteCodeHint(){
		ButtonSFX.ins.Open();
		BaseLobbyMode.instance.OpenMsg(Caption.Get("InviteCode"), Caption.Get("InviteCodeMsg_Base"), null);
	}
}
