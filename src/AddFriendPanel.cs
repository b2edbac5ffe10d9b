/*
 * Sends a friend request to a target user. Enabling the panel shows a tip built from the target's
 * name and level, and Send posts the typed message to the server and reports the outcome in a
 * message box. doneCallback is handed to whichever box is shown, and Cancel calls it with null.
 * The isLobbyMode flag picks the lobby or stage message box and decides whether a loading panel
 * appears.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AddFriendPanel : MonoBehaviour {
    public UIInput InputBox;
    public SNSPanel Parent;
    public UILabel Label;

    public string TargetName;
    public string TargetUID;
    public int TargetLv;

    MessageBox msgBox;

    public MessageBox.Callback doneCallback;

    public bool isLobbyMode = true;

    // Use this for initialization
    void Start() {

    }

    // Update is called once per frame
    void Update() {

    }
    void OnEnable()
    {
        // TargetName and TargetLv must be set before the panel is enabled, because the tip is
        // built here.
        Label.text = string.Format(LanguageLoader.GetInstance().GetCaption("AddFriendTip"), TargetName,TargetLv);
        SystemSFX.GetInstance().Play("SFX/System/tip");
        msgBox = isLobbyMode ? LobbyMode.instance.MessageBox : StageMode.instance.MsgBox;
    }

    public void Send() {
        SystemSFX.GetInstance().Play("SFX/System/ok");
        // Runs on the shared coroutine hub because the request deactivates this panel partway
        // through, and Unity stops coroutines on inactive objects.
        CoroutineHub.GetInstance().StartCoroutine(adding());
    }

    public void Cancel() {
        gameObject.SetActive(false);
        InputBox.value = string.Empty;
        SystemSFX.GetInstance().Play("SFX/System/cancel");
        if (doneCallback != null) {
            doneCallback(null);
        }
    }

    IEnumerator adding() {
        if (isLobbyMode) {
            LobbyMode.instance.LoadingPanel.Show();
        }
        msgBox = isLobbyMode ? LobbyMode.instance.MessageBox : StageMode.instance.MsgBox;
        var param = new Dictionary<string, object>();
        param.Add("owner", ClientData.instance.LocalDataCache.seqID);
        param.Add("target", TargetUID);
        param.Add("message", InputBox.value);

        var SRO = new ServerResponseObject();
        // The REST call is stepped by hand, forwarding each yield, so it has finished before the
        // response is read.
        var call = ServerUtil.RESTCall("Invite", param, SRO);
        while (call.MoveNext()) yield return call.Current;
        if (isLobbyMode) {
            LobbyMode.instance.LoadingPanel.Close();
        }
        // On failure the panel stays open. When a response arrives the panel closes: result "2"
        // and result "1" are shown as errors, and any other value is shown as success.
        if (SRO.IsFailed) {
            msgBox.Show(Caption.Get("Net_Error"), Caption.Get("Cant_Send_Msg"), doneCallback, false);
        }
        else {
            var result = SRO.Result;
            this.gameObject.SetActive(false);
            if (result=="2") {
                msgBox.Show(Caption.Get("Error"), Caption.Get("CanNotBefriendSelf"), doneCallback, false);
            } else if (result == "1") {
                msgBox.Show(Caption.Get("Error"), Caption.Get("BefriendWaitForReply"), doneCallback, false);
            }
            else {
                Debug.Log(result);
                msgBox.Show(Caption.Get("Success"), Caption.Get("FriendRequestSent"), doneCallback,false);
            }
        }
    }
}
