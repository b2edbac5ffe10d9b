/*
 * Drives a skill or song effect's particle children and background music, and destroys the object
 * later. CreateBuff or CreateSong activates the object and collects the child particle systems.
 * CloseBuff or CloseSong stops their looping and starts a countdown in Update, which must follow
 * one of the create calls so the array is filled.
 */
using UnityEngine;

public class SongController : MonoBehaviour {

    /// <summary>
    /// Countdown in seconds, built from the sum of child emission rates: for rates 10 and 5 it
    /// starts at 15 and reaches zero after about 15 seconds.
    /// </summary>
    private float DestroyAfterLoopFalse = 0;
    private bool startDestory = false;

    public ParticleSystem[] childrensParticle;
    // Use this for initialization
    void Start () {
        DestroyAfterLoopFalse = 0;
        startDestory = false;
    }
	
	// Update is called once per frame
	void Update () {
        if (startDestory) {
            DestroyAfterLoopFalse -= Time.deltaTime;
            // Once the countdown ends, destruction is scheduled one second later.
            if (DestroyAfterLoopFalse <= 0) {
                Destroy(this.gameObject, 1f);
            }
        }
	}
    /// <summary>
    /// 释放技能创建buff
    /// </summary>
    public void CreateBuff()
    {
        gameObject.SetActive(true);
        childrensParticle = gameObject.GetComponentsInChildren<ParticleSystem>();

        // Objects named with "Song" need at least two particle children, or indexing fails.
        if (gameObject.name.Contains("Song")) {
            childrensParticle[0].loop = false;
            childrensParticle[1].loop = false;
        }
    }

    /// <summary>
    /// 关闭技能释放以后的buff
    /// </summary>
    public void CloseBuff()
    {
        for (var i = 0; i < childrensParticle.Length; i++)
        {
            // Skips children already destroyed; CloseSong has no such check.
            if (childrensParticle[i] == null) continue;
            DestroyAfterLoopFalse += childrensParticle[i].emissionRate;
            childrensParticle[i].loop = false;
        }
        startDestory = true;
    }

    public void CreateSong(string BGM)
    {
        // A null or empty name falls back to the default track.
        if (BGM != null && BGM != string.Empty)
            MusicManager.play(BGM, 1.5f, 1.5f);
        else
            MusicManager.play("BGM/revolutionary", 1.5f, 1.5f);

        gameObject.SetActive(true);
        childrensParticle = gameObject.GetComponentsInChildren<ParticleSystem>();
    }
    public void CloseSong()
    {
        for (var i = 0; i < childrensParticle.Length; i++)
        {
            DestroyAfterLoopFalse += childrensParticle[i].emissionRate;
            childrensParticle[i].loop = false;
        }
        if (SceneController.GetInstance() != null)
        {
            // Turn 3 selects the enemy track, any other turn the ally track; without a
            // SceneController the music is left playing.
            if (SceneController.GetInstance().gameState.CurrentTurn == 3)
            {
                MusicManager.play("BGM/enemy", 1f, 1.5f);
            }else
            {
                MusicManager.play("BGM/ally", 1f, 1.5f);
            }
        }
        startDestory = true;
    }
    /// <summary>
    /// Disabling the object also destroys it one second later, even without a close call.
    /// </summary>
    private void OnDisable()
    {
        Destroy(this.gameObject, 1f);
    }
}
