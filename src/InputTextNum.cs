/*
 * Shows a UIInput's character count against its characterLimit as "count/limit", for example
 * "12/40". Update does nothing, so the count refreshes only on enable, through SetVisiable(true)
 * or when UpdateDisplay is called.
 */
using UnityEngine;

public class InputTextNum : MonoBehaviour 
{
	public UIInput container;
	public UILabel displayer;
	
	int maxText;
	int nowText;
	
	void OnEnable()
	{
		if (container == null)
		{
			container = GetComponent<UIInput>();
		}
		maxText = container.characterLimit;
		UpdateDisplay();
		
	}
	
	void Update()
	{
		
	}
	
	public void UpdateDisplay()
	{
		nowText = container.value.Length;
		maxText = container.characterLimit;
		if (displayer != null)
		{
			displayer.text = nowText.ToString() + "/" + maxText.ToString();
		}
	}

	public void SetVisiable(bool visiable){
		displayer.gameObject.SetActive(visiable);
		if(visiable) {
						UpdateDisplay ();
				}
	}
}
