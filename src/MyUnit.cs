using System.Collections;
using UnityEngine;

/// <summary>
/// The avatar on the title screen while a new account is made: Show walks it in to its spot,
/// Back walks it out and hides it. done is false while either is playing.
/// </summary>
public class MyUnit : MonoBehaviour
{
    public bool done = true;
    public float walkTime = 0.8f;
    public float walkDistance = 2.0f;

    private Animation anim;
    private Vector3 spot;

    void Awake()
    {
        spot = transform.localPosition;
    }

    /// <summary>
    /// Adds the demo walk and idle clips to the model's animation and starts it idling.
    /// </summary>
    public void SetupAnim()
    {
        anim = GetComponent<Animation>();
        if (anim == null)
            return;

        AnimationClip clipWalk = Resources.Load("Unit/Animation/DemoWalk") as AnimationClip;
        AnimationClip clipIdle = Resources.Load("Unit/Animation/DemoIdle") as AnimationClip;
        if (clipWalk != null)
            anim.AddClip(clipWalk, "Walk");
        if (clipIdle != null)
            anim.AddClip(clipIdle, "Idle");
        anim.Play("Idle");
    }

    public IEnumerator Show()
    {
        done = false;
        gameObject.SetActive(true);
        IEnumerator e = Walk(spot - Vector3.right * walkDistance, spot);
        while (e.MoveNext())
            yield return e.Current;
        Play("Idle");
        done = true;
    }

    public IEnumerator Back()
    {
        done = false;
        IEnumerator e = Walk(spot, spot - Vector3.right * walkDistance);
        while (e.MoveNext())
            yield return e.Current;
        gameObject.SetActive(false);
        done = true;
    }

    private IEnumerator Walk(Vector3 from, Vector3 to)
    {
        Play("Walk");
        float t = 0f;
        while (t < walkTime)
        {
            transform.localPosition = Vector3.Lerp(from, to, t / walkTime);
            t += Time.deltaTime;
            yield return null;
        }
        transform.localPosition = to;
    }

    private void Play(string clip)
    {
        if (anim != null && anim.GetClip(clip) != null)
            anim.Play(clip);
    }
}
