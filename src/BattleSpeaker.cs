using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A unit's lines, read from StaticData/UnitDialog/&lt;UnitID&gt;.txt: one list of lines per
/// battle event, plus lobby greetings and gossip. A unit without a file has IsFailed set after
/// Init and says nothing.
/// </summary>
public class BattleSpeaker : MonoBehaviour
{
    public class Lines
    {
        public List<string> stage = new List<string>();
        public List<string> beforeAttack = new List<string>();
        public List<string> afterAttack = new List<string>();
        public List<string> beenAttacked = new List<string>();
        public List<string> knockEnemy = new List<string>();
        public List<string> allyKnockEnemy = new List<string>();
        public List<string> retreat = new List<string>();
        public List<string> buff = new List<string>();
        public List<string> receiveBuff = new List<string>();
        public List<string> receiveDebuff = new List<string>();
        public List<string> victory = new List<string>();
        public List<string> defeat = new List<string>();
        public List<string> mainCharacterRetreat = new List<string>();
        public List<string> overLimitTurn = new List<string>();
        public List<string> reachGoalPoint = new List<string>();
        public List<string> CVAttack = new List<string>();
        public List<string> greeting = new List<string>();
        public List<string> gossip = new List<string>();
    }

    public int UnitID;
    public Lines DialogData;
    public bool IsFailed { get { return DialogData == null; } }

    public void Init()
    {
        DialogData = Load(UnitID);
    }

    /// <summary>
    /// Reads the unit's dialog file; null when there is none or it does not parse.
    /// </summary>
    public static Lines Load(int unitID)
    {
        string txt = AssetManager.GetInstance().LoadTXT("StaticData/UnitDialog/" + unitID + ".txt");
        if (string.IsNullOrEmpty(txt))
            return null;

        try
        {
            return LitJson.JsonMapper.ToObject<Lines>(txt);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[BattleSpeaker] " + unitID + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// One line picked at random, or an empty string when there are none.
    /// </summary>
    public static string GetDialog(List<string> lines)
    {
        if (lines == null || lines.Count == 0)
            return string.Empty;
        return lines[Random.Range(0, lines.Count)];
    }
}
