/*
 * Per-title user progress: state, completed condition indexes and per-condition amounts.
 */
using System.Collections.Generic;

public class AchievementTitleStatus
{
	public int titleID;
	public AchievementTitleStatusType status;
	public List<int> conditionCompleteIndex;
	public List<int> amount;
}
