/*
 * Animated popup that can show a title, a message, a progress bar and a loading comic. OnEnable
 * tweens the window from flat to full scale and fades BG in. Close runs the Closing coroutine,
 * which tweens it out and deactivates it after 0.4 seconds. The closing flag blocks repeated Close
 * calls until the window is opened or enabled again.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;

public class Window : MonoBehaviour {
	public UILabel TitleLabel;
	public UILabel Label;
	public GameObject window;
	public UISprite BG;
	private UISprite windowBG;
	private bool closing = false;
	public UIProgressBar progressBar;
	public UITexture comic;
	
	Vector3 localScale = Vector3.one;

	public void Message(string msg, float progress = -1){
		Label.text = msg;
		if (progressBar != null)
		{
			// A progress outside 0..1, such as the default -1, hides the bar without changing its
			// value.
			if (progress >= 0f && progress <= 1f)
			{
				progressBar.value = progress;
			}
			progressBar.gameObject.SetActive(progress >= 0f && progress <= 1f);
		}
	}
	
	public void Title(string title)
	{
		if(TitleLabel != null)
			TitleLabel.text = title;
		
		//progress bar must be void, having initial value
		if(progressBar != null)
			progressBar.value = 0f;
	}
	
	public void Open(bool showComic = false){
		if(windowBG == null)
		{
			// use first child transform for scaling animation
			foreach(Transform child in transform)
			{
				// Children named "comic" are skipped; the first other child's UISprite is kept.
				if(child.name.Equals("comic"))
					continue;
				windowBG = child.GetComponent<UISprite>();
				break;
			}
		}
		
		// Cancels a pending close so reopening during the close animation keeps the window up.
		StopCoroutine("Closing");
		closing = false;
		
		if(comic == null)
			SystemSFX.GetInstance().Play("SFX/System/tip");
		gameObject.SetActive(true);
		if(progressBar != null)
		{
			progressBar.value = 0f;
			progressBar.gameObject.SetActive(false);
		}
		if(comic != null && ClientData.instance.loadScrCache != null)
		{
			if(showComic)
			{
				// An empty cache is filled from every texture under Resources/LoadingScr, keyed as
				// "LoadingScr/" plus the texture name.
				if (ClientData.instance.loadScrCache.IsEmpty())
				{
					Texture2D[] list = Resources.LoadAll<Texture2D>("LoadingScr");
					for(int i = 0; i < list.Length; i++)
						ClientData.instance.loadScrCache.AssignEntry("LoadingScr/" + list[i].name, list[i]);
				}
				Texture2D img = ClientData.instance.loadScrCache.GetCachedImg(null);
				if(img != null)
					comic.mainTexture = img;
				else
				{
					Debug.LogError("Loading screen comic not found!");
					comic.gameObject.SetActive(false);
				}
			}
		}
	}
	
	public void Close(){
		if(closing)
			return;
		closing = true;

		if(comic == null) ///< if loading image then don't play sound
			SystemSFX.GetInstance().Play("SFX/System/cancel");
		// An inactive window returns here with closing still set; Open or OnEnable clears it.
		if(!gameObject.activeSelf)
			return;
		enabled = true;
		StopCoroutine("Closing");
		StartCoroutine("Closing");
	}
	
	IEnumerator Closing()
	{
		var t = window.transform;
		Vector3 s = new Vector3(localScale.x,0f,localScale.z);
		TweenParms parms = new TweenParms();
		parms.Ease(EaseType.EaseOutCubic);
		if(comic == null){
			parms.Prop("localScale", s);
			HOTween.To(t, .21f, parms);
		}
		
		if(BG != null){
			parms = new TweenParms();
			parms.Prop("alpha", .1f);
			parms.Ease(EaseType.EaseOutExpo);
			HOTween.To(BG, .21f, parms);
		}
		
		// The wait outlasts the 0.21 second tweens before the object is deactivated.
		yield return new WaitForSeconds(.4f);
		closing = false;
		gameObject.SetActive(false);
	}
	
	void Awake(){
		if(window == null)
		{
			window = gameObject;
		}
	}
	
	public void OnEnable(){
		var t = window.transform;
		// Starts the window at 0.1 vertical scale and tweens it back to localScale, while BG fades
		// to 0.445 alpha.
		Vector3 preScale = new Vector3(localScale.x,.1f,localScale.z);
		Vector3 s = new Vector3(localScale.x,localScale.y,localScale.z);
		t.localScale = preScale;
		TweenParms parms = new TweenParms();
		parms.Ease(EaseType.EaseOutCubic);
		parms.Prop("localScale", s);
		HOTween.To(t, .21f, parms);

		if(BG != null){
			parms = new TweenParms();
			parms.Prop("alpha", .445f);
			parms.Ease(EaseType.EaseOutExpo);
			HOTween.To(BG, .21f, parms);
		}
		closing = false;
	}
	
	void Update () {
		
	}
}
