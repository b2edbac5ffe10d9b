/*
 * Orbits and zooms a camera from mouse input while the pointer is inside a fixed screen rectangle.
 * Left-button drags turn Parent's transform from yaw and pitch accumulated in two fields, and the
 * scroll wheel changes the camera's field of view; each change runs as a short HOTween ease-out
 * tween. The reset methods zero both angles and tween back to identity rotation and the field of
 * view saved in Awake.
 */
using UnityEngine;
using Holoville.HOTween;

public class CameraMovement : MonoBehaviour {
	public GameObject Parent;
	public float OriginFieldOfView;
	
	float DegreeAxisY;
	float DegreeAxisX;
	
	/// <summary>
	/// Active region in pixels: x 240 to 740, y 220 to 440.
	/// </summary>
	Vector3 mouseMax = new Vector3(740, 440, 0);
	Vector3 mouseMin = new Vector3(240, 220, 0);
	
	void Awake(){
		OriginFieldOfView = camera.fieldOfView;
	}
	
	void LateUpdate () {
		if(Input.mousePosition.x > mouseMax.x || Input.mousePosition.x < mouseMin.x || Input.mousePosition.y > mouseMax.y || Input.mousePosition.y < mouseMin.y)
			return;
		
		if(Input.GetMouseButton(0) && 
		  Mathf.Abs(Input.GetAxis("Mouse X")) > 0.1f)
        {
			RotateLRCamera(Input.GetAxis("Mouse X") * 5f);
        }
		if(Input.GetMouseButton(0) && 
		  Mathf.Abs(Input.GetAxis("Mouse Y")) > 0.1f)
        {
			RotateUDCamera(Input.GetAxis("Mouse Y") * 5f);
        }
		
		if(Mathf.Abs(Input.GetAxis("Mouse ScrollWheel")) > 0.05f){
			// Scrolling up lowers the field of view to zoom in; a wheel value of 0.1 turns 60 into
			// 57, which is accepted because it lies strictly between 10 and 100.
			float willZoom = camera.fieldOfView - (Input.GetAxis("Mouse ScrollWheel")*30f);
			
			if(willZoom > 10 && willZoom < 100){
				TweenParms tweenParms = new TweenParms();
				tweenParms.Ease( EaseType.EaseOutQuart);
				
				tweenParms.Prop("fieldOfView", willZoom);
				HOTween.To(camera, 0.1f , tweenParms);
			}
		}
	}
	
	void RotateLRCamera(float angle){
		TweenParms tweenParms = new TweenParms();
		Quaternion rot = Quaternion.Euler(Parent.transform.rotation.eulerAngles.x, DegreeAxisY, 0);
		
		DegreeAxisY += angle;
		
		tweenParms.Ease( EaseType.EaseOutQuart);
		tweenParms.Prop("rotation", rot);
		HOTween.To(Parent.transform , 0.1f , tweenParms);
	}
	
	void RotateUDCamera(float angle){
		
		DegreeAxisX += angle;
		
		// Pitch stays within -60 to 90 degrees however far the mouse is dragged.
		DegreeAxisX = Mathf.Clamp(DegreeAxisX , -60f , 90f);
		
		Quaternion rot = Quaternion.Euler(DegreeAxisX, Parent.transform.rotation.eulerAngles.y, 0);
		
		TweenParms tweenParms = new TweenParms();
		tweenParms.Ease( EaseType.EaseOutQuart);
		tweenParms.Prop("rotation", rot);
		HOTween.To(Parent.transform , 0.1f , tweenParms);
	}
	public void ResetCameraFieldView(){
		 
		TweenParms tweenParms = new TweenParms();
		tweenParms.Ease( EaseType.EaseOutQuart);
		
		tweenParms.Prop("fieldOfView", OriginFieldOfView);
		HOTween.To(camera, 1f , tweenParms);
		
	}
	
	public void ResetCameraPosition(){
		
		DegreeAxisX = 0;
		DegreeAxisY = 0;
		
		TweenParms tweenParms = new TweenParms();
		tweenParms.Ease( EaseType.EaseOutQuart);
		
		tweenParms.Prop("rotation", Quaternion.Euler(0,0,0));
		HOTween.To(Parent.transform , 1f , tweenParms);
		ResetCameraFieldView();
	}
}
