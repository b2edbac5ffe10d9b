/*
 * Agreement dialog that reports the player's answer through callbacks. Open stores the confirm and
 * cancel callbacks and activates the panel, and OnEnable unticks the box and reloads the text on
 * every activation. OK proceeds only when the box is ticked, calling Confirm before closing, while
 * No calls Cancel and closes.
 */
using UnityEngine;

public class UserTreatyPanel : MonoBehaviour {	
	public UILabel UserTreatyContent;
	public UISprite Checked;

	private static string treaty = string.Empty;
	public bool AgreeTreaty{
		get{
			// Reads the tick sprite's active-in-hierarchy state, so it also reports false while
			// the panel itself is inactive.
			return Checked.gameObject.activeInHierarchy;
		}
	}
	
	Vector3 localScale = Vector3.one;

	public delegate void Callback(GameObject go);
	Callback Confirm;
	Callback Cancel;
	
	public void SetCheckBox()
	{
		if(	Checked.gameObject.activeInHierarchy )
			Checked.gameObject.SetActive(false);
		else
			Checked.gameObject.SetActive(true);
	}
	
	public void OnOkCallback(){
		SystemSFX.GetInstance().Play("SFX/System/add");
		if (AgreeTreaty){
 			if (Confirm != null)
				Confirm(gameObject);
			Close();
		}
	}
	
	public void OnWebLink()
	{
		Application.OpenURL(Caption.Get("Agreement_URL"));
		
	}
	
	public void OnNoCallback(){
		SystemSFX.GetInstance().Play("SFX/System/cancel");
		if (Cancel != null)
			Cancel(gameObject);
		Close();
	}
	
	public void Open(Callback confirm, Callback cancel){
		Confirm = confirm;
		Cancel = cancel;
		StopCoroutine("Closing");
		SystemSFX.GetInstance().Play("SFX/System/tip");
		gameObject.SetActive(true);
	}
	
	void Close(){
		gameObject.SetActive(false);
	}

	void OnEnable(){
		gameObject.transform.localScale = localScale;
		Checked.gameObject.SetActive(false);
		
		//read local assets text as default
		treaty = AssetManager.GetInstance().LoadTXT("StaticData/UserTreaty.txt");
		// At most the first 1000 characters are shown; shorter text is shown whole.
		UserTreatyContent.text = treaty.Substring(0, Mathf.Min(1000, treaty.Length));		
	}
	
}
