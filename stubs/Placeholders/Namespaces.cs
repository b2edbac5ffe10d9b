// Stand-in for libraries that the code only names in using lines (JsonFx, TinyJSON, MiniJSON, Photon): empty namespaces.
namespace JsonFx.Json
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace TinyJSON
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace MiniJSON
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace ExitGames.Client.Photon
{
	internal static class NamespacePlaceholder
	{
	}
}
