using UnityEngine;

public class RollingU : MonoBehaviour {
	
	public UITexture tex;
	public float Speed=0.05f;
	public bool LinkColor = true;
	
	// Use this for initialization
	void Start () {	
	}
	
	// Update is called once per frame
	void Update () {
		
		Rect res = tex.uvRect;
		
		// Once x passes 2 or -2 it is reset to 0, which keeps the offset bounded for either sign
		// of Speed.
		res.x+= Time.deltaTime *Speed;
		if (res.x > 2) res.x =0;
		if (res.x < -2) res.x =0;
		
		tex.uvRect = res;
		
		// When set, the tint follows the scene ambient light every frame.
		if (LinkColor)
		tex.color = RenderSettings.ambientLight;
	}
}
