/*
 * Tracks the selected team tab and paints each tab sprite as selected, enabled or disabled. A tab
 * is usable when its index is non-negative, within TabSprite, below the user's teamCap if a
 * ShareTeamListPage is attached, and below disableStartIdx when that is set. Every selection path
 * ends in SetTeamSprite. It greys all tabs when either list page reports CanUseTeam false.
 * Otherwise it moves the highlight and asks both list pages to refresh their cards for the new
 * index.
 */
using UnityEngine;

public class SecondTabSwitcher : MonoBehaviour {
	public ShareTeamListPage switchTeam;
	public ShareKnightTeamListPage switchKnightTeam;

	public int TabIdx = 0;
	public UISprite[] TabSprite;

	/// <summary>
	/// When true, the next SetTeamSprite goes ahead even for the current index and skips
	/// SetRefreshTeammate once, then clears itself.
	/// </summary>
	public bool refreshFirst = false;

	/// <summary>
	/// Records that SetAllTab greyed every tab, so the greying and restoring each happen once per
	/// change.
	/// </summary>
	private bool isSetDisable = false;

	private string disableSpriteName = "button_05_2";
	private string enableSpriteName = "button_05";
	private string selectSpriteName = "button_05_1";
	
	/// <summary>
	/// -1 means no cutoff. A value of 2 disables tabs 2 and above.
	/// </summary>
	private int disableStartIdx = -1;
	
	void Awake() {
		// This runs before the child lookups below, so its teamCap check applies only if
		// switchTeam was assigned in the inspector.
		SetupSprite();
		if(string.IsNullOrEmpty(disableSpriteName))
			disableSpriteName = "button_05_2";
		if(string.IsNullOrEmpty(enableSpriteName))
			enableSpriteName = "button_05";
		if(string.IsNullOrEmpty(selectSpriteName))
			selectSpriteName = "button_05_1";
		
		if (switchTeam == null) {
			switchTeam = GetComponentInChildren<ShareTeamListPage>();
		}

		if (switchKnightTeam == null) {
			switchKnightTeam = GetComponentInChildren<ShareKnightTeamListPage>();
		}
		
		TabSprite[TabIdx].spriteName = selectSpriteName;

	}

	void Start() {
	}
	
	void Update(){
	}
	
	/// <summary>
	/// Each selectTab method flags both list pages with isSwitchTeam, then selects its fixed index,
	/// A through G mapping to 0 through 6.
	/// </summary>
	public void selectTabA() {
		if (switchTeam != null) {
			switchTeam.isSwitchTeam = true;
		}
		if (switchKnightTeam != null) {
			switchKnightTeam.isSwitchTeam = true;
		}
		SetTeamSprite(0);
	}

	public void selectTabB() {
		if (switchTeam != null) {
			switchTeam.isSwitchTeam = true;
		}
		if (switchKnightTeam != null) {
			switchKnightTeam.isSwitchTeam = true;
		}
		SetTeamSprite(1);
	}

	public void selectTabC() {
		if (switchTeam != null) {
			switchTeam.isSwitchTeam = true;
		}
		if (switchKnightTeam != null) {
			switchKnightTeam.isSwitchTeam = true;
		}
		SetTeamSprite(2);
	}

	public void selectTabD() {
		if (switchTeam != null) {
			switchTeam.isSwitchTeam = true;
		}
		if (switchKnightTeam != null) {
			switchKnightTeam.isSwitchTeam = true;
		}
		SetTeamSprite(3);
	}

	public void selectTabE() {
		if (switchTeam != null) {
			switchTeam.isSwitchTeam = true;
		}
		if (switchKnightTeam != null) {
			switchKnightTeam.isSwitchTeam = true;
		}
		SetTeamSprite(4);
	}

	public void selectTabF() {
		if (switchTeam != null) {
			switchTeam.isSwitchTeam = true;
		}
		if (switchKnightTeam != null) {
			switchKnightTeam.isSwitchTeam = true;
		}
		SetTeamSprite(5);
	}

	public void selectTabG() {
		if (switchTeam != null) {
			switchTeam.isSwitchTeam = true;
		}
		if (switchKnightTeam != null) {
			switchKnightTeam.isSwitchTeam = true;
		}
		SetTeamSprite(6);
	}

	public void selectTab_Idx(GameObject btn){
		// Reads the one character after "Tab_", so "Tab_3" selects 3; only single-digit indices
		// are supported.
		string idx = btn.name.Substring("Tab_".Length, 1);
		int nextIdx = int.Parse(idx);
		SetTeamIdx(nextIdx);
	}

	public void SetTeamIdx(int idx){
		SetTeamSprite(idx);
	}

	public int GetTeamIdx() {
		// Falls back to 0 when the stored index is no longer usable, for example after teamCap
		// drops.
		if (isEnableIdx(TabIdx)) {
			return TabIdx;
		}

		return 0;
	}
	
	private void SetAllTab(bool isEnable) {
		isSetDisable = !isEnable;
		foreach(UISprite s in TabSprite){
			s.spriteName = (!isSetDisable)? enableSpriteName : disableSpriteName;
		}
	}

	public void SetTeamSprite(int idx) {
		if (!isEnableIdx(idx)) return;

		// When a team cannot be used, all tabs are greyed and TabIdx stays unchanged.
		if (switchTeam != null && switchTeam.CanUseTeam == false) {
			//classic
			if (!isSetDisable) {
				SetAllTab(false);
			}
			return;
		}

		if (switchKnightTeam != null && switchKnightTeam.CanUseTeam == false) {
			//knight team
			if (!isSetDisable) {
				SetAllTab(false);
			}
			return;
		}
		
		if (isSetDisable) {
			SetAllTab(true);
		}

		if (!refreshFirst && (idx == TabIdx)) {
			return;
		}

		if (refreshFirst) {
			refreshFirst = false;
		} else if (switchTeam != null) {
			switchTeam.SetRefreshTeammate();
		}
		
		ButtonSFX.ins.Switch();
		// The old tab is repainted as enabled only if its index is still usable.
		if(isEnableIdx(TabIdx)){
			TabSprite[TabIdx].spriteName = enableSpriteName;
		}
		TabIdx = idx;
		TabSprite[TabIdx].spriteName = selectSpriteName;	
		if (switchTeam != null) {
			switchTeam.RefreshCards(TabIdx);
		}
		if (switchKnightTeam != null) {
			switchKnightTeam.RefreshCards(TabIdx);
		}
	}

	public void SetupSprite() {
		if(TabSprite == null){
			return;
		}
		
		for(int i=0; i< TabSprite.Length; i++){
			if(TabSprite[i] == null){
				continue;
			}
			
			if(isEnableIdx(i)){
				if(i == TabIdx){
					TabSprite[i].spriteName = selectSpriteName;
				}else{
					TabSprite[i].spriteName = enableSpriteName;
				}
			}else{
				TabSprite[i].spriteName = disableSpriteName;
			}

			// Button state follows usability, so disabled tabs cannot be pressed.
			UIButton btn = TabSprite[i].GetComponentInParent<UIButton>();
			if (btn != null) {
				btn.enabled = isEnableIdx(i);
			}
		}
	}
	
	public void SetDisableStartIdx(int idx){
		disableStartIdx = idx;
		SetupSprite();
	}
	
	public bool isEnableIdx(int idx){
		if(idx < 0){
			return false;
		}
		
		if (switchTeam != null) {
			// With teamCap 3, only tabs 0 to 2 are usable.
			if(idx >= ClientData.instance.UserData.teamCap){
				return false;
			}
		}
		
		if (TabSprite == null || idx >= TabSprite.Length) {
			return false;
		}
		
		if(disableStartIdx > -1 && idx >= disableStartIdx){
			return false;
		}
		
		return true;
	}

	public int GetTabIdx(){
		return TabIdx;
	}
}
