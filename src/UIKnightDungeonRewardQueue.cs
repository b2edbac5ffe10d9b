using UnityEngine;

/// <summary>
/// One player in the queue registered for a guild dungeon reward: place, leader unit and name.
/// </summary>
public class UIKnightDungeonRewardQueue : MonoBehaviour
{
	public UILabel rankNumLabel;
	public UnitsCard unitCard;
	public UILabel playerNameLabel;
}
