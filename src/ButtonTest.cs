using UnityEngine;

public class ButtonTest : MonoBehaviour {
  
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	
	/// <summary>
	/// Logs only; it has no game effect.
	/// </summary>
	public void Test() {
	    Debug.Log("gfdgdfgdfgd");
	}
}
