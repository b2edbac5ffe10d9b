/*
 * Shows or hides a UISprite border: SetSelect only stores the flag, and every frame Update turns
 * it into alpha 1 or 0, adding a sprite if none exists.
 */
using UnityEngine;

[RequireComponent(typeof(UISprite))]
public class SelectBorder : MonoBehaviour {
	public bool isSelect;
	private UISprite sprite;

	void Awake(){
		sprite = GetComponent<UISprite>();
		if(sprite == null){
			sprite = gameObject.AddComponent<UISprite>();
			sprite.spriteName = "icon_role_07";
		}
	}

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		SetView();
	}

	public void SetSelect(bool needSelect){
		isSelect = needSelect;
	}

	private void SetView(){
		if(isSelect){
			sprite.alpha = 1;
		}
		else{
			sprite.alpha = 0;
		}
	}
}
