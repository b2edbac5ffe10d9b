/*
 * Counts presses on DragDisabler objects in one static counter: a press adds one, a release
 * subtracts one, and DragDiabled is true while the count is above zero. Every instance's Awake
 * resets the shared count.
 */
using UnityEngine;

public class DragDisabler : MonoBehaviour
{
    static int dragDiabledCount;
    public static bool DragDiabled
    {
        get
        {
            return dragDiabledCount > 0;
        }
        set
        {
            dragDiabledCount += value?1:-1;
        }
    }
    public void Reset()
    {
        dragDiabledCount = 0;
    }
	// Use this for initialization
	void Awake () {
        Reset();
	}
	
	void Start () {
        
	}
    void OnPress(bool isPress)
    {
        DragDiabled = isPress;
    }
	// Update is called once per frame
	void Update () {
        
	}
}
