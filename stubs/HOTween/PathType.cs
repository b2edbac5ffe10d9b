// Stand-in for HOTween (Holoville.HOTween.Plugins): how a path plug-in joins its points.
namespace Holoville.HOTween.Plugins
{
	public enum PathType
	{
		Linear,
		Curved,
	}
}
