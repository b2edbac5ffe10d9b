/*
 * Blinks the panel's alpha between 0 and 1, about once every 1.05 s.
 */
using Holoville.HOTween;
using UnityEngine;

public class FlickPanel : MonoBehaviour
{
	public UIPanel Panel;

	public FlickPanel()
	{
	}

	void Start()
	{
	}

	void Update()
	{
		Panel.alpha = Mathf.Sin(Time.time * 6f) * 0.5f + 0.5f;
	}
}
