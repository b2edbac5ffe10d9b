/*
 * Drives the loading screen and keeps one lobby root object alive across scene loads. On first
 * entry it shows a timed count to 15%, then additively loads "UISystemGen" while showing its
 * progress. It then finds the root object by name and marks it DontDestroyOnLoad. On later entries
 * that root exists, so Enter reactivates it through RenewBaseLobby instead of loading. The static
 * scene methods hide the root before loading the Stage or GuildArena scene.
 */
using UnityEngine;
using System.Collections;

public class InitPrefab : MonoBehaviour
{
	public GameObject GO;
	public GameObject PRImage;
	public GameObject MsgBox;
	public UISlider ProgBar;
	public UILabel debugLabel;
	private bool canClick = false; 
	private bool clicked = false;
	public static bool WaitResUnload = false;
	
	public UILabel comicClickMsg;	
	
	/// <summary>
	/// Set by each Awake; CloseLoadingWindow does nothing while it is null.
	/// </summary>
	private static InitPrefab ins;
	/// <summary>
	/// Null means the lobby has not been loaded yet; Enter branches on it.
	/// </summary>
	public static GameObject memoryObject;
	
	public void ComicClicked(){
		// Clicks are recorded only once canClick is true.
		if(!canClick)
			return;
		clicked = true;
	}
	
	public static void GoStageScene(){
		Close();
		Application.LoadLevel("Stage");
	}

	public static void GoGVGScene(){
		Close();
		Application.LoadLevel("GuildArena");
	}
	
	public static void RenewBaseLobby(){
		if(memoryObject){
			memoryObject.SetActive(true);
			BaseLobbyMode.Renew();
		}
	}
	
	public static void Close(){
		if(memoryObject)
			memoryObject.SetActive(false);
	}
	
	void Awake(){
		ins = this;
		StartCoroutine(Enter());
	}
	
	private void SetLoadingPercentage(int i){
		Debug.Log("SetLoadingPercentage:"+i);
	}

	private IEnumerator Enter(){
		Application.backgroundLoadingPriority = ThreadPriority.High;
		GO.SetActive(true);
		// On a return visit the intro image and message box are not needed.
		if(memoryObject!=null){
			PRImage.SetActive(false);
			if(PRImage != null)
				Destroy(PRImage);
			if(MsgBox != null)
				MsgBox.SetActive(false);
		}
		
		yield return null;
		Debug.Log("Count Down Start");
		Debug.Log("Count Down Over");
		WaitResUnload = true;
		
		if(memoryObject!=null){
			RenewBaseLobby();
		}else{
			debugLabel.text = "0%";
			yield return new WaitForSeconds(0.1f);
			int fakeP = 0;
			while(fakeP < 15){
				fakeP++;
				debugLabel.text = fakeP+"%";
				yield return new WaitForSeconds(0.05f);
			}
			
			AsyncOperation op= Application.LoadLevelAdditiveAsync("UISystemGen");
			op.priority = 0;
			while(!op.isDone){
				// 15 plus the scaled progress, capped at 99: progress 0.5 shows 65%, progress 0.9
				// would give 105 and shows 99%; 100% appears only after isDone.
				fakeP = 15+(int)(op.progress * 100f);
				if(fakeP>99)
					fakeP = 99;
				debugLabel.text = fakeP+"%";
				Debug.Log(":90 + "+op.progress);
				yield return null;
			}
			debugLabel.text = 100+"%";
		
		yield return new WaitForSeconds(0.25f);
		}
		
		if(PRImage != null)
			Destroy(PRImage);
		if(GO != null)
			Destroy(GO);
		
		// Only on the first entry, so the next Enter finds memoryObject set and takes the renew
		// branch.
		if(memoryObject==null){
			memoryObject = GameObject.Find("____GameObject");
			GameObject.DontDestroyOnLoad(memoryObject);
		}
		
		yield return null;
	}
	
	
	public static void CloseLoadingWindow(){
		if(ins == null)
			return;
		if(ins.GO != null)
			ins.GO.SetActive(false);
	}
}
