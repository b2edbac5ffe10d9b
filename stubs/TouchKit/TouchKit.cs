// Stand-in for TouchKit (gesture recognisers): holds the recognisers the game adds; there is no touch input to feed them.
using System.Collections.Generic;

public static class TouchKit
{
	static readonly List<object> s_recognizers = new List<object>();

	public static void addGestureRecognizer(TKPanRecognizer recognizer)
	{
		s_recognizers.Add(recognizer);
	}

	public static void addGestureRecognizer(TKRotationRecognizer recognizer)
	{
		s_recognizers.Add(recognizer);
	}
}
