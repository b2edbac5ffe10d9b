/*
 * Pans the lobby camera while the player drags on this object, and records whether the press
 * turned into a drag.
 */
using UnityEngine;

public class Guild : MonoBehaviour {

    private float x;
    private float y;

    private bool isDrag = false;
    private float dragOffsetValue;

    // Use this for initialization
    void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    void OnMouseDown()
    {
        x = Input.mousePosition.x;
        y = Input.mousePosition.y;
    }

    void OnMouseUp()
    {
        if (isDrag)
        {
            isDrag = false;
            return;
        }
    }

    void OnMouseDrag()
    {
        Vector3 target = Vector3.zero;
        // Each pixel of mouse movement shifts the camera 0.01 units, along (1,0,1) for horizontal
        // motion and along (-1,0,1) for vertical motion.
        target += new Vector3(1, 0, 1) * (x - Input.mousePosition.x) * 0.01f;
        target += new Vector3(-1, 0, 1) * (y - Input.mousePosition.y) * 0.01f;
        
        //limit
        if (LobbyMode.instance.MainCamera.transform.position.x + target.x > -35 && 
            LobbyMode.instance.MainCamera.transform.position.x + target.x < -22 &&
            LobbyMode.instance.MainCamera.transform.position.z + target.z > -15 && 
            LobbyMode.instance.MainCamera.transform.position.z + target.z < 0)
        {
            // A step is applied only if the result stays strictly within x -35 to -22 and z -15 to
            // 0; otherwise that frame's motion is dropped.
            LobbyMode.instance.MainCamera.transform.position += target;
        }

        // Squared movement since the last frame; above 10, about 3.2 pixels, the press counts as a
        // drag until the button is released.
        dragOffsetValue = (x - Input.mousePosition.x) * (x - Input.mousePosition.x) + (y - Input.mousePosition.y) * (y - Input.mousePosition.y);
        if (dragOffsetValue > 10f)
        {
            isDrag = true;
        }

        x = Input.mousePosition.x;
        y = Input.mousePosition.y;
    }
}
