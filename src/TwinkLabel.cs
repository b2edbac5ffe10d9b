using UnityEngine;

/// <summary>
/// Blinks the widget on the same object by driving its alpha along |sin(time × Speed)|.
/// </summary>
public class TwinkLabel : MonoBehaviour {
	/// <summary>
	/// At 0 the alpha stays at 0, so the widget stays invisible.
	/// </summary>
	public float Speed = 0.0f;
	private UIWidget twinkTarget;
	
	// Use this for initialization
	void Start () {
		twinkTarget = GetComponent<UIWidget>();
	}
	
	// Update is called once per frame
	void Update () {
	
		if(twinkTarget != null){
			twinkTarget.alpha = Mathf.Abs(Mathf.Sin(Time.time * Speed));
		}
	}
}
