/*
 * Reads the ComicNoClick flag on Awake. The label shows the "ComicNeedClick" prompt only when the
 * flag is below 1 and is empty otherwise; the label falls back to a UILabel on the same object.
 */
using UnityEngine;

public class ComicSwitch : MonoBehaviour {

    public UILabel label;
    public bool noNeedToClick;

    void Awake()
    {
        if (label == null)
        {
            label = this.GetComponent<UILabel>();
        }

        noNeedToClick = ClientFlag.Get("ComicNoClick") >= 1;

        if (label != null)
        {
            label.text = noNeedToClick ? string.Empty : Caption.Get("ComicNeedClick");
        }
	}
	
	void Update () {
	}

    public void Clicked() {
	}
}
