using UnityEngine;

public class TestGoURLButton : MonoBehaviour
{
    public UIInput Input;
    // Use this for initialization
    void Start () 
    {
	
	}
	
	// Update is called once per frame
	void Update () 
    {
	
	}
    /// <summary>
    /// Opens the screen whose address is typed into the input field.
    /// </summary>
    public void Go()
    {
        UIFrameManager.GoURL(Input.value);
    }
    public void Close()
    {
        UIFrameManager.CloseURL(Input.value);
    }
}
