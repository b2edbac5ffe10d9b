using UnityEngine;

/// <summary>
/// Moves the object around its starting local position by up to ±XYZ, with the phase advancing at
/// Speed radians per second.
/// </summary>
public class SineWave : MonoBehaviour {

	public float Speed;

	public Vector3 XYZ;
	Vector3 o;
	// Use this for initialization
	
	void Start () {
		// The base position is taken once at Start, so later moves by other code are overwritten
		// each frame.
		o = transform.localPosition;
	}
	
	// Update is called once per frame
	void Update () {

        Vector3 p = o + XYZ * Mathf.Sin(Time.time * Speed);
        transform.localPosition = p;

	}
}
