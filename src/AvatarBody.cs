using UnityEngine;

/// <summary>
/// A body part of a unit's model; SetGA sets its global alpha, for fading the unit in and out.
/// </summary>
public class AvatarBody : MonoBehaviour
{
    public void SetGA(float alpha)
    {
        if (renderer == null)
            return;

        foreach (Material m in renderer.materials)
        {
            Color c = m.color;
            c.a = alpha;
            m.color = c;
        }
    }
}
