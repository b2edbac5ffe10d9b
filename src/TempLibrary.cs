/*
 * Opens an event whose id is read from Label's text. When the global config flag isUseAssetBundle
 * is "true", the event's assets are preloaded first. It then creates an EventMode object under the
 * UI camera and loads the event into it.
 */
using System;
using System.Collections;
using UnityEngine;

public class TempLibrary : MonoBehaviour
{
    public UIInput InputBox;
    public SNSPanel Parent;
    public UILabel Label;
    public UIButton ConfirmButton;
    private string eventID = string.Empty;

    public void Confirm()
    {
        this.eventID = this.Label.text;
        Debug.Log("confirm " + this.eventID);
        if (SystemConfig.instance.global.ContainsKey("isUseAssetBundle") && (SystemConfig.instance.global["isUseAssetBundle"] == "true"))
        {
            // The preload enumerator is drained in a single frame, so any waits it yields are
            // skipped and not waited on.
            IEnumerator enumerator = AssetManager.GetInstance().PreLoadAllInEvent("Event/" + this.eventID, false);
            while (enumerator.MoveNext())
            {
            }
        }
        GameObject item = UnityEngine.Object.Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;
        item.transform.parent = BaseLobbyMode.instance.UICamera.transform.parent;
        item.transform.localScale = new Vector3(1f, 1f, 1f);
        item.transform.parent = BaseLobbyMode.instance.UICamera.transform;
        item.transform.localPosition = new Vector3(0f, 0f, 0f);
        // Load runs only after the object is parented under the UI camera with unit scale and zero
        // position.
        item.GetComponent<EventMode>().Load(this.eventID);
    }

    private void Start()
    {
    }

    private void Update()
    {
    }
}
