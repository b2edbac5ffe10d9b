using UnityEngine;

public class TestPage : UIFramePage
{
    public UILabel label;
	// Use this for initialization
	void Start () 
    {
	
	}
	
	// Update is called once per frame
	void Update () 
    {
	
	}
    public override void OnOpen(string[] param)
    {
        // param is the opened address split on '/', so param[1] is the page name and param[2] its
        // first extra segment.
        Debug.Log("Test Page Opened!" + param[1]);
        if (param.Length > 2)
        {
            label.text = param[2];
        }
    }
    public override void OnClose()
    {
        Debug.Log("Test Page Closed!");
    }
}
