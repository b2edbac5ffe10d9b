// Stand-in for HOTween (Holoville.HOTween.Plugins): tweens only the x of a Vector3 member.
namespace Holoville.HOTween.Plugins
{
	public class PlugVector3X : PlugVector3Axis
	{
		public PlugVector3X(float p_endVal) : base(0, p_endVal)
		{
		}
	}
}
