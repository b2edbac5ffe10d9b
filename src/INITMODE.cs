/*
 * Drives the startup screen: it loads the system config, fetches client info from the server with
 * retries, checks server against local version numbers, preloads assets, then logs in through
 * GHomeUnityAPI before showing the touch prompt. Start runs the config load and then launches
 * UpdateProcess. UpdateProcess polls the flags that DownloadClientInfo writes
 * (isClientInfoDownloaded, isClientInfoRetryDownload, displayOtherInfo, serverErrorInfo) to pick
 * the update window's text. Once the versions pass, DoLoginFront initializes the SDK if needed and
 * DoGHomeLogin stores the account and ticket. The login callback raises isGhomeLogin, which Update
 * turns into the StartGame coroutine. Go, reached after the touch prompt appears, chooses between
 * the tutorial stage and the "Op" scene.
 */
using RalnoTec;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class InitMode : MonoBehaviour
{
    /// <summary>
    /// Holds the first InitMode that gets enabled; later instances leave it unchanged.
    /// </summary>
    public static InitMode instance_;
    public GameObject LogoObject;

    public GameObject TouchObject;
    public GameObject ServiceObject;
    public Window UpdateWindowObject;
    public Transition TransitionObject;

    public UILabel version;
    public UILabel playerIDLabel;

    public MessageBox msgBox;

    /// <summary>
    /// These four fields are written only by DownloadClientInfo and read by the polling loop in
    /// UpdateProcess.
    /// </summary>
    private bool isClientInfoDownloaded = false;
    private bool isClientInfoRetryDownload = false;
    private bool displayOtherInfo = false;
    private string serverErrorInfo = string.Empty;

    /// <summary>
    /// Set by the login callback and cleared by Update, so each successful login starts StartGame
    /// once.
    /// </summary>
    private bool isGhomeLogin = false;

    /// <summary>
    /// Chosen in Go and read by Going after the fade-out delay.
    /// </summary>
    private bool toTutorial = false;

    private IEnumerator test()
    {
         yield break;
    }

    /// <summary>
    /// Runs on every enable, so the cached beta code and transfer ID are cleared again whenever
    /// this screen returns.
    /// </summary>
    private void OnEnable()
    {
        if (instance_ == null)
        {
            instance_ = this;
        }

        GlobalStates.CurrentMode = GlobalStates.Mode.InitMode;
        ClientData.instance.cacheBetaCode = string.Empty;
        ClientData.instance.TransferID = string.Empty;
        ServiceObject.SetActive(false);
        this.isGhomeLogin = false;
    }

    private IEnumerator Start()
    {

        this.isGhomeLogin = false;

        TransitionObject.FadeIn(false, 0.35f);
        LogoObject.SetActive(false);
        TouchObject.SetActive(false);
        UpdateWindowObject.gameObject.SetActive(false);

        float beginTime = Time.time;
        IEnumerator coroutine = SystemConfig.LoadConfigFromURL();
        // Steps the config loader by hand so the elapsed time can be checked between its yields;
        // after 5 seconds the retry message appears once, because the activeSelf check skips it
        // while the window is already open.
        while (coroutine.MoveNext())
        {
            yield return coroutine.Current;
            if (Time.time - beginTime > 5.0f && !UpdateWindowObject.gameObject.activeSelf)
            {
                UpdateWindowObject.Open();
                UpdateWindowObject.Message("配置文件下载失败\n请检查网络状况\n自动重试中", -1);
            }
        }     
       
        // Calls the input handler's GetInstance before UpdateProcess starts; the login callback
        // later sets IsSyncLoginState on the same instance.
        GlobalInputHandler.GetInstance();
        StartCoroutine(UpdateProcess());

        yield break;
    }

    private void Update()
    {
        // The login callback only raises a flag; the coroutine is started here, from Update,
        // rather than inside the callback.
        if (this.isGhomeLogin)
        {
            this.isGhomeLogin = false;
            this.DoLogining();
        }
    }

    public void Go()
    {
        Debug.Log("GO");
        BaseLobbyMode.isPreloaded = false;
        this.toTutorial = false;
        TouchObject.SetActive(false);
        SystemSFX.GetInstance().Play("SFX/System/ok");

        // With no "userDataCache" file, the message box offers the tutorial; both callbacks run
        // Going and differ only in the toTutorial value they set.
        if (!LocalFileHandler.instance.FileExsist("userDataCache"))
        {
            this.msgBox.Show("序章", "没有本机数据，是否进入序章(教学关卡)?", (GameObject go) =>
            {
                this.toTutorial = true;
                StartCoroutine(Going());
            }, (GameObject go) =>
            {
                this.toTutorial = false;
                StartCoroutine(Going());
            });
        }
        else
        {
            this.toTutorial = false;
            StartCoroutine(Going());
        }
    }

    public void ClickFeedBackURL()
    {
        Application.OpenURL("https://docs.google.com/forms/d/e/YOUR_FEEDBACK_FORM_ID/viewform");
    }

    private IEnumerator Going()
    {
        // Music fades over 1.9 seconds, and the 2-second wait below lets it finish before the
        // scene changes.
        TransitionObject.FadeOut(false);
        MusicManager.stop(1.9f);

        yield return new WaitForSeconds(2f);

        if (this.toTutorial)
        {
            // Before entering the tutorial, QuestPassData is reset to stage 0, area 0, no chests,
            // single player, no PvP and difficulty 0.
            GlobalStates.tutorial = true;
            MusicManager.stop(0.0f);
            QuestPassData.IsCoOp = false;
            QuestPassData.StageID = 0;
            QuestPassData.AreaName = string.Empty;
            QuestPassData.AreaID = 0;
            QuestPassData.OpenedChest = 0;
            QuestPassData.IsPvP = false;
            QuestPassData.difficulty = 0;
            InitPrefab.GoStageScene();
        }
        else
        {
            GlobalStates.tutorial = false;
            InitPrefab.Close();
            Application.LoadLevel("Op");
        }
    }

    private System.Collections.IEnumerator UpdateProcess()
    {
        if (LocalFileHandler.instance.FileExsist("userDataCache"))
        {
            LocalDataCacheObject localDataCache = LitJson.JsonMapper.ToObject<LocalDataCacheObject>(LocalFileHandler.instance.Load("userDataCache"));
            // The player ID label is filled only when the cache parses and has a non-empty
            // publicID; otherwise it keeps its current text.
            if (localDataCache != null && !string.IsNullOrEmpty(localDataCache.publicID))
            {
                this.playerIDLabel.text = "使用者代码:" + localDataCache.publicID;
            }
        }
        else
        {
            this.playerIDLabel.text = string.Empty;
        }

        MusicManager.play("BGM/op", 0, 0);

        this.UpdateWindowObject.Message("版本确认...", -1);
        this.UpdateWindowObject.Open();

        // DownloadClientInfo runs alongside this coroutine; the loop below only reads the flags it
        // sets and never waits on it directly.
        StartCoroutine(this.DownloadClientInfo());

        this.UpdateWindowObject.Message(string.Empty, 0);
        while (true)
        {
            if (this.isClientInfoRetryDownload)
            {
                if (this.displayOtherInfo)
                {
                    this.UpdateWindowObject.Message("\n" + this.serverErrorInfo, -1);
                }
                else
                {
                    this.UpdateWindowObject.Message("配置文件下载失败\n请检查网络状况\n自动重试中", -1);
                }
            }
            else
            {
                this.UpdateWindowObject.Message("配置文件下载中\n请确保网络顺畅", AssetManager.GetInstance().GetDLProgress());
            }

            yield return new WaitForSeconds(0.1f);

            // The exit check comes after the 0.1-second wait, so the window text is refreshed at
            // least once per pass.
            if (this.isClientInfoDownloaded || AssetManager.GetInstance().Preloaded)
            {
                break;
            }
        }

        // 比对服务器文件版本
        {
            // server
            ClientData.ClientInfo clientInfo = ClientData.instance.clientInfo;
            // The server version drops its last component before splitting, e.g. "1.4.2" becomes
            // "1.4" and then ["1","4"]; the local version is split whole.
            string[] splits = clientInfo.game_server_version.Substring(0, clientInfo.game_server_version.LastIndexOf(".")).Split('.');

            // local
            string version = SystemConfig.instance.global["game_server_version"];
            string[] versionSplits = version.Split('.');
            // Only the second component is compared as a number; the first is compared as a string
            // further down.
            int number = int.Parse(splits[1]);
            int versionNumber = int.Parse(versionSplits[1]);

            // thirdPT version
            int thirdPTNumber = 0;
            // A value of -1 means the local config has no thirdPT_version key, which the check
            // below treats as an error.
            int versionThirdPTNumber = -1;
            string thirdPTversion = string.Empty;
            bool foundthirdPTerr = false;
            try
            {
                thirdPTNumber = int.Parse(clientInfo.my_card_ver);

                if (SystemConfig.instance.global.TryGetValue("thirdPT_version", out thirdPTversion))
                {
                    versionThirdPTNumber = int.Parse(thirdPTversion);
                }

                // For example, server my_card_ver 5 against local 4 flags an error, while 4
                // against 4 passes.
                if (versionThirdPTNumber < 0 || thirdPTNumber > versionThirdPTNumber)
                {
                    foundthirdPTerr = true;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("ThirdPT ver.:" + e.Message);
                foundthirdPTerr = true;
            }

            if (foundthirdPTerr)
            {
                UpdateWindowObject.Close();
                Debug.LogWarning("服务器第三方版本不正确 server:" + thirdPTNumber + " local:" + versionThirdPTNumber);
                this.msgBox.Show("版本错误", "已有新版本，请点击确定至官方网站下载", (GameObject go) =>
                {
                    // The download page address is built from the configured protocol plus the
                    // local thirdPT number.
                    Application.OpenURL(SystemConfig.instance.global["game_server_protocol"] + "://" + "www.game-site.example/?mycard=" + versionThirdPTNumber);
                });
                // 组件器版本不正确，退出
                yield break;
            }

            // For example, server "1.4.x" against local "1.3.0" gives 3 < 4 and prompts a store
            // update, and a differing first component always prompts one; a higher local minor
            // number passes.
            if (splits[0] != versionSplits[0] || versionNumber < number)
            {
                UpdateWindowObject.Close();
                Debug.LogWarning("服务器版本不正确 server:" + clientInfo.game_server_version + " local:" + SystemConfig.instance.global["game_server_version"]);
                // The store link is copied into a local so the message box callback can use it
                // after this coroutine exits.
                string googleplay = string.Empty;
                googleplay = clientInfo.googleplay;
                this.msgBox.Show("版本错误", "点击确定至商店页面更新App", (GameObject go) =>
                {
                    Application.OpenURL(googleplay);
                });
                // 组件器版本不正确，退出
                yield break;
            }

            // This step is skipped when assets were already preloaded; otherwise the window shows
            // download counts and progress every 0.1 seconds until DoneLoading.
            if (!AssetManager.GetInstance().Preloaded)
            {
                CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadInitMode());
                this.UpdateWindowObject.Message(string.Empty, 0);
                while (true)
                {
                    yield return new WaitForSeconds(0.1f);

                    this.UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), AssetManager.GetInstance().GetDLProgress());

                    if (AssetManager.GetInstance().DoneLoading())
                    {
                        break;
                    }
                }
            }

            this.UpdateWindowObject.Message("完成", 1);
            yield return new WaitForSeconds(0.1f);

            UpdateWindowObject.Close();
            // Setting Preloaded lets a later run leave the client-info wait loop early and skip
            // this preload step.
            AssetManager.GetInstance().Preloaded = true;
            // Master data, config and language files are set up before login starts, so they are
            // ready by the time the touch prompt appears.
            ClientData.instance.SetupMasterData();
            ClientData.instance.SetupConfig();
            LanguageLoader.GetInstance().InitLanguageFile();
            this.DoLoginFront();
        }
    }

    private void DoLoginFront()
    {
        if (GHomeUnityAPI.IsInitialized())
        {
            DoGHomeLogin();
        }
        else
        {
            // Login proceeds only when Initialize reports code 0; any other code leaves the screen
            // waiting with no login.
            GHomeUnityAPI.Initialize("YOUR_GHOME_APP_ID", (int code, string message, System.Collections.Specialized.NameValueCollection data) =>
            {
                if (code == 0)       //成功
                {
                    DoGHomeLogin();    //登陆
                }
            });
        }
    }

    void DoGHomeLogin()
    {
        Debug.Log("开始执行G+登录：");
        GHomeUnityAPI.Login((int code, string message, System.Collections.Specialized.NameValueCollection data) =>
        {
            string tmpData = string.Empty;
            // Builds a log line of every returned key, with the ticket value masked as "***".
            foreach (string key in data.AllKeys)
            {
                tmpData = tmpData + key + "=" + (key == "ticket" ? "***" : data[key]) + ",";
            }
            Debug.Log("G+ code: " + code + ", message: " + message + ", data: " + tmpData);

            if (code == 0)
            {
                string userId = data["userid"];
                string ticket = data["ticket"];

                ClientData.instance.gHomeInfo.accountID = userId;
                ClientData.instance.gHomeInfo.ticketID = ticket;
                ClientData.instance.gHomeInfo.isLogin = true;

                this.isGhomeLogin = true;
                GlobalInputHandler.GetInstance().IsSyncLoginState = true;
            }
            else
            {
                // Any nonzero login code closes InitPrefab and goes back to the "Title" scene.
                Debug.Log("点击返回按钮！");
                InitPrefab.Close();
                Application.LoadLevel("Title");
            }
        });
    }

    private void DoLogining()
    {
        StartCoroutine(this.StartGame());
    }

    /// <summary>
    /// Shows the login message for 1 second, closes the window, waits 0.5 seconds, shows the logo,
    /// and after 1 more second enables TouchObject.
    /// </summary>
    private IEnumerator StartGame()
    {
        this.UpdateWindowObject.Open();
        this.UpdateWindowObject.Message("正在登入...", -1);

        yield return new WaitForSeconds(1.0f);

        this.UpdateWindowObject.Close();

        yield return new WaitForSeconds(0.5f);

        LogoObject.SetActive(true);

        yield return new WaitForSeconds(1.0f);

        TouchObject.SetActive(true);
    }

    private IEnumerator DownloadClientInfo()
    {
        // The status flags are reset first so UpdateProcess does not act on results from an
        // earlier run.
        this.isClientInfoDownloaded = false;
        this.isClientInfoRetryDownload = false;
        this.displayOtherInfo = false;

        while (true)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("UID", "none");

            ServerResponseObject SRO = new ServerResponseObject();
            IEnumerator e = ServerUtil.RESTCall("GetClientInfo", param, SRO);
            while (e.MoveNext()) yield return e.Current;

            // On failure, the server's result text is kept for display, with "errorConnectFail" or
            // an empty result replaced by the generic connection error message.
            if (SRO.IsFailed)
            {
                this.isClientInfoRetryDownload = true;
                this.displayOtherInfo = true;
                this.serverErrorInfo = SRO.Result;

                if (this.serverErrorInfo == "errorConnectFail")
                {
                    this.serverErrorInfo = "联机错误";
                }

                if (string.IsNullOrEmpty(this.serverErrorInfo))
                {
                    this.serverErrorInfo = "联机错误";
                }
            }
            else
            {
                // A successful call ends the retry loop once its result parses; otherwise the
                // call is retried.
                try
                {
                    this.displayOtherInfo = false;
                    this.isClientInfoRetryDownload = false;
                    ClientData.ClientInfo clientInfo = LitJson.JsonMapper.ToObject<ClientData.ClientInfo>(SRO.Result);
                    ClientData.instance.clientInfo = clientInfo;

                    AssetManager.GetInstance().SetBundleBaseURL(clientInfo.fileurl);
                    break;
                }
                catch (Exception)
                {
                    // A response that fails to parse keeps retrying, but displayOtherInfo was
                    // already cleared, so the window shows the generic retry message.
                    this.isClientInfoRetryDownload = true;
                }
            }

            // A retry follows 15 seconds after either a failed call or an unparseable result.
            yield return new WaitForSeconds(15.0f);
        }

        // Set only after the loop breaks on a parsed result, which is what releases
        // UpdateProcess's wait loop.
        this.isClientInfoDownloaded = true;
    }
}
