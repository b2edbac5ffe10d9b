using UnityEngine;

/// <summary>
/// The ring under a unit on the battle map, coloured by the unit's team.
/// </summary>
public class FXMarker : MonoBehaviour
{
    public Color[] teamColors = new Color[] { new Color(0f, 0f, 1f, 1f), new Color(0f, 1f, 0f, 1f), new Color(1f, 1f, 0f, 1f), new Color(1f, 0f, 0f, 1f) };

    private int team;
    public int Team
    {
        get { return team; }
        set
        {
            team = value;
            if (renderer != null && team >= 0 && team < teamColors.Length)
                renderer.material.color = teamColors[team];
        }
    }
}
