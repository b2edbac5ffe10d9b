/*
 * Drives the achievement title screen: a recycled scroll list of title cards, and a right-hand
 * panel that switches between the player's stats and the details of the selected title. Opening
 * runs Setup, then loads user and title data and builds the list, filtered by condition type and
 * status. Selecting a card stores selectedTitleID and animates the right panel with HOTween, and
 * isTweening blocks further clicks until the tween finishes. Claiming a reward or changing the
 * worn title sends a REST call, then reloads user data and refreshes the label, cards and detail
 * panel.
 */
using UnityEngine;
using System.Collections;
using System;
using Holoville.HOTween;
using System.Collections.Generic;

public class AchievementTitlePage : UIFramePage 
{
	#region Create UI
	/// <summary>
	/// Upper bound on the card objects UpdateAchievementTitleList creates; titles beyond it are
	/// bound to reused cards through OnRecycleItemChange as the list scrolls.
	/// </summary>
	private const int displayTitleCount = 14;
	
	public UILabel titleNameLabel; // Owner Title Name
	
	public UILabel conditionTypeLabel;
	public UILabel filterTypeLabel;
	public FilterBtnState fbState;
	
	private string titleConditionType;
	private List<AchievementTitleStatusType> titleStatusTypes;
	
	public ButtonController filterBtn;
	public AchievementTitleFilterPage filterPage; // Filter
	
	public UILabel emptyLabel; // filter fail -> no result.

	public Transform rightTrans;
	public Transform myDataTrans;
	
	public UILabel freeGemNumLabel;
	public UILabel payGemNumLabel;
	public UILabel unitNumLabel;
	public UILabel weaponNumLabel;
	public UILabel libraryNumLabel;
	public UILabel subQuestNumLabel;
	public UILabel titleNumLabel;

	// Title info
	public Transform titleInfoTrans;
	
	public UILabel seletedTitleNameLabel;
	public UILabel seletedTitleDescLabel;
	
	public GameObject getTitleButton;
	public UILabel getTitleButtonLabel;
	
	public GameObject changeTitleButton; // use / unuse button
	public UILabel changeTitleButtonLabel;
	
	public UIScrollView contentScrollView;
	public UITable contentTable;
	
	public GameObject AchievementTitleConditionPrefab; // Condition Object
	public UITable achievementTitleConditionTable;

	public GameObject progressObject;
	public UIProgressBar selectedTitleProgressBar; // Progress Bar
	public UILabel selectedTitleProgressLabel; // Progress Bar Label

	public GameObject AchievementTitleRewardObject; // Reward Object
	public UIGrid rewardGrid;
	public GameObject noRewardObject;
	
	public EaseType changePageType = EaseType.EaseInOutQuad;
	/// <summary>
	/// Zero makes OpenMyDataPage slide the panel; any other value rotates it about Y instead.
	/// OpenTitleInfoPage always slides.
	/// </summary>
	public int changePageTypeTest = 0;
	public float changePageTime = 0.5f;
	/// <summary>
	/// Distance rightTrans moves out before its content switches; the panel then slides back to
	/// where it started.
	/// </summary>
	public Vector3 changePageOffset = new Vector3(600,0,0);
		
	public UIRecycleScrollView titleScrollView;
	public UIRecycleGrid titleGrid;
	public GameObject titleObject;

	#endregion
	
	#region Create variable
	/// <summary>
	/// -1 means no title is selected, and the right panel then shows the player's stats.
	/// </summary>
	private int selectedTitleID = -1;
	
	private List<AchievementTitle> achievementTitles;
	
	/// <summary>
	/// Pools grown on demand in UpdateTitleInfoPage and reused across selections; entries past the
	/// current title's count are hidden, not destroyed.
	/// </summary>
	private List<AchievementTitleConditionObject> atConditionObjs = new List<AchievementTitleConditionObject>();
	private List<GiftsCard> rewardObjs = new List<GiftsCard>();
	
	/// <summary>
	/// Set when a page tween starts and cleared by TweenComplete; the click handlers return early
	/// while it is true.
	/// </summary>
	private	bool isTweening = false;
	#endregion
	
	#region Create function 
	private void ControlEmptyLabelVisible(bool visible)
	{
		if(emptyLabel != null)
		{
			emptyLabel.gameObject.SetActive(visible);
		}
	}
	#endregion
	
	#region Execution
	public override void OnOpen(string[] param) 
	{
		// Setup resets the panels and filter before the coroutine loads data and fills the list.
		Setup();
		StartCoroutine(GetAchievementTitleData());
		base.OnOpen(param);
	}
	
	public override void OnClose()
	{
		base.OnClose();
	}
	
	private void UpdateTitleNameLabel()
	{
		// A negative ID means no title is worn, which is shown as the None caption.
		int currTitleID = ClientData.instance.UserData.titleID;
		
		titleNameLabel.text = currTitleID >= 0 ? Caption.GetAchievementTitleName(currTitleID) : Caption.Get("None");
	}

	private void Setup()
	{
		selectedTitleID = -1;
		UpdateTitleNameLabel();
		
		// Filter One Start
		this.titleConditionType = "All";
		// The filter starts at every condition type and all three statuses, and fbState receives
		// the same values both as initial values and through CheckFiltering.
		fbState.SetInitTitleConditionType(this.titleConditionType);
		titleStatusTypes = new List<AchievementTitleStatusType>()
		{
			AchievementTitleStatusType.Undone,
			AchievementTitleStatusType.DoneButNotReceived,
			AchievementTitleStatusType.DoneAndReceived
		};
		fbState.SetInitTitleStatusCount(titleStatusTypes.Count);
		
		FilterValue value = new FilterValue();
		value.titleConditionType = this.titleConditionType;
		value.titleStatusCount = titleStatusTypes.Count;
		fbState.CheckFiltering(value);
		// Filter over
		
		myDataTrans.gameObject.SetActive(true);
		titleInfoTrans.gameObject.SetActive(false);
		
		// Both panels are reset to full scale before the stats panel is opened.
		myDataTrans.localScale				= new Vector3(1, 1, 1);
		titleInfoTrans.localScale			= new Vector3(1, 1, 1);

		isTweening = false;
		
		StopCoroutine("OpenMyDataPage");
		StartCoroutine(OpenMyDataPage());
	}
	
	/// <summary>
	/// Builds requirement text from caption templates. The first branch whose field is set wins,
	/// and a condition that matches no branch yields an empty string.
	/// </summary>
	private string GetTitleConditionString(AchievementTitleCondition condition)
	{
		if(selectedTitleID == -1)
		{
			return string.Empty;
		}
		
		string conditionStr = string.Empty;

		// Unit checks run in the order element, property, level, id list, then userUnits, so a
		// condition with both element and lv set is described by its element only.
		if(condition.type == "unit")
		{
			if(condition.element != Unit.Element.Empty)
			{
				conditionStr = Caption.Get("HaveElementUnit", new string[] {Caption.Get("Element_"+(Int32)condition.element), condition.amount.ToString()} );
			}
			else if(condition.property != Unit.Property.None)
			{
				conditionStr = Caption.Get("HavePropertyUnit", new string[] { condition.amount.ToString(), Caption.Get("UnitProp_" + condition.property), condition.value.ToString()} );
			}
			else if(condition.lv > -1)
			{
				conditionStr = Caption.Get("HaveLevelUnit", new string[] {condition.lv.ToString(), condition.amount.ToString()} );
			}
			else if(condition.id != null && condition.id.Count > 0)
			{
				// A negative maxLimit lists every id, the first with HaveUnit and the rest with
				// HaveUnit_continue. A maxLimit of 6 describes only the first id, and any other
				// value leaves the text empty.
				if(condition.maxLimit < 0)
				{
					conditionStr = Caption.Get("HaveUnit", new string[] { Caption.GetUnitTitle(condition.id[0]), Caption.GetUnitName(condition.id[0])} );
					for(int i = 1 ; i < condition.id.Count ; i++)
					{
						conditionStr += Caption.Get("HaveUnit_continue", new string[] { Caption.GetUnitTitle(condition.id[i]), Caption.GetUnitName(condition.id[i])} );
					}
				}
				else if(condition.maxLimit == 6)
				{
						conditionStr = Caption.Get("UnitHaveMaxLimit", new string[] {Caption.GetUnitTitle(condition.id[0]), Caption.GetUnitName(condition.id[0])} 	);
				}
			}
			else if(condition.userUnits != null && condition.userUnits.Count > 0)
			{
				// The begin, continue and end templates join the unit names, and the end template
				// appends the amount.
				conditionStr = Caption.Get("UseUnitToBattle_begin", new string[] { Caption.GetUnitTitle(condition.userUnits[0]), Caption.GetUnitName(condition.userUnits[0]) } );
				for(int i = 1 ; i < condition.userUnits.Count ; i++)
				{
					conditionStr += Caption.Get("UseUnitToBattle_continue", new string[] { Caption.GetUnitTitle(condition.userUnits[i]), Caption.GetUnitName(condition.userUnits[i]) } );
				}
				conditionStr += Caption.Get("UseUnitToBattle_end", new string[] { condition.amount.ToString() } );
			}
		}
		else if(condition.type == "gold")
		{
			conditionStr = Caption.Get("HaveGoldOverAmount", new string[] {condition.amount.ToString()} );
		}
		else if(string.IsNullOrEmpty(condition.questType) == false)
		{
			// This branch is checked before worldBoss and areaID, so any non-empty questType takes
			// it; a questType other than unit leaves the text empty even when areaID is set.
			if(condition.questType == "unit")
			{
				conditionStr = Caption.Get("CompleteSubQuest", new string[] {condition.amount.ToString()} );
			}
		}
		else if(condition.type == "worldBoss")
		{
		}
		else if(condition.areaID > -1)
		{
			// Units required in the team are listed before the area text.
			if(condition.userUnits!= null && condition.userUnits.Count > 0)
			{
				conditionStr += Caption.Get("UseUnitInTeam", new string[] {Caption.GetUnitTitle(condition.userUnits[0]), Caption.GetUnitName(condition.userUnits[0])} );

				for(int j = 1 ; j < condition.userUnits.Count ; j++)
				{
					conditionStr += Caption.Get("UseUnitInTeam_continue", new string[] { Caption.GetUnitTitle(condition.userUnits[j]), Caption.GetUnitName(condition.userUnits[j])} );
				}
			}
			
			// Pieces are appended in order: team units, area, optional quest, optional difficulty,
			// then amount. For example, areaID 3, questID -1, difficulty 2 and amount 1 give
			// CompleteAreaID followed by CompleteDifficulty, with no OverAmount because the amount
			// is not above 1.
			conditionStr += Caption.Get("CompleteAreaID", new string[] {Caption.GetQuestCategoryName(condition.areaID), Caption.GetAreaName(condition.areaID)} );

			if(condition.questID > -1)
			{
				conditionStr += Caption.Get("CompleteQuestID", new string[] {Caption.GetQuestName(condition.questID, condition.areaID)} );
			}
			
			if(condition.difficulty > -1)
			{
				conditionStr += Caption.Get("CompleteDifficulty", new string[] { Caption.Get("QuestDiff_"+condition.difficulty) } );
			}
			
			if(condition.amount > 1)
			{
				conditionStr += Caption.Get("OverAmount", new string[] {condition.amount.ToString()} );
			}
		}
		else if(condition.type == "weapon")
		{
			// Rarity and count fill the selling template.
			conditionStr += Caption.Get("SellRareWeaponOverAmount", new string[] { condition.rare.ToString(),condition.amount.ToString() } );
		}
		
		return conditionStr;
	}

	public void UnuseTitle()
	{
		// Only the title currently worn can be removed; passing -1 to SetTitle clears it.
		if(selectedTitleID != ClientData.instance.UserData.titleID)
		{
			return;
		}
		
		AchievementTitleStatus status = ClientData.instance.UserData.GetAchievementTitle(selectedTitleID);
		
		if(status.status != AchievementTitleStatusType.DoneAndReceived)
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("ChangeAchievementTitle"), Caption.Get("ChangeAchievementTitleSuccess"), null);
			return;
		}

		StartCoroutine(SetTitle(-1));
	}
	
	public void ChangeTitle()
	{
		// No request is sent when nothing is selected or when the selection is already the worn
		// title.
		if(selectedTitleID == -1 || selectedTitleID == ClientData.instance.UserData.titleID)
		{
			return;
		}
		
		AchievementTitleStatus status = ClientData.instance.UserData.GetAchievementTitle(selectedTitleID);
		
		if(status.status != AchievementTitleStatusType.DoneAndReceived)
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("ChangeAchievementTitle"), Caption.Get("ChangeAchievementTitleSuccess"), null);
			return;
		}

		StartCoroutine(SetTitle(selectedTitleID));
	}
	
	private IEnumerator SetTitle(int titleID)
	{
		// The connecting overlay stays up until the single CloseConnectingPage at the end, which
		// every response branch reaches.
		BaseLobbyMode.instance.OpenConnectingPage();
			
		// Send Command
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		// A titleID of -1 asks the server to clear the worn title.
		param.Add("titleID", titleID);

		ServerResponseObject SRO = new ServerResponseObject();
		yield return StartCoroutine(ServerUtil.RESTCall("SetTitle", param, SRO));
		// On a transport failure, the localized caption for the result is shown, or the
		// error_WithCode template with the raw result when no caption exists.
		if(SRO.IsFailed)
		{
			Debug.LogWarning("SetTitle failed!!!");
			if(!string.IsNullOrEmpty(SRO.Result) &&
			   BaseLobbyMode.instance != null)
			{
				string errorMsg = Caption.Get(SRO.Result);
				if(!string.IsNullOrEmpty(errorMsg))
				{
					BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), errorMsg, null);
				}
				else
				{
					BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_WithCode", new string[] {SRO.Result}), null );
				}
			}
		}
		else if(SRO.Result.Substring(0, 3).Equals("err"))
		{
			// A result starting with err is treated as a server error code and shown only when a
			// caption exists for it.
			string errmsg = Caption.Get(SRO.Result);
			if(!string.IsNullOrEmpty(errmsg) &&
			   BaseLobbyMode.instance != null)
			{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), errmsg, null);
			}
		}
		else
		{
			// Any other result counts as success; values other than success are only logged.
			if(SRO.Result != "success")
			{
				Debug.LogWarning("Unknown result: " + SRO.Result);
			}

			// User data is reloaded first, so the label, cards and detail panel below read the new
			// worn title.
			yield return StartCoroutine(BaseLobbyMode.instance.UpdateUserData(true));

			// update title name in mydata
			UpdateTitleNameLabel();
			
			// update all cards in current grid
			List<UIRecycleScrollViewItem> itemList = titleGrid.GetChildList(false);
			// Every visible card is rebuilt, since changing the worn title can alter more than one
			// card.
			for(int i = 0 ; i < itemList.Count ; i++)
			{
				AchievementTitleCard card = itemList[i].GetComponent<AchievementTitleCard>();
				if(card != null)
				{
					card.Setup(card.status.titleID);
				}
			}
			// update right page
			yield return StartCoroutine(UpdateTitleInfoPage());
			
			BaseLobbyMode.instance.OpenMsg(Caption.Get("ChangeAchievementTitle"), Caption.Get("ChangeAchievementTitleSuccess"), null);
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	public void ReceiveReward()
	{
		// Only DoneButNotReceived leads to a request; received titles are ignored, and undone ones
		// show a failure message.
		if(selectedTitleID == -1)
		{
			return;
		}
		
		AchievementTitleStatus status = ClientData.instance.UserData.GetAchievementTitle(selectedTitleID);

		// Check condition
		if(status.status == AchievementTitleStatusType.DoneAndReceived )
		{
			return;
		}
		
		if(status.status == AchievementTitleStatusType.Undone)
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("GetAchievementTitle"), Caption.Get("ReceiveAchievementTitleFailed"), null);
			return;
		}

		if(status.status == AchievementTitleStatusType.DoneButNotReceived)
		{
			StartCoroutine(GetTitleReward());
		}
	}
	
	private IEnumerator GetTitleReward()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
			
		// Send Command
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		// The reward is claimed for whichever title is selected when the request starts.
		param.Add("titleID", selectedTitleID);

		ServerResponseObject SRO = new ServerResponseObject();
		yield return StartCoroutine(ServerUtil.RESTCall("GetTitleReward", param, SRO));
		if(SRO.IsFailed)
		{
			Debug.LogWarning("GetTitleReward failed!!!");
			if(!string.IsNullOrEmpty(SRO.Result) &&
			   BaseLobbyMode.instance != null)
			{
				string errorMsg = Caption.Get(SRO.Result);
				if(!string.IsNullOrEmpty(errorMsg))
				{
					BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), errorMsg, null);
				}
				else
				{
					BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_WithCode", new string[] {SRO.Result}), null );
				}
			}
		}
		else if(SRO.Result.Substring(0, 3).Equals("err"))
		{
			string errmsg = Caption.Get(SRO.Result);
			if(!string.IsNullOrEmpty(errmsg) &&
			   BaseLobbyMode.instance != null)
			{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), errmsg, null);
			}
		}
		else
		{
			if(SRO.Result != "success")
			{
				Debug.LogWarning("Unknown result: " + SRO.Result);
			}

			yield return StartCoroutine(BaseLobbyMode.instance.UpdateUserData(true));

			// Only the card for the selected title is rebuilt, and the search stops at the first
			// match.
			if(selectedTitleID > -1)
			{
				List<UIRecycleScrollViewItem> itemList = titleGrid.GetChildList(true);
				for(int i = 0 ; i < itemList.Count ; i++)
				{
					GameObject go = null;
					go = itemList[i].gameObject;
					
					AchievementTitleCard card = go.GetComponent<AchievementTitleCard>();
					if(card == null)
					{
						Debug.LogWarning("!!!!!");
						continue;
					}
					
					if(selectedTitleID == card.status.titleID)
					{
						card.Setup(card.status.titleID);
						break;
					}
				}
			}
			yield return StartCoroutine(UpdateTitleInfoPage());
			
			// The success message names the claimed title.
			BaseLobbyMode.instance.OpenMsg(Caption.Get("GetAchievementTitle"), Caption.Get("ReceiveAchievementTitleSuccess", new string[] {Caption.GetAchievementTitleName(selectedTitleID)} ), null);
		}
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	private void UpdateAchievementCardSelectStatus()
	{
		// Highlights the card whose status ID equals selectedTitleID and clears all others; with
		// -1 no card is highlighted.
		List<UIRecycleScrollViewItem> itemList = titleGrid.GetChildList(false);
		for(int i = 0 ; i < itemList.Count ; i++)
		{
			AchievementTitleCard card = itemList[i].gameObject.GetComponent<AchievementTitleCard>();
			if(card == null)
			{
				Debug.LogWarning("!!!!!");
			}
			card.Select(selectedTitleID > -1 && selectedTitleID == card.status.titleID);
		}
	}
	#endregion

	#region Page for Mydata & Page for Selected Title
	private IEnumerator GetAchievementTitleData()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		
		ServerResponseObject SRO = new ServerResponseObject();

		// User data is refreshed before title progress is fetched, and the list is built only
		// after both finish.
		yield return StartCoroutine(BaseLobbyMode.instance.UpdateUserData(true));
		yield return StartCoroutine(ClientData.instance.UserData.UpdateAchievementTitles(false));
		
		UpdateAchievementTitleList();
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	private void UpdateAchievementTitleList()
	{
		// Rebuilds the list from scratch with the current filter; it is called on open and after
		// every filter change.
		titleScrollView.gameObject.SetActive(true);
		// update filter name
		conditionTypeLabel.text = Caption.Get("AchievementTitleType_"+titleConditionType);
		
		// pull title data from clientdata
		achievementTitles = ClientData.GetAchievementTitles();

		// Keeps titles whose condition type matches (any type under All) and whose current status
		// is in titleStatusTypes. Titles with no status entry are dropped, and an empty status
		// list drops everything.
		achievementTitles = achievementTitles.FindAll(x => {
			bool typeResult = true;
			
			if(titleConditionType != "All")
			{
				typeResult = (x.conditionType == titleConditionType);
			}
			
			AchievementTitleStatus status = ClientData.instance.UserData.GetAchievementTitle(x.titleID);
			if(status == null)
			{
				return false;
			}
			bool statusResult = false;
			
			for(int i = 0 ; i < titleStatusTypes.Count ; i++)
			{
				if(titleStatusTypes[i] == status.status)
				{
					statusResult = true;
					break;
				}
			}

			return typeResult && statusResult;
		} );

		int allItemCount = achievementTitles.Count;
		
		// The grid receives the full filtered count, even though at most displayTitleCount card
		// objects are bound here.
		titleGrid.AllItemCount = allItemCount;
		titleGrid.Reposition();
		
		// All existing cards are hidden first; only those bound below are shown again.
		List<UIRecycleScrollViewItem> tempList = titleGrid.GetChildList(true);
		for(int t = 0 ; t < tempList.Count ; t++)
		{
			tempList[t].gameObject.SetActive(false);
		}
		
		for(int i = 0; i < allItemCount ; i++)
		{
			GameObject go = null;
			// New cards are instantiated while fewer than displayTitleCount exist; otherwise
			// existing children are reused by index, and the loop stops when neither applies.
			// Starting from an empty grid with 20 titles, cards are created for i 0 to 13, and the
			// loop breaks at i 14, leaving the rest to OnRecycleItemChange.
			if(tempList.Count < displayTitleCount && tempList.Count <= allItemCount)
			{
				go = Instantiate(titleObject) as GameObject;
				titleGrid.AddChild(go.transform);
				
				go.SetActive(true);
				MiscUtilities.ResetLocalTransformation(go.transform);
				
				titleGrid.Reposition();
				tempList = titleGrid.GetChildList(false);
			}
			else if(i < tempList.Count)
			{
				go = tempList[i].gameObject;
				
				go.SetActive(true);
				MiscUtilities.ResetLocalTransformation(go.transform);
			}
			else
			{
				break;
			}
			
			// The card stays inactive while it is renamed and bound, and is shown again at the end
			// of the iteration.
			go.SetActive(false);
			
			// Zero-padded to six digits; for example, title 42 becomes 000042.
			string titleID = string.Format("{0:000000}", achievementTitles[i].titleID);
			go.name = titleID;
			
			AchievementTitleCard card = (AchievementTitleCard)go.GetComponent(typeof(AchievementTitleCard));
			if(card == null)
			{
				Debug.LogWarning("!!!!!");	
			}
			
			AchievementTitle t = achievementTitles[i];
			if(t == null)
			{
				Debug.LogWarning("??????");
				go.SetActive(false);
				continue;
			}
			card.Select(selectedTitleID > -1 && selectedTitleID == t.titleID);
			card.Setup(t.titleID);
			
			go.SetActive(true);
		}
		
		// Scrolling rebinds recycled cards through OnRecycleItemChange, which reads the same
		// filtered list.
		titleGrid.onDragChangeItem = this.OnRecycleItemChange;
		titleGrid.Reposition();
		
		if(titleScrollView != null)
		{
			titleScrollView.ResetPosition();
		}
		
		// The empty message appears only when the filter matched nothing.
		ControlEmptyLabelVisible(allItemCount <= 0);
	}
	
	/// <summary>
	/// Binds a recycled item to the title at index in the filtered list. It returns true only when
	/// a title was bound, and false past the end of the list or for a null entry.
	/// </summary>
	private bool OnRecycleItemChange(int index, UIRecycleScrollViewItem item)
	{
		int totalAmount = achievementTitles.Count;
		
		if(index < totalAmount)
		{
			item.gameObject.SetActive(true);
			AchievementTitleCard card = (AchievementTitleCard)item.GetComponent(typeof(AchievementTitleCard));
			if(card == null)
			{
				Debug.LogWarning("!!!!!");
			}
			
			AchievementTitle t = achievementTitles[index];
			if(t == null)
			{
				Debug.LogWarning("??????");
				return false;
			}
			
			string titleID = string.Format("{0:000000}", t.titleID);
			item.gameObject.name = titleID;
			
			card.Setup(t.titleID);
			card.Select(selectedTitleID > -1 && selectedTitleID == t.titleID);
			return true;
		}
		return false;
	}
	
	public void SelectTitleCard(AchievementTitleCard card)
	{
		// Ignored during page tweens, so panel switches cannot overlap.
		if(isTweening)
		{
			return;
		}
		ButtonSFX.ins.Switch(); 
		
		// Clicking the selected card again deselects it and returns to the stats panel.
		if(selectedTitleID == card.status.titleID)
		{
			// close title info , open mydata
			selectedTitleID = -1;

			StopCoroutine("OpenMyDataPage");
			StartCoroutine(OpenMyDataPage());
		}
		else
		{
			// Any other card becomes the selection; a card whose status carries -1 falls back to
			// the stats panel.
			selectedTitleID = card.status.titleID;
			if(selectedTitleID == -1)
			{
				// close title info , open mydata
				StopCoroutine("OpenMyDataPage");
				StartCoroutine(OpenMyDataPage());
			}
			else
			{
				// close mydata , open title info 
				StopCoroutine("OpenTitleInfoPage");
				StartCoroutine(OpenTitleInfoPage());
			}
		}
		
		// The selection highlight is refreshed in every case.
		UpdateAchievementCardSelectStatus();
	}
	
	public void OnClickGetTitleButton()
	{
		if(isTweening)
		{
			return;
		}
		ButtonSFX.ins.Click();
		
		// The claim button acts only when the selected title is finished but unclaimed.
		AchievementTitleStatus status = ClientData.instance.UserData.GetAchievementTitle(selectedTitleID);
		
		if(status != null && status.status == AchievementTitleStatusType.DoneButNotReceived)
		{
			ReceiveReward();
		}
		else
		{
			Debug.LogWarning("??????????");
		}
	}
	
	public void OnClickChangeTitleButton()
	{
		if(isTweening)
		{
			return;
		}
		ButtonSFX.ins.Click();

		AchievementTitleStatus status = ClientData.instance.UserData.GetAchievementTitle(selectedTitleID);
		
		// For a received title, the same button removes the title when it is worn and equips it
		// otherwise, matching the label set in UpdateTitleInfoPage.
		if(status != null && status.status == AchievementTitleStatusType.DoneAndReceived)
		{
			if(status.titleID == ClientData.instance.UserData.titleID)
			{
				UnuseTitle();
			}
			else
			{
				ChangeTitle();
			}
		}
		else
		{
			Debug.LogWarning("??????????");
		}
	}
	
	/// <summary>
	/// Reads gem, unit, weapon and library counts straight from client data. Update calls it every
	/// frame while the stats panel is active. Each label is skipped when unassigned, except
	/// unitNumLabel, which is filled inside the payGemNumLabel check.
	/// </summary>
	private void UpdateMyDataPage()
	{
		int payGem = ClientData.instance.UserData.gem;
		int freeGem = 0; 
		if(payGemNumLabel != null)
		{
			payGemNumLabel.text = payGem.ToString();
			unitNumLabel.text = ClientData.instance.UserData.units.Count.ToString() + "/" + ClientData.instance.UserData.unitCap.ToString();
		}
		if(freeGemNumLabel != null)
		{
			freeGem = ClientData.instance.UserData.gem - payGem;
			freeGemNumLabel.text = freeGem.ToString();
		}
		if(weaponNumLabel)
		{
			weaponNumLabel.text = ClientData.instance.weaponSystem.GetWeaponCount().ToString() + "/" + ClientData.instance.weaponSystem.GetWeaponLimit().ToString();
		}
		if(libraryNumLabel)
		{
			libraryNumLabel.text = ClientData.instance.UserData.unitsLibrary.Count.ToString() + "/" + ClientData.GetRecruitableUnitCount().ToString();
		}
	}
	
	// Open Mydata 
	private IEnumerator OpenMyDataPage()
	{
		UpdateMyDataPage();

		if(subQuestNumLabel)
		{
			subQuestNumLabel.text = ClientData.instance.UserData.GetSubQuestClearCount().ToString();
		}
		
		if(titleNumLabel != null)
		{
			List<AchievementTitle> atData = ClientData.GetAchievementTitles();
			// Shows obtained titles over the total title count, with 0 as the total when no title
			// data is loaded.
			titleNumLabel.text = ClientData.instance.UserData.GetGotAchievementTitleCount().ToString() + "/" + (atData != null ? atData.Count.ToString() : "0");
		}

		TweenParms parms = null;
		// originPos is the panel's position when this coroutine starts, and the panel always
		// tweens back to it.
		if(changePageTypeTest == 0)
		{
			Vector3 pos = rightTrans.localPosition;

			Vector3 originPos = new Vector3(pos.x,rightTrans.localPosition.y,rightTrans.localPosition.z);
			
			// When the detail panel is showing, the panel first slides out by changePageOffset and
			// CloseTitleInfoPage hides the details on completion. The coroutine waits the tween
			// time before showing the stats and sliding back.
			if(titleInfoTrans.gameObject.activeSelf)
			{
				parms = new TweenParms();
				parms.Ease(changePageType);
				parms.Prop("localPosition", originPos + changePageOffset);
				parms.OnComplete(this.CloseTitleInfoPage);
				isTweening = true;
				HOTween.To(rightTrans, changePageTime, parms);
				yield return new WaitForSeconds(changePageTime);
			}
			myDataTrans.gameObject.SetActive(true);
			parms = new TweenParms();
			parms.Ease(changePageType);
			parms.Prop("localPosition", originPos);
			parms.OnComplete(this.TweenComplete);
			isTweening = true;
			HOTween.To(rightTrans, changePageTime, parms);
		}
		else
		{
			// The rotation variant turns the panel edge-on at 90 degrees to swap content, then
			// back to 0.
			if(titleInfoTrans.gameObject.activeSelf)
			{
				parms = new TweenParms();
				parms.Ease(changePageType);
				parms.Prop("localRotation", new Vector3(0, 90, 0));
				parms.OnComplete(this.CloseTitleInfoPage);
				isTweening = true;
				HOTween.To(rightTrans, changePageTime, parms);
				yield return new WaitForSeconds(changePageTime);
			}
			myDataTrans.gameObject.SetActive(true);
			parms = new TweenParms();
			parms.Ease(changePageType);
			parms.Prop("localRotation", new Vector3(0, 0, 0));
			parms.OnComplete(this.TweenComplete);
			isTweening = true;
			HOTween.To(rightTrans, changePageTime, parms);
		}
	}
	
	// Bind Data to title info
	private IEnumerator UpdateTitleInfoPage()
	{
		// Fills the detail panel for selectedTitleID: the action button, condition rows and reward
		// cards, then re-lays out the content.
		seletedTitleNameLabel.text = Caption.GetAchievementTitleName(selectedTitleID);
		seletedTitleDescLabel.text = Caption.GetAchievementTitleDesc(selectedTitleID);
		
		BoxCollider btnCollider = null;
		UIButton btn = null;
		// A title with no status entry is logged, and the panel is left unbound.
		AchievementTitleStatus status = ClientData.instance.UserData.GetAchievementTitle(selectedTitleID);
		if(status == null)
		{
			Debug.LogError("???????");
			yield break;
		}
		
		// Undone shows a disabled claim button with its collider off. DoneButNotReceived shows an
		// active claim button. DoneAndReceived shows the use or remove button.
		switch(status.status)
		{
		case AchievementTitleStatusType.Undone:
			getTitleButton.SetActive(true);
			changeTitleButton.SetActive(false);

			btn = getTitleButton.GetComponent<UIButton>();
			if(btn != null)
			{
				btn.SetState(UIButtonColor.State.Disabled, true);
			}
			btnCollider = getTitleButton.GetComponent<BoxCollider>();
			if(btnCollider != null)
			{
				btnCollider.enabled = false;
			}
			
			getTitleButtonLabel.text = Caption.Get("ConditionUndone");
			break;
		case AchievementTitleStatusType.DoneButNotReceived:
			getTitleButton.SetActive(true);
			changeTitleButton.SetActive(false);
			
			btn = getTitleButton.GetComponent<UIButton>();
			if(btn != null)
			{
				btn.SetState(UIButtonColor.State.Normal, true);
			}
			btnCollider = getTitleButton.GetComponent<BoxCollider>();
			if(btnCollider != null)
			{
				btnCollider.enabled = true;
			}

			getTitleButtonLabel.text = Caption.Get("GetThisTitle");
			break;
		case AchievementTitleStatusType.DoneAndReceived:
			getTitleButton.SetActive(false);
			changeTitleButton.SetActive(true);
			
			btn = changeTitleButton.GetComponent<UIButton>();
			if(btn != null)
			{
				btn.SetState(UIButtonColor.State.Normal, true);
			}
			btnCollider = changeTitleButton.GetComponent<BoxCollider>();
			if(btnCollider != null)
			{
				btnCollider.enabled = true;
			}
				// The label depends on whether this title is the one currently worn.
				if(status.titleID == ClientData.instance.UserData.titleID)
				{
					changeTitleButtonLabel.text = Caption.Get("UnuseThisTitle");
				}
				else
				{
					changeTitleButtonLabel.text = Caption.Get("ChangeThisTitle");
				}
			break;
		}
		
		// Condition and reward pools are sized to this title: extra entries are hidden, and
		// missing ones are instantiated.
		AchievementTitle titleData = ClientData.GetAchievementTitle(status.titleID);

		// close unused condition object
		for(int i = titleData.conditionList.Count ; i < atConditionObjs.Count ; i++)
		{
			atConditionObjs[i].gameObject.SetActive(false);
		}
		
		// binding data to condition
		for(int i = 0 ; i < titleData.conditionList.Count ; i++)
		{
			// The pool grows until it has an entry for index i, and each new object is parented to
			// the condition table.
			while(i >= atConditionObjs.Count)
			{
				GameObject go = Instantiate(AchievementTitleConditionPrefab) as GameObject;
				go.transform.parent = achievementTitleConditionTable.transform;
				
				go.SetActive(true);
				MiscUtilities.ResetLocalTransformation(go.transform);
				
				atConditionObjs.Add((AchievementTitleConditionObject)(go.GetComponent<AchievementTitleConditionObject>()));
			}
			
			atConditionObjs[i].gameObject.SetActive(true);
			
			string helpStr = string.Empty;
			// When useTC is set, the help text comes from the caption table by title and condition
			// index, instead of being built from the condition fields.
			if(titleData.useTC)
			{
				helpStr = Caption.GetAchievementTitleHelp(status.titleID, i);
			}
			else
			{
				helpStr = GetTitleConditionString(titleData.conditionList[i]);
			}
			
			// The progress amount list may be shorter than the condition list; missing entries
			// count as 0. The bar is shown only for unfinished conditions with a positive target,
			// when the title enables progress bars.
			bool isDone = status.conditionCompleteIndex.Contains(i);
			var currentAmount = (i >= status.amount.Count) ? 0 : status.amount[i];
			atConditionObjs[i].Setup(isDone, helpStr, currentAmount, titleData.conditionList[i].amount, currentAmount >-1 && !isDone && titleData.showProgressBar && titleData.conditionList[i].amount > 0 );
		}
		// Each reposition is followed by a frame wait before the next layout step runs.
		achievementTitleConditionTable.repositionNow = true;
		achievementTitleConditionTable.Reposition();
		yield return new WaitForEndOfFrame();
		
		// Hide progress bar
		progressObject.SetActive(false);
		
		// bind reward
		// close unused reward object
		for(int i = titleData.giftList.Count ; i < rewardObjs.Count ; i++)
		{
			rewardObjs[i].gameObject.SetActive(false);
		}
		
		for(int i = 0 ; i < titleData.giftList.Count ; i++)
		{
			while(i >= rewardObjs.Count)
			{
				GameObject go = Instantiate(AchievementTitleRewardObject) as GameObject;
				rewardGrid.AddChild(go.transform);
				
				go.SetActive(true);
				MiscUtilities.ResetLocalTransformation(go.transform);
				
				rewardObjs.Add((GiftsCard)(go.GetComponent<GiftsCard>()));
			}
			rewardObjs[i].gameObject.SetActive(true);
			
			GiftsListsObject gObj = new GiftsListsObject();
			// Reward cards here carry no gift ID, only the gift data to display.
			gObj.giftID = string.Empty;
			gObj.gift = titleData.giftList[i];
			
			rewardObjs[i].Setup(gObj);
		}
		
		// unreceived reward hint
		noRewardObject.SetActive(titleData.giftList.Count == 0);

		rewardGrid.repositionNow = true;
		rewardGrid.Reposition();
		
		yield return new WaitForEndOfFrame();
		// The outer content table is repositioned after the inner table and grid, then the scroll
		// view position is reset.
		contentTable.repositionNow = true;
		contentTable.Reposition();
		yield return new WaitForEndOfFrame();
		contentScrollView.ResetPosition();
		yield return new WaitForEndOfFrame();
	}
	
	// Open Title Info page 
	private IEnumerator OpenTitleInfoPage()
	{
		// card to (none) -> don't open titleInfo page
		if(selectedTitleID == -1)
		{
			yield break;
		}
		
		TweenParms parms = null;

		Vector3 pos = rightTrans.localPosition;

		Vector3 originPos = new Vector3(pos.x,rightTrans.localPosition.y,rightTrans.localPosition.z); 
		
		// Leaving the stats panel slides it out and hides it on completion. Switching between two
		// titles slides out without hiding, since the same panel is refilled.
		if(myDataTrans.gameObject.activeSelf)
		{
			parms = new TweenParms();
			parms.Ease(changePageType);
			parms.Prop("localPosition", originPos + changePageOffset);
			parms.OnComplete(this.CloseMyDataPage);
			isTweening = true;
			HOTween.To(rightTrans, changePageTime, parms);
			yield return new WaitForSeconds(changePageTime);
		}
		else if(titleInfoTrans.gameObject.activeSelf)
		{
			parms = new TweenParms();
			parms.Ease(changePageType);
			parms.Prop("localPosition", originPos + changePageOffset);
			isTweening = true;
			HOTween.To(rightTrans, changePageTime, parms);
			yield return new WaitForSeconds(changePageTime);
		}
		// The detail panel must be active before binding, and one frame passes before the data is
		// bound.
		titleInfoTrans.gameObject.SetActive(true);
		
		// Wait to update title info page
		yield return new WaitForEndOfFrame();
		yield return StartCoroutine(UpdateTitleInfoPage());
		titleInfoTrans.gameObject.SetActive(true);
		
		// HOTWEEN
		parms = new TweenParms();
		parms.Ease(changePageType);
		parms.Prop("localPosition", originPos);
		// Layout is refreshed when the slide-in starts and again when it ends, and the end
		// callback also clears isTweening.
		parms.OnPlay(this.TitleInfoReposition);
		parms.OnComplete(this.TitleInfoTweenComplete);
		isTweening = true;
		HOTween.To(rightTrans, changePageTime, parms);
	}
	
	/// <summary>
	/// Tween completion callbacks that hide the panel which just slid out.
	/// </summary>
	private void CloseMyDataPage()
	{
		myDataTrans.gameObject.SetActive(false);
	}
	
	private void CloseTitleInfoPage()
	{
		titleInfoTrans.gameObject.SetActive(false);
	}
 	
	/// <summary>
	/// Runs when the detail slide-in ends: clears isTweening and lays out the content again.
	/// </summary>
	private void TitleInfoTweenComplete()
	{
		TweenComplete();
		TitleInfoReposition();
	}
	
	private void TweenComplete()
	{
		isTweening = false;
	}
	
	private void TweenPlay()
	{
		isTweening = true;
	}
	
	private void TitleInfoReposition()
	{
		achievementTitleConditionTable.repositionNow = true;
		achievementTitleConditionTable.Reposition();
		
		rewardGrid.repositionNow = true;
		rewardGrid.Reposition();
		
		contentTable.repositionNow = true;
		contentTable.Reposition();
		
		contentScrollView.ResetPosition();
		
		//bug fix: fist mouse drag not work
		contentScrollView.gameObject.SetActive(false);
		contentScrollView.gameObject.SetActive(true);
	}
	#endregion

	#region Filter
	public void OpenFilterPage()
	{
		if(filterBtn == null || filterPage == null)
		{
			return;
		}
		ButtonSFX.ins.Click();
		
		// Any selection is cleared, so the stats panel is shown behind the filter.
		if(selectedTitleID != -1)
		{
			selectedTitleID = -1;
			UpdateAchievementCardSelectStatus();
		}

		StopCoroutine("OpenMyDataPage");
		StartCoroutine(OpenMyDataPage());

		// The page's own status list is passed by reference; on OK, the filter's callback replaces
		// it with a new list.
		filterPage.SetUp(titleStatusTypes, titleConditionType, this.UpdateAchievementTitleListByFilter);
		
		filterBtn.OnIconClick();
	}
	
	private void UpdateAchievementTitleListByFilter(string newConditionType, List<AchievementTitleStatusType> newStatus)
	{
		ButtonSFX.ins.Click();
		
		// The new filter values replace the old ones, the filter button state is updated, and the
		// list is rebuilt.
		this.titleConditionType	= newConditionType;
		titleStatusTypes		= newStatus;
		
		FilterValue value = new FilterValue();
		value.titleConditionType = this.titleConditionType;
		value.titleStatusCount = titleStatusTypes.Count;
		fbState.CheckFiltering(value);
		
		UpdateAchievementTitleList();
	}
	#endregion
	
	#region Unity Lifecycle
	// Use this for initialization
	void Start () 
	{
	}
	
	// Update is called once per frame
	void Update () 
	{
		// Stats stay current only while their panel is visible.
		if(myDataTrans.gameObject.activeSelf)
		{
			UpdateMyDataPage();
		}
	}
	#endregion
}
