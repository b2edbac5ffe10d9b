/*
 * Top status bar showing the player name, the level and experience of the highest-level main unit,
 * currencies, and AP with a regeneration countdown. FixedUpdate accumulates frame time and calls
 * SetUserDataLabel about every 0.25 seconds with the time actually accumulated. SetUserDataLabel
 * counts down APCounter, which is shared through BaseLobbyMode, and grants one AP when it drops
 * below zero. Update compares wall-clock time between frames and restarts the user data refresh
 * after a gap longer than five seconds.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TopStatePage : UIFramePage {
	public UILabel NameLabel;
	
	public UILabel LvLabel;
	public UILabel ExpLabel;
	public UIProgressBar ExpBar;
	
	public UILabel GoldLabel;
	public UILabel GemLabel;
	public UILabel KarmaLabel;
	public UILabel APLabel;
	
	public UIProgressBar APBar;
	
	public UILabel APCounterLabel;
	public GameObject APCounterObj;
	
	private float updateFeq = 0.25f;
	float updateFeqCounter = 0;
	
	int nowAP;
	
	private long myTime;
	
	private string notEnoughAPURL = "/item";

	void Awake () {
		myTime = System.DateTime.Now.Ticks;
	}
	
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		if(myTime>0) {
			//resync when player was getting sleep
			long elapsed = System.DateTime.Now.Ticks - myTime;
			
            System.TimeSpan ts = new System.TimeSpan(elapsed);
			if(ts.TotalSeconds > 5) {
				// Stops the hub coroutine named UpdateUserData before starting a fresh refresh.
				CoroutineHub.GetInstance().StopCoroutine("UpdateUserData");
				CoroutineHub.GetInstance().StartCoroutine(BaseLobbyMode.instance.UpdateUserData (false));
			}
			myTime = System.DateTime.Now.Ticks;
		}
	}
	
	void FixedUpdate () {
		if(updateFeqCounter > updateFeq) {
			// The accumulated value, for example about 0.26 seconds, is passed as delta, so the AP
			// countdown follows real elapsed time rather than exactly 0.25 seconds.
			SetUserDataLabel(updateFeqCounter);
			updateFeqCounter = 0;
		}
		updateFeqCounter += Time.deltaTime;
	}
	
	public override void OnOpen(string[] param) {
		base.OnOpen(param);
	}
	
	public override void OnClose() {
		
		
		base.OnClose();
	}
	
	//To update and check state of AP counter
	public void SetUserDataLabel(float delta) {
		if(ClientData.instance.AvatarData != null) {
			NameLabel.text = ClientData.instance.AvatarData.name;
		}
		
		if(ClientData.instance.UserData != null) {
			UserDataObject userData = ClientData.instance.UserData;
			
			UnitObject unit = null;
			// Picks the main unit with the highest level; on a tie the earlier unit in the list is
			// kept.
			for (int i=0; i<userData.units.Count; i++) {
				if(!UnitDataObject.IsMyMainUnit(userData.units[i].id)) continue;
				if(unit == null || unit.GetLv() < userData.units[i].GetLv()) {
					unit = userData.units[i];
				}
			}
			
			int nowEXP = unit.GetExp();
			int nowEXPCap = unit.GetExpGapToNextLv(unit.GetLv());
			
			if(nowEXP>=0) {
				LvLabel.text = unit.lv.ToString();
				ExpLabel.text = nowEXP.ToString()+" / "+nowEXPCap.ToString();
				// For example, 30 experience against a gap of 120 fills the bar to 0.25.
				ExpBar.value = (float)nowEXP/(float)nowEXPCap;
			}
			GoldLabel.text = userData.gold.ToString();
			GemLabel.text = userData.gem.ToString();
			KarmaLabel.text = userData.karma.ToString();
			
			//Calc AP recover
			float counter = BaseLobbyMode.instance.APCounter;
			float addTime = BaseLobbyMode.ADD_AP_TIME;
			counter -= delta;
			BaseLobbyMode.instance.APCounter = counter;
			// Minutes and zero-padded seconds: a counter of 125.7 shows "2:05".
			APCounterLabel.text = ((int)counter/60) + ":" + string.Format("{0:00}",((int)counter%60));
			
			// Below zero with AP under the level cap: add one AP, restart the countdown at
			// ADD_AP_TIME and refresh user data. At the cap the counter keeps decreasing.
			if(counter < 0 && userData.GetAP() < UserDataObject.GetMaxAPFromLevel(unit.lv)) {
				userData.AddAP(1);
				counter = addTime;
				BaseLobbyMode.instance.APCounter = counter;
				CoroutineHub.GetInstance().StartCoroutine(BaseLobbyMode.instance.UpdateUserData (false));
			}
			
			APLabel.text = userData.GetAP() + " / " + UserDataObject.GetMaxAPFromLevel(unit.lv);
			APBar.value = (float)userData.GetAP()/(float)UserDataObject.GetMaxAPFromLevel(unit.lv);
			
			// The countdown display is visible only while AP is below the maximum for the unit's
			// level.
			APCounterObj.SetActive(userData.GetAP() < UserDataObject.GetMaxAPFromLevel(unit.lv));
			
			nowAP = userData.GetAP();
		}
	}
	
	public void APPotionAction() {
		UIFrameManager.GoURL("/aprecoverpage");
	}
	
	public void GoGemShop() {
	}
	
	public void GoKarmaShop() {
	}
	
	/// <summary>
	/// Closes the quest and team pages, but only those whose objects are active in the hierarchy.
	/// </summary>
	private void CloseSpcialCasePage() {
		UIFramePage qPg = UIFrameManager.GetPageFromURL("/questpage");
		if(qPg != null && qPg.gameObject.activeInHierarchy) {
			UIFrameManager.CloseURL(qPg.URL);
		}
		qPg = UIFrameManager.GetPageFromURL("/teampage");
		if(qPg != null && qPg.gameObject.activeInHierarchy) {
			UIFrameManager.CloseURL(qPg.URL);
		}
	}
	
	private static bool _topBump;
	/// <summary>
	/// After a 0.2 second delay this clears _topBump and closes the active page by its position
	/// URL. It then closes the quest and team pages if open, and only after that navigates to goURL
	/// and hides the connecting page. The short waits separate the close steps from the final
	/// navigation.
	/// </summary>
	private IEnumerator BtnFeedback(string goURL) {
		yield return new WaitForSeconds(0.2f);
		_topBump = false;
		//close page withou opening switchcontent page
		Debug.LogWarning("url: " + UIFrameManager.activePage.positionURL);
		UIFrameManager.CloseURL(UIFrameManager.activePage.positionURL);
		yield return new WaitForSeconds(0.1f);
		//if questpage/teampage is active, close it or lag occurs
		CloseSpcialCasePage();
		yield return new WaitForSeconds(0.1f);
		UIFrameManager.GoURL(goURL);
		BaseLobbyMode.instance.CloseConnectingPage();
	}
}
