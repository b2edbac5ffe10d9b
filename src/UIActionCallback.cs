using UnityEngine;

/// <summary>
/// Called by a legacy selector view when it closes, with the view's object.
/// </summary>
public delegate void UIActionCallback(GameObject go);
