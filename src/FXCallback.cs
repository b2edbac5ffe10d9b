/*
 * Base for effects that report a hit. Quake shakes the main camera when a SceneController exists,
 * and Update forces IsHit once LimitTime seconds (4 by default) pass with no hit.
 */
using UnityEngine;
using Holoville.HOTween;
using Holoville.HOTween.Plugins;

public class FXCallback : MonoBehaviour {
	public Unit Target;
	public Unit Caster;
	public Grid TargetGrid;
	private float time;
	public Transform casterPos;
	public Transform targetPos;
	public bool IsHit;
	
	public float LimitTime = 4.0f;
	public void Quake()
	{
		if(SceneController.GetInstance()!=null)
		{
			SceneController.GetInstance().MainCamera.Shake();
		}
		
	}
	
	public void HitCallBack()
	{
		IsHit = true;
	}
	
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		time += Time.deltaTime;
		
		if(time > LimitTime && !IsHit)
		{
			HitCallBack();
		}
	}
}
