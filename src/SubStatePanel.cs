using UnityEngine;

/// <summary>
/// Holds label references only; nothing in this class sets their text.
/// </summary>
public class SubStatePanel : MonoBehaviour {
	public UILabel PAtk;
	public UILabel PDef;
	public UILabel MagAtk;
	public UILabel MagDef;
	public UILabel Heal;
	public UILabel Recover;
	public UILabel HitRate;
	public UILabel DodgeRate;
	public UILabel CriRate;
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
