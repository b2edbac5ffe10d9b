/// <summary>
/// Tracks a skill's id, level and cumulative exp. For each level below lv, GetLevelExp adds that
/// level's expType entry at index Rare − 1 from the skill level table, so level 1 needs 0. GetLevel
/// scans up to the skill's max level and returns the last level whose threshold does not exceed
/// exp. GetLv stores that level in lv, and GetExp then gives the exp earned within it.
/// </summary>
public class SkillObject
{
    public int id
    {
        get;
        set;
    }

    public int lv
    {
        get;
        set;
    }

    public int exp
    {
        get;
        set;
    }

    public int GetExp()
    {
        return this.exp - this.GetLevelExp(this.lv);
    }

    public int GetLv()
    {
        int level = this.GetLevel(this.exp);
        this.lv = level;
        return level;
    }

    public int GetLevelExp(int lv)
    {
        if (lv == 1)
        {
            return 0;
        }
        int num = 0;
        Skill skill = Skill.GetSkill(this.id);
        for (int i = 1; i < lv; i++)
        {
            SkillLevelInfoObj skillLevelInfo = ClientData.GetSkillLevelInfo(i);
            num += skillLevelInfo.expType[skill.Rare - 1];
        }
        return num;
    }

    public int GetLevel(int r_exp)
    {
        Skill skill = Skill.GetSkill(this.id);
        int maxLv = skill.GetMaxLv();
        for (int i = 1; i <= maxLv; i++)
        {
            if (this.GetLevelExp(i) > r_exp)
            {
                return i - 1;
            }
        }
        return maxLv;
    }

    public int GetExpGapToNextLv(int lv)
    {
        return this.GetLevelExp(lv + 1) - this.GetLevelExp(lv);
    }
}
