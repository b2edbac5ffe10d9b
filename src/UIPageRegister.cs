/*
 * On Start, calls RegisterPage on every UIFramePage in Pages, in list order.
 */
using UnityEngine;
using System.Collections.Generic;

public class UIPageRegister : MonoBehaviour {

  public List<UIFramePage> Pages;
	// Use this for initialization
	void Start () 
    {
       foreach(var page in Pages)
       {
          page.RegisterPage();
       }
	}
	
}
