using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The engine stand-in keeps one world, as Unity does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestSetup
{
	// The game and the server stand-in find Resources/ and their data by walking up from the working
	// folder: run the tests from the checkout, wherever the build put them.
	[ModuleInitializer]
	internal static void Init()
	{
		Directory.SetCurrentDirectory(Checkout());
	}

	static string Checkout([CallerFilePath] string path = null)
	{
		return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", ".."));
	}
}
