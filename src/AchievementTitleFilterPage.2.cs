/*
 * Filter popup for the achievement title list. Each type button carries a condition-type key and
 * each status button carries a status value. SetUp must run before the popup is shown: it stores
 * the caller's callback, highlights the current type and starts the slide-in tweens. Clicking a
 * button only changes local state and highlights. Action_OK collects the checked statuses and
 * passes them, with the chosen type, to the callback. Action_Back drops the callback and closes.
 */
using System.Collections.Generic;

public class AchievementTitleFilterPage : ScrollablePage, IPopUpPage
{
	private string currConditionType;
	private List<AchievementTitleStatusType> currStatusTypes;
	
	public UIButton[] typeBtns;
	public UIButton[] statusBtns;
	public UILabel statusBtnTextLabel;

	public delegate void NeedUpdate(string newConditionType,List<AchievementTitleStatusType> newStatusTypes);
	private NeedUpdate currNeedUpdate = null;
	
	void Start()
	{
		AssignUICallback(typeBtns[0].gameObject, Action_SwitchConditionTypeBtn, "All");
		AssignUICallback(typeBtns[1].gameObject, Action_SwitchConditionTypeBtn, "Unit");
		AssignUICallback(typeBtns[2].gameObject, Action_SwitchConditionTypeBtn, "Library");
		AssignUICallback(typeBtns[3].gameObject, Action_SwitchConditionTypeBtn, "Quest");
		AssignUICallback(typeBtns[4].gameObject, Action_SwitchConditionTypeBtn, "RareWeapon");
		AssignUICallback(typeBtns[5].gameObject, Action_SwitchConditionTypeBtn, "Login");
		
		// Status buttons are wired in enum order, because Action_OK and UpdateActiveStatusBtn
		// convert between button index and status value.
		AssignUICallback(statusBtns[0].gameObject, Action_SwitchStatusBtn, AchievementTitleStatusType.Undone);
		AssignUICallback(statusBtns[1].gameObject, Action_SwitchStatusBtn, AchievementTitleStatusType.DoneButNotReceived);
		AssignUICallback(statusBtns[2].gameObject, Action_SwitchStatusBtn, AchievementTitleStatusType.DoneAndReceived);
	}
	
	protected override void Action_Back() 
	{
		currNeedUpdate = null;
		ClosePopUp();
	}
	
	#region UI Callback
	private bool Action_SwitchConditionTypeBtn(IConfirmAction iAction)
	{
		string type = (string)iAction.data;
		
		ButtonSFX.ins.Click();
		currConditionType = type;
		UpdateActiveTypeBtn(type);
		return true;
	}
	
	private bool Action_SwitchStatusBtn(IConfirmAction iAction)
	{
		AchievementTitleStatusType type = (AchievementTitleStatusType)iAction.data;
		
		ButtonSFX.ins.Click();
		// Clicking a status leaves only that button checked.
		UpdateActiveStatusBtn(type);
		return true;
	}
	
	/// <summary>
	/// Every checked status button is collected, whether or not its status was already in
	/// currStatusTypes.
	/// </summary>
	private bool Action_OK()
	{
		List<AchievementTitleStatusType> newStatusTypes = new List<AchievementTitleStatusType>();
		for(int i = 0 ; i < statusBtns.Length ; i++)
		{
			if(statusBtns[i].isChecked)
			{
				newStatusTypes.Add((AchievementTitleStatusType)i);
			}
		}
		
		// Without a callback, OK behaves like Back: the page closes and the click reports false.
		if(currNeedUpdate != null)
		{
			currNeedUpdate(currConditionType, newStatusTypes);
			
			return true;
		}
		
		Action_Back();
		return false;
	}
	#endregion
	
	public void SetUp(List<AchievementTitleStatusType> currTitleStatusTypes, string currTitleConditionType ,NeedUpdate func)
	{
		currNeedUpdate = func;
		currStatusTypes = currTitleStatusTypes;
		currConditionType = currTitleConditionType;
		
		UpdateActiveTypeBtn(currConditionType);
		
		// currStatusTypes is the caller's own list, so adding Undone when it is empty also changes
		// the caller's list.
		if(currStatusTypes.Count == 0)
		{
			currStatusTypes.Add(AchievementTitleStatusType.Undone);
		}

		// Shows the attached objects, starts each slide tween whose start and end differ, then
		// marks the page as waiting for completion.
		for(int i=0; i < attachedGameObjects.Length; i++)
		{
			attachedGameObjects[i].SetVisible(true);
		}
		for(int i=0; i < slide.Length; i++) 
		{
			if (slide[i].from != slide[i].endTo)
				slide[i].StartTween(true);
		}
		_isWaitingComplete = true;
	}

	private void UpdateActiveTypeBtn(string typeToSet)
	{
		// Activates the type button whose key equals typeToSet and deactivates the rest; an
		// unknown key leaves every button inactive.
		for(int i = 0 ; i < typeBtns.Length ; i++)
		{
			ButtonActivableWhenSelectedRpg bar = typeBtns[i].gameObject.GetComponent<ButtonActivableWhenSelectedRpg>();
			// being matched the given ConditionType
			if(typeBtns[i].key.Equals(typeToSet) == true)
			{
				bar.doActive();
			}
			else
			{
				bar.doDeActive();
			}
		}
	}
	
	private void UpdateActiveStatusBtn(AchievementTitleStatusType statusToSet)
	{
		for(int i = 0 ; i < statusBtns.Length ; i++)
		{
			statusBtns[i].isChecked = false;
		}
		statusBtns[(int)statusToSet].isChecked = true;
	}
}
