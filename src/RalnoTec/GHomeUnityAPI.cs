/*
 * Bridges Unity code to an Android SDK through JNI. Each static method fetches the current
 * activity from UnityPlayer and the SDK singleton through getInstance, calls one Java method, then
 * disposes both local references. Results come back through GHomeApiCallback, a proxy that
 * implements the Java callback interface, converts the Java map to a NameValueCollection and
 * invokes the caller's delegate. Initialization success is tracked in the static s_Initialized
 * flag, set either by the proxy passed to Initialize or by the JSON-driven OnInitialize handler.
 * The role-data helpers read player state from ClientData, build a JSON payload and submit it
 * through DoExtend.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using UnityEngine;
using SimpleJSON;
using Saga;

namespace RalnoTec
{
    public class GHomeUnityAPI : MonoBehaviour
    {
        public const string SYZH_APPID = "YOUR_GAME_ID";

        /// <summary>
        /// These Java class, field and method names are resolved by name through JNI when each call
        /// runs, so a misspelt name fails only at that moment.
        /// </summary>
        private const string s_classUnityPlayer = "com.unity3d.player.UnityPlayer";
        private const string s_fieldCurrentActivity = "currentActivity";
        private const string s_classGHome = "com.snda.ghome.sdk.GHome";
        private const string s_methodGetInstance = "getInstance";
        private const string s_methodInitialize = "initialize";
        private const string s_methodLogin = "login";
        private const string s_methodLogout = "logout";
        private const string s_methodPay = "pay";
        private const string s_methodGetAreaConfig = "getAreaConfig";
        private const string s_methodGetProductConfig = "getProductConfig";
        private const string s_methodGetTicket = "getTicket";
        private const string s_methodScanQRCode = "scanQRCode";
        private const string s_methodLoginArea = "loginArea";
        private const string s_methodShowFloatIcon = "showFloatIcon";
        private const string s_methodDoExtend = "doExtend";
        private const string s_methodGetChannelCode = "getChannelCode";



        /// <summary>
        /// Java dispatches interface calls to this proxy by method name. The private callback
        /// method must therefore keep its name and its (int, String, Object) shape. toString
        /// answers Java-side toString calls with a fixed text.
        /// </summary>
        class GHomeApiCallback : AndroidJavaProxy
        {
            private Action<int, string, NameValueCollection> m_callback = null;
            /// <summary>
            /// Only Initialize passes true. This makes the proxy's result code also update the
            /// outer s_Initialized flag.
            /// </summary>
            private bool m_isInitialized = false;
            public GHomeApiCallback(Action<int, string, NameValueCollection> callback)
                : base("com.snda.ghome.sdk.common.IGHomeApi$Callback")
            {
                m_callback = callback;
                m_isInitialized = false;
            }

            public GHomeApiCallback(Action<int, string, NameValueCollection> callback, bool isInitialized)
                : base("com.snda.ghome.sdk.common.IGHomeApi$Callback")
            {
                m_callback = callback;
                m_isInitialized = isInitialized;
            }

            private string toString()
            {
                return "RalnoTec.GHomeUnityAPI+GHomeApiCallback";
            }

            /// <summary>
            /// Runs when the Java side invokes the interface. If the map is null, the delegate
            /// receives a null collection; this follows from GHomeUnityUtil returning null for null
            /// input.
            /// </summary>
            void callback(int code, string message, AndroidJavaObject data)
            {
                if (m_isInitialized)
                {
                    s_Initialized = (code == 0);
                }

                if (m_callback != null)
                {
                    NameValueCollection col = GHomeUnityUtil.ConvertAndroidMapToCollection(data);
                    m_callback(code, message, col);
                }
            }
        };

        public static string areaId = string.Empty;

        private static bool s_Initialized = false;
        private static string ChannelMarketCode = "A1";

        /// <summary>
        /// Both are assigned in the static constructor. That constructor runs before any static
        /// member is first used, so every bridge method can rely on them. Creating them needs the
        /// Android Java runtime.
        /// </summary>
        private static readonly AndroidJavaClass s_UnityPlayer;
        private static readonly AndroidJavaClass s_GHome;

        private static Action<int, string, NameValueCollection> api;
        private static Action<int, string, NameValueCollection> apj;
        private static Action<int, string, NameValueCollection> apk;

        public GHomeUnityAPI ()
		{
	
		}

        static GHomeUnityAPI()
        {
            s_UnityPlayer = new AndroidJavaClass(s_classUnityPlayer);
            s_GHome = new AndroidJavaClass(s_classGHome);
        }

        /// <summary>
        /// Receives the parsed result of OnInitialize. It records success in s_Initialized and
        /// mirrors the outcome onto GHomeIOS's _isInitialized flag. Codes 1 and 4 trigger a logout;
        /// if that logout returns 0, the player is marked logged out and scene index 1 is loaded.
        /// Code 3 loads scene 1 directly. Any other code changes only the flags.
        /// </summary>
        public void OnGHomeInitializeCallback(int code, string message, NameValueCollection data)
        {
            Debug.Log("GHome初始化发给Unity的回调信息 " + code + ", " + message + ", " + data);
            s_Initialized = (code == 0);
            if (code == 0)
            {
                Debug.Log("----------------------初次初始化，GHome初始化成功，此时_isInitialized为" + GHomeIOS.GetInstance()._isInitialized);
                GHomeIOS.GetInstance()._isInitialized = true;
                
            }
            else
            {
                Debug.Log("----------------------初次初始化，GHome初始化失败，此时_isInitialized为" + GHomeIOS.GetInstance()._isInitialized);
                GHomeIOS.GetInstance()._isInitialized = false;
            }
            if (code == 1 || code == 4)
            {
                GHomeUnityAPI.Logout((code1, message1, data1) => {
                    if (code1 == 0)
                    {
                        ClientData.instance.gHomeInfo.isLogin = false;
                        Application.LoadLevel(1);
                    }

                });
            }
            else if (code == 3)
            {
                Application.LoadLevel(1);
            }

        }



        /// <summary>
        /// Expects a JSON object. For example, {"code":0,"message":"ok","data":{"k":"v"}} calls
        /// OnGHomeInitializeCallback(0, "ok", {k=v}). "message" is optional, but "data" must be an
        /// object. Without it, the handler is skipped and a warning is logged even though a code
        /// was found.
        /// </summary>
        void OnInitialize(string param)
        {
            
            JSONNode node = JSON.Parse(param);
            if (node != null)
            {
            JSONNode codeNode = node["code"];
            if (codeNode != null)
            {
              int code = codeNode.AsInt;

              JSONNode messageNode = node["message"];
              string message = string.Empty;
              if (messageNode != null)
              {
                  message = messageNode.Value;
              }

              JSONNode dataNode = node["data"];
              if (dataNode != null)
              {
                  JSONClass jsonClass = dataNode.AsObject;
                  if (jsonClass != null)
                  {
                      NameValueCollection col = new NameValueCollection();
                      List<string> keys = jsonClass.GetKeys();
                      foreach (string key in keys)
                      {
                          // Each JSON value is stored as its string form. Keys from the object are
                          // unique, so no entry overwrites another.
                          col[key] = jsonClass[key].Value;
                      }

                      OnGHomeInitializeCallback(code, message, col);
                      return;
                  }
              }
            }
        }
            Debug.LogWarning("GHomeUnityAPI.OnInitialize: invalid param, " + param);
        }

        public static bool IsInitialized()
        {
            return s_Initialized;
        }

        /// <summary>
        /// Passes a proxy flagged for initialization, so the Java result code decides
        /// IsInitialized. The proxy is not wrapped in using because the Java side calls it later.
        /// </summary>
        public static void Initialize(string gameId, Action<int, string, NameValueCollection> callback)
        {
            // The using blocks release the JNI local references to the activity and the SDK object
            // once the call returns; the same pattern repeats in every bridge method.
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodInitialize, activity, gameId, new GHomeApiCallback(callback, true));
                }
            }
        }

        public static void Login(Action<int, string, NameValueCollection> callback)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodLogin, activity, new GHomeApiCallback(callback));
                }
            }
        }

        public static void Logout(Action<int, string, NameValueCollection> callback)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodLogout, activity, new GHomeApiCallback(callback));
                }
            }
        }

        public static void Pay(string orderId, string areaId, string productId, string extend, Action<int, string, NameValueCollection> callback)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodPay, activity, orderId, areaId, productId, extend, new GHomeApiCallback(callback));
                }
            }
        }

        public static void GetAreaConfig(Action<int, string, NameValueCollection> callback)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodGetAreaConfig, activity, new GHomeApiCallback(callback));
                }
            }
        }

        public static void GetProductConfig(Action<int, string, NameValueCollection> callback)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodGetProductConfig, activity, new GHomeApiCallback(callback));
                }
            }
        }

        public static void GetTicket(string appId, string areaId, Action<int, string, NameValueCollection> callback)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodGetTicket, activity, appId, areaId, new GHomeApiCallback(callback));
                }
            }
        }

        public static void ScanQRCode(string extend, Action<int, string, NameValueCollection> callback)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodScanQRCode, activity, extend, new GHomeApiCallback(callback));
                }
            }
        }

        /// <summary>
        /// No callback proxy is passed, so the caller learns nothing about the outcome.
        /// </summary>
        public static void LoginArea(string areaId)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    ghome.Call(s_methodLoginArea, activity, areaId);
                }
            }
        }

        public static void ShowFloatIcon(bool show, GHomePosition position)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    // The enum is converted to its int value because the Java method receives an
                    // int.
                    ghome.Call(s_methodShowFloatIcon, activity, show, (int)position);
                }
            }
        }

        public static void DoExtend(GHomeCommand command, NameValueCollection data, Action<int, string, NameValueCollection> callback)
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    // A null collection becomes a null map, which is what ExitGame sends. A using
                    // block on a null reference is allowed and disposes nothing.
                    using (AndroidJavaObject jMapData = GHomeUnityUtil.ConvertCollectionToAndroidMap(data))
                    {
                        ghome.Call(s_methodDoExtend, activity, (int)command, jMapData, new GHomeApiCallback(callback));
                    }
                }
            }
        }

        public static void DoExtend(GHomeCommand command, NameValueCollection param, 
            Action<int, string, NameValueCollection> doExtendCallback,
            Action<int, string, NameValueCollection> doExtendLoginCallback,
            Action<int, string, NameValueCollection> doExtendLogoutCallback)
        {
        }

        public static string GetChannelCode()
        {
            using (AndroidJavaObject activity = s_UnityPlayer.GetStatic<AndroidJavaObject>(s_fieldCurrentActivity))
            {
                using (AndroidJavaObject ghome = s_GHome.CallStatic<AndroidJavaObject>(s_methodGetInstance))
                {
                    // Unlike the other bridge methods, this returns the Java string synchronously
                    // instead of answering through a callback.
                    return ghome.Call<string>(s_methodGetChannelCode);
                }
            }
        }
       

        /// <summary>
        /// 角色升级时提交角色数据（取等级最高的主角色）
        /// </summary>
        public static void CommitUserInfo()
        {
           // Scans the user's units for main units and keeps the highest-level one. The comparison
           // is strict, so ties keep the first one found; for levels 5, 8, 8, the first level-8
           // unit is used.
           UnitObject unitObject = null;

           for (int i = 0; i < ClientData.instance.UserData.units.Count; i++)
           {
               if (UnitDataObject.IsMyMainUnit(ClientData.instance.UserData.units[i].id))
               {
                   if (unitObject == null || unitObject.GetLv() < ClientData.instance.UserData.units[i].GetLv())
                   {
                       unitObject = ClientData.instance.UserData.units[i];
                   }
               }
           }

           string id = ClientData.instance.gHomeInfo.accountID.ToString();
           string name = ClientData.instance.AvatarData.name.ToString();
           string level = unitObject.lv.ToString();
           // For a level-up submission, the creation time and balance stay empty and the party
           // name is fixed.
           string insert_time = "";
           string roleBalance = "";
           string partyName = "无";
           string submitType = "levelUp";

           Debug.Log("--------------------角色升级数据提交开始" + id + name + level + insert_time + roleBalance + partyName + submitType);
           GHomeUnityAPI.UserInfo(id, name, level, insert_time, roleBalance, partyName, submitType);

       }


        /// <summary>
        /// Sends the createRole submission for a newly named character, with the level fixed at
        /// "1".
        /// </summary>
        public static void CommitUserInfoWithName(string curRoleName)
        {
            string id = ClientData.instance.gHomeInfo.accountID.ToString();
            string name = curRoleName;
            string level = "1";
            string insert_time = "";
            string roleBalance = "";
            string partyName = "无";
            string submitType = "createRole";

            Debug.Log("--------------------创建角色数据提交开始" + id + name + level + insert_time + roleBalance + partyName + submitType);
            GHomeUnityAPI.UserInfo(id, name, level, insert_time, roleBalance, partyName, submitType);
        }

        /// <summary>
        /// 扩展接口，用于游戏内角色数据的提交
        /// </summary>
        /// <param name="id">  玩家账号/角色  ：玩家的账号ID、或玩家登录到对你们服务器的角色id  </param>
        /// <param name="name">玩家昵称       :角色名称</param>
        /// <param name="level">玩家等级      :角色等级</param>
        /// <param name="insert_time">角色创建时间:   日期格式如2014/05/28 10:17:10 </param>
        /// <param name="roleBalance">游戏币的余额</param>
        /// <param name="partyName">工会名称</param>
        /// <param name="submitType">提交类型</param>
        public static void UserInfo(string id, string name, string level, string insert_time, string roleBalance, string partyName, string submitType)
        {
            // Only an empty party name is replaced by the default text; a null party name is
            // passed on unchanged.
            if (partyName != null && partyName == string.Empty)
			partyName="无";
			// Any exception while adding fields returns silently, so nothing is submitted. The
			// zone and VIP fields are fixed values.
			JsonObject json = new JsonObject();
			try {
				json.Add("roleId",id);
				json.Add("roleName",name);
				json.Add("roleLevel",level);
				json.Add("zoneId","1");
                json.Add("zoneName", "无");
                
				json.Add("roleCreateTime",insert_time);
				json.Add("submitType",submitType);
				json.Add("roleBalance",roleBalance);
				json.Add("partyName",partyName);
				json.Add("vipLevel","0");
				
			} catch (Exception) {
				return;
			}

            JSONArray array = new JSONArray();
            array.Add("roleId", id);
            array.Add("roleName", name);
            array.Add("roleLevel", level);
            array.Add("zoneId", "1");
            array.Add("zoneName", "1");
            array.Add("roleCreateTime", insert_time);

			// The SDK receives two entries: the action name and the JSON text. data[1] indexes by
			// position, so the log shows the second entry, the JSON text.
			NameValueCollection data = new NameValueCollection();
			data.Add("ucAction", "loginGameRole");
			data.Add("data", json.ToString());
			Debug.Log("--------------------数据提交G+接口调用开始" + data[1]);
			GHomeUnityAPI.DoExtend(GHomeCommand.EXTEND_COMMAND_SUBMIT_EXTEND_DATA, data, (code,message,data_) => {
                // The callback only logs. Codes 0 and -10869613 take the first branch; every other
                // code is logged as a failure.
                if (code == 0 || code == -10869613)
                {
                    Debug.Log("--------------------数据提交成功、或渠道不支持该操作回调" + code);
                }
                else
                {
                    Debug.Log("--------------------数据提交失败回调--------------------------");
                }
            });
		}

        /// <summary>
        /// 玩家升级的数据提交
        /// </summary>
        /// <param name="oldUnitList"></param>
        /// <param name="newUnitList"></param>
        public static void RoleAddLevel(List<UnitObject> oldUnitList, List<UnitObject> newUnitList)
        {
            // If either list is null, nothing is submitted.
            if (null == oldUnitList || null == newUnitList)
            {
                return;
            }

            int oldLinZuLevel = GetLinZuLevel(oldUnitList);
            int newLinZuLevel = GetLinZuLevel(newUnitList);
            // Submits only when the level rose. For example, old 10 and new 11 calls
            // CommitUserInfo, while equal levels or a missing LIN_ZU unit (which reads as 0) do
            // not.
            if (oldLinZuLevel < newLinZuLevel)// 数据有变化	
            {
                CommitUserInfo();
            }
        }


        /// <summary>
        /// Returns the level of the first unit whose class in ClientData is LIN_ZU, or 0 if none
        /// matches. Later matching units are ignored.
        /// </summary>
        private static int GetLinZuLevel(List<UnitObject> oldUnitList)
        {
            foreach (UnitObject unit in oldUnitList)
            {
                UnitDataObject unitData = ClientData.GetUnitData(unit.id);
                if (unitData.GetClass() == (int)UnitClass.LIN_ZU)
                {
                    return unit.lv;
                }
            }
            return 0;
        }

        public static void ExitGame()
        {
            // No data map is sent. The game quits only on code 0; -10869613 and every other code
            // leave it running.
            GHomeUnityAPI.DoExtend(GHomeCommand.EXTEND_COMMAND_EXIT_PAGE, null, (code, message, data) =>
                {
                    if (code == -10869613)
                    {
                        //什么都不做
                    }
                    else if (code == 0)
                    {
                        Application.Quit();
                       
                    }
                }
            );
        }



    }
}
