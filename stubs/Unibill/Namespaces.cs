// Stand-in for Unibill (the store-billing plug-in): its namespaces, which the code imports but takes no type from.
namespace Unibill
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace Unibill.Impl
{
	internal static class NamespacePlaceholder
	{
	}
}
