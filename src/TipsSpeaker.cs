/*
 * Makes an object show random gossip lines as popups while the lobby is at the guild. Awake loads
 * dialog data from the text file named by DiagDatabase and removes the component if the text is
 * empty. Enabling starts Speak, and disabling stops it and clears popups.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TipsSpeaker : MonoBehaviour {
	public string DiagDatabase;
	public string NameCaption;
	
	public BaseDialogObject DialogData;
	private int lastGossip;
	
	void Awake(){
		string datOrigin = AssetManager.GetInstance().LoadTXT("StaticData/TipsDialog/"+DiagDatabase+".txt");
		if(datOrigin == string.Empty){
			Debug.Log("No BaseDialog File: "+NameCaption);
			Destroy(this);
			return;
		}
		
		DialogData	=	LitJson.JsonMapper.ToObject<BaseDialogObject>(datOrigin);
	}
	
	void OnEnable(){
		StartCoroutine("Speak");	
	}
	
	void OnDisable () {
		StopCoroutine("Speak");
		Popup.ClearAll();
	}
	
	IEnumerator Speak(){
		while(true){
			// When the component is disabled or away from the guild, one frame passes and then the
			// 12-second wait follows.
			if(!enabled || !LobbyMode.IsAtGuild)
				yield return null;
			if( LobbyMode.IsAtGuild ){
				// Values 61 to 99 (39 of 100) add one second and show nothing in this cycle.
				int RandInt	= Random.Range(0,100);
				if(RandInt>60)
					yield return new WaitForSeconds(1f);
				else{
				
					int	MaxLength = DialogData.gossip.Count;
					if(MaxLength>0){
						int randI = Random.Range(0, MaxLength);
						// Redraws until the line differs from the previous one when the list has
						// more than one gossip line.
						while(MaxLength > 1 && randI == lastGossip){
							randI = Random.Range(0, MaxLength);
							yield return new WaitForSeconds(1f);
						}
						// The line counts as lastGossip even when a blocked popup keeps it from
						// showing.
						lastGossip = randI;
						if(!Popup.waitAndBlockPop)
							Popup.Show( LanguageLoader.GetInstance().GetCaption(NameCaption),
								DialogData.gossip[randI],
								this.transform, LobbyMode.instance.PopupLayer.transform, 6f);
					}
				}
			}
			
			yield return new WaitForSeconds(12f);
		}
	}
	
	void Update () {
		
	}
}
