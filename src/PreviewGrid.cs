/*
 * A clickable map cell for the stage preview. Start spawns a highlight effect as a child, and
 * LitSwitch and FXGridState turn it on and set its look. A mouse press sets a static flag shared
 * by every cell, and the release passes the cell to StagePreviewInputHandler. LateUpdate checks
 * the current move or skill action before sending a selection through CallGridCallback.
 */
using UnityEngine;

public class PreviewGrid : MonoBehaviour , IPathNode<PreviewGrid>
{
	public enum FXState
	{
		Inactive,
		MoveCell,
		SkillCell,
		EffectCell,
	}
	
	FXPreviewGrid fxGrid;
    public bool isActive;
	
	public Vector3 positionCache;
	public Point pos = new Point();

	public bool CanPass = true;

	public float rawHeight = 1.0f;
	/// <summary>
	/// Reads come from MapContainer for pos, so a written value is kept only in rawHeight and the
	/// getter does not return it.
	/// </summary>
	public float Height
	{
		get
		{
			return MapContainer.GetInstance().GetGridHeight(pos);
		}
		set
		{
			rawHeight = value;
		}
	}

	
    /// <summary>
    /// Sets isActive even before Start has created fxGrid, so the cell's state is kept without an
    /// effect object.
    /// </summary>
    public void LitSwitch(bool isOn)
    {
        isActive = isOn;
		
		if(fxGrid != null)
		{
        	fxGrid.gameObject.SetActive(isOn);
       	 	fxGrid.State = isOn ? FXState.MoveCell : FXState.Inactive;
		}
    }

    public void UpdateFXGridPos()
    {
        if (fxGrid != null)
        {
            // Uses the map height with no lift, unlike the 0.05 offset used when the effect is
            // spawned.
            fxGrid.transform.position = new Vector3(positionCache.x, Height, positionCache.z);
        }
    }

	public FXState FXGridState
	{
		// When the cell is unlit this reports Inactive, whatever the effect itself holds.
		get{ return isActive ? fxGrid.State : FXState.Inactive;}
		
		// LitSwitch sets MoveCell first, and the assignment then replaces it; for example,
		// SkillCell lights the cell and ends as SkillCell.
		set{ LitSwitch(value != FXState.Inactive); fxGrid.State = value; }
	}
	

	void Start()
    {
        // The position is cached first because the spawn point below is built from it.
        positionCache = transform.position;
		var newFXObj = Instantiate(SceneController.GetInstance().GetVFXPrefab("FX/FX_Grid"), new Vector3(positionCache.x, Height+0.05f, positionCache.z), transform.rotation) as GameObject;
		newFXObj.transform.parent = transform;
        fxGrid = newFXObj.GetComponent<FXPreviewGrid>();
        newFXObj.SetActive(false);
    }

    public bool IsWalkable(PreviewGrid inContext)
    {
        return CanPass;
    }

    //for drag
	float DragSigma;
	Vector3 screenPoint;
	Vector3 offset;
	float x;
	float y;

    void Update()
    {
        if(dragOffsetValue>0)
        {
	        // The value decays each frame, for example from 10 with a frame time of 0.02 to 10 -
	        // (0.184 + 1) = 8.816, and is set to 0 once it is no longer positive.
	        dragOffsetValue -= dragOffsetValue * Time.deltaTime * 0.92f + 1f;
        }
        else
        {
            dragOffsetValue = 0f;
        }
    }

	//for drag
	bool selected;
	public static bool fireGridClick;

	float dragOffsetValue;

	bool isDrag;
	void LateUpdate()
	{
		// (-1, -1) means no large unit was found near this cell.
		Point checkUnitAtXY = new Point(-1, -1);
		if(selected && !ActionButton.actionButtonClicked)
		{
			GameState gameState = SceneController.GetInstance().gameState;
			//#0000008: 為了方便玩家推測，同格子有不同人物時，要指定誰為使用誰
			if (gameState.CurrentAction == GameState.Actions.Move)
			{
				if (SceneController.GetInstance().GetUnit(pos.X, pos.Y) != null)
				{
					// An early return skips the reset at the end, so selected stays set for the
					// next frame.
					return;
				}
			}
			else if (gameState.CurrentAction == GameState.Actions.Skill)
			{
                bool hasUnit = false;
                Unit aimUnit = SceneController.GetInstance().GetUnit(pos);
                if (aimUnit == null)
                    aimUnit = SceneController.GetInstance().GetProp(pos);
                if (aimUnit != null)
                {
                    hasUnit = true;
                }
                else
                {
                    // Scans the 3x3 block around the cell for a size 3 unit; if there is more than
                    // one, the last one found is the target.
                    for (int x = -1; x <= 1; ++x)
                    {
                        for (int y = -1; y <= 1; ++y)
                        {
                            if (MapContainer.GetInstance().IsValidGridPos(pos.X + x, pos.Y + y))
                            {
                                var unit = SceneController.GetInstance().GetUnit(pos.X + x, pos.Y + y);
                                if (unit != null && unit.size == 3) 
                                {
                                    hasUnit = true;
                                    checkUnitAtXY = new Point(pos.X + x, pos.Y + y);
                                }
                            }
                        }
                    }
				}
				Skill skill = gameState.CurrentSkill.skill;

				if (skill.skillType == Skill.Type.Summon)
				{
					if (hasUnit == true)
					{
                        Debug.LogWarning("!");
						return;
					}
				}
				else
				{
					// Other skills need a target unless their pattern is not None.
					if (hasUnit == false && skill.Pattern == ScriptableSkill.TargetPattern.None)
                    {
                        Debug.LogWarning("!");
                        return;
					}
				}
			}

			// Sends the click to the large unit's cell rather than this one.
			if (checkUnitAtXY.X != -1 && checkUnitAtXY.Y != -1)
			{
                if (isActive)
				    SceneController.GetInstance().CallGridCallback(checkUnitAtXY.X, checkUnitAtXY.Y);
            }
			else
			{
                if (isActive)
                    SceneController.GetInstance().CallGridCallback(pos.X , pos.Y);
            }
        }
		
		
		selected = false;
		ActionButton.actionButtonClicked = false;
	}

	void OnMouseDown()
    {
        // The flag is shared by every cell, and the release handler only reads it.
        PreviewGrid.fireGridClick = true;
    }
	void OnMouseUp()
    {
        if (PreviewGrid.fireGridClick)
        {
            StagePreviewInputHandler.GetInstance().CellClicked(this);
		}
	}
}
