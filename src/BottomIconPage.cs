using UnityEngine;

/// <summary>
/// Page with no behaviour of its own; opening and closing are passed straight to UIFramePage.
/// </summary>
public class BottomIconPage : UIFramePage {

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}

	public override void OnOpen( string[] param )
	{
		base.OnOpen( param );
	}
	
	public override void OnClose()
	{
		base.OnClose();
	}
}
