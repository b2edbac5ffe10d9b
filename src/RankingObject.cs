/*
 * Serializable ranking entry with a UID string, a score, a list of team integers, a totalLevel and
 * a list of UnitObject records.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RankingObject
{
    public RankingObject()
    {
    }
    public string UID
    {
        get;
        set;
    }

    public int score
    {
        get;
        set;
    }

    public List<int> team
    {
        get;
        set;
    }

    public int totalLevel
    {
        get;
        set;
    }

    public List<UnitObject> units
    {
        get;
        set;
    }
}
