/*
 * When the mouse is released over this object's collider, raises onClicked with the stored data
 * string.
 */
using UnityEngine;
public class msgBtn : MonoBehaviour {
	public string data = string.Empty;
	public delegate void ClickAction(string data);
	
	public event ClickAction onClicked;

	void OnMouseUp () 
	{
		if (onClicked != null)
		{
			Debug.Log(" HAS CLICK");
			onClicked( data );
		}
		else
		{
			Debug.Log("NO CLICKLISTENER");
		}
	}
}
