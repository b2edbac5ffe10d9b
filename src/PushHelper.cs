/*
 * Keeps the device's push registration in line with the push setting stored in ClientData, then
 * mirrors that setting to the server. The first PushHelper to start becomes the static instance,
 * installs logging callbacks on GCM and runs Sync, which runs SyncPuchService before SyncServer so
 * the server is sent the PushID just saved locally. SyncPuchService toggles registration until GCM
 * agrees with setting.isEnablePush or the wait runs out, then stores a changed registration id.
 * SyncServer waits for user data, fetches the server's push data and sends the local values only
 * when a field differs.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Saga.JsonUtils;
using LitJson;
/// <summary>
/// 寄送Push相關功能
/// </summary>
public class PushHelper : MonoBehaviour 
{
    public static PushHelper instance = null;

    void Start() 
    {
        // Only the first instance to start runs Init and Sync; later instances return before
        // either.
        if (instance == null)
            instance = this;
        else
            return; 

		Init();

        // A coroutine started by name can only be stopped by that same name, so both calls use
        // "Sync".
        StopCoroutine("Sync");
        StartCoroutine("Sync");
	}

    public IEnumerator Sync()
    {
        // Sync PushService
        IEnumerator e4 = SyncPuchService();
        // Stepping the inner enumerator by hand passes each yielded value, such as WaitForSeconds,
        // on to Unity, so the nested waits still take effect.
        while (e4.MoveNext())
            yield return e4.Current;

        // Sync Client Data To Server
        IEnumerator e = SyncServer();
        while (e.MoveNext())
            yield return e.Current;
    }

    void Update() 
    {
        
    }

    /// <summary>
    /// The delegates live in static fields and are built once; Init registers the same instances
    /// again on every call.
    /// </summary>
    static Action<string> actAlert = null;
    static Action<Dictionary<string, object>> actMessage = null;
    static Action<string> actRegistered = null;
    static Action<string> actUnregistered = null;
    static Action<int> actDeleteMessages = null;

    static void Init() 
    {
        GCM.Initialize();

        if (actAlert == null) 
        {
            actAlert = (errorId) =>
            {
                Debug.Log("Error!!! " + errorId);
                GCM.ShowToast("Error!!!");
            };
        }
        GCM.SetErrorCallback(actAlert);

        if (actMessage == null)
        {
            actMessage = (table) =>
            {
                GCM.ShowToast("Message!!!");

                string text = "Message: " + System.Environment.NewLine;
                // One log entry lists each key=value pair of the message payload on its own line.
                foreach (var key in table.Keys)
                {
                    text += key + "=" + table[key] + System.Environment.NewLine;
                }
                Debug.Log(text);
            };
        }
        GCM.SetMessageCallback(actMessage);

        if (actRegistered == null)
        {
            actRegistered = (registrationId) =>
            {
                Debug.Log("Registered!!! " + registrationId);
                GCM.ShowToast("Registered!!!");

                string output = "Register: " + registrationId;
                Debug.Log(output);
            };
        }
        GCM.SetRegisteredCallback(actRegistered);

        if (actUnregistered == null)
        {
            actUnregistered = (registrationId) =>
            {
                Debug.Log("Unregistered!!! " + registrationId);
                GCM.ShowToast("Unregistered!!!");
            };
        }
        GCM.SetUnregisteredCallback(actUnregistered);

        if (actDeleteMessages == null)
        {
            actDeleteMessages = (total) =>
            {
                Debug.Log("DeleteMessages!!! " + total);
                GCM.ShowToast("DeleteMessaged!!!");
            };
        }
        GCM.SetDeleteMessagesCallback(actDeleteMessages);
    }

    static bool IsRegistered() 
    {
        return GCM.IsRegistered(); // if enable push return true;
    }

    static void Register() 
    {
        string[] senderIds = new string[] { "YOUR_GCM_SENDER_ID" };
        GCM.Register(senderIds);
    }

    static void Unregister()
    {
        GCM.Unregister();
    }


    IEnumerator SyncPuchService() // Sync the register state with controller setting
    {
        ClientData.SystemSetting setting = ClientData.instance.systemSetting;
        float accSec = 0f;
        // Each pass waits one second, so accSec > maxSec first holds after the sixth wait (6 >
        // 5.1), allowing at most six Register or Unregister calls.
        float maxSec = 5.1f;

        // In the editor the sync ends here, leaving the stored PushID untouched.
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
            yield break;

        // 等待PuchService
        while (IsRegistered() != setting.isEnablePush)
        {
            // The request is repeated every second for as long as the registration state still
            // disagrees with the setting.
            if(setting.isEnablePush)
                Register();
            else
                Unregister();

            yield return new WaitForSeconds(1f);
            accSec += 1f;
            if (accSec > maxSec)
            {
                Debug.LogWarning("time out");
                // On timeout the method returns without updating PushID.
                yield break;
            }
        }

        // 接收PushID
        if (GetRegisterId() != setting.PushID)
        {
            // The setting is saved only when the id changed, so an unchanged id causes no write.
            setting.PushID = GetRegisterId();
            ClientData.instance.SaveSystemSetting();
        }
        yield break;
    }

    static IEnumerator SyncServer() 
    {
        // Waits with no time limit, checking once per second, until user data exists.
        while (ClientData.instance.UserData == null)
        {
            yield return new WaitForSeconds(1f);
        }

        ClientData.SystemSetting setting = ClientData.instance.systemSetting;
        ServerResponseObject respond = new ServerResponseObject();
        IEnumerator e = ServerUtil.RESTCall("GetPushData",
            new Dictionary<string, object>(),
            respond);
        while (e.MoveNext())
            yield return e.Current;
        // If the fetch fails, no local or server data is changed.
        if (respond.IsFailed) yield break;

        ClientData.instance.pushDataObject = JsonMapper.ToObject<ClientData.PushDataObject>(respond.Result);
        ClientData.PushDataObject pushObj = ClientData.instance.pushDataObject;
        // The server is updated only when any of the three fields differs from its copy.
        if (setting.PushID != pushObj.PushID
        ||  setting.isPushSetToServer != pushObj.isPushSetToServer
        ||  setting.isEnablePush != pushObj.isEnablePush)
        {
            ClientData.PushDataObject newPushObj = new ClientData.PushDataObject();
            newPushObj.PushID = setting.PushID;
            newPushObj.isEnablePush = setting.isEnablePush;
            newPushObj.isPushSetToServer = setting.isPushSetToServer;

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("pushData", JsonMapper.ToJson(newPushObj));
            // The platform is sent together with the push data in the same request.
            param.Add("platform", Application.platform);

            respond = new ServerResponseObject();
            e = ServerUtil.RESTCall("SetPushData",
                param,
                respond);
            while (e.MoveNext())
                yield return e.Current;
            if (respond.IsFailed) yield break;

            // The SetPushData reply replaces the cached server copy.
            ClientData.instance.pushDataObject = JsonMapper.ToObject<ClientData.PushDataObject>(respond.Result);
        }

        yield break;
    }

    string GetRegisterId()
    {
        return GCM.GetRegistrationId();
    }
}
