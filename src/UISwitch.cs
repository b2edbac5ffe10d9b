/*
 * Shows or hides this object in Awake from the master data's homeButtonSwitch entry for key; a
 * missing key means shown, and missing client or master data leaves it unchanged.
 */
using UnityEngine;

public class UISwitch : MonoBehaviour
{
    [SerializeField]
    string key;

    void Awake()
    {
        if (ClientData.instance == null || ClientData.GetMasterData() == null)
        {
            return;
        }

        ClientData.MasterDataSwitcher masterData = ClientData.GetMasterData();

        bool result = true;
        if (!masterData.homeButtonSwitch.TryGetValue(key, out result))
        {
            result = true;
        }

        gameObject.SetActive(result);
    }

    void Start()
    {

    }

    void Update()
    {

    }
}
