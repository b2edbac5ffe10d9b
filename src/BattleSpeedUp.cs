using UnityEngine;

/// <summary>
/// The battle's speed button: normal or double speed, kept for the rest of the session.
/// SetTimeScale applies the chosen speed to the engine's time scale.
/// </summary>
public class BattleSpeedUp : MonoBehaviour
{
    private static BattleSpeedUp ins;
    private static bool speedUp = false;

    public float fastScale = 2.0f;
    public UISprite icon;
    public string normalSprite = "btn_speed_1";
    public string fastSprite = "btn_speed_2";

    public static BattleSpeedUp GetInstance()
    {
        return ins;
    }

    void Awake()
    {
        ins = this;
    }

    void OnDestroy()
    {
        if (ins == this)
            ins = null;
        // Leaving the battle always returns the engine to normal speed.
        Time.timeScale = 1.0f;
    }

    public void SetTimeScale()
    {
        Time.timeScale = speedUp ? fastScale : 1.0f;
        if (icon != null)
            icon.spriteName = speedUp ? fastSprite : normalSprite;
    }

    void OnClick()
    {
        speedUp = !speedUp;
        SetTimeScale();
    }
}
