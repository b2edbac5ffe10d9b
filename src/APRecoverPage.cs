/*
 * Restores the player's AP by letting them pick one card, either a consumable item or the gem
 * option, and confirm its use. OnOpen sets the AP target and an optional URL to close. Initialize
 * then shows either the card list or a shop prompt, depending on whether the player has a potion
 * or gems. Cards are built once into itemUnits, and a coroutine hides the ones the player cannot
 * use before laying out the grid over several frames. Selecting a card enables confirm, UseItem
 * asks for confirmation, and CommitUseItem runs the use and then hides the page or rebuilds the
 * list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class APRecoverPage : UIFramePage {
	public UILabel	titleLabel;
		
	public UIScrollView theScroll;
	public UIGrid theGrid;
	public GameObject itemObject;
	public UILabel noItemTip;
	public UIButton confirmButton;
	public UIButton goShopButton;

	/// <summary>
	/// AP threshold that CommitUseItem checks before hiding the page; it starts at the user's AP
	/// max and param[3] can replace it.
	/// </summary>
	int needAP;
	/// <summary>
	/// Page URL taken from param[2]; GoShop closes it before going to the shop, and it stays empty
	/// when fewer than three params are given.
	/// </summary>
	string needCloseURL;
		
	APRecoverCard currentCard;
	List<APRecoverCard> itemUnits;
	/// <summary>
	/// Card count: indexes 0 to defaultSize-2 are item slots and the last index is the single gem
	/// slot.
	/// </summary>
	private int defaultSize = 4;

	public override void OnOpen(string[] param)
	{
		needAP = ClientData.instance.UserData.GetAPMax();
		needCloseURL = string.Empty;
		// Only param[2] and param[3] are read here, and each only when the array is long enough.
		if(param.Length > 2)
		{
			needCloseURL = param[2];
		}
		if(param.Length > 3)
		{
			needAP = NgConvert.ToInt( param[3], needAP );
		}
		
		Initialize();
		
		base.OnOpen(param);
	}
		
	public override void OnClose()
	{
		base.OnClose();
	}
	
	void Initialize()
	{
		// The list is shown when there is a potion or at least one gem; otherwise only the tip and
		// the shop button remain.
		if(ClientData.instance.HasPotion() || ClientData.instance.UserData.gem > 0)
		{
			noItemTip.gameObject.SetActive(false);
			confirmButton.gameObject.SetActive(true);
			goShopButton.gameObject.SetActive(false);
			theGrid.gameObject.SetActive(true);
			
			InitialCards();
			OpenList();
						
			// Confirm stays disabled until OnSelectItem picks a card.
			confirmButton.isEnabled = false;
		}
		else
		{
			noItemTip.gameObject.SetActive(true);
			confirmButton.gameObject.SetActive(false);
			goShopButton.gameObject.SetActive(true);
			theGrid.gameObject.SetActive(false);
		}	
	}
	
	// When the Return Button pressed 
	public void ClosePage()
	{
		ButtonSFX.ins.Close();
		
		// When the gacha page is open, its wheel model is reopened before this page closes.
		if(BaseLobbyMode.instance.IsGachaPageOpen())
		{
			GachaContentPage page = BaseLobbyMode.instance.GetGachaPage();
			page.gachaShowWheel.OpenModel();
		}
		
		UIFrameManager.CloseURL(URL);
	}
	
	void InitialCards()
	{
		// Cards are instantiated only on the first call, and later calls such as the one after an
		// item use reuse them.
		if( itemUnits == null )
		{
			itemUnits = new List<APRecoverCard>();
			
			for( int i = 0; i < defaultSize; ++i )
			{
				CreateItemPrefab();
			}
		}
		
		// initialize itemCards
		for( int i = 0; i < defaultSize - 1; ++i )
		{
			itemUnits[i].gameObject.SetActive(false);
			// With defaultSize 4, cards 0, 1 and 2 get Setup with their own index as Items, and
			// card 3 gets Setup(0, Gem).
			itemUnits[i].Setup(i, ObjectType.Item);
		}
		// if you have gem, gem is last
		itemUnits[defaultSize-1].Setup(0, ObjectType.Gem);

		// Every card is deselected and shown here; openList then hides the ones the player cannot
		// use.
		for( int i = 0; i < defaultSize; ++i )
		{
			itemUnits[i].Select(false);
			itemUnits[i].gameObject.SetActive(true);
		}
	}

	void CreateItemPrefab()
	{
		// Each clone is parented to the grid with its local transform reset, and it is kept only
		// if it has an APRecoverCard.
		GameObject newItem = GameObject.Instantiate(itemObject) as GameObject;
		theGrid.AddChild( newItem.transform, false );
		MiscUtilities.ResetLocalTransformation( newItem.transform );

		APRecoverCard unit = newItem.GetComponent<APRecoverCard>();
		if( unit != null)
		{
			itemUnits.Add(unit);
		}
	}
	
	void OpenList()
	{
		titleLabel.text = Caption.Get("APRecoverPageTitle");
		
		CoroutineHub.GetInstance().StartCoroutine(openList());
	}
	
	private IEnumerator openList()
	{
		// The connecting page covers the whole multi-frame layout and is closed at the end of the
		// coroutine.
		BaseLobbyMode.instance.OpenConnectingPage();
		
		currentCard = null;

		theScroll.ResetPosition();
		
		for( int i = 0; i < itemUnits.Count; ++i )
		{
			if( itemUnits[i].type == ObjectType.Item)
			{
				// An item card is hidden when its id is -1 or the player holds fewer than one of
				// it; the gem card is hidden when gems are below 1.
				if( itemUnits[i].id == -1)
				{
					itemUnits[i].gameObject.SetActive(false);
					continue;
				}
				else
				{
					if( ClientData.instance.GetItemNum( itemUnits[i].id ) < 1)
					{
						itemUnits[i].gameObject.SetActive(false);
						continue;
					}
				}
			}
			else if( itemUnits[i].type == ObjectType.Gem )
			{
				if( ClientData.instance.UserData.gem < 1)
				{
					itemUnits[i].gameObject.SetActive(false);
					continue;
				}
			}
			
			itemUnits[i].gameObject.SetActive(true);
						
			// Waits a frame at indexes 0, 10, 20 and so on, so with four cards only index 0
			// yields.
			if( i%10 == 0 )
				yield return null;
		}
		
		yield return null;
		
		// The grid repositions first and a frame passes, so the scroll reset that follows works on
		// the new layout.
		theGrid.repositionNow = true;

		yield return null;
		
		theScroll.ResetPosition();
		
		yield return null;
		
		List<Transform> list = theGrid.GetChildList();
		for (int i = 0; i < list.Count; ++i)
		{
			APRecoverCard card = list[i].GetComponent<APRecoverCard>();
			if (card == null)
				continue;

			// turn off/on is needed for collider recaculation
			card.gameObject.SetActive(false);
			// Each card is switched off and on again; at every fifth child index a frame passes
			// between the two.
			if (i % 5 == 0)
				yield return null;
			
			card.gameObject.SetActive(true);
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	public void OnSelectItem(APRecoverCard apRecoverCard)
	{
		// Picking the card that is already selected changes nothing.
		if(currentCard == apRecoverCard)
			return;
			
		if(currentCard != null)
			currentCard.Select(false);
		
		currentCard = apRecoverCard;
		currentCard.Select(true);
		
		confirmButton.isEnabled = true;
	}
	
	// use item button
	public void UseItem()
	{
		// Does nothing when no card is selected or the selected item card has a negative id.
		if(currentCard == null || ( currentCard.type == ObjectType.Item && currentCard.id < 0 ))
		{
			return;
		}
		
		BaseLobbyMode.instance.OpenMsg(Caption.Get("ConfirmItemUseTitle"),
									   Caption.Get("APRecoverMessageContent", currentCard.nameLabel.text ),
									   new MessagePage.Callback(AcceptUseItem));
	}
	
	public void AcceptUseItem(GameObject go)
	{
		// The callback receives the message page's GameObject; without a MessagePage component it
		// only logs a warning.
		MessagePage msg = go.GetComponent<MessagePage>();
		if( msg == null)
		{
			Debug.LogWarning("Wrong type. MessagePage is missing");
			return;
		}
		
		StopCoroutine("CommitUseItem");
		StartCoroutine(CommitUseItem());
	}
	
	public void GoShop()
	{
		// Closes the caller's page if one was given, hides this page, closes the active page and
		// then goes to the gem shop.
		if(!string.IsNullOrEmpty(needCloseURL))
		{
			UIFrameManager.CloseURL(needCloseURL);
		}
		gameObject.SetActive(false);
		UIFrameManager.CloseURL(UIFrameManager.activePage.positionURL);
		UIFrameManager.GoURL("/shoppage/gem");
	}
	
	
	
	private IEnumerator CommitUseItem()
	{
		// The same guard as UseItem runs again when the commit starts.
		if(currentCard == null || ( currentCard.type == ObjectType.Item && currentCard.id < 0 ))
		{
			yield break;
		}
		
		BaseLobbyMode.instance.OpenConnectingPage();
		
		if(currentCard.type == ObjectType.Item)
		{
			IEnumerator step = BaseLobbyMode.instance.UseItem( currentCard.id, 1, "use");
			// The inner enumerator is stepped by hand and each value it yields is passed on, so
			// its waits take effect in this coroutine.
			while( step.MoveNext() )
				yield return step.Current;
		}
		else if( currentCard.type == ObjectType.Gem )
		{
			IEnumerator step = BaseLobbyMode.instance.UseGemToRecoveryAP();
			while( step.MoveNext() )
				yield return step.Current;
		}

		// With needAP 100, an AP of 80 after the use leads to Initialize rebuilding the list,
		// while 100 hides the page.
		if( ClientData.instance.UserData.GetAP() >= needAP)
		{
			gameObject.SetActive(false);
        } else {
            Initialize();
        }

        BaseLobbyMode.instance.CloseConnectingPage();
    }
}
