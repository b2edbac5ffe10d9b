/*
 * Stores color channels as integers that default to 255, which is opaque white. GetColor divides
 * each channel by 255 to build a Unity Color.
 */
using UnityEngine;

public class JsonColor
{
    public int r = byte.MaxValue;

    public int g = byte.MaxValue;

    public int b = byte.MaxValue;

    public int a = byte.MaxValue;

    /// <summary>
    /// No clamping is applied, so a channel of 510 becomes 2.0 and a channel of 0 becomes 0.
    /// </summary>
    public Color GetColor()
    {
        Color result;
        result.r = (float)this.r / 255f;
        result.g = (float)this.g / 255f;
        result.b = (float)this.b / 255f;
        result.a = (float)this.a / 255f;
        return result;
    }
}
