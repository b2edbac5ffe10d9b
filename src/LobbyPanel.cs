/*
 * Base for lobby popups. Enabling one freezes the lobby scene and pops it in by scaling up from
 * half size while fading in. Close shrinks and fades it out before deactivating it, and restores
 * the lobby. The closing flag blocks repeat Close calls until the fade finishes.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;

public class LobbyPanel : MonoBehaviour {
	public static LobbyPanel instance;
	public bool closing = false;
	void OnEnable() {
		Init();
	}
	
	protected virtual void Init() {
		if(instance == null)
			instance = this;
			// This runs on every Init, not only when this panel becomes the static instance.
			LobbyMode.instance.MainCamera.FreezeScene(true);
		PopAnimation();
	}

	void Start () {
	
	}
	
	void Update () {
		
	}

	void PopAnimation()
	{
		// Cancels a pending close, so a panel reopened during the fade is not deactivated when the
		// old fade ends.
		StopCoroutine("Closing");
		transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
		TweenParms parms = new TweenParms();
		parms.Prop("localScale", new Vector3(1f, 1f, 1f));
		parms.Ease(EaseType.EaseInOutQuad);
		HOTween.To(transform, .35f, parms);
		
		UIPanel p = GetComponentInChildren<UIPanel>();
		p.alpha = 0;
		parms = new TweenParms();
		parms.Prop("alpha", 1f);
		parms.Ease(EaseType.Linear);
		HOTween.To(p, .35f, parms);
		
		//SFX
		SystemSFX.GetInstance().Play("SFX/System/tip");
	}
	
	public virtual void Close() {
		if (closing) {
			return;
		} else {
			closing = true;
		}
		SystemSFX.GetInstance().Play("SFX/System/cancel");
		StartCoroutine("Closing");
		LobbyMode.instance.gameObject.SetActive (true);
		LobbyMode.instance.MainCamera.FreezeScene(false);
		LobbyMode.instance.ControlGoUIButton (true);
		FlyingIconObject.ParentLayer.SetActive (true);
	}
	
	IEnumerator Closing()
	{
		TweenParms parms = new TweenParms();
		parms.Prop("localScale", new Vector3(0.5f, 0.5f, 0.5f));
		parms.Ease(EaseType.EaseInOutQuad);
		HOTween.To(transform, .45f, parms);

		UIPanel p = GetComponentInChildren<UIPanel>();
		parms = new TweenParms();
		parms.Prop("alpha", 0f);
		parms.Ease(EaseType.EaseInOutQuad);
		HOTween.To(p, .45f, parms);
		yield return new WaitForSeconds(.45f);

		gameObject.SetActive(false);

		// closing is cleared only here, so Close stays blocked for the whole 0.45 s fade.
		transform.localScale = new Vector3(1f, 1f, 1f);
		p.alpha = 1;
		closing = false;
	}
}
