/*
 * Shows one gacha lottery entry and asks the user to confirm a draw. Setup copies a lottery-list
 * entry into the card, applies any "lotteryMul" activity discount, and shows either an item icon
 * for "Item_" coin types or a currency sprite. BuyLottery builds the confirmation text for single
 * and ten-pull options and passes callbacks to the lobby's gacha message box. OnEnable refreshes
 * the card from the client's lottery list when it has a daily limit. mParent is set only by Setup,
 * so Setup must run before buying or opening the detail view.
 */
using UnityEngine;

public class GachaCard : MonoBehaviour
{
	public UILabel TitleLabel;
	public UISprite ItemSprite;
	public UISprite CurrencySprite;
	public UILabel CurrencyLabel;
	public UILabel PriceLabel;
	public UITexture GachaTexture;
	public GameObject MultiObj;
	public UILabel GachaAmountLabel;
	public GameObject SingleObj;
	public UISprite SaleSprite;
	
	int itemID = -1;
	public int LotteryID = 0;
	public string currency;
	public int comboAmount;
	public int price;

	//抽卡扭蛋網頁
	private string DetailURL = string.Empty;
	public GameObject DetailBtn;

	GachaContentPage mParent;

	int origNum = 0;

	bool onlyPayment = false;

	int dailyMax = 0;
	int dailyCount = 0;

	/// <summary>
	/// Captured from the first card's ItemSprite and used as the fallback when an external icon
	/// atlas fails to load.
	/// </summary>
	static UIAtlas defaultItemAtlas;

	// Use this for initialization
	void Awake () {
		if(defaultItemAtlas == null )
			defaultItemAtlas = ItemSprite.atlas;
	}
	
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	void OnEnable()
	{
		// dailyMax is above zero only after an earlier Setup, so a fresh card skips this; the
		// first entry with the same ID and a daily limit wins.
		if( dailyMax > 0 && ClientData.instance.lotteryListObject != null )
		{
			//執行 日極限檔案搜尋和更新
			foreach ( LotteryListObject llObj in ClientData.instance.lotteryListObject )
			{
				if ( llObj.lotteryID == LotteryID && llObj.dailyMax > 0 )
				{
					Setup(llObj, mParent);
					break;
				}
			}
		}
	}

	//設定卡片
	//新的身分＋費用設定
	public void Setup(LotteryListObject llObj, GachaContentPage parent)
	{

		if(llObj == null)
		{
			Debug.LogError("lottery list object is null ?!!!!!");
			return;
		}

		mParent = parent;

		LotteryID = llObj.lotteryID;
		// Capitalizes only the first letter, e.g. "gem" becomes "Gem" and "item_5" becomes
		// "Item_5".
		currency = llObj.coinType.Substring(0, 1).ToUpper() + llObj.coinType.Substring(1);
		comboAmount = llObj.comboAmount;
		price = llObj.coinNum;
		origNum = llObj.coinNum;

		DetailURL = llObj.URL;
		DetailBtn.gameObject.SetActive(!string.IsNullOrEmpty(DetailURL));

		onlyPayment = llObj.onlyPayment;

		dailyMax = llObj.dailyMax;
		dailyCount = llObj.dailyCount;

		ClientData cd = ClientData.instance;

		var activity
			= cd.GetActivityDataObject((data) =>
			                           {
			if(data.type != "lotteryMul")
				return false;
			return true;
		});

		if (activity != null)
		{
			// The activity value is per thousand: coinNum 300 with value 800 gives floor(240000 /
			// 1000) = 240; coinNum 1 with value 500 floors to 0 and is raised to 1 below.
			price = Mathf.FloorToInt( (float)llObj.coinNum * (float)activity.value / 1000f);
		}

		if(price < 1)
			price = 1;
		TitleLabel.text = Caption.Get(llObj.caption);

		//抽卡券
		bool isItem = currency.Contains("Item_");

		// For example "Item_25" parses to item 25; text that doesn't parse falls back to item 10
		// and reports an error.
		if (isItem)
		{
			string tmp_itemid = currency.Replace("Item_","");
			if (int.TryParse(tmp_itemid,out itemID) == false)
			{
				itemID = 10 ;//預設金幣
				DebugUI.SendErrorMsg("gacha currency use item but no give ID, lotID[" + llObj.lotteryID + "]");
			}

			{
				string cdn, res;
				// The external icon map is tried first; if its atlas fails to load, the default
				// atlas and built-in icon name are used.
				if ( ClientData.extIconsMap.GetPathAndName (IconType.Item, itemID, out cdn, out res) )
				{
					ItemSprite.atlas = AssetManager.GetInstance ().LoadTextureAtlas (cdn);
					ItemSprite.spriteName = res;
					if ( ItemSprite.atlas == null )
					{
						ItemSprite.atlas = defaultItemAtlas;
						ItemSprite.spriteName = ItemCard.GetItemIconName(itemID);
					}
				}
				else
					ItemSprite.spriteName = ItemCard.GetItemIconName(itemID);
			}



			CurrencyLabel.text = Caption.Get(currency);
		}
		else
		{
			CurrencySprite.spriteName = "icon_" + llObj.coinType.ToString().ToLower() + "1";

			CurrencyLabel.text = Caption.Get(llObj.coinType);
		}

		ItemSprite.gameObject.SetActive(isItem);
		CurrencySprite.gameObject.SetActive(!isItem);

		//活動
		if (activity == null || price == llObj.coinNum)
		{
			// Without a discount the plain price shows; otherwise the label shows the original
			// struck through, with the discounted price on the next line, e.g. 300 over 240.
			PriceLabel.text = llObj.coinNum.ToString();
		}
		else 
		{
			PriceLabel.text = string.Format("[i][s]{0}[/s][/i]\n{1}", llObj.coinNum, price);
		}


		// Only for comboAmount 10 or -10; otherwise GachaAmountLabel keeps its previous text.
		if (CanBuyTenTimes())
		{
			GachaAmountLabel.text = Mathf.Abs(llObj.comboAmount) + Caption.Get("Gacha10");
		}


		// The sale badge shows only when an activity actually changed the price.
		SaleSprite.gameObject.SetActive(activity != null && !(price == llObj.coinNum));
	}
	
	public void BuyLottery()
	{
		ButtonSFX.ins.Open();
		string notice = string.Empty;
		
		// comboAmount -10 offers only the ten-pull, so the single-draw line is left out.
		if (!OnlyBuyTenTimes())
		{
			notice = Caption.Get("Gacha1") + Caption.Get("LotteryConsume");
			if (price == origNum)
				notice += price.ToString();
			else
				notice += string.Format("[i][s]{0}[/s][/i]{1}", origNum, price);
			notice += Caption.Get("LotteryQuant");
		}

		if (CanBuyTenTimes())
		{
			// A newline separates the ten-pull line when a single-draw line came first.
			string c = (notice != string.Empty) ? "\n" : " ";
			notice += c +
				Mathf.Abs(comboAmount) + Caption.Get("Gacha10") + Caption.Get("LotteryConsume");
			// The ten-pull cost is the per-draw price times ten, e.g. 240 × 10 = 2400, shown after
			// a struck-through 3000 when discounted.
			if (price == origNum)
				notice += (price * Mathf.Abs(comboAmount));
			else
				notice += string.Format("[i][s]{0}[/s][/i]{1}", origNum * Mathf.Abs(comboAmount), price * Mathf.Abs(comboAmount));
			notice += Caption.Get("LotteryQuant");

			if (currency.Equals("Gem"))
			{
				notice += "\n" + string.Format(Caption.Get("Gacha10Hint"), Mathf.Abs(comboAmount)); 
			}
		}

		string consumeItem = string.Empty;
		if (currency.Contains("Item_"))
		{
			consumeItem = Caption.Get(currency);
			if(itemID > -1){
				notice += "\n("+Caption.Get("RemainingAmount") + ClientData.instance.GetItemNum(itemID) +")";	
			}
		}
		//onlypayment
		else if( !onlyPayment)
		{
			consumeItem = Caption.Get(currency);
		}
		else
		{
			// Payment-only lotteries name the paid gem currency and show how many gems the user
			// holds.
			int gcount = ClientData.instance.UserData.gem;
			string tip = string.Format(Caption.Get("IAGemCount"), gcount);
			consumeItem = string.Format("{0}{1}",Caption.Get("IAGem"),tip);
		}

		mParent.gachaShowWheel.CloseModel();

		// With a daily limit the message is prefixed with the remaining count, e.g. dailyMax 5 and
		// dailyCount 7 show Max(0, -2) = 0.
		string msg = string.Format(Caption.Get("LotteryAsk"), consumeItem,  notice);

		//限制次數提示
		msg = dailyMax <= 0 ? msg : string.Format("{0}{1}\n{2}", Caption.Get("GachaLimit"), string.Format(Caption.Get("GachaLeft"), Mathf.Max(0, (dailyMax - dailyCount))), msg);

		// The callbacks draw once, draw with the ten-pull flag, or reopen the wheel model that was
		// closed above.
		BaseLobbyMode.instance.OpenGachaMsg(Caption.Get("gacha_title"), msg, CanBuyTenTimes(), OnlyBuyTenTimes(),
			delegate(GameObject go) { BaseLobbyMode.instance.useLottary(LotteryID, false); },
			delegate(GameObject go) { BaseLobbyMode.instance.useLottary(LotteryID, CanBuyTenTimes()); },
			delegate(GameObject go) { mParent.gachaShowWheel.OpenModel(); });
		                       
		
	}
	
	public void OpenWebView()
	{
		ButtonSFX.ins.Open();
		Debug.LogWarning(DetailURL);
		mParent.webView.OpenActivityDetail(DetailURL, mParent.gachaShowWheel.OpenModel);
		mParent.gachaShowWheel.CloseModel();
	}

	/// <summary>
	/// comboAmount 10 offers both single and ten-pull draws, -10 only the ten-pull, and any other
	/// value only the single draw.
	/// </summary>
	private bool CanBuyTenTimes()
	{
		return (comboAmount == -10 || comboAmount == 10);
	}

	private bool OnlyBuyTenTimes()
	{
		return (comboAmount == -10);
	}
}
