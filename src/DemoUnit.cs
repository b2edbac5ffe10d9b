/// <summary>
/// The units walking on the title screen; isStop halts them once account creation begins.
/// </summary>
public static class DemoUnit
{
    public static bool isStop = false;
}
