using UnityEngine;

/// <summary>
/// Gives a unit's greeting (from its dialog file, see BattleSpeaker) for the team and shop pages.
/// </summary>
public class GreetingSpeaker : MonoBehaviour
{
    public int UnitID;
    private BattleSpeaker.Lines lines;

    public void Init()
    {
        lines = BattleSpeaker.Load(UnitID);
    }

    /// <summary>
    /// A random greeting, or an empty string when the unit has none.
    /// </summary>
    public string GetGreetingMsg()
    {
        if (lines == null)
            return string.Empty;
        return BattleSpeaker.GetDialog(lines.greeting);
    }
}
