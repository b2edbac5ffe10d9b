// Stand-in for TouchKit (gesture recognisers): a one-finger drag, reported as the movement since the last report.
using System;
using UnityEngine;

public class TKPanRecognizer
{
	public event Action<TKPanRecognizer> gestureRecognizedEvent;
	public event Action<TKPanRecognizer> gestureCompleteEvent;

	/// <summary>Screen movement since the last recognised event.</summary>
	public Vector2 deltaTranslation;
}
