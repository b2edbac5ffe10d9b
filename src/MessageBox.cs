/*
 * A shared popup with either one OK button or a Yes/No pair. Each Show stores the callbacks for
 * its buttons and fades and pops the box in. In stage mode it also flags SceneController as in an
 * event until Close. A button handler plays its sound, calls the stored callback with this object,
 * then closes. Close shrinks and fades the box over a quarter second before deactivating it and
 * restoring scale and alpha; a Show during that time cancels the close.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;

public class MessageBox : MonoBehaviour {
	public delegate void Callback(GameObject go);
	public static MessageBox instance;
	
	private Callback Yes;
	private Callback No;
	private Callback Ok;
	
	public UIButton OKButton;
	public UIButton YesButton;
	public UIButton NoButton;
	
	public UIPanel Panel;
	public UILabel Message;
	public UILabel Title;
	void OnEnable() {
		if ( instance == null ) {
			instance = this;
		}
        if (this.OKLocalizer == null)
        {
            this.OKLocalizer = OKButton.GetComponentInChildren<Localizer>();
        }
	}
	
	/// <summary>
	/// The single-button form sets Ok and clears No, but leaves Yes as it was.
	/// </summary>
	public void Show(string title, string msg, Callback ok = null, bool isCancel = false)
	{
		showing = true;
		UIPanel p = Panel;
		p.alpha = 0;
		TweenParms parms = new TweenParms();
		parms.Prop("alpha", 1f);
		parms.Ease(EaseType.Linear);
		HOTween.To(p, .35f, parms);
		
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
			SceneController.GetInstance().inEventMode = true;
		
		OKButton.gameObject.SetActive(true);
		YesButton.gameObject.SetActive(false);
		NoButton.gameObject.SetActive(false);
		Ok = ok;
		No = null;
		Message.text = msg;
		Title.text = title;
		gameObject.SetActive(true);
		// The parent is activated too, so the box shows even when its container was hidden.
		gameObject.transform.parent.gameObject.SetActive(true);
		PopAnimation();

        if (this.OKLocalizer == null)
        {
            this.OKLocalizer = OKButton.GetComponentInChildren<Localizer>();
        }

        if (this.OKLocalizer != null)
        {

            // The button key becomes Confirm or Cancel. If the Confirm caption is empty, the
            // localizer is switched off and the label gets hard-coded text for the chosen case
            // instead.
            string captionText = Caption.Get("Confirm");
            this.OKLocalizer.content.key = !isCancel ? "Confirm" : "Cancel";
            if (string.IsNullOrEmpty(captionText))
            {
                this.OKLocalizer.enabled = false;
                UILabel label = this.OKLocalizer.gameObject.GetComponent<UILabel>();
                if (label != null)
                {
                    label.text = !isCancel ? "確定" : "取消";
                }
            }
        }
	}
	
	/// <summary>
	/// The Yes/No form clears Ok left from an earlier single-button show.
	/// </summary>
	public void Show(string title, string msg, Callback yes, Callback no)
	{
		showing = true;
		UIPanel p = Panel;
		p.alpha = 0;
		TweenParms parms = new TweenParms();
		parms.Prop("alpha", 1f);
		parms.Ease(EaseType.Linear);
		HOTween.To(p, .35f, parms);
		
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
			SceneController.GetInstance().inEventMode = true;
		
		OKButton.gameObject.SetActive(false);
		YesButton.gameObject.SetActive(true);
		NoButton.gameObject.SetActive(true);
		Message.text = msg;
		Title.text = title;
		Yes = yes;
		No = no;
		Ok = null;
		gameObject.SetActive(true);
		gameObject.transform.parent.gameObject.SetActive(true);
		PopAnimation();
	}
	
	/// <summary>
	/// Empty or null arguments leave the current text unchanged.
	/// </summary>
	public void ChangeTexts(string title = null, string msg = null)
	{
		if(!string.IsNullOrEmpty(title))
			Title.text = title;
		
		if(!string.IsNullOrEmpty(msg))
			Message.text = msg;
	}
	
	public void OnOkCallback()
    {
		SystemSFX.GetInstance().Play("SFX/System/add");
        if (this.Ok != null) { this.Ok(this.gameObject); }
        this.Close();
	}
	
	public void OnNoCallback()
    {
		SystemSFX.GetInstance().Play("SFX/System/cancel");
        if (this.No != null) {this.No(this.gameObject);}
		this.Close();
	}
	
	public void OnYesCallback()
    {
		SystemSFX.GetInstance().Play("SFX/System/click");
        if (this.Yes != null) {this.Yes(this.gameObject);}
        this.Close();
	}

    
    /// <summary>
    /// Localizer on the OK button's label, looked up on first need if not assigned.
    /// </summary>
    public Localizer OKLocalizer;

    void Start () {

	}
	
	void Update () {
		// In stage mode Escape calls No or Ok, whichever the shown form set, then closes.
		if(GlobalStates.CurrentMode == GlobalStates.Mode.StageMode && Input.GetKeyUp(KeyCode.Escape))
		{
			if(No != null)
			{
				SystemSFX.GetInstance().Play("SFX/System/cancel");
				No(gameObject);
			}
			if(Ok != null)
			{
				SystemSFX.GetInstance().Play("SFX/System/add");
				Ok(gameObject);
			}
			Close();	
		}
	}
	
	void PopAnimation()
	{
		// The box starts at three-quarter scale and grows to full size over 0.35 s.
		StopCoroutine("Closing");
		transform.localScale = new Vector3(0.75f, 0.75f, 0.75f);
		TweenParms parms = new TweenParms();
		parms.Prop("localScale", new Vector3(1f, 1f, 1f));
		parms.Ease(EaseType.EaseInOutQuad);
		HOTween.To(transform, .35f, parms);
	}
	
	public void Close() {
		// An inactive object cannot run coroutines, so the fade only starts when the box is
		// active.
		if(gameObject.activeSelf)
			StartCoroutine("Closing");
		// showing and the stage event flag clear at once, even though the box stays visible until
		// the fade ends.
		showing = false;
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
			SceneController.GetInstance().inEventMode = false;
	}
	/// <summary>
	/// True from Show until Close is called.
	/// </summary>
	public bool showing = false;

	IEnumerator Closing()
	{
		TweenParms parms = new TweenParms();
		parms.Prop("localScale", new Vector3(0.75f, 0.75f, 0.75f));
		parms.Ease(EaseType.EaseInOutQuad);
		HOTween.To(transform, .25f, parms);
		UIPanel p = GetComponentInChildren<UIPanel>();
		parms = new TweenParms();
		parms.Prop("alpha", 0f);
		parms.Ease(EaseType.Linear);
		HOTween.To(p, .25f, parms);
		yield return new WaitForSeconds(.25f);
		gameObject.SetActive(false);

		p.alpha = 1;
		transform.localScale = new Vector3(1f, 1f, 1f);
	}

}
