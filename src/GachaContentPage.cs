/*
 * Lists the gacha lotteries in a scrolling grid and shows a wheel of pickup units. Opening the
 * page starts a coroutine that refreshes activity data, fetches the lottery list over REST,
 * rebuilds one GachaCard per lottery and preloads the pickup units. Before downloading, it deletes
 * cached banner files that match no current lottery. Each card's banner then loads in list order,
 * from a local cache file named by the URL's hash when one exists, or else from the network, after
 * which it is saved to the cache.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class GachaContentPage : UIFramePage {
	public SwitchContentPage RightPage;
	public UIScrollView TheScroll;
	public UIGrid TheGrid;
	public GameObject GachaCardPrefab;
	public UILabel UnitCapLabel;
	public UILabel WeaponCapLabel;
	public int maxUnit = 0;
	private string cacheDir = string.Empty;
	private string cacheWWW = string.Empty; 
	public WebViewPage webView;
	public GachaShowWheel gachaShowWheel;
	private List<LotteryBannerCache> lotBannerList;
	/// <summary>
	/// Static, so every instance shares it; it is cleared on each rebuild.
	/// </summary>
	private static Dictionary<string, Texture2D> lotBannerCache;
	/// <summary>
	/// Banner textures keyed by their position in lotBannerList; a replaced texture is destroyed
	/// before the new one is stored.
	/// </summary>
	private Dictionary<int, Texture> GachaTextureList = new Dictionary<int, Texture>();
	private List<GachaCard> LotteryList = new List<GachaCard>();
	public GameObject PickUpObj;

	void Start() {
		cacheDir = Application.persistentDataPath + "/gachabanner/";
		cacheWWW = "file:///" + Application.persistentDataPath + "/gachabanner/";
	}

	void Update() {
		// UpdateUnitCap receives the previous maxUnit, and its return value is kept for the next
		// frame.
		maxUnit = BaseLobbyMode.UpdateUnitCap(UnitCapLabel, maxUnit);
		if (WeaponCapLabel != null) {
			WeaponCapLabel.text = ClientData.instance.weaponSystem.GetWeaponCount().ToString() + "/" + ClientData.instance.weaponSystem.GetWeaponLimit().ToString();
		}
	}

	public override void OnOpen(string[] param) {
		if (RightPage != null) {
			UIFrameManager.GoURL(RightPage.URL+"gacha/");
			RightPage.SetupPortraits (3000,string.Empty);
		}

		ClientData.MasterDataSwitcher mds = ClientData.GetMasterData();
		// The pickup object's visibility follows the master-data lotteryPickUpToken flag.
		if (mds != null && PickUpObj != null) {
			PickUpObj.SetActive(mds.lotteryPickUpToken);
		}

		UpdateLotteryList();

		base.OnOpen(param);
	}

	public override void OnClose() {
		gachaShowWheel.Close();
		if (RightPage != null) {
			UIFrameManager.CloseURL(RightPage.URL);
		}
		base.OnClose();
	}

	void UpdateLotteryList() {
		StopCoroutine("updateLotteryList");
		StartCoroutine(updateLotteryList());
	}

	public IEnumerator updateLotteryList() {
		// The connecting overlay stays up through the pickup preload. On failure it is closed
		// before the error box opens, and that box's button returns to the home page.
		BaseLobbyMode.instance.OpenConnectingPage();
		
		IEnumerator ie = BaseLobbyMode.instance.UpdateActivity();
		while (ie.MoveNext()) {
			yield return ie.Current;
		}

		Dictionary<string, System.Object> param = new Dictionary<string, System.Object>();
		ServerResponseObject SRO = new ServerResponseObject();
		ie = ServerUtil.RESTCall("ListLotterys", param, SRO);
		while (ie.MoveNext()) {
			yield return ie.Current;
		}

		if (SRO.IsFailed) {
			Debug.LogWarning("Failed to get lottery list!!!");
			BaseLobbyMode.instance.CloseConnectingPage();
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("ConnectFail_MsgTip"), delegate (GameObject go) { BaseLobbyMode.instance.GoHomePage(); });
			yield break;
		}

		// The parsed list replaces ClientData.instance.lotteryListObject, which loadLotteryData
		// and ClearNonUseBanner then read.
		ClientData.instance.lotteryListObject = JsonMapper.ToObject<List<LotteryListObject>>(SRO.Result);
		loadLotteryData();

		// Preload pickup unit.
		List<int> pickUps = new List<int>();
		// Pickup ids from all lotteries are merged without duplicates, so lists [5,7] and [7,9]
		// give [5,7,9].
		foreach (LotteryListObject llObj in ClientData.instance.lotteryListObject) {
			if (llObj.pickUpInfos != null && llObj.pickUpInfos.Count > 0) {
				foreach (int id in llObj.pickUpInfos) {
					if (pickUps.Contains(id))
						continue;
					pickUps.Add(id);
				}
			}
		}
		if (pickUps != null && pickUps.Count > 0) {
			ie = AssetManager.GetInstance().PreLoadUnits(pickUps);
			while (ie.MoveNext()) {
				yield return ie.Current;
			}
			gachaShowWheel.Initialize(pickUps);
			// One frame passes between Initialize and showing the model frame. The 0.8 second wait
			// keeps the overlay up while the wheel loop starts.
			yield return null;
			gachaShowWheel.ModelFrame.SetVisibility(true);
			gachaShowWheel.StartCoroutine(gachaShowWheel._loop());
			yield return new WaitForSeconds(0.8f);
		}
		BaseLobbyMode.instance.CloseConnectingPage();
		yield return null;
	}

	private void loadLotteryData() {
		clearLotteryList();
		if (TheScroll != null) TheScroll.ResetPosition();

		List<LotteryListObject> list = ClientData.instance.lotteryListObject;
		int count = list.Count;
		int index = 0;

		for (int i = 0; i < count; i++) {
			LotteryListObject aLottery = list[i];
			// GenLotteryCard has already appended the card to LotteryList, so the slot at index
			// exists when this assignment runs.
			LotteryList[index] = GenLotteryCard(aLottery);
			index++;
		}
		TheGrid.repositionNow = true;
		if (TheScroll != null) TheScroll.ResetPosition();
	
		// Stale cache files are deleted before the downloads start, so only current banners stay
		// on disk.
		ClearNonUseBanner();
		StartCoroutine(DownloadBanner());
	}

	private void clearLotteryList() {
		foreach (GachaCard lotteryCard in LotteryList) {
			Destroy(lotteryCard.gameObject);
		}
		LotteryList.Clear();
		if (lotBannerList == null) {
			lotBannerList = new List<LotteryBannerCache>();
		} else {
			lotBannerList.Clear();
		}
		if (lotBannerCache == null) {
			lotBannerCache = new Dictionary<string, Texture2D>();
		}
		lotBannerCache.Clear();
		// The folder is created here because ClearNonUseBanner lists its files next.
		if (!Directory.Exists(cacheDir)) {
			Directory.CreateDirectory(cacheDir);
		}
	}

	public GachaCard GenLotteryCard(LotteryListObject lObj) {
		GameObject cardObj = Instantiate(GachaCardPrefab) as GameObject;
		cardObj.transform.parent = TheGrid.transform;
		MiscUtilities.ResetLocalTransformation(cardObj.transform);
		cardObj.SetActive(true);

		GachaCard card = cardObj.GetComponent<GachaCard>();
		card.Setup(lObj, this);
		// Banner entries are added in the same order as the cards, so DownloadBanner's index i
		// keys each texture to the matching card.
		lotBannerList.Add(new LotteryBannerCache(lObj.bannerURL, card.GachaTexture));
		LotteryList.Add(card);

		return card;
	}

	public void ClearNonUseBanner() {
		List<LotteryListObject> serverLO = ClientData.instance.lotteryListObject;
		string[] cacheBanner = Directory.GetFiles(cacheDir);
		for (int i = 0; i < cacheBanner.Length; i++) {
			// Removing the folder prefix leaves the file name, which is the hash string that
			// DownloadBanner writes.
			string bannerName = cacheBanner[i].Substring(cacheDir.Length);
			bool exist = false;
			for (int j = 0; j < serverLO.Count; j++) {
				if (serverLO[j].bannerURL.GetHashCode().ToString().CompareTo(bannerName) == 0) {
					exist = true;
					break;
				}
			}
			if(!exist) {
				File.Delete(cacheBanner[i]);
			}
		}
	}

	IEnumerator DownloadBanner() {
		for (int i = 0; i < lotBannerList.Count; i++) {
			LotteryBannerCache aLotteryBannerCache = lotBannerList[i];
			bool needSave = true;
			WWW downloadImage;
			if (File.Exists(cacheDir + aLotteryBannerCache.url.GetHashCode().ToString())) {
				downloadImage = new WWW(cacheWWW + aLotteryBannerCache.url.GetHashCode().ToString());
				needSave = false;
			} else {
				downloadImage = new WWW(aLotteryBannerCache.url);
			}
			yield return downloadImage;
			// Any error is skipped; only a successful load sets the texture and may save the
			// result.
			if (downloadImage.error == null) {
				if (!GachaTextureList.ContainsKey(i)) {
					GachaTextureList.Add(i, downloadImage.texture);
				} else {
					Destroy(GachaTextureList[i]);
					GachaTextureList[i] = downloadImage.texture;
				}
				aLotteryBannerCache.target.mainTexture = GachaTextureList[i];
				aLotteryBannerCache.target.MakePixelPerfect();
				
				// The downloaded bytes are written under the URL's hash name, which is the name
				// ClearNonUseBanner and later loads look for.
				if (needSave) {
					BinaryWriter writer = new BinaryWriter(File.OpenWrite(cacheDir + aLotteryBannerCache.url.GetHashCode().ToString()));
					writer.Write(downloadImage.bytes);
					writer.Flush();
					writer.Close();
				}
			} else {
				Debug.LogWarning("Download banner failed! url=" + aLotteryBannerCache.url);
			}
		}
	}
}
