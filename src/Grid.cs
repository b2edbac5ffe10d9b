using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One cell of the battle map (MapContainer builds them). It knows its position, whether units
/// can stand on it, its height, the zone buffs lying on it, and its highlight: a cell lit for
/// moving, for a skill's range or for a skill's area. A click on it goes to the stage's input
/// handler. The stage-preview tool has its own cell, PreviewGrid.
/// </summary>
public class Grid : MonoBehaviour, IPathNode<Grid>
{
    public enum FXState
    {
        Inactive,
        MoveCell,
        SkillCell,
        EffectCell,
    }

    public static bool fireGridClick;

    public Point pos = new Point();
    public bool CanPass = true;
    public bool isActive;
    /// <summary>
    /// Height from the map data, without props.
    /// </summary>
    public float rawHeight = 1.0f;
    public List<GridBuff> GridBuffs = new List<GridBuff>();

    private FXState fxState = FXState.Inactive;
    private GameObject fxObj;

    /// <summary>
    /// Height a unit stands at on this cell, props included.
    /// </summary>
    public float Height
    {
        get
        {
            MapContainer mc = MapContainer.GetInstance();
            return mc != null ? mc.GetGridHeight(pos) : rawHeight;
        }
    }

    public FXState FXGridState
    {
        get { return isActive ? fxState : FXState.Inactive; }
        set
        {
            LitSwitch(value != FXState.Inactive);
            fxState = value;
        }
    }

    /// <summary>
    /// Lights the cell as a move cell, or switches its light off.
    /// </summary>
    public void LitSwitch(bool isOn)
    {
        isActive = isOn;
        fxState = isOn ? FXState.MoveCell : FXState.Inactive;
        if (fxObj != null)
            fxObj.SetActive(isOn);
    }

    public void UpdateFXGridPos()
    {
        if (fxObj != null)
            fxObj.transform.position = new Vector3(transform.position.x, Height + 0.05f, transform.position.z);
    }

    void Start()
    {
        SceneController sc = SceneController.GetInstance();
        GameObject prefab = sc != null ? sc.GetVFXPrefab("FX/FX_Grid") : null;
        if (prefab == null)
            return;

        // Raised a little above the surface so the light is drawn on top of the tile.
        fxObj = Instantiate(prefab, new Vector3(transform.position.x, Height + 0.05f, transform.position.z), transform.rotation) as GameObject;
        if (fxObj == null)
            return;
        fxObj.transform.parent = transform;
        fxObj.SetActive(isActive);
    }

    /// <summary>
    /// The cell's own rule for path finding: can anything stand on it.
    /// </summary>
    public bool IsWalkable(Grid inContext)
    {
        return CanPass;
    }

    /// <summary>
    /// Path finding for a unit: the step from the neighbouring cell must be one the unit may
    /// make, by the same rule that lights its move range (height, obstacles, units in the way).
    /// </summary>
    public bool IsWalkable(Grid inContext, object inFrom, object inMover)
    {
        Unit mover = inMover as Unit;
        Grid from = inFrom as Grid;
        SceneController sc = SceneController.GetInstance();
        if (mover == null || from == null || sc == null)
            return CanPass;

        return sc.LightCellsCondition(from.pos, pos, (GameState.Turn)mover.Team, mover.GetMoveOptionFlag());
    }

    void OnMouseDown()
    {
        fireGridClick = true;
    }

    void OnMouseUp()
    {
        if (fireGridClick && StageInputHandler.GetInstance() != null)
            StageInputHandler.GetInstance().CellClicked(this);
    }
}
