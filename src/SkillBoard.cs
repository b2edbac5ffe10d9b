/*
 * Slides a single skill-name banner in and out through the static Show and Close methods. Each
 * animation tweens position and panel alpha together over 0.3 seconds, and a panel alpha below 0.2
 * counts as hidden.
 */
using UnityEngine;
using Holoville.HOTween;

public class SkillBoard : MonoBehaviour {

	public UILabel SkillName;

	private static SkillBoard instance;

	static Vector3 closePos = new Vector3(-370.0f, 377.0f, 0);
	static Vector3 showPos = new Vector3(0, 377.0f, 0);
	static UIPanel panel = null;
	/// <summary>
	/// Only the first instance is kept; it starts off-screen and fully transparent.
	/// </summary>
	void Awake()
	{
		if (instance == null)  instance=this;		
		instance.transform.localPosition = closePos;
		
		panel = GetComponent<UIPanel>();
		panel.alpha = 0.0f;
	}

	void OnEnable()
	{
	}

	/// <summary>
	/// Plays the sound and the slide-in only from the hidden state, but always updates the name. A
	/// skillID of -1 uses the game state's current skill.
	/// </summary>
	public static void Show(int skillID=-1)
	{
		if (panel.alpha < 0.2f)
		{
            SystemSFX.GetInstance().Play("SFX/System/tip");
			

			instance.transform.localPosition = closePos;
			
			TweenParms HOP = new TweenParms ();
			HOP.Prop("localPosition", showPos);		
			HOP.Ease(EaseType.EaseOutExpo);
			HOTween.To(instance.transform, 0.3f, HOP);
			
			panel.alpha = 0.0f;
			HOP = new TweenParms ();
			HOP.Prop("alpha", 1.0f);		
			HOP.Ease(EaseType.EaseOutExpo);
			HOTween.To(panel, 0.3f, HOP);
		}

        GameState gs = SceneController.GetInstance().gameState;
        if (skillID == -1) skillID = gs.CurrentSkill.skill.id; 
        instance.SkillName.text = Skill.GetSkill(skillID).Name;
	}

	public static void Close()
	{
        // An already hidden board is left alone.
        if (panel.alpha < 0.2f) return;

		TweenParms HOP = new TweenParms ();
		HOP.Prop("alpha", 0.0f);		
		HOTween.To(panel, 0.3f, HOP);

		HOP = new TweenParms ();
		HOP.Prop("localPosition", closePos);		
		HOP.Ease(EaseType.EaseOutExpo);
		HOTween.To(instance.transform, 0.3f, HOP);
	}

	// Update is called once per frame
	void Update () {
	
	}
}
