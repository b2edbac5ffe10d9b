/*
 * Shows a star rating from 1 to 6, either by toggling up to six star objects or, when starSprite
 * is set, by choosing a numbered sprite. Modify runs every frame, so a change to star shows on the
 * next frame.
 */
using UnityEngine;

public class UIStarCount : MonoBehaviour {

	public GameObject star1;
	public GameObject star2;
	public GameObject star3;
	public GameObject star4;
	public GameObject star5;
	public GameObject star6;


	public 	UISprite	starSprite;

	public int star = 1;

	void Start () {

		Modify();
	}


	public void   Modify()
	{
		if (starSprite != null)
		{
			useNum();
			return;
		}
		// Star object n is active exactly when star is at least n, so star = 3 shows the first
		// three.
		if(star > 0)
		{
			star1.SetActive(true);
		} 
		else
		{
			star1.SetActive(false);
		}
		if(star > 1)
		{
			star2.SetActive(true);
		}
		else
		{
			star2.SetActive(false);
		}
		if(star > 2)
		{
			star3.SetActive(true);
		}
		else
		{
			star3.SetActive(false);
		}
		if(star > 3)
		{
			star4.SetActive(true);
		}
		else
		{
			star4.SetActive(false);
		}
		if(star > 4)
		{
			star5.SetActive(true);
		}
		else
		{
			star5.SetActive(false);
		}
		if(star > 5)
		{
			star6.SetActive(true);
		}
		else
		{
			star6.SetActive(false);
		}
	}

	// Update is called once per frame
	void Update () {
		
		Modify();
	}

	void useNum()
	{
		// star = 3 selects the sprite "star_03"; star1 stays visible for any rating above zero.
		starSprite.spriteName = "star_0" + star;
		star1.SetActive(star > 0);
	}
}
