using UnityEngine;

public class Rotate : MonoBehaviour {
	private Vector3 angle;
	void Start () {
		angle = transform.eulerAngles;
	}
	
	// Update is called once per frame
	void Update () {
		// Spins about Y at 100 degrees per second, independent of frame rate.
		angle.y += 100*Time.deltaTime;
		transform.eulerAngles = angle;
	}
}
