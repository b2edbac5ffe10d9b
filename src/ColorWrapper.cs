/*
 * Copies the public color onto the required UIWidget every frame, so changing or animating the
 * field drives the widget's color.
 */
using UnityEngine;

[RequireComponent(typeof(UIWidget))]
public class ColorWrapper : MonoBehaviour
{
    private UIWidget mWidget;

    public Color color = Color.white;

    void Awake()
    {
        mWidget = GetComponent<UIWidget>();
    }

    void Update()
    {
        mWidget.color = color;
    }
}
