// Stand-in for the NGUI library: UIScrollBar, the bar that shows and sets a scroll view's position.
public class UIScrollBar : UISlider
{
}
