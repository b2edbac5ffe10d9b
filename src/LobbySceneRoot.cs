using UnityEngine;

/// <summary>
/// Scene references set in the inspector: unit spots and the scene camera.
/// </summary>
public class LobbySceneRoot : MonoBehaviour {
	public Transform[] unitSpots;
	public Camera sceneCam;
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}
}
