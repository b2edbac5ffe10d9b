/*
 * Data holder for a class entry: an integer id, a name, rare and type values, and integer lists
 * for skill and predatorIDs.
 */
using System.Collections.Generic;

public class ClassObject
{
    public ClassObject()
    {
    }

    /// <summary>
    /// A public field rather than a property, read by UnitObject.GetClassCluster.
    /// </summary>
    public int cluster;
    public int id { get; set; }
    public string name { get; set; }
    public int rare { get; set; }

    public int type { get; set; }

    public List<int> skill { get; set; }

    public List<int> predatorIDs { get; set; }
}
