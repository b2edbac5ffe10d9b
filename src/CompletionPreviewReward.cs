/// <summary>
/// Holds a reward's type, value and amount as public fields.
/// </summary>
public class CompletionPreviewReward
{
    public int type;
    public int value;
    public int amount;
}
