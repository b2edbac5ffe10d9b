// Stand-in for HOTween (Holoville.HOTween.Core): the callback type of a tween's events.
namespace Holoville.HOTween.Core
{
	public static class TweenDelegate
	{
		public delegate void TweenCallback();
	}
}
