/*
 * Lets listeners subscribe to a mouse release on this object and passes them its x and z values.
 */
using UnityEngine;

public class SelectCube : MonoBehaviour {


	public	int x = -1;
	public	int z = -1;

	public delegate void ClickAction(int x,int y);
	ClickAction bag;

	public event ClickAction onClicked {
		add{
			bag+=value;
		}
		remove{
			bag-=value;
		}
	}
	void OnMouseUp()
	{
			if (bag != null) {
			Debug.Log (" HAS CLICK");
				bag (x, z);
				return;
		} else {
				Debug.Log ("NO CLICKLISTENER");
			}
				}
}
