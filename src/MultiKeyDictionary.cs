/*
 * Two-level dictionary where the first key picks an inner dictionary keyed by the second key.
 */
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Reflection.Emit;

using SocketIO;
using UnityEngine;
public class MultiKeyDictionary<T1,T2,T3> : Dictionary<T1 , Dictionary<T2 , T3>>
{
	
	/// <summary>
	/// Reading an unknown first key adds and returns an empty inner dictionary, so the getter never
	/// returns null.
	/// </summary>
	public new Dictionary<T2, T3> this[T1 key]
	{
		get
		{
			if (!ContainsKey(key)) Add(key, new Dictionary<T2, T3>());
			Dictionary<T2, T3> o;
			TryGetValue(key, out o);
			return o;
		}
	}
	
	
	/// <summary>
	/// Unlike the indexer, this check adds no entries.
	/// </summary>
	public bool ContainsKey(T1 key1, T2 key2)
	{
		Dictionary<T2, T3> o;
		TryGetValue(key1, out o);
		if (o == null) return false;
		return o.ContainsKey(key2);
	}
}
