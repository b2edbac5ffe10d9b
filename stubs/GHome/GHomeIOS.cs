// Stand-in for the GHome sign-in SDK's iOS bridge: only the initialized flag that the game sets and reads.
public class GHomeIOS
{
	static GHomeIOS instance;

	public bool _isInitialized;

	public static GHomeIOS GetInstance()
	{
		if (instance == null)
			instance = new GHomeIOS();
		return instance;
	}
}
