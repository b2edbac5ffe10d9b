/*
 * Fills a guild info panel from a KnightsGuildObject. SetKnightsInfo stores the guild and looks up
 * the leader in ClientData to get a head card and nickname. It then builds a four-line info text
 * from captions and enables or greys the apply button through ButtonSwitch. For an invitation the
 * button is enabled whatever the guild's hiring flag says.
 */
using System.Collections.Generic;
using UnityEngine;

public class KnightsInfoCard : MonoBehaviour
{
	public UILabel infoLabel;
	public UILabel nameLabel;
	public UnitsCard unitCard;
	public UILabel commentLabel;
	
	public GameObject applyButton;
	
	public UILabel applyLabel;
	
	public KnightsGuildObject guildObject;

	
	void Start()
	{
	}
	
	void Update()
	{
	}

	public void SetKnightsInfo(KnightsGuildObject _guildObject, bool isInvite = false)
	{
		guildObject = _guildObject;
		
		// A null guild clears guildObject but leaves every label showing the previous guild's
		// text.
		if (guildObject == null)
		{
			return;
		}
		
		string knightsName = guildObject.name;
		// This fallback stays when the avatar cache is absent or the leader's avatar is not found.
		string leaderNickName = "name";
		
		if (ClientData.instance.FetchAvatarCache != null)
		{
			AvatarObject leader = ClientData.instance.GetAvatarWithUID(guildObject.leaderID);
			UserDataObject lUserObj = ClientData.instance.GetUserDataWithUID(guildObject.leaderID);
		
			if (leader != null)
			{
				leaderNickName = leader.name;

				if (lUserObj != null)
				{
					UnitObject leaderDetail = lUserObj.GetLeader();

					unitCard.Setup(leaderDetail.id, UnitCardType.onlyhead, false, false, leader.UID, leader, null);
				}
			}
		}
		
		int memberAmount = guildObject.memberAmount;
		int maxMemberAmount = guildObject.maxMemberAmount;

		// Caption keys are the prefix plus the value, e.g. a direction of 2 looks up
		// "Directions2".
		string policyCaption = Caption.Get("Directions" + guildObject.direction);
		string joinCaption = Caption.Get("JoinMethods" + guildObject.joinMethod);
		string comment = guildObject.hireBoard;
		
		bool openJoinable;
		
		if (isInvite)
		{
			openJoinable = true;
		}
		else
		{
			openJoinable = guildObject.isHiring;
		}
		
		ButtonSwitch(applyButton, openJoinable);
		applyLabel.text = Caption.Get(openJoinable ? "knightsApplyJoin" : "knightStopEnlist");
		
		infoLabel.text = Caption.Get("president") + "：" + leaderNickName + "\n"
			+ Caption.Get("member") + "：" + memberAmount + "/" + maxMemberAmount + "\n"
			+ Caption.Get("policy") + "：" + policyCaption + "\n"
			+ Caption.Get("join") + "：" + joinCaption;
		nameLabel.text = knightsName;

		commentLabel.text = comment;
	}

	
	/// <summary>
	/// Only direct children are scanned. Non-label widgets turn grey when off and white when on,
	/// while labels keep their colour. Turning off the collider and UIButton stops clicks.
	/// </summary>
	void ButtonSwitch(GameObject target, bool turnOn)
	{
		List<UIWidget> labelList = new List<UIWidget>();
		
		foreach(Transform child in target.transform)
		{
			UIWidget temp = child.GetComponent<UIWidget>();
			if( temp != null)
			{
				labelList.Add(temp);
			}
		}
		
		for( int i = 0; i < labelList.Count; i++)
		{
			if( labelList[i].GetComponent<UILabel>() == null)
			{
				labelList[i].color = !turnOn ? Color.grey : Color.white;
			}
		}

		target.collider.enabled = turnOn;
		UIButton b = target.GetComponent<UIButton>();
		if( b != null)
		{
			b.enabled = turnOn;
		}
	}
}
