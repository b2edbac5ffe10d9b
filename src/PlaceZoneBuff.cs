/*
 * A plain record for one zone buff entry, filled field by field by LitJson; id starts at -1 until
 * it is set.
 */
using System.Collections.Generic;
using LitJson;

public class PlaceZoneBuff
{
	public PlaceZoneBuff(){}
	
    public int id = -1;
    public List<int> buffs { get; set; }
    public string name { get; set; }
    public int during { get; set; }
    public int pattern { get; set; }
    public int range { get; set; }
    public int dir { get; set; }
    public int objId { get; set; }
}
