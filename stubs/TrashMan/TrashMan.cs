// Stand-in for TrashMan (object pooling): spawns copies of a prefab with Instantiate, and on despawn deactivates them and keeps them for reuse.
using System.Collections.Generic;
using UnityEngine;

public class TrashMan : MonoBehaviour
{
	public static TrashMan instance;

	/// <summary>Despawned copies waiting for reuse, by the prefab they were made from.</summary>
	static readonly Dictionary<GameObject, List<GameObject>> s_pooled = new Dictionary<GameObject, List<GameObject>>();
	/// <summary>The prefab of each spawned copy.</summary>
	static readonly Dictionary<GameObject, GameObject> s_prefabOf = new Dictionary<GameObject, GameObject>();

	void Awake()
	{
		instance = this;
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	/// <summary>A reused copy of the prefab when one was despawned, else a new one; active either way.</summary>
	public static GameObject spawn(GameObject prefab)
	{
		if (prefab == null) return null;

		List<GameObject> pool;
		if (s_pooled.TryGetValue(prefab, out pool))
		{
			while (pool.Count > 0)
			{
				GameObject reused = pool[pool.Count - 1];
				pool.RemoveAt(pool.Count - 1);
				// Copies destroyed with the recycle bin (or otherwise) are dropped.
				if (reused == null) continue;
				reused.SetActive(true);
				return reused;
			}
		}

		GameObject go = (GameObject)Instantiate(prefab);
		s_prefabOf[go] = prefab;
		return go;
	}

	/// <summary>A spawned copy is deactivated and kept under the recycle bin; any other object is destroyed.</summary>
	public static void despawn(GameObject go)
	{
		if (go == null) return;

		GameObject prefab;
		if (!s_prefabOf.TryGetValue(go, out prefab))
		{
			Destroy(go);
			return;
		}

		go.SetActive(false);
		if (instance != null)
		{
			go.transform.parent = instance.transform;
		}

		List<GameObject> pool;
		if (!s_pooled.TryGetValue(prefab, out pool))
		{
			pool = new List<GameObject>();
			s_pooled[prefab] = pool;
		}
		if (!pool.Contains(go))
		{
			pool.Add(go);
		}
	}
}
