/*
 * Shows the results of a gacha draw as a grid of pooled result cards. Setup fills the cards from
 * the server response. OnOpen then starts a coroutine that shows only the cards given an id and
 * repositions the grid, with a connecting page up while it runs. The pool keeps defaultSize cards,
 * and OnClose destroys any extra cards made for larger draws. Setup must run before OnOpen,
 * because InitialCards creates the list that openList and OnClose read.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class GachaResultPage : UIFramePage 
{
	public UILabel		titleLabel;
	public UIScrollView	theScroll;
	public UIGrid		theGrid;
	public GameObject	resultObject;
	
	List<GachaResultCard> resultUnits;
	/// <summary>
	/// Number of cards kept in the pool between openings; InitialCards creates this many on its
	/// first call.
	/// </summary>
	int defaultSize = 10;

	public override void OnOpen(string[] param)
	{
		OpenList();

		base.OnOpen(param);
	}

	public override void OnClose()
	{
		// Trims the pool back to defaultSize. For example, with 12 cards, those at indices 10 and
		// 11 are destroyed and removed, leaving 10.
		if(resultUnits.Count > defaultSize)
		{
			for(int i =defaultSize; i < resultUnits.Count; i++)
			{
				Destroy(resultUnits[i].gameObject);
			}
			resultUnits.RemoveRange(defaultSize, resultUnits.Count - defaultSize);
		}

		base.OnClose();
	}
	
	public void ClosePage()
	{
		ButtonSFX.ins.Close();
		
		// If the gacha page is still open, its wheel model is reopened before this page's URL
		// closes.
		if(BaseLobbyMode.instance.IsGachaPageOpen())
		{
			GachaContentPage gpage = BaseLobbyMode.instance.GetGachaPage();
			gpage.gachaShowWheel.OpenModel();
		}

		UIFrameManager.CloseURL(URL);
	}
	
	public void Setup(List<LotteryResponseData> inputResult, List<UnitObject> oldUnits, List<UnitLibraryObj> oldLibrary, bool isOpenResult = true , bool isUseItem = false)
	{	
		UIGachaWeaponPanel.Close();

		BaseLobbyMode.instance.isShowSkipResult = isOpenResult;

		BaseLobbyMode.instance.SetTriggerSkip( false );

		InitialCards(inputResult.Count);

		// Running limit count per unit id across this draw, so repeated copies of one unit in a
		// single result keep counting up.
		Dictionary<int,int> unitLimit = new Dictionary<int, int>();
		for ( int i = 0; i < inputResult.Count; ++i )
		{
			ObjectType type = (ObjectType)inputResult[i].type;
			int id = inputResult[ i ].id;
			int limitValue = 0;
			bool isNew = false;
			bool isFull = false;
			UnitObject oldData;
			if ( type == ObjectType.Unit ) { //unit case
				 id = inputResult[i].id;
				 limitValue = 0;
				 isNew = !oldLibrary.Exists( x => ( x.id == id ) );
				 isFull = false;

				oldData = oldUnits.Find(x=> ( x.id == id ));

				// Worked example: an owned unit with limit 2 starts at 3, or at 2 when isUseItem
				// is set, and a second copy in the same draw raises it to 4. An unowned unit
				// starts at 0.
				if(!unitLimit.ContainsKey(id))
				{
					if(oldData != null)
					{
						if(isUseItem)
							unitLimit.Add(id,oldData.limit);
						else
							unitLimit.Add(id,oldData.limit + 1);

					}
					else{
						unitLimit.Add(id, 0);
					}
				}
				else
				{
					unitLimit[id] ++;
				}			

				// Once the count minus one reaches 6, the card is marked full and its limit is
				// capped at 6. A count of 7 gives limit 6 and full; a count of 6 gives limit 6 and
				// not full.
				if(unitLimit[id] - 1>= 6)
				{
					isFull = true;
					limitValue = 6;
				}
				else
				{
					isFull = false;
					limitValue = unitLimit[id];
				}
			
				if(i < resultUnits.Count)
				{
					resultUnits[i].id = id;
					resultUnits[i].type = type;
					resultUnits[i].limit = limitValue;
					resultUnits[i].isNew = isNew;
					resultUnits[i].isFull = isFull;
				}
			}
			else if(type == ObjectType.Skill || type == ObjectType.Item )
			{
				resultUnits[ i ].id = inputResult[i].id;
				resultUnits[ i ].type = type;
				resultUnits[ i ].amount = inputResult[i].amount;
			}
			else if ( type == ObjectType.Weapon )
			{
				resultUnits[ i ].id = inputResult[i].id;
				resultUnits[ i ].type = type;
				resultUnits[ i ].amount = inputResult[i].amount;
				resultUnits[ i ].weaponUUID = inputResult[i].otherResult;
			}
		}
	}

	/// <summary>
	/// Ensures at least size cards exist. It then hides every card and sets its id to -1, so
	/// openList only shows the cards that Setup fills.
	/// </summary>
	void InitialCards(int size)
	{
		if(resultUnits == null)
		{
			resultUnits = new List<GachaResultCard>();
			for(int i=0; i < defaultSize;i++)
			{
				CreateResultPrefab();
			}
		}

		if(size > defaultSize)
		{
			if(resultUnits.Count < size)
			{
				int diff = size - resultUnits.Count;
				for(int i=0; i < diff;i++)
				{
					CreateResultPrefab();
				}
			}
		}

		for(int i=0;i < resultUnits.Count;i++)
		{
			resultUnits[i].gameObject.SetActive(false);
			resultUnits[i].id = -1;
		}
	}

	void CreateResultPrefab()
	{
		GameObject newResult = Instantiate(resultObject) as GameObject;
		// Parenting the card under the grid lets the grid's reposition lay it out.
		theGrid.AddChild(newResult.transform,false);
		
		MiscUtilities.ResetLocalTransformation(newResult.transform);
		GachaResultCard card = newResult.GetComponent<GachaResultCard>();
		if(card != null)
		{
			resultUnits.Add(card);
		}
	}

	#region open list

	void OpenList()
	{
		titleLabel.text = Caption.Get("skip_gacha_title");
		CoroutineHub.GetInstance().StartCoroutine( openList() );
	}

	IEnumerator openList()
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		theScroll.ResetPosition();

		// A frame is yielded after every tenth shown card, so activation is spread across frames.
		for(int i = 0; i < resultUnits.Count;i++)
		{
			if(resultUnits[i].id == -1)
				resultUnits[i].gameObject.SetActive(false);
			else
			{
				resultUnits[i].gameObject.SetActive(true);
				if(i%10 ==0)
					yield return null;
			}
		}

		 // One frame passes between activation, grid repositioning and the scroll reset, so each
		 // step sees the previous one applied.
		 yield return null;
		theGrid.repositionNow = true;
		 yield return null;
		theScroll.ResetPosition();
		 yield return null;

		List<Transform> resultCardList = theGrid.GetChildList();
		for(int i =0; i<resultCardList.Count; i++)
		{
			GachaResultCard grCard = resultCardList[i].GetComponent<GachaResultCard>();
			if(grCard == null)
				continue;
			grCard.gameObject.SetActive(false);
			// Every fifth card stays hidden for one frame before it is re-enabled; the other cards
			// are toggled off and on within the same frame.
			if(i%5==0)
				yield return null;
			grCard.gameObject.SetActive(true);
		}

		// The connecting page closes only after both passes have finished.
		BaseLobbyMode.instance.CloseConnectingPage( );
	}
	#endregion
}
