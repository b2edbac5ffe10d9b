/*
 * Shows one home-page activity entry. Setup stores the activity, sets its text and decides whether
 * its URL opens in the web view or, when it starts with '/', jumps to an internal page. LoadBanner
 * runs a coroutine on a shared hub that looks for the banner texture in three places in turn: a
 * dictionary shared by all cards, a file in the persistent data folder named by the URL's hash
 * code, and finally the network. New downloads are saved to that folder. Awake must run first to
 * set the cache paths and create the dictionary and folder.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class ActivityCard : MonoBehaviour
{
	[HideInInspector]
	public HomePage mParent;
	[HideInInspector]
	public int cardIdx;

	public UILabel contentLabel;
	public UITexture banner;

	public ActivityInfo bannerData;

	public GameObject MoreGO;

	bool useMore = false;
	bool useBanner = false;
	string infoURL = null;

	bool bannerDownloaded = false;
	/// <summary>
	/// Static, so one texture per banner URL is reused by every card for as long as the process
	/// runs.
	/// </summary>
	static Dictionary<string, Texture2D> cachedBanners;

	internal string cacheDir = string.Empty;           //下載下來的Cache資料夾
	internal string cacheWWW = string.Empty;           //下載下來的Cache資料夾的WWW連線

	void Awake()
	{
		cacheDir = Application.persistentDataPath + "/basebanner/";
		cacheWWW = "file:///" + Application.persistentDataPath + "/basebanner/";

		if (cachedBanners == null)
			cachedBanners = new Dictionary<string, Texture2D>();

		if (!System.IO.Directory.Exists(cacheDir))
		{
			System.IO.Directory.CreateDirectory(cacheDir);
		}
	}

	// Use this for initialization
	void Start()
	{

	}

	// Update is called once per frame

	void Update()
	{
	}

	public void LoadBanner()
	{
		if (bannerData == null)
			return;

		// The coroutine runs on the hub object rather than on this card, so deactivating the card
		// does not stop it.
		CoroutineHub.GetInstance().StartCoroutine(DownloadAndReplaceBannerTex());
	}

	static int fakeCount = -1;
	IEnumerator DownloadAndReplaceBannerTex()
	{
		if (bannerData == null)
			yield break;
		DateTime now = ClientData.GetApproxServerTime();
		// Activities outside their time window never load a banner.
		if (!bannerData.IsInTime(now))
			yield break;

		bannerDownloaded = false;

		Texture2D tex = null;
		bool needSave = true;

		if (!cachedBanners.TryGetValue(bannerData.bannerURL, out tex))
		{
			WWW downloader;
			// The disk cache file name is the URL's string hash code, so the same URL maps to the
			// same file, e.g. cacheDir + "12345".
			if (System.IO.File.Exists(cacheDir + bannerData.bannerURL.GetHashCode().ToString()))
			{
				downloader = new WWW(cacheWWW + bannerData.bannerURL.GetHashCode().ToString());
				needSave = false;
			}
			else
			{
				downloader = new WWW(bannerData.bannerURL);
			}

			yield return downloader;

			// On a download error tex stays null, and the banner is then given a null texture.
			if (downloader.error == null)
			{
				tex = downloader.texture;

				// Stored only after a miss; a card asking for the same URL again mid-download
				// overwrites the entry with the same texture.
				cachedBanners[bannerData.bannerURL] = tex;
				if (needSave)
				{
					System.IO.BinaryWriter wf = new System.IO.BinaryWriter(System.IO.File.OpenWrite(cacheDir + bannerData.bannerURL.GetHashCode().ToString()));
					wf.Write(downloader.bytes);
					wf.Flush();
					wf.Close();
				}
			}
			else
				Debug.LogWarning("Download banner failed! url=" + bannerData.bannerURL);

		}

		//避免快速滑動時一直被抓到要下載
		banner.mainTexture = tex;

		bannerDownloaded = true;
	}

	//設定活動資料
	public void Setup(ActivityInfo info)
	{
		bannerData = info;
		if (info == null)	return;

		//若是需要再設定活動內容
		useMore = false;
		useBanner = false;
		if (!string.IsNullOrEmpty(info.URL))
		{
			//網址
			this.infoURL = info.URL;
			// For example "/shop" sets useBanner for an internal jump, while a URL starting with
			// "http" sets useMore for the web view.
			if (info.URL[0] == '/')
			{
				//目前只有為/的做在內部連結，其他都是另開webview
				this.useBanner = true;
			}
			else
			{
				this.useMore = true;
			}
		}

		//填入說明文字
		contentLabel.text = info.content;
	}

	public void OpenWebViewForMore()
	{
		if (mParent != null && useMore)
		{
			ButtonSFX.ins.Open();

			// With AppendUID set, the user's UID is appended directly to the end of the URL with
			// no separator.
			string opURL = bannerData.URL + (!bannerData.AppendUID ? "" : ClientData.instance.UserData.UID);

			mParent.webView.OpenActivityDetail(opURL, null);

		}
		else if (useBanner)
		{
			GoDirectly();
		}
	}


	public void GoDirectly()
	{
		// Only internal links go through here; web-view links are refused.
		if (string.IsNullOrEmpty(infoURL) || !useBanner)
			return;
		ButtonSFX.ins.Open();
		UIFrameManager.GoURL(infoURL);

		BaseLobbyMode.instance.CloseHomePage();
	}
}
