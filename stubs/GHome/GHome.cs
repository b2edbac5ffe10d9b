// Stand-in for the GHome sign-in SDK (Java class com.snda.ghome.sdk.GHome), reached through the engine's Android bridge:
// it signs in at once as the account in ghome.json, and takes no payment.
using UnityEngine;

namespace GHomeSdk
{
	internal sealed class GHome
	{
		/// <summary>Code the SDK answers when the channel does not offer an operation.</summary>
		const int CodeNotSupported = -10869613;
		/// <summary>Code the SDK answers when a payment was not made.</summary>
		const int CodePayFailed = -1;

		static readonly GHome s_instance = new GHome();

		public static GHome getInstance()
		{
			return s_instance;
		}

		public void initialize(object activity, string gameId, AndroidJavaProxy callback)
		{
			Answer(callback, 0, "initialized", null);
		}

		/// <summary>Signs in as the account in ghome.json: the data holds its userid and ticket.</summary>
		public void login(object activity, AndroidJavaProxy callback)
		{
			GHomeSettings settings = GHomeSettings.Current;
			Answer(callback, 0, "login success", new string[] { "userid", settings.userid, "ticket", settings.ticket });
		}

		public void logout(object activity, AndroidJavaProxy callback)
		{
			Answer(callback, 0, "logout success", null);
		}

		/// <summary>No payment is taken, so every order answers that it was not paid.</summary>
		public void pay(object activity, string orderId, string areaId, string productId, string extend, AndroidJavaProxy callback)
		{
			Answer(callback, CodePayFailed, "payment not completed", new string[] { "orderid", orderId });
		}

		public void getAreaConfig(object activity, AndroidJavaProxy callback)
		{
			Answer(callback, CodeNotSupported, "not supported", null);
		}

		public void getProductConfig(object activity, AndroidJavaProxy callback)
		{
			Answer(callback, CodeNotSupported, "not supported", null);
		}

		public void getTicket(object activity, string appId, string areaId, AndroidJavaProxy callback)
		{
			GHomeSettings settings = GHomeSettings.Current;
			Answer(callback, 0, "success", new string[] { "userid", settings.userid, "ticket", settings.ticket });
		}

		public void scanQRCode(object activity, string extend, AndroidJavaProxy callback)
		{
			Answer(callback, CodeNotSupported, "not supported", null);
		}

		public void loginArea(object activity, string areaId)
		{
		}

		public void showFloatIcon(object activity, bool show, int position)
		{
		}

		/// <summary>Every extended command (role data, exit page) is accepted.</summary>
		public void doExtend(object activity, int command, object data, AndroidJavaProxy callback)
		{
			Answer(callback, 0, "success", null);
		}

		public string getChannelCode()
		{
			return GHomeSettings.Current.channelCode;
		}

		/// <summary>Calls the proxy's callback(code, message, data) on the next frame, data a map of the given key/value pairs.</summary>
		static void Answer(AndroidJavaProxy callback, int code, string message, string[] keyValues)
		{
			if (callback == null) return;
			AndroidJavaObject map = new AndroidJavaObject("java.util.HashMap");
			if (keyValues != null)
			{
				for (int i = 0; i + 1 < keyValues.Length; i += 2)
				{
					map.Call("put", keyValues[i], keyValues[i + 1]);
				}
			}
			SdkDispatch.Post(() => callback.Invoke("callback", code, message, map));
		}
	}
}
