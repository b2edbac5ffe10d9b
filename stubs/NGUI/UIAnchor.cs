// Stand-in for the NGUI library: UIAnchor, which keeps its object at a side of a container (kept, not applied).
using UnityEngine;

public class UIAnchor : MonoBehaviour
{
	public GameObject container;
}
