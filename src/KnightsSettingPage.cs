/// <summary>
/// Page "/knightssetting/": the guild's settings, opened from the guild info page.
/// </summary>
public class KnightsSettingPage : UIFramePage
{
}
