/*
 * Drives a UI panel that fills ItemGrid with cards made from ItemPrefab: owned items, owned
 * skills, the shop, and a second shop built from kpShopContent. Each list is rebuilt from scratch
 * after the current cards are cleared. The show overloads set the close callback and a mode flag.
 * The area/stage overload limits lists to items 0 to 2, and on close it either opens the
 * difficulty panel or reports too little AP. A separate floating panel lists skill objects as
 * targets for an item; ItemInfo opens it, and ItemInfo.UseItem refreshes or closes it after a use.
 * HOTween animates the portrait, the closing and the floating panel.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using System;


using Holoville.HOTween;

public class ItemPanel : MonoBehaviour
{
	
	/// <summary>
	/// Portrait swapped by ChangeCharacter; originalPosTex holds its resting position, taken in
	/// Awake.
	/// </summary>
	public UITexture CharacterTexture ;

	private static ItemPanel instance;

	public UILabel panelLabel;
	
	public BuyItemPanel buyItemPanel;

	public GameObject ItemPrefab;
	public UIGrid ItemGrid;
	public UIScrollView scrollViewUI;
	
	public UIButton skillButton;
	public UIButton kpShopButton;

	/// <summary>
	/// Cards currently in ItemGrid; clearList destroys them so that each rebuild starts empty.
	/// </summary>
	private List<ItemInfo> ItemCards = new List<ItemInfo>();

	/// <summary>
	/// False only after the area/stage show overload. In that state the skill and KP buttons are
	/// hidden, lists are limited to items 0 to 2, and CloseProcess starts a quest.
	/// </summary>
	private bool isSkillListEnable = true ;

	/// <summary>
	/// Invoked with this panel's GameObject when closing; each show call replaces it.
	/// </summary>
	private Callback Close;

	/// <summary>
	/// Stops CloseProcess from running the close animation twice; Closing resets it when it
	/// finishes.
	/// </summary>
	private bool closing = false;
	
	public QuestDiffPanel DifficultyPanel;
	
	/// <summary>
	/// Set only by the area/stage show overload and read in CloseProcess.
	/// </summary>
	private int AreaID;
	private int StageID;

	private Vector3 lastPos;
	
	private int CurrentChar ;
	
	private Vector3 originalPosTex ;
	
	/// <summary>
	/// Taken once, so every slide-in animation returns to the same spot.
	/// </summary>
	void Awake()
	{			
		originalPosTex = this.CharacterTexture.transform.localPosition ;
	}
	
	void Start(){
		
	}
	
	void Update(){
		
	}
	
	/// <summary>
	/// Loads the texture UI/shop/&lt;i&gt; from Resources, then fades it in from alpha 0 while
	/// sliding it in from 100 units left of its rest position, both over 0.5 seconds. Calling again
	/// with the current index does nothing.
	/// </summary>
	private void ChangeCharacter( int i )
	{
		if( this.CurrentChar == i ) return;
		
		this.CurrentChar = i ;
		
		this.CharacterTexture.mainTexture = Resources.Load( "UI/shop/"+i ) as Texture ;		
		this.CharacterTexture.alpha = 0.0f ;
		TweenParms parms = new TweenParms();
		parms.Ease(EaseType.EaseInOutSine);
		parms.Prop("alpha",1) ;
		HOTween.To( CharacterTexture, 0.5f, parms );
		
		parms = new TweenParms() ;
		CharacterTexture.transform.localPosition = new Vector3( originalPosTex.x-100, originalPosTex.y, originalPosTex.z ) ;
		parms.Prop("localPosition", originalPosTex ) ;
		HOTween.To( CharacterTexture.transform, 0.5f, parms ) ;
		
		
	}	
	
	void OnEnable() {
		
		// Reset to 0 so the ChangeCharacter(5) call below always replays the animation.
		this.CurrentChar = 0 ;		
		
		closing = false;
		if (instance == null) {
			instance = this;
		}
		if (scrollViewUI == null) {
			scrollViewUI = this.GetComponentInChildren<UIScrollView>();			
		}
		
		// When GetInstance returns null, the panel's object is switched on and straight off, which
		// runs its Unity enable and disable callbacks once.
		if( BuyItemPanel.GetInstance() == null )
		{
			this.buyItemPanel.gameObject.SetActive( true );
			this.buyItemPanel.gameObject.SetActive( false );
		}
		
		if( QuestDiffPanel.GetInstance() == null )
		{			
			this.DifficultyPanel.gameObject.SetActive( true );
			this.DifficultyPanel.gameObject.SetActive( false );
		}
		
		this.ChangeCharacter( 5 ) ;
		// Starts the floating panel's close animation, so it is hidden whenever this panel is
		// enabled.
		this.CloseFloatingPanel() ;
    }
	
	/// <summary>
	/// Button handler. Like the three below it, it resets the scroll view, plays the ok sound,
	/// rebuilds one list and changes the portrait; the two shop handlers also fire a tutorial
	/// event.
	/// </summary>
	public void OpenItemList(){

		if (scrollViewUI != null) {
			scrollViewUI.ResetPosition();			
		}
		
		SystemSFX.GetInstance().Play( "SFX/System/ok" );
		
		openItemList() ;
		this.ChangeCharacter( 5 );
		
	}
	
	public void OpenSkillList(){

		if (scrollViewUI != null) {
			scrollViewUI.ResetPosition();	
		}
		
		SystemSFX.GetInstance().Play( "SFX/System/ok" );
		
		openSkillList() ;
		this.ChangeCharacter( 5 );
	}
		
	public void OpenShopList(){

		if (scrollViewUI != null) {
			scrollViewUI.ResetPosition();			
		}
		
		SystemSFX.GetInstance().Play( "SFX/System/ok" );
				
		openShopList() ;		
		this.ChangeCharacter( 4 );
		LobbyMode.instance.TriggerTutorialEvent( "OpenShop", "Tut/Shop", LobbyMode.instance.UICamera.transform ) ;
			
	}
	
	public void OpenKPShopList()
	{
		if (scrollViewUI != null) {
			scrollViewUI.ResetPosition();			
		}
		
		SystemSFX.GetInstance().Play( "SFX/System/ok" );
				
		openKPShopList() ;
		this.ChangeCharacter( 3 ) ;
		LobbyMode.instance.TriggerTutorialEvent( "OpenKP", "Tut/KP", LobbyMode.instance.UICamera.transform ) ;
		
		
	}

	/// <summary>
	/// Full mode: the skill and KP buttons are visible and all owned items are listed.
	/// </summary>
	public void show( Callback closeCallBack ) {
		
		Close = closeCallBack;

		isSkillListEnable = true ;
		
		gameObject.SetActive(true);
		this.skillButton.gameObject.SetActive(true) ;
		
		this.kpShopButton.gameObject.SetActive(true) ;
		
		
        openItemList();
    }

    /// <summary>
    /// Quest-start mode: stores the area and stage, hides the skill and KP buttons and lists only
    /// items 0 to 2.
    /// </summary>
    public void show(Callback closeCallBack, int area, int stage) {
		
		AreaID = area ;
		StageID = stage ;
		
		isSkillListEnable = false ;
		
		this.skillButton.gameObject.SetActive(false) ;
		this.kpShopButton.gameObject.SetActive(false) ;
		
		Close = closeCallBack;
		
        gameObject.SetActive(true);
		
        openItemList();
    }
	
	/// <summary>
	/// Leaves isSkillListEnable and the buttons as the previous show call set them, then lists
	/// owned items.
	/// </summary>
	public void showSkill( Callback closeCallBack ) {
		
		Close = closeCallBack;
		
		gameObject.SetActive(true);
        openItemList();
    }
	
	/// <summary>
	/// In quest-start mode the AP check comes before the closing guard, so it runs on every call.
	/// If current AP minus the stage cost is negative (for example 3 AP against a cost of 5), a
	/// message is shown; otherwise the difficulty panel opens for the stored area and stage.
	/// </summary>
	public void CloseProcess(){
		
		if( !isSkillListEnable ){
			
			if( ClientData.instance.UserData.GetAP() - QuestObject.GetQuestObject( this.StageID, this.AreaID).cost < 0  )			
			{
				
				LobbyMode.instance.MessageBox.Show( Caption.Get( "StartQuest"), Caption.Get("NotEnoughAP"),  null , false ) ;
				
			}else{
				
				this.DifficultyPanel.gameObject.SetActive( true );
				this.DifficultyPanel.Setup( this.AreaID, this.StageID, false );
				
			}
			
		}
		

		
		
		if (closing)
		{
			return;
		}	
		closing = true;

		SystemSFX.GetInstance().Play( "SFX/System/cancel" );
		
		// The callback runs before the close animation starts.
		if (Close != null) {
			Close(this.gameObject);			
		}
		
		StartCoroutine("Closing");
	
	}
	/// <summary>
	/// Cards are cleared at once. The panel then shrinks to half scale and fades to alpha 0 over
	/// 0.45 seconds. After that it is deactivated and scale 1 and alpha 1 are restored, so the next
	/// open starts normally. closing is reset only after a second 0.45 second wait.
	/// </summary>
	IEnumerator Closing() {
		
		clearList() ;
				
		TweenParms parms = new TweenParms();		
        parms.Prop("localScale",new Vector3(0.5f,0.5f,0.5f));
        parms.Ease(EaseType.EaseOutExpo);
		HOTween.To( this.gameObject.transform, 0.45f, parms );
		
		UIPanel panel = this.GetComponent<UIPanel>();
		
		parms = new TweenParms();
		parms.Prop( "alpha", 0f ) ;
		parms.Ease( EaseType.EaseOutExpo ) ;
		HOTween.To( panel, 0.45f, parms ) ;
		
		
		yield return new WaitForSeconds( 0.45f );
		this.gameObject.SetActive( false ) ;
		this.gameObject.transform.localScale = new Vector3( 1, 1, 1 );
		panel.alpha = 1.0f ;
		
		yield return new WaitForSeconds( 0.45f );
		this.gameObject.SetActive( false ) ;
		closing = false;
		
	}
	
	/// <summary>
	/// Unity destroys the objects at the end of the frame, but the list is emptied immediately.
	/// </summary>
	private void clearList(){
		
		foreach( ItemInfo card in ItemCards ) {
            Destroy(card.gameObject);		
        }
		ItemCards.Clear();
		
	}
	
	/// <summary>
	/// In quest-start mode only Item entries with id 2 or lower are shown. Cards are marked
	/// isShopItem, so a click starts the purchase flow with the price and currency set here.
	/// </summary>
	private void openShopList() {
		if( this.isSkillListEnable ){
			panelLabel.text = Caption.Get("PurchaseItem");
		}else{
			panelLabel.text = Caption.Get("OnlyBuyAP");
		}
        clearList();
		for( int i=0; i<ClientData.instance.shopContent.Length; ++i )
		{
			
			ClientData.ShopItem shopItem = ClientData.instance.shopContent[i];
			
			if( !this.isSkillListEnable ){
				
				if( shopItem.type != ShopItemType.Item ){
					continue;
				}
				
				if( shopItem.id > 2 ){
					continue;
				}
				
			}
			
    	    GameObject cardObject = Instantiate(ItemPrefab) as GameObject;
			cardObject.transform.parent = ItemGrid.transform;
			cardObject.transform.localScale = new Vector3(1.0f,1.0f,1.0f);
         
			ItemInfo itemInfo = cardObject.GetComponent<ItemInfo>();
			itemInfo.itemId = shopItem.id;
			itemInfo.itemPrice = shopItem.price;
			itemInfo.itemCurrency = shopItem.currency;
			itemInfo.itemType = shopItem.type ;
            itemInfo.itemName.text = Caption.GetItemCaption( shopItem.type, shopItem.id, CaptionType.Name );
			itemInfo.itemAmount.text = Caption.GetPriceCaption( shopItem.price, shopItem.currency );
			itemInfo.info.text = Caption.GetItemCaption( shopItem.type, shopItem.id, CaptionType.Info );
            itemInfo.isShopItem = true;						

			
			// Skill cards show their type and one star per rarity level; item cards show stars
			// only, so rare 3 gives three stars. Other types keep the star text from the prefab.
			if( shopItem.type == ShopItemType.Skill )
			{
				
				Skill skill = Skill.GetSkill( shopItem.id ) ;
				int rare = skill.Rare;								
				itemInfo.star.text = "[" + Caption.GetItemCaption( shopItem.type, (int)skill.skillType, CaptionType.SkillType ) + "] " 
					+ LanguageLoader.GetInstance().GetCaption("Rare") + ":" ;
				for (int j = 0; j < rare; j++) {
					itemInfo.star.text += "★";
				}				
			}else if( shopItem.type == ShopItemType.Item ){
				
				Item item = Item.getItemById( shopItem.id ) ;
				int rare = item.rare ;
				itemInfo.star.text = string.Empty ;
				for (int j = 0; j < rare; j++) {
					itemInfo.star.text += "★";
				}				
			}

            
            
			ItemCards.Add(itemInfo);
		}	
		
        EnforceResetPosition(true, -23, false);
	
	}
	
	/// <summary>
	/// Goes through the user's skill containers, skipping any with zero owned and any id with no
	/// skill definition. Each card shows the owned count as x followed by the number.
	/// </summary>
	private void openSkillList(){
		
		panelLabel.text = Caption.Get("SkillPossessed");
		clearList();
        int num = 0 ;

        List<ObjectContainer> _skills = ClientData.instance.UserData.skills ;
        foreach( ObjectContainer dict in _skills)
        {
            Skill skill = Skill.GetSkill( dict.id );

            if( ClientData.instance.GetSkillNum( dict.id ) == 0 )
            {
                continue ;
            }

            if (skill != null) 
			{
					
                GameObject cardObject = Instantiate(ItemPrefab) as GameObject;
                cardObject.transform.parent = ItemGrid.transform;
                cardObject.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
         
					ItemInfo itemInfo = cardObject.GetComponent<ItemInfo>();
                    itemInfo.itemId = dict.id;
                    itemInfo.itemName.text = LanguageLoader.GetInstance().GetCaption( "Skill_" + dict.id );
                    itemInfo.itemAmount.text = "x" + ClientData.instance.GetSkillNum( dict.id );
                    
                    int rare = skill.Rare;					
                    itemInfo.star.text = "[" + LanguageLoader.GetInstance().GetCaption( "Skill_Type_"+(int)skill.skillType ) + "] " +
                        LanguageLoader.GetInstance().GetCaption("Rare") + ":";
                    for (int i = 0; i < rare; i++) {
                    	itemInfo.star.text += "★";
                    }
                    itemInfo.info.text = LanguageLoader.GetInstance().GetCaption( "Skill_Info_" + dict.id );
                    itemInfo.isShopItem = false;
					itemInfo.itemType = ShopItemType.Skill ;
                    ItemCards.Add(itemInfo);
                    num++;
                
            }
        }
        EnforceResetPosition(true, -23, false);
    }
	

    /// <summary>
    /// Walks item ids up from 0 until Item.getItemById returns null, so the list ends at the first
    /// missing id. Every path increments num before continuing; without that the loop would repeat
    /// the same id forever.
    /// </summary>
    private void openItemList() {
		
		
		if( this.isSkillListEnable ){
			panelLabel.text = Caption.Get("ItemPossessed");
		}else{
			panelLabel.text = Caption.Get("OnlyUseAP") ;	
		}
		
		clearList();
				
        int num = 0;
        Item item = Item.getItemById(num);
		
        while (item != null) {

			if( ClientData.instance.GetItemNum(item.id) == 0 ){
				item = Item.getItemById( ++num ) ;
				continue ;
			}


			// Only applies in quest-start mode; any other id is skipped.
			if( !this.isSkillListEnable ){
							
				int[] isUseAPItems = { 0, 1, 2 };
				// 可直接使用的APItem
				if( !Array.Exists( isUseAPItems, (int x)=>item.id == x ) ){
					item = Item.getItemById( ++num ) ;
					continue ;
				}
				
				
			}

            GameObject cardObject = Instantiate(ItemPrefab) as GameObject;
			cardObject.transform.parent = ItemGrid.transform;
			cardObject.transform.localScale = new Vector3(1.0f,1.0f,1.0f);
         
			ItemInfo itemInfo = cardObject.GetComponent<ItemInfo>();
            itemInfo.itemId = Item.getItemById( num ).id;
            itemInfo.itemName.text = LanguageLoader.GetInstance().GetCaption( "Item_" + Item.getItemById( num ).id );
            itemInfo.itemAmount.text = "x" + ClientData.instance.GetItemNum(item.id) ;
            
			int rare = item.rare ;
			itemInfo.star.text = string.Empty ;
			for (int i = 0; i < rare; i++) {
                itemInfo.star.text += "★";
            }			
            
            itemInfo.info.text = LanguageLoader.GetInstance().GetCaption( "Item_Info_" + Item.getItemById( num ).id );
            itemInfo.isShopItem = false;
			itemInfo.itemType = ShopItemType.Item ;
            ItemCards.Add(itemInfo);
       
			item = Item.getItemById( ++num );
    	}
        EnforceResetPosition(true, -23, false);
    }
	
	/// <summary>
	/// Lists every kpShopContent entry without filtering. Item and skill names come from Caption.
	/// Units take their rarity, class and title from the UnitDataObject for that id. Item entries
	/// get no star text here.
	/// </summary>
	private void openKPShopList()
	{
		
		panelLabel.text = Caption.Get("KarmaPurchaseItem");
        clearList();
		
		for( int i=0; i<ClientData.instance.kpShopContent.Length ; ++i )
		{
			
			ClientData.ShopItem shopItem = ClientData.instance.kpShopContent[i];
			
			
    	    GameObject cardObject = Instantiate(ItemPrefab) as GameObject;
			cardObject.transform.parent = ItemGrid.transform;
			cardObject.transform.localScale = new Vector3(1.0f,1.0f,1.0f);
         
			ItemInfo itemInfo = cardObject.GetComponent<ItemInfo>();
			itemInfo.itemId = shopItem.id;
			itemInfo.itemPrice = shopItem.price;
			itemInfo.itemCurrency = shopItem.currency;
			itemInfo.itemType = shopItem.type ;

			itemInfo.itemAmount.text = Caption.GetPriceCaption( shopItem.price, shopItem.currency );
			itemInfo.isShopItem = true;						

			
			if( shopItem.type == ShopItemType.Item || shopItem.type == ShopItemType.Skill ){

				itemInfo.itemName.text = Caption.GetItemCaption( shopItem.type, shopItem.id, CaptionType.Name );
				itemInfo.info.text = Caption.GetItemCaption( shopItem.type, shopItem.id, CaptionType.Info ) ;

			}
			
			if( shopItem.type == ShopItemType.Skill ){
				Skill skill = Skill.GetSkill( shopItem.id ) ;
				int rare = skill.Rare ;					
				itemInfo.star.text = "[" + Caption.GetItemCaption( shopItem.type, (int)skill.skillType, CaptionType.SkillType ) + "] " 
					+ LanguageLoader.GetInstance().GetCaption("Rare") + ":" ;
				for (int j = 0; j < rare; j++) {
					itemInfo.star.text += "★";
				}				
			}
			
			if( shopItem.type == ShopItemType.Unit ){				
				
				UnitDataObject UDO = ClientData.GetUnitData( shopItem.id ) ;
				
				int rare = UDO.rare ;
				itemInfo.star.text = LanguageLoader.GetInstance().GetCaption("Rare") + ":" ;
				for( int j=0; j<rare; j++ )
				{
					itemInfo.star.text += "★" ;
				}
				
				itemInfo.itemName.text = Caption.Get( "unit_" + shopItem.id );
				itemInfo.info.text = Caption.Get( "class_" + UDO._class ) + " " + Caption.Get( "title_" +shopItem.id ) ;
				
				
			}
            
			ItemCards.Add(itemInfo);
		}	
		
        EnforceResetPosition(true, -23, false);
	}
    /// <summary>
    /// finalPositionY is floored to a whole number. The scroll view tweens to that y while its
    /// panel's clipOffset tweens to the negative, so -23 gives y -23 and an offset of 23. Every
    /// caller passes donotMove true, so ResetPosition is skipped. bottomObj also repositions the
    /// grid at once.
    /// </summary>
    private void EnforceResetPosition(bool donotMove,float finalPositionY = -20, bool bottomObj = false)
    {
		
		finalPositionY = Mathf.FloorToInt( finalPositionY );
		
		if( !donotMove && !bottomObj ){
        	scrollViewUI.ResetPosition();
		}
		
        
        HOTween.To(scrollViewUI.transform, 0.5f, new TweenParms().Prop("localPosition", new Vector3(0, finalPositionY, 0)).Ease(EaseType.EaseInQuad));
        HOTween.To(scrollViewUI.GetComponent<UIPanel>(), 0.5f, new TweenParms().Prop("clipOffset", new Vector2(0, -finalPositionY)).Ease(EaseType.EaseInQuad));
        
		if( !bottomObj ){
        	ItemGrid.repositionNow = true;	
		}else{
			ItemGrid.Reposition();
			ItemGrid.repositionNow = true;	
		}
    }
	
	
	/// <summary>
	/// Signature of the close callback, which receives the panel's GameObject.
	/// </summary>
	public delegate void Callback(GameObject go);	
	
	
	// floating panel
	public UIPanel floatingPanel ;
	public UIScrollView floatingScroll;
	public UIGrid floatingGrid ;
	public UISprite floatingBG ;
	
	/// <summary>
	/// Cards in floatingGrid, kept apart from ItemCards so each list can be rebuilt without
	/// touching the other.
	/// </summary>
	private List<ItemInfo> floatingItemCards = new List<ItemInfo>() ;
	
	/// <summary>
	/// Item chosen in ItemInfo before the floating panel opens; fragment cards pass it to
	/// UseFragment.
	/// </summary>
	public int selectItemId ;
		
	/// <summary>
	/// The panel is activated before the tween and the card build. The open animation runs on
	/// CoroutineHub rather than on this panel.
	/// </summary>
	public void ShowFloatingPanel()
	{
		SystemSFX.GetInstance().Play( "SFX/System/ok" );
		
		floatingPanel.gameObject.SetActive(true );
		if( floatingScroll != null ){
			floatingScroll.ResetPosition() ;
		}
		
		CoroutineHub.GetInstance().StartCoroutine( showFloatingPanel() );
		this.openSkillInFloating();
		
	}
	
	/// <summary>
	/// Scale tweens over 0.27 seconds while alpha tweens over 0.45 seconds.
	/// </summary>
	private IEnumerator showFloatingPanel()
	{		
		floatingBG.gameObject.SetActive( true );
		TweenParms parms = new TweenParms();		
        parms.Prop("localScale",new Vector3( 1,1,1 ));
        parms.Ease(EaseType.EaseOutExpo);
		HOTween.To( this.floatingPanel.gameObject.transform, 0.27f, parms );
		
		parms = new TweenParms();
		parms.Prop( "alpha", 1.0f ) ;
		parms.Ease( EaseType.EaseOutExpo ) ;
		HOTween.To( floatingPanel, 0.45f, parms ) ;
		yield return new WaitForSeconds(0.45f);
		
	}
	
	/// <summary>
	/// Called from OnEnable and after an item use, even when the floating panel is already hidden.
	/// </summary>
	public void CloseFloatingPanel()
	{
		CoroutineHub.GetInstance().StartCoroutine( closeFloatingPanel() ) ;
	}
	
	/// <summary>
	/// Cards are destroyed first. The panel is deactivated only after the 0.45 second shrink and
	/// fade.
	/// </summary>
	private IEnumerator closeFloatingPanel()
	{
		clearFloatingList() ;		
		floatingBG.gameObject.SetActive( false );
		
		TweenParms parms = new TweenParms();		
        parms.Prop("localScale",new Vector3(0.5f,0.5f,0.5f));
        parms.Ease(EaseType.EaseOutExpo);
		HOTween.To( floatingPanel.gameObject.transform, 0.45f, parms );
		
		parms = new TweenParms();
		parms.Prop( "alpha", 0f ) ;
		parms.Ease( EaseType.EaseOutExpo ) ;
		HOTween.To( floatingPanel, 0.45f, parms ) ;
		
		yield return new WaitForSeconds( 0.45f );
		this.floatingPanel.gameObject.SetActive( false );
		
	}
	
	
	private void clearFloatingList(){
		
		foreach( ItemInfo card in floatingItemCards ) {
            Destroy(card.gameObject);		
        }
		floatingItemCards.Clear();
		
	}
	
	/// <summary>
	/// Lists every skill object that has a definition, with its level, type, element, rarity stars
	/// and EXP. Cards are marked IsFragmentSkill, so a click asks to confirm using selectItemId on
	/// that skill. The grid is flagged to reposition on its next update.
	/// </summary>
	public void openSkillInFloating()
	{
		
        clearFloatingList();
		
        List<SkillObject> _skills = ClientData.instance.UserData.skillObjs ;
        foreach( SkillObject skillObj in _skills)
        {
            Skill skill = Skill.GetSkill( skillObj.id );
			
            if (skill != null) 
			{
					
                GameObject cardObject = Instantiate(ItemPrefab) as GameObject;
                cardObject.transform.parent = floatingGrid.transform;
                cardObject.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
         
					ItemInfo itemInfo = cardObject.GetComponent<ItemInfo>();
                    itemInfo.itemId = skillObj.id;
                    itemInfo.itemName.text = LanguageLoader.GetInstance().GetCaption( "Skill_" + skillObj.id );
                    itemInfo.itemAmount.text = "Lv" + skillObj.GetLv() ;
                    
                    int rare = skill.Rare;					
                    itemInfo.star.text = "[" + LanguageLoader.GetInstance().GetCaption( "Skill_Type_"+(int)skill.skillType ) + "] "
						+ "[" + LanguageLoader.GetInstance().GetCaption( "Element_" + skill.Element ) + "] " + LanguageLoader.GetInstance().GetCaption("Rare") + ":";
                    for (int i = 0; i < rare; i++) {
                    	itemInfo.star.text += "★";
                    }
                    itemInfo.info.text = "EXP:" + skillObj.GetExp();
                    itemInfo.isShopItem = false;
					itemInfo.IsFragmentSkill = true ;
					itemInfo.itemType = ShopItemType.Skill ;
                    floatingItemCards.Add(itemInfo);
                
            }
        }
		
		floatingGrid.repositionNow = true ;
		
		
	}
	
}
