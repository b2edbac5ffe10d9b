/*
 * For 3 to 5 stars, loads that rarity's texture, activates the object and returns true; other
 * values change nothing and return false.
 */
using UnityEngine;
using Holoville.HOTween;


public class RareCaption : MonoBehaviour {
	public UITexture Tex;
	int Star=1;

	public bool Show (int star)
	{
		
		if (star >=3 && star <=5){
			
			
			Texture T = (Resources.Load("UI/rare/"+star.ToString()) as Texture);
			Tex.mainTexture = T;
			Star = star;
			
			gameObject.SetActive(true);
			return true;
		}
		return false;
	}


	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}
}
