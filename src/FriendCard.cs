/*
 * Fills a player card in the social lists from one of three sources: a guild board message, a chat
 * post or a friend's user data. Each Setup copies name, level, UID, avatar and title ID into the
 * fields and draws the leader unit's portrait, rarity border and element icon. The user-data
 * overload also shows accept and reject buttons for non-friends or channel and delete buttons for
 * friends, and can show how long ago the user was active. RefreshMsg only replaces the message
 * text.
 */
using UnityEngine;
using System;

public class FriendCard : SNSCardObject
{
	public UILabel FriendNameLabel;
	public UnitsCard LeaderUnit;
	public UILabel MsgLabel;
	public UILabel TimeLabel;
	public int Lv;
	public string UID;
	public System.DateTime lastLogin;
	public UIButton ChannelBtn;
	public UIButton DeleteBtn;
	public UIButton AcceptBtn;
	public UIButton RejectBtn;

	//使用者同步的稱號ID
	public int titleID = -1;
	// Use this for initialization
	void Start () {
	}

	// Update is called once per frame
	void Update () {
	
	}

	public void Setup (GuildBoardMessage data) {
				
		//名稱
		if (FriendNameLabel != null)
		FriendNameLabel.text = data.name;

		//訊息文字
		if (MsgLabel != null)
		MsgLabel.text = data.msg;

		//問候時間
		if (TimeLabel != null){
			DateTime msgDate = new DateTime();
			// DateTime.Parse throws on text it cannot read; in the format, "d" gives the day
			// without a leading zero.
			msgDate = DateTime.Parse(data.createdAt);
			TimeLabel.text = string.Format("{0:yyy/MM/d HH:mm}",msgDate);
		}

		//當前選擇等級
		Lv = data.lv;		
		//使用者UID
		UID = data.UID;
		//使用者Avatar
		ao = data.avatarInfo.ToAvatarObject();

		//設定稱號碼
		titleID = data.titleID;

		//當前選擇等級
		LeaderUnit.LvLabel.text = "等级." + Lv.ToString();
		
		//設定隊長圖像	
		int lID = data.team[0];
		// Leader IDs below 2000 with an avatar draw the custom avatar; otherwise the unit sprite
		// is drawn by ID; team must have at least one entry.
		if( lID < 2000 && ao != null){
			//使用自訂vatar
			LeaderUnit.unitSprite.Setup(ao);
		}else{
			//使用以前的
			LeaderUnit.unitSprite.Setup(lID,false);
		}
		
		//星等
		UnitDataObject unitData = ClientData.GetUnitData(lID);
		// Rarity, border and element are set only when unit data exists; otherwise the leader
		// widgets keep their previous values.
		if(unitData != null){
			//設定角色星等
			LeaderUnit.Rare.star = unitData.rare ;			
			//設定角色頭像外框
			LeaderUnit.SetBorder(unitData.rare);
			//元素屬性設定
			string ele_s = UnitsCard.GetElementSpriteName(unitData.GetElement());
			if(!string.IsNullOrEmpty(ele_s)){
				LeaderUnit.ElementSprite.spriteName = ele_s;
			}
			// The element icon is hidden when no sprite name exists for the element.
			LeaderUnit.ElementSprite.gameObject.SetActive(!string.IsNullOrEmpty(ele_s));
		}//		end if(unitData != null)
	}

	/// <summary>
	/// Same steps as the board-message overload, except the avatar object is used directly instead
	/// of converted.
	/// </summary>
	public void Setup (ChatPostObject data) {
		//名稱
		if (FriendNameLabel != null)
		FriendNameLabel.text = data.name;
		
		//訊息文字
		if (MsgLabel != null)
			MsgLabel.text = data.msg;
		
		//問候時間
		if (TimeLabel != null){
			DateTime msgDate = new DateTime();
			msgDate = DateTime.Parse(data.createdAt);
			TimeLabel.text = string.Format("{0:yyy/MM/d HH:mm}",msgDate);
		}
		
		//當前選擇等級
		Lv = data.lv;		
		//使用者UID
		UID = data.userID;
		//使用者Avatar
		ao = data.avatarInfo;

		//選單等級設定
		LeaderUnit.LvLabel.text = "等级." + Lv.ToString();

		//稱號ID
		titleID = data.titleID;

		//設定隊長圖像	
		int lID = data.team[0];
		if( lID < 2000 && ao != null){
			//使用自訂vatar
			LeaderUnit.unitSprite.Setup(ao);
		}else{
			//使用以前的
			LeaderUnit.unitSprite.Setup(lID,false);
		}
		
		//星等
		UnitDataObject unitData = ClientData.GetUnitData(lID);
		if(unitData != null){
			//設定角色星等
			LeaderUnit.Rare.star = unitData.rare ;			
			//設定角色頭像外框
			LeaderUnit.SetBorder(unitData.rare);
			//元素屬性設定
			string ele_s = UnitsCard.GetElementSpriteName(unitData.GetElement());
			if(!string.IsNullOrEmpty(ele_s)){
				LeaderUnit.ElementSprite.spriteName = ele_s;
			}
			LeaderUnit.ElementSprite.gameObject.SetActive(!string.IsNullOrEmpty(ele_s));
		}//		end if(unitData != null)
	}

	/// <summary>
	/// Returns false, leaving the fields unchanged, when no user data is found for the UID or it
	/// has no leader; returns true once the card is filled.
	/// </summary>
	public bool Setup(string friendUID, AvatarObject aObj, bool showLastTime, UserDataObject uObj = null, string msg="", bool isSearchResult = false)
	{
		if (uObj == null)
			uObj = ClientData.instance.GetUserDataWithUID(friendUID);
		if (uObj == null)
			return false;
		
		UnitObject lead = uObj.GetLeader();
		int mainUnitID = UserDataObject.GetMainUnitID(uObj);
		string name = uObj.GetUnitObjByID(mainUnitID).GetLocalName();
		
		if (lead == null)
			return false;
		int lID = lead.id;
		UID = friendUID;
		Lv = lead.GetLv();
		ao = aObj;
		titleID = uObj.titleID;
		
		if (ao != null)
		{
			// An avatar's name overrides the main unit's local name.
			name = ao.name;
		}
		
		LeaderUnit.Setup(lID, UnitCardType.onlyhead, false, false, UID,ao);
		// The player's own main unit hides its unit name.
		if (UnitDataObject.IsMyMainUnit(lID))
			LeaderUnit.NameLabel.text = string.Empty;
		LeaderUnit.LvLabel.text = "等级." + Lv.ToString();
		LeaderUnit.Rare.star = ClientData.GetUnitData(lID).rare;
		LeaderUnit.SetBorder(ClientData.GetUnitData(lID).rare);
		
		DateTime nowTime = ClientData.GetApproxServerTime();
		
		
		// lastLogin comes from the last AP update converted to local time, while nowTime is the
		// approximate server time.
		lastLogin = ClientData.ServerTimeToLocalTime(uObj.lastAPUpdate);
		
		//好友實作
		if (!ClientData.instance.UserData.friends.Contains(this.UID))
		{
			// Non-friends get a request card; with an avatar and outside search results, the name
			// reads as the From caption, then the name, then the Request caption.
			if (ao != null && !isSearchResult)
			{
				FriendNameLabel.text = Caption.Get("From") + ao.name + Caption.Get("Request");
			}
			else
			{
				FriendNameLabel.text = name;
			}

			if (MsgLabel != null)
				MsgLabel.text = msg;

			if (AcceptBtn != null)
				AcceptBtn.gameObject.SetActive(true);
			if (RejectBtn != null)
				RejectBtn.gameObject.SetActive(true);
			if (ChannelBtn != null)
				ChannelBtn.gameObject.SetActive(false);
			if (DeleteBtn != null)
				DeleteBtn.gameObject.SetActive(false);
		}
		else
		{
			FriendNameLabel.text = name;

			if (MsgLabel != null)
				MsgLabel.text = string.Empty;

			if (AcceptBtn != null)
				AcceptBtn.gameObject.SetActive(false);
			if (RejectBtn != null)
				RejectBtn.gameObject.SetActive(false);
			if (ChannelBtn != null)
				ChannelBtn.gameObject.SetActive(true);
			if (DeleteBtn != null)
				DeleteBtn.gameObject.SetActive(true);
		}

		if (TimeLabel != null)
		{

			//時間換算
			if(showLastTime)
			{
				// "{0:#}" rounds to a whole number: 30 hours gives 1.25 days and "1天前", 90 minutes
				// gives 1.5 hours and "2小時前", and anything under an hour (or negative) shows "現在".
				TimeSpan span = new TimeSpan((long)(nowTime.Ticks - lastLogin.Ticks));
				
				if(span.TotalDays >= 1d)
				{
					TimeLabel.text = string.Format("{0:#}",span.TotalDays)+ "天前";
				}else if(span.TotalHours >= 1d){	
					TimeLabel.text = string.Format("{0:#}",span.TotalHours) + "小時前";	
				}else{
					TimeLabel.text = "現在";
				}
			}
		}


		return true;
	}
	
	//替換顯示的訊息 msg
	public void RefreshMsg(string msg)
	{
		if (MsgLabel != null)
			MsgLabel.text = msg;
	}
}
