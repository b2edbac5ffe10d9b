/*
 * Snaps this object onto a named descendant of its parent; with IsRotation it copies rotation and
 * reparents under it, otherwise LateUpdate follows position only.
 */
using UnityEngine;

public class AttachedObject : MonoBehaviour {
	public string AttachedObjectName;
	private Transform go;
	public bool IsRotation=true;
	// Use this for initialization
	void Start () {
	
	}
	
	/// <summary>
	/// Does nothing without a parent; if no descendant matches, it logs the parent's name and
	/// deactivates this object.
	/// </summary>
	public void Attach(){
		if(gameObject.transform.parent!=null){
			Transform target=gameObject.transform.parent.FindDeepChild(AttachedObjectName);
			if(target==null){
				Debug.LogWarning(gameObject.transform.parent.name);
				gameObject.SetActive(false);
				return;
			}

			if(IsRotation){
				gameObject.transform.rotation=target.rotation;
			}
			gameObject.transform.position=target.position;
			go=target;

			if(IsRotation){
				transform.parent=go;
			}
		}
	}

	void LateUpdate(){
		if(IsRotation==false){
			Transform target=gameObject.transform.parent.FindDeepChild(AttachedObjectName);
			gameObject.transform.position=target.position;
		}
	}
}
