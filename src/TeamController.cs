/*
 * Registers every team in a shared static list on Awake, and lets a team with IsAI false be
 * dragged sideways with the mouse. OnMouseDown records the object's screen depth and the offset
 * from the cursor. OnMouseDrag reuses both, so the object follows the cursor without jumping to
 * it.
 */
using UnityEngine;
using System.Collections.Generic;

public class TeamController : MonoBehaviour {
    public Unit[] Units;
    public int Force;

	public bool IsAI = true;

	/// <summary>
	/// Created by the first Awake; each TeamController adds itself once.
	/// </summary>
	public static List<TeamController> TeamControllerList;

    private Vector3 screenPoint;
    private Vector3 offset;

	// Use this for initialization
	void Awake () {
        if (TeamControllerList == null)
            TeamControllerList = new List<TeamController>();
        TeamControllerList.Add(this);
	}
    void Start()
    {
        if (IsAI)
        {
            foreach (TeamController Team in TeamControllerList)
            {
            }
        }
    }

    // Update is called once per frame
    void Update () {
	
	}

    void OnMouseDown()
    {
        if (IsAI)
            return;
        screenPoint = Camera.main.WorldToScreenPoint(gameObject.transform.position);

        // The offset is the gap between the object and the cursor's world point at the object's
        // depth, and it keeps the grab point fixed while dragging.
        offset = gameObject.transform.position - Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, screenPoint.z));
    }

    void OnMouseDrag()
    {
        if (IsAI)
            return;
        Vector3 curScreenPoint = new Vector3(Input.mousePosition.x, Input.mousePosition.y, screenPoint.z);
        Vector3 curPosition = Camera.main.ScreenToWorldPoint(curScreenPoint) + offset;
        // Only x follows the cursor; y is kept and z is forced to 0.
        Vector3 pos = new Vector3(curPosition.x, transform.position.y, 0);
        transform.position = pos;
    }
}
