/*
 * Wraps the glupgrade patch API in a singleton that is created on first use, which sets the game,
 * channel and report settings and attaches its handlers to the library's callback object. A caller
 * runs CheckVersionGUpdate as a coroutine. It checks the network, starts the asynchronous
 * upgrade-info request, then yields once per frame while the status is CHECK_UPDATE or
 * DOWNLOADING. Each library handler parses the JSON it receives, forwards it to the caller's event
 * and progress delegates, and moves the shared m_Status field. StartUpdate and StopUpdate read
 * that status and m_LastResult to decide whether a download may start or be cancelled, and their
 * changes end or extend the coroutine's wait.
 */
using System;
using System.Collections;
using SimpleJSON;

namespace RalnoTec
{
    public class GBaseUpdate
    {
        /// <summary>
        /// Set on the first read of Instance and never cleared, so all callers share one status and
        /// one set of library callbacks.
        /// </summary>
        static GBaseUpdate s_Instance;

        /// <summary>
        /// Replaced by every CheckVersionGUpdate call. Every library handler reports through these,
        /// so the most recent caller receives events even for a check started earlier.
        /// </summary>
        Action<GUpdateEvent, int, string> m_Callback;
        Action<int, int> m_Progress;

        GUpdateStatus m_Status;
        /// <summary>
        /// Code from the latest upgrade-info result. StartUpdate and StopUpdate act only when it is
        /// 1. It becomes -1 when that result's JSON cannot be parsed.
        /// </summary>
        int m_LastResult;

        GBaseUpdate()
        {
            m_Status = GUpdateStatus.NONE;
            m_LastResult = 0;

            glupgrade.gluInit();
            glupgrade.SetGameId("YOUR_GAME_ID");
            glupgrade.SetChannelId("A001");
            glupgrade.SetDataSubmitUrl("http://update-report.example:8080/launchersubmit/eventInfoSubmit");
            glupgrade.SetVerCtrlUrl("https://syzh.webpatch.example/ver_ctrl.json");

            // The handlers are method groups bound to this single instance, so events reach the
            // singleton's fields whichever caller started the check.
            glucallback callback = glupgrade.getCallback();
            callback._onUpgradeInfoResult = OnGUpdateUpgradeInfoResult;
            callback._onDownloadStart = OnGUpdateDownloadStart;
            callback._onDownloadChange = OnGUpdateDownloadChange;
            callback._onDownloadFinish = OnGUpdateDownloadFinish;
            callback._onDownloadCancel = OnGUpdateDownloadCancel;
            callback._onMD5CheckStart = OnGUpdateMD5CheckStart;
            callback._onMD5CheckFinish = OnGUpdateMD5CheckFinish;
            callback._onError = OnGUpdateError;
        }

        public static GBaseUpdate Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new GBaseUpdate();
                }

                return s_Instance;
            }
        }

        public GUpdateStatus currentStatus
        {
            get
            {
                return m_Status;
            }
        }

        /// <summary>
        /// DONE is not one of the states that start a new check, so this reset is what lets
        /// CheckVersionGUpdate run a fresh check after a finished update.
        /// </summary>
        public void ResetStatus()
        {
            m_Status = GUpdateStatus.NONE;
        }

        // 请求检查网页补丁
        public IEnumerator CheckVersionGUpdate(string areaId, Action<GUpdateEvent, int, string> callback, Action<int, int> progress)
        {
            m_Callback = callback;
            m_Progress = progress;

            // Only NONE, CANCEL or ERROR begin a new check. From CHECK_UPDATE or DOWNLOADING the
            // call skips straight to the wait loop, joining the running flow with the new
            // delegates. From DONE the coroutine ends at once.
            if (m_Status == GUpdateStatus.NONE || m_Status == GUpdateStatus.CANCEL || m_Status == GUpdateStatus.ERROR)
            {
                m_Status = GUpdateStatus.CHECK_UPDATE; // 先默认进入到此状态
                int networkStatus = glupgrade.checkNetworkStatus();
                
                // The listener gets the raw network value. A value of 0 restores NONE before
                // exiting, so a later call can retry.
                if (callback != null) callback(GUpdateEvent.CHECK_NETWORK, networkStatus, string.Empty);
                
                if (networkStatus == 0)
                {
                    m_Status = GUpdateStatus.NONE;
                    yield break;
                }

                // Returns before the result arrives. The result comes later through
                // OnGUpdateUpgradeInfoResult, which the wait loop below depends on.
                glupgrade.InitUpgradeAsync(3000, areaId); // 检查游戏更新
            }

            // After a result of 1 the status stays CHECK_UPDATE, so the coroutine keeps waiting
            // until StartUpdate or StopUpdate is called and a handler then sets DONE, ERROR or
            // CANCEL.
            while (m_Status == GUpdateStatus.CHECK_UPDATE || m_Status == GUpdateStatus.DOWNLOADING)
            {
                yield return null; // 异步消息处理完成前，协程等待
            }
        }

        // 启动下载
        public bool StartUpdate()
        {
            bool isSuccess = false;
            // Allowed only while an offered update is pending. The status is switched to
            // DOWNLOADING before startUpdate, so the coroutine keeps waiting throughout the
            // download.
            if (m_Status == GUpdateStatus.CHECK_UPDATE && m_LastResult == 1)
            {
                m_Status = GUpdateStatus.DOWNLOADING;
                glupgrade.startUpdate();
                isSuccess = true;
            }
            return isSuccess;
        }

        // 取消下载
        public bool StopUpdate()
        {
            bool isSuccess = false;
            // Permitted for a pending offer or a running download. CANCEL is set immediately, so
            // the waiting coroutine exits on its next frame even before OnGUpdateDownloadCancel
            // arrives.
            if ((m_Status == GUpdateStatus.CHECK_UPDATE && m_LastResult == 1)
                || m_Status == GUpdateStatus.DOWNLOADING)
            {
                m_Status = GUpdateStatus.CANCEL;
                glupgrade.stopUpdate();
                isSuccess = true;
            }
            return isSuccess;
        }

        // 解析检查游戏更新接口及其它接口的返回值
        void GetGUpdateJsonResult(string strJson, out int code, out string msg)
        {
            // Defaults are returned when parsing fails or "code" is absent. A missing "msg" still
            // keeps the parsed code; for example {"code":1} yields 1 and an empty message.
            code = -1;
            msg = string.Empty;

            JSONNode node = JSON.Parse(strJson);
            if (node == null) return;

            JSONNode nodeCode = node["code"];
            if (nodeCode == null) return;
            code = nodeCode.AsInt;
            
            JSONNode nodeMsg = node["msg"];
            if (nodeMsg == null) return;
            msg = nodeMsg.Value;
        }

        // 解析下载及MD5检查相关接口的回调值
        void GetGUpdateJsonProgress(string strJson, out int code, out string msg, out int progress, out int total)
        {
            // Differs from GetGUpdateJsonResult in two ways: "msg" is optional, and progress and
            // total are read from a nested "data" object. Each missing level stops parsing and
            // leaves later outputs at 0. For example,
            // {"code":0,"data":{"progress":40,"total":100}} yields 0, "", 40, 100, while dropping
            // "total" yields 40, 0.
            code = -1;
            progress = 0;
            total = 0;
            msg = string.Empty;

            JSONNode node = JSON.Parse(strJson);
            if (node == null) return;

            JSONNode nodeCode = node["code"];
            if (nodeCode == null) return;
            code = nodeCode.AsInt;

            JSONNode nodeMsg = node["msg"];
            if (nodeMsg != null) msg = nodeMsg.Value;

            // node is reused to point at the nested object, so the later lookups read inside
            // "data".
            node = node["data"];
            if (node == null) return;

            JSONNode nodeProgress = node["progress"];
            if (nodeProgress == null) return;
            progress = nodeProgress.AsInt;

            JSONNode nodeTotal = node["total"];
            if (nodeTotal == null) return;
            total = nodeTotal.AsInt;
        }

        void OnGUpdateUpgradeInfoResult(string json)
        {
            string msg;
            // Writes straight into m_LastResult, which StartUpdate and StopUpdate read. The
            // listener is called before the status changes, so it still observes CHECK_UPDATE.
            GetGUpdateJsonResult(json, out m_LastResult, out msg);

            if (m_Callback != null) m_Callback(GUpdateEvent.CHECK_UPDATE_RESULT, m_LastResult, msg);
            // A result of 1 leaves CHECK_UPDATE in place, so the coroutine waits for the caller's
            // StartUpdate or StopUpdate. Unparseable JSON gives -1 and therefore ERROR.
            if (m_LastResult == 0)
            {
                m_Status = GUpdateStatus.DONE;
            }
            else if (m_LastResult != 1)
            {
                m_Status = GUpdateStatus.ERROR;
            }
            
        }

        void OnGUpdateDownloadStart(string json)
        {
            int code;
            string msg;
            GetGUpdateJsonResult(json, out code, out msg);

            if (m_Callback != null) m_Callback(GUpdateEvent.DOWNLOAD_START, code, msg);
        }

        void OnGUpdateDownloadChange(string json)
        {
            int code, progress, total;
            string msg;
            GetGUpdateJsonProgress(json, out code, out msg, out progress, out total);

            // The event delegate gets only code and message; the numeric progress goes separately
            // to m_Progress.
            if (m_Callback != null) m_Callback(GUpdateEvent.DOWNLOAD_PROGRESS, code, msg);
            if (m_Progress != null)
            {
                m_Progress(progress, total);
            }
        }

        void OnGUpdateDownloadFinish(string json)
        {
            int code;
            string msg;
            GetGUpdateJsonResult(json, out code, out msg);

            if (m_Callback != null) m_Callback(GUpdateEvent.DOWNLOAD_FINISH, code, msg);

            if (code == 0)
            {
                m_Status = GUpdateStatus.ERROR;
            }
        }

        void OnGUpdateDownloadCancel(string json)
        {
            int code;
            string msg;
            GetGUpdateJsonResult(json, out code, out msg);

            if (m_Callback != null) m_Callback(GUpdateEvent.DOWNLOAD_CANCEL, code, msg);

            // Sets CANCEL whatever code the library reports, which makes CANCEL a valid state for
            // restarting a check.
            m_Status = GUpdateStatus.CANCEL;
        }

        void OnGUpdateMD5CheckStart(string json)
        {
            int code;
            string msg;
            GetGUpdateJsonResult(json, out code, out msg);

            if (m_Callback != null) m_Callback(GUpdateEvent.CHECK_MD5_START, code, msg);
        }

        void OnGUpdateMD5CheckFinish(string json)
        {
            int code;
            string msg;
            GetGUpdateJsonResult(json, out code, out msg);

            if (m_Callback != null) m_Callback(GUpdateEvent.CHECK_MD5_FINISH, code, msg);

            // A code of 0 here marks DONE, which ends the coroutine's wait loop after a download.
            if (code == 0)
            {
                m_Status = GUpdateStatus.DONE;
            }
        }

        void OnGUpdateError(string json)
        {
            int code;
            string msg;
            GetGUpdateJsonResult(json, out code, out msg);

            if (m_Callback != null) m_Callback(GUpdateEvent.ERROR, code, msg);

            // Any error ends the wait loop. Because ERROR is a restart state, the next
            // CheckVersionGUpdate call begins a fresh check.
            m_Status = GUpdateStatus.ERROR;
        }
    }
}
