/*
 * Shows one guild member's row. Setup resolves the member's user data and fills name, job, title,
 * level, last-login age, days since joining and guild points. It shows the edit button only on the
 * local player's own row. Update watches msgLabelInput's selection: losing focus starts
 * CloseSubmitButton, which swaps the buttons back and restores originMsg unless isSubmitMsg ran in
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class KnightsMemberCard : MonoBehaviour
{
	public UILabel titleLabel;
	public UILabel nameLabel;
	public UILabel levelLabel;
	public UILabel joinDayLabel;
	public UILabel lastLoginLabel;
	public UILabel contributionLabel;
	public UnitsCard LeaderUnit;
	public UILabel msgLabel;
	public UIInput msgLabelInput;
	private bool isEditing = false;
	private bool isSubmit = false;
	private string originMsg;
	
	public GameObject editMsgButton;
	public GameObject submitMsgButton;
	public GameObject addFriendButton;
	
	public string UID;
	public UserDataObject userDataObj;
	public int Lv;
	AvatarObject ao;
	
	public bool Setup(string memberUID, AvatarObject aObj, UserDataObject uObj = null)
	{
		isEditing = false;

		// The UID lookup is only a fallback. A false return tells the caller no row could be
		// built, which also happens when the member has no leader unit.
		if (uObj == null)
			uObj = ClientData.instance.GetUserDataWithUID(memberUID);
		if (uObj == null)
			return false;
		
		userDataObj = uObj;
		
		editMsgButton.SetActive(memberUID == ClientData.instance.UserData.UID);
		submitMsgButton.SetActive(false);
		
		if (addFriendButton != null)
			addFriendButton.SetActive(memberUID != ClientData.instance.UserData.UID);
		
	 	
		
		UnitObject LeaderData = uObj.GetLeader() ;
		int mainUnitID = UserDataObject.GetMainUnitID(uObj);
		// The main unit's local name is only used when no avatar is passed in; otherwise the
		// avatar name replaces it.
		string nameStr = uObj.GetUnitObjByID(mainUnitID).GetLocalName();
		if (LeaderData == null)
			return false;
		
		int unit_id = LeaderData.id;
		UID = memberUID;
		Lv = LeaderData.GetLv();
		ao = aObj;
		if(ao != null)
			nameStr = ao.name;
		
		LeaderUnit.Setup(unit_id, UnitCardType.onlyhead, false, false, UID, ao, null);
		LeaderUnit.Rare.star = ClientData.GetUnitData(unit_id).rare;
		LeaderUnit.SetBorder(ClientData.GetUnitData(unit_id).rare);
		
		nameLabel.text = nameStr + "(" + Caption.Get("GuildJob" + uObj.guildJob) + ")";
		if( msgLabel != null )
		{
			msgLabel.text = uObj.selfIntro;
			originMsg = uObj.selfIntro;
		}
		if( lastLoginLabel != null )
		{
			DateTime serverTime = ClientData.GetApproxServerTime();
			DateTime localTime = ClientData.ServerTimeToLocalTime(uObj.lastAPUpdate);
			
			// Age of the last AP update against approximate server time. E.g. 30 hours gives
			// TotalDays 1.25, which "{0:#}" renders as 1. Anything under an hour takes the middle
			// branch.
			TimeSpan timeSpan = new TimeSpan(serverTime.Ticks - localTime.Ticks);
			
			lastLoginLabel.text = Caption.Get("LastLogin") + "：";
			
			if(timeSpan.TotalDays >= 1)
			{
				lastLoginLabel.text += String.Format("{0:#}",timeSpan.TotalDays) + "天前";
			}
			else if(timeSpan.TotalHours < 1)
			{
				lastLoginLabel.text += "現在";
			}
			else
			{
				lastLoginLabel.text += String.Format("{0:#}",timeSpan.TotalHours) + "小時前";
			}
		}
			
		// A titleID of -1 or below means no title, so the label is left empty.
		titleLabel.text = 
		uObj.titleID <= -1 ? string.Empty : Caption.GetAchievementTitleName(uObj.titleID);
		levelLabel.text = "Lv." + Lv.ToString();
		
		if(joinDayLabel != null)
		{
			DateTime serverTime = ClientData.GetApproxServerTime();
			TimeSpan timeSpan = new TimeSpan(serverTime.Ticks - uObj.joinDate.Ticks);
			
			// Spans under one day print "0" instead of formatting the fraction, which "{0:#}"
			// would turn into an empty string below 0.5.
			joinDayLabel.text = Caption.Get("JoinDays") + "：" + 
			(timeSpan.TotalDays >= 1 ? String.Format("{0:#}",timeSpan.TotalDays) : "0") + "天前";
		}
		
		contributionLabel.text = Caption.Get("GuildPoint") + "：" + uObj.guildPoint.ToString();
		
		return true;
	}
	
	public void isEditingMsg()
	{
		// Selecting the input lets Update enter the editing state on the next frame.
		msgLabelInput.isSelected = true;
	}
	
	public void isSubmitMsg()
	{
		isSubmit = true;
	}

	void Start()
	{
		// Caps the self-intro length at the guild setting's MessageTextLimit.
		msgLabelInput.characterLimit = ClientData.GetGuildSetting().MessageTextLimit;
	}
	
	public void DisplayOriginMsg()
	{
		msgLabel.text = originMsg;
	}
	
	public void SetOriginMsg(string value)
	{
		originMsg = value;
	}
	
	/// <summary>
	/// Update clears isSubmit right after starting this coroutine. Only an isSubmitMsg call within
	/// these 0.15 seconds, such as a submit click that took focus from the input, keeps the edited
	/// text; otherwise originMsg is restored.
	/// </summary>
	IEnumerator CloseSubmitButton()
	{
		yield return new WaitForSeconds(0.15f);
		
		submitMsgButton.SetActive(false);
		editMsgButton.SetActive(true);
		
		if(!isSubmit)
			msgLabel.text = originMsg;
	}
	
	void Update()
	{
		// Edge detection on the input's selection: the first frame it is selected sets isEditing,
		// and the first frame it is deselected ends editing once.
		if(isEditing == false && msgLabelInput.isSelected == true)
		{
			isEditing = true;
		}
		
		if(isEditing == true && msgLabelInput.isSelected == false)
		{
			isEditing = false;
			StartCoroutine(CloseSubmitButton());
			isSubmit = false;
		}
	}
}
