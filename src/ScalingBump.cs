using UnityEngine;

/// <summary>
/// Pulses the scale around its starting value by up to ±XYZ, with the phase advancing at Speed
/// radians per second.
/// </summary>
public class ScalingBump : MonoBehaviour {
	
	public float Speed;
	
	public Vector3 XYZ;
	Vector3 o;
	// Use this for initialization
	
	void Start () {
		// The base scale is taken once at Start; later scale changes are overwritten every frame.
		o = transform.localScale;
	}
	
	// Update is called once per frame
	void Update () {
		
		Vector3 p = o + XYZ * Mathf.Sin(Time.time * Speed);
		transform.localScale = p;

	}
}
