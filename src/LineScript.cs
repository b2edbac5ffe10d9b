/*
 * Shows a speaker's portrait, caption name and one line of text through a static instance, then
 * hides the object half a second after OnComplete unless another Show came first. Show only works
 * after the first Awake has set that instance.
 */
using UnityEngine;
using System.Collections;

public class LineScript : MonoBehaviour {

	public UILabel Line;
    public UILabel NameLabel;
    public MyUnitSprite Face;
	public GameObject faceObj;
	static LineScript instance;

    public Animator anim;
    public UIPanel Panel;

    public string str;
    /// <summary>
    /// Bumped by each OnStart; a pending close only hides the object if the value it captured is
    /// still the current one.
    /// </summary>
    int closeToken;
    
   
	// Use this for initialization
	void Awake () {
		if (instance == null)
			instance = this;
		anim.enabled = false;
		
		
	}
    void Start() {
        if (anim != null)
        {
            anim.SetBool("start", false);
        }
        
        NGUITools.SetActive(instance.faceObj, false);
        // Name of the face object's default animation clip, which each Show plays again.
        str = faceObj.animation.clip.name;
       
    }
	// Update is called once per frame
	void Update () {
		
	}

	public static void Show(int unitID, string msg)
	{

        instance.OnStart();
		NGUITools.SetActive(instance.faceObj, true);
		instance.Line.text = msg;
        instance.NameLabel.text = Caption.Get ("unit_"+unitID.ToString ());
		
		instance.Face.Setup(unitID, false);
        if (instance.anim != null)
        {
            instance.anim.SetBool("start", true);
        } 
		instance.faceObj.animation.Play(instance.str);
	}

    public void OnComplete()
    {
       
        anim.enabled = false;
        // The close delay runs as a coroutine on SceneController rather than on this object.
        SceneController.GetInstance().StartCoroutine(_closeScriptLine());
       
    }

    public void OnStart()
    {
        closeToken++;
        Panel.alpha = 1;
        anim.enabled = true;
        gameObject.SetActive(true);
        
    }

    IEnumerator _closeScriptLine()
    { 
        int token = closeToken;
        yield return new WaitForSeconds (0.5f);
        if (token == closeToken)
            gameObject.SetActive(false);
    }

	public static void Close()
	{
		NGUITools.SetActive(instance.faceObj, false);
        if (instance.anim != null)
        { 
        }
        
        
	}


}
