/*
 * Converts between Java java.util.Map objects reached through JNI and .NET NameValueCollection
 * instances, for the SDK bridge's arguments and results. Both directions return null for null
 * input.
 */
using System.Collections.Specialized;

namespace RalnoTec
{
    public static class GHomeUnityUtil
    {
        /// <summary>
        /// Walks the map's entrySet iterator and reads each key and value through getKey and
        /// getValue. Entries with a null or empty key are skipped. Set replaces any earlier value
        /// for the same key, and each entry reference is disposed after use.
        /// </summary>
        public static NameValueCollection ConvertAndroidMapToCollection(UnityEngine.AndroidJavaObject map)
        {
            if (map == null)
            {
                return null;
            }

            NameValueCollection col = new NameValueCollection();
            string key;
            string value;

            using (var entrySet = map.Call<UnityEngine.AndroidJavaObject>("entrySet"))
            {
                if (entrySet != null)
                {
                    using (var ite = entrySet.Call<UnityEngine.AndroidJavaObject>("iterator"))
                    {
                        if (ite != null)
                        {
                            while (ite.Call<bool>("hasNext"))
                            {
                                using (var entry = ite.Call<UnityEngine.AndroidJavaObject>("next"))
                                {
                                    key = entry.Call<string>("getKey");
                                    value = entry.Call<string>("getValue");
                                    if (!string.IsNullOrEmpty(key)) 
                                        col.Set(key, value);
                                }
                            }
                        }
                    }
                }
            }
            return col;
        }

        public static UnityEngine.AndroidJavaObject ConvertCollectionToAndroidMap(NameValueCollection data)
        {
            if (data == null)
            {
                return null;
            }

            // Fills a HashMap through put. Where a key holds several values, the
            // NameValueCollection indexer returns them joined with commas, so Java receives one
            // combined string.
            UnityEngine.AndroidJavaObject javaMap = new UnityEngine.AndroidJavaObject("java.util.HashMap");
            if (javaMap != null)
            {
                foreach (var keyValue in data.Keys)
                {
                    string key;
                    key = keyValue.ToString();
                    javaMap.Call<string>("put", key, data[key]);
                }
            }
            return javaMap;
        }
    }
}
