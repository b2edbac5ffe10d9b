/*
 * Drives a crane-style camera rig. An invisible craneOrigin sits on the point being looked at and
 * is yawed by tiltDegreeCW, and its child cranePoint holds the camera's starting offset and
 * rotation, so the camera is placed by copying cranePoint's world pose. LookAt, MoveTo and
 * ConfinedPanning move craneOrigin, and TumbleTo and SplitTumbleTo turn it; each then snaps or
 * tweens the camera with HOTween. Awake runs before OnEnable and records the starting pose that a
 * newly built rig uses. Zoom and Zooming tween the field of view from OriginalFoV, and Shake with
 * Update jitters the camera for a short, decaying burst.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;

public class AutoCamara : MonoBehaviour {

    public TeamController[] Controllers;

    private Vector3 screenPoint;
    private Vector3 offset;

    [SerializeField]
    private Transform cranePoint;
    [SerializeField]
    private Transform craneOrigin;
    /// <summary>
    /// Current yaw of craneOrigin in degrees; every move re-applies it, so panning keeps the chosen
    /// viewing angle.
    /// </summary>
    private float tiltDegreeCW = 0;
    public bool IsAuto = false;

    private Vector3 lookAtPos;
    private Vector3 initOffset;

    public static AutoCamara instance;
    public GameObject BlockingMask;
    private bool IsFreeze = false;
    private float fov = 35.0f;

    private float zoomingDist = 0;
    private float tumbleDegree = 0;
    public float maxTumbleDegree = 45.0f;
    public float OriginalFoV= 15.0f;
    private float maxZooming = 10.0f;
    public float panFringeSize = 0.0f;
    public Vector2 DebugPanVec;
    private float cameraViewRadius = 1.0f;

    private Vector3 originPosition;
    private Quaternion originRotation;
    public float shake_decay;
    public float shake_intensity;

    private bool isTumbling = false;

    public void OnEnable()
    {
        tumbleDegree = 0;
        if (instance == null) {
            instance = this;
            FreezeScene(false);
        }

        // The rig is built only when no cranePoint was assigned in the inspector; the new
        // cranePoint takes initOffset and originRotation, which Awake recorded.
        if (cranePoint == null) {
            GameObject origin = new GameObject("craneOrigin");
            craneOrigin = origin.transform;

            craneOrigin.localPosition = Vector3.zero;
            craneOrigin.localRotation = Quaternion.identity;
            craneOrigin.localScale = Vector3.one;

            GameObject crane = new GameObject("cranePoint");
            cranePoint = crane.transform;

            cranePoint.parent = craneOrigin;
            cranePoint.localPosition = initOffset;
            cranePoint.localScale = Vector3.one;
            cranePoint.rotation = originRotation;
        }

        cameraViewRadius = (craneOrigin.position - transform.position).magnitude;

        LookAt(Vector3.zero, false);
    }

    public void FreezeScene(bool isFreeze)
    {
        if(BlockingMask != null)
        {
            BlockingMask.SetActive(isFreeze);
            if (isFreeze)
            {
            }
        }
    }

    public void Zoom(float f)
    {
        StopCoroutine("ZoomCoru");
        if (f == 0)
        {
            // Passing 0 restores the field of view recorded in Awake.
            f = OriginalFoV;
        }
        StartCoroutine(ZoomCoru(f));
    }
    
    IEnumerator ZoomCoru(float fov)
    {
        TweenParms parms = new TweenParms();

        parms.Ease(EaseType.EaseOutSine);
        parms.Prop("fieldOfView", fov);
        HOTween.To(camera, 0.55f, parms);

        yield return null;
    }

    public void Zooming(float delta, bool imm = false)
    {
        // A positive delta lowers zoomingDist, the amount later added to OriginalFoV; the value
        // stays clamped to 0..maxZooming.
        zoomingDist -= delta;
        zoomingDist = Mathf.Clamp(zoomingDist, 0, maxZooming);
        float snap_val = MiscUtilities.SnapToStep(zoomingDist, 0, maxZooming, 5);

        snap_val += OriginalFoV;

        if (imm)
        {
            camera.fieldOfView = snap_val;
        }
        else
        {
            TweenParms parms = new TweenParms();
            parms.Ease(EaseType.EaseOutSine);
            parms.Prop("fieldOfView", snap_val);
            HOTween.To(camera, 0.1f, parms);
        }
    }

    public void Tumble(float deltaDegree)
    {
        tumbleDegree += deltaDegree;
        tumbleDegree = Mathf.Clamp(tumbleDegree, -maxTumbleDegree, maxTumbleDegree);
        float snap_val = MiscUtilities.SnapToStep(tumbleDegree, -maxTumbleDegree, maxTumbleDegree, 2);
        
        // A turn starts only when the snapped target is more than 5 degrees from the current yaw;
        // for example, a current yaw of 0 and a target of 3 does nothing.
        if (Mathf.Abs(tiltDegreeCW - snap_val) > 5)
        {
            SplitTumbleTo(snap_val);
        }
    }

    public void ConfinedPanning(Vector2 panVec)
    {
        // Scaling by 550 over the screen size makes the pan follow the fraction of the screen
        // dragged: 100 pixels on a 1100 pixel wide screen gives 50 units.
        panVec.x = panVec.x * 550 * (1.0f / Screen.width);
        panVec.y = panVec.y * 550 * (1.0f / Screen.height);
        
        Vector3 SDown = transform.forward;
        Vector3 Right = transform.right;

        SDown.y = 0;
        Right.y = 0;

        SDown = SDown.normalized * panVec.y;
        Right = Right.normalized * panVec.x;

        SDown = SDown + Right;

        int width = SceneController.GetInstance().quest.width;
        int height = SceneController.GetInstance().quest.height;

        // Right is reused as the upper bound: the quest grid's width and height plus
        // panFringeSize, with a fixed height of 3.
        Right.Set(width, 3, height);
        Right += Vector3.one * panFringeSize;

        Vector3 left_down = Vector3.one * -panFringeSize;
        // The unclamped target lookAtPos + SDown is bounded between the two corners; SDown, passed
        // by ref, is then given to LookAt as an absolute position.
        MiscUtilities.ClampVector(lookAtPos + SDown, left_down, Right, ref SDown);

        LookAt(SDown, true);
    }

    //diff is current point diffrent.
    public void MoveTo(Vector3 diff)
    {
        LookAt(lookAtPos + diff, true);
    }

    public void LookAt(Vector3 pos, bool imm = false)
    {
        if (IsAuto)
        {
        }
        lookAtPos = pos;
        craneOrigin.position = pos;

        TumbleTo(tiltDegreeCW, imm);


    }
    
    void Awake()
    {
        initOffset = transform.position;
        originRotation = transform.rotation;


        OriginalFoV = camera.fieldOfView;
        
        float targetAspect = camera.aspect;
        // The camera is forced to 16:9 and its viewport shrunk to match: wider screens get side
        // bars, narrower ones get top and bottom bars.
        camera.aspect = 16.0f / 9.0f;
        if (targetAspect > camera.aspect)
        {
            // For a 2.0 aspect screen, scale is about 0.889, so width becomes 0.889 and x about
            // 0.056, centering the view; a 4:3 screen in the other branch gives height 0.75 and y
            // 0.125.
            float scale = camera.aspect / targetAspect;
            UnityEngine.Rect rect = camera.rect;
            float width = rect.width;
            rect = camera.rect;
            rect.x = (1.0f - width * scale) / 2.0f;
            rect.width = width * scale;
            camera.rect = rect;
        }
        else {
            float scale = targetAspect / camera.aspect;
            float height = camera.rect.height;
            UnityEngine.Rect rect = camera.rect;
            rect.y = (1.0f - height * scale) / 2.0f;
            rect.height = height * scale;
            camera.rect = rect;
        }

        isTumbling = false;
        
    }

    public void TumbleTo(float degree, bool imm=false)
    {
        tiltDegreeCW = degree;
        craneOrigin.localRotation = Quaternion.Euler(0, tiltDegreeCW, 0);

        if (imm)
        {
            transform.rotation = cranePoint.rotation;
            transform.position = cranePoint.position;
        }
        else
        {
            TweenParms parms = new TweenParms();

            parms.Ease(EaseType.EaseOutSine);
            parms.Prop("rotation", cranePoint.rotation);
            parms.Prop("position", cranePoint.position);
            // This tween moves the position in a straight line rather than along the orbit;
            // SplitTumbleTo instead follows the orbit.
            HOTween.To(transform, 0.5f, parms);
        }
    }

    public void SplitTumbleTo(float degree)
    {
        // While a split tumble is running, new requests are dropped entirely, and tiltDegreeCW
        // keeps the running target.
        if (isTumbling)
        {
            return;
        }

        isTumbling = true;
        tiltDegreeCW = degree;

        TweenParms parms = new TweenParms();
        parms.Prop("localRotation", Quaternion.Euler(0, tiltDegreeCW, 0));
        // Each tween step copies cranePoint's pose to the camera, so the camera follows the arc
        // around the look-at point instead of cutting across it.
        parms.OnUpdate(new Holoville.HOTween.Core.TweenDelegate.TweenCallback(SimulateSmoothMove));
        parms.OnComplete(new Holoville.HOTween.Core.TweenDelegate.TweenCallback(Complete));
        parms.Ease(EaseType.Linear);

        HOTween.To(craneOrigin, 0.5f, parms);
    }
    
    void SimulateSmoothMove()
    {
        transform.rotation = cranePoint.rotation;
        transform.position = cranePoint.position;
    }
    
    void Complete()
    {
        isTumbling = false;
    }

    // Update is called once per frame
    void Update()
    {
        if (shake_intensity > 0)
        {
            // The camera is offset at random within a sphere of radius shake_intensity around the
            // pose saved by Shake.
            transform.position = originPosition + Random.insideUnitSphere * shake_intensity;
            transform.rotation = new Quaternion(
            originRotation.x + Random.Range(-shake_intensity, shake_intensity) * .02f,
            originRotation.y + Random.Range(-shake_intensity, shake_intensity) * .02f,
            originRotation.z + Random.Range(-shake_intensity, shake_intensity) * .02f,
            originRotation.w + Random.Range(-shake_intensity, shake_intensity) * .02f);
            // With Shake's values, intensity falls by 0.03 from 0.3 each frame, so the shake lasts
            // about 10 frames.
            shake_intensity -= shake_decay;
        }
    }

    public void Shake()
    {
        originPosition = transform.position;
        originRotation = transform.rotation;
        shake_intensity = .3f;
        shake_decay = 0.03f;
    }
}
