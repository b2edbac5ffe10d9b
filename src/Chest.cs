using UnityEngine;

/// <summary>
/// A treasure chest standing on the battle map at cell (X, Y); a unit that steps on the cell
/// opens it (SceneController.CheckChest).
/// </summary>
public class Chest : MonoBehaviour
{
    public int X;
    public int Y;
}
