/*
 * Shows one randomly chosen loading tip caption.
 */
using System;
using Holoville.HOTween;
using UnityEngine;

public class FirstLoadingTips : MonoBehaviour
{
	public UILabel tips;

	public FirstLoadingTips()
	{
	}

	void Start()
	{
		// Counts captions FirstLoadingTips_0, _1, and so on until one is empty; e.g. with three
		// tips, num is 3 and idx is 0 to 2.
		int num = 0;

		while (!string.IsNullOrEmpty(Caption.Get("FirstLoadingTips_" + num)))
		{
			num++;
		}

		int idx = UnityEngine.Random.Range(0, num);

		tips.text = Caption.Get("FirstLoadingTips_" + idx);
	}

	void Update()
	{
	}
}
