/// <summary>
/// Item ids the code names.
/// </summary>
public enum eItems
{
	// Scroll consumed by an auto battle (CommitAutoBattle).
	ScrollAuto = 9,
}
