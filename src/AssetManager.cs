/*
 * Resolves asset IDs either to Unity AssetBundles or to Resources, and downloads bundles named in
 * a server list into a per-device cache, checked against CRC values kept in an encrypted local
 * list. PreLoadInitMode must run first: it reads the configuration flags, sets bundleBaseURL and
 * fills serverBundleList and localBundleList, which the queueing and checking helpers dereference.
 * Each PreLoad* coroutine sets busyLoading, fills multiDownloadQueue through the MultiDownload*
 * helpers, then steps StartMultiDownloadAssetBundle. That method keeps up to multiDownloadNum
 * DownloadAssetBundleComplete coroutines running, each saving bytes to cacheAssetPath and
 * re-verifying them with CheckAndLoadBundle. LoadAsset maps a path to a bundle name through
 * CheckLoadFromAssetBuindle and falls back to Resources.Load when none applies. The progress
 * getters and status-text getters read the shared counters and WWW fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Linq;

/// <summary>
/// Asset manager.
/// </summary>
public class AssetManager
{
    /// <summary>
    /// URL into the assets folder of the installed Android package. The _Builtin bundles are read
    /// from here with WWW, never from the download cache.
    /// </summary>
    private string streamingAssetPath = "jar:file://" + UnityEngine.Application.dataPath + "!/assets/";
    /// <summary>
    /// Folder for downloaded bundle files and for the encrypted BundleList.json. The trailing '/'
    /// lets bundle file names be appended directly.
    /// </summary>
    public string cacheAssetPath = Application.persistentDataPath + "/Bundle/";

    /// <summary>
    /// Created lazily by GetInstance; the constructor is private, so that is the only way to get an
    /// instance.
    /// </summary>
    private static AssetManager instance;
    /// <summary>
    /// fileBaseURL is written by SetBundleBaseURL, and bundleBaseURL is derived from it in
    /// PreLoadInitMode. Both are static and emptied by the constructor, so they only hold
    /// meaningful values after those two calls.
    /// </summary>
    public static string fileBaseURL;
    public static string bundleBaseURL;

    /// <summary>
    /// Bits for the ignoreFlag argument of EnqueueUnitDownload; each set bit skips one kind of unit
    /// bundle. For example, IgnoreModel | IgnoreCV = 2 | 4 = 6 queues only the image bundle.
    /// </summary>
    [Flags]
    public enum PreDLFlag
    {
        IgnoreImage = 0x00000001,
        IgnoreModel = 0x00000002,
        IgnoreCV    = 0x00000004
    }

    /// <summary>
    /// Bundles currently in memory, keyed by bundle file name such as
    /// "Unit_Builtin.dalneriaAssetBundle". LoadAsset serves bundle assets from here, and the Purge
    /// and Release methods unload entries and remove them.
    /// </summary>
    private Dictionary<string, AssetBundle> loadedBundles = new Dictionary<string, AssetBundle>();
    private HashSet<string> notExistedFlags ;
    /// <summary>
    /// serverBundleList is fetched from bundleBaseURL in PreLoadInitMode. localBundleList records
    /// the entry, including newCRC, for every bundle written to cacheAssetPath. CheckAndLoadBundle
    /// compares the two, and both must be non-null before any queueing or checking helper runs.
    /// </summary>
    private BundleList serverBundleList;
    private BundleList localBundleList;

    private bool isUseAssetBundle = false;
    /// <summary>
    /// Set to true by the single-bundle loaders when a freshly downloaded bundle still fails
    /// verification. Every PreLoad* entry point clears it, and GetPreDownloadNumString reads it to
    /// choose the retry message.
    /// </summary>
    private bool isRetry;


    /// <summary>
    /// The latest single WWW request. PreLoadInitMode, PreLoadStageMode, DownloadAssetBundle and
    /// LoadAssetBundleInStreamingAsset all overwrite it, and its progress feeds GetDebugLog and
    /// GetDLProgress.
    /// </summary>
    private WWW downloader;
    /// <summary>
    /// Read from configuration in PreLoadInitMode. When false, LoadTXT takes every table from
    /// LocalDatabase.
    /// </summary>
    private bool isLocalStaticData = true;
    /// <summary>
    /// False only while PreLoadInitMode waits for the client table archive. During that time
    /// GetDLProgress reports LocalDatabase.DownloadingProgress instead of bundle counts.
    /// </summary>
    private bool isLocalStaticDataReady = true;

    /// <summary>
    /// Pending downloads for the multi-download run. Entries are the objects of serverBundleList,
    /// and the MultiDownload* helpers check Contains before enqueueing, so the same entry is not
    /// queued twice.
    /// </summary>
    public Queue<BundleList.URLVersionPair> multiDownloadQueue;
    /// <summary>
    /// Number of parallel download slots. The two arrays below are sized from this value when the
    /// instance is built, while StartMultiDownloadAssetBundle loops up to its current value, so it
    /// must not be raised after construction.
    /// </summary>
    public static int multiDownloadNum = 5;
    public bool isMultiDownloading = false;
    public WWW[] multiDownloader = new WWW[multiDownloadNum];
    /// <summary>
    /// Per-slot flags. DownloadAssetBundleComplete sets its slot before its first yield and clears
    /// it when done, and StartMultiDownloadAssetBundle reuses only slots that are not set.
    /// </summary>
    public bool[] multiBusyDownloading = new bool[multiDownloadNum];
    /// <summary>
    /// Set to empty at the start of a multi-download run and to "OK!" when any item finishes.
    /// </summary>
    public string strMultiDownloadInfo = string.Empty;
    
    /// <summary>
    /// The cache directory is created first because the downloads and SaveLocalBundleList write
    /// into it without checking that it exists. Reset and ResetMultiDownload then set up the bundle
    /// dictionary and the queue.
    /// </summary>
    private AssetManager()
    {
        // Create the directory to hold asset bundles.
        if (!System.IO.Directory.Exists(cacheAssetPath))
        {
            System.IO.Directory.CreateDirectory(cacheAssetPath);
        }

        Reset();

        ResetMultiDownload();

        fileBaseURL = string.Empty;
        bundleBaseURL = string.Empty;
    
        isUseAssetBundle = false;

        isLocalStaticData = true;
    }

    private bool busyLoading = false;

    private bool busyDownloading = false;

    /// <summary>
    /// Callers poll this after starting a PreLoad* or download coroutine. It becomes true only once
    /// both busy flags have been cleared.
    /// </summary>
    public bool DoneLoading()
    {
        return !busyLoading && !busyDownloading;
    }

    /// <summary>
    /// Reset clears it; no other code in this class sets it.
    /// </summary>
    public bool Preloaded
    {
        get;
        set;
    }

    private string DebugLog = string.Empty;

    /// <summary>
    /// When the log holds more than 20 lines, only the last five pieces are kept. They are joined
    /// without the '\n' separators that Split removed. The returned text starts with the single
    /// downloader's progress, for example 0.456 → FloorToInt(45.6) = 45 → "45%\n". With no
    /// downloader it reports 100%.
    /// </summary>
    public string GetDebugLog()
    {
        string[] lines = DebugLog.Split('\n');
        if (lines.Length > 20)
        {
            DebugLog = lines[lines.Length - 5] + lines[lines.Length - 4] + lines[lines.Length - 3] + lines[lines.Length - 2] + lines[lines.Length - 1];
        }

        return Mathf.FloorToInt((downloader == null ? 1 : downloader.progress) * 100) + "%\n" + DebugLog;
    }

    /// <summary>
    /// Captions come from Caption, with hard-coded fallback text when one is empty. The retry text
    /// is returned only when static data is ready, a download is active (a multi run or a non-null
    /// downloader) and isRetry is set. Every other branch returns the default text.
    /// </summary>
    public string GetPreDownloadNumString()
    {
        string result = Caption.Get("download_data_retry");
        string defaultResult = Caption.Get("download_data");
        if (string.IsNullOrEmpty(result))
        {
            result = "资料传输失败，请确保网路顺畅";
        }
        if (string.IsNullOrEmpty(defaultResult))
        {
            defaultResult = "读取中请稍候\n建议在wifi网络环境下进行下载";
        }
        if (isLocalStaticDataReady)
        {
            if (isMultiDownloading || downloader != null)
            {
                if (isRetry)
                {
                    result = result;
                }
                else
                {
                    result = defaultResult;
                }
            }
            else
            {
                result = defaultResult;
            }
        }
        else
        {
            result = defaultResult;
        }
        return result;
    }

    public string GetDLAllProgressStr()
    {
        // Percentage with one decimal, truncated rather than rounded: 0.12345 → Floor(123.45) =
        // 123 → 12.3 → "12.3%".
        return (Mathf.Floor(GetDLProgress() * 1000) / 10).ToString() + "%";
    }

    /// <summary>
    /// With static data ready, progress is the completed count over the total, for example 3 of 8 →
    /// 0.375, and 1 when the total is 0. When the total is 0 or 1, that ratio can only be 0 or 1,
    /// so the live byte progress of downloader replaces it if a request exists. NaN or other
    /// invalid values become 1, and the result is clamped to 0..1.
    /// </summary>
    public float GetDLProgress()
    {
        float progress = 0;
        if (isLocalStaticDataReady)
        {
            if (TotalPreDownloadNum == 0)
            {
                progress = 1;
            }
            else
            {
                progress = (float)CurrentPreDownloadNum / (float)TotalPreDownloadNum;
            }
            if (TotalPreDownloadNum <= 1)
            {
                if (downloader != null)
                {
                    progress = downloader.progress;
                }
            }
        }
        else
        {
            progress = LocalDatabase.DownloadingProgress;
        }
        if (MiscUtilities.IsInvalidFloat(progress))
        {
            progress = 1;
        }
        progress = Mathf.Clamp01(progress);
        return progress;
    }

	/// <summary>
	/// Get the asset manager instance.
	/// </summary>
	/// <returns>Asset manager instance.</returns>
	public static AssetManager GetInstance()
    {
        if (instance == null)
        {
            instance = new AssetManager();
        }
        return instance;
    }

    /// <summary>
    /// CheckLoadFromAssetBuindle matches this text case-insensitively anywhere in a path and maps
    /// the path to "&lt;first folder&gt;_Builtin.dalneriaAssetBundle".
    /// </summary>
    public static string BuiltInName = "_builtin";

    /// <summary>
    /// Unload(false) frees the bundle but keeps objects already loaded from it alive. The method
    /// returns right after Remove, so the foreach does not go on over the changed dictionary. It
    /// returns false when the name is not loaded.
    /// </summary>
    private bool PurgeBundle(string name)
    {
        foreach (KeyValuePair<string, AssetBundle> pair in loadedBundles)
        {
            if (pair.Key == name)
            {
                pair.Value.Unload(false);
                loadedBundles.Remove(name);
                Debug.Log("PurgeBundle: " + name);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For example, "Lobby/Main" becomes Lobby.dalneriaAssetBundle. A leading slash (index 0) is not
    /// stripped.
    /// </summary>
    public void PurgeThemesBundle()
    {
        string path = ClientData.instance.UserData.lobbyGOPath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        int index = path.IndexOf("/");
        if(index > 0 )
        {
            path = path.Substring(0, index);
        }

        // The Contains check keeps a segment that already names the bundle from getting the suffix
        // twice.
        if (!path.Contains(".dalneriaAssetBundle"))
        {
            path += ".dalneriaAssetBundle";
        }

        bool result = PurgeBundle(path);
        if (!result)
        {
            Debug.LogWarning("PurgeBundle [" + path + "] failed");
        }
    }

    /// <summary>
    /// Unload(true) also destroys every object loaded from those bundles, so anything still
    /// referencing them becomes missing. Null entries are skipped. notExistedFlags is replaced with
    /// an empty set.
    /// </summary>
    public void Reset()
    {
        foreach (KeyValuePair<string, AssetBundle> pair in loadedBundles)
        {
            if(pair.Value != null)
            {
                pair.Value.Unload(true);
            }
        }
        loadedBundles.Clear();
        this.notExistedFlags = new HashSet<string>();

        Preloaded = false;
    }

    public void ResetMultiDownload()
    {
        this.multiDownloadQueue = new Queue<BundleList.URLVersionPair>();
        this.multiDownloadQueue.Clear();
        for (int i = 0; i < this.multiDownloader.Length; ++i)
        {
            this.multiDownloader[i] = null;
            this.multiBusyDownloading[i] = false;
        }
    }

    /// <summary>
    /// Only fileBaseURL is set here. PreLoadInitMode appends "table/..." and "update/android/" to
    /// it, so the value needs a trailing '/'.
    /// </summary>
    public void SetBundleBaseURL(string url)
    {
        Debug.Log("fileBaseURL:" + url);
        fileBaseURL = url;
    }

    /// <summary>
    /// 初始化模式一： 預先檢查，如果有更新的bundle ，就開始下載。
    /// </summary>

    int TotalPreDownloadNum = 1;
    /// <summary>
    /// Progress counters read by GetDLProgress. StartMultiDownloadAssetBundle sets the total to the
    /// queue length and the current count to 0, and each DownloadAssetBundleComplete that actually
    /// downloads adds one.
    /// </summary>
    int CurrentPreDownloadNum = 0;

    /// <summary>
    /// Runs in this order: Reset, the configuration flags, an optional client table download, the
    /// asset-bundle flag, loading or creating the local list, fetching the server list, loading
    /// Unit_Builtin from the package, then queueing the PreDownload bundles and downloading them.
    /// Later steps depend on the earlier ones: queueing reads serverBundleList, and checking reads
    /// both lists.
    /// </summary>
    public IEnumerator PreLoadInitMode()
    {
        Reset();

        this.busyLoading = true;
        isRetry = false;

        if (SystemConfig.instance.global.ContainsKey("isLocalStaticData"))
        {
            // Only the exact string "true" turns the option on. Any other value, including "True",
            // turns it off.
            isLocalStaticData = SystemConfig.instance.global["isLocalStaticData"] == "true";
        }
        else
        {
            isLocalStaticData = true;
        }

        // xlsクライアントデータ
        if (!isLocalStaticData)
        {
            downloader = null;
            isLocalStaticDataReady = false;
            TotalPreDownloadNum = 1;
            CurrentPreDownloadNum = 0;
            // The archive download runs as its own coroutine. This loop polls every 0.05 s and has
            // no exit other than LocalDatabase.HasLocalCache becoming true.
            CoroutineHub.GetInstance().StartCoroutine(LocalDatabase.InitialDownload(fileBaseURL + "table/clientData.zip"));
            while (true)
            {
                if (LocalDatabase.HasLocalCache)
                    break;
                yield return new WaitForSeconds(0.05f);
            }
            isLocalStaticDataReady = true;
        }

        if (SystemConfig.instance.global.ContainsKey("isUseAssetBundle"))
        {
            isUseAssetBundle = SystemConfig.instance.global["isUseAssetBundle"] == "true";
        }
        else
        {
            isUseAssetBundle = false;
        }

        if (isUseAssetBundle)
        {
            // Every bundle URL in the server list is relative to this folder.
            bundleBaseURL = fileBaseURL + "update/android/";
        }
        else
        {
            // Without asset bundles the method ends here, so serverBundleList and localBundleList
            // stay unset. The other PreLoad* entry points test isUseAssetBundle first for that
            // reason.
            TotalPreDownloadNum = 1;
            CurrentPreDownloadNum = 0;
            this.busyLoading = false;
            yield break;
        }

        if (File.Exists(cacheAssetPath + "BundleList.json"))
        {
            string encodedString = File.ReadAllText(cacheAssetPath + "BundleList.json");
            // The file is decrypted with DeEncode using the same fixed key and IV that
            // SaveLocalBundleList uses to encrypt it, so the two calls must be changed together.
            string bundleListJson = DeEncode.Decrypt(encodedString, "BUNDLE_LIST_KEY_PLACEHOLDER_0032", "BUNDLE_IV_000016");

            localBundleList = LitJson.JsonMapper.ToObject<BundleList>(bundleListJson);
        }
        else
        {
            // On first run an empty list is written at once, so the file exists on the next start
            // and every later download can add to it.
            localBundleList = new BundleList();
            localBundleList.bundles = new List<BundleList.URLVersionPair>();
            SaveLocalBundleList();
        }

        // The request is repeated with no delay until it succeeds. A parse error from JsonMapper
        // is not caught here.
        while (true)
        {
            downloader = new WWW(bundleBaseURL + "BundleList.json");
            yield return downloader;

            if (downloader.error == null)
            {
                serverBundleList = LitJson.JsonMapper.ToObject<BundleList>(downloader.text);
                break;
            }
            else
            {
                Debug.Log("Download BundleList Failed !");
            }
        }

        TotalPreDownloadNum = 1;
        CurrentPreDownloadNum = 0;

        // Unit_Builtin comes from the package, not the cache. The ContainsKey check avoids a
        // duplicate-key exception from Add.
        if (!loadedBundles.ContainsKey("Unit_Builtin.dalneriaAssetBundle"))
        {
            downloader = new WWW(streamingAssetPath + "Unit_Builtin.dalneriaAssetBundle");
            yield return downloader;
            if (downloader.error == null)
            {
                //Shader Refresh
                var materials = downloader.assetBundle.LoadAll(typeof(Material));
                // Each material's shader is replaced with the shader of the same name found by
                // Shader.Find in the running player. Materials whose shader is not found keep the
                // one stored in the bundle, and a warning is logged.
                foreach (Material m in materials)
                {
                    string shaderName = m.shader.name;
                    var newShader = Shader.Find(shaderName);
                    if (newShader != null)
                    {
                        m.shader = newShader;
                    }
                    else
                    {
                        Debug.LogWarning("unable to refresh shader: " + shaderName + " in material " + m.name);
                    }
                }
                
                // The bundle stays loaded in loadedBundles, so LoadAsset can take _Builtin unit
                // assets from memory.
                loadedBundles.Add("Unit_Builtin.dalneriaAssetBundle", downloader.assetBundle);
            } else {
                Debug.LogWarning("Unit_Builtin.dalneriaAssetBundle load failed! ok?");
            }
            
        }

        // 開頭畫面的Pre-Download全DL
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            // The PreDownload flag in the server list marks bundles fetched during this start-up
            // phase.
            if (aBundle.PreDownload)
            {
                MultiDownloadAssetBundle(aBundle.URL);
            }
        }

        // Unit 3003 is queued with all three parts before the run starts, so it counts toward
        // TotalPreDownloadNum.
        EnqueueUnitDownload(3003, 0);
        // Passing true means each finished bundle is verified on disk but not loaded into memory.
        // Calling MoveNext and yielding null steps the inner coroutine once per frame inside this
        // one.
        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        Resources.UnloadUnusedAssets();

        this.busyLoading = false;
    }

    /// <summary>
    /// Callback given to DownloadAssetBundle by the single-bundle loaders. The bundle WWW built is
    /// unloaded because the bytes are already in the cache, and CheckAndLoadBundle reloads them
    /// from there. Clearing busyDownloading releases the loader's polling loop, including after a
    /// failed download, when the argument is null.
    /// </summary>
    public void AfterDownload(AssetBundle newAssetBundle)
    {
        //显式调用卸载
        if (newAssetBundle != null)
        {
            newAssetBundle.Unload(true);
        }

        Debug.LogWarning("AfterDownload busyDownloading = false");
        busyDownloading = false;
    }

    /// <summary>
    /// 初始化為Lobby之後的操作。
    /// </summary>
    public IEnumerator PreLoadLobbyMode()
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }

        this.busyLoading = true;
        isRetry = false;

        // The flag is set before the queueing, so later calls skip this block even if the first
        // run has not finished.
        if (!BaseLobbyMode.isPreloaded)
        {
            BaseLobbyMode.isPreloaded = true;
            UnitDataObject[] uData = ClientData.GetUnitDataList();
            for (int i = 0; i < uData.Length; i++)
            {
                // Recruitable units that are not the main unit get only their image bundle,
                // because IgnoreModel | IgnoreCV = 6.
                if (!ClientData.IsRecruitableUnitID(uData[i].id))
                {
                    continue;
                }
                if (UnitDataObject.IsMyMainUnit(uData[i].id))
                {
                    continue;
                }

                EnqueueUnitDownload(uData[i].id, (int)PreDLFlag.IgnoreModel | (int)PreDLFlag.IgnoreCV);
            }

            HashSet<int> ids = new HashSet<int>();

            // Library units are collected into a set so that each is queued once. Each gets model
            // and CV (IgnoreImage). A promotion target that is not already owned gets only its
            // image.
            foreach (UnitLibraryObj ulo in ClientData.instance.UserData.unitsLibrary)
            {
                ids.Add(ulo.id);
            }

            foreach (int id in ids)
            {
                EnqueueUnitDownload(id, (int)PreDLFlag.IgnoreImage);

                UnitPromotionObject upo = ClientData.GetPromotionObject(id);
                if (upo != null && !ids.Contains(upo.promote))
                {
                    EnqueueUnitDownload(upo.promote, (int)PreDLFlag.IgnoreModel | (int)PreDLFlag.IgnoreCV);
                }
            }

            #region Preload - NoAsync

            // Match Start Images

            MultiDownloadUnitImage(2048);
            MultiDownloadUnitImage(2019);
            MultiDownloadUnitImage(3000);
            MultiDownloadUnitImage(3024);
            MultiDownloadUnitImage(3025);

            // Each of these queues every server bundle whose URL starts with its prefix: extAnim,
            // extAtlas, extFX or extWeapon.
            MultiDownloadExtAnims();
            MultiDownloadExtAtlas();
            MultiDownloadExtVFXs();
            MultiDownloadExtWeapons();

            AddThemesIntoDownloadList();

		    if (Skill.GetSkillCount() < 0)
		    {
		      Skill.GetSkill(0);//to initialize skill list
		    }

            // Each skill with a song name queues its bundle. GetBGMBundleName returns empty for
            // names not starting with "BGM/", and MultiDownloadAssetBundle ignores empty names.
            for (int i = 0; i < Skill.GetSkillCount(); ++i)
            {
                Skill s = Skill.GetSkill(i);
                if (string.IsNullOrEmpty(s.SongBGMName))
                {
                    continue;
                }
                string bgmBundleName = this.GetBGMBundleName(s.SongBGMName);
                MultiDownloadAssetBundle(bgmBundleName);
            }
            #endregion

            IEnumerator e = StartMultiDownloadAssetBundle(true);
            while (e.MoveNext())
            {
                yield return null;
            }
        }
      
        // This runs even when the block above was skipped.
        Resources.UnloadUnusedAssets();

        this.busyLoading = false;
    }

    /// <summary>
    /// The system lobby BGM bundle is always queued. Then the first segment of the lobby path picks
    /// the theme: a segment containing "extScene" queues every extScene-prefixed bundle; otherwise,
    /// for example, "Castle/Main" queues "Castle.dalneriaAssetBundle".
    /// </summary>
    private void AddThemesIntoDownloadList()
    {
        #region add BGM_SystemLobby

        MultiDownloadAssetBundle("BGMS_SystemLobby.dalneriaAssetBundle");

        #endregion

        string path = ClientData.instance.UserData.lobbyGOPath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // Only index > 0 cuts the path, so a path starting with '/' is used whole.
        int index = path.IndexOf("/");
        if (index > 0)
        {
            path = path.Substring(0, index);
        }

        if (path.Contains("extScene"))
        {
            MultiDownloadExtScene();
        }
        else
        {
            if (!path.Contains(".dalneriaAssetBundle"))
            {
                path += ".dalneriaAssetBundle";
            }
            MultiDownloadAssetBundle(path);
        }
    }

    // 切換場景時，用來載入單一資源
    public IEnumerator PreLoadThemes()
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }

        this.busyLoading = true;
        isRetry = false;
        
        // The counter increment below is overwritten when StartMultiDownloadAssetBundle sets the
        // total from the queue length.
        busyDownloading = false;
        TotalPreDownloadNum++;
        AddThemesIntoDownloadList();

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    public IEnumerator PreLoadUnits(List<int> unitIDs)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }
        this.busyLoading = true;
        isRetry = false;

        Debug.LogWarning("PreLoadUnits busyDownloading = false");
        busyDownloading = false;
        TotalPreDownloadNum++;


        // Repeated IDs in the list are queued once, with image, model and CV.
        List<int> alreadyScanEnemyUnitID = new List<int>();
        foreach (int id in unitIDs)
        {
           if (alreadyScanEnemyUnitID.Contains(id))
           {
               continue;
           }
           alreadyScanEnemyUnitID.Add(id);
           
           EnqueueUnitDownload(id);
        }
        
        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    /// <summary>
    /// IDs ≤ 0 and IDs without unit data queue nothing. If the model string does not parse, modelID
    /// stays 0 and is still passed on; the main unit also keeps 0. The image, model and CV bundle
    /// names come from the unit's image, model and CV fields, not from unitID.
    /// </summary>
    public void EnqueueUnitDownload(int unitID, int ignoreFlag = 0)
    {
        if (unitID <= 0) return;
        UnitDataObject uDataObj = ClientData.GetUnitData(unitID);
        if (uDataObj == null) return;

        int unitModelID = 0;
        if (!UnitDataObject.IsMyMainUnit(unitID))
        {
            try
            {
                unitModelID = int.Parse(uDataObj.model);
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.Message);
            }
        }

        // MiscUtilities.BitFlagAnd tests each PreDLFlag bit of ignoreFlag; a part is queued only
        // when its bit is clear.
        if (!MiscUtilities.BitFlagAnd(ignoreFlag, (int)PreDLFlag.IgnoreImage))
        {
            MultiDownloadUnitImage(uDataObj.image);
        }

        if (!MiscUtilities.BitFlagAnd(ignoreFlag, (int)PreDLFlag.IgnoreModel))
        {
            MultiDownloadUnitModel(unitModelID);
        }

        if (!MiscUtilities.BitFlagAnd(ignoreFlag, (int)PreDLFlag.IgnoreCV))
        {
            MultiDownloadUnitCV(uDataObj.CV);
        }
    }

    public IEnumerator PreLoadStageMode()
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }
        // A null quest ends the preload with busyLoading cleared and nothing queued.
        if (SceneController.GetInstance().quest == null)
        {
            Debug.Log("PreLoadStageMode - quest is null");
            busyLoading = false;
            yield break;
        }
        this.busyLoading = true;
        isRetry = false;

        Debug.LogWarning("PreLoadStageMode busyDownloading = false");
        busyDownloading = false;
        // The counters are reset so that progress starts at 0 for this stage.
        this.CurrentPreDownloadNum = 0;
        this.TotalPreDownloadNum = 1;

        for (int x = 0; x < SceneController.GetInstance().quest.events.Count; x++)
        {
            // Each quest event script is read through LoadAsset, and its BGM and face images are
            // queued.
            MultiDownloadAllInEvent("Event/" + SceneController.GetInstance().quest.events[x].eventID + ".txt");
        }

        MultiDownloadAssetBundle("BGMS_SystemStage.dalneriaAssetBundle");
        if (!string.IsNullOrEmpty(SceneController.GetInstance().quest.BGM))
        {
            MultiDownloadBGM("BGM/" + SceneController.GetInstance().quest.BGM);    // 儲存當前配樂資源至檔案系統
        }

        // A set, so a unit appearing as enemy, team member, ally or summon is queued once.
        HashSet<int> preloadUnitIDs = new HashSet<int>();

        SceneController.GetInstance().quest.enemys.ForEach(delegate(QuestObject.UnitSlot us)
        {
            if (UnitDataObject.IsMyMainUnit(us.id))
            {
                Debug.LogWarning("Cannot use main unit as enemy!");
                return;
            }
            preloadUnitIDs.Add(us.id);
        });

        // When resuming saved stage data, the saved living and dead units replace the team and
        // quest allies.
        if (SceneController.GetInstance().loadedStageSaveData != null)
        { // 如果讀取用資料不為空
            foreach (UnitSaveData usd in SceneController.GetInstance().loadedStageSaveData.Units)
            {
                preloadUnitIDs.Add(usd.ID);
            }
            foreach (UnitSaveData usd in SceneController.GetInstance().loadedStageSaveData.DeadUnits)
            {
                preloadUnitIDs.Add(usd.ID);
            }
        }
        else
        {
 
		    if (!GlobalStates.tutorial && ClientData.instance.UserData != null)
            {
                List<int> team = ClientData.instance.UserData.GetTeamList();
                if (team != null)
                {
                    foreach (int teamID in team)
                    {
                        preloadUnitIDs.Add(teamID);
                    }
                }
            }

            for (int i = 0; i < SceneController.GetInstance().quest.allies.Count; i++)
            {
                int aid = SceneController.GetInstance().quest.allies[i].id;
                // Negative ally IDs are skipped.
                if (aid < 0)
                {
                    continue;
                }
                preloadUnitIDs.Add(aid);
            }
        }

        for (int i = 0; i < Skill.GetSkillCount(); ++i)
        {
            Skill s = Skill.GetSkill(i);
            if (s.skillType != Skill.Type.Summon)
            {
                continue;
            }
            // For Summon skills, Power is used as the unit ID to preload.
            preloadUnitIDs.Add(s.Power); 
        }

        if (ClientData.instance.allyUserCache != null) {
            UnitObject allyLeader = ClientData.instance.allyUserCache.GetLeader();
            if (allyLeader != null)
            {
                preloadUnitIDs.Add(allyLeader.id);
            }
        }
        
        foreach (int id in preloadUnitIDs)
        {
            EnqueueUnitDownload(id);
        }

        // Tiles_Builtin is loaded straight from the package, in the same way as Unit_Builtin, and
        // this coroutine waits for it before the queue runs.
        if (!loadedBundles.ContainsKey("Tiles_Builtin.dalneriaAssetBundle"))
        {
            downloader = new WWW(streamingAssetPath + "Tiles_Builtin.dalneriaAssetBundle");
            yield return downloader;
            if (downloader.error == null)
            {
                //Shader Refresh
                var materials = downloader.assetBundle.LoadAll(typeof(Material));
                foreach (Material m in materials)
                {
                    string shaderName = m.shader.name;
                    var newShader = Shader.Find(shaderName);
                    if (newShader != null)
                    {
                        m.shader = newShader;
                    }
                    else
                    {
                        Debug.LogWarning("unable to refresh shader: " + shaderName + " in material " + m.name);
                    }
                }

                loadedBundles.Add("Tiles_Builtin.dalneriaAssetBundle", downloader.assetBundle);
			} else {
                Debug.LogWarning("Tiles_Builtin.dalneriaAssetBundle load failed! ok?");
            }
        }

        // For example, theme "Forest" gives "Tiles_Forest.dalneriaAssetBundle", the same name
        // CheckLoadFromAssetBuindle produces for paths under "Tiles/Forest/".
        string tileAssetBundleName = "Tiles_" + SceneController.GetInstance().quest.theme + ".dalneriaAssetBundle";
        MultiDownloadAssetBundle(tileAssetBundleName);

        string eventBGAssetBundleName = "Event_BG.dalneriaAssetBundle";
        MultiDownloadAssetBundle(eventBGAssetBundleName);

        string questBGAssetBundleName = "Quest_BG.dalneriaAssetBundle";
        MultiDownloadAssetBundle(questBGAssetBundleName);
        

        MultiDownloadExtAnims();
        MultiDownloadExtAtlas();
        MultiDownloadExtVFXs();
        MultiDownloadExtWeapons();

        // Nothing downloads until here; all of the calls above only fill multiDownloadQueue.
        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }
    
    public IEnumerator PreLoadLottery(int targetUnitID)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }
        this.busyLoading = true;
        isRetry = false;
        
        // The gacha script chosen is the one for the unit's next limit step: a unit 2001 at limit
        // 2 gives "Event/Gacha/2001_g3.txt".
        EnqueueUnitDownload(targetUnitID);
        
        UnitObject target = ClientData.instance.UserData.units.Find((UnitObject uo) => {
			return uo.id == targetUnitID;  
		});
        string filePath = target == null ? string.Empty :
            "Gacha/" + targetUnitID.ToString() + "_g" + (target.limit + 1).ToString();
        MultiDownloadAllInEvent("Event/" + filePath + ".txt");    // 解析腳本

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;

    }

    /// <summary>
    /// Runs whatever other code has queued. Unlike the PreLoad* methods, this drives
    /// busyDownloading rather than busyLoading.
    /// </summary>
    public IEnumerator StartDownloadQuene()
    {
        if (!isUseAssetBundle)
        {
            busyDownloading = false;
            yield break;
        }
        this.busyDownloading = true;
        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }
        this.busyDownloading = false;
    }
    
    public IEnumerator PreLoadSNSPanel(SNSPanel snsPanel)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }

        this.busyLoading = true;
        isRetry = false;

        List<int> alreadyScanUnitID = new List<int>();

        // Only the first team member of each post is queued, and only its image.
        for (int x = 0; x < snsPanel.PostCache.Length; x++)
        {
            int targetUnitID = snsPanel.PostCache[x].team[0];
			if (alreadyScanUnitID.Contains(targetUnitID))
            {
                continue;
            }
            alreadyScanUnitID.Add(targetUnitID);
            EnqueueUnitDownload(targetUnitID, (int)PreDLFlag.IgnoreModel | (int)PreDLFlag.IgnoreCV);
        }
        
        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }
    
    public IEnumerator PreLoadUnitImages(List<int> ids) {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }

        this.busyLoading = true;
        isRetry = false;

        // A set removes repeated IDs; each unit gets only its image bundle.
        HashSet<int> alreadyScanUnitID = new HashSet<int>();

        for (int x = 0; x < ids.Count; x++)
        {
            int targetUnitID = ids[x];
            if (alreadyScanUnitID.Contains(targetUnitID))
            {
                continue;
            }
            EnqueueUnitDownload(targetUnitID, (int)PreDLFlag.IgnoreModel | (int)PreDLFlag.IgnoreCV);
            alreadyScanUnitID.Add(targetUnitID);
        }
        
        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    public IEnumerator PreLoadSNSChatRoom(ChatPostObject[] PostCache)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }

        this.busyLoading = true;
        isRetry = false;

        // One image bundle per distinct first team member across the chat posts.
        List<int> alreadyScanUnitID = new List<int>();

        for (int x = 0; x < PostCache.Length; x++)
        {
            int targetUnitID = PostCache[x].team[0];
            if (alreadyScanUnitID.Contains(targetUnitID))
            {
                continue;
            }
            EnqueueUnitDownload(targetUnitID, (int)PreDLFlag.IgnoreModel | (int)PreDLFlag.IgnoreCV);
            alreadyScanUnitID.Add(targetUnitID);
        }
        
        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    public IEnumerator PreLoadKnightsChatRoom(List<GuildBoardMessage> PostCache)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }

        this.busyLoading = true;
        isRetry = false;

        // Same as the SNS chat room, over guild board messages.
        List<int> alreadyScanUnitID = new List<int>();

        for (int x = 0; x < PostCache.Count; x++)
        {
            int targetUnitID = PostCache[x].team[0];
            if (alreadyScanUnitID.Contains(targetUnitID))
            {
                continue;
            }
            EnqueueUnitDownload(targetUnitID, (int)PreDLFlag.IgnoreModel | (int)PreDLFlag.IgnoreCV);
            alreadyScanUnitID.Add(targetUnitID);
        }

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

	public IEnumerator PreLoadFetchUserImage(UserDataObject[] userDataObject)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }

        this.busyLoading = true;
        isRetry = false;

        List<int> alreadyScanUnitID = new List<int>();

        for (int x = 0; x < userDataObject.Length; x++)
        {
            List<int> team = userDataObject[x].GetTeamList();
            // Users with a null or empty team are skipped.
            if(team == null || team.Count <= 0)
            {
                continue;
            }
            int targetUnitID = team[0]; // 第一人是該玩家的隊長
            if (alreadyScanUnitID.Contains(targetUnitID))
            {
                continue;
            }
            alreadyScanUnitID.Add(targetUnitID);
            EnqueueUnitDownload(targetUnitID, (int)PreDLFlag.IgnoreModel | (int)PreDLFlag.IgnoreCV);
        }

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    /// <summary>
    /// Returns early, with busyLoading cleared, when the panel has no count table or no queue.
    /// </summary>
    public IEnumerator PreLoadRecevieAllGifts(GiftPanel giftPanel)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }
        if (giftPanel.limitCount == null || giftPanel.unitQueue == null)
        {
            busyLoading = false;
            yield break;
        }
        this.busyLoading = true;
        isRetry = false;

        List<string> filePaths = new List<string>();

        // For each queued unit, limitCount gacha scripts are named going down from the next limit.
        // For example, limit 3 and count 2 give "_g4" and "_g3". Repeated IDs add the same names
        // again, but the queue's Contains check keeps each bundle queued once.
        foreach (int unitID in giftPanel.unitQueue)
        {
            int limitcount = giftPanel.limitCount[unitID];
            for (int x = 0; x < limitcount; x++)
            {
                UnitObject uo = ClientData.instance.GetUnit(unitID);
                if (uo != null)
                {
                    filePaths.Add(unitID.ToString() + "_g" + (uo.limit - x + 1).ToString());
                }
            }
        }

        for (int x = 0; x < filePaths.Count; x++)
        {
            MultiDownloadAllInEvent("Event/Gacha/" + filePaths[x] + ".txt");
        }

        List<int> alreadyScanUnitID = new List<int>();

        foreach (int unitID in giftPanel.unitQueue)
        {
            if (alreadyScanUnitID.Contains(unitID))
            {
                continue;
            }
            alreadyScanUnitID.Add(unitID);
            EnqueueUnitDownload(unitID);
        }

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    /// <summary>
    /// Same as the panel overload, taking the tables directly. Every ID in unitQueue must be a key
    /// of limitCount, or the Dictionary indexer throws.
    /// </summary>
    public IEnumerator PreLoadRecevieAllGifts(Dictionary<int, int> limitCount, List<int> unitQueue)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }
        if (limitCount == null || unitQueue == null)
        {
            busyLoading = false;
            yield break;
        }
        this.busyLoading = true;
        isRetry = false;

        List<string> filePaths = new List<string>();

        foreach (int unitID in unitQueue)
        {
            int limitcount = limitCount[unitID];
            for (int x = 0; x < limitcount; x++)
            {
                UnitObject uo = ClientData.instance.GetUnit(unitID);
                if (uo != null)
                {
                    // A unit not found in the player's data adds no script; the else branch only
                    // logs.
                    filePaths.Add(unitID.ToString() + "_g" + (uo.limit - x + 1).ToString());
                }
                else Debug.Log("Weapon in Giftbox");
            }
        }

        for (int x = 0; x < filePaths.Count; x++)
        {
            MultiDownloadAllInEvent("Event/Gacha/" + filePaths[x] + ".txt");
        }

        List<int> alreadyScanUnitID = new List<int>();

        foreach (int unitID in unitQueue)
        {
            if (alreadyScanUnitID.Contains(unitID))
            {
                continue;
            }
            alreadyScanUnitID.Add(unitID);
            EnqueueUnitDownload(unitID);
        }

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    public IEnumerator PreLoadRecevieGift(int unitID)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }
        this.busyLoading = true;
        isRetry = false;

        EnqueueUnitDownload(unitID);

        // The unit must already be in the player's data, because the result of GetUnit is
        // dereferenced without a check.
        MultiDownloadAllInEvent("Event/Gacha/" + unitID.ToString() + "_g" + (ClientData.instance.GetUnit(unitID).limit + 1).ToString() + ".txt");

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    public IEnumerator PreLoadRunEvent()
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }
        this.busyLoading = true;
        isRetry = false;
        // Only "cutscene" entries queue anything; param names the event script.
        foreach (EventQueueObject eventObj in ClientData.instance.UserData.eventQueue)
        {
            string eventType = eventObj.type;
            switch (eventType)
            {
                case "cutscene":
                    MultiDownloadAllInEvent("Event/" + eventObj.param + ".txt");
                    break;
                default:
                    break;
            }
        }

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        this.busyLoading = false;
    }

    /// <summary>
    /// Pattern shared by the single-bundle loaders. First check the cache. If the bundle is not
    /// valid, look it up in the server list, start DownloadAssetBundle with AfterDownload, and poll
    /// every 0.05 s until AfterDownload clears busyDownloading. Then check again, and on failure
    /// set isRetry and repeat without limit. These loaders share busyDownloading and downloader, so
    /// only one should run at a time.
    /// </summary>
    private IEnumerator PreLoadUnitImage(int targetUnitID, bool onlyCheck = false)
    {
        while (true)
        {
            string imageAssetBundleName = GetUnitImageAssetBundleName(targetUnitID);
            if (string.IsNullOrEmpty(imageAssetBundleName))
            {
                break;
            }

            if (CheckAndLoadBundle(imageAssetBundleName, onlyCheck))
            {
                break;
            }

            bool isFounded = false;
            foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
            {
                if (aBundle.URL.CompareTo(imageAssetBundleName) == 0)
                {

                    // StartCoroutine runs DownloadAssetBundle up to its first yield on the WWW, so
                    // AfterDownload cannot clear the flag before the line below sets it.
                    CoroutineHub.GetInstance().StartCoroutine(DownloadAssetBundle(aBundle.URL, AfterDownload));

                    isFounded = true;
                    busyDownloading = true;
                    break;
                }
            }

            // A bundle not listed on the server ends the loop without waiting.
            if (!isFounded)
            {
                Debug.LogWarning("No image asset bundle in the *List* : " + imageAssetBundleName);
                break;
            }

            while (true)
            {
                yield return new WaitForSeconds(0.05f);
                if (!busyDownloading)
                    break;
            }

            if (CheckAndLoadBundle(imageAssetBundleName, onlyCheck))
            {
                break;
            }
            else
            {
                Debug.Log("Retry!");
                isRetry = true;
            }
        }

    }

    private IEnumerator PreLoadUnitModel(int targetUnitID, bool onlyCheck = false)
    {
        while (true)
        {
            if (UnitDataObject.IsMyMainUnit(targetUnitID))
            {
                break;
            }
            UnitDataObject udo = ClientData.GetUnitData(targetUnitID);
            if (udo == null)
            {
                break;
            }
            // Int32.Parse throws on a non-numeric model field. EnqueueUnitDownload catches that
            // case; this method does not.
            int unitAssetBundleNumber = Int32.Parse(udo.model);
            string unitAssetBundleName = GetUnitModelAssetBundleName(unitAssetBundleNumber);
            if (CheckAndLoadBundle(unitAssetBundleName, onlyCheck))
            {
                break;
            }

            bool isFounded = false;
            foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
            {
                if (aBundle.URL.CompareTo(unitAssetBundleName) == 0)
                {
                    CoroutineHub.GetInstance().StartCoroutine(DownloadAssetBundle(aBundle.URL, AfterDownload));

                    isFounded = true;
                    busyDownloading = true;
                    break;
                }
            }

            if (!isFounded)
            {
                Debug.LogError("No unit asset bundle in the *List* : " + unitAssetBundleName);
                break;
            }

            while (true)
            {
                yield return new WaitForSeconds(0.05f);
                if (!busyDownloading)
                    break;
            }

            if (CheckAndLoadBundle(unitAssetBundleName, onlyCheck))
            {
                break;
            }
            else
            {
                Debug.Log("Retry!");
                isRetry = true;
            }
        }
    }

    /// <summary>
    /// Same loop as the model loader, with the bundle named from the unit data's CV number.
    /// </summary>
    private IEnumerator PreLoadUnitCV(int targetUnitID, bool onlyCheck = false)
    {
        while (true)
        {
            if (UnitDataObject.IsMyMainUnit(targetUnitID))
            {
                break;
            }
            UnitDataObject udo = ClientData.GetUnitData(targetUnitID);
            if (udo == null)
            {
                break;
            }
            int unitAssetBundleNumber = udo.CV;
            string unitAssetBundleName = GetUnitCVAssetBundleName(unitAssetBundleNumber);
            if (CheckAndLoadBundle(unitAssetBundleName, onlyCheck))
            {
                break;
            }

            bool isFounded = false;
            foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
            {
                if (aBundle.URL.CompareTo(unitAssetBundleName) == 0)
                {
                    CoroutineHub.GetInstance().StartCoroutine(DownloadAssetBundle(aBundle.URL, AfterDownload));

                    isFounded = true;
                    busyDownloading = true;
                    break;
                }
            }

            if (!isFounded)
            {
                Debug.LogError("No unit asset bundle in the *List* : " + unitAssetBundleName);
                break;
            }

            while (true)
            {
                yield return new WaitForSeconds(0.05f);
                if (!busyDownloading)
                    break;
            }

            if (CheckAndLoadBundle(unitAssetBundleName, onlyCheck))
            {
                break;
            }
            else
            {
                Debug.Log("Retry!");
                isRetry = true;
            }
        }
    }

    /// <summary>
    /// Segments split on either slash choose the name. "BGM/title" (2 segments) gives
    /// "BGM_title.dalneriaAssetBundle", and "BGM/set/track" (3 segments) gives
    /// "BGMS_set.dalneriaAssetBundle"; segments after the second do not change it. Fewer than two
    /// segments logs an error and ends.
    /// </summary>
    public IEnumerator PreLoadBGM(string bgmFileName, bool onlyCheck = false)
    {
        if (!isUseAssetBundle)
        {
            yield break;
        }

        char[] delimiters = new char[] { '/', '\\' };
        string[] directoryName = bgmFileName.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

        if(directoryName.Length <= 1)
        {
            Debug.LogError("PreLoadBGM : " + bgmFileName + " <- What's this?!");
            yield break;
        }
        while (true)
        {
            string unitAssetBundleName = string.Empty;
            if (directoryName.Length == 2)
            {
                unitAssetBundleName = "BGM_" + directoryName[1] + ".dalneriaAssetBundle";
            }
            else
            {
                unitAssetBundleName = "BGMS_" + directoryName[1] + ".dalneriaAssetBundle";
            }

            if (CheckAndLoadBundle(unitAssetBundleName, onlyCheck))
            {
                break;
            }

            bool isFounded = false;
            foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
            {
                if (aBundle.URL.CompareTo(unitAssetBundleName) == 0)
                {
                    CoroutineHub.GetInstance().StartCoroutine(DownloadAssetBundle(aBundle.URL, AfterDownload));

                    isFounded = true;
                    busyDownloading = true;
                    break;
                }
            }

            if (!isFounded)
            {
                Debug.LogError("No unit asset bundle in the *List* : " + unitAssetBundleName);
                break;
            }

            while (true)
            {
                yield return new WaitForSeconds(0.05f);
                if (!busyDownloading)
                    break;
            }

            if (CheckAndLoadBundle(unitAssetBundleName, onlyCheck))
            {
                break;
            }
            else
            {
                Debug.Log("Retry!");
                isRetry = true;
            }
        }
    }

    // 解析event文件裡面所有參照到的圖片與BGM
    public float PreLoadAllInEventProgress = 0;
    /// <summary>
    /// Reads the event script through LoadAsset. For each node it loads the node's BGM and, for
    /// faceIDs ≥ 2000, the face image, one at a time. Progress is step × index: 4 nodes give 0,
    /// 0.25, 0.5 and 0.75, then 1 at the end. A repeated faceID skips the rest of that iteration,
    /// including the progress update. BGM is checked on every node.
    /// </summary>
    public IEnumerator PreLoadAllInEvent(string eventFileName, bool onlyCheck = false)
    {
        PreLoadAllInEventProgress = 0;

        TextAsset temp = GetInstance().LoadAsset(eventFileName) as TextAsset;
        EventNode[] EventQueue = null;
        if (temp != null)
        {
            EventQueue = LitJson.JsonMapper.ToObject<EventNode[]>(temp.text);
        }

        if (EventQueue != null)
        {
            List<int> alreadyScanAssetBundleNumber = new List<int>();

            // An empty array gives an infinite step, but the loop body then never runs, and
            // progress is set to 1 below.
            float progressStep = 1.0f / EventQueue.Length;

            for (int y = 0; y < EventQueue.Length; y++)
            {
                if (!string.IsNullOrEmpty(EventQueue[y].music))
                {
                    IEnumerator bgmLoader = PreLoadBGM("BGM/" + EventQueue[y].music, false);
                    while (bgmLoader.MoveNext())
                    {
                        yield return null;
                    }
                }
                if (alreadyScanAssetBundleNumber.Contains(EventQueue[y].faceID))
                {
                    continue;
                }
                if (EventQueue[y].faceID >= 2000)
                {
                    IEnumerator imageLoader = PreLoadUnitImage(EventQueue[y].faceID, false);
                    while (imageLoader.MoveNext())
                    {
                        yield return null;
                    }
                }
                alreadyScanAssetBundleNumber.Add(EventQueue[y].faceID);
                PreLoadAllInEventProgress = (progressStep * y);
            }
        }

        PreLoadAllInEventProgress = 1;

    }

    /// <summary>
    /// Generic form of the single-bundle loader for a bundle given by name; it has the same retry
    /// loop and the same shared-flag rule.
    /// </summary>
    private IEnumerator PreLoadAssetBundle(string bundleName, bool onlyCheck = false)
    {
        while (true)
        {
            if (CheckAndLoadBundle(bundleName, onlyCheck))
            {
                break;
            }

            bool isFounded = false;
            foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
            {
                if (aBundle.URL.CompareTo(bundleName) == 0)
                {

                    CoroutineHub.GetInstance().StartCoroutine(DownloadAssetBundle(aBundle.URL, AfterDownload));

                    isFounded = true;
                    busyDownloading = true;
                    break;
                }
            }

            if (!isFounded)
            {
                Debug.LogError("No tile asset bundle in the *List* : " + bundleName);
                break;
            }

            while (true)
            {
                yield return new WaitForSeconds(0.05f);
                if (!busyDownloading)
                    break;
            }

            if (CheckAndLoadBundle(bundleName, onlyCheck))
            {
                break;
            }
            else
            {
                Debug.Log("Retry!");
                isRetry = true;
            }
        }
    }

    /// <summary>
    /// Every frame, each idle slot takes the next queued entry. The loop ends on the first pass
    /// that finds no busy slot and an empty queue; a pass that starts an item always waits at least
    /// one more frame. Items already valid on disk return at once without raising
    /// CurrentPreDownloadNum, and items queued after this point are not counted in the total.
    /// </summary>
    private IEnumerator StartMultiDownloadAssetBundle(bool onlyCheck = false)
    {
        this.isMultiDownloading = true;
        this.strMultiDownloadInfo = string.Empty;

        bool AllComplete = true;
        TotalPreDownloadNum = this.multiDownloadQueue.Count;
        CurrentPreDownloadNum = 0;
        while (true)
        {
            AllComplete = true;
            for (int i = 0; i < multiDownloadNum; ++i)
            {
                if (!this.multiBusyDownloading[i])
                {
                    if (this.multiDownloadQueue.Count > 0)
                    {
                        // StartCoroutine runs the item up to its first yield. By the time it
                        // returns, the slot is already marked busy if a download was needed.
                        CoroutineHub.GetInstance().StartCoroutine(this.DownloadAssetBundleComplete(i, this.multiDownloadQueue.Dequeue(), onlyCheck));
                        AllComplete = false;
                    }
                }
                else
                {
                    AllComplete = false;
                }
            }
            if (AllComplete)
            {
                break;
            }
            yield return null;
        }
        this.isMultiDownloading = false;
    }

    /// <summary>
    /// Names are compared exactly with the URLs in the server list. A name not listed logs a
    /// warning, and empty names are ignored.
    /// </summary>
    private void MultiDownloadAssetBundle(string bundleName)
    {
        if (string.IsNullOrEmpty(bundleName))
        {
            return;
        }

        bool isFound = false;
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (aBundle.URL.CompareTo(bundleName) == 0)
            {
                if (!this.multiDownloadQueue.Contains(aBundle))
                {
                    this.multiDownloadQueue.Enqueue(aBundle);
                }
                isFound = true;
                break;
            }
        }

        if (!isFound)
        {
            Debug.LogWarning("No asset bundle in the *List* : " + bundleName);
        }
    }

    /// <summary>
    /// Negative IDs and the main unit give empty. Generic units share a bundle per ten IDs: 2047 /
    /// 10 = 204 (integer division) → 2040 → "Images_2040.dalneriaAssetBundle".
    /// </summary>
    private string GetUnitImageAssetBundleName(int imageID)
    {
        if (imageID < 0)
        {
            return string.Empty;
        }

        if (UnitDataObject.IsMyMainUnit(imageID))
        {
            return string.Empty;
        }

        int tmpImageID = imageID;
        if (UnitDataObject.IsGenericUnit(tmpImageID))
        {
            tmpImageID = Mathf.FloorToInt(tmpImageID / 10) * 10;
        }

        return "Images_" + tmpImageID.ToString() + ".dalneriaAssetBundle";
    }

    /// <summary>
    /// These prefix helpers queue every server bundle whose URL starts with the given prefix; they
    /// differ only in the prefix.
    /// </summary>
    private void MultiDownloadExtAnims()
    {
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (!aBundle.URL.StartsWith("extAnim"))
            {
                continue;
            }
            if (!this.multiDownloadQueue.Contains(aBundle))
            {
                this.multiDownloadQueue.Enqueue(aBundle);
            }
        }
    }

    private void MultiDownloadExtAudios()
    {
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (!aBundle.URL.StartsWith("extAudio"))
            {
                continue;
            }
            if (!this.multiDownloadQueue.Contains(aBundle))
            {
                this.multiDownloadQueue.Enqueue(aBundle);
            }
        }
    }

    private void MultiDownloadExtVFXs()
    {
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (!aBundle.URL.StartsWith("extFX"))
            {
                continue;
            }
            if (!this.multiDownloadQueue.Contains(aBundle))
            {
                this.multiDownloadQueue.Enqueue(aBundle);
            }
        }
    }

    private void MultiDownloadExtWeapons()
    {
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (!aBundle.URL.StartsWith("extWeapon"))
            {
                continue;
            }
            if (!this.multiDownloadQueue.Contains(aBundle))
            {
                this.multiDownloadQueue.Enqueue(aBundle);
            }
        }
    }

    private void MultiDownloadExtAtlas()
    {
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (!aBundle.URL.StartsWith("extAtlas"))
            {
                continue;
            }
            if (!this.multiDownloadQueue.Contains(aBundle))
            {
                this.multiDownloadQueue.Enqueue(aBundle);
            }
        }
    }

    private void MultiDownloadExtScene()
    {
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (!aBundle.URL.StartsWith("extScene"))
            {
                continue;
            }
            if (!this.multiDownloadQueue.Contains(aBundle))
            {
                this.multiDownloadQueue.Enqueue(aBundle);
            }
        }
    }

    /// <summary>
    /// An empty name (negative ID or main unit) queues nothing.
    /// </summary>
    private void MultiDownloadUnitImage(int targetUnitID)
    {
        string name = GetUnitImageAssetBundleName(targetUnitID);
        if (name == string.Empty)
        {
            return;
        }

        MultiDownloadAssetBundle(name);
    }

    /// <summary>
    /// Same rule as the image name, with the prefix "Unit_": model 3017, if generic, →
    /// "Unit_3010.dalneriaAssetBundle".
    /// </summary>
    private string GetUnitModelAssetBundleName(int modelID)
    {
        if (modelID < 0)
        {
            return string.Empty;
        }

        if (UnitDataObject.IsMyMainUnit(modelID))
        {
            return string.Empty;
        }
        
        int tmpModelID = modelID;
        if (UnitDataObject.IsGenericUnit(tmpModelID))
        {
            tmpModelID = Mathf.FloorToInt(tmpModelID / 10) * 10;
        }

        return "Unit_" + tmpModelID.ToString() + ".dalneriaAssetBundle";
    }

    private void MultiDownloadUnitModel(int targetUnitID)
    {
        string name = this.GetUnitModelAssetBundleName(targetUnitID);
        if (name == string.Empty)
        {
            return;
        }

        MultiDownloadAssetBundle(name);
    }

    /// <summary>
    /// Same rule with the prefix "Unit_CV_".
    /// </summary>
    private string GetUnitCVAssetBundleName(int cvID)
    {
        if (cvID < 0)
        {
            return string.Empty;
        }
        else
        {
            if (UnitDataObject.IsMyMainUnit(cvID))
            {
                return string.Empty;
            }

            int tmpCVID = cvID;
            if (UnitDataObject.IsGenericUnit(tmpCVID))
            {
                tmpCVID = Mathf.FloorToInt(tmpCVID / 10) * 10;
            }

            return "Unit_CV_" + tmpCVID.ToString() + ".dalneriaAssetBundle";
        }
    }

    /// <summary>
    /// Only paths starting with "BGM/" give a name, with every '/' turned into '_'. For example,
    /// "BGM/set/track" gives BGM_set_track.dalneriaAssetBundle.
    /// </summary>
    private string GetBGMBundleName(string path = null)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        if (!path.StartsWith("BGM/"))
        {
            return string.Empty;
        }

        path = path.Replace('/', '_') + ".dalneriaAssetBundle";

        return path;
    }

    /// <summary>
    /// No empty check is needed here, because MultiDownloadAssetBundle ignores empty names.
    /// </summary>
    private void MultiDownloadUnitCV(int targetUnitID)
    {
        string name = this.GetUnitCVAssetBundleName(targetUnitID);
        MultiDownloadAssetBundle(name);
    }

    /// <summary>
    /// Builds the bundle name with the same segment rule as PreLoadBGM, and queues the bundle only
    /// if the server list has it; otherwise it logs an error.
    /// </summary>
    public void MultiDownloadBGM(string bgmFileName)
    {


        char[] delimiters = new char[] { '/', '\\' };
        string[] directoryName = bgmFileName.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

        if (directoryName.Length <= 1)
        {
            Debug.LogError("PreLoadBGM : " + bgmFileName + " <- What's this?!");
            return;
        }

        string unitAssetBundleName = string.Empty;
        if (directoryName.Length == 2)
        {
            unitAssetBundleName = "BGM_" + directoryName[1] + ".dalneriaAssetBundle";
        }
        else
        {
            unitAssetBundleName = "BGMS_" + directoryName[1] + ".dalneriaAssetBundle";
        }

        bool isFounded = false;
        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (aBundle.URL.CompareTo(unitAssetBundleName) == 0)
            {

                MultiDownloadAssetBundle(aBundle.URL);

                isFounded = true;
                break;
            }
        }

        if (!isFounded)
        {
            Debug.LogError("No unit asset bundle in the *List* : " + unitAssetBundleName);
            return;
        }
    }

    // 只下列表
    public void MultiDownloadAllInEvent(string eventFileName, bool onlyCheck = false)
    {
        // Reads the event script through LoadAsset and only queues its BGMs and face images
        // (faceID ≥ 2000). Each faceID is taken once. Invalid JSON logs an error and queues
        // nothing from that script. When bundles are off, busyLoading is cleared.
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            return;
        }
        TextAsset temp = GetInstance().LoadAsset(eventFileName) as TextAsset;
        EventNode[] EventQueue = null;
        if (temp != null)
        {
            try
            {
                EventQueue = LitJson.JsonMapper.ToObject<EventNode[]>(temp.text);
            }
            catch(Exception e)
            {
                Debug.LogError("Bad data in " + eventFileName);
                Debug.LogError(e.Message);
                return;
            }
        }

        if (EventQueue != null)
        {
            List<int> alreadyScanAssetBundleNumber = new List<int>();

            for (int y = 0; y < EventQueue.Length; y++)
            {
                if (!string.IsNullOrEmpty(EventQueue[y].music))
                {
                    MultiDownloadBGM("BGM/" + EventQueue[y].music);
                }
                if (alreadyScanAssetBundleNumber.Contains(EventQueue[y].faceID))
                {
                    continue;
                }
                if (EventQueue[y].faceID >= 2000)
                {
                    MultiDownloadUnitImage(EventQueue[y].faceID);
                }
                alreadyScanAssetBundleNumber.Add(EventQueue[y].faceID);
            }
        }

        return;
    }

    #region WWW I/O

    /// <summary>
    /// Item coroutine for one slot. On a network error it retries at once, without limit. On
    /// success it saves the bytes, records the server entry in the local list, saves that list, and
    /// re-verifies through CheckAndLoadBundle. A checksum mismatch only logs and still ends the
    /// item. The slot is freed and the counter raised in both success cases.
    /// </summary>
    public IEnumerator DownloadAssetBundleComplete(int downloaderIndex, BundleList.URLVersionPair aBundle, bool onlyCheck = false)
    {
        if (CheckAndLoadBundle(aBundle.URL, onlyCheck))
        {
            yield break;
        }

        this.multiBusyDownloading[downloaderIndex] = true;
        
        DebugUI.SendMsg("download bundle : " + aBundle.URL);

        while (true)   // 無限迴圈死都要下載
        {
            this.multiDownloader[downloaderIndex] = new WWW(bundleBaseURL + aBundle.URL);
            yield return this.multiDownloader[downloaderIndex];

            if (this.multiDownloader[downloaderIndex].error == null)
            {
                File.WriteAllBytes(cacheAssetPath + aBundle.URL, this.multiDownloader[downloaderIndex].bytes);

                BundleList.URLVersionPair serverInfo = this.serverBundleList.SearchURL(aBundle.URL);
                BundleList.URLVersionPair localInfo = this.localBundleList.SearchURL(aBundle.URL);

                if (serverInfo != null)
                {
                    if (localInfo != null)
                    {
                        // The old local entry is removed before the server entry is added, so the
                        // list holds one entry per URL and its newCRC now matches the server.
                        localBundleList.bundles.Remove(localInfo);
                    }
                    localBundleList.bundles.Add(serverInfo);
                }
                SaveLocalBundleList();

                // Any bundle WWW built from the response is unloaded; the later load reads the
                // cached file.
                if (this.multiDownloader[downloaderIndex].assetBundle != null)
                {
                    this.multiDownloader[downloaderIndex].assetBundle.Unload(true);
                }

                if (CheckAndLoadBundle(aBundle.URL, onlyCheck))
                {
                    break;
                }
                else
                {
                    Debug.LogError("Corrupted asset bundle : " + aBundle.URL);
                    DebugUI.SendErrorMsg("Corrupted asset bundle : " + aBundle.URL);
                    break;
                }
            }
            else
            {
                Debug.Log("Download Failed : " + this.multiDownloader[downloaderIndex].error);
                DebugUI.SendWarningMsg("Download Failed : " + this.multiDownloader[downloaderIndex].error);
                DebugUI.SendWarningMsg("Retry download bundle : " + aBundle.URL);
            }
        }

        this.CurrentPreDownloadNum++;

        this.strMultiDownloadInfo = "OK!";
        this.multiBusyDownloading[downloaderIndex] = false;
    }

    /// <summary>
    /// Queues every server bundle that is not valid in the cache. The count of already-valid ones
    /// added here is reset to 0 when StartMultiDownloadAssetBundle starts.
    /// </summary>
    public IEnumerator DownloadAssetBundles(bool clearCache = false)
    {
        if (!isUseAssetBundle)
        {
            busyLoading = false;
            yield break;
        }

        busyLoading = true;

        foreach(BundleList.URLVersionPair aBundle in serverBundleList.bundles)
        {
            if (CheckAndLoadBundle(aBundle.URL, true))
            {
                CurrentPreDownloadNum++;
                continue;
            }
            MultiDownloadAssetBundle(aBundle.URL);
        }

        IEnumerator e = StartMultiDownloadAssetBundle(true);
        while (e.MoveNext())
        {
            yield return null;
        }

        busyLoading = false;
    }

    /// <summary>
    /// ParseAssetID splits, for example, "Table/Units.txt" into path "Table" and name "Units",
    /// leaving assetID as given. With local static data, a table held by LocalDatabase wins;
    /// otherwise the Resources text at path/name is used, and empty is returned if it is missing.
    /// Without local static data, LocalDatabase.GetTable(assetID) is always used.
    /// </summary>
    public string LoadTXT(string assetID)
    {
        string path = string.Empty;
        string assetName = string.Empty;
        string pathAssetName = string.Empty;

        ParseAssetID(ref assetID, ref path, ref assetName);

        if(isLocalStaticData)
        {
            pathAssetName = path + "/" + assetName;
            if(LocalDatabase.ServerTableExist(assetID))
            {
                return LocalDatabase.GetTable(assetID);
            }
            else
            {
                TextAsset temp = Resources.Load(pathAssetName) as TextAsset;
                if(temp == null)
                {
                    return string.Empty;
                }
                else
                {
                    return temp.text;
                }
            }
        }
        else
        {
            return LocalDatabase.GetTable(assetID);
        }
    }

    /// <summary>
    /// Unloads a fixed set of bundles with Unload(false), keeping created objects, then frees
    /// unreferenced assets and forces a GC. Names that are not loaded are skipped.
    /// </summary>
    public void PurgeLobbyBundles()
    {
        this.PurgeBundle("extAtlas0.dalneriaAssetBundle");
        this.PurgeBundle("extWeapon0.dalneriaAssetBundle");
        this.PurgeBundle("extAnim0.dalneriaAssetBundle");
        this.PurgeBundle("Event.dalneriaAssetBundle");
        this.PurgeBundle("Quest_BG.dalneriaAssetBundle");
        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }

    /// <summary>
    /// Keys are collected first and removed in a second loop, because a dictionary cannot change
    /// while foreach walks it. Any key containing "Unit_" (model, CV and Unit_Builtin) stays
    /// loaded; all others are unloaded with true.
    /// </summary>
    public void PurgeAllWithoutUnit()
    {
        List<string> finalList = new List<string>();

        foreach (KeyValuePair<string, AssetBundle> pair in this.loadedBundles)
        {
            if (!pair.Key.Contains("Unit_"))
            {
                finalList.Add(pair.Key);
            }
        }

        foreach (string key in finalList)
        {
            this.loadedBundles[key].Unload(true);
            this.loadedBundles.Remove(key);
            Debug.Log("PurgeBundle[Unit]: " + key);
        }

        finalList.Clear();
    }

	/// <summary>
	/// Matches "Tiles_" anywhere in the key, including Tiles_Builtin. Unload(false) keeps objects
	/// already created from the tiles.
	/// </summary>
	public void PurgeTileBundle()
	{
		List<string> finalList = new List<string>();
		
		foreach (KeyValuePair<string, AssetBundle> pair in this.loadedBundles)
		{
			if (pair.Key.Contains("Tiles_"))
			{
				finalList.Add(pair.Key);
			}
		}
		
		foreach (string key in finalList)
		{
			this.loadedBundles[key].Unload(false);
			this.loadedBundles.Remove(key);
			Debug.Log("PurgeBundle[Tiles]: " + key);
		}
		
		finalList.Clear();
	}

    #endregion

    /// <summary>
    /// Order: a bundle already in memory; for _Builtin names, the package bundle; otherwise the
    /// cached file, loaded without the checksum comparison CheckAndLoadBundle makes. A name absent
    /// from the server list returns null. Otherwise, when nothing could be loaded, the code closes
    /// InitPrefab, loads the "Title" scene and returns null. Paths with no bundle mapping go to
    /// Resources at path/name.
    /// </summary>
    public UnityEngine.Object LoadAsset(string assetID, System.Type type = null)
    {
        string path = string.Empty;
        string assetName = string.Empty;
        string pathAssetName = string.Empty;

        ParseAssetID(ref assetID, ref path, ref assetName);

        string assetBundleName = string.Empty;
        if (CheckLoadFromAssetBuindle(assetName, path, ref assetBundleName))
        {
            if (this.loadedBundles.ContainsKey(assetBundleName))
            {
                if (type == null)
                {
                    return this.loadedBundles[assetBundleName].Load(assetName);
                }
                else
                {
                    return this.loadedBundles[assetBundleName].Load(assetName, type);
                }
            }
            else
            {
                if (assetBundleName.Contains("_Builtin"))
                {
                    // The coroutine is stepped to its end within this call, with no frame passing
                    // between steps.
                    IEnumerator e = LoadAssetBundleInStreamingAsset(assetBundleName);
                    while (e.MoveNext())
                    {
                    }
                    if (this.loadedBundles.ContainsKey(assetBundleName))
                    {
                        if (type == null)
                        {
                            return this.loadedBundles[assetBundleName].Load(assetName);
                        }
                        else
                        {
                            return this.loadedBundles[assetBundleName].Load(assetName, type);
                        }
                    }
                }
                else
                {
                    if (File.Exists(cacheAssetPath + assetBundleName))
                    {
                        Debug.Log("Load Asset Bundle: " + assetBundleName);
                        byte[] bundle = File.ReadAllBytes(cacheAssetPath + assetBundleName);
                        AssetBundle assetBundle = AssetBundle.CreateFromMemoryImmediate(bundle);

                        //Shader Refresh
                        if (!assetBundleName.StartsWith("Images_"))
                        {
                            var materials = assetBundle.LoadAll(typeof(Material));
                            foreach (Material m in materials)
                            {
                                string shaderName = m.shader.name;
                                var newShader = Shader.Find(shaderName);
                                if (newShader != null)
                                {
                                    m.shader = newShader;
                                }
                                else
                                {
                                    Debug.LogWarning("unable to refresh shader: " + shaderName + " in material " + m.name);
                                }
                            }
                        }

                        // Added under the same name, so later calls are served from memory; a
                        // second Add with this name would throw, which the ContainsKey branch
                        // above prevents.
                        this.loadedBundles.Add(assetBundleName, assetBundle);

                        DebugUI.SendMsg("Load Asset Bundle Finish: " + assetBundleName);
                        if (type == null)
                        {
                            return this.loadedBundles[assetBundleName].Load(assetName);
                        }
                        else
                        {
                            return this.loadedBundles[assetBundleName].Load(assetName, type);
                        }
                    }
                    else
                    {
                        bool isFounded = false;
                        foreach (BundleList.URLVersionPair aBundle in serverBundleList.bundles)
                        {
                            if (aBundle.URL.CompareTo(assetBundleName) == 0)
                            {
                                isFounded = true;
                                break;
                            }
                        }

                        if (!isFounded)
                        {
                            Debug.LogWarning("No asset bundle in the *List* : " + assetBundleName);
                            return null;
                        }
                    }
                }
            }

            Debug.Log("Preload " + assetBundleName + " is not found, return to Title !");
            InitPrefab.Close();
            Application.LoadLevel("Title");
            return null;
        }

        // Not found, just using Resources.Load
        pathAssetName = path + "/" + assetName;
        if (type == null)
        {
            return Resources.Load(pathAssetName);
        }
        else
        {
            return Resources.Load(pathAssetName, type);
        }
    }

    /// <summary>
    /// Unlike the _Builtin loads in PreLoadInitMode and PreLoadStageMode, this path does not
    /// refresh shaders. An already loaded name is not added again.
    /// </summary>
    public IEnumerator LoadAssetBundleInStreamingAsset(string bundleName)
    {
        downloader = new WWW(streamingAssetPath + bundleName);
        yield return downloader;
        if (downloader.error != null)
        {
            Debug.LogWarning(bundleName + " load failed! ok?");
        }
        else if (!loadedBundles.ContainsKey(bundleName))
        {
            loadedBundles.Add(bundleName, downloader.assetBundle);
        }
    }

    // 讀取 Motion.
    public AnimationClip LoadAnimClip(string path)
    {
        // Paths starting with "extAnim" go through the bundle lookup; others go to Resources
        // directly. Empty paths give null.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        AnimationClip clip = null;
        if (path.StartsWith("extAnim"))
        {
            clip = this.LoadAsset(path) as AnimationClip;
        }
        else
        {
            clip = Resources.Load(path) as AnimationClip;
        }
        return clip;
    }

    public AudioClip LoadAudioClip(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        AudioClip clip = null;
        if (path.StartsWith("extAudio"))
        {
            clip = this.LoadAsset(path) as AudioClip;
        }
        else
        {
            clip = Resources.Load(path) as AudioClip;
        }
        return clip;
    }
    
    // 讀取圖集
    public UIAtlas LoadTextureAtlas(string path)
    {
        // extAtlas paths load a GameObject from a bundle, other paths from Resources. In both
        // cases the atlas is that object's UIAtlas component, or null.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        UIAtlas atlas = null;
        GameObject tmpGO = null;
        if (path.StartsWith("extAtlas"))
        {
            tmpGO = this.LoadAsset(path, typeof(GameObject)) as GameObject;
            if (tmpGO != null)
            {
                atlas = tmpGO.GetComponent<UIAtlas>();
            }
        }
        else
        {
            tmpGO = Resources.Load(path, typeof(GameObject)) as GameObject;
            if (tmpGO != null)
            {
                atlas = tmpGO.GetComponent<UIAtlas>();
            }
        }
        return atlas;
    }
    
    // 讀取VFX atlas
    public GameObject LoadVFX(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        GameObject go = null;
        // Paths starting with "extFX" come from bundles, the rest from Resources.
        if (path.StartsWith("extFX"))
        {
            go = this.LoadAsset(path, typeof(GameObject)) as GameObject;
        }
        else
        {
            go = Resources.Load(path, typeof(GameObject)) as GameObject;
        }
        return go;
    }

    /// <summary>
    /// Single download used by the loader loops. It writes the file and updates and saves the local
    /// list in the same way as DownloadAssetBundleComplete. The callback is invoked on both success
    /// and failure (with null), so a waiting loader is always released.
    /// </summary>
    public IEnumerator DownloadAssetBundle(string URL, Action<AssetBundle> endingCallback)
    {
        downloader = new WWW(bundleBaseURL + URL);
        yield return downloader;
        if (downloader.error == null)
        {
            File.WriteAllBytes(cacheAssetPath + URL, downloader.bytes);

            BundleList.URLVersionPair serverInfo = serverBundleList.SearchURL(URL);
            BundleList.URLVersionPair localInfo = localBundleList.SearchURL(URL);

            if (serverInfo != null)
            {
                if (localInfo != null)
                {
                    localBundleList.bundles.Remove(localInfo);
                }
                localBundleList.bundles.Add(serverInfo);
            }
            SaveLocalBundleList();

	        endingCallback(downloader.assetBundle);
        }
        else
        {
	        Debug.Log("Download Failed! " + URL);
	        endingCallback(null);
        }
    }

    /// <summary>
    /// "Unit/Image/s2047.png" gives path "Unit/Image" and assetName "s2047"; only the last '.' and
    /// what follows are removed. Without any slash an error is logged and path and assetName keep
    /// the values the caller passed.
    /// </summary>
    public void ParseAssetID(ref string assetID, ref string path, ref string assetName)
    {
		char[] delimiters = new char[] { '/', '\\' };
		int index = assetID.LastIndexOfAny(delimiters);
        if (index < 0)
        {
            Debug.LogError("Invalid asset path: " + assetID);
            return;
        }

        path = assetID.Remove(index);
        assetName = assetID.Substring(index + 1);

        index = assetName.LastIndexOf('.');
        if (index != -1)
        {
            assetName = assetName.Remove(index);
        }
    }

    //这里的名字可能有点怪异 实际上就是用来判断是不是需要加载AssetBundle里的内容 返回true表示需要加载AssetBundle的里内容 返回false表示直接加载Resouce下的
    public bool CheckLoadFromAssetBuindle(string name, string path, ref string assetBundleName)
    {
        if (!isUseAssetBundle)
        {
            return false;
        }

        // Rules are tried in order: a _builtin folder; BGM with one folder → "BGM_<name>", except
        // "op"; BGM deeper → "BGMS_<second folder>"; Tiles; Event; Language; Unit; UI/BG;
        // UI/BAT_BG; and finally any single folder → "<folder>.dalneriaAssetBundle". A path with
        // no segments returns false.
        char[] delimiters = new char[] { '/', '\\' };
        string[] directoryName = path.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

        if (directoryName.Length <= 0)
        {
            return false;
        }

        if (path.IndexOf(BuiltInName, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            assetBundleName = directoryName[0] + "_Builtin.dalneriaAssetBundle";
            return true;
        }
        else if (directoryName.Length == 1 && directoryName[0].CompareTo("BGM") == 0)
        {
            if (name.CompareTo("op") == 0)
            {
                return false;
            }
            assetBundleName = "BGM_" + name + ".dalneriaAssetBundle";
            return true;
        }
        else if (directoryName.Length > 1 && directoryName[0].CompareTo("BGM") == 0)
        {
            assetBundleName = "BGMS_" + directoryName[1] + ".dalneriaAssetBundle";
            return true;
        }
        else
        {
            if (!isUseAssetBundle)
            {
                return false;
            }
            else if (directoryName.Length > 1 && directoryName[0].CompareTo("Tiles") == 0)
            {
                assetBundleName = "Tiles_" + directoryName[1] + ".dalneriaAssetBundle";
                return true;
            }
            else if (directoryName.Length >= 1 && directoryName[0].CompareTo("Event") == 0)
            {
                assetBundleName = "Event.dalneriaAssetBundle";
                return true;
            }
            else if (directoryName.Length >= 1 && directoryName[0].CompareTo("Language") == 0)
            {
                assetBundleName = "Language.dalneriaAssetBundle";
                return true;
            }
            else if (directoryName[0].CompareTo("Unit") == 0)
            {
                if (directoryName.Length > 1 && directoryName[1].CompareTo("Image") == 0)
                {
                    // Image asset names must be digits, optionally after a single leading 's',
                    // because name[0] and int.Parse throw otherwise. For example "s2047" → 2047 →
                    // 2040 if generic → "Images_2040.dalneriaAssetBundle".
                    if (name[0] == 's')
                    {
                        name = name.Substring(1);   // soul image 的問題
                    }
                    int id = int.Parse(name);
                    if (UnitDataObject.IsGenericUnit(id))
                    {
                        id = Mathf.FloorToInt(id / 10) * 10;
                    }
                    assetBundleName = "Images_" + id + ".dalneriaAssetBundle";
                    return true;
                }
                if (directoryName.Length > 2 && directoryName[1].CompareTo("CV") == 0)
                {
                    int id = 0;
                    // The CV rule takes its ID from the third folder, so "Unit/CV/3012/x" gives
                    // "Unit_CV_3010.dalneriaAssetBundle" if 3012 is generic.
                    if (Int32.TryParse(directoryName[2], out id))
                    {
                        if (UnitDataObject.IsGenericUnit(id))
                        {
                            id = Mathf.FloorToInt(id / 10) * 10;
                        }
                        assetBundleName = "Unit_CV_" + id + ".dalneriaAssetBundle";
                        return true;
                    }
                }
                int modelID = 0;
                if (Int32.TryParse(name, out modelID))
                {
                    if (UnitDataObject.IsGenericUnit(modelID))
                    {
                        modelID = Mathf.FloorToInt(modelID / 10) * 10;
                    }
                    assetBundleName = "Unit_" + modelID + ".dalneriaAssetBundle";
                    return true;
                }
            }

            if (directoryName.Length > 1 && directoryName[0].CompareTo("UI") == 0 && directoryName[1].CompareTo("BG") == 0)
            {
                assetBundleName = "Event_BG.dalneriaAssetBundle";
                return true;
            }
            else if (directoryName.Length > 1 && directoryName[0].CompareTo("UI") == 0 && directoryName[1].CompareTo("BAT_BG") == 0)
            {
                assetBundleName = "Quest_BG.dalneriaAssetBundle";
                return true;
            }
            else if (directoryName.Length == 1)
            {
                assetBundleName = directoryName[0] + ".dalneriaAssetBundle";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The image bundle is unloaded with false, keeping objects still shown, and unreferenced
    /// assets are then freed. The CV bundle is unloaded with true.
    /// </summary>
    public void ReleaseLoadedLotteryAssetBundle(int targetUnitID)
    {
        string unitImageAssetBundleName = this.GetUnitImageAssetBundleName(targetUnitID);
        if (this.loadedBundles.ContainsKey(unitImageAssetBundleName))
        {
            this.loadedBundles[unitImageAssetBundleName].Unload(false);
            this.loadedBundles.Remove(unitImageAssetBundleName);
            Resources.UnloadUnusedAssets();
        }
        string unitCVAssetBundleName = this.GetUnitCVAssetBundleName(targetUnitID);
        if (this.loadedBundles.ContainsKey(unitCVAssetBundleName))
        {
            this.loadedBundles[unitCVAssetBundleName].Unload(true);
            this.loadedBundles.Remove(unitCVAssetBundleName);
        }

    }

    /// <summary>
    /// All three names are built from targetUnitID itself, and each loaded bundle is unloaded with
    /// true, destroying objects created from it.
    /// </summary>
    public void ReleaseLoadedUnitAssetBundle(int targetUnitID)
    {
        string unitImageAssetBundleName = this.GetUnitImageAssetBundleName(targetUnitID);
        if (this.loadedBundles.ContainsKey(unitImageAssetBundleName))
        {
            this.loadedBundles[unitImageAssetBundleName].Unload(true);
            this.loadedBundles.Remove(unitImageAssetBundleName);
        }
        string unitModelAssetBundleName = this.GetUnitModelAssetBundleName(targetUnitID);
        if (this.loadedBundles.ContainsKey(unitModelAssetBundleName))
        {
            this.loadedBundles[unitModelAssetBundleName].Unload(true);
            this.loadedBundles.Remove(unitModelAssetBundleName);
        }
        string unitCVAssetBundleName = this.GetUnitCVAssetBundleName(targetUnitID);
        if (this.loadedBundles.ContainsKey(unitCVAssetBundleName))
        {
            this.loadedBundles[unitCVAssetBundleName].Unload(true);
            this.loadedBundles.Remove(unitCVAssetBundleName);
        }
    }

    /// <summary>
    /// Waits the given seconds, then releases the bundles named by the event script.
    /// </summary>
    public IEnumerator DelayAndReleaseLoadedAssetBundleInEvent(float sec, string eventFileName)
    {
        yield return new WaitForSeconds(sec);
        ReleaseLoadedAssetBundleInEvent(eventFileName);
    }

    /// <summary>
    /// Reads the event script through LoadAsset again, so the Event bundle must still be loadable.
    /// Face images with ID ≥ 2000 are unloaded with false, once per faceID.
    /// </summary>
    public void ReleaseLoadedAssetBundleInEvent(string eventFileName)
    {
        TextAsset temp = GetInstance().LoadAsset(eventFileName) as TextAsset;
        EventNode[] EventQueue = null;
        if (temp != null)
        {
            EventQueue = LitJson.JsonMapper.ToObject<EventNode[]>(temp.text);
        }
        if (EventQueue != null)
        {
            List<int> alreadyScanAssetBundleNumber = new List<int>();
            for (int y = 0; y < EventQueue.Length; y++)
            {
                if (!string.IsNullOrEmpty(EventQueue[y].music))
                {
                    string bgmAssetBundleName = "BGM/" + EventQueue[y].music;
                    if (this.loadedBundles.ContainsKey(bgmAssetBundleName))
                    {
                        this.loadedBundles[bgmAssetBundleName].Unload(true);
                        this.loadedBundles.Remove(bgmAssetBundleName);
                    }
                }
                if (alreadyScanAssetBundleNumber.Contains(EventQueue[y].faceID))
                {
                    continue;
                }
                if (EventQueue[y].faceID >= 2000)
                {
                    string imageAssetBundleName = GetUnitImageAssetBundleName(EventQueue[y].faceID);
                    if (this.loadedBundles.ContainsKey(imageAssetBundleName))
                    {
                        this.loadedBundles[imageAssetBundleName].Unload(false);
                        this.loadedBundles.Remove(imageAssetBundleName);
                    }
                }
                alreadyScanAssetBundleNumber.Add(EventQueue[y].faceID);
            }
        }

        return;
    }
    /// <summary>
    /// 使用前缀比较，记得加"_"
    /// </summary>
    /// <param name="prefixName"></param>
    /// <param name="includeBuiltin"></param>
    public void ReleaseLoadedAssetBundle(string prefixName, bool includeBuiltin)
    {
        // Matches keys that start with the prefix. For example "Unit_" also matches
        // "Unit_CV_2040.dalneriaAssetBundle" and, when includeBuiltin is true,
        // "Unit_Builtin.dalneriaAssetBundle". Matches are unloaded with true after the scan, so
        // the dictionary is not changed during foreach.
        List<string> findedBundleName = new List<string>();
        findedBundleName.Clear();

        foreach (KeyValuePair<string, AssetBundle> pair in this.loadedBundles)
        {
            if (!includeBuiltin && pair.Key.Contains("_Builtin"))
            {
                continue;
            }
            else if (pair.Key.Contains(prefixName) && pair.Key.IndexOf(prefixName) == 0)
            {
                findedBundleName.Add(pair.Key);
            }
        }

        for (int cnt = 0; cnt < findedBundleName.Count; ++cnt)
        {
            AssetBundle temp = null;
            this.loadedBundles.TryGetValue(findedBundleName[cnt], out temp);
            if (temp != null)
            {
                temp.Unload(true);
                this.loadedBundles.Remove(findedBundleName[cnt]);
                Debug.LogWarning("Remove AssetBundle : " + findedBundleName[cnt]);
            }
        }
    }

    /// <summary>
    /// Returns null with a warning when the file is missing, otherwise the whole file as text.
    /// </summary>
    public string ReadTextFile(string path)
    {
        if (!File.Exists(path))
        {
            Debug.LogWarning("Missing file \"" + path + "\"");
            return null;
        }

        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            using (StreamReader sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }
    }
    
    /// <summary>
    /// The whole file is overwritten with the list encrypted under the same key and IV that
    /// PreLoadInitMode decrypts with. It is called after every successful download, so the local
    /// list on disk stays in step with the cache files.
    /// </summary>
    public void SaveLocalBundleList()
    {
        string json = LitJson.JsonMapper.ToJson(localBundleList);

        string encodedString = DeEncode.EncryptString(json, "BUNDLE_LIST_KEY_PLACEHOLDER_0032", "BUNDLE_IV_000016");
        
        StreamWriter outFile = new StreamWriter(cacheAssetPath + "BundleList.json", false);
        outFile.WriteLine(encodedString);
        outFile.Close();
    }

    /// <summary>
    /// Checks the cached bundle against the server checksum; if they match, loads it unless onlyCheck is set.
    /// </summary>
    public bool CheckAndLoadBundle(string bundleName, bool onlyCheck = false)
    {
        BundleList.URLVersionPair serverInfo = serverBundleList.SearchURL(bundleName);
        BundleList.URLVersionPair localInfo = localBundleList.SearchURL(bundleName);
        if (serverInfo != null && localInfo != null)
        {
            if (serverInfo.newCRC == localInfo.newCRC)
            {
                if (File.Exists(cacheAssetPath + bundleName))
                {
                    //Bundle To Memory
                    byte[] bundle = File.ReadAllBytes(cacheAssetPath + bundleName);
                    if (localInfo.newCRC == DeEncode.GetCRC32Hash(bundle))
                    {
                        if (!onlyCheck && !this.loadedBundles.ContainsKey(bundleName))
                        {
                            
                            AssetBundle assetBundle = AssetBundle.CreateFromMemoryImmediate(bundle);
                            //Shader Refresh
                            if (!bundleName.StartsWith("Images_"))
                            {
                                var materials = assetBundle.LoadAll(typeof(Material));
                                foreach (Material m in materials)
                                {
                                    string shaderName = m.shader.name;
                                    var newShader = Shader.Find(shaderName);
                                    if (newShader != null)
                                    {
                                        m.shader = newShader;
                                    }
                                    else
                                    {
                                        Debug.LogWarning("unable to refresh shader: " + shaderName + " in material " + m.name);
                                    }
                                }
                            }
                            this.loadedBundles.Add(bundleName, assetBundle);

                        }
                        return true;
                    }
                    else
                    {
                        DebugUI.SendErrorMsg("bundle : " + bundleName + ", CRC Error [local] " + localInfo.newCRC + " [file] " + DeEncode.GetCRC32Hash(bundle));
                    }
                }
            }
            else
            {
                DebugUI.SendWarningMsg("bundle : " + bundleName + ", CRC Error [server] " + serverInfo.newCRC + " [local] " + localInfo.newCRC);
            }
        }
        return false;
    }
}
