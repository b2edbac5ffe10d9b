using UnityEngine;

public class WeaponLabelTabBtn : MonoBehaviour {
	public WeaponLabel		weaponLabel;
	// Use this for initialization
	void Start () { this.enabled = false; }
	
	// Update is called once per frame
	void Update () {}
}
