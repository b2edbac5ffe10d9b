using UnityEngine;

/// <summary>
/// Card for a raid host; a click asks the parent panel to join that host's raid by UID.
/// </summary>
public class RaidHostObject : SNSCardObject
{
	public UILabel Name;
	public int Lv;
	public UILabel Msg;
	public MyUnitSprite Face;
	public string UID;
	
	public RaidPanel parent;
	
	// Use this for initialization
	void Start ()
	{
		
	}
	
	// Update is called once per frame
	void Update ()
	{
		
	}
	
	private void OnClick()
	{
		parent.JoinRaid(UID);
	}
}
