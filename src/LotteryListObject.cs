/*
 * Serializable data holder for one lottery listing. It has an id, banner and page URLs, a caption,
 * a coin type and count, comboAmount, a pickUpInfos list, a daily maximum and count, and an
 * onlyPayment flag. It carries no logic.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class LotteryListObject
{
	public int lotteryID { get; set; }

	public string bannerURL { get; set; }

	public string URL { get; set; }

	public string caption { get; set; }

	public string coinType { get; set; }

	public int coinNum { get; set; }

	public int comboAmount { get; set; }

	public List<int> pickUpInfos { get; set; }

	public int dailyMax { get; set; }

	public bool onlyPayment { get; set; }

	public int dailyCount { get; set; }

	public LotteryListObject()
	{
	}
}
