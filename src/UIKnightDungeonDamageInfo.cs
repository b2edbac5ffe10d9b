using UnityEngine;

/// <summary>
/// One row of the guild dungeon damage ranking: rank, leader unit, player, zone and damage (the
/// bar is the share of the top damage).
/// </summary>
public class UIKnightDungeonDamageInfo : MonoBehaviour
{
	public UILabel rankNumLabel;
	public UnitsCard unitCard;
	public UILabel playerNameLabel;
	public UILabel nameLabel;
	public UILabel damageNumLabel;
	public UIProgressBar damageBar;
}
