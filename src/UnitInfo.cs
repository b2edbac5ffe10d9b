/*
 * Shows one owned unit in a list: Start fills in its name, class, face, level, level-curve HP and
 * experience bar, and Refresh sets the deploy or undeploy caption from the team list. A click
 * opens the detail popup, except on team 4, where it asks to use itemID on this unit.
 */
using UnityEngine;

public class UnitInfo : MonoBehaviour
{
	public int UnitID;
	public int itemID;
	public UILabel Name;
	public UILabel Class;
	public UILabel Change;
	
	public MyUnitSprite Face;
	public UILabel HP;
	public UILabel Lv;
	
	public TeamPanel TeamPanel;
	
	public UIButton ChangeButton;
	
	public UISlider expBar;
	
	// Use this for initialization
	void Start () 
	{
		UnitDataObject unit = ClientData.GetUnitData(UnitID);
		Class.text =  LanguageLoader.GetInstance().GetCaption("class_" + unit._class.ToString());
		
		if(UnitDataObject.IsMyMainUnit(UnitID))
		{
			AvatarObject avatar;
			Name.text = ClientData.instance.AvatarData.name;
			avatar = ClientData.instance.AvatarData;
			Face.Setup(avatar.gender, avatar.faceID, avatar.hairID, avatar.eyesColorID, avatar.hairColorID, avatar.skinColorID);
		}
		else
		{
			Name.text = LanguageLoader.GetInstance().GetCaption("unit_"+UnitID.ToString());
			Face.Setup(UnitID, false);
		}
		
		UnitObject uo = ClientData.instance.UserData.units.Find(UO => UO.id == UnitID);
		Lv.text = "Lv: " + uo.lv;
		// HP is the base curve value at the current level, not GetHp, so no bonus shows here.
		HP.text = UnitNumericalData.getNewHp(unit.maxHP, (UnitNumericalData.TalentType)unit.curveHP , uo.lv).ToString();
		expBar.value = uo.GetExpAsRatio();
		Refresh();
		// The change button is hidden while the item panel is open.
		if(LobbyMode.instance.itemPanel.gameObject.activeSelf)	ChangeButton.gameObject.SetActive(false);
	}
	
	public void Refresh()
	{
		// With no team list the caption keeps its current text.
		if(ClientData.instance.UserData.GetTeamList () == null) return;
		if(ClientData.instance.UserData.GetTeamList ().Contains(UnitID))
			Change.text = Caption.Get("CancelDeployment");
		else
			Change.text = Caption.Get("DeployUnit");
	}

	// Update is called once per frame
	void Update () {
		
	}
	
	void OnClick()
	{
		if (TeamPanel.getCurrentTeam() != 4) { TeamPanel.UnitDetailInfo.SetUnitID(UnitID); TeamPanel.UnitDetailInfo.Open(); return; }
		// On team 4 a click uses itemID as an experience book. The player's avatar name is used
		// when this is the main unit.
		string msg = string.Format(Caption.Get("ConfirmItemUseToUnitMsg"), UnitDataObject.IsMyMainUnit(UnitID) ? ClientData.instance.AvatarData.name : Caption.GetUnitName(UnitID), Caption.GetItemCaption(ShopItemType.Item, itemID, CaptionType.Name));
		SystemSFX.GetInstance().Play("SFX/System/ok");
		LobbyMode.instance.MessageBox.Show(Caption.Get("ConfirmItemUseTitle"), msg, (gameobject)=>{
					ItemInfo info = LobbyMode.instance.itemPanel.GetComponentInChildren<ItemInfo>();
					if(info == null) { Debug.LogError(" didn't find item info"); return; }
					info.UseEXPBook(UnitID, itemID);
					return;
				}, null);
	}
	
	/// <summary>
	/// Sets needRefresh before toggling deployment, then updates this entry's caption.
	/// </summary>
	public void ChanegeTeam()
	{
		TeamPanel.needRefresh = true;
		TeamPanel.ChangeTeam(UnitID);
		Refresh();
	}
}
