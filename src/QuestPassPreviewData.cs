/*
 * Static stage preview settings shared across the whole program, where -1 marks an ID that has not
 * been set yet.
 */
using UnityEngine;

/// <summary>
/// 儲存過關預覽資料的程式碼檔案
/// </summary>
public class QuestPassPreviewData
{
    //固定資料
    public static int StageID = -1;

    public static int AreaID = -1;

    //需自動帶入
    public static int difficulty = 0;

    public static string AreaName;

    public static string BGM;

    public static int OpenedChest = 0;

    public static int Width;
    public static int Height;

    public static bool isPreview = false;

    //0000829 協力模式
    static bool isPvP = false;
    static bool isCoOp = false;
    public static StageSettingData multiData;
    public static bool allyIsFriend = false;
    public static string allyUID = string.Empty;

    /// <summary>
    /// Plain wrappers around the private flags; setting IsPvP does not change IsCoOp.
    /// </summary>
    public static bool IsPvP
    {
        get{ return isPvP;}
        set { isPvP = value; }
    }
    public static bool IsCoOp
    {
        get{ return isCoOp;}
        set { isCoOp = value; }
    }
}
