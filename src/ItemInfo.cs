/*
 * Handles a click on one item card and, depending on the card's mode, opens the purchase dialog,
 * assigns a skill to a unit slot, uses an owned item, or applies an item to a skill. ItemPanel
 * fills each card's fields when it builds a list. isShopItem and IsSkillSelector are checked
 * before itemType, so they take priority. Item uses go through the UseItem coroutine, which calls
 * the server's UseItem endpoint, replaces the cached UserData with the returned JSON and then
 * refreshes the team and item panels. Skill slot changes are written to the local unit first and
 * then sent by CommitSkill.
 */
using UnityEngine;

using System.Collections;
using System.Collections.Generic;

using System;


public class ItemInfo : MonoBehaviour {
	
	public int itemId;
	public ShopItemType itemType;
	public GameCurrency itemCurrency;
	/// <summary>
	/// Set from the shop entry when a shop card is built, and passed to the purchase dialog only
	/// for shop cards.
	/// </summary>
	public int itemPrice = 99999;
	
	public UILabel itemName;
	public UILabel itemAmount;
	public UILabel info;
	public UILabel star;
	
	[HideInInspector]
	public bool isShopItem = false;
	/// <summary>
	/// When true on a non-shop card, a click puts itemId into the slot chosen in LobbyMode's
	/// SkillSelector.
	/// </summary>
	public bool IsSkillSelector = false ;
	/// <summary>
	/// Set on cards built by ItemPanel.openSkillInFloating, where a click applies the panel's
	/// selectItemId to this skill.
	/// </summary>
	public bool IsFragmentSkill = false ;
    [HideInInspector]
    public int MaxLimit = 6;
	
	[HideInInspector]
	public int MaxUnits = 30;

    


	void Start () {	
	    
	}
    void Update () {
    }
	
	void OnEnable() {
				MaxUnits = ClientData.instance.UserData.unitCap ;
	}





	/// <summary>
	/// Branches are checked in this order: shop purchase, skill selector, item use, skill fragment.
	/// A card that matches none of them does nothing.
	/// </summary>
	public void onItemClick() {
		
		if (isShopItem) {

			int currentItemNum = 0 ;			
			
			// currentItemNum stays 0 for any other type.
			if( itemType == ShopItemType.Item )
			{
				currentItemNum = ClientData.instance.GetItemNum(itemId);
			}else if(  itemType == ShopItemType.Skill ){
				
				currentItemNum = ClientData.instance.GetSkillNum(itemId);
				
			}else if( itemType == ShopItemType.Unit ){
				
				UnitObject unitTemp = ClientData.instance.UserData.units.Find( UO => UO.id == itemId ) ;
				// -1 marks a unit the user does not own yet. Otherwise the owned unit's limit is
				// compared against MaxLimit below.
				currentItemNum = (unitTemp == null ? -1:unitTemp.limit ) ;
				
			}
			
			bool isOver = false ; string errStr = string.Empty ;
			
			// Items and skills share BuyItemPanel.ItemNumLimit as an ownership cap. A unit is
			// blocked when the owned unit is at MaxLimit or above, or when it is unowned and the
			// roster is full. For example, with MaxUnits 30 and 30 units owned, an unowned unit
			// shows the unit cap message.
			if( itemType != ShopItemType.Unit && currentItemNum >= BuyItemPanel.ItemNumLimit ){
				
				errStr = Caption.Get("ReachedItemLimit") ;
				isOver = true ;
				
				
			}else if( itemType == ShopItemType.Unit ){
				
				if( currentItemNum!=-1 && currentItemNum>=MaxLimit){

					errStr = Caption.Get("error_LotteryMalfunctioned");
					isOver = true ;
					
				}else if( currentItemNum==-1 && ClientData.instance.UserData.units.Count>=MaxUnits ){
					
					errStr = Caption.Get("error_NotEnough_unitCap") ;
					isOver = true ;
					
				}
				
			}
			
			// The purchase dialog opens only when no limit was hit; it is set up before it is
			// activated.
			if( isOver )
			{
				SystemSFX.GetInstance().Play( "SFX/System/tip" );			
				LobbyMode.instance.MessageBox.Show( Caption.Get( "PurchaseItem"), errStr,  null , false ) ;
				
			}else{
			
				SystemSFX.GetInstance().Play( "SFX/System/ok" );
				
				BuyItemPanel.GetInstance().Setup( itemType, itemId, itemPrice, itemCurrency );
				BuyItemPanel.GetInstance().gameObject.SetActive( true );
			
			}
			
			
		} else if ( IsSkillSelector ) {
			
			// SkillSlot must be 1, 2 or 3. A slot outside that range, or a skill already held in
			// one of the other two slots, reaches the message box and returns without any change.
			int SSSlot = LobbyMode.instance.SkillSelector.SkillSlot ;

			UnitObject targetUnit = ClientData.instance.GetUnit( LobbyMode.instance.SkillSelector.UnitID );

            if (SSSlot == 1 && itemId != targetUnit.skill2 && itemId != targetUnit.skill3) {
				targetUnit.skill1 = itemId ;
				
			}else if( SSSlot == 2 && itemId != targetUnit.skill1 && itemId != targetUnit.skill3){
				targetUnit.skill2 = itemId ;
				
			}else if (SSSlot == 3 && itemId != targetUnit.skill1 && itemId != targetUnit.skill2){
				targetUnit.skill3 = itemId ;
				
			}else{
				
				LobbyMode.instance.MessageBox.Show( Caption.Get("ChangeSkillCaption"), Caption.Get("HasExsistedSkill"),  null , false ) ;
				
				return ;
						
			}
			
			// The detail view is refreshed and the selector closed before the server call, so the
			// local change shows at once.
			TeamPanel.instance.UnitDetailInfo.SetUnitID( LobbyMode.instance.SkillSelector.UnitID );
			LobbyMode.instance.SkillSelector.CloseProcess();

			// Started on LobbyMode, so the coroutine is tied to LobbyMode rather than to this
			// card's lifetime.
			LobbyMode.instance.StartCoroutine( CommitSkill( targetUnit ) );
			
		} else if( itemType == ShopItemType.Item ) {
			
			// A card with none left does nothing.
			if( ClientData.instance.GetItemNum( itemId ) <= 0 )
			{
				return ;
			}

            // Ids 14 to 16 go to the team panel. Ids 3 to 8 open the floating skill panel with
            // this id stored as selectItemId. Any other item asks for confirmation and uses one.
            if (itemId >= 14 && itemId <= 16)
            {
                LobbyMode.instance.TeamPanel.SelectTeam4rd(itemId);
                return;
            }

			if( itemId >= 3 && itemId <= 8 )
			{
				LobbyMode.instance.itemPanel.selectItemId = itemId ;
				LobbyMode.instance.itemPanel.ShowFloatingPanel() ;
				return ;
			}
			
			string MsgContent = string.Format( Caption.Get( "ConfirmItemUseMsg" ), Caption.GetItemCaption( ShopItemType.Item, itemId, CaptionType.Name ) ) ;
			
			SystemSFX.GetInstance().Play( "SFX/System/ok" );
			
			// The use coroutine starts only from the OK callback.
			LobbyMode.instance.MessageBox.Show( Caption.Get("ConfirmItemUseTitle"), MsgContent,  delegate( GameObject gameobject ) {	LobbyMode.instance.StartCoroutine( UseItem( itemId, 1 )) ;	} , null ) ;																				
			
		} else if ( ( itemType == ShopItemType.Skill )  && IsFragmentSkill )
		{
			// The caption names the stored item rather than this card, because itemId here is the
			// skill id.
			string MsgContent = string.Format( Caption.Get( "ConfirmItemUseMsg" ), Caption.GetItemCaption( ShopItemType.Item, LobbyMode.instance.itemPanel.selectItemId, CaptionType.Name ) ) ;
			
			SystemSFX.GetInstance().Play( "SFX/System/ok" );
			
			LobbyMode.instance.MessageBox.Show( Caption.Get("ConfirmItemUseTitle"), MsgContent,  delegate( GameObject gameobject ) {	UseFragment( itemId, LobbyMode.instance.itemPanel.selectItemId ) ;	} , null ) ;																				
			
		}
		    
			
    }

	/// <summary>
	/// Refused when the unit's level is at or above levelCap plus five per limit step; for example,
	/// levelCap 50 with limit 2 gives a ceiling of 60. Otherwise one item is used, with the unit id
	/// sent to the server.
	/// </summary>
	public void UseEXPBook( int unitID, int itemID )
	{
		UnitDataObject UDO = ClientData.GetUnitData( unitID ) ;
		UnitObject target = ClientData.instance.UserData.units.Find( uo => uo.id == unitID ) ;
		
		if( target==null || UDO==null )
		{
			Debug.LogError( " ????? wrong unit id") ;
			return ;
		}
		
		if( target.lv>= UDO.levelCap + target.limit * 5 )
		{
			StartCoroutine( GiveUseEXPBookCallBack( Caption.Get("Warning"), Caption.Get("error_MaxiuxmUnitLevel") ) ) ;
			return ;
		}
		
		CoroutineHub.GetInstance().StartCoroutine( UseItem( itemID, 1, unitID ) ) ;
		
	}


	
	/// <summary>
	/// Shows the loading panel for 0.3 seconds, then shows the message box and hides the loading
	/// panel.
	/// </summary>
	IEnumerator GiveUseEXPBookCallBack( string title, string msg,  MessageBox.Callback ok = null  )
	{
		LobbyMode.instance.LoadingPanel.Show() ;
		
		yield return new WaitForSeconds( 0.3f ) ;
		
		LobbyMode.instance.MessageBox.Show(  title, msg , ok , false ) ;
		LobbyMode.instance.LoadingPanel.Close();
		
		
		
	}
	
	/// <summary>
	/// skillID is the owned skill to raise and itemID is the item consumed. It is refused when the
	/// current level is at or above the definition's max level; otherwise one use is sent with
	/// unitID -1.
	/// </summary>
	public void UseFragment( int skillID, int itemID )
	{
		
		SkillObject skill = ClientData.instance.GetSkill( skillID ) ;
		
		if( skill==null )
		{
			Debug.LogError(" ??? can't find skill.") ;
			return ;
		}
		
		if( (Skill.GetSkill(skillID).GetMaxLv() - skill.GetLv()) <= 0 ) {
			StartCoroutine( GiveUseEXPBookCallBack( Caption.Get("Warning"), Caption.Get("error_MaxiuxmSkillLevel") ) ) ;			
			
			return ;
		}
		                                    
		CoroutineHub.GetInstance().StartCoroutine( UseItem( itemID, 1, -1, skillID ) ) ;
		
		
		
		
		
	}
	
	
	/// <summary>
	/// unitID and skillID default to -1, and that value is sent as is when no target applies. The
	/// loading panel stays up for the whole request and is closed at the end on every path,
	/// including errors.
	/// </summary>
	IEnumerator UseItem( int id, int count, int unitID = -1, int skillID = -1 )
	{
		
		LobbyMode.instance.LoadingPanel.Show() ;
		
        Dictionary<string,object> param = new Dictionary<string, object>();
		param.Add( "UID" , ClientData.instance.LocalDataCache.seqID );
		param.Add("itemID", id) ;
		param.Add("count", count ) ;
		param.Add( "unitID" , unitID ) ;
		param.Add( "skillID" , skillID ) ;
		
		ServerResponseObject SRO = new ServerResponseObject();
		
		// Steps the REST enumerator by hand so its yields pass through this coroutine. The call
		// fills SRO.
		IEnumerator call = ServerUtil.RESTCall( "UseItem", param, SRO ) ;
		while( call.MoveNext() )
		{
			yield return call.Current ;
		}
		
		// A disconnect reloads scene 0 once the message is acknowledged, and other failures show
		// the result code. A result starting with error_ is used as a caption key. Any other
		// result is the full user data as JSON and replaces the cache.
		if (SRO.IsFailed) {
            if (SRO.IsDisconnect) {
                LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), 
                    Caption.Get("Net_Error"), (go) => {
                        InitPrefab.Close();
                        Application.LoadLevel(0);
                    }, false);                
            }
            else {
                LobbyMode.instance.MessageBox.Show("Error",
                    Caption.Get("error_WithCode", SRO.Result), null, false);                
            }
		}else if( SRO.Result.StartsWith( "error_" ) ){		
			LobbyMode.instance.MessageBox.Show( Caption.Get("Error"), Caption.Get( SRO.Result ), null, false );			
			
		}else{
			ClientData.instance.UserData = LitJson.JsonMapper.ToObject<UserDataObject>( SRO.Result );
			
		}
		// Runs even after an error. If the item was one of ids 14 to 16 and none remain, the team
		// panel closes; otherwise an open team panel is refreshed. Ids 3 to 8 get the same
		// treatment for the floating skill panel.
		if (id >= 14 && id <= 16 && (Item.getItemById(id) == null || ClientData.instance.GetItemNum(id) < 1)) {
			LobbyMode.instance.TeamPanel.Close();
		}
		else if (LobbyMode.instance.TeamPanel.gameObject.activeSelf) {
			LobbyMode.instance.TeamPanel.RefreshUnitInfo ();
		}

		if (id >= 3 && id <= 8 && (Item.getItemById(id) == null || ClientData.instance.GetItemNum(id) < 1)) {
			LobbyMode.instance.itemPanel.CloseFloatingPanel();
		}
		else if( LobbyMode.instance.itemPanel.floatingPanel.gameObject.activeSelf )
		{
			LobbyMode.instance.itemPanel.openSkillInFloating();
		}
		
		// Switches back to the owned item list, rebuilding it with the new counts.
		LobbyMode.instance.itemPanel.OpenItemList () ;
		
		LobbyMode.instance.LoadingPanel.Close() ;
	}
	
	/// <summary>
	/// Sends all three slots together with the unit id.
	/// </summary>
	IEnumerator CommitSkill( UnitObject unit )
    {

        Dictionary<string,object> param = new Dictionary<string, object>();
		
        param.Add( "skill1" , unit.skill1 );
        param.Add( "skill2" , unit.skill2 );
        param.Add( "skill3" , unit.skill3 );
		param.Add( "UnitID" , unit.id );
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator call = ServerUtil.RESTCall( "CommitSkill", param, SRO ) ;
		while( call.MoveNext() )
		{
			yield return call.Current ;
		}
		
		if( SRO.IsFailed )
		{
			// do nothing
		}
		

	}	
	
}
