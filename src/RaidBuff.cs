/*
 * Pairs an integer buff id with a DateTime endTime and carries no logic.
 */
using System;

public class RaidBuff
{
    public RaidBuff()
    {
    }
    public int id { get; set; }

    public DateTime endTime { get; set; }
}
