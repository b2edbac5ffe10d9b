/// <summary>
/// Names for a skill's target pattern (Skill.Pattern) as cell selection says them: None is a
/// skill that needs no unit on the chosen cell.
/// </summary>
public static class ScriptableSkill
{
    public static class TargetPattern
    {
        public const Skill.AttackPattern None = Skill.AttackPattern.None;
    }
}
