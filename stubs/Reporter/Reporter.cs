// Stand-in for the in-game log viewer (Reporter): a component whose log window draws nothing here; logs go to standard output.
using UnityEngine;

public class Reporter : MonoBehaviour
{
	public void OnGUIDraw()
	{
	}
}
