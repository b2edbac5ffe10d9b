/*
 * Loads the item table from a JSON text asset on the first lookup, and finds items by id.
 */
using System.Collections.Generic;

public class Item {
	public int id;
	public string name;
	public int rare;
	public int type;
	
	private static Dictionary<int, Item> itemDict;
	private static List<Item> itemStackList;
	
	/// <summary>
	/// Returns null for an unknown id. A known id is looked up in the list, which yields the first
	/// item with that id.
	/// </summary>
	public static Item getItemById (int itemId){
		initData();
		
		Item item = null;
		if(itemDict.ContainsKey(itemId)){
			item = itemStackList.Find(x=> x.id == itemId);
		}
		return item;
	}
	
	static void initData(){
		// The file is loaded only once, while itemDict is still null. A repeated id in the file
		// makes Add throw.
		if(itemDict == null){
			itemDict = new Dictionary<int, Item>();
			string filePath = "StaticData/Item.txt";
			string json = AssetManager.GetInstance().LoadTXT(filePath);
			
			itemStackList = LitJson.JsonMapper.ToObject<List<Item>>(json);
			foreach(Item item in itemStackList){
				itemDict.Add(item.id, item);
			}
		}
	}

	static void clearListContent(){
		foreach(Item item in itemStackList){
			itemDict.Add(item.id, item);
		}
	}
}
