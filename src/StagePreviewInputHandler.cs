/*
 * Turns touch gestures into camera moves for the stage preview and decides when clicks on buttons,
 * units and cells are ignored. Awake keeps one instance, and Start wires TouchKit pan and rotation
 * recognizers to Panning/EndPanning and Rotating/EndRotation and creates a state machine that
 * begins in StagePreviewDisabledState. Each gesture handler sums its deltas and sets a moving flag
 * once the sum passes its threshold. That flag feeds the Block checks and the static click flags
 * on Unit and PreviewGrid.
 */
using UnityEngine;
using Prime31.StateKit;

public class StagePreviewInputHandler : MonoBehaviour {

    public enum UnitControlState
    {
        LostFocus,
        SelectMoveCell,
        SelectSkillCell,
        ConfirmTarget,

        ShowRanges,
    }

    private enum UIFocusLockFlag
    {
        Button,
        Cell,
        Unit,
        None,
    };

   

    public enum StageInputStates
    {
        InitialState,
        FocusEnemyState,
      FocusTeamMemberState,
        
        
        SelectSkillTargetState,
        ConfirmTargetState,

        DisabledState,

        Invalid,
    }

    /// <summary>
    /// Returned by GetInstance; set by the first Awake and never cleared here.
    /// </summary>
    private static StagePreviewInputHandler instance = null;
    private SceneController sceneCtrl;

    
    private SKStateMachine<StagePreviewInputHandler> stateMachine;
   
    private Unit focusedUnit;
    private Unit targetedUnit;
    private PreviewGrid targetedCell;
    /// <summary>
    /// Raised for a short window after a button press, so cell and unit clicks from the same touch
    /// are blocked.
    /// </summary>
    private bool buttonHandling = false;
    public bool scrollHandling = false;
    private bool cameraPanning;
    private bool cameraRotating;
    private bool cameraZooming;
    /// <summary>
    /// Pan deltas summed by Panning and decayed each frame in Update; its squared length is tested
    /// against panSqrThreshold.
    /// </summary>
    private Vector2 panVec = Vector2.zero;
    private float rotateDegree;
    private float pinchDist;

    /// <summary>
    /// Written by ChangeState; stays Invalid until the first change, since Start does not set it.
    /// </summary>
    public StageInputStates debugState = StageInputStates.Invalid;

    /// <summary>
    /// Compared with a squared magnitude, so 0.001 means a pan length of about 0.032.
    /// </summary>
    public float panSqrThreshold = 0.001f;
    public float rotateThreshold = 15.0f;
    public float pinchThreshold = 0.1f;

    private UIFocusLockFlag focusFlag = UIFocusLockFlag.None;

    public delegate void CellClickCallback(Point p);
    public CellClickCallback cccallback;

    public static StagePreviewInputHandler GetInstance()
    {
        return instance;
    }

    public StageInputStates GetCurrentState()
    {
        // Has no null check, so it needs the stateMachine made in Start; GetPreviousState returns
        // Invalid instead.
        return (StageInputStates)stateMachine.currentState.GetStateEnum();
    }

    public StageInputStates GetPreviousState()
    {
        if (stateMachine == null || stateMachine.previousState == null)
        {
            return StageInputStates.Invalid;
        }
        return (StageInputStates)stateMachine.previousState.GetStateEnum();
    }

    public R ChangeState<R>() where R : SKState<StagePreviewInputHandler>
    {
        R st = stateMachine.changeState<R>();
        debugState = GetCurrentState();
        return st;
    }

    public Unit FocusedUnit
    {
        get { return focusedUnit; }
        set { focusedUnit = value; }
    }
    public Unit TargetedUnit
    {
        get { return targetedUnit; }
    }
    public PreviewGrid TargetedCell
    {
        get { return targetedCell; }
    }

    private bool cameraIsMoving
    {
        get { return cameraPanning || cameraRotating || cameraZooming; }
    }

    private void Awake()
    {
        // A second handler destroys its own GameObject and returns, so the first instance stays
        // registered.
        if (instance != null && instance != this) 
        {
            Destroy(gameObject);
            return ;
        }
        if (instance == null) 
        {
            instance = this;
        }
       

        cameraPanning = false;
        cameraRotating = false;
        cameraZooming = false;

    }

    private void Start()
    {
       
        sceneCtrl = SceneController.GetInstance();

        TKPanRecognizer pan = new TKPanRecognizer();
        pan.gestureRecognizedEvent += (r) =>
        {
            Panning(r.deltaTranslation);
        };
        pan.gestureCompleteEvent += (r) =>
        {
            EndPanning();
        };
        TouchKit.addGestureRecognizer(pan);

        TKRotationRecognizer rotate = new TKRotationRecognizer();
        rotate.gestureRecognizedEvent += (r) =>
        {
            Rotating(r.deltaRotation);
        };
        rotate.gestureCompleteEvent += (r) =>
        {
            EndRotation();
        };
        TouchKit.addGestureRecognizer(rotate);

        // Created last, so state queries made before Start has run find no machine.
        stateMachine = new SKStateMachine<StagePreviewInputHandler>(this, new StagePreviewDisabledState());
    }

    void Update()
    {
        // Fetched again each frame until it is set, because every Block check dereferences
        // sceneCtrl.
        if (sceneCtrl == null)
        {
            sceneCtrl = SceneController.GetInstance();
        }

        // Example: a pan vector of length 0.05 shrinks by 1% per frame and drops under the
        // threshold length of about 0.032 after about 46 frames, when EndPanning clears the pan
        // flag.
        panVec *= 0.99f;
        if (panVec.sqrMagnitude < panSqrThreshold)
        {
            EndPanning();
        }
    }

    // Block all gameplay gestures
    public bool BlockAllGameplayInput()
    {
        return cameraIsMoving || sceneCtrl.inEventMode || sceneCtrl.stageEnded || scrollHandling;
    }

    public bool BlockCellClick()
    {
        // Adds the post-button window on top of the gameplay block.
        return buttonHandling || BlockAllGameplayInput();
    }

    public bool BlockButtonClick()
    {
        return BlockAllGameplayInput()  || sceneCtrl.CoOpIsWaiting;
    }

    public bool BlockUnitClick()
    {
        // Unit clicks are blocked by everything that blocks buttons, plus the post-button window.
        return buttonHandling || BlockButtonClick();
    }

    public void ExButtonClickFlag()
    {
        // Opens the same short block window as ButtonClicked; the flag is cleared by the lambda
        // passed with 0.1f to MiscUtilities.DelayedLambda0Arg.
        buttonHandling = true;
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.1f, () =>
        {
            buttonHandling = false;
        }));
    }

    public void ButtonClicked(ActionButton button)
    {
        if (BlockButtonClick())
        {
            return;
        }
        // Presses are also ignored while auto play runs.
        if (sceneCtrl.autoPlay || sceneCtrl.IsInAutoPlay)
        {
            return;
        }


        // Focus and the block flag are both set before ButtonClickImplement runs.
        focusFlag = UIFocusLockFlag.Button;
        buttonHandling = true;
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.1f, () =>
        {
            buttonHandling = false;
        }));
        
        

        ButtonClickImplement(button);
    }

    private void ButtonClickImplement(ActionButton button)
    {
        

    }

    // Called from Unit
    public void UnitClicked(Unit unit)
    {
        
    }

    public void SelectUnitBypass(Unit unit)
    {
        UnitClickImplement(unit);
    }
    private void UnitClickImplement(Unit unit)
    {

    }

    public void CellClicked(PreviewGrid cell)
    {

    }

    private void CellClickImplement(PreviewGrid cell)
    {
       
    
    }


    // Camera control
    public bool BlockPanning()
    {
        // Panning gives way to an active rotation or zoom, to scrollHandling, and to whatever
        // blocks rotation.
        return cameraRotating || cameraZooming || scrollHandling || BlockRotating();
    }

    public bool BlockRotating()
    {
        // Rotation is not blocked by panning; only event mode or an ended stage stop it.
        return sceneCtrl.inEventMode || sceneCtrl.stageEnded;
    }

    public void Panning(Vector2 delta)
    {
        if (BlockPanning())
        {
            return;   
        }

        // Small deltas are summed until they pass the threshold, so slight finger jitter does not
        // count as a drag.
        panVec += delta;
        if (panVec.sqrMagnitude > panSqrThreshold)
        {
            cameraPanning = true;
            // Don't fire unit clicks while dragging
            Unit.fireUnitClick = false;
            PreviewGrid.fireGridClick = false;
        }
        else
        {
            // Not dragging
            cameraPanning = false;

            // Fire unit clicks because not dragging
            Unit.fireUnitClick = true;
            PreviewGrid.fireGridClick = true;
            // Below the threshold the camera does not move.
            return;
        }

        // The delta is inverted and scaled, e.g. a (10, 0) move asks for (-0.1, 0).
        AutoCamara.instance.ConfinedPanning(delta * -0.01f);
    }

    public void EndPanning()
    {
        cameraPanning = false;
        // Clearing the sum makes the next pan pass the threshold again from zero.
        panVec = Vector2.zero;
    }

    public void Rotating(float degree)
    {
        if (BlockRotating())
        {
            return;
        }

        // Example: deltas of 10 and then 8 degrees sum to 18, past the 15 degree threshold, so the
        // second call starts tumbling.
        rotateDegree += degree ;
        if (Mathf.Abs(rotateDegree) > rotateThreshold)
        {
            cameraRotating = true;
            // Don't fire unit clicks while dragging
            Unit.fireUnitClick = false;
            PreviewGrid.fireGridClick = false;
        }
        else
        {
            // Not dragging
            cameraRotating = false;
            return;
        }

        // While zooming, the rotation flag is set but the camera is not tumbled.
        if (cameraZooming)
        {
            return;
        }

        // The sign is flipped, so the camera turns opposite to the reported delta.
        AutoCamara.instance.Tumble(degree*-1);
        // The sum decays by 1% on each applied step.
        rotateDegree *= 0.99f;
    }

    public void EndRotation()
    {
        cameraRotating = false;
        rotateDegree = 0.0f;
    }

    public void Pinching(float delta)
    {
        // Same sum-then-threshold scheme as Rotating, with pinchThreshold 0.1 by default.
        pinchDist += delta;
        if (Mathf.Abs(pinchDist) > pinchThreshold)
        {
            cameraZooming = true;
            // Don't fire unit clicks while dragging
            Unit.fireUnitClick = false;
            PreviewGrid.fireGridClick = false;
        }
        else
        {
            // Not dragging
            cameraZooming = false;
            return;
        }

        // Mirror of the zoom check in Rotating: while rotating, no zoom is applied.
        if (cameraRotating)
        {
            return;
        }

        // The zoom step is ten times the pinch delta, e.g. 0.05 becomes 0.5.
        AutoCamara.instance.Zooming(delta * 10.0f , true);
    }

    public void EndPinch()
    {
        cameraZooming = false;
        // Reset so the next pinch must pass the threshold from zero.
        pinchDist = 0.0f;
    }
}
