/// <summary>
/// Holds two integers, score and oldScore, with no behavior.
/// </summary>
public class PVPScore
{
	public int score { get; set; }

	public int oldScore { get; set; }

	public PVPScore()
	{
	}
}
