/*
 * Deactivates its own game object once the camera's aspect ratio drops below 1.5; Update then
 * stops running.
 */
using UnityEngine;

public class CheckResolution : MonoBehaviour {

	public Camera camara;

	void Start () {
		
	}

	void Update () {
		if(camara.aspect < 1.5f) {
			gameObject.SetActive(false);
		}
	}
}
