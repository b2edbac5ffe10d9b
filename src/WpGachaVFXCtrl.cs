using UnityEngine;

/// <summary>
/// Holds a spawn prefab reference; the methods do nothing.
/// </summary>
public class WpGachaVFXCtrl : MonoBehaviour {
	
	public NcAttachPrefab prefabSpawn;
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
