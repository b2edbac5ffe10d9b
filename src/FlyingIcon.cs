/*
 * Holds an icon ID, defaulting to icon_sys, and a private FlyingIconObject field; its lifecycle
 * methods do nothing.
 */
using Holoville.HOTween;
using UnityEngine;

public class FlyingIcon : MonoBehaviour
{
	public string IconID = "icon_sys";
	
	private FlyingIconObject IconObject;
	
	public FlyingIcon()
	{
	}

	void Start()
	{
	}

	void Update()
	{
	}
}
