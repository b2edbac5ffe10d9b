/*
 * Combo counter that adds up damage over a run of hits. Each hit pops the count label and shakes
 * the panel. After 1.8 seconds without a hit, the panel hides and resets. Awake sets the static
 * ins, so GetInstance returns the last panel to wake. UpdateCount takes hits, and Update runs the
 * shake and timeout.
 */
using UnityEngine ;
using Holoville.HOTween ;

public class TotalComboPanel : MonoBehaviour
{
	public UIPanel Panel;
	public UILabel CobmoLabel ;
	public UILabel CobmoCount ;
	public UILabel CaptionLabel ;
	
	private int NormDamage;
	public Vector3 PanelPos ;
	public Vector3 CobmoLabelPos ;
	public Vector3 CobmoCountPos ;
	public Vector3 CaptionLabelPos ;
	
	private float shkTime = 0f ;
	private float CD = 0;

	private int damage = 0;
	private int comboCount = 0;
	
	static TotalComboPanel ins;
	void Awake () 
	{
		ins = this;
		PanelPos = Panel.transform.localPosition ;
		CobmoLabelPos = CobmoLabel.transform.localPosition ;
		CobmoCountPos = CobmoCount.transform.localPosition ;
		CaptionLabelPos = CaptionLabel.transform.localPosition ;
	}
	
	public static TotalComboPanel GetInstance()
	{
		return ins;
	}
	
	/// <summary>
	/// Example: hits of 100 and 250 within 1.8 s show 350 and a count of 2. Each hit restarts the
	/// 1.8 s timer and a 0.3 s shake, and scales the count label from 46.98 to 8.98 over 0.1 s.
	/// </summary>
	public void UpdateCount( int dag ) 
	{
		Transform obj = CobmoCount.gameObject.transform;
		Vector3 TargetV3 = new Vector3(8.98f,8.98f,8.98f);
		obj.localScale = new Vector3(46.98f,46.98f,46.98f);
		HOTween.To(obj, 0.1f, new TweenParms().Ease(EaseType.EaseOutSine).Prop("localScale", TargetV3));
		shkTime = 0.30f;
		Panel.enabled = true;
		
		CD = 1.8f;
		
		damage += dag;
		comboCount++;
		
		CobmoLabel.text = (damage + NormDamage).ToString();
		CobmoCount.text = comboCount.ToString();
	}

	void Update()
	{
		if( CD <= 0 )
		{
			Panel.enabled = false;
		}
		else
		{
			CD -= Time.deltaTime ;
			
			shkTime -= Time.deltaTime ;

			if( shkTime > 0 )
			{
				// Integer Random.Range gives offsets from -20 to 19, or -30 to 29 for the combo
				// label. The count label is not moved.
				Panel.transform.localPosition = PanelPos + new Vector3( Random.Range(-20, 20),Random.Range(-20, 20),0);
				CobmoLabel.transform.localPosition = CobmoLabelPos + new Vector3( Random.Range(-30, 30),Random.Range(-30, 30),0);
				CaptionLabel.transform.localPosition = CaptionLabelPos  + new Vector3( Random.Range(-20, 20),Random.Range(-20, 20),0);
			}
			else
			{
				Panel.transform.localPosition = PanelPos ;
				CobmoLabel.transform.localPosition = CobmoLabelPos ;
				CaptionLabel.transform.localPosition = CaptionLabelPos ;
			}

			// When the timer runs out, the totals reset, so the next hit starts a new combo.
			if( CD <= 0 )
			{
				Panel.enabled = false;
				CD = 0 ;
				damage = 0;
				comboCount = 0;
				NormDamage = 0;
			}
		}
	}
}
