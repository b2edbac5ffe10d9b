// Stand-in for TouchKit (gesture recognisers): a two-finger twist, reported as the degrees turned since the last report.
using System;

public class TKRotationRecognizer
{
	public event Action<TKRotationRecognizer> gestureRecognizedEvent;
	public event Action<TKRotationRecognizer> gestureCompleteEvent;

	/// <summary>Degrees turned since the last recognised event.</summary>
	public float deltaRotation;
}
