/*
 * Base view for selectors, holding the OnSelect, OnHold and OnCancel callbacks that subclasses
 * such as UISelectTeam assign. Open activates the object and, if a UIPanel is present, fades its
 * alpha from 0 to 1 over one second with EaseOutExpo; Close deactivates at once.
 */
using UnityEngine;
using Holoville.HOTween;

// different UIView to switch between.
public class UISelector : UIView {
    public delegate void SelectAction(UISelectorNode node);
    public SelectAction OnSelect;
    public SelectAction OnHold;
    public SelectAction OnCancel;

    public override void Open()
    {
        gameObject.SetActive(true);
        UIPanel alphaPanel = gameObject.GetComponent<UIPanel>();
        if (alphaPanel != null)
        {
            // Alpha is reset to 0 first, so every Open replays the full fade.
            alphaPanel.alpha = 0;
            TweenParms parm = new TweenParms();
            parm.Prop("alpha", 1.0f);
            parm.Ease(EaseType.EaseOutExpo);
            HOTween.To(alphaPanel, 1.0f, parm);
        }
    }
    public override void Close()
    {
        gameObject.SetActive(false);
    }
}
