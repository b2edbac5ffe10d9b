using UnityEngine;

/// <summary>
/// Picks the road piece for a road cell of the stage preview from the road cells around it.
/// Maps come flattened column by column (index x * height + y), as in the quest file; a road
/// cell has element 1.
/// </summary>
public class RoadPreviewGenerater
{
    private const int ElementRoad = 1;

    /// <summary>
    /// The piece and its turn about the up axis, in radians. Types: 0 a lone piece, 1 a slope
    /// (one prefab per quarter turn, toward the higher road), 2 straight or a dead end, 3 a
    /// corner, 4 a T junction, 5 a crossing.
    /// </summary>
    public class RoadAngle
    {
        public int type;
        public float angle;

        public RoadAngle(int type, float angle)
        {
            this.type = type;
            this.angle = angle;
        }
    }

    // Directions in quarter turns: 0 up the column (y+1), 1 along the row (x+1), 2 y-1, 3 x-1.
    private static readonly int[] DX = { 0, 1, 0, -1 };
    private static readonly int[] DY = { 1, 0, -1, 0 };

    /// <summary>
    /// Null when the cell is off the map or not a road. The cell is given row first (y, x).
    /// </summary>
    public static RoadAngle GetRoadAngle(int[] heights, int[] elements, int width, int height, int y, int x)
    {
        if (!IsRoad(elements, width, height, x, y))
            return null;

        int here = heights[x * height + y];
        bool[] link = new bool[4];
        int links = 0;
        for (int d = 0; d < 4; d++)
        {
            int nx = x + DX[d], ny = y + DY[d];
            if (!IsRoad(elements, width, height, nx, ny))
                continue;
            link[d] = true;
            links++;

            // A road going one level up from here makes this cell a slope facing it.
            if (heights[nx * height + ny] == here + 1)
                return new RoadAngle(1, Quarter(d));
        }

        switch (links)
        {
            case 0:
                return new RoadAngle(0, 0f);
            case 1:
                for (int d = 0; d < 4; d++)
                    if (link[d])
                        return new RoadAngle(2, Quarter(d % 2));
                break;
            case 2:
                if (link[0] && link[2])
                    return new RoadAngle(2, 0f);
                if (link[1] && link[3])
                    return new RoadAngle(2, Quarter(1));
                // A corner is turned so that it joins direction d and the next one clockwise.
                for (int d = 0; d < 4; d++)
                    if (link[d] && link[(d + 1) % 4])
                        return new RoadAngle(3, Quarter(d));
                break;
            case 3:
                // A T junction is turned by the side it lacks.
                for (int d = 0; d < 4; d++)
                    if (!link[d])
                        return new RoadAngle(4, Quarter(d));
                break;
        }
        return new RoadAngle(5, 0f);
    }

    private static bool IsRoad(int[] elements, int width, int height, int x, int y)
    {
        if (x < 0 || y < 0 || x >= width || y >= height)
            return false;
        int i = x * height + y;
        return i < elements.Length && elements[i] == ElementRoad;
    }

    private static float Quarter(int d)
    {
        return d * Mathf.PI * 0.5f;
    }
}
