// Stand-in for the Unity engine (UnityEngine): AudioSource and AudioListener; nothing is played.
namespace UnityEngine
{
	public class AudioSource : Behaviour
	{
		public bool ignoreListenerVolume;
	}

	public static class AudioListener
	{
		public static float volume = 1f;
	}
}
