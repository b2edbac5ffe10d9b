/*
 * Shows a quest stage's first-clear reward in one card, reading section, stage and difficulty from
 * parameters 2 to 4. It picks the firstRewards entry for that difficulty, or entry 0 when the
 * difficulty is out of range. The page opens only when a reward item was found; otherwise it
 * closes its own URL.
 */
using UnityEngine;
using LitJson;

public class RewardInfoPage : UIFramePage {
	public GameObject rewardObj;
	public RewardCard rewardContent;
	
	int sectionID;
	int stageID;
	int difficulty;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	
	public override void OnOpen(string[] param){
		bool clientAccess = false;

		if(param.Length > 4){
			sectionID = int.Parse(param[2]);
			stageID = int.Parse(param[3]);
			difficulty = int.Parse(param[4]);

			QuestObject qo = QuestObject.GetQuestObject(stageID, sectionID);

			int rewardID = -1;
			if(qo != null && difficulty < qo.firstRewards.Count && difficulty > -1){
				rewardID = qo.firstRewards[difficulty];
			} else if(qo != null){
				rewardID = qo.firstRewards[0];
			}
			RewardInfo rwdInfo = ClientData.GetRewardInfo(rewardID);

			DropItem rwd = null;
			int amount = 0;
			if(rwdInfo != null && rwdInfo.content != null && rwdInfo.content.Count > 0){
				rwd = rwdInfo.content[0];
				foreach(DropItem di in rwdInfo.content) {
					// Entries matching the first entry's type and value are summed. For example,
					// content [A×2, B×1, A×3] shows A with amount 5, and B is not shown.
					if (di.type.Equals(rwd.type) && di.value == rwd.value) {
						amount += di.amount;
					}
				}
			}
			if(rwd != null){
				rewardContent.Setup(rwd.GetObjType(), rwd.value, amount);
				clientAccess = true;
			}
		}

		
		if(clientAccess){
			base.OnOpen(param);
		}
		else{
			UIFrameManager.CloseURL(URL);
		}
	}
	
	public override void OnClose(){
		base.OnClose();
	}
}
