using UnityEngine;

/// <summary>
/// The mount of a mounted unit: its own model and animations, played along with the rider's.
/// </summary>
public class Horse : MonoBehaviour
{
    public Unit riderUnit;
}
