using UnityEngine;

/// <summary>
/// The battle's auto-play button: while auto-play is locked it offers the unlock (which costs a
/// scroll), once unlocked it switches auto-play on and off. Check redraws it from the controller.
/// </summary>
public class AutoPlayButton : MonoBehaviour
{
    private static AutoPlayButton ins;

    public UISprite icon;
    public GameObject lockMark;
    public string onSprite = "btn_auto_on";
    public string offSprite = "btn_auto_off";

    public static AutoPlayButton GetInstance()
    {
        return ins;
    }

    void Awake()
    {
        ins = this;
    }

    void OnDestroy()
    {
        if (ins == this)
            ins = null;
    }

    /// <summary>
    /// Hidden in co-op; shows the lock until auto-play is unlocked, and the on or off sprite after.
    /// </summary>
    public void Check()
    {
        SceneController sc = SceneController.GetInstance();
        if (sc == null)
            return;

        gameObject.SetActive(!sc.IsCoOp);

        if (lockMark != null)
            lockMark.SetActive(!sc.CanAutoPlay);

        if (icon != null)
            icon.spriteName = sc.autoPlay ? onSprite : offSprite;
    }

    void OnClick()
    {
        SceneController sc = SceneController.GetInstance();
        if (sc == null)
            return;

        if (sc.CanAutoPlay)
            sc.ToggleAutoPlay();
        else
            sc.UnlockAutoPlay();

        Check();
    }
}
