using UnityEngine;

/// <summary>
/// Fields only; Start and Update are empty, so nothing runs here.
/// </summary>
public class decorObj : MonoBehaviour {
	public int id;
	public int x, y, dir, type;
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}
}
