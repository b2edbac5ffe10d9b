/*
 * Opens the reward info page by building a "/rewardinfopage/section/stage/difficulty" URL from
 * whichever quest page is assigned, with each id defaulting to -1. Every entry point does nothing
 * unless canWatchInfo is true, and disabling the component closes the page.
 */
using UnityEngine;

public class RewardInfoTips : MonoBehaviour {
	public QuestStagePage questTypeA;
	public DeployPage questTypeB;
	
	public bool canWatchInfo = false;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	void OnDisable(){
		CloseInfo();
	}

	public void OpenInfo(){
		if(!canWatchInfo)
			return;

		int tmpS = -1;
		int tmpQ = -1;
		int tmpD = -1;

		if(questTypeB != null){
			tmpS = questTypeB.section;
			tmpQ = questTypeB.stage;
			tmpD = questTypeB.difficulty;
		}


		UIFrameManager.GoURL("/rewardinfopage/"+tmpS.ToString()+"/"+
		                     tmpQ.ToString()+"/"+tmpD.ToString());
	}

	public void OpenInfoBtn(GameObject btn){
		if(btn == null || !canWatchInfo)
			return;
		
		int tmpS = -1;
		int tmpQ = -1;
		string tmpD = "-1";
		
		// A button named "Diff_2" yields the difficulty text "2". It is passed on unparsed, so the
		// page's int.Parse handles it.
		if(btn.name.Contains("Diff_")){
			tmpD = (btn.name.Substring("Diff_".Length));
		}
		
		if(questTypeA != null){
			tmpS = questTypeA.SectionID;
			tmpQ = questTypeA.StageID;
		}
		UIFrameManager.GoURL("/rewardinfopage/"+tmpS.ToString()+"/"+
		                     tmpQ.ToString()+"/"+tmpD);
	}


	public void CloseInfo(){
		if(!canWatchInfo)
			return;

		UIFrameManager.CloseURL("/rewardinfopage/");
	}
}
