/*
 * Screen fade using a mask sprite. FadeOut enables the collider and tweens the mask alpha from 0
 * to 1 over 0.35 s. FadeIn activates the object, disables the collider and tweens the alpha back
 * to 0. SceneData holds a static scene name.
 */
using UnityEngine;
using Holoville.HOTween;

public class SceneData
{
    public static string NextScene = null;
}

public class Transition : MonoBehaviour
{
    public UISprite Mask;
    public UILabel Label;
    public Collider Collider;


    void Start()
    {
    }

    void Update()
    {
    }

    [ContextMenu("FadeOut")]
    public void FadeOut(bool hideLabel = false)
    {
        Collider.enabled = true;

        var sprite = Mask;
        sprite.alpha = 0;
        HOTween.To(sprite, 0.35f, new TweenParms().Prop("alpha", 1f).Ease(EaseType.Linear));
        if (!hideLabel && Label != null)
            Label.alpha = 1;
    }

    /// <summary>
    /// Toggles only the collider and leaves the mask alpha as it is.
    /// </summary>
    public void Freeze(bool b)
    {
        Collider.enabled = b;
    }

    [ContextMenu("FadeIn")]
    public void FadeIn(bool hideLabel = false, float duration = 0.35f)
    {
        Collider.enabled = false;

        gameObject.SetActive(true);
        var sprite = Mask;
        sprite.alpha = 1;
        HOTween.To(sprite, duration, new TweenParms().Prop("alpha", 0f).Ease(EaseType.Linear));
        // The label is hidden on fade-in and shown on fade-out unless hideLabel is set.
        if (!hideLabel && Label != null)
            Label.alpha = 0;
    }
}
