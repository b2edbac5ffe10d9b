// Stand-in for the NGUI library: UIAtlas, a sprite sheet (no art; only its identity is kept).
using UnityEngine;

public class UIAtlas : MonoBehaviour
{
}
