/*
 * Shows a detail popup for one owned unit and lets the player edit its skill slots, cycle to
 * neighbouring units, read its story or dismiss it. SetUnitID fills every label from the static
 * unit data and the player's UnitObject, and marks in yellow any stat that differs from its
 * level-curve value. It then finds the neighbours in TeamPanel's card list so Next/Last can cycle.
 * Skill slot clicks go through ChangeSkill, which may change the local UnitObject, redraws through
 * SetUnitID and sends all three slots to the server in CommitSkill. OnEnable and Closing animate
 * scale and panel alpha with HOTween, and Closing deactivates the object once its 0.45 s tween has
 * finished.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;

public class UnitDetailInfo : MonoBehaviour
{
		/// <summary>
		/// Passive skill id of the unit on screen. A value of 0 means the unit has none, and
		/// PSkillInfo then shows nothing.
		/// </summary>
		private int PSkillID = 0;
		public UISprite Face;
		public UILabel Name, Title, Class, Element, Lv;
		public UILabel Atk, Def, Mag, Dod, Hit, Cri, HP, Exp;
		/// <summary>
		/// Unit currently on screen, set by SetUnitID; the slot clicks, the story view and
		/// dismissal all act on it.
		/// </summary>
		private int ID;

		public UILabel Skill1;
		public UILabel Skill2;
		public UILabel Skill3;
		public UILabel PSkill;
		
		public UILabel SkillCount1;
		public UILabel SkillCount2;
		public UILabel SkillCount3;
		
		public UILabel Limit;
		public UILabel Mov;
		public UILabel MoveType;
		
		public MyUnitSprite MyUnitSprite;
		
		public GameObject StoryGroup;
		public GameObject InfoGroup;
		
		public GameObject dismissButton;
		
		public UIPanel unitInfoRootPanel;
		public UIPanel myUnitSpritePanel;
		public UIPanel buttonPanel;
		public UIPanel storyScrollPanel;
		
		public UIButton ddButton; // 取消布陣按鈕
		/// <summary>
		/// When true, clicking a slot writes TeamPanel.instance.targetSkill into it instead of
		/// clearing the slot or opening the selector.
		/// </summary>
		public bool isOpenByItemPanelSkill = false;
		
		/// <summary>
		/// Both stay -1 until getLastNextDetail finds ID in the card list, and while they are -1
		/// Next/Last do nothing.
		/// </summary>
		private int nextUnitID = -1;
		private int lastUnitID = -1;
		
		public void OnSkillClick1()
		{
			ChangeSkill(ID, 1, null);
		}
	
		public void OnSkillClick2()
		{
			ChangeSkill(ID, 2, null);
		}
	
		public void OnSkillClick3()
		{
			ChangeSkill(ID, 3, null);
		}
		
		/// <summary>
		/// The selector is reset, given filter 0 and set up for this unit and slot before any
		/// branch runs, so it is prepared even on paths that never show it.
		/// </summary>
		public void ChangeSkill(int unitID, int skillSlot, MessageBox.Callback cb)
		{
			LobbyMode.instance.SkillSelector.ClearFilterID();
			UnitDataObject ud = ClientData.GetUnitData(unitID);
			UnitObject unit = ClientData.instance.GetUnit(unitID);
			LobbyMode.instance.SkillSelector.AddFilterID(0);
			LobbyMode.instance.SkillSelector.Setup(unitID, skillSlot);

			// Slots count from 1 and fixed skills fill them in order, so slot n is locked when
			// fixedSkill holds at least n entries; two fixed skills lock slots 1 and 2 but not 3.
			if(ud.fixedSkill.Count >= skillSlot) {
				LobbyMode.instance.MessageBox.Show(LanguageLoader.GetInstance().GetCaption("ChangeSkillCaption"),
						LanguageLoader.GetInstance().GetCaption("IsFixedSkill"), null);
				return;
			}
			
			// The target skill is written only if neither of the other two slots already holds it;
			// otherwise an error box appears and nothing is sent.
			if(isOpenByItemPanelSkill)
			{
				// 安全檢查
				if(skillSlot == 1 && TeamPanel.instance.targetSkill.id != unit.skill2 && TeamPanel.instance.targetSkill.id != unit.skill3){
					unit.skill1 = TeamPanel.instance.targetSkill.id;
				}else if(skillSlot == 2 && TeamPanel.instance.targetSkill.id != unit.skill1
							&& TeamPanel.instance.targetSkill.id != unit.skill3){
					unit.skill2 = TeamPanel.instance.targetSkill.id;
				}else if(skillSlot == 3 && TeamPanel.instance.targetSkill.id != unit.skill1
							&& TeamPanel.instance.targetSkill.id != unit.skill2){
					unit.skill3 = TeamPanel.instance.targetSkill.id;
				}else{
					LobbyMode.instance.MessageBox.Show(Caption.Get("ChangeSkillCaption"),Caption.Get("HasExsistedSkill"));
					return;
				}
				
				// Redraws from the already changed local UnitObject before the server call has
				// answered.
				TeamPanel.instance.UnitDetailInfo.SetUnitID(unitID);
				LobbyMode.instance.StartCoroutine(CommitSkill(unit));
			}
			else
			{
				// Clicking a slot that holds a skill just empties it (-1) and commits; only an
				// empty slot opens the selector.
				bool clearSkill = true;
				if(skillSlot == 1 && unit.skill1 >= 0) {
					unit.skill1 = -1;
				} else if(skillSlot == 2 && unit.skill2 >= 0) {
					unit.skill2 = -1;
				} else if(skillSlot == 3 && unit.skill3 >= 0) {
					unit.skill3 = -1;
				} else {
					clearSkill = false;
				}
		
				if(!clearSkill) {
					// Each non-negative skill id of the unit's class is added to the selector
					// filter, next to the 0 added earlier.
					List<int> classSkills = ClientData.instance.StaticClassData[ud._class].skill;
		
					foreach(int n in classSkills) {
						if(n >= 0) LobbyMode.instance.SkillSelector.AddFilterID(n);
					}
					
					LobbyMode.instance.SkillSelector.Show(null);
				}
				else
				{
					TeamPanel.instance.UnitDetailInfo.SetUnitID(unitID);
					LobbyMode.instance.StartCoroutine(CommitSkill(unit));
				}
			}
		}
		
		/// <summary>
		/// Sends all three slots together with the unit id, so the server always gets the full set
		/// and not just the changed slot. On failure the coroutine only stops.
		/// </summary>
		IEnumerator CommitSkill(UnitObject unit)
		{
			Dictionary<string, object> param = new Dictionary<string, object>();
			
			param.Add("skill1", unit.skill1);
			param.Add("skill2", unit.skill2);
			param.Add("skill3", unit.skill3);
			param.Add("UnitID", unit.id);
			
			ServerResponseObject SRO = new ServerResponseObject();
			
			yield return LobbyMode.instance.StartCoroutine(ServerUtil.RESTCall("CommitSkill", param, SRO));
			
			if(SRO.IsFailed) {
				yield break;
			}
		}
		
		/// <summary>
		/// Uses PSkillID, which SetUnitID sets, as the key for the passive skill's name and
		/// description captions.
		/// </summary>
		public void PSkillInfo()
		{
			if(PSkillID > 0)
				LobbyMode.instance.MessageBox.Show(LanguageLoader.GetInstance().GetCaption("P_Skill_"+PSkillID), 
				LanguageLoader.GetInstance().GetCaption("P_Skill_Info_"+PSkillID), null);
		}
		
		/// <summary>
		/// Closes the story view first, so stepping with Next/Last always lands on the stats page.
		/// </summary>
		public void SetUnitID (int UnitID)
		{
			
			TurnOffCharacterStory();
		
			ID = UnitID;
			UnitDataObject unitData = ClientData.GetUnitData(UnitID);
			
			// Ids below 2000 are drawn as the player's own avatar (name and face from AvatarData)
			// and cannot be dismissed. Other ids use captions keyed by the id.
			if(UnitID < 2000)
			{
				AvatarObject avatar;
				Name.text = ClientData.instance.AvatarData.name;
				Title.text = Name.text + LanguageLoader.GetInstance().GetCaption("title_my_unit");
				Class.text = LanguageLoader.GetInstance().GetCaption("class_" + unitData._class);
				avatar = ClientData.instance.AvatarData;
				MyUnitSprite.Setup(avatar.gender, avatar.faceID, avatar.hairID, avatar.eyesColorID, avatar.hairColorID, avatar.skinColorID);
				dismissButton.SetActive(false);
			}
			else {
				Name.text = LanguageLoader.GetInstance().GetCaption("unit_"+UnitID);
				Title.text = LanguageLoader.GetInstance().GetCaption("title_"+UnitID);
				Class.text = LanguageLoader.GetInstance().GetCaption("class_" + unitData._class);
				MyUnitSprite.Setup(UnitID, false);
				dismissButton.SetActive(true);
			}

			// The unit must be in UserData.units; List.Find returns null otherwise, and the reads
			// below would then throw.
			UnitObject unit = ClientData.instance.UserData.units.Find(UO => UO.id == UnitID);
			
			// Each limit point raises the cap by 5: a levelCap of 30 with limit 2 shows "Lv: x/
			// 40".
			int maxlv = unitData.levelCap + unit.limit * 5;
			Lv.text = "Lv: " + unit.lv+"/ "+ maxlv.ToString();
			// Shows progress within the current level. If GetLevelExp(lv) is 100,
			// GetLevelExp(lv+1) is 250 and exp is 160, the label reads "60/150".
			Exp.text = (unit.exp-unit.GetLevelExp(unit.lv)).ToString() +"/"+ (unit.GetLevelExp(unit.lv+1)-unit.GetLevelExp(unit.lv)).ToString();;
			
			Limit.text = unit.limit.ToString();
			Mov.text = unit.GetMove().ToString();
			// [FFFF00]…[-] is an NGUI colour code. A stat turns yellow whenever it differs, up or
			// down, from the base value. For movement that base is unitData.move; for the other
			// stats it is the curve value for the unit's level.
			if(unit.GetMove() != unitData.move)
				Mov.text = "[FFFF00]"+Mov.text+"[-]";
			
			HP.text = unit.GetHp ().ToString();
			if(unit.GetHp () != UnitNumericalData.getNewHp(unitData.maxHP, (UnitNumericalData.TalentType)unitData.curveHP , unit.lv))
				HP.text = "[FFFF00]"+HP.text+"[-]";
			
			Atk.text = unit.GetAttack().ToString();
			if(unit.GetAttack() != UnitNumericalData.getNewAtk(unitData.maxAtk, (UnitNumericalData.TalentType)unitData.curveAtk , unit.lv))
				Atk.text = "[FFFF00]"+Atk.text+"[-]";
			
			Def.text = unit.GetDefence().ToString();
			if(unit.GetDefence() != UnitNumericalData.getNewDef(unitData.maxDef, (UnitNumericalData.TalentType)unitData.curveDef , unit.lv))
				Def.text = "[FFFF00]"+Def.text+"[-]";
			
			Mag.text = unit.GetMagicPower().ToString();
			if(unit.GetMagicPower() != UnitNumericalData.getNewMp(unitData.maxMag, (UnitNumericalData.TalentType)unitData.curveMag , unit.lv))
				Mag.text = "[FFFF00]"+Mag.text+"[-]";
			
			Dod.text = unit.GetDodge().ToString();
			if(unit.GetDodge() != UnitNumericalData.getNewDod(unitData.maxDod, (UnitNumericalData.TalentType)unitData.curveDod , unit.lv))
				Dod.text = "[FFFF00]"+Dod.text+"[-]";
			
			Hit.text = unit.GetHitRate().ToString();
			if(unit.GetHitRate() != UnitNumericalData.getNewHit(unitData.maxHit, (UnitNumericalData.TalentType)unitData.curveHit , unit.lv))
				Hit.text = "[FFFF00]"+Hit.text+"[-]";
			
			Cri.text = unit.GetCritHit().ToString();
			if(unit.GetCritHit() != UnitNumericalData.getNewCrt(unitData.maxCri, (UnitNumericalData.TalentType)unitData.curveCri , unit.lv))
				Cri.text = "[FFFF00]"+Cri.text+"[-]";
			
			// Only positive ids count as a passive skill; the id is kept in PSkillID for
			// PSkillInfo.
			if(unitData.passiveSkill > 0) {
				PSkillID = unitData.passiveSkill;
				PSkill.text = LanguageLoader.GetInstance().GetCaption("P_Skill_"+unitData.passiveSkill);
			} else {
				PSkillID = 0;
				PSkill.text = LanguageLoader.GetInstance().GetCaption("None");
			}

			// A fixed skill is shown in pale yellow with no count. Otherwise the equipped skill
			// and its GetSkillNum count are shown, or a prompt if the slot is empty. The
			// grey-or-white check below then overrides those colours, and for an empty slot it
			// runs with id -1.
			if(unitData.fixedSkill.Count > 0) {
				Skill1.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unitData.fixedSkill[0]);
				Skill1.color = new Color(1f,0.99f,0.52f);
				SkillCount1.text = string.Empty;
			} else {
				if(unit.skill1 >= 0) {
					Skill1.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unit.skill1);
					SkillCount1.text = ClientData.instance.GetSkillNum(unit.skill1).ToString();
				}
				else
				{
					Skill1.text = Caption.Get("ChangeNewSkill");
					SkillCount1.text = string.Empty;
					Skill1.color = new Color(1f,1f,1f);
					SkillCount1.color = new Color(1f,1f,1f);
				}
				
				if(ClientData.instance.GetSkillNum(unit.skill1) > 0) {
					Skill1.color = new Color(1f,1f,1f);
					SkillCount1.color = new Color(1f,1f,1f);
				} else {
					Skill1.color = new Color(0.3f,0.3f,0.3f);
					SkillCount1.color = new Color(0.3f,0.3f,0.3f);
				}
			}
			
			// Same logic as slot 1, using fixedSkill[1] and skill2.
			if(unitData.fixedSkill.Count > 1) {
				Skill2.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unitData.fixedSkill[1]);
				Skill2.color = new Color(1f,0.99f,0.52f);
				SkillCount2.text = string.Empty;
			} else {
				if(unit.skill2 >= 0) {
					Skill2.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unit.skill2);
					SkillCount2.text = ClientData.instance.GetSkillNum(unit.skill2).ToString();
				}
				else
				{
					Skill2.text = Caption.Get("ChangeNewSkill");
					SkillCount2.text = string.Empty;
					Skill2.color = new Color(1f,1f,1f);
					SkillCount2.color = new Color(1f,1f,1f);
				}
				
				if(ClientData.instance.GetSkillNum(unit.skill2) > 0) {
					Skill2.color = new Color(1f,1f,1f);
					SkillCount2.color = new Color(1f,1f,1f);
				} else {
					Skill2.color = new Color(0.3f,0.3f,0.3f);
					SkillCount2.color = new Color(0.3f,0.3f,0.3f);
				}
			}
			
			// Same logic as slot 1, using fixedSkill[2] and skill3.
			if(unitData.fixedSkill.Count > 2) {
				Skill3.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unitData.fixedSkill[2]);
				Skill3.color = new Color(1f,0.99f,0.52f);
				SkillCount3.text = string.Empty;
			} else {
				if(unit.skill3 >= 0) {
					Skill3.text = LanguageLoader.GetInstance().GetCaption("Skill_" + unit.skill3);
					SkillCount3.text = ClientData.instance.GetSkillNum(unit.skill3).ToString();
				}
				else
				{
					Skill3.text = Caption.Get("ChangeNewSkill");
					SkillCount3.text = string.Empty;
					Skill3.color = new Color(1f,1f,1f);
					SkillCount3.color = new Color(1f,1f,1f);
				}
				
				if(ClientData.instance.GetSkillNum(unit.skill3) > 0) {
					Skill3.color = new Color(1f,1f,1f);
					SkillCount3.color = new Color(1f,1f,1f);
				} else {
					Skill3.color = new Color(0.3f,0.3f,0.3f);
					SkillCount3.color = new Color(0.3f,0.3f,0.3f);
				}
			}
				// The movement type caption comes from the class's type, and the element caption
				// from the unit data.
				ClassObject cd = ClientData.instance.StaticClassData[unitData._class];
			
				MoveType.text = LanguageLoader.GetInstance().GetCaption("MovingType_"+cd.type.ToString());
				Element.text = LanguageLoader.GetInstance().GetCaption("Element_"+unitData.element);
			
			// For team 3 the panels are raised to depths 24–26, so they draw above more of NGUI's
			// other panels, and ddButton is hidden. For other teams the depths are 19–25 and the
			// button is shown.
			if(TeamPanel.instance.getCurrentTeam() == 3) {
				unitInfoRootPanel.depth = 24;
				myUnitSpritePanel.depth = 25;
				buttonPanel.depth = 26;
				storyScrollPanel.depth = 25;
				ddButton.gameObject.SetActive(false);
			}else {
				unitInfoRootPanel.depth = 19;
				myUnitSpritePanel.depth = 20;
				buttonPanel.depth = 25;
				storyScrollPanel.depth = 20;
				ddButton.gameObject.SetActive(true);
			}
			// Runs last because it needs the new ID.
			getLastNextDetail();
		}

		/// <summary>
		/// Grows from half scale to full and fades the first UIPanel found on this object or its
		/// children from 0 to 1, over 0.35 s each.
		/// </summary>
		private void OnEnable()
		{
			transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
			TweenParms parms = new TweenParms();
			parms.Prop("localScale", new Vector3(1f, 1f, 1f));
			parms.Ease(EaseType.EaseOutExpo);
			HOTween.To(transform, 0.35f, parms);
			
			UIPanel p = GetComponentInChildren<UIPanel>();
			p.alpha = 0f;
			parms = new TweenParms();
			parms.Prop("alpha", 1f);
			parms.Ease(EaseType.Linear);
			HOTween.To(p, 0.35f, parms);
		}
	
		public void Open()
		{
			//如果有icon Layer，先將其隱藏
			if(FlyingIconObject.ParentLayer != null)
				FlyingIconObject.ParentLayer.SetActive(false);
		
			// Stopping by name cancels a Closing started by Close's string call, so a quick reopen
			// is not deactivated by the pending close.
			StopCoroutine("Closing");
			gameObject.SetActive(true);
			if(LobbyMode.instance != null)
				LobbyMode.instance.MainCamera.FreezeScene(true);
		}
		
		/// <summary>
		/// Starts the close animation and shows TeamPanel again straight away, while the popup is
		/// still shrinking.
		/// </summary>
		public void Close()
		{
			StartCoroutine("Closing");
			SystemSFX.GetInstance().Play("SFX/System/cancel");
			if(TeamPanel.instance != null)
				TeamPanel.instance.gameObject.SetActive(true);
		}
		
		/// <summary>
		/// First of two confirmations. Its accept leads through AcceptDismiss to a second box, and
		/// only the second accept reaches the server; cancelling either box does nothing.
		/// </summary>
		public void Dismiss()
		{
			LobbyMode.instance.MessageBox.Show(
			LanguageLoader.GetInstance().GetCaption("TeamDismissTitle"), 
			LanguageLoader.GetInstance().GetCaption("TeamDismissCaption") + "\n" + 
					Caption.Get("TeamDismissReward", "1", "缘分币"), 
					new MessageBox.Callback(AcceptDismiss),
					new MessageBox.Callback(CancelDismiss));
		}
		
		private void CancelDismiss(GameObject go)
		{
		}
		
		private void AcceptDismiss(GameObject go)
		{
			StartCoroutine(AcceptingDismiss());
		}
		
		/// <summary>
		/// Waits 0.3 s before showing the second confirmation box.
		/// </summary>
		IEnumerator AcceptingDismiss()
		{
			yield return new WaitForSeconds(0.3f);
			LobbyMode.instance.MessageBox.Show(
			LanguageLoader.GetInstance().GetCaption("TeamDismissTitle"), 
			LanguageLoader.GetInstance().GetCaption("TeamDismissDoubleCaption") + "\n" +
					Caption.Get("TeamDismissReward", "1", "缘分币"), 
					new MessageBox.Callback(DoubleAcceptDismiss),
					new MessageBox.Callback(CancelDismiss));
		}
		
		private void DoubleAcceptDismiss(GameObject go)
		{
			// Runs on LobbyMode, so the coroutine does not depend on this object, which Closing
			// deactivates.
			LobbyMode.instance.StartCoroutine(Dismissing());
		}
		
		/// <summary>
		/// Swaps between the info group and the story group. When the story opens, the text is
		/// loaded for ID and the scroll view is reset to the top.
		/// </summary>
		public void TriggerCharacterStory()
		{
			SystemSFX.GetInstance().Play("SFX/System/ok");
			
			bool originalInfoState = InfoGroup.activeSelf;
			InfoGroup.SetActive(!originalInfoState);
			StoryGroup.SetActive(originalInfoState);
			if(originalInfoState) { // 開啟story
				// 設定字體
				UILabel storyWord = StoryGroup.GetComponentInChildren<UILabel>();
				UIScrollView scrollView = GetComponentInChildren<UIScrollView>();
				UIGrid grid = StoryGroup.GetComponentInChildren<UIGrid>();
				storyWord.text = string.Empty;
				string tmpStory = Story.Instance.getUnitStory(ID);
				storyWord.text = tmpStory;
				scrollView.ResetPosition();
			}
		}
		
		public void TurnOffCharacterStory()
		{
			InfoGroup.SetActive(true);
			StoryGroup.SetActive(false);
		}
		
		/// <summary>
		/// Shows the loading panel and calls Dismiss. The response is not inspected; user data is
		/// reloaded and teammates refreshed next. TeamPanel is hidden during the close animation,
		/// then the camera is unfrozen and TeamPanel and the loading panel are restored.
		/// </summary>
		IEnumerator Dismissing()
		{
			LobbyMode.instance.LoadingPanel.Show();
			
			Dictionary<string, object> param = new Dictionary<string, object>();
			ServerResponseObject response = new ServerResponseObject();
			param.Add("unitId", ID);
							
			yield return LobbyMode.instance.StartCoroutine(ServerUtil.RESTCall("Dismiss", param, response));
			
			yield return LobbyMode.instance.StartCoroutine(LobbyMode.instance.UpdateUserData());
			BaseLobbyMode.instance.RefreshTeammates();
			
			if(TeamPanel.instance != null)
				TeamPanel.instance.gameObject.SetActive(false);
			
			yield return StartCoroutine(Closing());
			
			if(LobbyMode.instance != null)
				LobbyMode.instance.MainCamera.FreezeScene(false);
				
			if(TeamPanel.instance != null)
				TeamPanel.instance.gameObject.SetActive(true);
				
				LobbyMode.instance.LoadingPanel.Close();
		}
	
		/// <summary>
		/// Shrinks to half scale and fades out over 0.45 s, waits for that, deactivates, then puts
		/// scale and alpha back to 1.
		/// </summary>
		private IEnumerator Closing()
		{
			TweenParms parms = new TweenParms();
			parms.Prop("localScale", new Vector3(0.5f, 0.5f, 0.5f));
			parms.Ease(EaseType.EaseOutExpo);
			HOTween.To(transform, 0.45f, parms);
			
			UIPanel p = GetComponentInChildren<UIPanel>();
			parms = new TweenParms();
			parms.Prop("alpha", 0f);
			parms.Ease(EaseType.EaseOutExpo);
			HOTween.To(p, 0.45f, parms);
		
			yield return new WaitForSeconds(0.45f);
		
			gameObject.SetActive(false);
			transform.localScale = new Vector3(1f, 1f, 1f);
			
			p.alpha = 1f;
		}
		
		/// <summary>
		/// Wraps at both ends. With the list [a, b, c], ID a gives next b and last c, and ID c
		/// gives next a. A one-entry list makes the unit its own neighbour, and if ID is absent
		/// both fields keep their old values.
		/// </summary>
		public void getLastNextDetail()
		{
			int next = 0;
			int last = 0;
			int count;
			
			List<int> unitCradIDList = TeamPanel.instance.gotUnitCradIDList();
			count = unitCradIDList.Count;
			for(int i = 0 ; i < count ; i ++)
			{
				if(unitCradIDList[i] == ID)
				{
					if(i+1 >= count)
					{
						next = 0;
					}
					else
					{
						next = i+1;
					}
					if(i-1 < 0)
					{
						last = count -1;
					}
					else
					{
						last = i-1;
					}
					nextUnitID = unitCradIDList[next];
					lastUnitID = unitCradIDList[last];
					break;
				}
			}
		}
		
		/// <summary>
		/// Shows the neighbour found by getLastNextDetail, which SetUnitID then recomputes for the
		/// new unit.
		/// </summary>
		public void NextDetailInfo()
		{
			if(nextUnitID > -1)
				SetUnitID(nextUnitID);
		}
		
		public void LastDetailInfo()
		{
			if(lastUnitID > -1)
				SetUnitID(lastUnitID);
		}
		// Use this for initialization
		void Start ()
		{
		
		}
	
		// Update is called once per frame
		void Update ()
		{
		
		}
}
