/*
 * Drives a settings page that loads the stored volume and flag values into its controls in Start,
 * applies slider changes live, and writes the volumes back to ClientData when the page closes
 * after having been opened. Account transfer, avatar renaming and gift codes each run as a
 * coroutine that shows the connecting page, steps through ServerUtil.RESTCall by hand and reports
 * the outcome in a message box. The push toggle flips the stored setting, mirrors it to local
 * alarms, saves, then syncs through PushHelper before relabelling. Asset bundle download is polled
 * on CoroutineHub while a progress window is shown.
 */
using LitJson;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SystemSettingPage : UIFramePage
{
    public UISlider BGVolumn;
    public UISlider SVolumn;
    public UISlider CVVolumn;
    public UILabel SwitchPushLabel;
    public ButtonController goBackButton;
    public TempLibrary tempLibrary;
    public GameObject SpecialGiftGO;
    /// <summary>
    /// Set by OnOpen; OnClose saves slider values only when this is true, so a close without a
    /// prior open writes nothing.
    /// </summary>
    bool hasOpened = false;

    /// <summary>
    /// 0 or 1, loaded from and saved to ClientFlag under "noRandomAlly"; greater than 0 shows the
    /// "SettingTurnOff" label.
    /// </summary>
    int noRandomAlly = 0;
    public UILabel SwitchAllyLabel;

    void Start()
    {
        // Stored volumes are whole numbers scaled to the 0 to 1 slider range, e.g. 75 becomes
        // 0.75.
        ClientData.SystemSetting mSetting = ClientData.instance.systemSetting;
        int mBackground = mSetting.Volumn_Background;
        int mSystem = mSetting.Volumn_System;
        int mCV = mSetting.Volumn_CV;
        BGVolumn.value = mBackground / 100f;
        SVolumn.value = mSystem / 100f;
        CVVolumn.value = mCV / 100f;

        RefreshPushSetting();

        // Global listener volume follows the system slider here and in ChangeSystemVolumn.
        AudioListener.volume = SVolumn.value;

        if(SpecialGiftGO != null)
        {
            ClientData.MasterDataSwitcher mcc = ClientData.GetMasterData();
            // The gift entry stays hidden when no master data is available.
            SpecialGiftGO.SetActive(mcc != null && mcc.canUseCoupons);
        }
        noRandomAlly = ClientFlag.Get("noRandomAlly");
        SwitchAllyLabel.text = Caption.Get(noRandomAlly > 0 ? "SettingTurnOff" : "SettingTurnOn");
    }

    void Update()
    {
        // Pressing L toggles the tempLibrary object on and off.
        if (Input.GetKeyUp(KeyCode.L))
        {
            tempLibrary.gameObject.SetActive(!tempLibrary.gameObject.activeSelf);
        }
    }

    public override void OnOpen(string[] param)
    {
        hasOpened = true;
        base.OnOpen(param);
        BaseLobbyMode.instance.CloseConnectingPage();
    }
    public override void OnClose()
    {
        if (hasOpened)
        {
            SaveSystemSetting();
        }
        base.OnClose();
    }

    public void ChangeBackgroundVolumn()
    {
        // Applies the background slider immediately; storage only happens in SaveSystemSetting.
        MusicManager.setVolume(BGVolumn.value, 0f);
    }
    public void ChangeSystemVolumn()
    {
        SystemSFX.GetInstance().setSFXVolume(SVolumn.value, 0f);
        AudioListener.volume = SVolumn.value;
    }


    public void ChangeCVVolumn()
    {
        CVManager.GetInstance().SetVolume(CVVolumn.value);
    }

    /// <summary>
    /// Starts at -2 so a preview near startup still passes the 0.5 second gap check.
    /// </summary>
    float lastTimeSV = -2f;
    public void ForTestSVolumn()
    {
        // Drops presses within 0.5 seconds of the last accepted one, e.g. presses at 10.0 and 10.3
        // play only once.
        if (Time.realtimeSinceStartup - lastTimeSV <= 0.5f) return;
        lastTimeSV = Time.realtimeSinceStartup;

        ButtonSFX.ins.Open();
    }

    float lastTimeCVV = -2f;
    public void ForTestCVVolumn()
    {
        // Voice previews are throttled to one per 2 seconds.
        if (Time.realtimeSinceStartup - lastTimeCVV <= 2f) return;
        lastTimeCVV = Time.realtimeSinceStartup;
     
        CVManager.GetInstance().PlayVoice(2015, SceneController.SpeakEvent.stage, 0);
    }

    public void TransformAccount()
    {
        ButtonSFX.ins.Click();
        StartCoroutine(GetTransformAccount());
    }

    IEnumerator GetTransformAccount()
    {
        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("deviceID", ClientData.instance.LocalDataCache.deviceID);

        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("GetTransferID", param, SRO);
        // Steps the REST call by hand and yields each value it produces, so its waits run inside
        // this coroutine and SRO is filled once the loop ends.
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (SRO.IsFailed)
        {
            Debug.LogWarning("GetTransferID failed!!!");
            BaseLobbyMode.instance.OpenMsg("Error", "Error " + SRO.Result, null);
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        string context = string.Empty;
        if (!string.IsNullOrEmpty(SRO.Result))
        {
            // The transfer ID returned by the server is appended on its own line inside label
            // colour markup.
            context = Caption.Get("TransferAccountContent") + "\n[FF0303]" + SRO.Result + "[-]";
        }
        else
        {
            context = Caption.Get("error_BadRequest");
        }
        BaseLobbyMode.instance.OpenMsg(Caption.Get("TransferAccountTitle"), context, null);
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    public void DownloadAllAssetBundles()
    {
        BaseLobbyMode.instance.OpenMsg(Caption.Get("DownloadAllAssetBundle"), Caption.Get("DownloadAllASB_Hint"), delegate(GameObject msgBox)
        {
            // Runs on CoroutineHub instead of this page, so the download is not tied to this
            // page's lifetime.
            CoroutineHub.GetInstance().StartCoroutine(downloadAllAssetBundles());
        }, null);

        ButtonSFX.ins.Click();
    }

    IEnumerator downloadAllAssetBundles()
    {
        CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().DownloadAssetBundles(false));
        BaseLobbyMode.instance.OpenWindowPage(Caption.Get("pre_download_data"), string.Empty);
        // Polls every 0.1 seconds, updating the progress bar and count text; the loop only ends
        // when DoneLoading returns true.
        while (true)
        {
            yield return new WaitForSeconds(0.1f);
            BaseLobbyMode.instance.SetWindowProgress(AssetManager.GetInstance().GetDLProgress());
            BaseLobbyMode.instance.SetWindowMsg(AssetManager.GetInstance().GetPreDownloadNumString());
            bool done = AssetManager.GetInstance().DoneLoading();
            if (done)
            {
                break;
            }
        }
        // After completion the bar is forced to full before the window closes.
        yield return new WaitForSeconds(0.5f);
        BaseLobbyMode.instance.SetWindowProgress(1f);
        BaseLobbyMode.instance.CloseWindowPage();

        BaseLobbyMode.instance.OpenMsg(Caption.Get("DownloadAllAssetBundle"), Caption.Get("Done"), null);
    }

    public void OpenLibrary()
    {
        Debug.Log("click");
        GameObject GO = GameObject.Instantiate(Resources.Load("UI/Prefab/TempSelectorBox")) as GameObject;
        // Reparenting keeps world values, so the local position and scale are reset to sit under
        // the UI camera.
        GO.transform.parent = BaseLobbyMode.instance.UICamera.transform;
        GO.transform.localPosition = new Vector3(0f, 0f, 0f);
        GO.transform.localScale = new Vector3(1f, 1f, 1f);
        // Leaves through the back button path once the selector box is shown.
        Close();
    }

    public void SwitchRandomAlly()
    {
        if (noRandomAlly <= 0)
        {
            noRandomAlly = 1;
            ButtonSFX.ins.Ok();
        }
        else
        {
            noRandomAlly = 0;
            ButtonSFX.ins.Cancel();
        }
        SwitchAllyLabel.text = Caption.Get(noRandomAlly > 0 ? "SettingTurnOff" : "SettingTurnOn");
        // Persists the flag right away, unlike volumes, which wait until close.
        ClientFlag.Set("noRandomAlly", noRandomAlly);
    }

    public void SwitchPush()
    {
        // Stopping by name first cancels a toggle still syncing, so rapid presses leave one
        // coroutine running.
        StopCoroutine("SwitchPushing");
        StartCoroutine("SwitchPushing");
    }

    private IEnumerator SwitchPushing()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        ClientData.SystemSetting setting = ClientData.instance.systemSetting;
        // The stored setting is flipped before the sync, so PushHelper sees the new value.
        setting.isEnablePush = !setting.isEnablePush;

        if (setting.isEnablePush)
        {
            ButtonSFX.ins.Ok();
        }
        else
        {
            ButtonSFX.ins.Cancel();
        }

        EnableLocalPush(setting.isEnablePush);
        ClientData.instance.SaveSystemSetting();

        IEnumerator sync = PushHelper.instance.Sync();
        while (sync.MoveNext())
        {
            yield return sync.Current;
        }

        // The label is refreshed from the stored setting only after the sync has finished.
        RefreshPushSetting();

        BaseLobbyMode.instance.CloseConnectingPage();
    }

    public void EnableLocalPush(bool b)
    {
        ClientData.SystemSetting setting = ClientData.instance.systemSetting;
        // Returns early when unchanged, so no extra save or Alarm change happens.
        if (setting.isEnableLocalPush == b) return;
        setting.isEnableLocalPush = b;
        Alarm.enable = b;
        ClientData.instance.SaveSystemSetting();
    }

    public void SaveSystemSetting()
    {
        ClientData.SystemSetting mSetting = ClientData.instance.systemSetting;
        // FloorToInt truncates, e.g. 0.756 is stored as 75 and 0.999 as 99.
        mSetting.Volumn_Background = Mathf.FloorToInt(BGVolumn.value * 100f);
        mSetting.Volumn_System = Mathf.FloorToInt(SVolumn.value * 100f);
        mSetting.Volumn_CV = Mathf.FloorToInt(CVVolumn.value * 100f);
        ClientData.instance.SaveSystemSetting();
    }

    private void RefreshPushSetting()
    {
        ClientData.SystemSetting mSetting = ClientData.instance.systemSetting;

        if (mSetting.isEnablePush)
        {
            SwitchPushLabel.text = Caption.Get("SettingTurnOn");
        }
        else
        {
            SwitchPushLabel.text = Caption.Get("SettingTurnOff");
        }
    }

    public void ChangeAvatarName()
    {
        ButtonSFX.ins.Open();
        // The input box allows 15 characters, but ChangeNameCallBack rejects names longer than 6.
        BaseLobbyMode.instance.OpenInputMsg(Caption.Get("ChangeIDTitle"), string.Format(Caption.Get("error_AvatarName_Limit"), 6) + "\n" + Caption.Get("ChangeIDTips"), ChangeNameCallBack, null, ClientData.instance.AvatarData.name, 15, false);
    }

    public void ChangeNameCallBack(GameObject go)
    {
        MessagePage mGo = go.GetComponent<MessagePage>();
        if (mGo == null)
        {
            Debug.LogWarning("Wrong type. MessagePage is missing");
            return;
        }
        // A missing input box gives an empty name, which changeAvatarName rejects.
        string mAvatarName = mGo.InputBox != null ? mGo.InputBox.label.text : string.Empty;
        if (mAvatarName.Length > 6)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), string.Format(Caption.Get("error_AvatarName_Limit"), 6), null);
            return;
        }

        StopCoroutine("changeAvatarName");
        StartCoroutine(changeAvatarName(mAvatarName));
    }

    private IEnumerator changeAvatarName(string mName)
    {
        // Empty names and names equal to the current one are refused before any server call is
        // made.
        if (string.IsNullOrEmpty(mName))
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("Error_AvatarName_empty"), null);
            yield break;
        }
        if (mName == ClientData.instance.AvatarData.name)
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("Error_AvatarName_same"), null);
            yield break;
        }

        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("avatarName", mName);

        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("ChangeAvatarName", param, SRO);
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (SRO.IsFailed)
        {
            Debug.LogWarning("ChangeAvatarName failed!!!");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + SRO.Result, null);
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        string result = SRO.Result;
        // The server reports a taken name through this result string instead of a failure.
        if (result.Equals("error_DuplicateName"))
        {
            SystemSFX.GetInstance().Play("SFX/System/cancel");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_DuplicateName"), null);
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        // Any other result is parsed as JSON and replaces the cached avatar data.
        ClientData.instance.AvatarData = JsonMapper.ToObject<AvatarObject>(SRO.Result);
        BaseLobbyMode.instance.OpenMsg(Caption.Get("ChangeIDTitle"), Caption.Get("ChangeIDMsg"), null);
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    public void EnterSpecialGift()
    {
        BaseLobbyMode.instance.OpenInputMsg(Caption.Get("EnterGiftCode"), Caption.Get("EnterGiftCodeTips"), delegate (GameObject go)
        {
            MessagePage page = go.GetComponent<MessagePage>();

            // Gift codes are limited to 12 characters by the input box.
            string code = page.InputBox.label.text;
            if (string.IsNullOrEmpty(code))
            {
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Warning"), Caption.Get("error_EmptyInput"), delegate (GameObject GO)
                {
                });
                return;
            }

            StopCoroutine("GetingSpecialGift");
            StartCoroutine(GetingSpecialGift(code));

        }, delegate (GameObject go) { }, string.Empty, 12, false);
    }

    private IEnumerator GetingSpecialGift(string code)
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("code", code);

        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator call = ServerUtil.RESTCall("GetSpecialGift", param, SRO);
        while (call.MoveNext())
        {
            yield return call.Current;
        }

        if (SRO.IsFailed)
        {
            //Error
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_WithCode", SRO.Result), null);
        }
        else
        {
            // A result that maps to a non-empty caption is shown as an error; otherwise the
            // redemption is reported as a success.
            string caption = Caption.Get(SRO.Result);
            if (!string.IsNullOrEmpty(caption))
            {
                //Error
                BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), caption, null);
            }
            else
            {
                BaseLobbyMode.instance.OpenMsg(Caption.Get("EnterGiftCode"), Caption.Get("Success"), null);
            }
        }

        // Reached on both paths, so the connecting page always closes once the call returns.
        BaseLobbyMode.instance.CloseConnectingPage();
    }

    public void Close()
    {
        // Closes through the back button so the usual page-close handling, including OnClose,
        // applies.
        goBackButton.OnIconClick();
    }
    public void GoBackOp()
    {
        BaseLobbyMode.instance.OpenMsg(Caption.Get("BackToOp"), Caption.Get("BackToOp_Msg"), delegate(GameObject go)
        {
            // After confirmation, InitPrefab is closed before scene index 1 is loaded.
            InitPrefab.Close();
            Application.LoadLevel(1);
        }, null);
    }
}
