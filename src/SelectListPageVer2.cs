using UnityEngine;

public class SelectListPageVer2 : SelectListPage {

	public UILabel titleLabel;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	/// <summary>
	/// Sets the title from the item's caption name before the base opens the page; a missing name
	/// becomes an empty string.
	/// </summary>
	public override void OnOpen (string[] param)
	{
		string itemName = Caption.GetItemCaption (ShopItemType.Item, itemID, CaptionType.Name);
		if (itemName == null)
			itemName = string.Empty;
		titleLabel.text = Caption.Get ("UseItemTitleWithName", itemName);
		
		base.OnOpen (param);
	}
}
