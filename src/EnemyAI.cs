using System;
using System.Collections.Generic;

/// <summary>
/// Helpers the AI uses to rate cells (lower scores are better) and the flag that says a unit is
/// still carrying out its action.
/// </summary>
public static class EnemyAI
{
    /// <summary>
    /// Set while a unit moves or acts; turn loops wait for it to clear.
    /// </summary>
    public static bool unitIsActing = false;

    /// <summary>
    /// How far a stand cell is from attacking the target from exactly range away; with range 0,
    /// the distance to the target.
    /// </summary>
    public static int CalculateScoreAdv(Point stand, Point target, int range)
    {
        return Math.Abs(stand.ManhattanDistance(target) - range);
    }

    /// <summary>
    /// How well a stand cell follows a path toward a target: for the path cell that is range
    /// steps short of the target, the distance from the stand cell to it, plus how far each other
    /// path cell is from that spot; the best over the path.
    /// </summary>
    public static int CalculateScoreAdvPath(Point stand, LinkedList<Grid> path, int range)
    {
        if (path == null || path.Count == 0)
            return int.MaxValue;

        int best = int.MaxValue;
        int remaining = path.Count - 1;
        foreach (Grid g in path)
        {
            int score = Math.Abs(remaining - range) + stand.ManhattanDistance(g.pos);
            if (score < best)
                best = score;
            remaining--;
        }
        return best;
    }

    /// <summary>
    /// For line skills: a stand cell in the target's row or column within range scores 0; off the
    /// line each step sideways counts double, and each step beyond range counts once.
    /// </summary>
    public static int CalculateScoreWithLineAE(Point stand, Point target, int range)
    {
        int dx = Math.Abs(stand.X - target.X);
        int dy = Math.Abs(stand.Y - target.Y);
        int off = Math.Min(dx, dy);
        int along = Math.Max(dx, dy);
        return off * 2 + Math.Max(0, along - range);
    }

    /// <summary>
    /// Every cell whose distance from the centre is from minRange to maxRange, map edges not
    /// checked.
    /// </summary>
    public static List<Point> GetRawPosInRange(Point centre, int maxRange, int minRange)
    {
        List<Point> list = new List<Point>();
        for (int x = -maxRange; x <= maxRange; x++)
        {
            int rest = maxRange - Math.Abs(x);
            for (int y = -rest; y <= rest; y++)
            {
                int d = Math.Abs(x) + Math.Abs(y);
                if (d >= minRange && d <= maxRange)
                    list.Add(new Point(centre.X + x, centre.Y + y));
            }
        }
        return list;
    }
}
