using UnityEngine;

/// <summary>
/// One row of the promotion (class change) conditions: an item or a currency, the amount owned
/// against the amount needed, and a mark that shows when the player has enough.
/// </summary>
public class PromotionCard : MonoBehaviour
{
	public ItemCard itemCard;
	public UILabel NumLabel;
	public UISprite ReachSprite;

	/// <summary>
	/// The reach mark is shown only when the condition is met.
	/// </summary>
	public static void SetReach(bool reached, UISprite reachSprite)
	{
		if (reachSprite == null)
		{
			return;
		}
		reachSprite.gameObject.SetActive(reached);
	}

	public void Setup(int itemID, int needNum)
	{
		if (itemCard != null)
		{
			itemCard.Setup(itemID, StuffCardType.OnlyIcon);
		}
		ShowNum(ClientData.instance.GetItemNum(itemID), needNum);
	}

	/// <summary>
	/// type is "gold", "gem" or "karma".
	/// </summary>
	public void SetupCurrency(string type, int needNum)
	{
		if (itemCard != null)
		{
			itemCard.SetupCurrency(type);
		}
		ShowNum(ClientData.instance.GetAnyNum(type, 0), needNum);
	}

	private void ShowNum(int haveNum, int needNum)
	{
		if (NumLabel != null)
		{
			NumLabel.text = haveNum.ToString() + "/" + needNum.ToString();
		}
		SetReach(haveNum >= needNum, ReachSprite);
	}
}
