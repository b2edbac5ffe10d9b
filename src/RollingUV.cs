using UnityEngine;

public class RollingUV : MonoBehaviour {

	public UITexture tex;
	public float Speed=0.05f;
	public bool LinkColor = true;

	// Use this for initialization
	void Start () {	
	}

	// Update is called once per frame
	void Update () {

		Rect res = tex.uvRect;

		// Both axes scroll at the same rate; each resets only above 2, so a negative Speed is
		// never wrapped.
		res.x+= Time.deltaTime *Speed;
		if (res.x > 2) res.x =0;

		res.y+= Time.deltaTime *Speed;
		if (res.y > 2) res.y =0;

		tex.uvRect = res;
		
		// When set, the tint follows the scene ambient light every frame.
		if (LinkColor)
			tex.color = RenderSettings.ambientLight;
	}
}
