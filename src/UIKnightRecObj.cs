/*
 * Holds three labels and sets them to the given name, item and time strings.
 */
using UnityEngine;
using System;

public class UIKnightRecObj:MonoBehaviour
{
	public UILabel name;
	public UILabel item;
	public UILabel time;

	public void Setup(String name_str, String item_str, String time_str){
		name.text = name_str;
		item.text = item_str;
		time.text = time_str;
	}
}
