/*
 * A toggle whose checked state is mirrored by showing or hiding CheckedImage through the IsChecked
 * setter; each click flips the state.
 */
using UnityEngine;

public class CheckBox : MonoBehaviour
{
    private bool isChecked = false;   // Default: 那個Component有沒有打勾

    public bool IsChecked
    {
        get { return isChecked; }
        set
        {
            isChecked = value;
            CheckedImage.SetActive(isChecked);
        }
    }

    public GameObject CheckedImage;

    void Start()
    {
        // The two flips cancel out, so the box starts unchecked, but going through the setter also
        // hides the image.
        IsChecked = !IsChecked;
        OnClick();
    }

    void Update()
    {

    }

    void OnClick()
    {
        IsChecked = !IsChecked;
        if (IsChecked)
        {
            CheckedImage.SetActive(true);
        }
        else
        {

            CheckedImage.SetActive(false);
        }
    }
}
