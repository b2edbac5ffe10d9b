/// <summary>
/// A decision tree node's test on the unit whose turn it is.
/// </summary>
public delegate bool EvaluationDelegate(Unit ego);
