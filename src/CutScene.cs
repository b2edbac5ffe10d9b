/*
 * A Unity component whose Start and Update bodies are empty, so it does nothing.
 */
using UnityEngine;

public class CutScene : MonoBehaviour 
{	
	void Start () 
	{
	
	}
	
	void Update () 
	{
	
	}
}
