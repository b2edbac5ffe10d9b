// Stand-in for the NGUI library: UICenterOnChild, which centres a scroll view on a child and reports it.
using UnityEngine;

public class UICenterOnChild : MonoBehaviour
{
	public delegate void OnCenterCallback (GameObject centeredObject);

	public OnCenterCallback onCenter;
}
