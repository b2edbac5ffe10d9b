// Stand-in for HOTween (Holoville.HOTween.Plugins): tweens only the y of a Vector3 member.
namespace Holoville.HOTween.Plugins
{
	public class PlugVector3Y : PlugVector3Axis
	{
		public PlugVector3Y(float p_endVal) : base(1, p_endVal)
		{
		}
	}
}
