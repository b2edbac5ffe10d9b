/*
 * Plain data holders for guild dungeon state, damage rankings, booty registration, booty amounts
 * and booty logs, which the LitJson mapper fills from JSON through their public settable
 * properties.
 */
using LitJson;

public class GuildDungeonData
{
    //內容
    public int dungeonID { get; set; }
    public int hp { get; set; }
    public long extraRewardLimit { get; set; }	//追加獎勵剩餘格數
    public long[] curPlayersEndTime { get; set; }
    public bool available { get; set; }
}

public class DungeonDamageRankData
{
    //內容
    public string name { get; set; }
    public int leader { get; set; }
    public int damage { get; set; }
    public int dungeonID { get; set; }
    public AvatarObject avatar { get; set; }
}

//用於到達港口後回報, 確認歸還的東西
public class RegisterBootyData
{
    //內容
    public string name { get; set; }
    public int leader { get; set; }
    public string type { get; set; }
    public int item { get; set; }
    public AvatarObject avatar { get; set; }
}

public class BootyData
{
    /// <summary>
    /// The empty constructor lets LitJson's JsonMapper create a BootyData when mapping JSON, since
    /// the mapper builds instances without arguments.
    /// </summary>
    public BootyData()
    {
    }

    /// <summary>
    /// Sets all three values at once when a BootyData is built in code rather than mapped from
    /// JSON.
    /// </summary>
    public BootyData(string initType, int initItem, int initAmount)
    {
        type = initType;
        item = initItem;
        amount = initAmount;
    }

    public string type { get; set; }
    public int item { get; set; }
    public int amount { get; set; }
}

public class BootyLog
{
    //Log內容
    public string name { get; set; }
    public string type { get; set; }
    public int item { get; set; }
    public int itemCount { get; set; }
    public long time { get; set; }
}
