/*
 * Draws one map cell: a tile sprite placed by height, plus either a number label for a player-side
 * slot or an icon for a unit. Callers set the fields through Create(height, ...) or Reset, and
 * Create() then builds the visuals; a height of 0 hides the tile. spriteNameList is indexed by
 * CellType, so it needs one sprite name per type in enum order.
 */
using UnityEngine;
using System.Collections.Generic;

public class MapCellObject : MonoBehaviour
{
	private enum CellType
	{
		Move,
		Enemy,
		Player,
		Neutral,
		CannotMove ,
	}
	
	public List<string> spriteNameList;
	
	public int height;
	
	public bool isBlock;
	public bool isEnemy;
	public int charaID;
	/// <summary>
	/// Z step per height level: a height of 3 gives depth 2 and z -50.
	/// </summary>
	private float heightOffset = 25f;

	public GameObject cellPrefab;
	public List<UISprite> cellList = new List<UISprite>();
	
	public UILabel charaNumLabel;
	public GameObject charaIcon;
    public UISprite ElemSprite;
	
	public void Create(int _height, bool _isBlock, bool _isEnemy, int _charaID)
	{
		height = _height;
		isBlock= _isBlock;
		isEnemy = _isEnemy;
		charaID = _charaID;
		Create();
	}
	
	/// <summary>
	/// Clears the fields only, with charaID -9999 for no character; nothing is redrawn until Create
	/// runs.
	/// </summary>
	public void Reset()
	{
		height = 0;
		isBlock = false;
		isEnemy = false;
		charaID = -9999;
	}
	
	public void Create()
	{
		this.gameObject.SetActive(true);
		if(height == 0)
		{
			cellPrefab.gameObject.SetActive(false);
			charaIcon.SetActive(false);
			charaNumLabel.gameObject.SetActive(false);
			return;
		}
		
		UISprite cell = cellPrefab.GetComponent<UISprite>();
		cell.depth = height - 1;
		cell.transform.localPosition = new Vector3(0,0,-1f*heightOffset*cell.depth);
		cell.transform.localScale = Vector3.one;
		cell.transform.localRotation = Quaternion.identity;
		cell.gameObject.SetActive(true);
		// Block tiles use the CannotMove sprite and are drawn at 30% opacity.
		cell.spriteName = spriteNameList[isBlock == false ? (int) CellType.Move: (int) CellType.CannotMove];  
		cell.alpha = isBlock == false ? 1 : 0.3f;

		
		charaIcon.SetActive(false);
		charaNumLabel.gameObject.SetActive(false);
		//下面player member中的遊戲對象都是玩家的遊戲物件, enemy 都是打怪物件
		if(charaID < 0) // 帶有數字的blank
		{
			if (charaID == -5) // 模擬redius多出來一圈 // 未知意義 = =+
            {
                // -5 shows "5" on the knight dungeon page and the friend mark on any other page.
                if(UIFrameManager.activePage.positionURL == "/knightspage/knightdungeonpage/")
					charaNumLabel.text = "5";
                else
					charaNumLabel.text = "友";	//friend
				cell.spriteName = spriteNameList[(int) CellType.Player];
			}
			else//模擬增加redius
			{
				// Any other negative ID shows its magnitude, so -3 shows "3".
				charaNumLabel.text = (charaID * -1).ToString();
				cell.spriteName = spriteNameList[(int) CellType.Player];
			}
			
			// The label shares the tile's z but sits one depth above it, so it draws on top.
			charaNumLabel.depth = height ;
			charaNumLabel.transform.localPosition = new Vector3(0,0, -1f*heightOffset*(charaNumLabel.depth-1));
			charaNumLabel.gameObject.SetActive(true );
			
			charaIcon.SetActive(false);
		}
		else if(charaID > 0 || (charaID == 0 && isEnemy))	//id 為0 但是是敵人 超sick
		{
            //放置角色ID圖片 將原本位置調整 並現實玩家

            charaIcon.transform.localPosition = new Vector3(0,0, -1f*heightOffset*(height-1));	// set  charaIcon 高度
			
			// The icon is shown only for enemies; a non-enemy ID just gets the Neutral tile.
			charaIcon.SetActive( isEnemy );
			charaNumLabel.gameObject.SetActive( false );
			
			cell.spriteName = spriteNameList[isEnemy == true ? (int) CellType.Enemy : (int) CellType.Neutral];
            
            //避開球長
            if (charaID == 0 && isEnemy)
            {
                charaIcon.SetActive(false);
                return;
            }
			
			//readID第二步
			UnitDataObject ud = ClientData.GetUnitData(charaID);	//透過charaID取出UnitData 若非球長 則走這邊為UnitDataObject

			if( ud != null )
			{
				ElemSprite.spriteName = UnitsCard.GetElementSpriteName( ud.GetElement());
                // Units of size 3 or more get an icon scaled 1.9 times.
                if (ud.size >= 3)
					charaIcon.transform.localScale = Vector3.one*1.9f;
				else
					charaIcon.transform.localScale = Vector3.one;
			}

		}
	}
	
	private void Start ()
	{
	}
	
	private void Update ()
	{
	}
}
