/*
 * Data holder for an item definition: id, name, type, rare, basicValue and a list of effectType
 * integers. DropItem.GetRarity reads its rare value.
 */
using System.Collections.Generic;

public class ItemDataObject
{
    public int id
    {
        get;
        set;
    }

    public string name
    {
        get;
        set;
    }

    public int type
    {
        get;
        set;
    }

    public int rare
    {
        get;
        set;
    }

    public int basicValue
    {
        get;
        set;
    }

    public List<int> effectType
    {
        get;
        set;
    }

    public ItemDataObject()
    {
    }
}
