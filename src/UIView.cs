using UnityEngine;

/// <summary>
/// Base for openable panels; UISelectorChar and UISelectorSkill cast their OpenView to concrete
/// subclasses.
/// </summary>
public abstract class UIView : MonoBehaviour
{
    public abstract void Open();
    public abstract void Close();
}
