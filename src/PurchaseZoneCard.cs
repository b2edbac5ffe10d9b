/*
 * One activity-zone button on the purchase page. Set copies the zone's dates and name. Update
 * refreshes the countdown and shows MapTexture only once mapTextureSource is assigned. Click
 * enters the zone on TargetPage only while approximate server time is inside the period.
 */
using System;

using UnityEngine;

public class PurchaseZoneCard : MonoBehaviour {

	public PurchaseThingsPage TargetPage;
	public UILabel NameLabel;
	public UILabel TimeLabel;
	public UITexture MapTexture;
	
	[SerializeField]
	private int purchaseActivityID;
	[HideInInspector]
	public Texture2D mapTextureSource;
	
	TimePeriod time = new TimePeriod();
	
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () 
	{
		ShowLeftTime();

		if (MapTexture != null && mapTextureSource != null)
		{
			MapTexture.gameObject.SetActive(true);
			MapTexture.mainTexture = mapTextureSource;
		}
		else if(MapTexture != null)
		{
			MapTexture.gameObject.SetActive(false);
		}
	}
	
	public void Set(ClientData.ActivityStoreZone data)
	{
		time.dateBegin = data.beginTime;
		time.dateEnd = data.endTime;
		// Every zone's period is given an end hour of 24.
		time.hourEnd = 24;

		NameLabel.text = Caption.Get(data.name);
		purchaseActivityID = data.id;
	}
	
	public void EnterSection()
	{
		// The stored zone ID and its period are passed to the page.
		TargetPage.ClickActivityZone(purchaseActivityID, time);
	}
	
	void ShowLeftTime()
	{
		// A period with both dates null or both empty shows the forever caption. A period that is
		// not current shows the OutOfTime caption.
		if ((time.dateBegin == null && time.dateEnd == null) || ((time.dateBegin == string.Empty && time.dateEnd == string.Empty)))
		{
			TimeLabel.text = Caption.Get("Forever");
		}
		else
		{
			DateTime tt = ClientData.GetApproxServerTime();
			
			if (time.IsInTime(tt))
			{
				TimeSpan ts = time.GetEndTime() - tt;
				
				if (ts.Days > 365)
				{
					TimeLabel.text = Caption.Get("Forever");
				}
				else if (ts.Days != 0)
				{
					TimeLabel.text = ts.Days.ToString() + Caption.Get("Days");
				}
				else if (ts.Hours != 0)
				{
					TimeLabel.text = ts.Hours.ToString() + Caption.Get("Hours");
				}
				else
				{
					TimeLabel.text = ts.Minutes.ToString() + Caption.Get("Minutes");
				}
			}
			else
			{
				TimeLabel.text = Caption.Get("OutOfTime");
			}
		}
	}

	public void Click()
	{
		DateTime nowTime = ClientData.GetApproxServerTime();
		// Clicks outside the period do nothing.
		if (time.IsInTime(nowTime))
		{
			EnterSection();
		}
	}
}
