/*
 * Data holder for a stage run. It holds chest and reward DropItem lists, difficulty, cost, gold
 * and exp, ids for stage, quest and region, an auto flag, a map from strings to integer arrays,
 * and an enemyUID.
 */
using System.Collections.Generic;

public class StageCache
{
    public List<DropItem> chest { get; set; }

    public int difficulty { get; set; }

    public int cost { get; set; }

    public int gold { get; set; }

    public int id { get; set; }

    public int questID { get; set; }

    public int region { get; set; }

    public int exp { get; set; }

    public bool auto { get; set; }

    public List<DropItem> reward { get; set; }

    public Dictionary<string, int[]> userUnits { get; set; }

    public string enemyUID { get; set; }
}
