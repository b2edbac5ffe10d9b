/// <summary>
/// One guild dungeon zone: its boss, the quest stage fought there, the reopen cost and the
/// rewards (type is a cost/reward type such as "item", with the item id beside it).
/// </summary>
public class GuildDungeonDesignData
{
	public int id { get; set; }
	public string PVE_quest_name { get; set; }
	public int PVE_quest_id { get; set; }
	public int PVE_stage_id { get; set; }
	public string quest_pic { get; set; }
	public int Boss_id { get; set; }
	public int Boss_hp { get; set; }
	public int replace_cost { get; set; }
	public int item_speed { get; set; }
	public string type_join { get; set; }
	public int item_join { get; set; }
	public string type_break { get; set; }
	public int item_break { get; set; }
	public string type_last_kill { get; set; }
	public int item_last { get; set; }
	public string type_reward_1 { get; set; }
	public int item_reward_1 { get; set; }
	public string type_reward_2 { get; set; }
	public int item_reward_2 { get; set; }
	public string type_reward_3 { get; set; }
	public int item_reward_3 { get; set; }
	public string type_reward_4 { get; set; }
	public int item_reward_4 { get; set; }
	public string type_reward_5 { get; set; }
	public int item_reward_5 { get; set; }

	public static string GetRewardName(string type, int item)
	{
		return ClientData.instance.GetAnyName(type, item);
	}
}
