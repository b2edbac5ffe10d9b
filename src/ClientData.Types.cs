using System.Collections.Generic;

/// <summary>
/// The records ClientData keeps and hands out.
/// </summary>
public partial class ClientData
{
	public delegate bool ActivityDataObjectPred(ActivityDataObject data);

	/// <summary>
	/// Answer of GetClientInfo: versions, the file server and the purchase server.
	/// </summary>
	public class ClientInfo
	{
		public string game_server_version;
		public string my_card_ver;
		public string googleplay;
		public string fileurl;
		public string ca_server_address;
		public string ca_server_port;
	}

	/// <summary>
	/// The platform sign-in of this device.
	/// </summary>
	public class GHomeInfo
	{
		public string accountID;
		public string ticketID;
		public bool isLogin;
	}

	/// <summary>
	/// Volumes on a 0 to 100 scale and the push choices, saved in a local file.
	/// </summary>
	public class SystemSetting
	{
		public int Volumn_Background = 100;
		public int Volumn_System = 100;
		public int Volumn_CV = 100;
		public bool isEnablePush = true;
		public bool isEnableLocalPush = true;
		public bool isPushSetToServer;
		public string PushID = string.Empty;
	}

	/// <summary>
	/// Push registration as the server keeps it (GetPushData).
	/// </summary>
	public class PushDataObject
	{
		public string PushID;
		public bool isEnablePush;
		public bool isPushSetToServer;
	}

	/// <summary>
	/// Feature switches of this client.
	/// </summary>
	public class MasterDataSwitcher
	{
		public class ButtonSwitch
		{
			public string buttonURL;
			public bool active = true;
			public bool invisiable;
		}

		public bool needBetaCode;
		public bool canUseInvitation;
		public bool canUseCoupons;
		public bool lotteryPickUpToken;
		public bool noEnemyPassive;
		public bool noFriendPassive;
		// Lobby objects by name; false hides the object, a missing name shows it.
		public Dictionary<string, bool> homeButtonSwitch = new Dictionary<string, bool>();
		public List<ButtonSwitch> topButtonSwitch;
	}

	/// <summary>
	/// Animation clips and sounds of a unit class; id -1 is the default every class builds on.
	/// </summary>
	public class ClassConfig
	{
		public class SfxConfig
		{
			public string Jump;
			public string fall;
			public string step;
			public string whoop;
			public string hit;
			public string block;
			public string critical;

			/// <summary>
			/// Takes every sound the other config sets.
			/// </summary>
			public void Overlay(SfxConfig other)
			{
				if (!string.IsNullOrEmpty(other.Jump)) Jump = other.Jump;
				if (!string.IsNullOrEmpty(other.fall)) fall = other.fall;
				if (!string.IsNullOrEmpty(other.step)) step = other.step;
				if (!string.IsNullOrEmpty(other.whoop)) whoop = other.whoop;
				if (!string.IsNullOrEmpty(other.hit)) hit = other.hit;
				if (!string.IsNullOrEmpty(other.block)) block = other.block;
				if (!string.IsNullOrEmpty(other.critical)) critical = other.critical;
			}
		}

		public int id;
		// Animation name to clip path.
		public Dictionary<string, string> animation;
		public SfxConfig sfx;
	}

	/// <summary>
	/// One entry of the shop lists (GetShopContent, GetKPShopContent).
	/// </summary>
	public class ShopItem
	{
		public int id;
		public ShopItemType type;
		public GameCurrency currency;
		public int price;
		public int priceType;
		public int priceID;
	}

	/// <summary>
	/// An activity shop (GetActivityShopList).
	/// </summary>
	public class ActivityStoreZone
	{
		public int id;
		public string name;
		public string url;
		public string beginTime;
		public string endTime;
	}

	/// <summary>
	/// A good of an activity shop (GetActivityShopItems).
	/// </summary>
	public class ActivityStoreContent
	{
		public int id;
		public int shopID;
		public int shopType;
		public string name;
		public string info;
		public int iconID;
		public string iconType;
		public int rare;
		public int num;
		public int limit;
		public int price;
		public string currency;
		public int currencyID;
	}

	/// <summary>
	/// A running activity (GetActivityNow): its kind and its value, with the stages it covers
	/// (empty for all).
	/// </summary>
	public class ActivityDataObject
	{
		public class SatgeObject
		{
			public int region;
			public List<int> ids = new List<int>();
		}

		public string type;
		public int value;
		public List<SatgeObject> stage = new List<SatgeObject>();
	}

	/// <summary>
	/// One day of the login-reward calendar; type is an ObjectType.
	/// </summary>
	public class LoginRewardObject
	{
		public int type;
		public int id;
		public int amount;
	}

	/// <summary>
	/// A store product's price.
	/// </summary>
	public class BillInventory
	{
		public string id;
		public int price;
	}
}
