/*
 * Shows a randomly chosen background texture when the page opens with more than two parameters.
 */
using UnityEngine;

public class BGPage : UIFramePage
{
	public UITexture BGTexture;
	public Texture[] allbg;
	
	void Start()
	{
	}
	
	void Update()
	{
	}
	
	public override void OnOpen (string[] param)
	{
		if(param.Length > 2)
		{
			BGTexture.mainTexture = allbg[Random.Range(0, allbg.Length)];
			base.OnOpen (param);
		}
	}
}
