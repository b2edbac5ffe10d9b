/*
 * One log row: a name label and a text label, filled in by UILogPanel.Add.
 */
using UnityEngine;

public class UILogObject : MonoBehaviour {
    public UILabel NameLabel;
    public UILabel Label;
}
