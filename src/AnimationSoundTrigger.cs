using UnityEngine;

/// <summary>
/// Plays Sound when an animation event calls PlaySound.
/// </summary>
public class AnimationSoundTrigger : MonoBehaviour {
    public AudioClip Sound;
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    void PlaySound () {
        SystemSFX.GetInstance().Play(Sound);
    }
}
