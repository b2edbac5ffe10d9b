using UnityEngine;

/// <summary>
/// The ring under a unit on the battle map, coloured by the unit's team.
/// </summary>
public class FXMarker : MonoBehaviour
{
    public Color[] teamColors = new Color[] { Color.blue, Color.green, Color.yellow, Color.red };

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
