/*
 * Runs a shop screen whose behaviour is chosen by the page URL: item, skill, karma, trade
 * (activity zones) or, for any other URL, gem purchases. OnOpen reads a '#'-separated filter from
 * its parameters, picks the starting tab and starts LaunchTutorial, which fires a tutorial,
 * fetches the matching content into ClientData and then runs openList to build cards into TheGrid.
 * Each spawned card is tracked in shopList so that clearList can destroy it before a rebuild, and
 * openListLock stops two list builds from running at once. Selecting a card deselects the previous
 * one and sends its shop data to RightPage. The trade page first lists zones with cached banner
 * images, then a chosen zone's contents.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MiniJSON;

public class PurchaseThingsPage : UIFramePage
{
	public TabPage   RootTabPage;
	public SwitchContentPage RightPage;
	
	public GameObject ActiveSelectCard = null;
	public UIScrollView TheScroll;
	public UIGrid TheGrid;
	
	public UILabel UnitCapLabel;
	public UILabel WeaponCapLabel;

	public WebViewFrame             myCardWebView = null;

	/// <summary>
	/// Tab used only by the karma page to choose which ShopItemType openList shows; set from the
	/// filter in OnOpen or by the selectTab handlers.
	/// </summary>
	ShopItemType karmaCurrentTab = ShopItemType.Unit;

	public int maxUnit = 0;

	public GameObject CardPrefab;
	public GameObject ItemPrefab;
	public GameObject SkillPrefab;
	public GameObject GemCardPrefab;
	public GameObject WeaponPrefab;
	public GameObject PurchaseMainZoneCard;
	public GameObject PurchaseContent;

	public GameObject ActivityContent;
	public GameObject ActivityZone;
	/// <summary>
	/// Zone chosen in ClickActivityZone; SetupShopContent passes it to RightPage for trade items.
	/// </summary>
	int ActivityZoneId = 0;
	/// <summary>
	/// Keeps the last time period given to ClickActivityZone; a call without one reuses the
	/// previous value for the new content cards.
	/// </summary>
	TimePeriod ActivityTime = null;
	public UIGrid ActivityGrid;
	public UIScrollView ActivityScrollView;

	/// <summary>
	/// Element that skill-page cards must match; skills with no Skill data are shown whatever this
	/// holds.
	/// </summary>
	private Unit.Element skillElem = Unit.Element.None;
	/// <summary>
	/// Every card object spawned by this page, including zone and content cards, so clearList can
	/// destroy them all; created lazily and never set back to null once created.
	/// </summary>
	private List<GameObject> shopList = null;
	private List<GameObject> GiftBoxContentObj = new List<GameObject>();
	public GameObject GiftBoxContentPage;
	public GameObject GiftBoxContentLabel;
	public UIGrid GiftBoxContentGrid;
	public UIScrollView GiftBoxContentScrollView;
	/// <summary>
	/// Banner textures keyed by their URL, kept for the page's lifetime, so a URL that appears in
	/// several zones or later visits is loaded only once.
	/// </summary>
	private Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();

	/// <summary>
	/// Filter from the third OnOpen parameter; empty when there are only two parameters.
	/// </summary>
	private string filterStr = string.Empty;

	void Start ()
	{
	}
	
	void Update ()
	{
		// UpdateUnitCap receives the previous maxUnit and its result is stored back each frame, so
		// the value carries from one frame to the next.
		maxUnit = BaseLobbyMode.UpdateUnitCap( UnitCapLabel, maxUnit );

		if( WeaponCapLabel != null )
		{
			WeaponCapLabel.text = ClientData.instance.weaponSystem.GetWeaponCount().ToString() + "/" + ClientData.instance.weaponSystem.GetWeaponLimit().ToString();
		}
	}
	
	string cacheDir = string.Empty;
	string cacheWWW = string.Empty;

	void Awake ()
	{
        // Disk cache for zone banners; downloadPic checks and writes files here, and cacheWWW is
        // the same folder as a file URL that WWW can read.
        cacheDir = Application.persistentDataPath + "/basebanner/";
        cacheWWW = "file:///" + Application.persistentDataPath + "/basebanner/";
	}

	public override void OnOpen( string[] param )
	{
		// Opens the right-hand detail page under its "shop/" sub-URL; OnClose closes it again.
		if( RightPage != null ) UIFrameManager.GoURL( RightPage.URL + "shop/" );

		string tutKey = string.Empty;
		string tutFile = string.Empty;

		{
			// Expects param to hold at least two entries; the third, when present, is a
			// '#'-separated filter whose first part can choose the starting tab.
			Debug.Log( "shop " + param[1] );
			filterStr = ( param.Length <= 2 )? string.Empty : param[2];
			// Split always returns at least one element, so filters[0] exists even for an empty
			// filter; for example, "skill#12" gives ["skill", "12"].
			string[] filters = filterStr.Split( '#' );
			if( filters != null )
			{
				if( !String.IsNullOrEmpty( filters[0] ) )
				{
					SecondTabSwitcher secondTab = this.gameObject.GetComponent<SecondTabSwitcher>();
					
					// Compared in lower case, so "Skill" also works; any other value leaves the
					// current tab unchanged.
					switch( filters[0].ToLower() )
					{
					case "unit":
						this.karmaCurrentTab = ShopItemType.Unit;
						if( secondTab != null ) secondTab.selectTabA();
						break;
						
					case "skill":
						this.karmaCurrentTab = ShopItemType.Skill;
						if( secondTab != null ) secondTab.selectTabB();
						break;
						
					case "item":
						this.karmaCurrentTab = ShopItemType.Item;
						if( secondTab != null ) secondTab.selectTabC();
						break;
					}
				}
			}
		}

		// The page URL picks the tutorial key and file; an unknown URL leaves both empty, and
		// LaunchTutorial then skips the tutorial.
		if( URL.Equals( "/karmapurchasepage/" ) )
		{
			tutKey = "OpenKarma";
			tutFile = "Tut/KP";
		}
		else if( URL.Equals( "/purchaseitempage/" ) )
		{
			tutKey = "OpenShop_Item";
			tutFile = "Tut/Shop_Item";
		}
		else if( URL.Equals( "/purchaseskillpage/" ) )
		{
			tutKey = "OpenShop_Skill";
			tutFile = "Tut/Shop_Skill";
		}
		else if( URL.Equals( "/purchasegempage/" ) )
		{
			tutKey = "OpenBuyGems";
			tutFile = "Tut/Gem";
		}
		else if( URL.Equals( "/purchasetradeitempage/" ) )
		{
			tutKey = "OpenShop_Prize";
			tutFile = "Tut/Prize";
		}
		
		StopCoroutine( "LaunchTutorial" );
		// Cleared so the openList that LaunchTutorial runs later is not skipped because of a lock
		// held by an earlier build.
		openListLock = false;
		StartCoroutine( LaunchTutorial( tutKey, tutFile ) );
		
		base.OnOpen( param );
	}
	
	public override void OnClose()
	{
		if( RightPage != null ) UIFrameManager.CloseURL( RightPage.URL );

		if( myCardWebView != null && myCardWebView.gameObject.activeSelf )
		{
			myCardWebView.SetVisibility( false );
		}

		SetCard( false );
		ActiveSelectCard = null;
		base.OnClose();
	}
	
	/// <summary>
	/// Holds the connecting page open while it fires the tutorial, refreshes billing for the gem
	/// page and fetches the content for the current URL. If the fetch leaves the content null, it
	/// returns to the home page and stops. It then runs openList inline, so the list is built
	/// before the connecting page closes.
	/// </summary>
	IEnumerator LaunchTutorial( string theKey, string theFile )
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		
		if( !string.IsNullOrEmpty( theKey ) )
		{
			BaseLobbyMode.instance.TriggerTutorialEvent( theKey, theFile, BaseLobbyMode.instance.UICamera.transform );
		}
		
		if( theKey.Equals( "OpenBuyGems" ) )
		{
			IEnumerator e = GameBiller.Refresh();
			while( e.MoveNext() ) yield return e.Current;
		}
		// Set for every URL, once any billing refresh has finished.
		isBuyGemPanelReady = true;
			
		if( URL.Equals( "/purchaseitempage/" ) || URL.Equals( "/purchaseskillpage/" ) )
		{
			IEnumerator e = BaseLobbyMode.instance.UpdateShopContent( false );
			while( e.MoveNext() ) yield return e.Current;
			if( ClientData.instance.shopContent == null )
			{
				BaseLobbyMode.instance.GoHomePage();
				BaseLobbyMode.instance.CloseConnectingPage();
				yield break;
			}
		}
		else if( URL.Equals( "/karmapurchasepage/" ) )
		{
			IEnumerator e = BaseLobbyMode.instance.UpdateKPShopContent( false );
			while( e.MoveNext() ) yield return e.Current;
			if( ClientData.instance.kpShopContent == null )
			{
				BaseLobbyMode.instance.GoHomePage();
				BaseLobbyMode.instance.CloseConnectingPage();
				yield break;
			}
		}
		else if( URL.Equals( "/purchasetradeitempage/" ) )
		{
			IEnumerator e = BaseLobbyMode.instance.GetActivityShopList( false );
			while( e.MoveNext() ) yield return e.Current;
			if( ClientData.instance.activityZone == null )
			{
				BaseLobbyMode.instance.GoHomePage();
				BaseLobbyMode.instance.CloseConnectingPage();
				yield break;
			}
		}
		
		// Passes false because this routine already opened the connecting page and closes it at
		// the end.
		IEnumerator listRoutine = openList( false );
		while( listRoutine.MoveNext() ) yield return listRoutine.Current;
		yield return null;
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	/// <summary>
	/// Does nothing without a RightPage. The old card is deselected before ActiveSelectCard is
	/// replaced, so the previous card's SetCard(false) still reaches it.
	/// </summary>
	public void SelectCard( GameObject target )
	{
		if( RightPage == null ) return;
		
		ButtonSFX.ins.Ok();
		
		SetCard( false );
		ActiveSelectCard = target;
		SetCard( true );

		RightPage.SetDisplayObject( target );
	}

	public void SetSkillElem( GameObject tab )
	{
		// Tab objects must be named "Elem_<number>"; for example, "Elem_3" gives the element with
		// value 3. A suffix that is not a number makes int.Parse throw.
		string tabName = tab.name.Substring( "Elem_".Length );
		int theInt = int.Parse( tabName );
		skillElem = (Unit.Element)theInt;
		
		OpenList();
	}

	public void selectTabUnit()
	{
		if( RightPage == null ) return;
		
		this.karmaCurrentTab = ShopItemType.Unit;
		RightPage.CloseDisplayObject();
		OpenList();
	}
	
	public void selectTabSKill()
	{
		if( RightPage == null ) return;

		this.karmaCurrentTab = ShopItemType.Skill;
		RightPage.CloseDisplayObject();
		OpenList();
	}
	
	public void selectTabItem()
	{
		if( RightPage == null ) return;

		this.karmaCurrentTab = ShopItemType.Item;
		RightPage.CloseDisplayObject();
		OpenList();
	}

	/// <summary>
	/// Maps the page URL to the content source used by SetupShopContent; item and skill pages share
	/// "normal", and other URLs give an empty string.
	/// </summary>
	public string GetShopType()
	{
		if( URL.Equals( "/purchaseitempage/" ) ) { return "normal"; }
		else if( URL.Equals( "/purchaseskillpage/" ) ) { return "normal"; }
		else if( URL.Equals( "/karmapurchasepage/" ) ) { return "karma"; }
		else if( URL.Equals( "/purchasetradeitempage/" ) ) { return "trade"; }
		else { return string.Empty; }
	}

	/// <summary>
	/// Finds the first card component present, in a fixed order (stuff, unit, item, weapon,
	/// purchase item), and toggles its selection. Only when opening does it also push that card's
	/// shop data to RightPage.
	/// </summary>
	public void SetCard( bool open )
	{
		if( ActiveSelectCard == null ) return;

		StuffsCard sc = ActiveSelectCard.GetComponent<StuffsCard>();
		UnitsCard uc = ActiveSelectCard.GetComponent<UnitsCard>();
		ItemCard item = ActiveSelectCard.GetComponent<ItemCard>();
		WeaponsCard weapon = ActiveSelectCard.GetComponent<WeaponsCard>();
		PurchaseItemCard pcard = ActiveSelectCard.GetComponent<PurchaseItemCard>();

		if( sc != null )
		{
			sc.SelectCard( open );
			if( open ) SetupShopContent( GetShopType(), ShopItemType.Skill, sc.skillID );
		}
		else if( uc != null )
		{
			uc.SelectCard( open );
			if( open ) SetupShopContent( GetShopType(), ShopItemType.Unit, uc.unitID );
		}
		else if( item != null )
		{
			item.SelectCard( open );
			if( open ) SetupShopContent( GetShopType(), ShopItemType.Item, item.itemID );
		}
		else if( weapon != null )
		{
			// Weapon cards take an extra flag, passed as false here.
			weapon.SelectCard( open, false );
			if( open ) SetupShopContent( GetShopType(), ShopItemType.Weapon, weapon.weaponID );
		}
		else if( pcard != null )
		{
			pcard.SelectCard( open );
			if( pcard.sType == ShopItemType.Skill )
			{
				if( open ) SetupShopContent( GetShopType(), ShopItemType.Skill, pcard.storeID );
			}
			else if( pcard.sType == ShopItemType.Unit )
			{
				if( open ) SetupShopContent( GetShopType(), ShopItemType.Unit, pcard.storeID );
			}
			else if( pcard.sType == ShopItemType.Item )
			{
				if( open ) SetupShopContent( GetShopType(), ShopItemType.Item, pcard.storeID );
			}
			else if( pcard.sType == ShopItemType.Weapon )
			{
				if( open ) SetupShopContent( GetShopType(), ShopItemType.Weapon, pcard.storeID );
			}
			else if( pcard.sType == ShopItemType.Pack )
			{
				if( open ) SetupShopContent( GetShopType(), ShopItemType.Pack, pcard.storeID );
			}
			else if( pcard.sType == ShopItemType.Gold )
			{
				if( open ) SetupShopContent( GetShopType(), ShopItemType.Gold, pcard.storeID );
			}
			else if( pcard.sType == ShopItemType.Gem )
			{
				if( open ) SetupShopContent( GetShopType(), ShopItemType.Gem, pcard.storeID );
			}
		}
	}
	
	/// <summary>
	/// Reads the entry from the ClientData table that matches the shop type; an empty or unknown
	/// type leaves RightPage unchanged.
	/// </summary>
	public void SetupShopContent( string shopType, ShopItemType type, int id )
	{
		if( RightPage == null ) return;
		
		if( shopType == "karma" )
		{
			RightPage.SetupShopContent( ClientData.instance.GetKPShopContent( type, id ), shopType );
		}
		else if( shopType == "normal" )
		{
			RightPage.SetupShopContent( ClientData.instance.GetShopContent( type, id ), shopType );
		}
		else if( shopType == "trade" )
		{
			RightPage.SetupActivityShopContent( ClientData.instance.GetShopTradeContent( type, id ), shopType, ActivityZoneId );
		}
	}

	public void OpenList()
	{
		StartCoroutine( openList( true ) );
	}
	/// <summary>
	/// Set while openList is building; a second call made meanwhile returns at once.
	/// </summary>
	bool openListLock = false;
	/// <summary>
	/// Clears the grid, then fills it from the content that matches the URL: item or skill entries
	/// from shopContent, the current karma tab from kpShopContent, zone cards for trade, or gem
	/// cards from billing data. After one frame it selects the first grid child.
	/// </summary>
	public IEnumerator openList( bool needConntectPage )
	{
		// evoid openList twice .
		if( openListLock ) yield break;
		openListLock = true;
		try
		{
		
		Debug.Log( "openlist start" );
		if( needConntectPage ) BaseLobbyMode.instance.OpenConnectingPage();
		
		if( TheScroll != null ) TheScroll.ResetPosition();
		
		clearList();

		// On the karma page, yields a frame after any entry at index j that passes the filters
		// where j % 4 == 0 (j = 0, 4, 8, …); the index counts skipped entries too.
		const int takeABreakPeriod = 4;

		if( URL.Equals( "/purchaseitempage/" ) )
		{
			if( ClientData.instance.shopContent == null )
			{
				
				if( needConntectPage ) BaseLobbyMode.instance.CloseConnectingPage();
				openListLock = false;
				yield break;
			}

			foreach( ClientData.ShopItem sitem in ClientData.instance.shopContent )
			{
				if( sitem.type != ShopItemType.Item ) continue;
				// FilterID returning true means the entry is skipped.
				if(BackpackPage.FilterID(filterStr, sitem.id)) continue;
				GenCard( sitem );
			}
		}
		else if( URL.Equals( "/purchaseskillpage/" ) )
		{
			if( ClientData.instance.shopContent == null )
			{
				
				if( needConntectPage ) BaseLobbyMode.instance.CloseConnectingPage();
				openListLock = false;
				yield break;
			}

			foreach( ClientData.ShopItem sitem in ClientData.instance.shopContent )
			{
				if( sitem.type != ShopItemType.Skill ) continue;
				if(BackpackPage.FilterID(filterStr, sitem.id)) continue;
				Skill sk = Skill.GetSkill((int)sitem.id);
				// Skips skills whose element differs from the selected element tab; entries with
				// no Skill data still get a card.
				if( sk != null && sk.Element != (int)skillElem ) continue;
				
				GenCard( sitem );
			}
		}
		else if( URL.Equals( "/karmapurchasepage/" ) )
		{
			if( ClientData.instance.kpShopContent == null )
			{	
				if( needConntectPage ) BaseLobbyMode.instance.CloseConnectingPage();
				openListLock = false;
				yield break;
			}

			ClientData.ShopItem[] targetList = ClientData.instance.kpShopContent;
			for( int j = 0; j < targetList.Length; j++ )
			{
				ClientData.ShopItem sitem = targetList[j];
				if(FilterIDType( filterStr, sitem)) continue;
				if( sitem.type != karmaCurrentTab ) continue;
				GenCard( sitem );
				if( j % takeABreakPeriod == 0 )
				{
					yield return null;
				}
			}
		}
		else if( URL.Equals( "/purchasetradeitempage/" ) )
		{
			if( ClientData.instance.activityZone == null )
			{
				if( needConntectPage ) BaseLobbyMode.instance.CloseConnectingPage();
				openListLock = false;
				yield break;
			}
			// The trade page shows the zone picker first; its cards are built in downloadPic once
			// the banners are loaded, so they are not yet in shopList when this method goes on.
			ActivityZone.SetActive( true );
			ActivityContent.SetActive( false );
			// Stopping by name only affects routines started by that name.
			StopCoroutine( "downloadPic" );
			StartCoroutine( downloadPic() );
		}
		else
		{
			// Any other URL is treated as the gem page: the web view is hidden and cards come from
			// the billing records.
			myCardWebView.gameObject.SetActive( false );
			myCardWebView.SetVisibility( false );
			data = GameBiller.GetData();
			if( data == null )
			{
				UnityEngine.Debug.Log( "No data" );
			}
			else
			{
				IEnumerator e = GameBiller.GetBuyCount();
				while( e.MoveNext() ) yield return e.Current;
				// Finds the lowest money value among all records and gives it to every gem card;
				// for example, records at 1.99 and 9.99 give 1.99.
				float  unitPrice = float.MaxValue;
				foreach(KeyValuePair<string,GameBillerRecord> bgcs in data)
				{
					if(bgcs.Value.money < unitPrice)
						unitPrice = bgcs.Value.money;
				}
				foreach(KeyValuePair<string,GameBillerRecord> bgcs in data)
				{
					// Skips records whose key contains neither "gem" nor "giftbox"; the filter
					// string is not read.
					if( FilterIDByStr(filterStr, bgcs.Key) ) continue;

					GameObject card = Instantiate( GemCardPrefab ) as GameObject;			
					TheGrid.AddChild( card.transform );
					MiscUtilities.ResetLocalTransformation( card.transform );
					PurchaseGemCard gemCard = card.GetComponent<PurchaseGemCard>();
					gemCard.Setup( this, bgcs.Value, bgcs.Key, unitPrice );

					card.SetActive(true);
					shopList.Add(card);
				}

			}
		}
			
		if( shopList == null )
		{
			if( needConntectPage ) BaseLobbyMode.instance.CloseConnectingPage();
			openListLock = false;
			yield break;
		}

		// Switching each card off and on again makes Unity fire its disable and enable handlers
		// after setup.
		foreach( GameObject go in shopList )
		{
			go.SetActive(false);
			go.SetActive(true);
		}

		TheGrid.repositionNow = true;
		if( TheScroll != null ) TheScroll.ResetPosition();
		
		// Waits one frame for the grid reposition, so GetChild(0) returns the first card in order.
		yield return null;
		
		if( RightPage != null )
		{
			// May be null when nothing was built, so nothing is selected.
			Transform tf = TheGrid.GetChild(0);
			if( tf != null )
			{
				GameObject go = tf.gameObject;
				SelectCard( go );
			}
		}
		
		Debug.Log( "openlist stop" );
		if( needConntectPage ) BaseLobbyMode.instance.CloseConnectingPage();
		}
		finally
		{
			// Releases the lock when the routine completes or throws, as well as on the early
			// exits above.
			openListLock = false;
		}
	}
	/// <summary>
	/// Creates the list when it is missing, then deactivates and destroys every tracked card.
	/// Destroy happens at the end of the frame, so SetActive(false) hides the card at once.
	/// </summary>
	public void clearList()
	{
		if( shopList == null ) shopList = new List<GameObject>();
		
		foreach( GameObject go in shopList )
		{
			go.SetActive( false );
			Destroy( go );
		}
		shopList.Clear();
	}

	/// <summary>
	/// Picks the prefab by item type and ignores Pack, Gold, Gem and any other type. The first card
	/// component found decides how the card is set up; a prefab with none of them is destroyed.
	/// </summary>
	public void GenCard( ClientData.ShopItem sitem )
	{
		GameObject card = null;

		if( sitem.type == ShopItemType.Skill )
		{
			card = Instantiate( SkillPrefab ) as GameObject;
		}
		else if( sitem.type == ShopItemType.Item )
		{
			card = Instantiate( ItemPrefab ) as GameObject;
		}
		else if( sitem.type == ShopItemType.Unit )
		{
			card = Instantiate( CardPrefab ) as GameObject;
		}
		else if( sitem.type == ShopItemType.Weapon )
		{
			card =  Instantiate( WeaponPrefab ) as GameObject;
		}
		else
		{
			return;
		}
		
		card.SetActive(true);
		StuffsCard sc = card.GetComponent<StuffsCard>();
		ItemCard item = card.GetComponent<ItemCard>();
		UnitsCard uc = card.GetComponent<UnitsCard>();
		WeaponsCard weapon = card.GetComponent<WeaponsCard>();

		if( sc != null )
		{
			sc.Setup( sitem.id, StuffCardType.OnlyIcon, true );
		}
		else if( item != null )
		{
			item.Setup( sitem.id, StuffCardType.OnlyIcon );
		}
		else if( uc != null )
		{
			uc.parent = this;
			uc.Setup( sitem.id, UnitCardType.onlyhead, true );
		}
		else if( weapon != null )
		{
			weapon.SetUpById( sitem.id, WeaponCardType.store );
		}
		else
		{
			Debug.LogWarning( "Component invalid." );
			Destroy( card );
			return;
		}

		TheGrid.AddChild( card.transform );
		MiscUtilities.ResetLocalTransformation( card.transform );
		
		if( shopList == null ) shopList = new List<GameObject>();
		shopList.Add( card );
	}
	
	/// <summary>
	/// For each zone URL not yet in images, it loads the banner from the disk cache file named
	/// after the URL's hash code, or from the network when no such file exists. Only network loads
	/// are written back to disk. A failed load is logged and leaves no texture, so that zone card
	/// is shown without one. Zone cards are built only after all loads finish.
	/// </summary>
	private IEnumerator downloadPic()
	{
		bool needSave = true;
		string cacheWWW = "file:///" + Application.persistentDataPath + "/basebanner/";
		foreach( ClientData.ActivityStoreZone sitem in ClientData.instance.activityZone )
		{
			var imgUrl = sitem.url;
			// The hash code names the cache file, so two URLs with the same hash would share a
			// file.
			var hashCode = imgUrl.GetHashCode();

			Texture2D tex;
			if( !images.TryGetValue( imgUrl, out tex ) )
			{
				WWW downloader = null;
				if (File.Exists(cacheDir + hashCode))
				{
					downloader = new WWW( cacheWWW + hashCode );
					needSave = false;
				}
				else
				{
					downloader = new WWW( imgUrl );
					needSave = true;
				}
				yield return downloader;

				if( downloader.error == null )
				{
					tex = downloader.texture;
					// The TryGetValue check above keeps a repeated URL from being added twice.
					images.Add( imgUrl, tex );
					if(needSave) 
					{
						BinaryWriter writer = new BinaryWriter(File.OpenWrite(cacheDir + hashCode));
						writer.Write(downloader.bytes);
						writer.Flush();
						writer.Close();
		            }
				}
				else
				{
					Debug.LogWarning( "Download store Img Failed! URL = " + imgUrl );
				}
			}
		}
		
		foreach( ClientData.ActivityStoreZone sitem in ClientData.instance.activityZone )
		{
			SetPhurchaseZone(sitem);
		}

		// The zone list scrolls only with four or more zones.
		ActivityScrollView.enabled = (ClientData.instance.activityZone.Length >= 4);

		ActivityGrid.Reposition();
	}	
	
	/// <summary>
	/// Creates a zone card, gives it this page to call back and the cached banner if one loaded,
	/// and adds it to ActivityGrid. It is tracked in shopList so clearList also removes zone cards.
	/// </summary>
	public void SetPhurchaseZone(ClientData.ActivityStoreZone item)
	{		
		GameObject card = GameObject.Instantiate(PurchaseMainZoneCard) as GameObject;			
		card.SetActive( true );
		PurchaseZoneCard pcard = card.GetComponent<PurchaseZoneCard>();
		pcard.TargetPage = this.gameObject.GetComponent<PurchaseThingsPage>();
		Texture2D tex;
		if( images.TryGetValue( item.url, out tex ) )
		{
			pcard.mapTextureSource = tex;
		}
		pcard.Set(item);
		ActivityGrid.AddChild( card.transform );
		MiscUtilities.ResetLocalTransformation(card.transform);
		if( shopList == null ) shopList = new List<GameObject>();
		shopList.Add( card );
	}
	
	/// <summary>
	/// Switches from the zone picker to the content view, clears the existing cards and loads the
	/// chosen zone's contents; starting by name lets the StopCoroutine above cancel a load already
	/// in progress.
	/// </summary>
	public void ClickActivityZone( int PurchaseZoneID, TimePeriod time = null)
	{	
		this.ActivityZoneId = PurchaseZoneID;
		ActivityZone.SetActive( false );
		ActivityContent.SetActive( true );
		if( time != null ) this.ActivityTime = time;
		clearList();
		StopCoroutine( "SetPurchaseContent" );
		StartCoroutine( SetPurchaseContent( PurchaseZoneID ) );
	}
	
	/// <summary>
	/// Fetches the zone's contents, returning home when nothing comes back. It builds cards in two
	/// passes, so entries with a nonzero limit come first and unlimited ones (limit 0) after; for
	/// example, limits [0, 5, 0, 2] give the order 5, 2, 0, 0. It then selects the first card.
	/// </summary>
	private IEnumerator SetPurchaseContent(int PurchaseZoneID)
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		IEnumerator e = BaseLobbyMode.instance.GetActivityShopContent( PurchaseZoneID, false );
		while( e.MoveNext() ) yield return e.Current;
		if( ClientData.instance.activityContent == null )
		{
			BaseLobbyMode.instance.GoHomePage();
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		
		ClientData.ActivityStoreContent[] targetList = ClientData.instance.activityContent;
		{
			int i  =0;
			while( i < targetList.Length )
			{
				var sitem =  targetList[i];
				if(sitem.limit != 0) SetPurchaseContentCard(sitem);
				++i;
			}
		}
		{
			int i  =0;
			while( i < targetList.Length )
			{
				var sitem =  targetList[i];
				if(sitem.limit == 0) SetPurchaseContentCard(sitem);
				++i;
			}
		}
		TheGrid.Reposition();
		if( RightPage != null )
		{
			Transform tf = TheGrid.GetChild(0);
			// RightPage is shown again here after BackToActivityZone hid it.
			RightPage.gameObject.SetActive(true);
			if( tf != null )
			{
				GameObject go = tf.gameObject;
				SelectCard( go );
			}
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	public void SetPurchaseContentCard( ClientData.ActivityStoreContent sitem )
	{		
		GameObject card = GameObject.Instantiate(PurchaseContent) as GameObject;
		
		card.SetActive( true );
		PurchaseItemCard pcard = card.GetComponent<PurchaseItemCard>();
		pcard.Setup(sitem, ActivityTime);
		
		TheGrid.AddChild( card.transform );
		MiscUtilities.ResetLocalTransformation( card.transform );
		
		if( shopList == null ) shopList = new List<GameObject>();
		shopList.Add( card );
	}

	public void PurchaseGem( string pID )
	{
		// Empty product ids are ignored, and purchases need the client info to be loaded.
		if( string.IsNullOrEmpty( pID ) ) return;
		if( ClientData.instance.clientInfo == null )
		{
			Debug.LogWarning( " ClientData.instance.clientInfo is null!!!" );
			return;
		}
		
		StopCoroutine( "PurchasingGem" );
		StartCoroutine( PurchasingGem( pID ) );	
	}
	
	private IEnumerator PurchasingGem( string pID )
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		IEnumerator e = GameBiller.PurchaseForGHome(pID);
		while( e.MoveNext() ) yield return e.Current;
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	internal Dictionary<string,GameBillerRecord> data = null;

	/// <summary>
	/// Returns true, meaning skip, unless the id contains "gem" (case-sensitive) or "giftbox" (any
	/// case); content is not used.
	/// </summary>
	public static bool FilterIDByStr( string content, string iID )
	{
		return !((iID.Contains("gem")||iID.ToLower().Contains("giftbox")));
	}

	/// <summary>
	/// Removes '/' and splits on '#'. It returns true, meaning skip, only when the first part
	/// equals the item's lowercase type name and BackpackPage.FilterID says so. For example,
	/// "unit#12" leaves a Skill item at false, so it is kept. An empty filter never matches a type
	/// name, so it gives false.
	/// </summary>
	public static bool FilterIDType( string content, ClientData.ShopItem sitem )
	{
		string[] filters = content.Replace( "/", string.Empty ).Split( '#' );

		bool result = true;

		if( filters != null && filters.Length > 0 )
		{
			string sitemType = sitem.type.ToString().ToLower();
			if( sitemType.Equals( filters[0] ) )
			{
				result = BackpackPage.FilterID( content, sitem.id );
			}
			else
			{
				result = false;
			}
		}
		else
		{
			result = false;
		}
		
		return result;
	}

	bool isBuyGemPanelReady = false;
		
	/// <summary>
	/// Runs the trade-page flow again, which refetches the zones and rebuilds the zone picker, and
	/// hides the detail page until a zone is chosen.
	/// </summary>
	public void BackToActivityZone()
	{
		StopCoroutine( "LaunchTutorial" );
		StartCoroutine( LaunchTutorial( "OpenShop_Prize", "Tut/Prize" ) );

		if( RightPage != null ) RightPage.gameObject.SetActive( false );
	}

	/// <summary>
	/// Adds one label per entry of each listed gift box: "gem" entries use the free-gem caption,
	/// and a weapon with exactly one skill (skill_1 set, skill_2 equal to -1) gets a prefix naming
	/// that skill. Labels build up in GiftBoxContentObj until CloseGiftBoxContent destroys them.
	/// </summary>
	public void ShowGiftBoxContent(List<int> GiftBoxIDs)
	{
		GiftBoxContentPage.SetActive(true);
		GiftBoxContentScrollView.ResetPosition();
		for(int i = 0; i<GiftBoxIDs.Count;i++)
		{
			var gitem = ClientData.GetGiftBoxContent(GiftBoxIDs[i]);
			for(int j = 0;j < gitem.value.Length ; j++)
			{
				GameObject card = GameObject.Instantiate(GiftBoxContentLabel) as GameObject;
				UILabel GiftBoxContentLable = card.GetComponent<UILabel>();
				// The label prefab must have a child named "State Label" for the amount text.
				UILabel GiftBoxStateLable = card.transform.Find("State Label").GetComponent<UILabel>();
				if(gitem.value[j].type == "gem")
				{
					GiftBoxContentLable.text = Caption.Get("freegem");
				}
				else
				{
                    string name = string.Empty;
                    if (gitem.value[j].type.ToLower() == "weapon")
                    {
                        var wen = ClientData.instance.weaponDesignTable.GetWeaponDesignData(gitem.value[j].id);

                        if (wen != null && wen.skill_1 != -1 && wen.skill_2 == -1)
                        {
                            name += Caption.Get("Of", new string[] { ClientData.instance.GetAnyName("skill", wen.skill_1) });
                        }
                    }

                    GiftBoxContentLable.text = name + ClientData.instance.GetAnyName(gitem.value[j].type, gitem.value[j].id);
				}
				GiftBoxStateLable.text = "x" + gitem.value[j].amount.ToString();
				GiftBoxContentGrid.AddChild( card.transform );
				card.SetActive( true );
				MiscUtilities.ResetLocalTransformation( card.transform );
				GiftBoxContentObj.Add(card);
			}
		}
		GiftBoxContentGrid.Reposition();
		GiftBoxContentScrollView.ResetPosition();
	}

	/// <summary>
	/// Hides the panel and destroys every label that ShowGiftBoxContent created, so the next call
	/// starts with an empty grid.
	/// </summary>
	public void CloseGiftBoxContent()
	{
		GiftBoxContentPage.SetActive(false);
		foreach( GameObject go in GiftBoxContentObj )
		{
			go.SetActive( false );
			Destroy( go );
		}
		GiftBoxContentObj.Clear();
	}
}
