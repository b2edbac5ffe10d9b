/*
 * Runs the post-battle result screen as a sequence driven by the continue button. Awake creates
 * the gift popup and loads the reward table; Start works out the area's completion progress, which
 * completion reward to preview and whether this clear earns a first-clear reward. ShowItem sets up
 * the team's exp cards and animates the progress bar, then each ContinueShowExp call shows the
 * first-clear popup, the picked item popup, the exp step and the friend prompt in turn, tracked by
 * State. The screen ends through the CBBack or CBAddFriend callbacks.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using LitJson;
using Holoville.HOTween;


public class UIBattleResult : MonoBehaviour {
	// rewardItem & pickedItem not in use , still have .prefab, 
	//dont need delete now
	public UILabel[] LabelRewardItem;
	public UILabel[] LabelPickedItem;
	public UILabel firstRewardLabel;
	public UIBattleRewardObject[] RewardItemObject;
	// clear this stage PICK Reward
	public DropItem pickReward;
	public UISprite pickRewardSprite;
	public UISprite firstRewardSprite;
	
	// bonus item
	private int bonusIndex = 0;
	public UILabel[] bonusRewardLabel;
	public UIBattleRewardObject[] bonusRewardObject;
	
	// progress
	public LoadingFreeze Loading;
	
	public Transition FadeObject;
	public MessageBox  msgBox;
	public UIPanel Title;
	public UIPanel Gem;
	
	private int incommingGold;
	private int totalGold;
	public int IncommingExp;
	public UIProgressBar ProgressRateBar;
	public float ProgressRate;
	
	public UILabel IncommingGoldLabel;
	public UILabel ProgressRateLabel;
	
	public UILabel[] ProgressRewardDesc;
	public UIBattleRewardObject ProgressRewardItemObject;

	public GameObject ContinueButton;
	public GameObject Item;
	public GameObject GoldAndGem;
	public GameObject Exp;
	
	public UIPanel Teammate1;
	public UIPanel Teammate2;
	public UIPanel Teammate3;
	public UIPanel Teammate4;
	private List<UIAddExpCard> expCards;
	
	// --- Friend
	public string MSGCaption;
	public string MSG;
	
	public GetItemPanel GetItem;
	
	public List<RewardInfo> RewardList;
	
	public UILabel expBonusDesc;
	
	public delegate void _CB(GameObject go);

	public _CB CBAddFriend;
	public _CB CBBack;
	
	/// <summary>
	/// Steps 0 item, 1 exp, 2 friend; ContinueShowExp advances it only after pending reward popups
	/// are shown.
	/// </summary>
	public int State;
	private static int STATE_ITEM = 0;
	private static int STATE_EXP = 1;
	private static int STATE_FRIEND = 2;
	private static int STATE_END = 3;
	
	public bool IsNoFirend = true;

	public bool expBonus = false;

	/// <summary>
	/// Setting also refreshes the gold label.
	/// </summary>
	public int IncommingGold
	{
		set
		{
			incommingGold = value;
			IncommingGoldLabel.text = incommingGold.ToString();
		}
		get
		{
			return incommingGold;
		}
	}
	
	void Start ()
	{
		Item.SetActive(true);
		GoldAndGem.SetActive(true);
		Exp.SetActive(false);
		FadeObject.gameObject.SetActive(false);
		Gem.gameObject.SetActive(false);

		if (!StageMode.IsKnightStage)// only non KnightStage show gem & prg
		{
			Gem.gameObject.SetActive(true);
		}

		expCards = new List<UIAddExpCard>();
		// Each teammate panel's parent carries the exp card; list order matches the team list
		// index.
		expCards.Add(Teammate1.transform.parent.gameObject.GetComponent<UIAddExpCard>());
		expCards.Add(Teammate2.transform.parent.gameObject.GetComponent<UIAddExpCard>());
		expCards.Add(Teammate3.transform.parent.gameObject.GetComponent<UIAddExpCard>());
		expCards.Add(Teammate4.transform.parent.gameObject.GetComponent<UIAddExpCard>());

		//--progress

		questInfo = QuestGroupObject.GetQuestArea (QuestPassData.AreaID);
		// Total level count over the area's quests; each cleared level is worth 1/addUpNum of the
		// bar.
		float addUpNum = 0;
		if (questInfo != null && questInfo.completionRewards != null) {
			var questObjs = QuestObject.GetQuestObjects (QuestPassData.AreaID);
			if(questObjs != null)
			{
				for (int i = 0; i < questObjs.Length; i++)
				{
					if (questObjs[i].levels == null)
					{
						Debug.LogWarning("quest Levels is null ("+ QuestPassData.AreaID +"-" + (i+1) + ")");
					}
					else
					{
						addUpNum += questObjs[i].levels.Count;
					}
				}
			}
		}
		
		if (addUpNum == 0)
		{
			// Avoids dividing by zero. For comparison, quests with 4, 3 and 3 levels give the same
			// 10 and eachQuestProgress 0.1.
			addUpNum = 10;
			Debug.LogWarning("Can not find Quest Object or Quest is empty in " + QuestPassData.AreaID);
		}

		eachQuestProgress = 1 / addUpNum;
		
		// get all progress that finish
		int[] finishStageList = null;
		bool hasNoStageProgress = false;

		if(ClientData.instance.UserData.questComplete !=null){
			hasNoStageProgress = ClientData.instance.UserData.questComplete.TryGetValue (QuestPassData.AreaID.ToString (), out finishStageList) == false;
		}else{
			hasNoStageProgress = true;
		}

		stageProgress = 0;
		
		if (hasNoStageProgress == false)
		{
			// Element 0 is read as the area's cleared-level count; later elements are per-stage
			// difficulty bitmasks indexed by StageID.
			ProgressRate = (float)finishStageList[0] / addUpNum;
			if (QuestPassData.StageID < finishStageList.Length)
				stageProgress = finishStageList[QuestPassData.StageID];
		}
		else
		{
			ProgressRate = stageProgress;
		}
		
		// One bit per difficulty: difficulty 2 gives diff 4, and a stageProgress of 5 (bits 0 and
		// 2) means this difficulty was already cleared.
		diff = 1 << QuestPassData.difficulty;// get strage difficulty
	
		if(questInfo!=null)
		{
			if (questInfo.completionRewards.Count > 0) {
				//the Item string 
				ProgressRewardDesc [0].text = Caption.Get ("ProgressRewardDesc1");
				ProgressRewardDesc [2].text = Caption.Get ("ProgressRewardDesc3");
				
				// decide use which data
				string languageCode = string.Empty;
				// Whole percent, e.g. ProgressRate 0.357 gives 35.
				int currentProgress = Mathf.FloorToInt (ProgressRate * 100);
				int rewardProgress = 100;
				
				CompletionReward completionReward = null;
				CompletionReward tmpCompletionReward = null;
				int tmpProgress = 0;
				// find a item which progress number is cloest to currentProgress/
				// e.g. item10%, item50%, item90%, now is at 35%, then show item50%
				foreach (KeyValuePair<string, CompletionReward[]> completionRewardPair in questInfo.completionRewards)
				{
					string[] splitName = completionRewardPair.Key.Split('%');
					
					if (splitName != null)
					if (splitName.Length > 0)
					{
						// Keys carry a percentage before '%', e.g. "50%" gives 50; a key with no
						// number there makes int.Parse throw.
						int progressNumber = int.Parse(splitName[0]);
						
						// Remembers whichever pair the loop visits last, used when no threshold
						// lies above current progress.
						tmpCompletionReward = completionRewardPair.Value[0];
						tmpProgress = progressNumber;
						
						// Keeps the smallest threshold above current progress and not above 100.
						if (progressNumber > currentProgress && rewardProgress >= progressNumber)
						{
							rewardProgress = progressNumber;
							
							completionReward = completionRewardPair.Value[0];						
						}
					}
				}
				
				if(completionReward == null && tmpCompletionReward != null)
				{
					completionReward = tmpCompletionReward;
					rewardProgress = tmpProgress;
				}
				
				if (completionReward != null)
				{
					ProgressRewardDesc[1].text = string.Format(Caption.Get("ProgressRewardDesc2"),rewardProgress);
					
					ProgressRewardItemObject.SetupData(completionReward);
				}
				
				//set the progressbar width
				Gem.alpha = 1;
				ProgressRateBar.value = ProgressRate;
				// Example: 0.3456 shows as "34.56%".
				ProgressRateLabel.text = string.Format("{0:0.00}", ProgressRateBar.value * 100) + "%";
			} else {
				Gem.gameObject.SetActive (false);
			}
		}
		
		// first get reward
		hasFirstReward = SceneController.GetInstance().quest.firstRewards != null && (stageProgress & diff) == 0;
		
		if (hasFirstReward)
		{
			foreach (RewardInfo rewardInfo in RewardList)
			{
                // firstRewards is indexed by difficulty and holds the RewardInfo id to look up.
                if (rewardInfo.id != SceneController.GetInstance().quest.firstRewards[QuestPassData.difficulty]) continue;

				if (rewardInfo.content == null || rewardInfo.content.Count < 1)
				{			
					Debug.LogWarning("Don't have firstReward. rewardId:"+rewardInfo.id);
					
					hasFirstReward = false;
					
					break;
				}
				else
				{
					firstReward = rewardInfo.content[0];
					
					firstRewardRare = rewardInfo.content[0].GetRarity();
				}
			}
		}

		if (hasFirstReward)
		{
			// Maps rarity to chest size: 5 and up gives 3, 3 or 4 gives 2, lower gives 1; the
			// result picks the chest_N sprite and is passed to the gift popup.
			if (firstRewardRare >= 5)
			{
				firstRewardRare = 3;
			}
			else if (firstRewardRare >= 3)
			{
				firstRewardRare = 2;
			}
			else
			{
				firstRewardRare = 1;
			}
			//set the firstRewardBox change to the number firstRewardRare
			firstRewardLabel.text = Caption.Get("GetRewardTitle");
			firstRewardSprite.spriteName = "chest_"+firstRewardRare.ToString();
			firstRewardSprite.gameObject.SetActive(true);
		}
		else
		{
			firstRewardLabel.text = string.Empty;
			firstRewardSprite.gameObject.SetActive(false);
		}
	}
	/// <summary>
	/// Runs before Start, so RewardList is ready when Start searches it; both loads are skipped
	/// when the fields are already assigned.
	/// </summary>
	void Awake ()
	{
		// create GetItemPanel
		if (GetItem == null)
		{
			GameObject go = (GameObject)GameObject.Instantiate(AssetManager.GetInstance ().LoadAsset ("UI/Prefab/ui2/GetItemPanel"));
			go.transform.parent = FadeObject.transform.parent;
			go.transform.ResetLocalTransformation();
			GetItem = go.GetComponent<GetItemPanel>();
			go.SetActive(false);
		}
		
		// read reward list
		if (RewardList == null)
		{
			string rowData = AssetManager.GetInstance ().LoadTXT("StaticData/QuestData/RewardInfo.txt");
			
	        if (string.IsNullOrEmpty(rowData))
	        {
	            // Left null when the text is missing or empty.
	            RewardList = null;
			}
			else
			{
				RewardList = JsonMapper.ToObject<List<RewardInfo>>(rowData);
			}	
		}
	}
	void Update () {
	}
	void Back()
	{
		Debug.Log("Back");
		StartCoroutine(_Back());
	}
	
	/// <summary>
	/// CBBack must be assigned by whoever opens this screen; it is invoked after 0.5 s.
	/// </summary>
	private IEnumerator _Back()
	{
		yield return new WaitForSeconds(0.5f);
		
		CBBack(null);
	}
	
	public void Fade()
	{
		FadeObject.gameObject.SetActive(true);		
		FadeObject.FadeOut(false);
	}
	/// <summary>
	/// Hides continue until the sequence re-enables it, and sets the bonus text with 2 formatted in
	/// but fully transparent so TweenIn can fade it in later.
	/// </summary>
	private void OnEnable ()
	{
		ContinueButton.SetActive(false);
		if(expBonusDesc!=null)
		{
			expBonusDesc.gameObject.SetActive(true);
			expBonusDesc.text = string.Format(Caption.Get("StageNoDeadClear"),2);
			expBonusDesc.alpha = 0f;
		}
	}
	
	// sound
	public void WhoopCB()
	{
		SystemSFX.GetInstance().Play("SFX/System/Tip");	
	}
	public void WhoopCB2()
	{
		SystemSFX.GetInstance().Play("SFX/System/bell");	
	}
	private int diff;
	public void ShowItem() 
	{
		StartCoroutine(Show());
	}
	
	// ProgressBar
	private QuestGroupObject questInfo;
	private int stageProgress;
	private float eachQuestProgress;
	// first win
	private bool hasFirstReward;
	// id(config) to content
	private DropItem firstReward;
	private int firstRewardRare;
	
	private IEnumerator Show() 
	{
			int vg = Mathf.Max(IncommingGold / 20, 1);
			
			// Cards beyond the team size are hidden.
			List<int> team = ClientData.instance.UserData.GetTeamList(-1);
			for(int i = 0 ;i<expCards.Count; ++i){
				if(i >= team.Count){
					expCards[i].gameObject.SetActive(false);
				}else{
					expCards[i].Setup(team[i]);
				}
			}
			
			// show ProgressBar
			//---------------------------------------------
			
			if(!StageMode.IsKnightStage && questInfo!=null)
			{
				if (questInfo.completionRewards.Count > 0)
				{
					Gem.alpha = 1;
					ProgressRateBar.value = ProgressRate;
					ProgressRateLabel.text = string.Format("{0:0.00}", ProgressRateBar.value * 100) + "%";
					
					yield return new WaitForSeconds(0.2501f);
					
					// Nothing is added when this difficulty was already cleared, so prog equals
					// the bar value and the loop below does not run.
					float add_prog = ((this.stageProgress & this.diff) != 0) ? 0 : eachQuestProgress;
					float prog = ProgressRateBar.value + add_prog;
					if (prog > 1)
					{
						prog = 1;	
					}
					while (ProgressRateBar.value < prog)
					{
						// Step is a tenth of the gain but at least 0.01 per 0.033 s; a gain of 0.1
						// fills in 10 steps, about a third of a second.
						float v = add_prog * 0.1f;
						if (v <= 0.01f)
						{
							v = 0.01f;
						}
						
						if ((ProgressRateBar.value + v) > prog)
						{
							ProgressRateBar.value = prog;
						}
						else
						{
							ProgressRateBar.value += v;
						}
						
						yield return new WaitForSeconds(0.033f);
						
						SystemSFX.GetInstance().Play("SFX/System/add");
						
						ProgressRateLabel.text = string.Format("{0:0.00}", ProgressRateBar.value * 100) + "%";
					}
				}
			}
			
			yield return new WaitForSeconds(0.47f);
				ContinueButton.SetActive(true);
			
			yield return null;
				
	}
	
	private IEnumerator ShowFirstReward()
	{
		yield return new WaitForSeconds(1.2f);
		
		WhoopCB();
		

		GetItem.ShowGiftPkg(firstRewardRare,firstReward);
		
		// Clearing the flag lets the next ContinueShowExp move on to the picked item or the next
		// state.
		hasFirstReward = false;
		
		yield return new WaitForSeconds(2.4f);
		
		ContinueButton.SetActive(true);
		yield return null;
	}
	
	private IEnumerator ShowPickItem()
	{
		yield return new WaitForSeconds(1.2f);
		
		WhoopCB();
		
		// Same rarity-to-chest mapping as the first-clear reward.
		int rare = pickReward.GetRarity();
		
		if (rare >= 5)
		{
			rare = 3;
		}
		else if (rare >= 3)
		{
			rare = 2;
		}
		else
		{
			rare = 1;
		}
		
		
		GetItem.ShowPickPkg(rare, pickReward);
		
		pickReward = null;
		
		yield return new WaitForSeconds(2.4f);
		
		ContinueButton.SetActive(true);
		yield return null;
	}

	public void ContinueShowExp()
	{
		SystemSFX.GetInstance().Play("SFX/System/bell");
		
		if (GetItem.gameObject.activeInHierarchy)
		{
			GetItem.Close();
		}
		
		// Pending popups come first and each uses up one button press; State advances only once
		// both are gone.
		if (hasFirstReward) 
		{
			ContinueButton.SetActive(false);

			StartCoroutine(ShowFirstReward());

			return;
		}
		else if (pickReward != null)
		{
			ContinueButton.SetActive(false);
			
			StartCoroutine(ShowPickItem());
			
			return;
		}

		State ++;
		
		// Knight stages skip the exp step and fall through to the friend step in the same press.
		// Example: State 0 becomes 1 and runs ShowExp; the next press makes it 2 and runs
		// ShowFriend.
		if (State == UIBattleResult.STATE_EXP) {
			if(!StageMode.IsKnightStage){
				StartCoroutine(ShowExp());
			}else{
				State++;
			}
		}
		
		if (State == UIBattleResult.STATE_FRIEND) {
			StartCoroutine(ShowFriend());
		}
		
		ContinueButton.SetActive (false);
	}
	
	private void AddFriend(GameObject go)
	{
		msgBox.Close();
		
		Loading.Show();
		if(CBAddFriend!=null)
		{
			CBAddFriend(null);
		}
	}
	
	private void Cancel(GameObject go)
	{
		msgBox.Close();
		
		Back();
	}
	
	private IEnumerator ShowFriend()
	{
		// Without a friend to add the screen goes straight to Back; otherwise the message box
		// routes to AddFriend or Cancel.
		if(!IsNoFirend)
		{
			msgBox.Show(MSGCaption,MSG,new MessageBox.Callback(AddFriend),new MessageBox.Callback(Cancel));
			WhoopCB();
		}
		else
		{

			Back();
		}

		yield return null;
	}
	
	private IEnumerator ShowExp() {
		Exp.SetActive(true);
		SystemSFX.GetInstance().Play("SFX/System/add");	
		Item.SetActive(false);
		GoldAndGem.SetActive(false);
		ContinueButton.SetActive(false);
		yield return null;
		
		// Card i starts 0.1*i s later, staggering the bars; expCards is indexed by team size.
		for (int i = 0; i < ClientData.instance.UserData.GetTeamList(-1).Count; ++i) {
			expCards[i].SetExp(IncommingExp,i*0.1f);
		}

		// ExpCard
		int exp = IncommingExp;

		// show doubleExp
		if (expBonus && exp > 0) 
		{
			UIAddExpCard.TweenIn(expBonusDesc);
		}else if(exp <= 0){
			expBonusDesc.text = Caption.Get ("NoExpGain_Hint");
			UIAddExpCard.TweenIn(expBonusDesc);
		}
		
		// show the excepted Exp in sec.
		while (exp > 0) {
			int v = exp / 10;
			
			if (v <= 10)
			{
				v = 10;
			}
			
			if (exp - v < 0)
			{
				v = exp;
			}
			
			exp -= v;
			yield return new WaitForSeconds(0.033f);
			SystemSFX.GetInstance().Play("SFX/System/add");
		}
			
		WhoopCB();
		
		yield return null;
		
		ContinueButton.SetActive(true);
	}
	
	/// <summary>
	/// Slides a panel in from 1000 units left of where it sits while fading it in over 0.15 s.
	/// </summary>
	private void TweenCard(UIPanel p)
	{
		p.alpha = 0;
		
		TweenParms tp = new TweenParms();
		tp.Ease(EaseType.Linear);
		tp.Prop("alpha",1);
		HOTween.To (p,0.15f, tp);
		
		Vector3 v = p.transform.localPosition;
		tp = new TweenParms();
		tp.Ease(EaseType.EaseInOutSine);
		tp.Prop("localPosition",v);
		v.x -= 1000;
		p.transform.localPosition = v;
		HOTween.To (p.transform,0.15f, tp);
	}
	
	/// <summary>
	/// Fades a panel out while moving it 1000 units right.
	/// </summary>
	private void TweenCardFade(UIPanel p)
	{
		p.alpha = 1;
		
		TweenParms tp = new TweenParms();
		tp.Ease(EaseType.Linear);
		tp.Prop("alpha",0);
		HOTween.To (p,0.15f, tp);
		
		Vector3 v = p.transform.localPosition;
		tp = new TweenParms();
		tp.Ease(EaseType.EaseInOutSine);
		v.x +=1000;
		tp.Prop("localPosition",v);
		HOTween.To (p.transform,0.15f, tp);
	}
	
	/// <summary>
	/// Each call fills the next bonus slot and bonusIndex is not reset here, so callers must not
	/// make more calls than there are slots. rewardID -5 hides the slot's reward object and leaves
	/// only the text.
	/// </summary>
	public void SetBonusReward(string content, int rewardID)
	{	
		bonusRewardLabel[bonusIndex].text = content;
		
		if (rewardID == -5)
		{
			bonusRewardObject[bonusIndex].gameObject.SetActive(false);
			bonusRewardObject[bonusIndex].NameLabel.text = string.Empty;
		}
		else
		{
			// Only the first content entry of the matching RewardInfo is shown.
			foreach (RewardInfo rewardInfo in RewardList)
			{
				if (rewardInfo.id != rewardID) continue;

				if (rewardInfo.content == null || rewardInfo.content.Count < 1)
				{
					Debug.LogWarning("Don't have bonusReward. rewardID:"+rewardInfo.id);
					hasFirstReward = false;
					break;
				}
				else
				{
					bonusRewardObject[bonusIndex].SetupData(rewardInfo.content[0]);
					
					break;
				}
			}
		}
		
		bonusIndex ++;
	}
}



/// <summary>
/// Row of the reward table that LitJson fills in Awake: an id and the drops it grants.
/// </summary>
public class RewardInfo
{
    public int id { get; set; }
    public List<DropItem> content { get; set; }
}
