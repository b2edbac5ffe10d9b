using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Decides which open object answers the Escape (Android back) key. Objects register while they
/// are open; only the one registered last acts on a press, so a dialog on top of a page takes the
/// key and the page under it does not.
/// </summary>
public static class EscKeyDownHandler {

	private static List<GameObject> stack = new List<GameObject>();

	/// <summary>
	/// Puts go on top. Registering again moves it back to the top.
	/// </summary>
	public static void RegisterDoEscKeyDownGo(GameObject go)
	{
		if (go == null)
		{
			return;
		}
		stack.Remove(go);
		stack.Add(go);
	}

	public static void UnregisterDoEscKeyDownGo(GameObject go)
	{
		stack.Remove(go);
	}

	/// <summary>
	/// True in the frame Escape goes down, for the topmost registered object only. Objects
	/// destroyed without unregistering are dropped first.
	/// </summary>
	public static bool CheckEscKeyDownAndOnlyGoDo(GameObject go)
	{
		if (!Input.GetKeyDown(KeyCode.Escape))
		{
			return false;
		}
		stack.RemoveAll(x => x == null);
		if (stack.Count == 0)
		{
			return false;
		}
		return stack[stack.Count - 1] == go;
	}
}
