using UnityEngine;

public class ShiftTile : MonoBehaviour {
	private float x;
	public float vel=1;
	// Use this for initialization
	void Start () {
		x=transform.position.x;
	}
	
	// Update is called once per frame
	void Update () {
		Vector3 pos=transform.position;
		// Slides left 3 units per second over a 9-unit loop; t=4 gives x-3.
		pos.x = -(Time.time*3)%9+x;
		transform.position=pos;
	}
}
