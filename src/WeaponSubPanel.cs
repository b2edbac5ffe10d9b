/*
 * Fills a weapon detail panel for one unit with owner name, level, experience bar, an optional
 * skill card and up to six attribute rows. Setup resolves the weapon object first, then takes a
 * full and a basic attribute table, and colors each value by whether it differs from the basic
 * one.
 */
using UnityEngine;
using System.Collections.Generic;

public class WeaponSubPanel : MonoBehaviour {
	public UIGrid			TheGrid;		/** 屬性的顯示物件 */
	public UILabel			OwnerLabel;		/* 擁有著 */
	public UILabel			WeaponLvLabel;			/** 現在等級 */
	public UILabel			WeaponLvExpLabel;		//顯示等級經驗値
	public UISlider			WeaponExpSilder;		//進度條
	/** 顯示數值 */
	public UILabel[]		propList;

	/** 顯示名稱 */
	public UILabel[]		propTypeList;
	public StuffsCard		skillObj;
	private Color			OrigColor		= new Color(1f,1f,1f); //正常自己的顏色
	private Color			ChangeColor		= new Color(1f,1f,0x7c/255f); //改變時的顏色
	/**
	 * 設置當前顯示物件的數據
	 */
	public void Setup( string weaponID, int unitID, string UID="" ){
		WeaponObject _wp		= ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment( UID, unitID, null );
		WeaponDesignData designData	= null;
		Dictionary<int,int> dicWeaponAttr		= null;
		Dictionary<int,int> dicBasicWeaponAttr	= null;
		
		// Fallback order: another user's cached leader equipment, then the unit's equipped weapon,
		// then the weapon by id.
		if( _wp == null ) _wp = ClientData.instance.weaponSystem.GetEquipment( weaponID, unitID );
		if( _wp == null ) _wp = ClientData.instance.weaponSystem.GetWeapon( weaponID ); //如果這個單位沒有裝備的話就取得當前的使用中的
		if( _wp != null ) designData	= ClientData.instance.weaponDesignTable.GetWeaponDesignData(_wp.id);
		if( skillObj != null && _wp != null ){
			skillObj.gameObject.SetActive( _wp.skill >= 0 );
			if( _wp.skill >= 0 )
				skillObj.Setup( _wp.skill, StuffCardType.ShortData, false );
		}
		
		// An empty UID reads the local tables by weapon and unit id; otherwise attributes come
		// from the resolved weapon object. Without both tables nothing below is updated.
		if( string.IsNullOrEmpty(UID) )
		{
			// get local cache
			dicWeaponAttr			= ClientData.instance.weaponSystem.GetWeaponAttr(weaponID, unitID ); //取得當前的裝備物件 加上了社群 攻擊力也加上去了
			dicBasicWeaponAttr		= ClientData.instance.weaponSystem.GetWeaponBasicAttr(weaponID, unitID ); //取出當前的裝備物件 沒加上社群 原來的攻擊力
		}
		else{
			// get datapacket info
			dicWeaponAttr			= ClientData.instance.weaponSystem.GetWeaponAttr( _wp ); //取得當前的裝備物件 加上了社群 攻擊力也加上去了
			dicBasicWeaponAttr		= ClientData.instance.weaponSystem.GetWeaponBasicAttr( _wp ); //取出當前的裝備物件 沒加上社群 原來的攻擊力
		}

		if( dicWeaponAttr == null || dicBasicWeaponAttr == null )
			return;
		
		if( OwnerLabel != null && unitID > -1 ){
			// Unit ids below 2000 show the player's avatar name and higher ids use the "unit_"
			// caption for that id; a negative id hides the label.
			if( unitID < 2000 )
				OwnerLabel.text			= ClientData.instance.AvatarData.name;
			else
				OwnerLabel.text			= Caption.Get("unit_"+unitID);
			
			OwnerLabel.gameObject.SetActive( true );
		}
		else if( OwnerLabel != null ){ 
			OwnerLabel.gameObject.SetActive( false );
		}
		
		if( WeaponLvLabel	!= null ){
			if( _wp != null )
				WeaponLvLabel.text		= Caption.Get("weapon_LV")+_wp.lv;
			else
				WeaponLvLabel.text		= string.Empty;
		}

		int Total = 0;
		if( _wp != null ){
			Total = ClientData.instance.weaponLvUpDesignTable.GetNeedExp( _wp.lv, designData.growup_type ); //取得下一級所需經驗値
			if( WeaponLvExpLabel != null ){
				WeaponLvExpLabel.text		= "Lv."+_wp.lv+" "+_wp.exp+"/"+Total;
			}

			if( WeaponExpSilder != null ){ //如果沒有經驗値的話進度條就直接等於滿的
				// e.g. 30 exp toward 120 gives 0.25.
				if( Total != 0 )
					WeaponExpSilder.value		= ( (float)_wp.exp )/( (float)Total );
				else
					WeaponExpSilder.value		= 1f;
			}
		}
		
		//顯示物件
		int index	= 0;
		// Rows are filled in dictionary order; propList needs at least six labels, and both lists
		// need one per attribute.
		foreach( KeyValuePair<int,int> kv in dicWeaponAttr ){
			propList[index].gameObject.SetActive(true);
			propList[index].text		= kv.Value.ToString();
			propTypeList[index].text	= Caption.Get("UnitProp_"+kv.Key);

			int value	= -1;
			foreach( KeyValuePair<int,int> key in dicBasicWeaponAttr ){
				if( key.Key == kv.Key ){
					value	= key.Value;
					break;
				}
			}
			
			// A key missing from the basic table leaves value at -1, so that row gets the change
			// color.
			if( value == kv.Value ) 	propList[index].color	= OrigColor;
            else						propList[index].color	= ChangeColor;
			
			++index;
		}
		
		for( ; index < 6; ++index ){
			propList[index].gameObject.SetActive(false);
		}
		
	}
}
