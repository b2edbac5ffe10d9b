/*
 * Shows a native web view inside the screen rectangle of an NGUI widget and reacts to messages
 * sent from the page. Start builds the view once, sizes it from the frame's corners and routes
 * each message by prefix to a handler. ShowURL opens a page, and SetVisibility closes it, loading
 * a blank board page and restoring any music a page changed. The static isOpenedNaive mirrors the
 * last visibility set.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;
using System.Collections.Generic;
using System;
using LitJson;

public class WebViewFrame : MonoBehaviour {

	private WebViewObject webViewObject;
	private string url = string.Empty;
	public Camera targetCamera;
	public UIWidget frame;
	public UILabel label;
	
	private float x, y, width_percent, height_percent;

	private bool bgmChanged = false;
	public static bool isOpenedNaive = false;

	private string bgmTemp = null;

	private class WebQuest
	{
		public int aid = -1;
		public int sid = -1;
	}

	void Start () {
		// ShowURL can call Start directly, so this guard keeps Unity's own Start call from
		// building a second view.
		if(webViewObject != null) return;

		webViewObject = (new GameObject("WebViewObject")).AddComponent<WebViewObject>();

		Vector3[] frameCorners = frame.worldCorners;
		Vector3 screenBTRCorners = targetCamera.WorldToScreenPoint(frameCorners[2]);
		Vector3 screenTLBCorners = targetCamera.WorldToScreenPoint(frameCorners[0]);

		// Screen pixels start at the bottom left, so T is the gap to the screen's left edge, B to
		// the top, R to the right and L to the bottom. For example, a frame right edge at x 1180
		// on a 1280-wide camera gives R 100. They are passed to SetMargins in that order.
		int T = UnityEngine.Mathf.RoundToInt(screenTLBCorners.x);
		int R = UnityEngine.Mathf.Abs(targetCamera.pixelWidth - UnityEngine.Mathf.RoundToInt(screenBTRCorners.x));
		int L = UnityEngine.Mathf.RoundToInt(screenTLBCorners.y);
		int B = UnityEngine.Mathf.Abs(targetCamera.pixelHeight - UnityEngine.Mathf.RoundToInt(screenBTRCorners.y));
		int w = UnityEngine.Mathf.RoundToInt(screenBTRCorners.x) - UnityEngine.Mathf.RoundToInt(screenTLBCorners.x);
		int h = UnityEngine.Mathf.RoundToInt(screenBTRCorners.y) - UnityEngine.Mathf.RoundToInt(screenTLBCorners.y);
		
		string str = string.Format("LT:({0},{1}) ({2},{3}) \ncw:{4} ch:{5}\n fw:{6} fh:{7},\n sw:{8} sh:{9}",
		                           T, B, R, L, targetCamera.pixelWidth, targetCamera.pixelHeight, w, h, Screen.width, Screen.height);
		Debug.Log(str);
		if(label != null) label.text = str;
		
		string[] msgKeywords = {"updateUserData", "backToHomePage", "startBGM_", "startQuest_"};
		Action<string>[] msgActions = {UpdateUserData, BackToHomePage, StartBGM, StartQuest};

		if(msgKeywords.Length != msgActions.Length)
			Debug.LogError("msgKeywords.Length != msgActions.Length");

		// Each message starting with a keyword calls its handler with the rest, e.g.
		// startQuest_{"aid":3,"sid":7} hands the JSON to StartQuest.
		webViewObject.Init((msg) => {
			for(int i = 0; i < msgKeywords.Length; ++i)
			{
				if(msg.StartsWith(msgKeywords[i]) && msgActions[i] != null) 
				    msgActions[i](msg.Substring(msgKeywords[i].Length));
			}
		});
		webViewObject.LoadURL(url);
		webViewObject.SetMargins(T, B, R, L);
	}

	public void ShowURL(string URL) {
		DebugUI.SendMsg("[WebView] ShowURL: " + URL);
		Debug.Log("[WebView] ShowURL: " + URL);
		this.gameObject.SetActive(true);
		this.url = URL;
		// url is set first so a Start call from here loads it.
		if(webViewObject == null) {
			Start();
			webViewObject.SetVisibility(true);
		}
		else {
			webViewObject.LoadURL(URL);
			webViewObject.SetVisibility(true);
		}
	}

	public void SetVisibility(bool b, bool NeedBlank=true)
	{
		if(webViewObject == null) return;
		if(!b && NeedBlank)
		{
			string blankURL = string.Empty;
			// Hiding with NeedBlank loads the TitleBoardURL entry with "&b=1" appended, when that
			// entry exists.
			if(ClientData.instance.webAnnoURLs.TryGetValue("TitleBoardURL", out blankURL)){
				Debug.Log("[Web Close] "+blankURL+"&b=1");
				webViewObject.LoadURL(blankURL+"&b=1");
			}
		}
			
		webViewObject.SetVisibility(b);
		this.gameObject.SetActive(b);
		if(!b && bgmChanged && !string.IsNullOrEmpty(bgmTemp))
		{
			MusicManager.play(bgmTemp, 1f, 1f);
			bgmChanged = false;
			bgmTemp = null;
		}
		isOpenedNaive = b;
	}

	private void UpdateUserData(string data)
	{
		BaseLobbyMode.instance.RefreshUserData();
	}

	
	private void BackToHomePage(string data)
	{
		//with home button in the home image will close the WebFrame
		SetVisibility(false, true);
	}

	//one time use BGM, store old bgm and revert to it when web view closes
	private void StartBGM(string data)
	{
		if(string.IsNullOrEmpty(data))
		{
			Debug.LogWarning("Missing web api data! (StartBGM)");
			return;
		}
		bgmChanged = true;
		bgmTemp = MusicManager.current;
		StartCoroutine(LoadBGM(data));
	}

	IEnumerator LoadBGM(string name)
	{
		IEnumerator e = AssetManager.GetInstance().PreLoadBGM(name, false);
		// Steps the preload once per frame, then plays the track.
		while(e.MoveNext())
			yield return null;
		MusicManager.play(name, 1f, 1f);
		yield return null;
	}

	private void StartQuest(string data)
	{
		if(string.IsNullOrEmpty(data))
		{
			Debug.LogWarning("Missing web api data! (StartQuest)");
			return;
		}
		WebQuest wQuest = null;
		// A JSON parse error logs and returns with the view still open; missing fields leave aid
		// and sid at -1.
		try{
			wQuest = JsonMapper.ToObject<WebQuest>(data);
		}catch(Exception e)
		{
			if(!string.IsNullOrEmpty(e.Message))
				Debug.LogError(e.Message);
			return;
		}
		SetVisibility(false, true);
		NewNextStage.GoToStage(wQuest.aid, wQuest.sid);
	}
}
