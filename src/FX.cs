using UnityEngine;

/// <summary>
/// Darkens the battle scene (while a skill or event plays) and lights it again, by fading the
/// scene's ambient level over the given seconds.
/// </summary>
public static class FX
{
    private const float DarkLevel = 0.35f;

    private static float fromLevel = 1.0f;
    private static float toLevel = 1.0f;
    private static float startTime;
    private static float duration;

    /// <summary>
    /// Current level from 0 (black) to 1 (normal), following the fade in progress.
    /// </summary>
    private static float Level
    {
        get
        {
            if (duration <= 0f)
                return toLevel;
            float t = Mathf.Clamp01((Time.time - startTime) / duration);
            return Mathf.Lerp(fromLevel, toLevel, t);
        }
    }

    public static void DarkScene(float time)
    {
        FadeTo(DarkLevel, time);
    }

    public static void LightScene(float time)
    {
        FadeTo(1.0f, time);
    }

    public static void LightSceneInstantly()
    {
        FadeTo(1.0f, 0f);
    }

    private static void FadeTo(float level, float time)
    {
        fromLevel = Level;
        toLevel = level;
        startTime = Time.time;
        duration = time;
    }
}
