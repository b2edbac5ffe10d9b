/*
 * Toggles between the story and stat panels and fades the newly shown panel's alpha from 0 to 1
 * over one second with a linear HOTween. When switching to the story panel it also resets the
 * scroll and grows the detail label's collider to match the text.
 */
using UnityEngine;
using Holoville.HOTween;

public class UIStoryPage : MonoBehaviour
{
    public GameObject StoryPage;
    public GameObject StatPage;
    public UILabel Title;
    public UILabel Detail;
    public UIScrollView myScrollView;

    void Start()
    {
    }
    void Update()
    {
    }

    public void Switch()
    {
        // The direction of the switch depends only on whether StoryPage is active.
        if( !StoryPage.activeSelf )
        {
            StoryPage.SetActive(true);
            StatPage.SetActive(false); 

            UIPanel panel = StoryPage.GetComponent<UIPanel>();
            if( panel != null ){
                panel.alpha = 0.0f;

                TweenParms tp = new TweenParms();
                tp.Prop("alpha",1.0f);
                tp.Ease(EaseType.Linear);
                HOTween.To(
                    panel,
                    1,
                    tp );

                // The scroll reset and collider fit run only when the story panel has a UIPanel.
                myScrollView.ResetPosition();
                ReAdjustBoxCollider();
            }
        }
        else
        {
            StatPage.SetActive(true);
            StoryPage.SetActive(false);

            UIPanel panel = StatPage.GetComponent<UIPanel>();
            if( panel != null ){
                panel.alpha = 0.0f; 

                TweenParms tp = new TweenParms();
                tp.Prop("alpha",1.0f);
                tp.Ease(EaseType.Linear);
                HOTween.To(
                    panel,
                    1,
                    tp );
            }
        }
    }

    public void ReAdjustBoxCollider()
    {
        BoxCollider collider = Detail.GetComponent<BoxCollider>();
        Vector2 s = Detail.localSize;
        // The collider only grows: a label 600 high with a 400 collider gets size.y 600 and
        // center.y -300.
        if( s.y > collider.size.y ){
            collider.center = new Vector3( collider.center.x, -(Detail.localSize.y/2), collider.center.z );
            collider.size = new Vector3( collider.size.x, Detail.localSize.y, collider.size.z );
        }
    }
}
