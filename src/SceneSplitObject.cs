using UnityEngine;

/// <summary>
/// The part of a page's scene that is kept aside until the page is opened; Init switches it on
/// before the page change.
/// </summary>
public class SceneSplitObject : MonoBehaviour
{
    public GameObject[] parts;

    public void Init()
    {
        gameObject.SetActive(true);
        if (parts == null)
            return;
        foreach (GameObject go in parts)
        {
            if (go != null)
                go.SetActive(true);
        }
    }
}
