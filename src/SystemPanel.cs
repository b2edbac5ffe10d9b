/*
 * Backs a settings panel that has background and system volume sliders, a push-notification
 * toggle, a full asset pre-download, and server lookups for a transfer ID and an invite code.
 * Saved volumes are held in ClientData.systemSetting as integers from 0 to 100, and the sliders
 * use 0 to 1. OnEnable loads the saved values into the sliders, and Close reloads them so unsaved
 * changes are dropped. Server calls are coroutines that pump a ServerUtil.RESTCall enumerator and
 * then read the ServerResponseObject it fills, with the loading panel shown for the duration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SystemPanel : MonoBehaviour
{
    public UISlider BGVolumn;
    public UISlider SVolumn;
    public UILabel PushLabel;
    public UILabel PushCaption;
	public void ChangeBackgroundVolumn()
    {
        MusicManager.setVolume(this.BGVolumn.value, 0f);
    }

    /// <summary>
    /// The system slider sets both the SFX volume and the global AudioListener volume.
    /// </summary>
    public void ChangeSystemVolumn()
    {
        SystemSFX.GetInstance().setSFXVolume(this.SVolumn.value, 0f);
        AudioListener.volume = this.SVolumn.value;
    }

    public void Close()
    {
        SystemSFX.GetInstance().Play("SFX/System/cancel", 0f);
        ClientData.SystemSetting systemSetting = ClientData.instance.systemSetting;
        // The sliders are reset from the saved integers, so moves made without SaveSystemSetting
        // are discarded.
        this.BGVolumn.value = ((float)systemSetting.Volumn_Background) / 100f;
        this.SVolumn.value = ((float)systemSetting.Volumn_System) / 100f;
        base.gameObject.SetActive(false);
        LobbyMode.instance.CloseMsgBox(null);
    }

    public void DownloadAllAssetBundles()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        base.StartCoroutine(this.downloadAllAssetBundles());
    }

    private IEnumerator downloadAllAssetBundles()
    {
        // The download runs on CoroutineHub and not on this panel, so it keeps going even if this
        // panel is disabled. Completion is polled every 0.1 s, and the window text is replaced by
        // the progress string after each poll.
        CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().DownloadAssetBundles(false));
        LobbyMode.instance.UpdateWindowObject.Message(Caption.Get("pre_download_data"), -1f);
        LobbyMode.instance.UpdateWindowObject.Open(false);
        while (true)
        {
            yield return new WaitForSeconds(0.1f);
            if (AssetManager.GetInstance().DoneLoading())
            {
                break;
            }
            LobbyMode.instance.UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), -1f);
        }
        LobbyMode.instance.UpdateWindowObject.Close();
        yield return new WaitForSeconds(0.5f);
        LobbyMode.instance.MessageBox.Show(Caption.Get("DownloadAllAssetBundle"), Caption.Get("Done"), null, false);
        yield break;
    }

    private IEnumerator GetTransformAccount()
    {
        LobbyMode.instance.LoadingPanel.Show();
        Dictionary<string, object> paramDict = new Dictionary<string, object>();
        paramDict.Add("deviceID", ClientData.instance.LocalDataCache.deviceID);
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator ienum = ServerUtil.RESTCall("GetTransferID", paramDict, SRO);
        // Each value from the REST enumerator is yielded so that Unity performs any wait it
        // returns. SRO is only read after the enumerator finishes.
        while (ienum.MoveNext())
        {
            object current = ienum.Current;
            yield return current;
        }
        if (SRO.IsFailed)
        {
            Debug.LogWarning("GetTransferID failed!!!");
            LobbyMode.instance.MessageBox.Show("Error", "Error " + SRO.IsFailed, null, false);
            LobbyMode.instance.LoadingPanel.Close();
        }
        else
        {
            string context = string.Empty;
            if (!string.IsNullOrEmpty(SRO.Result))
            {
                // On success the returned ID follows the caption on a new line, wrapped in an NGUI
                // colour tag.
                context = Caption.Get("TransferAccountContent") + "\n[FFFF66]" + SRO.Result + "[-]";
            }
            else
            {
                context = Caption.Get("error_BadRequest");
            }
            LobbyMode.instance.MessageBox.Show(Caption.Get("TransferAccountTitle"), context, null, false);
            LobbyMode.instance.LoadingPanel.Close();
        }
        yield break;
    }

    private IEnumerator gettingInviteCode()
    {
        LobbyMode.instance.LoadingPanel.Show();
        Dictionary<string, object> paramDict = new Dictionary<string, object>();
        ServerResponseObject SRO = new ServerResponseObject();
        IEnumerator ienum = ServerUtil.RESTCall("GetInviteCode", paramDict, SRO);
        while (ienum.MoveNext())
        {
            object current = ienum.Current;
            yield return current;
        }
        // The loading panel is closed before any branch runs. Failure shows the server result
        // inside error_WithCode, and an empty result counts as a bad request.
        LobbyMode.instance.LoadingPanel.Close();
        if (SRO.IsFailed)
        {
            LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), Caption.Get("error_WithCode", new string[] { SRO.Result }), null, false);
        }
        else if (string.IsNullOrEmpty(SRO.Result))
        {
            LobbyMode.instance.MessageBox.Show(Caption.Get("error_BadRequest"), SRO.Result, null, false);
        }
        else
        {
            LobbyMode.instance.MessageBox.Show(Caption.Get("InviteCode"), SRO.Result, null, false);
        }
        yield break;
    }

    public void GetInviteCode()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        base.StopCoroutine("gettingInviteCode");
        base.StartCoroutine(this.gettingInviteCode());
    }

    private void Awake()
    {
        // The sliders and push label are filled here as well as in OnEnable.
        this.OnEnable();
    }

    private void OnEnable()
    {
        ClientData.SystemSetting systemSetting = ClientData.instance.systemSetting;
        int num = systemSetting.Volumn_Background;
        int num2 = systemSetting.Volumn_System;
        this.BGVolumn.value = ((float)num) / 100f;
        this.SVolumn.value = ((float)num2) / 100f;
        this.RefreshPushSetting();
        AudioListener.volume = this.SVolumn.value;
    }

    public void SaveSystemSetting()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        LobbyMode.instance.LoadingPanel.Show();
        ClientData.SystemSetting systemSetting = ClientData.instance.systemSetting;
        // Floors the slider value into the stored integer. For example, 0.756 becomes
        // FloorToInt(75.6) = 75, which reloads as 0.75.
        systemSetting.Volumn_Background = Mathf.FloorToInt(this.BGVolumn.value * 100f);
        systemSetting.Volumn_System = Mathf.FloorToInt(this.SVolumn.value * 100f);
        ClientData.instance.SaveSystemSetting();
        LobbyMode.instance.LoadingPanel.Close();
    }

    private void Start()
    {
        this.PushCaption.text = Caption.Get("PushSetting");
    }

    private void Update()
    {
    }

    public void TransformAccount()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        base.StartCoroutine(this.GetTransformAccount());
    }

    public void OpenLibrary()
    {
        Debug.Log("click");
        GameObject item = UnityEngine.Object.Instantiate(Resources.Load("UI/Prefab/TempSelectorBox")) as GameObject;
        item.transform.parent = LobbyMode.instance.UICamera.transform;
        item.transform.localPosition = new Vector3(0f, 0f, 0f);
        item.transform.localScale = new Vector3(1f, 1f, 1f);
        // Close also plays the cancel sound and reverts any unsaved slider values.
        this.Close();
    }

    public void SwitchPush()
    {
        // The coroutine is started by name so that the StopCoroutine call with the same name can
        // cancel an earlier toggle still in progress.
        base.StopCoroutine("SwitchPushing");
        base.StartCoroutine("SwitchPushing");
    }

    private IEnumerator SwitchPushing()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        LobbyMode.instance.LoadingPanel.Show();
        ClientData.SystemSetting setting = ClientData.instance.systemSetting;
        // The flag is flipped and saved before PushHelper.Sync runs. The label is refreshed only
        // after the sync enumerator has been fully pumped.
        setting.isEnablePush = !setting.isEnablePush;
        ClientData.instance.SaveSystemSetting();
        IEnumerator ienum = PushHelper.instance.Sync();
        while (ienum.MoveNext())
        {
            object current = ienum.Current;
            yield return current;
        }
        this.RefreshPushSetting();
        LobbyMode.instance.LoadingPanel.Close();
        yield break;
    }

    private void RefreshPushSetting()
    {
        ClientData.SystemSetting systemSetting = ClientData.instance.systemSetting;
        if (systemSetting.isEnablePush)
        {
            this.PushLabel.text = Caption.Get("SettingTurnOn");
        }
        else
        {
            this.PushLabel.text = Caption.Get("SettingTurnOff");
        }
    }
}
