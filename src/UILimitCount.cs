/*
 * Shows a count from 0 to 6 as six sprites. Modify switches each sprite to the on or off name by
 * comparing its position with limit, and Update calls it every frame, so changes to limit show at
 * once.
 */
using UnityEngine;

public class UILimitCount : MonoBehaviour {
  public int      limit;
  public  UISprite l1;
  public  UISprite l2;
  public  UISprite l3;
  public  UISprite l4;
  public  UISprite l5;
  public  UISprite l6;
  public string on = "limit_full";
  public string off = "limit_empty";
  // Use this for initialization
	void Start () {
	}
  public void Modify()
  {
    // Sprite lN is on when limit exceeds N-1; for example, limit 3 fills l1–l3 and empties l4–l6.
    // Values above 6 fill all sprites, and zero or negative values fill none.
    if(limit > 0)
      l1.spriteName = on;
    else
      l1.spriteName = off;
    if(limit > 1)
      l2.spriteName = on;
    else
      l2.spriteName = off;
    if(limit > 2)
      l3.spriteName = on;
    else
      l3.spriteName = off;
    if(limit > 3)
      l4.spriteName = on;
    else
      l4.spriteName = off;
    if(limit > 4)
      l5.spriteName = on;
    else
      l5.spriteName = off;
    if(limit > 5)
      l6.spriteName = on;
    else
      l6.spriteName = off;

  }
	// Update is called once per frame
	void Update () {
    Modify();
	}
}
