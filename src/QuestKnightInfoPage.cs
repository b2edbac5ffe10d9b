/*
 * Previews one quest stage for the knight team: it builds the same pooled, column-major map-cell
 * grid as the regular stage preview, then sets the turn limit, the per-difficulty bonus labels and
 * up to six team cards. OnOpen resets the map scroll, and Setup does the rest. This page has no
 * parent page and no friend card, and enemies mark only their own cell. The team comes from
 * GetKnightGVETeamList.
 */
using UnityEngine;
using System.Collections.Generic;

public class QuestKnightInfoPage : UIFramePage
{	
	#region instance
	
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
	/// Grows as needed and never shrinks; cells past the current stage's count are hidden, not
	/// destroyed.
	/// </summary>
	private List<MapCellObject> mapCellObjList = new List<MapCellObject>();

	#endregion

	#region methods

	public override void OnOpen( string[] param )
	{
		// reset map position
		
		
		mapPanel.transform.localPosition = Vector3.zero;
		mapPanel.clipOffset = Vector2.zero;
		mapRoot.Reposition();
		
		base.OnOpen( param );
	}

	public void Setup( int section, int stage, int diff )
	{		
		QuestObject[] qos = QuestObject.GetQuestObjects(section);	
		if ( qos == null || qos.Length < stage )		
			return;				
		// The stage number is 1-based. A stage beyond the array's length makes Setup return with
		// the page unchanged.
		QuestObject qo = qos[stage-1];
		
		// cells
		
		mapRoot.maxPerLine = qo.height;
		// Cell index is x*height + y. A 4-wide, 3-high stage has 12 cells, and (2,1) maps to 7.
		int valCount = qo.height*qo.width;
		
		while ( mapCellObjList.Count < valCount )
		{
			GameObject go = (GameObject) Object.Instantiate(mapCellObjPrefab) ;
			go.transform.parent = mapRoot.transform;
			go.transform.localPosition = Vector3.zero;
			go.transform.localRotation = Quaternion.identity;
			go.transform.localScale = Vector3.one;			
			mapCellObjList.Add( go.GetComponent<MapCellObject>() );
		}
		
		// No Reset call here; instead charaID and isEnemy are cleared on each pooled cell, so
		// enemy marks from an earlier stage do not carry over.
		for ( int i=0 ; i<valCount ; ++i )
		{			
			mapCellObjList[i].height = qo.map[i];
			mapCellObjList[i].transform.localPosition = Vector3.zero;
			mapCellObjList[i].transform.localRotation = Quaternion.identity;
			mapCellObjList[i].transform.localScale = Vector3.one;
			// Terrain values of 50 and above block the cell; decor props with block equal to 1 add
			// more blocks below.
			mapCellObjList[i].isBlock = ( qo.map_element[i] > 49 );
			mapCellObjList[i].charaID = 0;
			mapCellObjList[i].isEnemy = false;
		}
		
		// Pooled cells beyond this stage's count get height 0 and are deactivated.
		for ( int i=valCount ; i<mapCellObjList.Count; ++i )
		{
			mapCellObjList[i].height = 0;
			mapCellObjList[i].gameObject.SetActive(false);
		}
		

		
		foreach( QuestObject.PropSlot prop in qo.map_decors )
		{
			if ( prop.block == 1 )
			{
				mapCellObjList[prop.x*qo.height + prop.y].isBlock = true;
			}
		}
		

		foreach( QuestObject.UnitSlot chara in qo.enemys )
		{			
			// Each enemy marks only its own cell, whatever the unit's size.
			mapCellObjList[chara.x*qo.height + chara.y].charaID = chara.id;
			mapCellObjList[chara.x*qo.height + chara.y].isEnemy = true;
		}
	
		
		int fillerid = 1;
        bool bshowMember = false;
        // Only filler slots (-1) and fixed allies (positive ids) are handled. Any other id,
        // including a friend slot, is logged as a warning.
        foreach (QuestObject.UnitSlot ally in qo.allies)
		{
		

			if ( ally.id == -1 ) // filler slot
			{
				// Fillers get -1, -2, -3 in order, so each filler cell is distinct.
				mapCellObjList[ally.x*qo.height + ally.y].charaID = -fillerid;
				fillerid++;
                bshowMember = true;

				continue;
			}
			
			if ( ally.id > 0 )
			{
				mapCellObjList[ally.x*qo.height + ally.y].charaID = ally.id;
				mapCellObjList[ally.x*qo.height + ally.y].isEnemy = false;
				continue;
			}


            Debug.LogWarning("ally.id:" + ally.id + " ????");
		}	
		
		for ( int i=0 ; i<valCount ; ++i )
		{
			// Runs after all flags are set, so each cell is built from its final state.
			mapCellObjList[i].Create();
		}
		


		Turnlabel.text = qo.MaxTurn.ToString();

		List<int> levelBonus = qo.levelBonusThres;
		// Shown only if the threshold list exists, has an entry at diff, and that entry is
		// positive; [0, 30] shows 30 for diff 1 only.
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
		
		RewardObj.SetActive( goodlevelBonus || goodturnBonus );
		
		List<int> teamList = ClientData.instance.UserData.GetKnightGVETeamList(-1);		
        // Uses card indices 0 to 5, so teammatesList needs at least six entries. Cards appear only
        // for filled team positions, and only when the stage has a filler slot.
        for (int _i = 0; _i <= 5; _i++)
		{			
			teammatesList[_i].gameObject.SetActive(_i < teamList.Count ? bshowMember : false);
			
			if (_i < teamList.Count)
			{
                if(bshowMember)
                {
				teammatesList[_i].Setup(teamList[_i], UnitCardType.fulldetail, false, false);
				// Marks the card whose unit matches the user's leader.
				teammatesList[_i].OpenIdentitySprite(teamList[_i] == ClientData.instance.UserData.GetLeader().id, "leader");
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
