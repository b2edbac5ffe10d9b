/*
 * Holds an option's index and text; Setup stores both and shows the text on msgLabel.
 */
using Holoville.HOTween;
using UnityEngine;

public class EventOptionCard : MonoBehaviour
{
	public UILabel msgLabel;
	public int index;
	public string message;

	public EventOptionCard()
	{
	}

	public void Setup(int _index, string _msg)
	{
		index = _index;
		message = _msg;
		msgLabel.text = message;
	}

	void Start()
	{
	}

	void Update()
	{
	}
}
