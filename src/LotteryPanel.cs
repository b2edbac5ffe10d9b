/*
 * Lists the server's lotteries as cards with downloaded banners and restores the scroll position
 * after a purchase. Enabling the panel runs updateLotteryList, which fetches the list over REST
 * into ClientData. loadLotteryData then rebuilds the cards, positions the scroll view, prunes the
 * banner cache folder and starts DownloadBanner. A card's Yes sets tempLotteryID and tempCombo and
 * calls BuyLottery, which records the bought card's slot and the scroll position before handing
 * the purchase to LobbyMode. The character art fades and slides in after each load.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using LitJson;
using Holoville.HOTween;

/// <summary>
/// Pairs a banner URL with the card texture that will show it; DownloadBanner works through these
/// in order.
/// </summary>
public class LotteryBannerCache{
    public string url;
    public UITexture target;
    public LotteryBannerCache(string r_url, UITexture r_target)
    {
        url = r_url;
        target = r_target;
    }
}
public class LotteryPanel : MonoBehaviour {

    public UITexture CharacterTexture;
    public GameObject itemPrefab;
    public UIGrid itemGrid;
    public List<LotteryCard> lotteryCards;
    /// <summary>
    /// -1 marks the first list load since the panel was enabled. Otherwise it holds the card count
    /// of the latest load, which decides how the scroll view is repositioned.
    /// </summary>
    private int newLength = -1;
    /// <summary>
    /// Card slot of the last bought entry, as set by BuyLottery.
    /// </summary>
    private int cardPosition=0;
    public UIScrollView scrollViewUI;
    /// <summary>
    /// Scroll view position captured at purchase time and restored after the list reloads.
    /// </summary>
    private Vector3 lastPosition;
    private List<LotteryBannerCache> lotteryBannerCache;

    private string cacheDir = string.Empty;
    private string cacheWWW = string.Empty;
    /// <summary>
    /// Banner textures by queue slot, kept across reloads so a replaced texture can be destroyed.
    /// </summary>
    private List<Texture2D> existedTex = new List<Texture2D>();
    public UILabel unitCapNum;

    private Vector3 originalPosTex;
    
    void Awake()
    {
        // Kept so each list load can slide the character from 100 units to the left back to this
        // spot.
        originalPosTex = CharacterTexture.transform.localPosition;
    }
    void Start()
    {
        cacheDir = Application.persistentDataPath + "/banner/";
		cacheWWW = "file:///" +Application.persistentDataPath + "/banner/";
    }

    
    void OnEnable()
    {
        newLength = -1;
        cardPosition = 0;
        UpdateLotteryList();
        UpdateUnitCap();
		// The character stays nearly invisible until the list loads and the fade-in tween starts.
		CharacterTexture.alpha = 0.01f;
    }
    public void UpdateUnitCap()
    {
        if (unitCapNum != null)
        {
            int currentCap = ClientData.instance.UserData.units.Count;
            int maxCap = ClientData.instance.UserData.unitCap;
            // Shown as owned/cap, for example 45/50.
            unitCapNum.text = currentCap.ToString() + "/" + maxCap.ToString();
        }
    }
    private void UpdateLotteryList() {
        StopCoroutine("updateLotteryList");
        StartCoroutine(updateLotteryList());
    }
    public IEnumerator updateLotteryList()
    {
        LobbyMode.instance.LoadingPanel.Show ();
        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("ListLotterys", param, SRO);
        // Steps the REST call by hand and passes each yielded value on, so the call runs inside
        // this coroutine.
        while (call.MoveNext())
        {
            yield return call.Current;
        }
        // On failure the existing cards stay as they were.
        if (SRO.IsFailed) {
            Debug.LogWarning("Failed to get lottery list!!!");
            LobbyMode.instance.LoadingPanel.Close ();
            yield break;
        } else {
            Debug.Log(SRO.Result);
        }
        ClientData.instance.lotteryListObject = JsonMapper.ToObject<List<LotteryListObject>>(SRO.Result);
        // A first load only records 0. Later loads count one card per entry plus one per combo
        // entry; three entries with one combo give 4.
        if (newLength == -1)
        {
            newLength = 0;
        }
        else
        {
            int combo = 0;
            foreach (LotteryListObject obj in ClientData.instance.lotteryListObject)
            {
                if (obj.comboAmount > 1)
                {
                    combo++;
                }
            }
            newLength = ClientData.instance.lotteryListObject.Count + combo;
        }
        loadLotteryData();
        LobbyMode.instance.LoadingPanel.Close();
        TweenParms parameters = new TweenParms();
        parameters.Ease(EaseType.Linear);
        parameters.Prop("alpha", 1);
        HOTween.To(CharacterTexture, 0.5f, parameters);

		parameters = new TweenParms();
		CharacterTexture.transform.localPosition = new Vector3(originalPosTex.x - 100f, originalPosTex.y, originalPosTex.z);
		parameters.Prop("localPosition", originalPosTex);
		HOTween.To(CharacterTexture.transform, 0.5f, parameters);

        yield return null;
    }

    /// <summary>
    /// Rebuilds the cards from the client list. Each entry gets a card, and an entry with
    /// comboAmount above 1 also gets a combo card right after it, with both pointing at the same
    /// list index. Entries A (combo 1) and B (combo 5) give cards A, B and B combo, with
    /// indexInList 0, 1 and 1.
    /// </summary>
    void loadLotteryData()
    {
        clearLotteryList();
        List<LotteryListObject> sourceData = ClientData.instance.lotteryListObject;
        int orgLength = sourceData.Count;
        int newIndex = 0;
        for (int i = 0; i < orgLength; i++)
        {
            LotteryListObject obj = sourceData[i];
            // The list was just cleared, so GenLotteryCard's Add places the card at newIndex and
            // this assignment writes that same slot.
            lotteryCards[newIndex] = GenLotteryCard();

            lotteryCards[newIndex].indexInList = i;
            lotteryCards[newIndex].Title.text = obj.caption + "( " + obj.coinNum.ToString() +" "+ (obj.coinType.CompareTo("gem") == 0 ? Caption.Get("Gem") : Caption.Get("Gold")) +" )";
            lotteryBannerCache.Add(new LotteryBannerCache(obj.bannerURL, lotteryCards[newIndex].Banner));
            
            lotteryCards[newIndex].LotteryID = obj.lotteryID;
            lotteryCards[newIndex].isCombo = false;
            
            newIndex++;
            if (obj.comboAmount > 1)
            {
                lotteryCards[newIndex] = GenLotteryCard();
                lotteryCards[newIndex].indexInList = i;
				lotteryCards[newIndex].Title.text = Caption.Get("LotteryCombo", new string[]{obj.comboAmount.ToString(), obj.caption}) + "( " + (obj.coinNum * obj.comboAmount).ToString() +" "+ (obj.coinType.CompareTo("gem") == 0 ? Caption.Get("Gem") : Caption.Get("Gold")) +" )";
				lotteryBannerCache.Add(new LotteryBannerCache(obj.bannerURL, lotteryCards[newIndex].Banner));

                lotteryCards[newIndex].LotteryID = obj.lotteryID;
                lotteryCards[newIndex].isCombo = true;
                newIndex++;
            }
        }

        // With more than two cards, if the bought slot is the last card or beyond, the view
        // scrolls one row back from the saved position; otherwise it keeps the saved position.
        // Smaller lists are reset and settle at -20.
        if (newLength > 2 && cardPosition >= (newLength - 1))
        {
            EnforceResetPosition(false, Mathf.FloorToInt(lastPosition.y - itemGrid.cellHeight), true);
        }
        else if (newLength > 2)
        {
            EnforceResetPosition(true, Mathf.FloorToInt(lastPosition.y));
        }
        else
        {
            EnforceResetPosition(false, -20);
        }

        //download image
        ClearNonUseBanner();
        // Restarts the banner queue for the cards just built.
        StopCoroutine("DownloadBanner");
        StartCoroutine("DownloadBanner");
    }
    public LotteryCard GenLotteryCard()
    {
        GameObject g = Instantiate(itemPrefab) as GameObject;
        g.transform.parent = itemGrid.transform;		
		MiscUtilities.ResetLocalTransformation(g.transform);
        LotteryCard card = g.GetComponent<LotteryCard>();
        card.parent = this;
        lotteryCards.Add(card);
        return card;
    }

    public void BuyLottery()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok");
        // Any value other than -1 makes the next reload compute newLength and restore the saved
        // scroll position.
        newLength = 0;
        cardPosition = 0;
        for (int i = 0; i < ClientData.instance.lotteryListObject.Count; i++)
        {
            if (ClientData.instance.lotteryListObject[i].lotteryID.Equals(tempLotteryID))
            {
                // cardPosition is the list index, plus one when this entry has a combo card.
                cardPosition = i;
                if (ClientData.instance.lotteryListObject[i].comboAmount > 1)
                    cardPosition++;
                lastPosition = scrollViewUI.transform.localPosition;
                break;
            }
        }
        LobbyMode.instance.useLottary(tempLotteryID, tempCombo);
    }

    internal int tempLotteryID;
    internal bool tempCombo;
    
    void clearLotteryList()
    {

        foreach(LotteryCard card in lotteryCards)
        { 
            Destroy(card.gameObject); 
        }
        lotteryCards.Clear();
        if (lotteryBannerCache == null)
        {
            lotteryBannerCache = new List<LotteryBannerCache>();
        }
        else
        {
            lotteryBannerCache.Clear();
        }
        
        
        // The folder must exist before ClearNonUseBanner lists it and DownloadBanner writes into
        // it.
        if (!Directory.Exists(cacheDir)){
            Directory.CreateDirectory(cacheDir);
        }
    }

    public void Close()
    {
        SystemSFX.GetInstance().Play("SFX/System/cancel");
        clearLotteryList();
        gameObject.SetActive(false);
        LobbyMode.instance.CloseMsgBox(null);
    }

    /// <summary>
    /// Tweens the scroll view to y = finalPositionY and its clip offset to -finalPositionY over
    /// half a second, so content and clip move together; -20 gives position y -20 and clip offset y
    /// 20. ResetPosition runs first only when neither donotMove nor bottomObj is set.
    /// </summary>
    private void EnforceResetPosition(bool donotMove, int finalPositionY=-20, bool bottomObj=false)
    {
        if (!donotMove && !bottomObj)
        {
            scrollViewUI.ResetPosition();
        }
        
        HOTween.To(scrollViewUI.transform, .5f, new TweenParms().Prop("localPosition", new Vector3(0, finalPositionY, 0)).Ease(EaseType.EaseOutBack));
        HOTween.To(scrollViewUI.GetComponent<UIPanel>(), .5f, new TweenParms().Prop("clipOffset", new Vector2(0, -finalPositionY)).Ease(EaseType.EaseOutBack));
        if (!bottomObj)
        {
            itemGrid.repositionNow = true;
        }
        else
        {
            // For a bottom target the grid is laid out immediately as well as on the next update.
            itemGrid.Reposition();
            itemGrid.repositionNow = true; 
        }
        
    }

    /// <summary>
    /// Banner files are named by the hash string of their URL. Any file in the cache folder whose
    /// name matches no current entry's URL hash is deleted.
    /// </summary>
    public void ClearNonUseBanner()
    {
        List<LotteryListObject> sourceData = ClientData.instance.lotteryListObject;
        string[] allCache = Directory.GetFiles(cacheDir);
        for (int i = 0; i < allCache.Length; i++) { 
            string local = allCache[i].Substring(cacheDir.Length);
            bool doClear = true;
            for (int j = 0; j < sourceData.Count; j++)
            {
                if (sourceData[j].bannerURL.GetHashCode().ToString().CompareTo(local) == 0)
                {
                    doClear = false;
                    break;
                }
            }
            if (doClear)
            {
                File.Delete(allCache[i]);// clear non use files
            }
        }
    }

    /// <summary>
    /// Loads banners one at a time, from the cache file when one exists and otherwise from the URL.
    /// After a URL download it saves the bytes, so the next load reads from disk. A failed load is
    /// logged and the queue moves on.
    /// </summary>
    private IEnumerator DownloadBanner()
    {
        int i = 0;
        while (i < lotteryBannerCache.Count)
        {
            LotteryBannerCache aLotteryBannerCache = lotteryBannerCache[i];
            bool needSave = true;
            WWW downloadImage;
            if (File.Exists(cacheDir + aLotteryBannerCache.url.GetHashCode().ToString()))
            {
                downloadImage = new WWW(cacheWWW + aLotteryBannerCache.url.GetHashCode().ToString());
                needSave = false;
            }
            else
            {
                downloadImage = new WWW(aLotteryBannerCache.url);
            }
            yield return downloadImage;
            if (downloadImage.error == null)
            {
                // Slot i gets the fresh texture; any texture left in that slot from an earlier
                // load is destroyed first.
                if (i >= existedTex.Count)
                {
                    existedTex.Add(downloadImage.texture);
                }
                else
                {
                    Destroy(existedTex[i]);
                    existedTex[i] = downloadImage.texture; 
                }
                aLotteryBannerCache.target.mainTexture = existedTex[i];
                aLotteryBannerCache.target.MakePixelPerfect();


                if (needSave)
                {
                    BinaryWriter bw = new BinaryWriter(File.OpenWrite(cacheDir + aLotteryBannerCache.url.GetHashCode().ToString()));
                    bw.Write(downloadImage.bytes);
                    bw.Flush();
                    bw.Close();
                }
            }
            else
            {
                Debug.LogWarning("Download banner failed! url=" + aLotteryBannerCache.url);
            }
            i++;
        }
    }

    public void BuyUnitCap()
    {
        // Yes runs LobbyMode.buyUnitCap; No does nothing.
        LobbyMode.instance.MessageBox.Show(Caption.Get("buyUnitCap_title"), string.Format(Caption.Get("buyUnitCap_Disc"), 1, 5) , new MessageBox.Callback(LobbyMode.instance.buyUnitCap), null);
    }
}
