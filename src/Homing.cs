/*
 * Flies a projectile along a randomised curve from the caster to a temporary trigger box at the
 * target, then plays the hit effect. Start places both ends, builds a three-point curved path and
 * starts two HOTween tweens. One is the 1.5-second flight and the other a 1.35-second countdown of
 * DyingTime, whose completion calls OnHit shortly before the flight ends. With no SceneController,
 * the casterPos and targetPos transforms stand in for the units.
 */
using UnityEngine;
using Holoville.HOTween;
using Holoville.HOTween.Plugins;

public class Homing : FXCallback
{
    private Transform _target;
    private Rigidbody _rigidbody;
    private bool IsPiercing;
    public float DyingTime;
    private bool IsDying;
    public GameObject HitPrefab;

    public float _velocity = 6.15f;
    public float _torque = 30.0f;
    public float DelayTime = 0.7f;
    void Start()
    {
        GameObject get_object = new GameObject();
        BoxCollider get_collider = get_object.AddComponent<BoxCollider>();
        get_collider.size = new Vector3(0.8f, 0.8f, 0.8f);
        get_collider.isTrigger = true;
        Transform targetTrans = get_object.transform;
        if (Target == null && SceneController.GetInstance() == null)
        {
            targetTrans.position = new Vector3(targetPos.position.x, targetPos.position.y, targetPos.position.z);
        }
        else
            if (TargetGrid != null)
            {
                // Aims Height + 1.25 above the grid origin, so with Height 2 the box sits 3.25
                // units up.
                targetTrans.position = new Vector3(TargetGrid.transform.position.x, TargetGrid.transform.position.y + TargetGrid.Height + 1 + 0.75f - 0.5f, TargetGrid.transform.position.z);
            }
            else {
                targetTrans.position = new Vector3(Target.transform.position.x, Target.transform.position.y + 1.0f, Target.transform.position.z);
            }
        _target = targetTrans;
        if (Caster == null && SceneController.GetInstance() == null)
        {
            transform.position = new Vector3(casterPos.position.x, casterPos.position.y + 1.0f, casterPos.position.z);
            transform.rotation = casterPos.rotation;
        }
        else
        {
            transform.position = new Vector3(Caster.transform.position.x, Caster.transform.position.y + 1.0f, Caster.transform.position.z);
            transform.rotation = Caster.transform.rotation;
        }
        _rigidbody = transform.rigidbody;
        Vector3 p_pos = (_target.position - this.transform.position);
        Vector3[] paths = new Vector3[3];
        paths[0] = new Vector3(0.0f, 1.0f, 0.0f);
        // The path is relative to the start position, so its last point is the caster-to-target
        // offset.
        paths[2] = p_pos;
        p_pos.Normalize();
        Vector3 side = Vector3.Cross(p_pos, new Vector3(0.0f, 1.0f, 0.0f));
        side.Normalize();
        // This control point sits 1.5 units behind the start, up to 5 units to either side and 2
        // to 3 units up. For a target along +z, side is (-1,0,0), so a side roll of 0.4 and a
        // height of 2.5 give (-2, 2.5, -1.5).
        paths[1] = -p_pos * 1.5f + Random.Range(-1.0f, 1.0f) * 5.0f * side + new Vector3(0, Random.Range(2.0f, 3.0f), 0);
        Holoville.HOTween.TweenParms parms = new Holoville.HOTween.TweenParms();
        parms.Ease(EaseType.EaseOutSine);
        parms.Prop("position", new PlugVector3Path(paths, true, PathType.Curved).OrientToPath());
        parms.OnComplete(()=>{
            IsHit = true;
        });
        HOTween.To(transform, 1.5f, parms);
        parms = new Holoville.HOTween.TweenParms();
        parms.Prop("DyingTime", (object)0);
        parms.OnComplete(() =>
        {
            IsHit = true;
            OnHit();
        });
        HOTween.To(this, 1.35f, parms);
    }

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// Does nothing without the target box and a Rigidbody. Otherwise the box is destroyed a second
    /// later and the hit prefab appears 1.75 units below it, which for a unit target is 0.75 below
    /// the unit's origin.
    /// </summary>
    void OnHit()
    {
        if (_target == null || _rigidbody == null)
            return;
        Destroy(_target.gameObject, 1.0f);
        IsHit = true;
        if (HitPrefab != null)
        {
            GameObject hitObj = Instantiate(HitPrefab) as GameObject;
            hitObj.transform.position = _target.transform.position - new Vector3(0, 1.75f, 0);
            IsHit = true;
        }
        if(!IsPiercing && !IsDying)
        {
            DyingTime = 0.931f;
            IsDying = true;
        }
    }
}
