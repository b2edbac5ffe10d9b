/*
 * Shows one unit's status screen: title, 3D model, level, limit, stars, experience bar, class,
 * three skill slots, passive skill, stats and story text, and it lets the player change skills,
 * step through units and play library events or voices. SetUnitID is the entry point; it records
 * the unit ID and the pool it was opened from (status), and every later method reads those two
 * fields. Skill changes go out to skillPanel, whose callbacks write the chosen skill into the
 * user's unit data and redraw the slots. Paging, closing and the gacha event release or reload
 * unit assets through AssetManager and TeamMode, keyed by the current ID.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class UIStatusView : UIView
{
	/// <summary>
	/// Background shown and hidden together with this view by Open and Close.
	/// </summary>
	public GameObject BGObject;
	/// <summary>
	/// Parent for the spawned unit model; SetUnitID re-parents each new model under it.
	/// </summary>
	public GameObject ModelViewer;
	public UILabel TitleName;
	public UILabel Lv;
	public UILabel MaxLv;
	public UILimitCount Limit;
	public UIStarCount Star;
	public UISlider Exp;
	public UILabel Mov;
	public UILabel Class;
	public UISprite ClassElement;
	public TipsHintBox ClassDetail;
	public UILabel Skill1;
	public UILabel Skill2;
	public UILabel Skill3;
	public UILabel SkillCount1;
	public UILabel SkillCount2;
	public UILabel SkillCount3;
	public UISprite SkillElement1;
	public UISprite SkillElement2;
	public UISprite SkillElement3;
	
	public UILabel PSkill;
	public TipsHintBox PSkillDetail;
	/// <summary>
	/// Passive skill of the shown unit, or 0 when the unit has none.
	/// </summary>
	private int PSkillID = 0;
	public UILabel HP;
	public UILabel Atk;
	public UILabel Dod;
	public UILabel Mag;
	public UILabel Cri;
	public UILabel Def;
	public UILabel Hit;
	public GameObject UnitModel;
	public UIStoryPage StoryGroup;
	public UISelectTeam teamPanel;
	public UISelectorSkill skillPanel;
	public UISelectorChar parent;
	/// <summary>
	/// Invoked with this view's GameObject after a skill is equipped directly through
	/// directlyEquipSkill.
	/// </summary>
	public UIActionCallback OnClose;
	
	/// <summary>
	/// Pool the unit was opened from; it decides which list paging walks and which buttons are
	/// visible.
	/// </summary>
	public CharPool status;
	//ChangeSkill, Dismiss
	public UIButton teamEditButton;
	public UIButton dismissButton;
	public UIButton promoteButton;
	public UIPanel gachaEventButton;
	public UIPanel cvDialogButton;
	/// <summary>
	/// Localized caption to gacha event level; the title caption maps to -1 so choosing it does
	/// nothing.
	/// </summary>
	private Dictionary<string, int> gachaEventKey;
	/// <summary>
	/// Localized caption to voice event; the title caption maps to none so choosing it plays
	/// nothing.
	/// </summary>
	private Dictionary<string, SceneController.SpeakEvent> cvDialogKey;
	
	/// <summary>
	/// Unit shown on screen; -1 until SetUnitID runs, which Start checks.
	/// </summary>
	int ID = -1;
	/// <summary>
	/// Skill slot picked by the player, 0 to 2, or -1 before any pick.
	/// </summary>
	public int selectedSkilSlot = -1;
	/// <summary>
	/// When not -1, a slot click equips this skill at once instead of opening the skill picker;
	/// Close resets it to -1.
	/// </summary>
	public int directlyEquipSkill = -1;
	/// <summary>
	/// Set while the view is closed only to show the skill picker, so Close keeps the unit's loaded
	/// assets.
	/// </summary>
	bool pickingSkill = false;
	private bool dismissing = false;
	/// <summary>
	/// Time.time of the last voice played; used to hold voices at least two seconds apart.
	/// </summary>
	float lastTime = 0;
	/// <summary>
	/// Unit's KP value as text, refreshed in SetUnitID.
	/// </summary>
	private string saleKPPrice = "1";
	
	/// <summary>
	/// Clears the chosen slot by writing -1 into it, then redraws the slots and closes the skill
	/// picker.
	/// </summary>
	public void UnequipSkill()
	{
		if(selectedSkilSlot < 0 || selectedSkilSlot > 2)
		{
			Debug.LogWarning("Bad slot !!!!!!!!!!!!!!");
			return;
		}
		
		var unitObj = ClientData.instance.UserData.units.Find(obj => obj.id == ID);
		var unitData = ClientData.GetUnitData(ID);
		// Fixed skills fill the leading slots, so any slot index below fixedSkill.Count is locked.
		// With one fixed skill, Count - 1 is 0 and only slot 0 is refused; with none, Count - 1 is
		// -1 and nothing is refused.
		if(selectedSkilSlot <= (unitData.fixedSkill.Count - 1))
		{
			Debug.LogWarning("Fixed skill !!!!!!!!!!!!!!");
			return;
		}				

		if(selectedSkilSlot == 0)
		{
			unitObj.skill1 = -1;
		}
		else if(selectedSkilSlot == 1)
		{
			unitObj.skill2 = -1;
		}
		else if(selectedSkilSlot == 2)
		{
			unitObj.skill3 = -1;
		}
		
		
		RefreshSkills(null, null);
		skillPanel.Close();
		
	}
	
	/// <summary>
	/// Slot button handlers; each sets the slot index before running the shared click logic.
	/// </summary>
	public void SelectSkillSlot1()
	{
		selectedSkilSlot = 0;
		OnClickSkillSlot();
	}
	
	public void SelectSkillSlot2()
	{
		selectedSkilSlot = 1;
		OnClickSkillSlot();
	}
	
	public void SelectSkillSlot3()
	{
		selectedSkilSlot = 2;
		OnClickSkillSlot();
	}
	
	/// <summary>
	/// Either equips directlyEquipSkill straight into the chosen slot, or sets up skillPanel with a
	/// filter and callbacks, hides this view and opens the picker.
	/// </summary>
	public void OnClickSkillSlot()
	{
		var unitObj = ClientData.instance.UserData.units.Find(obj => obj.id == ID);
		var unitData = ClientData.GetUnitData(ID);
		var charClass = ClientData.instance.StaticClassData[unitData._class];
		
		// Same fixed-slot rule as in UnequipSkill: a slot held by a fixed skill cannot be edited.
		if(selectedSkilSlot <= (unitData.fixedSkill.Count - 1))
		{
			return;
		}
		
		//Not allowed to change skill at library.
		if(status == CharPool.Char_Library) 
		{
			return;
		}
		
		//Directly equip an existing skill.
		if(directlyEquipSkill != -1)
		{
			Skill thisSkill = Skill.GetSkill(directlyEquipSkill);
			// Skill IDs the unit's data refuses are ignored without changing anything.
			if(unitData.CanEquipSkill(directlyEquipSkill) == false)
			{
				return;
			}

			if(selectedSkilSlot == 0)
			{
				unitObj.skill1 = directlyEquipSkill;
			}
			else if(selectedSkilSlot == 1)
			{
				unitObj.skill2 = directlyEquipSkill;
			}
			else if(selectedSkilSlot == 2)
			{
				unitObj.skill3 = directlyEquipSkill;
			}
			
			RefreshSkills(null, null);
			OnClose(gameObject);
			
			return;
		}
		
		// Picker filter: hides fixed skills, skills the unit cannot equip, and skills already in
		// any of the unit's three slots, so no skill appears twice on one unit.
		skillPanel.filter = (int skillID) =>
		{
			if(unitData.fixedSkill.Contains(skillID) == true)
			{
				//cannot change the unit's fixed skill.
				return false;
			}
			
			Skill thisSkill = Skill.GetSkill(skillID);
			if(unitData.CanEquipSkill(skillID) == false)
			{
				return false;
			}
			
			if(	unitObj.skill1 == skillID ||
				unitObj.skill2 == skillID ||
				unitObj.skill3 == skillID)
			{
				//you already has this skill in your current unit.
				return false;
			}
			
			return true;
		};
		
		// Picker callback: writes the card's skill ID into the chosen slot, redraws, and closes
		// the picker, which then runs the OnClose handler set below.
		skillPanel.OnSelect = (UISelectorNode node) =>
		{
			if(node == null)
				return;
			SkillCard skillCard = node.GetCard<SkillCard>();
			if(skillCard == null)
				return; 
			if(selectedSkilSlot == 0)
			{
				unitObj.skill1 = (int)skillCard.skillID;
			}
			else if(selectedSkilSlot == 1)
			{
				unitObj.skill2 = (int)skillCard.skillID;
			}
			else if(selectedSkilSlot == 2)
			{
				unitObj.skill3 = (int)skillCard.skillID;
			}				
			RefreshSkills(null, null);
			skillPanel.Close();
		};
		
		// Clears all three picker hooks so a later open of the picker does not reuse this unit's
		// callbacks, then shows this view again.
		skillPanel.OnClose = (GameObject go) => {
			skillPanel.filter = null;
			skillPanel.OnSelect = null;
			skillPanel.OnClose = null;
			Open();
		};
		
		// Must be set before Close so Close keeps the loaded unit assets while the picker is up.
		pickingSkill = true;
		Close();
		skillPanel.Open();
	}
	
	// Use this for initialization
	void Start ()
	{
		if(skillPanel == null)
		{
			Debug.LogError("No skill panel!!");
		}
		// If no caller set a unit before Start, the user's leader is shown from the owned-unit
		// pool.
		if (ID < 0)
        {
            SetUnitID(ClientData.instance.UserData.GetLeader().id, CharPool.Char_Own);
        }
	}
	
	// Update is called once per frame
	void Update ()
	{
	}
	
	void Awake()
	{
		// Builds the caption-to-value maps before any popup selection is looked up.
		InitialPopupList();
	}
	
	[ContextMenu("Open")]
	public override void Open()
	{
		this.gameObject.SetActive(true);
		BGObject.SetActive(true);
		this.ModelViewer.SetActive(true);
	}
	
	[ContextMenu("Close")]
	public override void Close()
	{
		// Clearing this here means a preset direct-equip skill applies to at most one click per
		// opening.
		directlyEquipSkill = -1;
		PSkillDetail.OnClick();
		
		this.gameObject.SetActive(false);
		BGObject.SetActive(false);
		this.ModelViewer.SetActive(false);
		
		//stop data preload...
		if(pickingSkill == false)
		{
			// Assets are released only when the unit is still found in its current pool's list.
			int currentIndex = GetCurrentIndex();
			if(currentIndex >= 0)
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(ID);
			}
		}
		
		// Reset so the next ordinary close releases assets again.
		pickingSkill = false;
	}
	
	/// <summary>
	/// Redraws the three skill slots. Null arguments are looked up again from ID. For each slot, a
	/// fixed skill shows in yellow with no count; otherwise the equipped skill shows its name,
	/// owned count and element orb, or an empty-slot caption with orb_0.
	/// </summary>
	public void RefreshSkills(UnitDataObject dataObj, UnitObject unitObj)
	{
		if(dataObj == null)
		{
			dataObj = ClientData.GetUnitData(ID);
		}
		if(unitObj == null)
		{
			unitObj = ClientData.instance.UserData.units.Find(uo => uo.id == ID);
		}
		
		if(dataObj.fixedSkill.Count > 0)
		{
			Skill1.text = LanguageLoader.GetInstance().GetCaption("Skill_" + dataObj.fixedSkill[0].ToString());
			// Yellow marks a fixed skill that cannot be changed.
			Skill1.color = new Color(1f, 0.99f, 0.52f);
			SkillCount1.text = string.Empty;
			SkillElement1.spriteName = GetElementSpriteName( Skill.GetSkill(dataObj.fixedSkill[0]).Element );
		}
		else
		{
			if(unitObj.skill1 >= 0)
			{
				Skill1.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unitObj.skill1.ToString());
				SkillCount1.text = "x" + ClientData.instance.GetSkillNum(unitObj.skill1).ToString();
				SkillElement1.spriteName = GetElementSpriteName( Skill.GetSkill(unitObj.skill1).Element );
			}
			else
			{
				Skill1.text = Caption.Get("ChangeNewSkill");
				SkillCount1.text = string.Empty;
				Skill1.color = new Color(1f, 1f, 1f);
				SkillCount1.color = new Color(1f, 1f, 1f);
				SkillElement1.spriteName = "orb_0";
			}
			
			// This count check sets the final colour for any non-fixed slot: white when at least
			// one copy is owned, grey at zero. It runs after, and overrides, the white set for an
			// empty slot.
			if(ClientData.instance.GetSkillNum(unitObj.skill1) > 0)
			{
				Skill1.color = new Color(1f, 1f, 1f);
				SkillCount1.color = new Color(1f, 1f, 1f);
			}
			else
			{
				Skill1.color = new Color(0.3f, 0.3f, 0.3f);
				SkillCount1.color = new Color(0.3f, 0.3f, 0.3f);
			}
		}
		
		if(dataObj.fixedSkill.Count > 1)
		{
			Skill2.text = LanguageLoader.GetInstance().GetCaption("Skill_" + dataObj.fixedSkill[1].ToString());
			Skill2.color = new Color(1f, 0.99f, 0.52f);
			SkillCount2.text = string.Empty;
			SkillElement2.spriteName = GetElementSpriteName( Skill.GetSkill(dataObj.fixedSkill[1]).Element );
		}
		else
		{
			if(unitObj.skill2 >= 0)
			{
				Skill2.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unitObj.skill2.ToString());
				SkillCount2.text = "x" + ClientData.instance.GetSkillNum(unitObj.skill2).ToString();
				SkillElement2.spriteName = GetElementSpriteName( Skill.GetSkill(unitObj.skill2).Element );
			}
			else
			{
				Skill2.text = Caption.Get("ChangeNewSkill");
				SkillCount2.text = string.Empty;
				Skill2.color = new Color(1f, 1f, 1f);
				SkillCount2.color = new Color(1f, 1f, 1f);
				SkillElement2.spriteName = "orb_0";
			}
			
			if(ClientData.instance.GetSkillNum(unitObj.skill2) > 0)
			{
				Skill2.color = new Color(1f, 1f, 1f);
				SkillCount2.color = new Color(1f, 1f, 1f);
			}
			else
			{
				Skill2.color = new Color(0.3f, 0.3f, 0.3f);
				SkillCount2.color = new Color(0.3f, 0.3f, 0.3f);
			}
		}
		
		if(dataObj.fixedSkill.Count > 2)
		{
			Skill3.text = LanguageLoader.GetInstance().GetCaption("Skill_" + dataObj.fixedSkill[2].ToString());
			Skill3.color = new Color(1f, 0.99f, 0.52f);
			SkillCount3.text = string.Empty;
			SkillElement3.spriteName = GetElementSpriteName( Skill.GetSkill(dataObj.fixedSkill[2]).Element );
		}
		else
		{
			if(unitObj.skill3 >= 0)
			{
				Skill3.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unitObj.skill3.ToString());
				SkillCount3.text = "x" + ClientData.instance.GetSkillNum(unitObj.skill3).ToString();
				SkillElement3.spriteName = GetElementSpriteName( Skill.GetSkill(unitObj.skill3).Element );
			}
			else
			{
				Skill3.text = Caption.Get("ChangeNewSkill");
				SkillCount3.text = string.Empty;
				Skill3.color = new Color(1f, 1f, 1f);
				SkillCount3.color = new Color(1f, 1f, 1f);
				SkillElement3.spriteName = "orb_0";
			}
			
			if(ClientData.instance.GetSkillNum(unitObj.skill3) > 0)
			{
				Skill3.color = new Color(1f, 1f, 1f);
				SkillCount3.color = new Color(1f, 1f, 1f);
			}
			else
			{
				Skill3.color = new Color(0.3f, 0.3f, 0.3f);
				SkillCount3.color = new Color(0.3f, 0.3f, 0.3f);
			}
		}
	}
	
	/// <summary>
	/// Keys are localized captions so the text a popup reports can be mapped back to its value.
	/// Dictionary.Add throws if two captions resolve to the same text.
	/// </summary>
	public void InitialPopupList()
	{
		//gachaEvent pickList
		gachaEventKey = new Dictionary<string, int>();
		gachaEventKey.Add(Caption.Get("GachaEvent_Title"), -1);
		// Event levels 0 through 6, seven entries after the title.
		for(var i = 0; i <= 6; ++i)
		{
			gachaEventKey.Add(Caption.Get("GachaEvent_" + i), i);
		}
		//cv pickList
		cvDialogKey = new Dictionary<string, SceneController.SpeakEvent>();
		cvDialogKey.Add(Caption.Get("CVDialog_Title"), SceneController.SpeakEvent.none);
		cvDialogKey.Add(Caption.Get("CVDialog_" + SceneController.SpeakEvent.beforeAttack.ToString()), SceneController.SpeakEvent.beforeAttack);
		cvDialogKey.Add(Caption.Get("CVDialog_" + SceneController.SpeakEvent.CVAttack.ToString()), SceneController.SpeakEvent.CVAttack);
		cvDialogKey.Add(Caption.Get("CVDialog_" + SceneController.SpeakEvent.beenAttacked.ToString()), SceneController.SpeakEvent.beenAttacked);
		cvDialogKey.Add(Caption.Get("CVDialog_" + SceneController.SpeakEvent.receiveBuff.ToString()), SceneController.SpeakEvent.receiveBuff);
	}
	
	/// <summary>
	/// Finds the position of ID in the list that matches status: library entries, the team list,
	/// the parent selector's temporary IDs, or all owned units. Returns -1 when the unit is absent.
	/// </summary>
	public int GetCurrentIndex()
	{
		if(status == CharPool.Char_Library)
		{
			for(int i = 0; i < ClientData.instance.UserData.unitsLibrary.Count; i++)
			{
				if(ClientData.instance.UserData.unitsLibrary[i].id == ID)
				{
					return i;
				}
			}	
		}
		else if(status == CharPool.Char_Own)
		{
			var list = ClientData.instance.UserData.GetTeamList(-1);
			for(int i = 0; i < list.Count; i++)
			{
				if(list[i] == ID)
				{
					return i;
				}
			}	
		}
		else if(status == CharPool.Skill)
		{
			for (int i = 0; i < parent._tempUnitID.Count; i++)
			{
				if(parent._tempUnitID[i] == ID)
				{
					return i;
				}
			}
		}
		else
		{
			for (int i = 0; i < ClientData.instance.UserData.units.Count; i++)
			{
				if(ClientData.instance.UserData.units[i].id == ID)
				{
					return i;
				}
			}
		}
		return -1;
	}
	
	/// <summary>
	/// Moves to the next unit in the current pool. ID changes only inside SetUnitID, so
	/// GetCurrentIndex still gives the old unit's index when its assets are released, and that
	/// release must happen before SetUnitID.
	/// </summary>
	public void GoToNext()
	{
		//remember to realease unload the pre-loaded data!
		
		int currentIndex = GetCurrentIndex();
		if(status == CharPool.Char_Library)
		{
			// The stepped index and the list count go to MiscUtilities.WrapInt; its result then
			// indexes the list.
			currentIndex = MiscUtilities.WrapInt(
				currentIndex + 1, ClientData.instance.UserData.unitsLibrary.Count);
			
			// When the step lands on the same index, as in a one-entry list, the shown unit's
			// assets are kept.
			if(currentIndex != GetCurrentIndex())
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(
					ClientData.instance.UserData.unitsLibrary[GetCurrentIndex()].id);
			}
			SetUnitID(ClientData.instance.UserData.unitsLibrary[currentIndex].id, status);
		}
		else if(status == CharPool.Char_Own)
		{
			currentIndex = MiscUtilities.WrapInt(
				currentIndex + 1, ClientData.instance.UserData.GetTeamList(-1).Count);
			// The team list is fetched again here; the count above came from a separate call.
			var list = ClientData.instance.UserData.GetTeamList(-1);
			if(currentIndex != GetCurrentIndex())
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(
					list[GetCurrentIndex()]);
			}
			SetUnitID(list[currentIndex], status);
		}
		else if(status == CharPool.Skill)
		{
			currentIndex = MiscUtilities.WrapInt(
				currentIndex + 1, parent._tempUnitID.Count);
			
			if(currentIndex != GetCurrentIndex())
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(
					parent._tempUnitID[GetCurrentIndex()]);
			}	
			SetUnitID(parent._tempUnitID[currentIndex], status);
		}
		else
		{
			currentIndex = MiscUtilities.WrapInt(
				currentIndex + 1, ClientData.instance.UserData.units.Count);
			
			if(currentIndex != GetCurrentIndex())
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(
					ClientData.instance.UserData.units[GetCurrentIndex()].id);
			}
			SetUnitID(ClientData.instance.UserData.units[currentIndex].id, status);
		}
	}
	
	/// <summary>
	/// Mirrors GoToNext with a step of -1, releasing the old unit's assets before SetUnitID changes
	/// ID.
	/// </summary>
	public void GoToPrevious()
	{
		int currentIndex = GetCurrentIndex();
		if(status == CharPool.Char_Library)
		{
			currentIndex = MiscUtilities.WrapInt(
				currentIndex - 1, ClientData.instance.UserData.unitsLibrary.Count);
			
			if(currentIndex != GetCurrentIndex())
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(
					ClientData.instance.UserData.unitsLibrary[GetCurrentIndex()].id);
			}	
			SetUnitID(ClientData.instance.UserData.unitsLibrary[currentIndex].id, status);
		}
		else if(status == CharPool.Char_Own)
		{
			var list = ClientData.instance.UserData.GetTeamList(-1);
			currentIndex = MiscUtilities.WrapInt(
				currentIndex - 1, list.Count);
			
			if(currentIndex != GetCurrentIndex())
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(
					list[GetCurrentIndex()]);
			}	
			SetUnitID(list[currentIndex], status);
		}
		else if(status == CharPool.Skill)
		{
			currentIndex = MiscUtilities.WrapInt(
				currentIndex - 1, parent._tempUnitID.Count);
			
			if(currentIndex != GetCurrentIndex())
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(
					parent._tempUnitID[GetCurrentIndex()]);
			}
			SetUnitID(parent._tempUnitID[currentIndex], status);
		}
		else
		{
			currentIndex = MiscUtilities.WrapInt(
				currentIndex - 1, ClientData.instance.UserData.units.Count);
			
			if(currentIndex != GetCurrentIndex())
			{
				AssetManager.GetInstance().ReleaseLoadedUnitAssetBundle(
					ClientData.instance.UserData.units[GetCurrentIndex()].id);
			}
			SetUnitID(ClientData.instance.UserData.units[currentIndex].id, status);
		}
	}
	
	private delegate void nonParamFunc();
	
	
	/// <summary>
	/// Promotion is offered only when promotion data exists for the unit and its limit is at least
	/// 6.
	/// </summary>
	bool CanPromotion()
	{
		//init can promotion from promotion joson.
		var promotionObj = ClientData.GetPromotionObject(ID);
		if(promotionObj == null) return false;
		var unitObj = ClientData.instance.UserData.GetUnitObjByID(ID);
		if(unitObj.limit < 6) return false;		
		return true;
	}
	
	/// <summary>
	/// Loads one unit into the whole screen. ID and status are set first because the helpers called
	/// below read them. If the unit object cannot be found, it returns early and the rest of the
	/// screen keeps the previous unit's values.
	/// </summary>
	public void SetUnitID(int UnitID, CharPool openFrom)
    {
		ID = UnitID;
        UnitDataObject unitDataObj = ClientData.GetUnitData(ID);
        status = openFrom;
        
        UnitObject unitObj;
		if(status == CharPool.Char_Library)
		{
			// Library units are not owned, so a level-1 stand-alone object is built from static
			// data instead of reading user data.
			unitObj = GetUnitObjectFromLirary(ID);
		}
		else
		{
			unitObj = ClientData.instance.UserData.units.Find(uo => uo.id == ID);
		}

		if(unitObj == null)
		{
			Debug.LogWarning("UnitObj " + ID + " not found!!");
			return;
		}
		
		//init team ui button.
		saleKPPrice = unitObj.GetKP().ToString();
		teamEditButton.gameObject.SetActive(status != CharPool.Char_Library);
		// Dismiss is hidden in the library and for the player's own main unit.
		dismissButton.gameObject.SetActive(status != CharPool.Char_Library && (!UnitDataObject.IsMyMainUnit(ID)));
		// Gacha event and voice popups exist only for library units.
		gachaEventButton.gameObject.SetActive(status == CharPool.Char_Library);
		cvDialogButton.gameObject.SetActive(status == CharPool.Char_Library);

		if(status == CharPool.Char_Library)
		{
			promoteButton.gameObject.SetActive(false);
		}
		else
		{
			promoteButton.gameObject.SetActive(CanPromotion());
		}
		
		//init gachaEvent pickList 
		if(gachaEventButton.gameObject.activeSelf)
		{
			var pickList = gachaEventButton.GetComponentInChildren<UIPopupList>();
			var unitLibraryObj = ClientData.instance.UserData.GetUnitLibraryObjByID(ID);
			if(pickList != null && unitLibraryObj != null)
			{
				// Popup entries are added in the dictionary's enumeration order and stop at the
				// first entry above the unit's maxLimit. For example, with maxLimit 2 the title
				// (-1) and levels 0, 1 and 2 are listed.
				var gachaEventLevel = unitLibraryObj.maxLimit;
				pickList.items.Clear();
				foreach(var item in gachaEventKey)
				{
					if(item.Value > gachaEventLevel) break;
					pickList.items.Add(item.Key);
				}
			}
		}
		
		TeamMode.instance.ShowStatusBase(ID);

		Vector3 pos;
		// The main unit's title and model come from the player's avatar data instead of unit
		// captions.
		if(UnitDataObject.IsMyMainUnit(ID))
		{
			var name = ClientData.instance.AvatarData.name ;
			var mainString = LanguageLoader.GetInstance().GetCaption("title_my_unit");
			TitleName.text = name + mainString  + " " + name;
			pos = SetStatusBaseMyUnitModel();
		}
		else
		{
			TitleName.text = (Caption.Get("title_" + ID) + " " + Caption.Get("unit_" + ID));
			pos = SetStatusBaseTeamModel(ID);
		}
		
        // Attaches the DemoIdle clip as Idle and plays it on the freshly spawned model.
        AnimationClip MyAnimClip = Resources.Load("Unit/Animation/DemoIdle") as AnimationClip;
        Animation MyAnimation = UnitModel.GetComponent<Animation>();
        MyAnimation.AddClip(MyAnimClip, "Idle");
		MyAnimation.Play("Idle");
		MyAnimation.playAutomatically = false;
        // The model is spawned at the origin, then placed under ModelViewer at the position of the
        // model it replaced.
        UnitModel.transform.parent = ModelViewer.transform;
        UnitModel.transform.position = pos;
		
        // Adds a rotation component by name; the speed message is sent only while the model is
        // active in the hierarchy.
        Component c = UnitModel.gameObject.AddComponent("SM_rotateThis");
        if (c != null && UnitModel.gameObject.activeInHierarchy)
        {
            c.SendMessage("setRotationSpeed", new Vector3(0, 12.7f, 0));
        }

		Lv.text = unitObj.GetLv().ToString();
		Limit.limit = unitObj.limit;
		// Level cap grows by 5 per limit. For example, levelCap 50 with limit 2 shows 60.
		MaxLv.text = (unitDataObj.levelCap + unitObj.limit * 5).ToString();
		Star.star = unitDataObj.rare;
		Star.Modify();
		var nowExp = unitObj.GetExp();
		var totalExp = unitObj.GetExpGapToNextLv(unitObj.lv);
		// Fill fraction of the bar; for example, 30 exp toward a gap of 120 gives 0.25.
		Exp.value = (float)nowExp / (float)totalExp;
		Mov.text  = unitDataObj.move.ToString();
		
		Class.text = LanguageLoader.GetInstance().GetCaption("class_" + unitDataObj._class);
		ClassElement.spriteName = GetElementSpriteName(unitDataObj.element);
		ClassDetail.Setup(TipsHintBox.DisplayType.Class, unitDataObj._class, false);
		
		
		RefreshSkills(unitDataObj, unitObj);
		
		if(unitDataObj.passiveSkill > 0)
		{
			PSkillID = unitDataObj.passiveSkill;
			PSkill.text = LanguageLoader.GetInstance().GetCaption("P_Skill_" + unitDataObj.passiveSkill);	
			PSkillDetail.Setup(TipsHintBox.DisplayType.PSkill, unitDataObj.passiveSkill, false);
		}
		else
		{
			PSkillID = 0;
			PSkill.text = LanguageLoader.GetInstance().GetCaption("None");	
			PSkillDetail.Setup(TipsHintBox.DisplayType.None, -1, false);
		}	
			
		
		// Each stat is computed from the unit's max value, its talent curve and the current level.
		HP.text  =	UnitNumericalData.getNewHp(	(int)unitDataObj.maxHP,		(UnitNumericalData.TalentType)unitDataObj.curveHP,  unitObj.lv).ToString();
		Atk.text = 	UnitNumericalData.getNewAtk(	(int)unitDataObj.maxAtk,	(UnitNumericalData.TalentType)unitDataObj.curveAtk, unitObj.lv).ToString();
		Dod.text = 	UnitNumericalData.getNewDod(	(int)unitDataObj.maxDod,	(UnitNumericalData.TalentType)unitDataObj.curveDod, unitObj.lv).ToString();
		Mag.text = 	UnitNumericalData.getNewMp(	(int)unitDataObj.maxMag,	(UnitNumericalData.TalentType)unitDataObj.curveMag, unitObj.lv).ToString();
		Cri.text = 	UnitNumericalData.getNewCrt(	(int)unitDataObj.maxCri,	(UnitNumericalData.TalentType)unitDataObj.curveCri, unitObj.lv).ToString();
		Def.text = 	UnitNumericalData.getNewDef(	(int)unitDataObj.maxDef,	(UnitNumericalData.TalentType)unitDataObj.curveDef, unitObj.lv).ToString();
		Hit.text = 	UnitNumericalData.getNewHit(	(int)unitDataObj.maxHit,	(UnitNumericalData.TalentType)unitDataObj.curveHit, unitObj.lv).ToString();

		if(UnitDataObject.IsMyMainUnit(ID))
		{
			StoryGroup.Title.text = ClientData.instance.AvatarData.name;
		}
		else
		{
			StoryGroup.Title.text = LanguageLoader.GetInstance().GetCaption("unit_" + ID);
		}
		StoryGroup.Detail.text = Story.Instance.getUnitStory(ID);
		// Scroll position is reset so a new story starts at the top.
		StoryGroup.myScrollView.ResetPosition();
		StoryGroup.ReAdjustBoxCollider();
		
		teamPanel.unitID = ID;
	}
	
	/// <summary>
	/// Destroys the current model and spawns the unit's prefab. It returns the old model's world
	/// position, or a fixed default when no model exists yet, so the caller can place the new model
	/// where the old one was.
	/// </summary>
	Vector3 SetStatusBaseTeamModel(int targetID)
	{
		Vector3 returnVector;
        UnitDataObject unitDataObj = ClientData.GetUnitData(targetID);
        Object dataAvatarObject;
        string AvatarName;
        // Units without a model name use the 3003 prefab, which is also used when loading the
        // named prefab returns null.
        if (string.IsNullOrEmpty(unitDataObj.model))
        { 
            AvatarName = "Unit/3003.prefab";
        }
        else
        {
            AvatarName = "Unit/" + unitDataObj.model + ".prefab";
        }
        dataAvatarObject = AssetManager.GetInstance().LoadAsset(AvatarName);
		if(dataAvatarObject == null)
		{
			Debug.Log("null avatar "+unitDataObj.model);
            AvatarName = "Unit/3003.prefab";
			dataAvatarObject = AssetManager.GetInstance().LoadAsset(AvatarName);
		}
		
		if(UnitModel != null)
		{
			returnVector = UnitModel.transform.position;
			Destroy(UnitModel);
		}
		else
		{
			returnVector = new Vector3(17.9f,0.128f,-0.02f);
		}
		
		UnitModel = Instantiate(dataAvatarObject, Vector3.zero, Quaternion.identity) as GameObject;
		UnitModel.AddComponent<MyUnitNoAnim>();
		
		// Avatar configuration on the prefab, when present, is refreshed and given full global
		// lighting.
		var avatarCon = UnitModel.GetComponent<AvatarConfig>();
		if(avatarCon != null)
		{
			avatarCon.Refresh();			
			avatarCon.SetGlobalLighting(1.0f);
		}
		
		return returnVector;
	}
	
	/// <summary>
	/// Same spawn and position rules as SetStatusBaseTeamModel, but it then applies the player's
	/// hair, face and colour choices through CharactorGen.MyUnitRefresh.
	/// </summary>
	Vector3 SetStatusBaseMyUnitModel() {
		Vector3 returnVector;
   	
		CharactorGen myCharactor = new CharactorGen();
        myCharactor.HairID       = ClientData.instance.AvatarData.hairID;
        myCharactor.FaceID       = ClientData.instance.AvatarData.faceID;
		myCharactor.HairColorID	= ClientData.instance.AvatarData.hairColorID;
        myCharactor.EyesColorID  = ClientData.instance.AvatarData.eyesColorID;
        myCharactor.SkinColorID  = ClientData.instance.AvatarData.skinColorID;
		
		Object dataAvatarObject;
        UnitDataObject unitDataObj = ClientData.GetUnitData(ID);
        string AvatarName;
		
        if (unitDataObj == null || string.IsNullOrEmpty(unitDataObj.model))
        { 
            AvatarName = "Unit/3003.prefab";
        }
        else
        {
            AvatarName = "Unit/" + unitDataObj.model + ".prefab";
        }	
		dataAvatarObject = AssetManager.GetInstance().LoadAsset(AvatarName);
		
		if (UnitModel != null)
		{
			returnVector = UnitModel.transform.position;
			Destroy(UnitModel);
		}
		else
		{
			returnVector = new Vector3(17.9f,0.128f,-0.02f);
		}	
		
		UnitModel = Instantiate(dataAvatarObject, Vector3.zero, Quaternion.identity) as GameObject;
				
		UnitModel.AddComponent<MyUnitNoAnim>();
		
		CharactorGen.MyUnitRefresh(UnitModel, myCharactor);
		
		return returnVector;
	}
	
	/// <summary>
	/// Maps an element ID to its orb sprite; any value not listed gives orb_0, the same sprite used
	/// for an empty skill slot.
	/// </summary>
	public static string GetElementSpriteName(int origin)
	{
		if(origin == (int)MasterOrb.Element.Fire)
		{
			return "orb_5";
		}
		else if(origin == (int)MasterOrb.Element.Water)
		{
			return "orb_6";
		}
		else if(origin == (int)MasterOrb.Element.Wood)
		{
			return "orb_1";
		}
		else if(origin == (int)MasterOrb.Element.Light)
		{
			return "orb_2";
		}
		else if(origin == (int)MasterOrb.Element.Shade)
		{
			return "orb_3";
		}
		else if(origin == (int)MasterOrb.Element.Earth)
		{
			return "orb_4";
		}
		return "orb_0";
	}
	
	/// <summary>
	/// Returns a fresh level-1 unit object when unitID is in the library list, otherwise null.
	/// </summary>
	public static UnitObject GetUnitObjectFromLirary(int unitID)
	{
		for(int i = 0; i < ClientData.instance.UserData.unitsLibrary.Count; i++)
		{
			if(ClientData.instance.UserData.unitsLibrary[i].id == unitID)
			{
				return CreateLvOneUnitObject(unitID);
			}
		}
		return null;
	}
	
	/// <summary>
	/// Builds a level-1 unit with limit 0 and exp 0 from static data. Fixed skills fill the slots
	/// in order and the rest are -1; for example, fixedSkill [12] gives skill1 12 with skill2 and
	/// skill3 at -1.
	/// </summary>
	public static UnitObject CreateLvOneUnitObject(int unitID)
    {
		UnitObject obj = new UnitObject();
		var unitData = ClientData.GetUnitData(unitID);
		obj.id		= unitData.id;
		obj.lv		= 1;
		obj.name	= unitData.name;
		if(unitData.fixedSkill.Count > 0)
		{
			obj.skill1 = unitData.fixedSkill[0];
		}
		else
		{
			obj.skill1 = -1;
		}
		
		if(unitData.fixedSkill.Count > 1)
		{
			obj.skill2 = unitData.fixedSkill[1];
		}
		else
		{
			obj.skill2 = -1;
		}
		
		if(unitData.fixedSkill.Count > 2)
		{
			obj.skill3 = unitData.fixedSkill[2];
		}
		else
		{
			obj.skill3 = -1;
		}
		
		obj.userID	= "";
		obj.limit	= 0;
		obj.exp		= 0;

		return obj;
	}
	
	/// <summary>
	/// Sends the three slot IDs and the unit ID to the CommitSkill call. The inner enumerator is
	/// stepped by hand and its values are yielded, so its waits run inside this coroutine.
	/// </summary>
	IEnumerator CommitSkill(UnitObject unit)
	{
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("skill1", unit.skill1);
		param.Add("skill2", unit.skill2);
		param.Add("skill3", unit.skill3);
		param.Add("UnitID", unit.id);
		
		ServerResponseObject SRO = new ServerResponseObject();
		
		IEnumerator e = ServerUtil.RESTCall("CommitSkill", param, SRO);
		while(e.MoveNext()) yield return e.Current;
		
		if(SRO.IsFailed)
		{
		}
		
	}
	
	public void Dismiss()
	{
	}
	
	void CancelDismiss(GameObject go)
	{
	}
	
	void AcceptDismiss(GameObject go)
	{	
			StartCoroutine(AcceptingDismiss());
	}
	IEnumerator AcceptingDismiss()
	{
		yield return new WaitForSeconds(0.3f);
	}
	
	void DoubleAcceptDismiss(GameObject go)
	{
	}
	
	
	IEnumerator Dismissing()
	{
		yield break;
	}
	
	/// <summary>
	/// Plays the gacha event chosen in the popup; the title entry maps to -1 and is ignored.
	/// </summary>
	public void watchUnitGachaEvent()
	{
		var index = GetGachaEvent(UIPopupList.current.value);
		if(index < 0 || index > 7) return;
		StartCoroutine(GachaEvent(index));
	}
	
	/// <summary>
	/// Plays the chosen voice at most once every two seconds. lastTime starts at 0, so a first
	/// click at time 5 plays, and a second click at time 6 is dropped.
	/// </summary>
	public void playUnitCV()
	{
		var time = Time.time;
		if(time - lastTime > 2)
		{
			lastTime = time;
		}
		else
		{
			return;
		}
		var speakEvent = GetSepcifyEvent(UIPopupList.current.value);
		if(speakEvent == SceneController.SpeakEvent.none) return;
		var index = 0;
		if(speakEvent == SceneController.SpeakEvent.beforeAttack)
		{
			// beforeAttack picks one of three lines, index 0 to 2, because the integer Range
			// excludes its upper bound.
			index = UnityEngine.Random.Range(0, 3);
		}
		CVManager.GetInstance().PlayVoice(ID, speakEvent, index);
		
	}
	
	/// <summary>
	/// Builds the maps on demand when Awake has not run yet; an unknown caption yields -1.
	/// </summary>
	private int GetGachaEvent(string key)
	{
		if(gachaEventKey == null)
		{
			InitialPopupList();
		}
		var value = -1;
		gachaEventKey.TryGetValue(key, out value);
		return value;
	}
	
	/// <summary>
	/// Same on-demand build; an unknown caption yields none, which playUnitCV ignores.
	/// </summary>
	private SceneController.SpeakEvent GetSepcifyEvent(string key)
	{
		if(cvDialogKey == null)
		{
			InitialPopupList();
		}
		var value = SceneController.SpeakEvent.none;
		cvDialogKey.TryGetValue(key, out value);
		return value;
	}
	
	/// <summary>
	/// Finds the event file for this unit and limit-break count and stops when there is none.
	/// Otherwise it spawns the event player under the UI camera and waits frame by frame until that
	/// object is destroyed, then one more frame, before showing the status base again.
	/// </summary>
	IEnumerator GachaEvent(int limitBreakCount)
	{
		string filePath = LobbyMode.CheckGachaEventFile(ID, limitBreakCount);
		if(string.IsNullOrEmpty(filePath)) yield break;
		
		var go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
        go.transform.parent = TeamMode.instance.uiCamera.transform;
		MiscUtilities.ResetLocalTransformation(go.transform);
        EventMode em = go.GetComponent<EventMode>();
		em.gameObject.SetActive(true);
        em.Load(filePath);
        // Unity reports a destroyed object as equal to null, which ends this wait.
        while (em != null)
        {
            yield return null;
        }
		yield return null;
		TeamMode.instance.ShowStatusBase(ID);
	}
	
	public void ClickPromotion()
	{
		CoroutineHub.GetInstance().StopCoroutine("Promoting");
		CoroutineHub.GetInstance().StartCoroutine(Promoting());
	}
	
	/// <summary>
	/// Asks the server to promote the unit, then refreshes user data whatever the reply was. A
	/// failed call or any result other than "ok" ends the coroutine.
	/// </summary>
	public IEnumerator Promoting()
	{	
		Dictionary<string, object> param = new Dictionary<string, object>();
		ServerResponseObject response = new ServerResponseObject();
		param.Add("unitId", ID);
		
		IEnumerator e = ServerUtil.RESTCall("PromoteUnit", param, response);
		while(e.MoveNext()) yield return e.Current;	
		
		// Runs before the response check, so local data is reloaded even when the promotion
		// failed.
		e = LobbyMode.instance.UpdateUserData();
		while(e.MoveNext()) yield return e.Current;			
		
		
		if(response.IsFailed)
		{
			string errorCode = Caption.Get("error_WithCode", response.Result);
			yield break;
		}
		if(!response.Result.Equals("ok"))
		{
			string errorCode = Caption.Get(response.Result);
			yield break;
		}
		
		//current promotion success;
		nonParamFunc clearFunc = () =>
		{	
		};
		
		clearFunc();
	}
}
