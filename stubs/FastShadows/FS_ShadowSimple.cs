// Stand-in for Fast Shadows (FS_ShadowSimple): a blob shadow under a unit; nothing is drawn here.
using UnityEngine;

public class FS_ShadowSimple : MonoBehaviour
{
}
