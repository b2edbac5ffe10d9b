// Stand-in for the NGUI library: TweenColor, a tween of a widget's colour (its inspector values are not here).
public class TweenColor : UITweener
{
}
