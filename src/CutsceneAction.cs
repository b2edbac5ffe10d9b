/*
 * A Unity component that drives one cutscene: it swaps in an actor, registers up to four animation
 * clips on it under the fixed names Cut1 to Cut4, and exposes parameterless methods that play a
 * numbered sound effect or animation. Refresh must run after the actor changes, because it
 * registers the clips, disables weapons and song controllers and starts Cut1. SetActor and
 * DebugShow both end by calling Refresh. OnFinish marks the cutscene finished and removes its
 * object.
 */
using UnityEngine;

public class CutsceneAction : MonoBehaviour 
{
	/// <summary>
	/// Sound slots 1 to 8, chosen by index in playSFX and sent to the SystemSFX singleton.
	/// </summary>
	public AudioClip SFX1;
	public AudioClip SFX2;
	public AudioClip SFX3;
	public AudioClip SFX4;
	public AudioClip SFX5;
	public AudioClip SFX6;
	public AudioClip SFX7;
	public AudioClip SFX8;
	
	public Camera Camera1;
	public Camera Camera2;
	public Camera Camera3;
	public Camera Camera4;
	
	/// <summary>
	/// Clips registered on the actor by Refresh under the names Cut1 to Cut4; a null clip leaves
	/// its name unregistered.
	/// </summary>
	public AnimationClip AnimationClip1;
	public AnimationClip AnimationClip2;
	public AnimationClip AnimationClip3;
	public AnimationClip AnimationClip4;

    public bool IsFinished = false;
    /// <summary>
    /// When set, Refresh deactivates every WeaponSlot found under this object, including those on
    /// the actor.
    /// </summary>
    public bool IsNoWeapon = false;

    /// <summary>
    /// Actor whose Animation receives the Cut clips; SetActor replaces it, and the hand-change and
    /// play methods all go through it.
    /// </summary>
    public Animation Actor;

    /// <summary>
    /// Sets the flag before deactivating and destroying the object, so anything holding this
    /// component can still read IsFinished.
    /// </summary>
    public void OnFinish()
    {
        IsFinished = true;

        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Does nothing when the actor has no AvatarConfig.
    /// </summary>
    public void ChangeRightHand(int id)
    {
        AvatarConfig avatar_config = Actor.GetComponent<AvatarConfig>();
        if (avatar_config != null)
        {
            avatar_config.ChangeRightHand(id);
        }
    }

    public void ChangeLeftHand(int id)
    {
        AvatarConfig avatar_config = Actor.GetComponent<AvatarConfig>();
        if (avatar_config != null)
        {
            avatar_config.ChangeLeftHand(id);
        }
    }

    /// <summary>
    /// The index checks are separate ifs, so an index outside 1 to 8 plays nothing.
    /// </summary>
    private void playSFX(int i)
	{
		if (i == 1)
	    {
	      SystemSFX.GetInstance().Play(SFX1);
	    }
        if (i == 2)
        {
	      SystemSFX.GetInstance().Play(SFX2);
        }
        if (i == 3)
        {			
	      SystemSFX.GetInstance().Play(SFX3);
        }
        if (i == 4)
        {
	      SystemSFX.GetInstance().Play(SFX4);
        }
        if (i == 5)
        {
	      SystemSFX.GetInstance().Play(SFX5);
        }
        if (i == 6)
        {
	      SystemSFX.GetInstance().Play(SFX6);
        }
        if (i == 7)
        {
	      SystemSFX.GetInstance().Play(SFX7);
        }
        if (i == 8)
        {
	      SystemSFX.GetInstance().Play(SFX8);
        }
    }

    private void switchCamera(int i)
    {
    }
	
	/// <summary>
	/// Plays by name, so the matching clip must already have been added by Refresh; an index
	/// outside 1 to 4 plays nothing.
	/// </summary>
	private void playAnimation(int i)
	{
        if (i == 1)
        {
            Actor.Play("Cut1");
        }
        if (i == 2)
        {
            Actor.Play("Cut2");
        }
        if (i == 3)
        {
            Actor.Play("Cut3");
        }
        if (i == 4)
        {
            Actor.Play("Cut4");
        }
	}

	/// <summary>
	/// Parameterless wrappers, one per slot, each forwarding a fixed index to the private method.
	/// </summary>
	public void PlaySFX1() { playSFX(1); }
 	public void PlaySFX2() { playSFX(2); }
 	public void PlaySFX3() { playSFX(3); }
 	public void PlaySFX4() { playSFX(4); }
 	public void PlaySFX5() { playSFX(5); }
 	public void PlaySFX6() { playSFX(6); }
 	public void PlaySFX7() { playSFX(7); }
 	public void PlaySFX8() { playSFX(8); }

	public void SwitchCamera1() { 	switchCamera(1); }
	public void SwitchCamer21() { 	switchCamera(2); }
	public void SwitchCamer31() { 	switchCamera(3); }
    public void SwitchCamer41() { switchCamera(4); }
	
	public void PlayAnimation1() { playAnimation(1); }
	public void PlayAnimation2() { playAnimation(2); }
	public void PlayAnimation3() { playAnimation(3); }
	public void PlayAnimation4() { playAnimation(4); }

    /// <summary>
    /// Clones the given prefab, disables its Unit so it does not act as a live unit, copies the old
    /// actor's transform, and parents the clone to this cutscene.
    /// </summary>
    public void SetActor(GameObject g)
    {
        GameObject o = GameObject.Instantiate(g) as GameObject;
        o.GetComponent<Unit>().enabled = false;

        o.transform.position = Actor.transform.position;
        o.transform.rotation = Actor.transform.rotation;
        o.transform.localScale = Actor.transform.localScale;
        o.transform.parent = this.gameObject.transform;

        GameObject toDestroy = Actor.gameObject;
        // Destroy is deferred until the end of the frame, so the old actor is detached first to
        // keep Refresh's GetComponentsInChildren searches from finding its components.
        toDestroy.transform.parent = null;

        Actor = o.GetComponent<Animation>();

        GameObject.Destroy(toDestroy);

        Refresh();
    }

    /// <summary>
    /// Appears in the inspector's context menu, so the cutscene can be activated and set up from
    /// the editor.
    /// </summary>
    [ContextMenu("Refresh")]
    public void DebugShow()
    {
        gameObject.SetActive(true);
        Refresh();
    }

	/// <summary>
	/// Returns without doing anything while Actor is null.
	/// </summary>
	private void Refresh()
	{
		if (Actor != null)
		{
            if (AnimationClip1 != null)
            {
                Actor.AddClip(AnimationClip1, "Cut1");
            }

            if (AnimationClip2 != null)
            {
                Actor.AddClip(AnimationClip2, "Cut2");
            }

            if (AnimationClip3 != null)
            {
                Actor.AddClip(AnimationClip3, "Cut3");
            }

            if (AnimationClip4 != null)
            {
                Actor.AddClip(AnimationClip4, "Cut4");
            }

            if (IsNoWeapon)
            {
                WeaponSlot[] weapons = GetComponentsInChildren<WeaponSlot>();
                foreach (var w in weapons)
                {
                    w.gameObject.SetActive(false);
                }
            }

            // A Horse under the actor lowers it by 0.3 local units each time this runs, for
            // example from a local y of 1.0 to 0.7.
            Horse h = Actor.transform.gameObject.GetComponentInChildren<Horse>();
            if (h != null)
            {
                Vector3 p = Actor.transform.localPosition;
                Actor.transform.localPosition = new Vector3(p.x, p.y - 0.3f, p.z);
            }
			Actor.gameObject.AddComponent<FakeUnit>();
			// StopAll stops any other clip, so the cutscene always restarts from Cut1.
			Actor.Play("Cut1", PlayMode.StopAll);

            AttachedObject[] objs = GetComponentsInChildren<AttachedObject>();
            foreach (var o in objs)
            {
                o.Attach();
            }

            // Song controllers under the cutscene are deactivated rather than destroyed.
            SongController[] songControllers = GetComponentsInChildren<SongController>();
            foreach (var song in songControllers)
            {
                song.gameObject.SetActive(false);
            }
		}
	}

	void Start () 
	{
	}
	
	void Update () 
	{
	}

}
