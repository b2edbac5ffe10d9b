/*
 * Drives one store product card. Setup picks a layout from the product ID: IDs containing "gem",
 * or "giftbox" in any case. It fills title, bonus, discount and icon from a GameBillerRecord, sets
 * the price text and starts a countdown. Update recomputes the remaining time each frame from real
 * time elapsed since Setup. PurchaseGem and ShowGiftBoxContent forward to the owning
 * PurchaseThingsPage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PurchaseGemCard : MonoBehaviour
{
	public UILabel TitleLabel;
	
	public UILabel GemAmountLabel;
	
	public UILabel GemBonusLabel;

	public UISprite SpecialIcon;

	public UILabel FirstGemBonusLabel;
	
	public UILabel PriceLabel;

	//好康優惠label
	public UILabel GemDiscountLabel;

	//次標題label.商品簡單說明
	public UILabel SubTitleLabel;

	//作為付費時限顯示區
	public UILabel TimeLeftLabel;

	public UnityEngine.GameObject GiftBoxButton;
	
	private PurchaseThingsPage parent;

	public string productID;

	/// <summary>
	/// Together with ts this forms the countdown: ts is the time left at Setup and setupTime the
	/// realtimeSinceStartup at that moment. While setupTime stays 0, Update does nothing.
	/// </summary>
	private float setupTime;
	private TimeSpan ts;

	private int GemBonus;
	private int FirstGemBonus;

	/// <summary>
	/// Filled from the gift box record's item values and handed to the page when its contents are
	/// shown.
	/// </summary>
	private List<int> GiftBoxIDs = new List<int>();

	// Use this for initialization
	void Start ()
	{
		
	}

	// Update is called once per frame
	void Update ()
	{
		if (setupTime > 0 && TimeLeftLabel != null)
		{
			// Elapsed seconds become ticks before subtracting. E.g. 2.5 s is 2500 ms × 10000 =
			// 25,000,000 ticks off ts.
			float diff = Time.realtimeSinceStartup - setupTime;
			TimeSpan currentTimeSpan = ts.Subtract(new TimeSpan((long)(diff * 1000 * TimeSpan.TicksPerMillisecond)));

			string str = Caption.Get("PurchaseTimeTitleLabel");

			// Only the largest unit is shown. More than 365 days shows the forever caption,
			// otherwise days, hours or minutes. A span under one minute, or one already past zero,
			// shows 0 minutes.
			if (currentTimeSpan.Days > 0)
			{
				if (currentTimeSpan.Days > 365)
				{
					TimeLeftLabel.text = Caption.Get("Forever");
				}
				else
				{
					TimeLeftLabel.text = string.Format("{0} {1}{2}",str , currentTimeSpan.Days, Caption.Get("Days"));
				}
			}
			else 
			{
				if (currentTimeSpan.Hours > 0)
				{
					TimeLeftLabel.text = string.Format("{0} {1}{2}",str, currentTimeSpan.Hours, Caption.Get("Hours"));
				}
				else 
				{
					if (currentTimeSpan.Minutes > 0)
					{
						TimeLeftLabel.text = string.Format("{0} {1}{2}",str, currentTimeSpan.Minutes, Caption.Get("Minutes"));
					}
					else 
					{
						TimeLeftLabel.text = string.Format("{0} {1}{2}",str, 0, Caption.Get("Minutes"));
					}
				}
			}
		}
	}

	public void Setup(PurchaseThingsPage mParent, GameBillerRecord gbcs, string pID, float unitPrice)
	{
		parent = mParent;
	
		productID = pID;
			
		if (pID.Contains("gem"))
		{
			if (gbcs != null && gbcs.items.Length > 0)
			{
				TitleLabel.text = string.Format(Caption.Get("biller_title_gem"), gbcs.items[0].amount);
			}
			else
			{
				TitleLabel.text = "N/A";
			}

			// The predicate accepts only activities of type "gemShpAmountMul"; their value scales
			// gem amounts in thousandths.
			ClientData.ActivityDataObject act = ClientData.instance.GetActivityDataObject(delegate(ClientData.ActivityDataObject data)
	            {
					if (data.type != "gemShpAmountMul")
						return false;
	                return true;
	            } );

			float gembuyBonus = gbcs.items[0].amount;
			bool haveBonus = (act != null && gbcs != null && gbcs.items.Length > 0);
			if (haveBonus)
			{
				// The bonus is the extra gems beyond the base amount. E.g. amount 100 with value
				// 1500 gives floor(100 × 1500 / 1000 − 100) = 50.
				GemBonus = Mathf.FloorToInt((float)gbcs.items[0].amount * (float)act.value / 1000f - (float)gbcs.items[0].amount);
				GemBonusLabel.text = "+" + GemBonus.ToString();

				// gembuyBonus accumulates the total gems (base, activity bonus, first-time bonus)
				// used as the divisor for the discount.
				gembuyBonus += Mathf.FloorToInt((float)gbcs.items[0].amount * (float)act.value / 1000f - (float)gbcs.items[0].amount);
			}
			
			// The first-time bonus applies only while the record has firstTime entries.
			if (FirstGemHasBonus(pID))
			{
				if (gbcs.firstTime.Length != 0)
				{
					FirstGemBonus = Mathf.FloorToInt(gbcs.firstTime[0].amount);
					FirstGemBonusLabel.text = " +" + FirstGemBonus.ToString();
					gembuyBonus += FirstGemBonus;
					FirstGemBonusLabel.gameObject.SetActive(true);
				}
				else
				{
					FirstGemBonusLabel.gameObject.SetActive(false);
				}
			}
			else
			{
				FirstGemBonusLabel.gameObject.SetActive(false);
			}

			GemBonusLabel.gameObject.SetActive(haveBonus);

			float discount = 100f;
			// Price in units divided by total gems, times 10. E.g. money 300, unitPrice 1 and 150
			// total gems give 300 / 150 × 10 = 20.
			float cardprice = gbcs.money / unitPrice;
			discount = (float)cardprice / (float)gembuyBonus * 10f;
			GemDiscountLabel.text = string.Format(Caption.Get("GemDiscountCaption"), discount);
			GemDiscountLabel.gameObject.SetActive(false);

			GiftBoxButton.SetActive(false);
		}
		else if (pID.ToLower().Contains("giftbox"))
		{
			for (int i = 0; i < gbcs.items.Length; i++)
			{
				GiftBoxIDs.Add(gbcs.items[i].value);
			}

            GiftBoxButton.SetActive(true);
			TitleLabel.text = Caption.Get(gbcs.title);
		
			GemBonusLabel.gameObject.SetActive(false);
			GemDiscountLabel.gameObject.SetActive(false);
			FirstGemBonusLabel.gameObject.SetActive(false);

			string path;
			string fileName;
			if (ClientData.extIconsMap.GetPathAndName(IconType.Item, gbcs.icon, out path, out fileName))
			{
				SpecialIcon.atlas = AssetManager.GetInstance().LoadTextureAtlas(path);
				SpecialIcon.spriteName = fileName;
			}
		}

		if (gbcs != null)
		{
			//用索引最後一個符號將 沒有的實數位的0刪掉
			int pIndex = PriceLabel.text.IndexOf('.');

			// Trims trailing decimal zeros from the label text, e.g. "30.00" becomes "30" and
			// "30.50" becomes "30.5".
			if (pIndex != -1 && pIndex + 2 < PriceLabel.text.Length && PriceLabel.text[pIndex + 2] == '0')
			{
				if (PriceLabel.text[pIndex + 1] == '0')
				{
					PriceLabel.text = PriceLabel.text.Substring(0, pIndex);
				}
				else
				{
					PriceLabel.text = PriceLabel.text.Substring(0, pIndex + 2);
				}			
			}
	
			PriceLabel.text = gbcs.moneyStr;

			if (gbcs.timeLeft >= 0 && TimeLeftLabel != null)
			{
				TimeLeftLabel.gameObject.SetActive(true);
				setupTime = Time.realtimeSinceStartup;
				// The TimeSpan constructor reads timeLeft as 100-nanosecond ticks. A negative
				// timeLeft skips this block, so no countdown starts.
				ts = new TimeSpan(gbcs.timeLeft);

				string str = Caption.Get("PurchaseTimeTitleLabel");

				if (ts.Days > 0)
				{
					if (ts.Days > 365)
					{
						TimeLeftLabel.text = Caption.Get("Forever");
					}
					else
					{
						TimeLeftLabel.text = string.Format("{0} {1}{2}",str , ts.Days, Caption.Get("Days"));
					}
				}
				else 
				{
					if (ts.Hours > 0)
					{
						TimeLeftLabel.text = string.Format("{0} {1}{2}",str, ts.Hours, Caption.Get("Hours"));
					}
					else 
					{
						if (ts.Minutes > 0)
						{
							TimeLeftLabel.text = string.Format("{0} {1}{2}",str, ts.Minutes, Caption.Get("Minutes"));
						}
						else 
						{
							TimeLeftLabel.text = string.Format("{0} {1}{2}",str, 0, Caption.Get("Minutes"));
						}
					}
				}
			}
		}

	}

	/// <summary>
	/// Also true when GemBuyCounts is null or has no entry for the product, so an unknown history
	/// counts as a first purchase.
	/// </summary>
	public bool FirstGemHasBonus(string pid)
	{
		if (GameBiller.GemBuyCounts != null && GameBiller.GemBuyCounts.ContainsKey(pid) && GameBiller.GemBuyCounts[pid] >= 1)
		{
			return false;
		}

		return true;
	}

	public void PurchaseGem()
	{
		parent.PurchaseGem(productID);
	}
	
	public void ShowGiftBoxContent()
	{
		parent.ShowGiftBoxContent(GiftBoxIDs);
	}

}
