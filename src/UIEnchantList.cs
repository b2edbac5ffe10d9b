/*
 * Shows one weapon enchant slot: unlocked slots show the attribute bonus in color and forward
 * their index to the weapon detail page on click, while locked slots show the level needed.
 */
using UnityEngine;

public class UIEnchantList : MonoBehaviour {
	
	public GameObject enableObj;
	
	public UILabel attrLabel;
	
	private int		nNeedLv;
	private int		nIndex;
	private int 	nAttribute;
	private int		nNum;
	private	bool	bEnable;
	
	/// <summary>
	/// Color tag closed by the trailing "[-]" in the label text.
	/// </summary>
	private string	attrEnchantColor = "[A1A1FF]";
	
	public void SetValue( int index, int attr,int num,int lv ,bool enable)
	{
		nNeedLv 		= lv;
		nIndex			= index;
		nAttribute		= attr;
		nNum			= num;
		bEnable			= enable;
		
		if( bEnable )
		{
			enableObj.SetActive(true);
			attrLabel.text 	= attrEnchantColor + Caption.Get("UnitProp_" + nAttribute.ToString()) + "+" + nNum.ToString() + "[-]";
			attrLabel.applyGradient = false;
		}
		else
		{
			attrLabel.text 	= string.Format(Caption.Get("weapon_reform_needLv_Msg"),nNeedLv);
			attrLabel.applyGradient = true;
			
			enableObj.SetActive(false);
		}
	}
	
	public void OnClick () {
		
		// Locked slots ignore clicks.
		if( bEnable )
		{
			SystemSFX.GetInstance().Play("SFX/tip");
			UIFramePage page		= UIFrameManager.GetPageFromURL ("/weapondetailpage/");
			WeaponDetailPage p  	= page.GetComponent<WeaponDetailPage>();
			p.ClickEnchantButton(nIndex);
		}
	}
}
