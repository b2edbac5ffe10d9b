/*
 * Animates one team member's experience gain after a battle. Setup loads the unit's level, bar
 * ratio and level cap, then SetExp or AddExp splits the gain into per-level segments queued in
 * preExpList and starts a delayed coroutine. Once that coroutine sets IsStart, Update drains
 * ExpAddValue into ExpBar each frame, wrapping the bar and calling LevelUp whenever it fills. The
 * static tween helpers are also used by the result screen.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;
using System.Collections.Generic;


public class UIAddExpCard : MonoBehaviour {
	public UILabel ShowAddExpLabel;
	public UILabel LV;
	public UILabel Name;
	
	public int unitID;
	public int Level = 1;
	public float Exp;
	public float ExpAddValue = 0.25f;
	public int ExpGetValue = 100;
	
	public UIPanel LevelUP;
	public UIProgressBar ExpBar;
	public UISprite preExpBar;
	
	public UnitsCard unitThumb;
	public UIStarCount Stars;
	
	/// <summary>
	/// Bar segments still to fill: a 1 for each whole level the gain crosses, then the leftover
	/// fraction; preExpBar shows the head.
	/// </summary>
	private List<float> preExpList = new List<float>();
	
	private bool IsStart;
	private float Delay;
	
	void Start()
	{
		ShowAddExpLabel.text = ExpGetValue.ToString();
		LV.text = Level.ToString();
		LevelUP.gameObject.SetActive(false);
	}
	
	/// <summary>
	/// Stays 0 until Setup runs, so AddExp would treat any level of zero or more as capped.
	/// </summary>
	private int lvCap;
	public void Setup(int id)
	{
		unitID = id;
		UnitObject uo = ClientData.instance.UserData.GetUnitObjByID(unitID);
		unitThumb.Setup(unitID,UnitCardType.onlyhead,false,false,string.Empty,null,null);
		
		Name.text = uo.GetLocalName();
		
		Level        = uo.GetLv();
		LV.text      = Level.ToString();
		ExpBar.value = uo.GetExpAsRatio();
		
		// reset lv-cap.
		UnitDataObject data = ClientData.GetUnitData (unitID);
		// Example: limit 2 and levelCap 50 give a cap of 2*5+50 = 60.
		lvCap = uo.limit * 5 + data.levelCap;
	}
	
	public void SetExp(int e, float delay)
	{
		ExpGetValue = e;
		ShowAddExpLabel.text = e.ToString();
		AddExp(e, delay);
	}
	
	/// <summary>
	/// Needs Setup first. Example: bar at 0.8 and a gain ratio of 0.5 give tempExp 1.3, so
	/// preExpList becomes [1, 0.3] and preExpBar starts full.
	/// </summary>
	public void AddExp(int e, float delay)
	{	
		Delay = delay;
		UnitObject uo = ClientData.instance.UserData.GetUnitObjByID(unitID);
		ExpAddValue = uo.GetLvDiffRatio (e);
		
		if(uo.GetLv() >= lvCap)
		{
			ExpAddValue = 0;
			e = 0;
		}
		
		float tempExp = ExpBar.value + ExpAddValue;
		while(tempExp>1)
		{
			preExpList.Add(1);
			tempExp--;
		}
		preExpList.Add(tempExp);
		preExpBar.fillAmount = preExpList[0];
		
		StartCoroutine(_AddExp());
	}
	
	/// <summary>
	/// The delay lets cards start one after another; Update moves nothing until IsStart is set
	/// here.
	/// </summary>
	private IEnumerator _AddExp()
	{
		yield return new WaitForSeconds(Delay);
		
		IsStart = true;
		ShowAddExpLabel.gameObject.SetActive(true);
			
		yield return null;
	}
	
	void Update () {
		if(IsStart)
		{
			if(ExpAddValue>0)
			{
				// Fills about 1.01 bar widths per second whatever the frame rate.
				float tempAdd = Time.deltaTime*1.01f;
				ExpAddValue -= tempAdd;
				// Trims the last step to what remained: 0.02 left and deltaTime 0.033 give
				// ExpAddValue -0.0133, so tempAdd becomes 0.02.
				if(ExpAddValue<0)
					tempAdd+=ExpAddValue;
				// Near-full counts as full so float rounding can't strand the bar just under 1;
				// the overshoot carries into the next level.
				if(ExpBar.value + tempAdd>=0.999999f)
				{
					ExpBar.value = ExpBar.value + tempAdd - 1;
					preExpList.RemoveAt(0);	
					if(preExpList.Count>0)
					{
						preExpBar.fillAmount = preExpList[0];	
					}
					else
					{
						preExpBar.fillAmount = 0;
					}
					
					LevelUp();
				}
				else
				{
					ExpBar.value += tempAdd;
					if(!HOTween.IsTweening(LevelUP))
						LevelUP.gameObject.SetActive(false);
				}
			}	
		}
	}
	
	private void LevelUp()
	{
		// Reaching the cap drops the rest of the gain, so the bar stops where it is.
		if((++Level) >= lvCap)
			ExpAddValue = 0;
		
		SystemSFX.GetInstance().Play("SFX/System/ok");
		
		LevelUP.gameObject.SetActive(true);
		LV.text = Level.ToString();
		UIPanel up = LevelUP;
		
		up.alpha = 0;
		
		TweenParms tp = new TweenParms();
		tp.Ease(EaseType.Linear);
		tp.Prop("alpha",1);
		HOTween.To (up,0.15f, tp);
		
		// The first position tween targets the stored position after the panel is dropped 100
		// units, so it slides up into place.
		Vector3 v = up.transform.localPosition;
		tp = new TweenParms();
		tp.Ease(EaseType.EaseInOutSine);
		tp.Prop("localPosition",v);
		v.y -= 100;
		up.transform.localPosition = v;
		HOTween.To (up.transform,0.15f, tp);
		
		tp = new TweenParms();
		tp.Ease(EaseType.Linear);
		tp.Prop("alpha",0);
		tp.Delay(0.3f);
		HOTween.To (up,0.15f, tp);
		
		// v is read after the drop, so adding 100 makes this delayed tween target the starting
		// position again.
		v = up.transform.localPosition;
		tp = new TweenParms();
		tp.Ease(EaseType.EaseInOutSine);
		v.y += 100;
		tp.Delay(0.3f);
		tp.Prop("localPosition",v);
		HOTween.To (up.transform,0.15f, tp);
	}
	
	public static void TweenIn(UILabel p)
	{
		
		SystemSFX.GetInstance().Play("SFX/System/bell");
		p.alpha = 0;
		
		TweenParms tp = new TweenParms();
		tp.Ease(EaseType.Linear);
		tp.Prop("alpha",1);
		HOTween.To (p,0.15f, tp);
		
		Vector3 v = p.transform.localPosition;
		tp = new TweenParms();
		tp.Ease(EaseType.EaseInOutSine);
		tp.Prop("localPosition",v);
		v.y -= 100;
		p.transform.localPosition = v;
		HOTween.To (p.transform,0.15f, tp);
	}
	public static void TweenIn(UIWidget p)
	{
		
		SystemSFX.GetInstance().Play("SFX/System/bell");
		p.alpha = 0;
		
		TweenParms tp = new TweenParms();
		tp.Ease(EaseType.Linear);
		tp.Prop("alpha",1);
		HOTween.To (p,0.15f, tp);
		
		Vector3 v = p.transform.localPosition;
		tp = new TweenParms();
		tp.Ease(EaseType.EaseInOutSine);
		tp.Prop("localPosition",v);
		v.y -= 100;
		p.transform.localPosition = v;
		HOTween.To (p.transform,0.15f, tp);
	}
	
	/// <summary>
	/// Fades out while rising 100 units, leaving the label displaced from where it started.
	/// </summary>
	public static void TweenFade(UILabel p)
	{
		TweenParms tp = new TweenParms();
		tp.Ease(EaseType.Linear);
		tp.Prop("alpha",0);
		HOTween.To (p,0.15f, tp);
		
		Vector3 v = p.transform.localPosition;
		tp = new TweenParms();
		tp.Ease(EaseType.EaseInOutSine);
		v.y +=100;
		tp.Prop("localPosition",v);
		HOTween.To (p.transform,0.15f, tp);
	}
}
