using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A zone buff lying on one battle cell: the buffs it gives to a unit standing there, the turns
/// it has left, and which placement (unitPlaceId) it belongs to. The centre cell of a zone also
/// holds the zone's scene object.
/// </summary>
public class GridBuff
{
    public int zoneId;
    public List<int> buffId;
    public int buffTurn;
    public int unitPlaceId;
    public bool isCenter;
    public int objId;
    public GameObject obj;
}
