/*
 * Builds the PvP opponent list. Enabling or opening the panel restarts one request chain: sum the
 * levels of the player's team, fetch opponents for that total, fetch their avatars and the
 * player's PvP score, then make one card per ranking entry under the grid. Ranking, avatar and
 * score results are kept in ClientData, and each card's index points back into the ranking list.
 * Close plays a sound and destroys all cards.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class PVPSelectorPanel : UnityEngine.MonoBehaviour
{	

	public GameObject itemPrefab;

	public UIGrid itemGrid;

	/// <summary>
	/// Must be assigned before any card is built. Cards are removed only by Close, so a refresh
	/// adds new cards next to the existing ones.
	/// </summary>
	public List<PVPObject> Cards = null;

	public UILabel	scoreText;
	public UILabel	oldScoreText;

	public UIScrollView	scrollViewUI	= null;

	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	
	}

	void OnEnable()
	{
		if(null == scrollViewUI)
		{
			scrollViewUI = GetComponentInChildren<UIScrollView>();
		}

		UpdatePVPList();
	}

	public void OpenPVPList()
	{
		SystemSFX.GetInstance().Play("SFX/System/tip");
		if(null != scrollViewUI)
		{
			scrollViewUI.ResetPosition();
		}

		UpdatePVPList();
	}

	public void UpdatePVPList()
	{
		// Stopping by name first keeps only one fetch running when the panel is reopened quickly.
		StopCoroutine("updatePVPList");
		StartCoroutine("updatePVPList");
	}
	
	IEnumerator updatePVPList()
	{
		// Show loading...
		if(null != LobbyMode.instance) LobbyMode.instance.LoadingPanel.Show();

        Dictionary<string, object> param = new Dictionary<string, object>();
		int totalLv = 0;

		if ( null == ClientData.instance.UserData.GetTeamList ( -1 ) )
		{
			// Returns after closing the loading panel.
			LobbyMode.instance.LoadingPanel.Close();
			yield break;
		}

		// Matches units whose id is in the team list.
		for ( int i = 0 ; i < ClientData.instance.UserData.GetTeamList ( -1 ).Count ; i ++ )
		{
			for ( int j = 0 ; j < ClientData.instance.UserData.units.Count ; j ++ )
			{
				// For example, team [10, 12] with unit 10 at level 5 and unit 12 at level 8 sends
				// a totalLevel of 13; a team id with no matching unit adds nothing.
				if ( ClientData.instance.UserData.units [ j ].id == ClientData.instance.UserData.GetTeamList ( -1 ) [ i ] )
				{
					totalLv += ClientData.instance.UserData.units [ j ].lv;
					break;
				}
			}
		}

		param.Add("totalLevel", totalLv);

		ServerResponseObject SRO = new ServerResponseObject();
						
		IEnumerator e = ServerUtil.RESTCall("GetPVPList", param, SRO);
		while(e.MoveNext()) {
			yield return e.Current;
		}
		
		if(SRO.IsFailed)
		{
			Debug.LogWarning("Failed to get PvP list!!!");
			if(null != LobbyMode.instance) LobbyMode.instance.LoadingPanel.Close();
			yield break;
		}

		ClientData.instance.PvPRankingDataList = LitJson.JsonMapper.ToObject<List<RankingObject>>(SRO.Result);

		// New way to get avatar
		List<string>UIDList = new List<string>();
		for(int i = 0; i < ClientData.instance.PvPRankingDataList.Count; i++)
		{
			UIDList.Add(ClientData.instance.PvPRankingDataList[i].UID);
		}

		SRO = new ServerResponseObject();
		
		e = ClientData.instance.FetchAvatar(UIDList, SRO);
		while(e.MoveNext()) {
			yield return e.Current;
		}
		

		
		// An avatar failure is only logged, and the list still loads. If the cache is null, the
		// previous PvPAvatarData is kept.
		if(SRO.IsFailed)
		{
			Debug.LogWarning("Failed to get PvP list!!!");
		}
		
		if(ClientData.instance.FetchAvatarCache != null) {
			ClientData.instance.PvPAvatarData = new List<AvatarObject>(ClientData.instance.FetchAvatarCache);
		}	

		e = ClientData.instance.GetPvPScore();
		while(e.MoveNext()) {
			yield return e.Current;
		}
		
		if(null != scoreText && null != oldScoreText)
		{
			scoreText.text = ClientData.instance.pvpScore.score.ToString();
			oldScoreText.text = ClientData.instance.pvpScore.oldScore.ToString();
		}

		// loading End..
		if(null != LobbyMode.instance) LobbyMode.instance.LoadingPanel.Close();
		
		loadData();
	}

	void loadData() 
	{
		// Cards are made for every ranking entry; each avatar is looked up by UID.
		int avatarCount = ClientData.instance.PvPAvatarData.Count;
		
		for(int i = 0; i < ClientData.instance.PvPRankingDataList.Count; i++)
		{
			RankingObject ro = ClientData.instance.PvPRankingDataList[i];
			
			int rank = ro.score;
			
			PVPObject card = GenCard(ro.team[0]);

			card.indexInList = i;
			
			// When no avatar matches the UID, j ends at avatarCount. That keeps the face lookup
			// below in range and leaves the name label unchanged.
			int j = 0;
			{
				for(j = 0; j < avatarCount; j++)
				{
					if(ro.UID.Equals(ClientData.instance.PvPAvatarData[j].UID))
					{
						card.NameLabel.text = ClientData.instance.PvPAvatarData[j].name;
						break;
					}
				}
			}
			
			// Main-unit faces are built from the opponent's avatar; GenCard has already drawn
			// other units by unit id.
			if(UnitDataObject.IsMyMainUnit(ro.team[0]) && j < avatarCount)
			{
				AvatarObject ao = ClientData.instance.PvPAvatarData[j];
				card.Face.Setup(ao.gender, ao.faceID, ao.hairID, ao.eyesColorID, ao.hairColorID, ao.skinColorID);
			}
			
			card.LevelLabel.text = "Lv " + ro.totalLevel;
			card.RankLabel.text = "Rank " + rank;
		}
		
		itemGrid.repositionNow = true;
	}

	public void ResetScrollPostion()
	{
	}

	public PVPObject GenCard(int resourceId)
	{
		GameObject go = Instantiate(itemPrefab) as GameObject;
		
		// Setting transform.parent keeps world scale, so local scale is reset to 1 afterwards.
		go.transform.parent = itemGrid.transform;
		go.transform.localScale = new Vector3(1,1,1);
				
		PVPObject card = go.GetComponent<PVPObject>();
		card.parent = this;

		if(card.Face != null)
		{
			if(UnitDataObject.IsMyMainUnit(resourceId)) {
			}
			else
			{
				card.Face.Setup(resourceId);			
			}
		}
		
		Cards.Add(card);
		
		return card;
	}
	
	public void Close()
	{
		SystemSFX.GetInstance().Play("SFX/System/cancel");
		gameObject.SetActive(false);
		foreach(var item in Cards)
		{
			Destroy(item.gameObject);
		}
		Cards.Clear();
		if(null != LobbyMode.instance) LobbyMode.instance.CloseMsgBox(null);
	}
}
