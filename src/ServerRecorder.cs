/*
 * Stores server call results as function, param and result records in a local JSON file and
 * replays them by lookup. Records load lazily on the first Add or Get, and each Add appends and
 * rewrites the whole file. Get prefers an exact function and param match, then falls back to the
 * first record of that function. When offline with the static mock setting on, Load reads records
 * from a bundled text asset instead.
 */
using UnityEngine;
using System.Collections.Generic;

public class ServerRecorder {
    public class Record {
        public string function;
        public string param;
        public string result;
    }
    public static List<Record> records;
    public static string FILE = "serverrecords.txt";
    public static void Add(string function, string param, string result) {

        // When this config value is false, Add skips any call that Get already answers, and
        // through Get's fallback that includes records of the same function with other params.
        bool isRecordable = SystemConfig.instance.global["canRecordSameFunction"] != "false";
        if (!isRecordable)
        {
            if (Get(function, param) != string.Empty)
            {
                return;
            }
        }
        Record record = new Record();
        record.function = function;
        record.param = param;
        record.result = result;
        if (null == records) {
            Load();
        }
        records.Add(record);
        Save();
    }

    public static string Get(string function, string param) {

        if (null == records) {
            Load();
        }

        foreach (Record record in records) {
            if (record.function == function && record.param == param) {
                return record.result;
            }
        }
        // Fallback to any record of the function whatever its param; a stored empty result looks
        // the same as no match.
        foreach (Record record in records) {
            if (record.function == function) {
                return record.result;
            }
        }

        return string.Empty;
    }

    public static void Load() {
        bool isOfflineState = SystemConfig.instance.global["isOfflineState"] == "true";
        bool offlineWhiteWarrant = SystemConfig.instance.global["isMockServerFileStatic"] == "true";
        if (isOfflineState && offlineWhiteWarrant != false)
        {
            string name = "StaticData/FakeData/" + FILE;
            string returnLoad;
            returnLoad = AssetManager.GetInstance().LoadTXT(name);
            records = LitJson.JsonMapper.ToObject<List<Record>>(returnLoad);
            return;
        }
        if (LocalFileHandler.instance.FileExsist(FILE)) {
            string jsonText = LocalFileHandler.instance.Load(FILE);
            records = LitJson.JsonMapper.ToObject<List<Record>>(jsonText);
        } else {
            records = new List<Record>();
        }
    }

    public static void Save() {
        string jsonText = LitJson.JsonMapper.ToJson(records);
        LocalFileHandler.instance.Save(jsonText, FILE);
    }
}
