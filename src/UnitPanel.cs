/*
 * Keeps a small status panel pinned below one battle unit and refreshes it every frame. Start
 * styles it once from Owner: a bar color for non-player factions, an element orb and a name from
 * cached avatar data. LateUpdate then moves it to Owner's screen position, sets the HP bar and
 * calls SetupInfo and SetupComboInfo. SetupInfo previews what the focused unit's selected skill
 * would do to Owner, and SetupComboInfo shows a marker when Owner could join a combo. Both read
 * the input handler and scene controller held in static fields, so all panels share the instances
 * fetched by the first Start.
 */
using UnityEngine;

public class UnitPanel : MonoBehaviour {	
	public UILabel Name;
	public Unit Owner;
	public Camera Camera;
	public UILabel LabelInfo;
	public UISprite Bar;
	public UISprite Orb;
	public UISprite comboSprite;
	public UIProgressBar ProgessBar;
	/// <summary>
	/// Focused unit and skill id the info label was last built for. SetupInfo skips rebuilding
	/// while both match, and clears focusedUnit when the label is hidden so the next showing
	/// rebuilds it.
	/// </summary>
	public Unit focusedUnit;
	public int focusedSkillID = -1;
	/// <summary>
	/// possibleComboInfo and lastTarget keep the confirm-state flag and targeted cell from the
	/// previous SetupComboInfo call, so the combo check reruns only when one of them changes.
	/// </summary>
	private bool possibleComboInfo;
	
	private Grid lastTarget;
	private static StageInputHandler		sih		= null;
	private static SceneController			sc		= null;
	private static BattleLogic.BattleInfo	dummyInfo = new BattleLogic.BattleInfo();

	public void SetName(string s){
		Name.text = s;
	}
	
	void Start()
	{
		// Bugfix: Correct Self's Scaling
		transform.localScale = new Vector3( 1f, 1f, 1f );
		
		if(sih == null) {
			sih = StageInputHandler.GetInstance();
		}
		if(sc == null) {
			sc = SceneController.GetInstance();
		}
		if (Owner != null) {
			if(Owner.GetFaction() != Unit.Faction.Player)
				Bar.color = new Color(0.7f,0.13f,0.13f);
			
			//orb element
			if(Owner.unitElement == Unit.Element.None)
				Orb.spriteName = "orb_0";
			if(Owner.unitElement == Unit.Element.Wind)
				Orb.spriteName = "orb_1";
			if(Owner.unitElement == Unit.Element.Water)
				Orb.spriteName = "orb_2";
			if(Owner.unitElement == Unit.Element.Fire)
				Orb.spriteName = "orb_3";
			if(Owner.unitElement == Unit.Element.Light)
				Orb.spriteName = "orb_4";
			if(Owner.unitElement == Unit.Element.Earth)
				Orb.spriteName = "orb_5";
			if(Owner.unitElement == Unit.Element.Darkness)
				Orb.spriteName = "orb_6";

			//Set UnitName here
			AvatarObject userData = null;
			// Name is cleared first so that when no avatar data is found the label stays empty and
			// is hidden below. In co-op the name comes from the raid cache by owner UID unless the
			// unit is AI-owned or AI-controlled; outside co-op only borrowed units take the ally
			// avatar.
			Name.text = string.Empty;
			//ref from avatarUnitCache is not applicable for raid
			if(sc.IsCoOp && !Owner.ownerUID.Equals("AI") && !Owner.aiTakeOver)
				userData = ClientData.instance.raidAvatarCache.Find(a => a.UID == Owner.ownerUID);
			else if (!sc.IsCoOp && Owner.isBorrowed)
				userData = ClientData.instance.allyAvatarCache;
				
			if(userData != null)
				Name.text = userData.name;
			if(string.IsNullOrEmpty(Name.text))
				Name.gameObject.SetActive(false);
			
			LabelInfo.gameObject.SetActive(false);
			comboSprite.gameObject.SetActive(false);
		} else {
			return;
		}
		
	}

	void LateUpdate()
	{
		// A missing Owner destroys the panel, while an inactive Owner only deactivates it.
		if(Owner == null) {
			Destroy(this.gameObject);
			return;
		}
		else if(!Owner.gameObject.activeSelf)
		{
			this.gameObject.SetActive(false);
			return;
		}

		if(Camera == null || UICamera.currentCamera == null) {
			return;
		}
		
		// World position goes to screen pixels through the scene camera, depth is dropped, then
		// the point is mapped into the UI camera's world space; subtracting 0.095 places the panel
		// just below the unit.
		Vector3 newPos = Camera.WorldToScreenPoint(Owner.transform.position);
		newPos.z = 0;	// reset z
		newPos = UICamera.currentCamera.ScreenToWorldPoint(newPos);
		transform.position = new Vector3(newPos.x, newPos.y - 0.095f, 0f);
		// The float casts avoid integer division, e.g. 350 HP of 500 gives 0.7 on the bar.
		float d = (float)Owner.HP / (float)Owner.MaxHP;
		ProgessBar.value = d;

		SetupInfo();
		SetupComboInfo();

	}

	void SetupInfo()
	{
		bool isSelectSkillTargetState = false;
		bool isConfirmTargetState = false;
		isSelectSkillTargetState = (sih.GetCurrentState() == StageInputHandler.StageInputStates.SelectSkillTargetState);
		isConfirmTargetState = (sih.GetCurrentState() == StageInputHandler.StageInputStates.ConfirmTargetState);
		// dwt set means the info label is hidden: no current skill, input not in skill-target
		// selection or target confirmation, or no focused unit.
		bool dwt =
				sc.gameState.CurrentSkill == null 	|| 
				!(isSelectSkillTargetState || isConfirmTargetState) || 
				sih.FocusedUnit == null;
		
		Skill skill = null;
		int skillID = -1;
		bool isSwitchSkill = true; 
		if (!dwt)
		{
			skillID = sc.gameState.CurrentSkill.skill.id;
			isSwitchSkill = sc.gameState.CurrentSkill.skill.IsSwitchSkill();
			skill = sc.gameState.CurrentSkill.skill;
			// sc.gameState.CurrentSkill.skill contains nested skill only partially, 
			// so use nested skill from certain target grid using API GetAffectSkill
			// which contains fully qualified setting needed for MP consumption calcuation
			Grid gridFromSourceGridPos = MapContainer.GetInstance().GetGrid( Owner.gridPos );
			// When Owner stands on an effect cell, the skill comes from GetAffectSkill for the
			// focused unit and targeted cell and is never treated as a switch skill.
			if(gridFromSourceGridPos != null && gridFromSourceGridPos.FXGridState == Grid.FXState.EffectCell)
			{
				skill = sc.gameState.CurrentSkill.GetAffectSkill( sih.FocusedUnit, sih.TargetedCell.pos );
				skillID = skill.id;
				
				// always have nested skill be used
				isSwitchSkill = false;
			}
			
			dwt |= skill.IsSong;
			// Damage skills show only on units not friendly to the focused unit, heal skills only
			// on friendly ones, and any other usage hides the label.
			if( Skill.UsageDamage(skill.usage) )
			{
				dwt = sih.FocusedUnit.IsFriendly( Owner );
			}
			else if( Skill.UsageHeal(skill.usage) )
			{
				dwt = !(sih.FocusedUnit.IsFriendly( Owner ));
			}
			else 
			{
				dwt = true;
			}
			
			// The cell under Owner must also be highlighted: in target confirmation only effect
			// cells qualify, otherwise skill or effect cells do.
			if( dwt == false && gridFromSourceGridPos != null)
			{
				dwt = ( isConfirmTargetState
				        ? gridFromSourceGridPos.FXGridState != Grid.FXState.EffectCell 
				        : ( gridFromSourceGridPos.FXGridState != Grid.FXState.SkillCell && gridFromSourceGridPos.FXGridState != Grid.FXState.EffectCell ) );
			}
		}
		
		if (dwt){
			focusedUnit = null;
			LabelInfo.gameObject.SetActive(false);
		}
		else{
			if (focusedUnit == sih.FocusedUnit && focusedSkillID == skillID ) return; else{
				focusedUnit = sih.FocusedUnit;
				focusedSkillID = skillID;}
			
			if(sc.gameState.CurrentState == GameState.State.SelectActionTarget)
			{
				LabelInfo.gameObject.SetActive( true );
				LabelInfo.text	= string.Empty;
				if( isSwitchSkill )
				{
					// Switch skills show a caption keyed by their first affect type, e.g. type 3
					// reads "SwitchSkillTypeDesc_3", falling back to the Unknown caption when that
					// lookup is empty.
					LabelInfo.text = Caption.Get( "SwitchSkillTypeDesc_"+((int)skill.affectType[0]).ToString() );
					if( string.IsNullOrEmpty(LabelInfo.text) )
						LabelInfo.text	= Caption.Get( "SwitchSkillTypeDesc_Unknown" );
				}
				else
				{
					string extraInfo = string.Empty;
					Skill oriSkill = skill;
					// GetTriggerSkillByBuff may replace skill through its ref parameter; the
					// replaced skill drives the bonus and evasion probes, while oriSkill is kept
					// for ProbeResultValue.
					Skill.GetTriggerSkillByBuff( ref skill, sih.FocusedUnit, Owner );
					
					float 	eb = BattleLogic.ProbeElementBonus( sih.FocusedUnit, Owner, skill, dummyInfo, false );
					// A multiplier above 1.02 or below 0.98 adds a line in a yellow or red NGUI
					// color tag; values inside that band add nothing. Later lines get a leading
					// newline only when text already exists.
					if (eb > 1.02f)
					{
						extraInfo = "[FFFF33]" + Caption.Get("unit_panel_element_1") + "[-]";
					}
					else if (eb < 0.98f)
					{
						extraInfo = "[FF3333]" + Caption.Get("unit_panel_element_2") + "[-]";
					}
					
					eb = BattleLogic.ProbeTerrainBonus( sih.FocusedUnit, sih.FocusedUnit.gridPos, Owner, Owner.gridPos, skill, dummyInfo, false );
					if (eb > 1.02f)
					{
						if (extraInfo != string.Empty) extraInfo += "\n";
						extraInfo += "[FFFF33]" + Caption.Get("unit_panel_terrain_1") + "[-]";
					}
					else if (eb < 0.98f)
					{
						if (extraInfo != string.Empty) extraInfo += "\n";
						extraInfo += "[FF3333]" + Caption.Get("unit_panel_terrain_2") + "[-]";
					}
					eb = BattleLogic.ProbeClassesBonus( sih.FocusedUnit, Owner, skill, dummyInfo, false );
					if (eb > 1.02f)
					{
						if (extraInfo != string.Empty) extraInfo += "\n";
						extraInfo += "[FFFF33]" + Caption.Get("unit_panel_class_1") + "[-]";
					}
					else if (eb < 0.98f)
					{
						if (extraInfo != string.Empty) extraInfo += "\n";
						extraInfo += "[FF3333]" + Caption.Get("unit_panel_class_2") + "[-]";
					}
					
					if (extraInfo != string.Empty) extraInfo += "\n";
					
					// The evasion probe becomes a percentage, e.g. a probe of 250 gives (1000 -
					// 250) / 10 = 75, then clamped to 0..100.
					int ev = (1000 - BattleLogic.ProbeEvasion( sih.FocusedUnit, Owner, skill )) / 10;
					ev = Mathf.Clamp(ev, 0, 100);

					// get No.of strike result
					BattleLogic.BattleInfo outInfo;
					int outNum = BattleLogic.ProbeResultValue( sih.FocusedUnit, sih.FocusedUnit.gridPos
					                                          , Owner, Owner.gridPos
					                                          , sc.gameState.CurrentSkill.Lv, oriSkill, false, out outInfo );
					
					string outValue = outNum.ToString();
					// Values above 10000 are shortened by integer division, e.g. 12345 becomes
					// "12K"; 10000 itself stays in full.
					if ( outNum > 10000 )
					{
						outValue = (outNum / 1000).ToString() + "K";
					}
					// show the rest of skill effect
					if(outInfo.Result == BattleLogic.BattleInfo.BattleResult.Heal)
					{
						extraInfo += string.Format("回复 {0}", outValue);
						
					}
					else if(outInfo.Result == BattleLogic.BattleInfo.BattleResult.Damage ||
					        outInfo.Result == BattleLogic.BattleInfo.BattleResult.LifeSteal ||
					        outInfo.Result == BattleLogic.BattleInfo.BattleResult.SuddenDeath )
					{
						extraInfo += string.Format("伤害 {0}\n回避 {1}%", outValue, ev);
					}
					
					LabelInfo.text = extraInfo;
				}
			}
			else{
				LabelInfo.gameObject.SetActive(false);
			}
		}
	}
	
	void SetupComboInfo()
	{
		StageInputHandler.StageInputStates currState = sih.GetCurrentState();
		bool isConfirmTargetState = (currState == StageInputHandler.StageInputStates.ConfirmTargetState);
		// The sprite keeps its last state until the confirm-state flag or the targeted cell
		// changes.
		if (possibleComboInfo == isConfirmTargetState && lastTarget == sih.TargetedCell) return; else
		{
			lastTarget = sih.TargetedCell;
			possibleComboInfo = isConfirmTargetState;
		}
		
		comboSprite.gameObject.SetActive(false);

		if( lastTarget != null && lastTarget.FXGridState != Grid.FXState.EffectCell )
		{
			return;
		}
		
		// Shown only in target confirmation with a current skill that can trigger combos, when
		// Owner is comboable, friendly to the focused unit and not that unit itself, the focused
		// unit has a ComboTrigger, and ComboTriggered returns nonzero for the targeted cell.
		if(!possibleComboInfo) return;
		if(sc.gameState.CurrentSkill == null) return;
		if(!sc.gameState.CurrentSkill.skill.CanTriggerCombo) return;
		if(sih.FocusedUnit == Owner || sih.FocusedUnit == null) return;
		if(!Owner.IsComboable) return;
		if(!sih.FocusedUnit.IsFriendly(Owner)) return;
		if(sih.FocusedUnit.ComboTrigger == null || sih.TargetedCell == null) return;
		if(ActionCutscene.ComboTriggered(Owner, ref sih.TargetedCell.pos) == 0) return;

		comboSprite.gameObject.SetActive(true);
		
	}
}
