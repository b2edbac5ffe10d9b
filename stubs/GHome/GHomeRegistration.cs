// Stand-in for the GHome sign-in SDK (com.snda.ghome.sdk): routes its Java class name to the C# stand-in when the Stubs assembly loads.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GHomeSdk
{
	internal static class GHomeRegistration
	{
#pragma warning disable CA2255 // the registration must happen without the game's code calling it
		[ModuleInitializer]
#pragma warning restore CA2255
		internal static void Register()
		{
			AndroidJavaObject.Register("com.snda.ghome.sdk.GHome", () => GHome.getInstance());
		}
	}
}
