/*
 * Shows one selectable recovery option. Setup stores an id and an object type, and OnEnable uses
 * them to draw the card: the item icon appears only for Item or Gem entries. Select swaps the
 * background sprite.
 */
using UnityEngine;


public class APRecoverCard : MonoBehaviour
{

	public ItemCard itemObj;

	public UISprite bgSprite;

	public UILabel nameLabel;


	public int id;

	public ObjectType type;


	// Use this for initialization
	void Start()
	{

	}

	// Update is called once per frame

	void Update()
	{

	}

	public void Setup(int _id, ObjectType _type)
	{
		id = _id;
		type = _type;
	}

	public void Select(bool isSelected)
	{
		if (isSelected)
			bgSprite.spriteName = "board_00";
		else
			bgSprite.spriteName = "board_00_1";
	}

	/// <summary>
	/// Reads id and type, so Setup has to run before the card is enabled for it to draw the right
	/// entry; each re-enable redraws it.
	/// </summary>
	void OnEnable()
	{
		itemObj.gameObject.SetActive((type == ObjectType.Item || type == ObjectType.Gem));

		if (type == ObjectType.Item)
		{
			itemObj.Setup(id, StuffCardType.OnlyIcon);
		}
		else if (type == ObjectType.Gem)
		{
			itemObj.SetupCurrency("gem");
			nameLabel.text = Caption.Get("Gem");
		}

	}
}
