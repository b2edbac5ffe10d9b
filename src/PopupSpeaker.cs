using System.Collections;
using UnityEngine;

/// <summary>
/// A unit standing in the lobby that now and then says one of its gossip lines (from its dialog
/// file, see BattleSpeaker) in a bubble over its head.
/// </summary>
public class PopupSpeaker : MonoBehaviour
{
    public int UnitID;
    public float liveSeconds = 6f;

    public IEnumerator Speak()
    {
        BattleSpeaker.Lines lines = BattleSpeaker.Load(UnitID);
        if (lines == null)
            yield break;

        string line = BattleSpeaker.GetDialog(lines.gossip);
        if (string.IsNullOrEmpty(line) || Popup.waitAndBlockPop)
            yield break;

        Transform layer = (LobbyMode.instance != null && LobbyMode.instance.PopupLayer != null) ? LobbyMode.instance.PopupLayer.transform : transform.parent;
        Popup.Show(Caption.Get("unit_" + UnitID), line, transform, layer, liveSeconds);
        yield return new WaitForSeconds(liveSeconds);
    }
}
