using UnityEngine;

/// <summary>
/// One reward of a guild dungeon zone: the card of its kind (item, skill, unit or weapon) and the
/// count left. Clicking it opens the queue of players registered for this reward.
/// </summary>
public class UIKnightDungeonRewardInfo : MonoBehaviour
{
	public ItemCard itemCard;
	public StuffsCard skillCard;
	public UnitsCard unitCard;
	public WeaponsCard weaponCard;
	public UILabel numLabel;

	public int zoneId;
	public int itemIndex;
	public string itemType;
	public int itemId;

	void OnClick()
	{
		for (Transform t = transform; t != null; t = t.parent)
		{
			KnightDungeonPage page = t.GetComponent<KnightDungeonPage>();
			if (page != null)
			{
				page.OpenRewardQueuePage(itemType, itemId);
				return;
			}
		}
	}
}
