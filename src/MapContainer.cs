using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The battle map: a Grid for every cell of the stage (none left null), built from the quest's
/// map data under TileRoot, with the props standing on it. Heights come from the quest's map
/// (QuestObject.GetRawHeight); a cell of height 0, a blocking decor or an element 99 is not
/// standable. SceneController adds it to its own object when a stage is set up.
/// </summary>
public class MapContainer : MonoBehaviour
{
    // Height a unit standing on a prop is raised by.
    private const float PropHeight = 0.5f;
    // Element id of an impassable cell (rock, wall) in map_element.
    private const int ElementObstacle = 99;

    private static MapContainer ins;

    public Grid[,] Grids;
    public List<Unit> props = new List<Unit>();
    public Transform TileRoot;

    private QuestObject quest;
    private int width;
    private int height;
    private float[,] heights;
    private bool[,] obstacles;

    public static MapContainer GetInstance()
    {
        return ins;
    }

    void Awake()
    {
        // The controller adds a new map for each setup; the newest one is the map in use.
        if (ins != null && ins != this)
            Destroy(ins);
        ins = this;
    }

    void OnDestroy()
    {
        if (ins == this)
            ins = null;
    }

    /// <summary>
    /// A flat map the size of the controller's current quest (8 by 8 without one), for test and
    /// generated stages.
    /// </summary>
    public void GenMap()
    {
        SceneController sc = SceneController.GetInstance();
        quest = sc != null ? sc.quest : null;
        width = (quest != null && quest.width > 0) ? quest.width : 8;
        height = (quest != null && quest.height > 0) ? quest.height : 8;

        heights = new float[width, height];
        obstacles = new bool[width, height];
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                heights[x, y] = 1.0f;

        BuildGrids("Default");
    }

    /// <summary>
    /// The map of a stage from its area's quest table.
    /// </summary>
    public void GenMap(int stageID, int areaID)
    {
        quest = QuestObject.GetQuestObject(stageID, areaID);
        if (quest == null)
        {
            Debug.LogError("[MapContainer] no quest " + areaID + "-" + stageID);
            GenMap();
            return;
        }

        width = quest.width;
        height = quest.height;
        heights = new float[width, height];
        obstacles = new bool[width, height];

        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                float h = quest.GetRawHeight(x, y);
                // Missing map data counts as a hole.
                heights[x, y] = (h == float.MinValue) ? 0f : h;

                int idx = x * height + y;
                if (quest.map_element != null && idx < quest.map_element.Count && quest.map_element[idx] == ElementObstacle)
                    obstacles[x, y] = true;
            }
        }

        if (quest.map_decors != null)
        {
            foreach (QuestObject.PropSlot d in quest.map_decors)
            {
                if (d.block != 0 && IsValidGridPos(d.x, d.y))
                    obstacles[d.x, d.y] = true;
            }
        }

        BuildGrids(quest.theme);
    }

    private void BuildGrids(string theme)
    {
        if (TileRoot != null)
            Destroy(TileRoot.gameObject);
        TileRoot = new GameObject("TileRoot").transform;

        Grids = new Grid[width, height];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                GameObject go = new GameObject("Grid_" + x + "_" + y);
                go.transform.parent = TileRoot;
                go.transform.position = new Vector3(x, heights[x, y], y);

                Grid g = go.AddComponent<Grid>();
                g.pos = new Point(x, y);
                g.rawHeight = heights[x, y];
                g.CanPass = IsStandableRaw(x, y);
                Grids[x, y] = g;
            }
        }
    }

    private bool IsStandableRaw(int x, int y)
    {
        return heights[x, y] > 0.5f && !obstacles[x, y];
    }

    public bool IsValidGridPos(int x, int y)
    {
        return Grids != null && x >= 0 && y >= 0 && x < Grids.GetLength(0) && y < Grids.GetLength(1);
    }

    public bool IsValidGridPos(Point p)
    {
        return p != null && IsValidGridPos(p.X, p.Y);
    }

    public Grid GetGrid(Point p)
    {
        if (!IsValidGridPos(p))
            return null;
        return Grids[p.X, p.Y];
    }

    /// <summary>
    /// A unit can stand there: on the map, a tile to stand on, and nothing blocking.
    /// </summary>
    public bool IsStandable(int x, int y)
    {
        if (!IsValidGridPos(x, y))
            return false;
        return Grids[x, y].CanPass;
    }

    public bool IsStandable(Point p)
    {
        return p != null && IsStandable(p.X, p.Y);
    }

    /// <summary>
    /// A rock, wall or blocking decor stands on the cell.
    /// </summary>
    public bool IsObstacle(Point p)
    {
        if (!IsValidGridPos(p))
            return false;
        return obstacles != null && obstacles[p.X, p.Y];
    }

    /// <summary>
    /// Height of the cell's tile, without props; float.MinValue off the map.
    /// </summary>
    public float GetGridHeightRaw(Point p)
    {
        if (!IsValidGridPos(p))
            return float.MinValue;
        return Grids[p.X, p.Y].rawHeight;
    }

    /// <summary>
    /// Height a unit stands at: the tile, raised when a prop stands on the cell.
    /// </summary>
    public float GetGridHeight(int x, int y)
    {
        if (!IsValidGridPos(x, y))
            return float.MinValue;

        float h = Grids[x, y].rawHeight;
        foreach (Unit p in props)
        {
            if (p != null && p.gridPos != null && p.gridPos.X == x && p.gridPos.Y == y)
            {
                h += PropHeight;
                break;
            }
        }
        return h;
    }

    public float GetGridHeight(Point p)
    {
        if (p == null)
            return float.MinValue;
        return GetGridHeight(p.X, p.Y);
    }

    public Vector3 GetPosRaw(Point p)
    {
        return new Vector3(p.X, GetGridHeightRaw(p), p.Y);
    }

    public Vector3 GetPosWithProp(Point p)
    {
        return new Vector3(p.X, GetGridHeight(p), p.Y);
    }

    /// <summary>
    /// Places a zone's scene object (Tiles/&lt;theme&gt;/Object/&lt;objId&gt;) on cell (x, y), at the given
    /// height or, without one, on the cell.
    /// </summary>
    public GameObject PlaceSceneBuffProp(string theme, int objId, int x, int y, Transform parent, float atHeight = float.MinValue)
    {
        string root = (theme != null && theme.StartsWith("Tiles/")) ? theme : "Tiles/" + theme;
        float h = (atHeight == float.MinValue) ? GetGridHeight(x, y) : atHeight;

        GameObject go = null;
        Object prefab = AssetManager.GetInstance().LoadAsset(root + "/Object/" + objId);
        if (prefab != null)
            go = Instantiate(prefab, new Vector3(x, h, y), Quaternion.identity) as GameObject;
        if (go == null)
            go = new GameObject("ZoneObj_" + objId);

        go.transform.position = new Vector3(x, h, y);
        go.transform.parent = parent;
        return go;
    }

    /// <summary>
    /// Lays the quest's own zone buffs (map_buffs) on the map at the start of the stage: each
    /// covers the cells within its zone's range of its centre and lasts the zone's duration.
    /// </summary>
    public void SetPlaceSceneBuffProp()
    {
        if (quest == null || quest.map_buffs == null || Grids == null)
            return;

        SceneController sc = SceneController.GetInstance();
        foreach (QuestPreviewObject.BuffSlot slot in quest.map_buffs)
        {
            if (!IsValidGridPos(slot.x, slot.y))
                continue;

            int zone = slot.id;
            int r = ZoneBuff.GetPattern(zone) == 0 ? 0 : ZoneBuff.GetRange(zone);
            int placeId = sc != null ? sc.unitPlaceBuffId++ : 0;
            Point centre = new Point(slot.x, slot.y);

            for (int x = slot.x - r; x <= slot.x + r; x++)
            {
                for (int y = slot.y - r; y <= slot.y + r; y++)
                {
                    Point p = new Point(x, y);
                    if (!IsValidGridPos(p) || p.ManhattanDistance(centre) > r)
                        continue;

                    GridBuff gb = new GridBuff();
                    gb.zoneId = zone;
                    gb.buffId = ZoneBuff.GetBuffs(zone);
                    gb.buffTurn = ZoneBuff.GetDuring(zone);
                    gb.objId = ZoneBuff.GetObjId(zone);
                    gb.unitPlaceId = placeId;
                    gb.isCenter = (x == slot.x && y == slot.y);
                    if (gb.isCenter)
                        gb.obj = PlaceSceneBuffProp(quest.theme, gb.objId, x, y, TileRoot);
                    Grids[x, y].GridBuffs.Add(gb);
                }
            }
        }
    }
}
