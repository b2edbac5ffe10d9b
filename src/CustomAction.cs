/*
 * Routes named custom messages through the socket's "talk" channel and hands incoming ones to
 * registered callbacks. Call packs the name and the parameters into base64 JSON under "msg".
 * OnAction is subscribed by Enable; it unpacks that payload, picks the callback by name and passes
 * the remaining fields on as the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;
using UnityEngine;

public class CustomAction
{

	private class Response
	{
		public string msg;
	}

	private const string DefinedKey = "__DefinedType";

	private string customType = "talk";

	private Dictionary<string,Action<SocketUtil.SocketResponse>> dict = new Dictionary<string,Action<SocketUtil.SocketResponse>> ();

	public CustomAction ()
	{
	}

	/// <summary>
	/// The first callback registered for a name wins; later registrations under the same name are
	/// ignored.
	/// </summary>
	public void Add (string name, Action<SocketUtil.SocketResponse> callback)
	{
		if (!dict.ContainsKey (name)) {
			dict.Add (name, callback);
		}
	}

	public IEnumerator Call (string name, Dictionary<string,string> param, SocketUtil.SocketResponse res)
	{
		//json handle
		Dictionary<string,string> tObj = new Dictionary<string,string> ();

		tObj [DefinedKey] = name;

		foreach (KeyValuePair<string,string> p in param) {
			tObj [p.Key] = p.Value;

		}

		// The caller's dictionary is changed: its "msg" entry is overwritten with the packed
		// payload.
		param ["msg"] = Convert.ToBase64String (Encoding.UTF8.GetBytes (JsonMapper.ToJson (tObj)));

		IEnumerator e = SocketUtil.Call (customType, param, res);
		while (e.MoveNext()) {
			yield return e.Current;
		}
	}

	private void OnAction (SocketUtil.SocketResponse res)
	{
		CustomAction.Response data = JsonMapper.ToObject<CustomAction.Response> (res.result);
		data.msg = Encoding.UTF8.GetString (Convert.FromBase64String (data.msg));

		

		Dictionary<string,string> tObj = JsonMapper.ToObject<Dictionary<string,string>> (data.msg);

		// A message whose name has no callback is dropped. Otherwise the name key is removed, so
		// the callback sees only the sender's fields.
		if (dict.ContainsKey (tObj[DefinedKey])) {
			var action = dict [tObj[DefinedKey]];
			tObj.Remove (DefinedKey);
			res.result = JsonMapper.ToJson(tObj);
			action(res);
		}
	}

	public void Enable (bool b)
	{
		if (b) {
			SocketUtil.AddAction (customType, OnAction);
		} else {
			SocketUtil.RemoveAction (customType, OnAction);
		}
	}

	public static string ToJsonBase64 (object obj)
	{
		return Convert.ToBase64String (Encoding.UTF8.GetBytes (JsonMapper.ToJson (obj)));
	}

	public static T FromJsonBase64<T> (string str)
	{
		return JsonMapper.ToObject<T> (Encoding.UTF8.GetString (Convert.FromBase64String (str)));
	}
}
