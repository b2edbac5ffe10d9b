/*
 * A loading overlay that freezes the lobby scene when enabled. Close fades its panel out over a
 * quarter second and then restores alpha and scale, so the next Show starts fully visible.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;

public class LoadingFreeze : MonoBehaviour {
    void Start() {

    }

	void OnEnable() {
		if(LobbyMode.instance != null)
		LobbyMode.instance.MainCamera.FreezeScene(true);
	}

	public void Show()
	{
		StopCoroutine("Closing");
		// If the overlay is already active and part way through a fade, the fade is killed and the
		// panel snaps back to opaque.
		if(gameObject.activeSelf) {
			UIPanel p = GetComponentInChildren<UIPanel>();
			HOTween.Kill(p);
			p.alpha = 1f;
		}
		gameObject.SetActive(true);
	}
	public void Close()
	{
		if(!gameObject.activeSelf)
			return;
		StopCoroutine("Closing");
		StartCoroutine("Closing");
	}

	IEnumerator Closing()
	{
		TweenParms parms = new TweenParms();
		UIPanel p = GetComponentInChildren<UIPanel>();
		parms.Prop("alpha", 0f);
		parms.Ease(EaseType.EaseInOutQuad);
		HOTween.To(p, .25f, parms);
		yield return new WaitForSeconds(.25f);
		gameObject.SetActive(false);

		p.alpha = 1f;
		transform.localScale = new Vector3(1f, 1f, 1f);
	}

	void Update () {
	
	}
}
