/*
 * Holds a shared table root object, a switch for the scene controller's event-mode flag, a check
 * for when dragging is allowed, and two camera pans. CanDrag tests event mode, drag disabling, the
 * message box, the turn and the game state; the pan methods do not call it themselves. Both pans
 * turn a screen-space difference into a horizontal camera offset and move only if the new position
 * stays inside bounds set by the quest's width and height.
 */
using UnityEngine;
using System;

public class TableCreator : MonoBehaviour
{
    public static GameObject table;
    float x, y;
    float dragOffsetValue;
    bool isDrag;

    void Start ()
    {
    }

    void Update ()
    {
    }

    [ContextMenu("Create")]
    public void Create ()
    {
        Create(10, 10);
    }

    [ContextMenu("Freeze")]
    public void Freeze ()
    {
        Freeze(true);
    }
    [ContextMenu("Unfreeze")]

    public void Unfreeze ()
    {
        Freeze(false);
    }

    public static void Freeze (bool b)
    {
        SceneController.GetInstance().inEventMode = b;
    }

    

    public static void Create (int width, int length)
    {
        var root = new GameObject();
        // Deactivated right after creation, so the root stays hidden until something activates it.
        root.gameObject.SetActive(false);
        root.name = "Table";
        // Each call replaces the static reference with the new root.
        table = root;
    }

    public static bool CanDrag ()
    {
        if (EventMode.instance != null && !EventMode.instance.isClose)
            return false;

        if (DragDisabler.DragDiabled || StageMode.instance.MsgBox.showing)
            return false;

        var state = SceneController.GetInstance().gameState;

        // Only turn 0 allows dragging, whatever the state below.
        if (state.CurrentTurn != 0)
            return false;

        return state.CurrentState == GameState.State.NONE || 
            state.CurrentState == GameState.State.SelectGrid ||
            state.CurrentState == GameState.State.Moving;
    }

    public static void DragCamera (Vector2 delta)
    {
        var MainCamera = SceneController.GetInstance().MainCamera;
        Vector3 offset = Vector3.zero;
        var _forward = MainCamera.transform.forward;
        var _right = MainCamera.transform.right;
        // Dropping y keeps panning flat so the camera height never changes; Normalize then
        // restores unit length.
        _forward.y = 0;
        _right.y = 0;
        _forward.Normalize();
        _right.Normalize();

        // The delta is negated and scaled by 0.01, so a 100-pixel drag to the right moves the
        // camera 1 unit left.
        offset = offset + _right * -delta.x * 0.01f;
        offset = offset + _forward * -delta.y * 0.01f;

        var width = SceneController.GetInstance().quest.width;
        var height = SceneController.GetInstance().quest.height;

        var fx = 7f;
        var fxt = 1f;
        var fy = -10f;
        var mp = MainCamera.transform.position;

        // With width 10, x must stay between 6 and 19; a move outside is dropped whole, not
        // clamped.
        if (mp.x + offset.x > fx - fxt && mp.x + offset.x < fx + width + fxt * 2f
            && mp.z + offset.z > fy - fxt && mp.z + offset.z < fy + height + fxt * 2f)
            MainCamera.MoveTo(offset);
    }

    public static void DragCameraTo (float tx, float ty)
    {
        var MainCamera = SceneController.GetInstance().MainCamera;
        Vector3 offset = Vector3.zero;
        var _forward = MainCamera.transform.forward;
        var _right = MainCamera.transform.right;
        _forward.y = 0;
        _right.y = 0;
        _forward.Normalize();
        _right.Normalize();

        // The target minus the current mouse position gives the pan, so tx 500 with mouse x 400
        // moves 1 unit along right.
        offset = offset + _right * (tx - Input.mousePosition.x) * 0.01f;
        offset = offset + _forward * (ty - Input.mousePosition.y) * 0.01f;

        var width = SceneController.GetInstance().quest.width;
        var height = SceneController.GetInstance().quest.height;

        var fx = 7f;
        var fxt = 1f;
        var fy = -10f;
        var mp = MainCamera.transform.position;

        if (mp.x + offset.x > fx - fxt && mp.x + offset.x < fx + width + fxt * 2f
            && mp.z + offset.z > fy - fxt && mp.z + offset.z < fy + height + fxt * 2f)
            MainCamera.MoveTo(offset);
    }
}
