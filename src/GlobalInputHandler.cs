using UnityEngine;
using RalnoTec;

/// <summary>
/// Handles the keys no screen object takes. It registers itself first with EscKeyDownHandler, so
/// it sees an Escape (Android back) press only when nothing opened above it claims the key; then
/// it leaves the game: through the sign-in SDK's exit page once the SDK login state is synced,
/// otherwise directly. In a battle the stage menu owns Escape, so nothing happens there.
/// </summary>
public class GlobalInputHandler : MonoBehaviour {

	static GlobalInputHandler instance;

	/// <summary>
	/// Set once the sign-in SDK reports a login; the SDK's exit page is used from then on.
	/// </summary>
	public bool IsSyncLoginState;

	public static GlobalInputHandler GetInstance()
	{
		if (instance == null)
		{
			GameObject go = new GameObject("GlobalInputHandler");
			DontDestroyOnLoad(go);
			instance = go.AddComponent<GlobalInputHandler>();
		}
		return instance;
	}

	void Awake()
	{
		if (instance == null)
		{
			instance = this;
		}
	}

	void OnEnable()
	{
		EscKeyDownHandler.RegisterDoEscKeyDownGo(gameObject);
	}

	void OnDisable()
	{
		EscKeyDownHandler.UnregisterDoEscKeyDownGo(gameObject);
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	void Update()
	{
		if (!EscKeyDownHandler.CheckEscKeyDownAndOnlyGoDo(gameObject))
		{
			return;
		}
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			return;
		}
		if (IsSyncLoginState)
		{
			GHomeUnityAPI.ExitGame();
		}
		else
		{
			Application.Quit();
		}
	}
}
