using UnityEngine;

/// <summary>
/// One opponent entry in the PvP list; clicking it starts a PvP battle on a random map from the PvP
/// area.
/// </summary>
public class PVPObject : UnityEngine.MonoBehaviour {

	public UILabel	RankLabel;
	public UILabel	NameLabel;
	public UILabel	LevelLabel;

	public MyUnitSprite	Face;

	public PVPSelectorPanel parent;

	public static int PvPAreaID = 9999;

	public int indexInList { get; set; }


	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}

    public void onClick()
	{
		Debug.Log("click " + indexInList);
		ClientData.instance.PvPRankingObjIndex = indexInList;

		QuestObject[] qObjs = QuestObject.GetQuestObjects( PvPAreaID );

		if(null == qObjs || qObjs.Length == 0)
		{
			Debug.LogWarning("Failed to load any PvP map!!!");
			return;
		}

		// Stays -1 when no fetched avatar matches this opponent's UID.
		ClientData.instance.PvPAvatarObjIndex = -1;
		RankingObject ro = ClientData.instance.PvPRankingDataList[indexInList];
		for(int i = 0; i < ClientData.instance.PvPAvatarData.Count; i++)
		{
			if(ClientData.instance.PvPAvatarData[i].UID.Equals(ro.UID))
			{
				ClientData.instance.PvPAvatarObjIndex = i;
				break;
			}
		}

		// Without the older lobby (the new UI's PvP page) the card only picks the opponent; the page's map starts it.
		if(null == LobbyMode.instance) return;
        // Range with integer arguments excludes the maximum, so any valid map index can be picked.
        int stageIdRand = UnityEngine.Random.Range(0, qObjs.Length);
		int stageId = qObjs[stageIdRand].id;
		GameObject obj = new GameObject();
		QuestInfo QI = obj.AddComponent<QuestInfo>();
		QI.StageID = stageId;
		QI.AreaID = PvPAreaID;
		QI.AreaName = string.Empty;
		QI.Cost = 0;
		QI.isPvP = true;
		QI.GoStage();
	}
}
