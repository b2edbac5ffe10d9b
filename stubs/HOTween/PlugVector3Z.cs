// Stand-in for HOTween (Holoville.HOTween.Plugins): tweens only the z of a Vector3 member.
namespace Holoville.HOTween.Plugins
{
	public class PlugVector3Z : PlugVector3Axis
	{
		public PlugVector3Z(float p_endVal) : base(2, p_endVal)
		{
		}
	}
}
