/*
 * Panel handlers that pick which unit the preview scene shows and toggle its horse, weapon and
 * character-generation UI. Units are chosen by typed id or by stepping through
 * PreviewMode.instance.unitList from the index of the scene's current UnitID, and every change
 * goes to PreviewMode.instance.SceneRoot.
 */
using UnityEngine;
using System;

public class ChangeUnitPanel : MonoBehaviour {
	public UIInput InputID;
	public UIButton EquipHorseButton;
	public UISprite EquipHorse_UITick;
	public UIButton EquipWeaponButton;
	public UISprite EquipWeapon_UITick;
	public UIButton CharUIButton;
	public UISprite CharUI_Tick;
	
	public GameObject CharGenUI;
	public bool openCharGen = true;
	
	void Awake(){
		EquipHorseButton.disabledColor = Color.black;
		InputID.defaultText = "2000";
	}
	
	public void ChangeUnit(){
		
		if (string.IsNullOrEmpty(InputID.value))
			return;
		
		// Convert.ToInt32 throws a FormatException on non-numeric text; empty text was already
		// rejected above.
		int u = Convert.ToInt32(InputID.value);
		
 		PreviewMode.instance.SceneRoot.ChangeModel(u);
	}
	
	public void ControlCharUI(){
		if(openCharGen){
			openCharGen = false;
			OpenCharUI(false);
		}
		else {
			openCharGen = true;
			OpenCharUI(true);
		}
		CharUI_Tick.gameObject.SetActive(openCharGen);
	}
	public void OpenCharUI(bool showCharGen){
		// The UI shows only when both the argument and the toggle flag are true.
		CharGenUI.SetActive(showCharGen && openCharGen );
	}
	
	public void ControlHorse(){
		PreviewMode.instance.SceneRoot.SetHorseState();
	}
	
	public void ControlWeapon(){
		// The tick's visibility is read as the current weapon state, so the opposite state is
		// requested.
		if(EquipWeapon_UITick.gameObject.activeInHierarchy){
			PreviewMode.instance.SceneRoot.SetWeaponState(false);
		}
		else {
			PreviewMode.instance.SceneRoot.SetWeaponState(true);
		}		
	}
	
	public int GetCurrentIndex(){
		for (int i = 0; i < PreviewMode.instance.unitList.Count ; i++){			
			if(PreviewMode.instance.unitList[i] == PreviewMode.instance.SceneRoot.UnitID ){
				return i;
			}
		}
		// -1 means the current UnitID is not in unitList.
		return -1;
	}
	
	public void ChangeU_Next(){
	
		int uIndex = MiscUtilities.WrapInt(GetCurrentIndex()+1,PreviewMode.instance.unitList.Count, 0);
		
		InputID.value = PreviewMode.instance.unitList[uIndex].ToString();
		PreviewMode.instance.SceneRoot.ChangeModel(PreviewMode.instance.unitList[uIndex]);
				
	}
	
	public void ChangeU_Last(){
		
		int uIndex = MiscUtilities.WrapInt(GetCurrentIndex()-1,PreviewMode.instance.unitList.Count, 0);
		
		InputID.value = PreviewMode.instance.unitList[uIndex].ToString();
		PreviewMode.instance.SceneRoot.ChangeModel(PreviewMode.instance.unitList[uIndex]);
		
	}
}
