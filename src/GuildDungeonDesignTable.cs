/*
 * Parses a JSON array of GuildDungeonDesignData rows with LitJson into a lookup by id, plus a list
 * of the ids in table order; if parsing gives null, the table stays empty.
 */
using System.Collections.Generic;
using LitJson;

/// <summary>
/// Guild dungeon zones keyed by id, in the order of the table.
/// </summary>
public class GuildDungeonDesignTable
{
	private Dictionary<int, GuildDungeonDesignData> datas = new Dictionary<int, GuildDungeonDesignData>();
	private List<int> ids = new List<int>();

	public static GuildDungeonDesignTable ParseDesignData(string json)
	{
		var tb = new GuildDungeonDesignTable();
		GuildDungeonDesignData[] rows = JsonMapper.ToObject<GuildDungeonDesignData[]>(json);
		if (rows != null)
		{
			foreach (var row in rows)
			{
				// A repeated id keeps its first place in ids, while the later row replaces the
				// stored data.
				if (!tb.datas.ContainsKey(row.id))
					tb.ids.Add(row.id);
				tb.datas[row.id] = row;
			}
		}
		return tb;
	}

	public GuildDungeonDesignData GetGuildDungeonDesignData(int id)
	{
		GuildDungeonDesignData data;
		// An unknown id gives null.
		return datas.TryGetValue(id, out data) ? data : null;
	}

	public int[] GetAllIDs()
	{
		// A new array each call, so callers can't reorder the table's ids.
		return ids.ToArray();
	}
}
