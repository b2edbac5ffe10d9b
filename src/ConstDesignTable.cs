/*
 * Parses a JSON array of id and value pairs into a dictionary keyed by id, and answers constant
 * lookups from that dictionary.
 */
using System.Collections.Generic;
using LitJson;

public class ConstDesignData {
	public int      id { get; set; }
	public int      value { get; set; }
}

public class ConstDesignTable {
	Dictionary<int,ConstDesignData> datas;
	
	public static ConstDesignTable ParseDesignData(string json) {
		ConstDesignTable data = new ConstDesignTable();
		data.DoParseDesignData(json);
		return data;
	}
	
	public void DoParseDesignData(string json) {

		// Each parse starts a fresh dictionary. A lookup made before any parse fails, because
		// datas is only created here.
		datas = new Dictionary<int,ConstDesignData>(); 

		var infos = JsonMapper.ToObject<ConstDesignData[]>(json);
		if (infos != null) {
			for (int i = 0; i < infos.Length; i++) {
				// When an id repeats, the last entry with that id is kept.
				datas[infos[i].id] = infos[i];
			}
		}
	}
	
	public ConstDesignData GetConstDesignData(int id) {
		return datas.ContainsKey(id) ? datas[id]:null;
	}
	
	/// <summary>
	/// A missing id gives -1, so a stored value of -1 looks the same as an absent id.
	/// </summary>
	public int GetConstValue(int id) {
		var data = GetConstDesignData(id);
		return data == null ? -1:data.value;
	}
}
