using UnityEngine;

/// <summary>
/// Unit card used while dragging; it adds no behaviour of its own.
/// </summary>
public class DraggingUnitCard : UnitsCard
{
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
