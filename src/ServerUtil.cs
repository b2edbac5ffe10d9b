// Calls to the game server.
//
// Wire format (the game server stand-in answers the same):
//   request : POST <host><Name>, where <host> is
//             "<game_server_protocol>://<game_server_address>:<game_server_port>/" from
//             SystemConfig.instance.global (Biller passes its own host, same form), and <Name> is
//             the call's name, e.g. POST http://127.0.0.1:8765/GetAvatarData
//   body    : UTF-8 JSON {"uid": "<UID of the last successful login, or empty>",
//                         "param": {<the call's params, written by LitJson>}}
//             e.g. {"uid":"u1","param":{"UID":"u1","op":2}}; enums go as numbers, lists as arrays.
//   answer  : HTTP 200, UTF-8 JSON {"error": "", "result": "<text>"}. "result" is a string: the
//             JSON text the caller parses with JsonMapper.ToObject, or a plain value ("ok",
//             "true", "not_enough_ap", ...). (A result sent as a JSON object/array is taken as its
//             JSON text.)
//   error   : HTTP 200, {"error": "<code or caption key>", "result": "<optional payload>"}, e.g.
//             {"error":"-2","result":""} for a login without an account, or
//             {"error":"error_HasGuild","result":""}. IsFailed = true, Status.error = error,
//             Result = result when not empty, else error.
//   no answer, an HTTP status other than 2xx, or an answer that is not such a JSON object:
//             IsFailed = true, IsDisconnect = true, Result = "errorConnectFail".
// Login: LoginProcessing(uid) is the call "Login" with {"UID": uid}; its success makes IsLogin()
// true and puts that uid in the "uid" field of every later call.
// Offline: with isOfflineState "true" (and isMockServerFileStatic present) the answers come from
// ServerRecorder instead of the network; when the configuration carries canRecordSameFunction
// (with isOfflineState and isMockServerFileStatic) each successful online answer is recorded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;
using UnityEngine;

public static class ServerUtil
{
	private static bool isLogin = false;
	private static string loginUID = string.Empty;

	/// <summary>
	/// Calls the game server named by the configuration.
	/// </summary>
	public static IEnumerator RESTCall(string name, Dictionary<string, object> param, ServerResponseObject sro)
	{
		return Call(null, name, param, sro);
	}

	/// <summary>
	/// Calls a server at host ("http://address:port/").
	/// </summary>
	public static IEnumerator RESTCall(string host, string name, Dictionary<string, object> param, ServerResponseObject sro)
	{
		return Call(host, name, param, sro);
	}

	/// <summary>
	/// Logs in with uid; on success later calls carry it and IsLogin() is true. Status.error "-2"
	/// means there is no account for uid.
	/// </summary>
	public static IEnumerator LoginProcessing(string uid, ServerResponseObject sro)
	{
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", uid);
		IEnumerator e = Call(null, "Login", param, sro);
		while (e.MoveNext())
		{
			yield return e.Current;
		}
		if (!sro.IsFailed)
		{
			isLogin = true;
			loginUID = uid;
		}
	}

	public static bool IsLogin()
	{
		return isLogin;
	}

	/// <summary>
	/// "http" or "https", as the configuration says (http when it does not).
	/// </summary>
	public static string GetServerProtocol()
	{
		string protocol;
		if (SystemConfig.instance.global.TryGetValue("game_server_protocol", out protocol) && !string.IsNullOrEmpty(protocol))
		{
			return protocol;
		}
		return "http";
	}

	private static string GetServerHost()
	{
		Dictionary<string, string> global = SystemConfig.instance.global;
		string address;
		string port;
		global.TryGetValue("game_server_address", out address);
		global.TryGetValue("game_server_port", out port);
		string host = GetServerProtocol() + "://" + (string.IsNullOrEmpty(address) ? "127.0.0.1" : address);
		if (!string.IsNullOrEmpty(port))
		{
			host += ":" + port;
		}
		return host + "/";
	}

	private static bool IsOn(string key)
	{
		string value;
		return SystemConfig.instance.global.TryGetValue(key, out value) && value == "true";
	}

	// ServerRecorder reads these keys with the indexer.
	private static bool RecorderConfigured()
	{
		Dictionary<string, string> global = SystemConfig.instance.global;
		return global.ContainsKey("isOfflineState") && global.ContainsKey("isMockServerFileStatic");
	}

	// The body of a call runs on the first MoveNext, so params added after RESTCall returned
	// are still sent.
	private static IEnumerator Call(string host, string name, Dictionary<string, object> param, ServerResponseObject sro)
	{
		string paramJson = param == null ? "{}" : JsonMapper.ToJson(param);

		if (IsOn("isOfflineState") && RecorderConfigured())
		{
			string recorded = ServerRecorder.Get(name, paramJson);
			if (string.IsNullOrEmpty(recorded))
			{
				SetDisconnect(sro);
			}
			else
			{
				SetSuccess(sro, recorded);
			}
			yield break;
		}

		string url = (host ?? GetServerHost()) + name;
		Dictionary<string, object> envelope = new Dictionary<string, object>();
		envelope.Add("uid", loginUID);
		envelope.Add("param", param ?? new Dictionary<string, object>());
		string body = JsonMapper.ToJson(envelope);
		WWW request = new WWW(url, Encoding.UTF8.GetBytes(body));
		yield return request;

		if (request.error != null)
		{
			Debug.LogWarning("RESTCall " + name + " failed: " + request.error);
			SetDisconnect(sro);
			yield break;
		}

		string error;
		string result;
		if (!ReadAnswer(request.text, out error, out result))
		{
			Debug.LogWarning("RESTCall " + name + ": unreadable answer");
			SetDisconnect(sro);
			yield break;
		}

		if (!string.IsNullOrEmpty(error))
		{
			sro.IsFailed = true;
			sro.IsDisconnect = false;
			sro.Status.error = error;
			sro.Status.result = result;
			sro.Result = string.IsNullOrEmpty(result) ? error : result;
			yield break;
		}

		SetSuccess(sro, result);
		if (SystemConfig.instance.global.ContainsKey("canRecordSameFunction") && RecorderConfigured())
		{
			ServerRecorder.Add(name, paramJson, result);
		}
	}

	private static bool ReadAnswer(string text, out string error, out string result)
	{
		error = string.Empty;
		result = string.Empty;
		JsonData answer;
		try
		{
			answer = JsonMapper.ToObject(text);
		}
		catch (Exception)
		{
			return false;
		}
		if (answer == null || !answer.IsObject)
		{
			return false;
		}
		error = AsText(answer, "error");
		result = AsText(answer, "result");
		return true;
	}

	private static string AsText(JsonData answer, string key)
	{
		if (!answer.ContainsKey(key) || answer[key] == null)
		{
			return string.Empty;
		}
		JsonData value = answer[key];
		if (value.IsString)
		{
			return (string)value;
		}
		if (value.IsObject || value.IsArray)
		{
			return value.ToJson();
		}
		if (value.IsBoolean)
		{
			return (bool)value ? "true" : "false";
		}
		return value.ToString();
	}

	private static void SetSuccess(ServerResponseObject sro, string result)
	{
		sro.IsFailed = false;
		sro.IsDisconnect = false;
		sro.Status.error = string.Empty;
		sro.Status.result = result;
		sro.Result = result;
	}

	private static void SetDisconnect(ServerResponseObject sro)
	{
		sro.IsFailed = true;
		sro.IsDisconnect = true;
		sro.Status.error = "errorConnectFail";
		sro.Status.result = string.Empty;
		sro.Result = "errorConnectFail";
	}
}
