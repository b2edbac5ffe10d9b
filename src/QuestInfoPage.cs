/*
 * Previews one quest stage before deployment: a grid of map cells built from the stage's terrain
 * data, marked with blocks, enemies, fixed allies, filler and friend slots, plus the turn limit,
 * the bonus thresholds for the chosen difficulty, and the player's team and friend cards. OnOpen
 * only scrolls the map back to its origin, and Setup fills in everything else. Cell objects are
 * pooled in mapCellObjList and reused across calls. A cell at column x and row y sits at index
 * x*height + y. The parent DeployPage is kept so Setup can ask it for the friend's unit id and
 * uid.
 */
using UnityEngine;
using System.Collections.Generic;

public class QuestInfoPage : UIFramePage
{	
	#region instance
	
	/// <summary>
	/// Assigned by Setup; it is read only to fetch the friend's unit id and uid.
	/// </summary>
	internal DeployPage mParent;

	public UILabel Turnlabel;

	public GameObject RewardObj;
	public UILabel LevelBonusLabel;
	public UILabel TurnBonusLabel;

	public UIPanel mapPanel;
	public UIGrid mapRoot;
	public GameObject mapCellObjPrefab;
	
	public UIGrid teammatesGrid;
	public List<UnitsCard> teammatesList;	
	/// <summary>
	/// Grows to the largest stage shown so far and never shrinks. Entries past the current stage's
	/// cell count are deactivated instead of destroyed.
	/// </summary>
	private List<MapCellObject> mapCellObjList = new List<MapCellObject>();

	#endregion

	#region methods

	public override void OnOpen( string[] param )
	{
		// reset map position
		
		
		mapPanel.transform.localPosition = Vector3.zero;
		// Position and clip offset are zeroed together, so the scrolled panel returns to its
		// starting view rather than showing a shifted clip window.
		mapPanel.clipOffset = Vector2.zero;
		mapRoot.Reposition();
		
		base.OnOpen( param );
	}

	public void Setup( DeployPage parent, int section, int stage, int diff )
	{		
		mParent = parent;

		QuestObject[] qos = QuestObject.GetQuestObjects(section);	
		// The stage number is 1-based. With 5 stages, stage 6 fails this check and Setup returns
		// without touching the page.
		if ( qos == null || qos.Length < stage )		
			return;				
		QuestObject qo = qos[stage-1];
		
		// cells
		
		mapRoot.maxPerLine = qo.height;
		// Each grid line holds one column of height cells. For example, width 4 and height 3 gives
		// 12 cells, and cell (2,1) is index 2*3+1 = 7.
		int valCount = qo.height*qo.width;
		
		// Only the shortfall is instantiated; cells already in the pool are reused.
		while ( mapCellObjList.Count < valCount )
		{
			GameObject go = (GameObject) Object.Instantiate(mapCellObjPrefab) ;
			go.transform.parent = mapRoot.transform;
			go.transform.localPosition = Vector3.zero;
			go.transform.localRotation = Quaternion.identity;
			go.transform.localScale = Vector3.one;			
			mapCellObjList.Add( go.GetComponent<MapCellObject>() );
		}
		
		for ( int i=0 ; i<valCount ; ++i )
		{
			// Clears whatever the previous stage left on this pooled cell before the new values
			// are written.
			mapCellObjList[i].Reset();
			mapCellObjList[i].height = qo.map[i];
			mapCellObjList[i].transform.localPosition = Vector3.zero;
			mapCellObjList[i].transform.localRotation = Quaternion.identity;
			mapCellObjList[i].transform.localScale = Vector3.one;
			// Terrain values of 50 and above block the cell. Decor props can add further blocks
			// below.
			mapCellObjList[i].isBlock = ( qo.map_element[i] > 49 );
			mapCellObjList[i].charaID = 0;
		}
		
		// Leftover pooled cells from a larger earlier stage are hidden and given height 0.
		for ( int i=valCount ; i<mapCellObjList.Count; ++i )
		{
			mapCellObjList[i].height = 0;
			mapCellObjList[i].gameObject.SetActive(false);
		}
		

		
		foreach( QuestObject.PropSlot prop in qo.map_decors )
		{
			if ( prop.block == 1 )
			{
				// Only props with block equal to 1 block their cell; other props leave it
				// unchanged.
				mapCellObjList[prop.x*qo.height + prop.y].isBlock = true;
			}
		}
		

		foreach( QuestObject.UnitSlot chara in qo.enemys )
		{			
			mapCellObjList[chara.x*qo.height + chara.y].charaID = chara.id;
			mapCellObjList[chara.x*qo.height + chara.y].isEnemy = true;

			// large units also occupy the surrounding 3x3 cells
			UnitDataObject unitData = ClientData.GetUnitData(chara.id);
			// The eight neighbours are flagged as enemy but get charaID 0, so only the centre cell
			// carries the unit id.
			if ( unitData != null && unitData.size >= 3 )
			{
				for ( int dx=-1 ; dx<=1 ; ++dx )
				{
					for ( int dy=-1 ; dy<=1 ; ++dy )
					{
						if ( dx == dy && dx == 0 )
							continue;

						// With height 5 and a unit at (2,2), the neighbours run from (1,1) = 6 to
						// (3,3) = 18.
						int cellIndex = (chara.x+dx)*qo.height + (chara.y+dy);
						// Indices before the start or past the end are caught; the break leaves the
						// inner dy loop only, so the remaining dx columns are still marked.
						if ( cellIndex < 0 || cellIndex >= mapCellObjList.Count )
						{
							Debug.LogError("Mis-placed 3x3 unit!");
							break;
						}
						mapCellObjList[cellIndex].isEnemy = true;
						mapCellObjList[cellIndex].charaID = 0;
					}
				}
			}
		}
	
		
		// Filler slots get ids -1, -2, -3 in order of appearance, while the friend slot is always
		// -5. The two flags decide whether the team and friend cards are shown.
		int fillerid = 1;
        bool bshowMember = false;
        bool bshowFriend = false;
        foreach (QuestObject.UnitSlot ally in qo.allies)
		{
		
			if ( ally.id == -2 ) // friend slot
            {
                mapCellObjList[ally.x * qo.height + ally.y].charaID = -5;
                bshowFriend = true;

                continue;
			}

			if ( ally.id == -1 ) // filler slot
			{
				// Negates the running counter, so each filler cell has a distinct negative id.
				mapCellObjList[ally.x*qo.height + ally.y].charaID = -fillerid;
				fillerid++;
                bshowMember = true;

				continue;
			}
			
			if ( ally.id > 0 )
			{
				mapCellObjList[ally.x*qo.height + ally.y].charaID = ally.id;
				// Clears isEnemy, which a large enemy's surrounding cells may have set on this
				// cell earlier.
				mapCellObjList[ally.x*qo.height + ally.y].isEnemy = false;
				continue;
			}


            // Any id other than -2, -1 or a positive value is logged and leaves the cell as it
            // was.
            Debug.LogWarning("ally.id:" + ally.id + " ????");
		}	
		
		for ( int i=0 ; i<valCount ; ++i )
		{
			// Runs only after every flag is set, so each cell is built from its final state.
			mapCellObjList[i].Create();
		}
		


		Turnlabel.text = qo.MaxTurn.ToString();

		List<int> levelBonus = qo.levelBonusThres;
		// diff indexes the per-difficulty thresholds. For example, levelBonusThres [0, 30] hides
		// the label for diff 0 and shows 30 for diff 1, and a diff past the list's end also hides
		// it.
		bool goodlevelBonus =   levelBonus != null && diff < levelBonus.Count && levelBonus[diff] > 0;
		if ( goodlevelBonus )
		{
			LevelBonusLabel.text = string.Format(Caption.Get("LevelBonusCondition_QC") , levelBonus[diff]);
		}
		LevelBonusLabel.gameObject.SetActive( goodlevelBonus );
		
		
		List<int> turnBonus = qo.turnBonusThres;
		bool goodturnBonus = turnBonus != null && diff < turnBonus.Count && turnBonus[diff] > 0;
		if ( goodturnBonus )
		{
			TurnBonusLabel.text = string.Format(Caption.Get("Turns_QC"), turnBonus[diff]) + Caption.Get("WipeEnemyInTurns_QC");
		}
		TurnBonusLabel.gameObject.SetActive( goodturnBonus );
		
		// The reward container shows if at least one bonus applies.
		RewardObj.SetActive( goodlevelBonus || goodturnBonus );
		
		List<int> teamList = ClientData.instance.UserData.GetTeamList(-1);		
		// Cards 0 to 3 show the team, and only when the stage has a filler slot; positions past
		// the team's size stay hidden.
		for (int _i = 0; _i <= 3; _i++)
		{			
			teammatesList[_i].gameObject.SetActive(_i < teamList.Count ? bshowMember : false);
			
			if (_i < teamList.Count)
			{
                if(bshowMember)
                {
				teammatesList[_i].Setup(teamList[_i], UnitCardType.fulldetail, false, false);
				// Adds the leader badge to the card whose unit id matches the user's leader.
				teammatesList[_i].OpenIdentitySprite(teamList[_i] == ClientData.instance.UserData.GetLeader().id, "leader");
			}
		}
		}

        int ifriendid = -1;
        string fuid = string.Empty;
        mParent.GetAllyID(out ifriendid, out fuid);
			
		// The last card in teammatesList is used for the friend.
		int fid = teammatesList.Count - 1;
		if (null != teammatesList[fid]) 
		{				
			// The friend card shows only when the parent reports a friend id above -1 and a
			// non-empty uid, and the stage has a friend slot.
			teammatesList[fid].gameObject.SetActive((ifriendid <= -1 || string.IsNullOrEmpty(fuid)) ? false : bshowFriend);
			
			if (ifriendid > -1 && !string.IsNullOrEmpty(fuid)) 
			{
				if (bshowFriend) 
				{
					// Looks up the friend's avatar by uid in the cached friend avatars; List.Find
					// yields null when there is no match, and that value is passed on as is.
					AvatarObject pfla = ClientData.instance.friendAvatarCache.Find(x => x.UID.Equals(fuid));
					teammatesList[fid].Setup(ifriendid, UnitCardType.fulldetail, false, false, fuid, pfla);
                    teammatesList[fid].ResetName(pfla);
					teammatesList[fid].OpenIdentitySprite(true, "friend");
				}
			}
		}
	
	}
	#endregion
	#region monobehaviors
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		
	}
	
	#endregion
}
