/*
 * Lists open raid rooms for a chosen region and quest pair, and lets the player join a listed
 * room, look up a room by its ID, or auto-join. OnOpen builds the pair list and pick index.
 * openList then starts OpeningList, which loads the region's raid data if it is missing, queries
 * rooms into raidRooms, fetches host user data and avatars into ClientData caches, and rebuilds
 * the RaidCard objects. Every join goes through JoiningRaid: a JoinRoom REST call, a socket
 * connection, then a GetRoom call, where any failure shows an error and ends the coroutine.
 * ClientData.instance.raidCache carries the chosen room between these steps.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using System;

public class RaidSearchPage : UIFramePage {
	public TabPage RootTabPage;
	public UIScrollView TheScroll;
	public UIGrid TheGrid;
	public GameObject RaidCardPrefab;
	public UIInput InputRoomBox;
	public UILabel DiffLabel;

	/// <summary>
	/// Cards currently parented to TheGrid. clearList creates the list on first use, destroys the
	/// card objects and empties it.
	/// </summary>
	private List<RaidCard> raidList;
	/// <summary>
	/// Last room set loaded by QueryRaidRoom or SearchingRoom. UpdateRaidRooms builds cards from it
	/// and JoinRaid looks rooms up in it.
	/// </summary>
	public SocketUtil.RoomObject[] raidRooms;
	/// <summary>
	/// Each entry pairs a region ID (Key.Key) with a quest ID (Key.Value), which OpeningList passes
	/// to AcquireRaidData and QueryRaidRoom.
	/// </summary>
	private List<KeyValuePair<KeyValuePair<int, int>, QuestObject>> raidPairList;
	/// <summary>
	/// Index into raidPairList for the current filter. OnOpen sets it only when an entry matches
	/// the most suitable quest; otherwise it keeps its previous value.
	/// </summary>
	private int raidPairListPickIndex = -1;

	void Start () {
	}

	void Update () {
	}

	/// <summary>
	/// Copies the raid quest dictionary into a list so entries can be reached by index, and records
	/// the index of the entry whose region and quest IDs both equal the best quest's. For example,
	/// with entries (1,3),(2,5) and best quest (2,5), the pick index becomes 1.
	/// </summary>
	public override void OnOpen (string[] param) {
		raidPairList = new List<KeyValuePair<KeyValuePair<int, int>, QuestObject>>();
		var dict = QuestGroupObject.GetCurrentRaidQuest();

		var mostOK = QuestGroupObject.GetMostOKRaidQuest();
		var i = 0;
		foreach(KeyValuePair<KeyValuePair<int, int>, QuestObject> pair in dict)
		{
			raidPairList.Add(pair);
			if (pair.Key.Key == mostOK.Key.Key)
			{
				if (pair.Key.Value == mostOK.Key.Value)
				{
					raidPairListPickIndex = i;
				}
			}
			i++;
		}

		// openList only starts a coroutine, so listing finishes over later frames.
		openList();
		base.OnOpen(param);
	}

	public override void OnClose () {
		// Destroys the cards so a reopened page starts with an empty grid.
		clearList();
		base.OnClose();
	}

	public void ResetScroll() {
		if (TheScroll != null) {
			TheScroll.ResetPosition();
		}
	}
	public void SearchRoom()
	{
		ButtonSFX.ins.Ok();

		string roomUID = string.Empty;
		roomUID = InputRoomBox.value;
		if (string.IsNullOrEmpty(roomUID))
		{
			return;
		}
		// The prefix gives the same key format EnterWaitingRoom builds and that rooms carry as
		// roomUID; an empty box returns after only the click sound.
		roomUID = "RoomUID"+roomUID;
		StopCoroutine("SearchingRoom");
		StartCoroutine(SearchingRoom(roomUID));
	}

	public void AutoJoin()
	{
		ButtonSFX.ins.Ok();
		
		StopCoroutine("JoiningAuto");
		// Started by name so the StopCoroutine call just above can cancel an earlier auto-join
		// that is still running.
		StartCoroutine("JoiningAuto");
	}

	public void EnterWaitingRoom(RaidCard roomInfo)
	{
		ButtonSFX.ins.Ok();
		
		// JoinRaid compares this prefixed key against each room's roomUID.
		JoinRaid("RoomUID"+roomInfo.roomID);
	}
	
	public void RefreshRaidList()
	{
		ButtonSFX.ins.Ok();
		
		openList();
	}
	
	public void FilterRaidList()
	{
		ButtonSFX.ins.Ok();
		
		// Cycles to the next region and quest pair, wrapping to 0 past the end. With three pairs
		// the index runs 0, 1, 2, 0.
		raidPairListPickIndex++;
		if (raidPairListPickIndex >= raidPairList.Count) {
			raidPairListPickIndex = 0;
		}
		UpdateFilterLabel();

		openList();
	}

	public void UpdateFilterLabel() {
		// The caption key comes from the index; index 2 reads "QuestDiff_2".
		DiffLabel.text = Caption.Get("QuestDiff_"+raidPairListPickIndex.ToString());
	}
	
	public void openList () {
		clearList();

		StopCoroutine("OpeningList");
		StartCoroutine(OpeningList());
	}

	public void clearList() {
		if (raidList == null) {
			raidList = new List<RaidCard>();
		}
		foreach (RaidCard element in raidList) {
			Destroy(element.gameObject);
		}
		raidList.Clear();
	}

	/// <summary>
	/// Nested coroutines are stepped with MoveNext and their yielded values passed up, so they run
	/// inside this coroutine rather than as separate ones. The connecting page stays open until the
	/// rooms are listed.
	/// </summary>
	IEnumerator OpeningList() {
		Debug.Log("OpeningList");
		BaseLobbyMode.instance.OpenConnectingPage();

		var quest = raidPairList[raidPairListPickIndex];
		var regionId = quest.Key.Key;
		if (!ClientData.instance.raidDataList.ContainsKey(regionId))
		{
			IEnumerator acquiring = ClientData.AcquireRaidData(regionId);
			while (acquiring.MoveNext()) {
				yield return acquiring.Current;
			}
		}
		IEnumerator querying = QueryRaidRoom(regionId, quest.Key.Value, 0);
		while (querying.MoveNext()) {
			yield return querying.Current;
		}

		UpdateFilterLabel();
		UpdateRaidRooms();
		BaseLobbyMode.instance.CloseConnectingPage();
		Debug.Log("OpeningList Done");
	}

	/// <summary>
	/// Asks the server for rooms of one area and quest, with difficulty passed in (callers use 0).
	/// On failure the message callback closes InitPrefab and loads scene index 0.
	/// </summary>
	IEnumerator QueryRaidRoom(int areaID, int questID, int difficulty) {
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("areaID", areaID);
		param.Add("questID", questID);
		param.Add("difficulty", difficulty);

		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator step = ServerUtil.RESTCall("ListRooms", param, sro);
		while (step.MoveNext()) {
			yield return step.Current;
		}

		if (sro.IsFailed) {
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", new string[]{sro.Result}), (GameObject go) => {
				InitPrefab.Close();
				Application.LoadLevel(0);
			});
			yield break;
		}

		Debug.Log("raid rooms :"+sro.Result);
		// The JSON reply is parsed as an array of RoomObject. Its host IDs drive the user-data and
		// avatar fetches that follow.
		raidRooms = JsonMapper.ToObject<SocketUtil.RoomObject[]>(sro.Result);
		
		var memberIDArr = new List<string>();
		foreach(var raidRoom in raidRooms) {
			memberIDArr.Add(raidRoom.hostID);
		}
		// The callback clears raidUserDataCache first, so a null or empty result leaves it null
		// instead of holding hosts from an earlier query.
		step = ClientData.instance.FetchUserData(memberIDArr, (List<UserDataObject> userDataList) => {
			ClientData.instance.raidUserDataCache = null;
			if (userDataList == null || userDataList.Count == 0)
				return;

			ClientData.instance.raidUserDataCache = userDataList;
		}, null, ManageFriendsPage.friendIgnoreArr, true);
		while (step.MoveNext()) {
			yield return step.Current;
		}
		
		// Same pattern as above for avatars: raidAvatarCache ends up null when nothing comes back.
		step = ClientData.instance.FetchAvatar(memberIDArr, (List<AvatarObject> avatarDataList) => {
			ClientData.instance.raidAvatarCache = null;
			if (avatarDataList == null || avatarDataList.Count == 0)
				return;
			
			ClientData.instance.raidAvatarCache = avatarDataList;
		}, null);
		while (step.MoveNext()) {
			yield return step.Current;
		}
		
		List<int> ids = GetHostsUnitIDs();
	}

	/// <summary>
	/// Takes, for each room whose host is in raidUserDataCache with a non-empty team -1 list, the
	/// first unit of that list. It keeps the unit unless IsMyMainUnit returns true for it.
	/// </summary>
	List<int> GetHostsUnitIDs() {
		List<int> ids = new List<int>();
		foreach (var room in raidRooms)
		{
			// raidUserDataCache is set to null by the fetch callback when no user data comes back,
			// so rooms are skipped when no hosts were fetched.
			if (ClientData.instance.raidUserDataCache == null)
			{
				continue;
			}
			var uo = ClientData.instance.raidUserDataCache.Find(item => item.UID == room.hostID);
			if (uo == null || uo.GetTeamList(-1) == null || uo.GetTeamList(-1).Count <= 0)
			{
				continue;
			}
			var unitID = uo.GetTeamList(-1)[0];
			if (!UnitDataObject.IsMyMainUnit(unitID))
			{
				ids.Add(unitID);
			}
		}
		return ids;
	}

	/// <summary>
	/// When several rooms share the ID, the last match wins. When none matches, raidCache keeps
	/// whatever it held, and JoiningRaid uses that.
	/// </summary>
	public void JoinRaid(string lobbyID) {
		foreach (var raid in raidRooms) {
			if (raid.roomUID == lobbyID) {
				ClientData.instance.raidCache = raid;
			}
		}

		StopCoroutine("JoiningRaid");
		StartCoroutine(JoiningRaid());
	}

	/// <summary>
	/// Adds one card per room without removing existing ones, so callers run clearList beforehand.
	/// repositionNow asks the grid to lay out the new children.
	/// </summary>
	void UpdateRaidRooms() {
		if (raidRooms == null)
		{
			return;
		}
		ResetScroll();
		foreach (var raid in raidRooms) {
			GameObject go = Instantiate(RaidCardPrefab) as GameObject;
			TheGrid.AddChild(go.transform);
			MiscUtilities.ResetLocalTransformation(go.transform);
			go.SetActive(true);
			RaidCard card = go.GetComponent<RaidCard>();
			card.Setup(raid);
			raidList.Add(card);
		}
		ResetScroll();
		TheGrid.repositionNow = true;
	}

	/// <summary>
	/// Joins the room in raidCache in three steps. The first is JoinRoom, then a socket connection,
	/// then GetRoom; each result is checked before the next step. On any failure it shows
	/// ConnectRaidFail with the reason and closes the connecting page.
	/// </summary>
	IEnumerator JoiningRaid() {
		BaseLobbyMode.instance.OpenConnectingPage();
		SocketUtil.RoomObject room = ClientData.instance.raidCache;
		
		ServerResponseObject sro2 = new ServerResponseObject();

		Dictionary<string, object> param2 = new Dictionary<string, object>();
		Debug.Log("Join Raid "+room.roomUID);
		param2.Add("roomUID", room.roomUID);
		IEnumerator joining = ServerUtil.RESTCall("JoinRoom", param2, sro2);
		while (joining.MoveNext()) {
			yield return joining.Current;
		}

		
		if (sro2.IsFailed) {
			Debug.Log("connect fail");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", new string[]{sro2.Result}), (GameObject go) => {});
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		Debug.Log("roomRes"+sro2.Result);
		room = JsonMapper.ToObject<SocketUtil.RoomObject>(sro2.Result);
		// A code in the JoinRoom reply other than an empty string is reported as the failure
		// reason.
		if (room.code != string.Empty) {
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", new string[]{room.code}), (GameObject go) => {});
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		
		// The room from the JoinRoom reply replaces the cached entry before the socket connects
		// with it.
		ClientData.instance.raidCache = room;
		SocketUtil.SocketResponse sockRes = new SocketUtil.SocketResponse();
		IEnumerator connecting = ConnectingRaid(room, sockRes);
		while (connecting.MoveNext()) {
			yield return connecting.Current;
		}
		
		// A non-zero socket error code aborts the join and is shown in the message.
		if (sockRes.error != 0) {
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", new string[]{sockRes.error.ToString()}), (GameObject go) => {});
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator getting = GettingRoom(ClientData.instance.raidCache.roomUID, sro);
		while (getting.MoveNext()) {
			yield return getting.Current;
		}
		Debug.Log("GettingRoom"+sro.Result);
		
		// An empty GetRoom result counts as a failure as well.
		if (sro.IsFailed || string.IsNullOrEmpty(sro.Result)) {
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", new string[]{sro.Result}), (GameObject go) => {});
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		
		// The room state returned by GetRoom replaces raidCache before this page closes and the
		// waiting page opens.
		ClientData.instance.raidCache = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);
		UIFrameManager.CloseURL(URL);
		UIFrameManager.GoURL("/raidwaitingpage/");
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	IEnumerator ConnectingRaid(SocketUtil.RoomObject raidCache, SocketUtil.SocketResponse res) {
		IEnumerator connecting = SocketUtil.Connecting(raidCache, res);
		while (connecting.MoveNext()) {
			yield return connecting.Current;
		}
	}
	
	/// <summary>
	/// Sends the room key together with the player's UID. The result or failure is left in the sro
	/// that the caller supplied.
	/// </summary>
	IEnumerator GettingRoom(string roomUID, ServerResponseObject sro) {
		Debug.Log("GettingRoom:"+roomUID);

		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("roomUID", roomUID);
		param.Add("UID", ClientData.instance.UserData.UID);
		IEnumerator calling = ServerUtil.RESTCall("GetRoom", param, sro);
		while (calling.MoveNext()) {
			yield return calling.Current;
		}
	}

	/// <summary>
	/// On success the single found room replaces raidRooms, so the grid and JoinRaid then see only
	/// that room. Host data and avatars are fetched as in QueryRaidRoom before the cards are
	/// rebuilt.
	/// </summary>
	IEnumerator SearchingRoom(string roomUID) {
		BaseLobbyMode.instance.OpenConnectingPage();
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator step = GettingRoom(roomUID, sro);
		while (step.MoveNext()) {
			yield return step.Current;
		}
		Debug.Log("SearchingRoom:"+sro.Result);

		if (!sro.IsFailed && !string.IsNullOrEmpty(sro.Result)) {
			var raidRoom = JsonMapper.ToObject<SocketUtil.RoomObject>(sro.Result);
			raidRooms = new SocketUtil.RoomObject[]{raidRoom};
			
			List<string> memberIDArr = new List<string>();
			foreach(var rm in raidRooms)
			{
				memberIDArr.Add(rm.hostID);
			}
			step = ClientData.instance.FetchUserData(memberIDArr, (List<UserDataObject> userDataList) => {
				ClientData.instance.raidUserDataCache = null;
				if (userDataList == null || userDataList.Count == 0)
					return;
				
				ClientData.instance.raidUserDataCache = userDataList;
			}, null, ManageFriendsPage.friendIgnoreArr, true);
			while (step.MoveNext()) {
				yield return step.Current;
			}

			step = ClientData.instance.FetchAvatar(memberIDArr, (List<AvatarObject> avatarDataList) => {
				ClientData.instance.raidAvatarCache = null;
				if (avatarDataList == null || avatarDataList.Count == 0)
					return;
				
				ClientData.instance.raidAvatarCache = avatarDataList;
			}, null);
			while (step.MoveNext()) {
				yield return step.Current;
			}
			
			clearList();
			UpdateRaidRooms();
		} else {
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectRaidFail", new string[]{sro.Result}), (GameObject go) => {});
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	IEnumerator JoiningAuto() {
		BaseLobbyMode.instance.OpenConnectingPage();
		
		// Uses the most suitable quest from QuestGroupObject, not the pair currently picked by the
		// filter.
		var quest = QuestGroupObject.GetMostOKRaidQuest();
		var regionId = quest.Key.Key;

		if (!ClientData.instance.raidDataList.ContainsKey(regionId)) {
			IEnumerator acquiring = ClientData.AcquireRaidData(regionId);
			while (acquiring.MoveNext()) {
				yield return acquiring.Current;
			}
		}

		IEnumerator querying = QueryRaidRoom(regionId, quest.Key.Value, 0);
		while (querying.MoveNext()) {
			yield return querying.Current;
		}

		SocketUtil.RoomObject randomRoom = null;

		// The loop keeps the last room with fewer than four members. With member counts 4, 2, 3 it
		// picks the third room.
		foreach(var room in raidRooms) {
			if (room.member.Count < 4) {
				randomRoom = room;
			}
		}

		if (randomRoom == null) {
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("RaidNotFound"), (GameObject go) => {});
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}

		// JoiningRaid reads the room from raidCache, so the choice is stored there first.
		ClientData.instance.raidCache = randomRoom;
		IEnumerator joining = JoiningRaid();
		while (joining.MoveNext()) {
			yield return joining.Current;
		}
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
}
