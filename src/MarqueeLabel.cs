using UnityEngine;

/// <summary>
/// Scrolls left at 100 units per second and jumps back to x = 0 after passing -4000, which is about
/// 40 s per loop.
/// </summary>
public class MarqueeLabel : MonoBehaviour {

    // Use this for initialization
    void Start() {

    }

    // Update is called once per frame
    void Update() {
        Vector3 pos = transform.localPosition;
        pos.x -= Time.deltaTime * 100f;
        transform.localPosition = pos;
        if (pos.x < -4000f)
        {
            pos.x = 0f;
            transform.localPosition = pos;
        }
    }
}
