/// <summary>
/// Goal of a stage, as numbered in a quest's conditionTypes; each has its numbers in the matching
/// conditions entry (a turn count, unit ids, or cell x,y pairs).
/// </summary>
public enum QuestConditionType
{
    WipeEnemyInTurns = 0,
    ReachGoalPoint = 1,
    Assassinate = 2,
    OccupySpot = 3,
    DefendVIP = 4,
    DefendSpot = 5,
    SurviveTurns = 6,
}
