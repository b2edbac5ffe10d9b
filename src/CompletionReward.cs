/// <summary>
/// A reward for reaching a share of a quest group's progress (QuestGroupObject.completionRewards):
/// the reward's type number (DropItem.DropType), its id (value) and amount.
/// </summary>
public class CompletionReward
{
	public int type;
	public int value;
	public int amount;
}
