using UnityEngine;

/// <summary>
/// Marks a model shown as a still picture (the status view): its animation is stopped so the
/// model keeps its pose.
/// </summary>
public class MyUnitNoAnim : MonoBehaviour
{
    void Start()
    {
        Animation anim = GetComponent<Animation>();
        if (anim != null)
        {
            anim.playAutomatically = false;
            anim.enabled = false;
        }
    }
}
