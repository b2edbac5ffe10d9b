// Stand-in for the SpatialAStar path-finding library: A* over a 2D array of cells, written from its callers (AI, Unit).
using System;
using System.Collections.Generic;

/// <summary>
/// Finds the shortest path between two cells of a grid (an array indexed [x, y]) moving one
/// cell up, down, left or right at a time, each step costing 1.
/// </summary>
public class SpatialAStar<TPathNode, TUserContext> where TPathNode : IPathNode<TUserContext>
{
    private readonly TPathNode[,] searchSpace;
    private readonly int width;
    private readonly int height;

    private static readonly int[] StepX = { 0, 1, 0, -1 };
    private static readonly int[] StepY = { 1, 0, -1, 0 };

    public SpatialAStar(TPathNode[,] inGrid)
    {
        searchSpace = inGrid;
        width = inGrid != null ? inGrid.GetLength(0) : 0;
        height = inGrid != null ? inGrid.GetLength(1) : 0;
    }

    /// <summary>
    /// The cells from start to end, both included, or null when there is no way. Every cell on
    /// the way must be walkable; with a mover, every step (the end cell's excepted, which may hold
    /// the very unit sought) must also be one the mover may make. Ties between equally short
    /// paths are broken the same way on every run.
    /// </summary>
    public LinkedList<TPathNode> Search(System.Drawing.Point inStartNode, System.Drawing.Point inEndNode, TUserContext inUserContext, object inMover = null)
    {
        if (!Inside(inStartNode.X, inStartNode.Y) || !Inside(inEndNode.X, inEndNode.Y))
            return null;

        TPathNode endNode = searchSpace[inEndNode.X, inEndNode.Y];
        if (endNode == null || !endNode.IsWalkable(inUserContext))
            return null;

        int count = width * height;
        int[] gScore = new int[count];
        int[] cameFrom = new int[count];
        bool[] closed = new bool[count];
        for (int i = 0; i < count; i++)
        {
            gScore[i] = int.MaxValue;
            cameFrom[i] = -1;
        }

        int start = Index(inStartNode.X, inStartNode.Y);
        int goal = Index(inEndNode.X, inEndNode.Y);
        gScore[start] = 0;

        // Ordered by estimated total, then by cost so far (deeper first), then by cell index.
        SortedSet<(int f, int h, int idx)> open = new SortedSet<(int f, int h, int idx)>();
        open.Add((Heuristic(start, goal), Heuristic(start, goal), start));

        while (open.Count > 0)
        {
            var current = open.Min;
            open.Remove(current);
            int cur = current.idx;
            if (closed[cur])
                continue;
            closed[cur] = true;

            if (cur == goal)
                return Rebuild(cameFrom, goal);

            int cx = cur % width;
            int cy = cur / width;
            TPathNode curNode = searchSpace[cx, cy];

            for (int d = 0; d < 4; d++)
            {
                int nx = cx + StepX[d];
                int ny = cy + StepY[d];
                if (!Inside(nx, ny))
                    continue;

                int next = Index(nx, ny);
                if (closed[next])
                    continue;

                TPathNode node = searchSpace[nx, ny];
                if (node == null || !node.IsWalkable(inUserContext))
                    continue;
                if (inMover != null && next != goal && !node.IsWalkable(inUserContext, curNode, inMover))
                    continue;

                int tentative = gScore[cur] + 1;
                if (tentative >= gScore[next])
                    continue;

                gScore[next] = tentative;
                cameFrom[next] = cur;
                int h = Heuristic(next, goal);
                open.Add((tentative + h, h, next));
            }
        }
        return null;
    }

    private bool Inside(int x, int y)
    {
        return x >= 0 && y >= 0 && x < width && y < height;
    }

    private int Index(int x, int y)
    {
        return y * width + x;
    }

    private int Heuristic(int a, int b)
    {
        return Math.Abs(a % width - b % width) + Math.Abs(a / width - b / width);
    }

    private LinkedList<TPathNode> Rebuild(int[] cameFrom, int goal)
    {
        LinkedList<TPathNode> path = new LinkedList<TPathNode>();
        for (int i = goal; i != -1; i = cameFrom[i])
            path.AddFirst(searchSpace[i % width, i / width]);
        return path;
    }
}
