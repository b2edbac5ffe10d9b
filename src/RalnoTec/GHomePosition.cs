namespace RalnoTec
{
    /// <summary>
    /// Where the sign-in SDK shows its floating icon, sent to the SDK as an int. The game names no
    /// position (ShowFloatIcon has no caller).
    /// </summary>
    public enum GHomePosition
    {
    }
}
