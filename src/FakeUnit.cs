/*
 * Holds a Horse reference and a unit id (default -1), with empty handlers for mouse clicks and
 * animation-event callbacks.
 */
using UnityEngine;

public class FakeUnit : MonoBehaviour {
	
	public Horse Horse;
	public int UnitID = -1;
	
	public void OnMouseUpAsButton(){
		
	}
	
	public void WhoopCallback(){
	}
	public void HitCallback(){
	}
	public void StepCallback(){
	}
	public void LandingCallback(){
	}
	public void JumpCallback(){
	}
	public void CastCallback(){
	}
}
