// Stand-in for the GCM push plug-in (GCM): registration answers at once through the callbacks with a fixed local registration id; no messages arrive.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GCM
{
	const string LocalRegistrationId = "local-push-registration-id";

	static Action<string> s_onError;
	static Action<Dictionary<string, object>> s_onMessage;
	static Action<string> s_onRegistered;
	static Action<string> s_onUnregistered;
	static Action<int> s_onDeleteMessages;
	static string s_registrationId = string.Empty;

	public static void Initialize()
	{
	}

	public static void SetErrorCallback(Action<string> callback)
	{
		s_onError = callback;
	}

	public static void SetMessageCallback(Action<Dictionary<string, object>> callback)
	{
		s_onMessage = callback;
	}

	public static void SetRegisteredCallback(Action<string> callback)
	{
		s_onRegistered = callback;
	}

	public static void SetUnregisteredCallback(Action<string> callback)
	{
		s_onUnregistered = callback;
	}

	public static void SetDeleteMessagesCallback(Action<int> callback)
	{
		s_onDeleteMessages = callback;
	}

	public static bool IsRegistered()
	{
		return !string.IsNullOrEmpty(s_registrationId);
	}

	/// <summary>Empty while not registered.</summary>
	public static string GetRegistrationId()
	{
		return s_registrationId;
	}

	public static void Register(params string[] senderIds)
	{
		s_registrationId = LocalRegistrationId;
		if (s_onRegistered != null)
		{
			s_onRegistered(s_registrationId);
		}
	}

	public static void Unregister()
	{
		string old = s_registrationId;
		s_registrationId = string.Empty;
		if (s_onUnregistered != null)
		{
			s_onUnregistered(old);
		}
	}

	/// <summary>A toast is a short on-screen note; here it is logged.</summary>
	public static void ShowToast(string message)
	{
		Debug.Log("[Toast] " + message);
	}
}
