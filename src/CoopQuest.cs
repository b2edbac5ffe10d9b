/*
 * Holds quest settings in static fields, evaluates a stage's win and loss conditions, and manages
 * a row of co-op comment buttons. QuestCondition keeps two parallel lists, one of condition types
 * and one of integer argument lists, matched by index. CheckConditions passes each pair to
 * CheckCondition, which reads units, positions and turns from the SceneController singleton, and
 * folds the results into one QuestStatusType. RaidCommButton keeps a static list of buttons under
 * a static parent transform, and parent must be set before Create, Add, Show or Hide. Each button
 * sends its own index to the SceneController when pressed.
 */
using UnityEngine;
using System.Collections.Generic;
using Holoville.HOTween;

/// <summary>
/// Every field is static, so any reader sees the last value written by any other code; StageID and
/// AreaID start at -1.
/// </summary>
public class QuestPassData
{
    public static int StageID = -1;
    public static int AreaID = -1;
    public static int difficulty;
    public static string AreaName;
    public static string BGM;
    public static int OpenedChest;
    public static int Width, Height;

	public static bool isPreview = false;
	static bool isPvP = false;
	public static bool IsPvP
	{
		get { return isPvP; }
		set { isPvP = value; }
	}

	static bool isCoOp = false;
	public static bool IsCoOp
	{
		get { return isCoOp; }
		set{ isCoOp = value; }
	}

    public static StageSettingData multiData;
    public static string allyUID = string.Empty;
	public static bool allyIsFriend = false;
}

/// <summary>
/// Wraps the integer arguments of one condition; how they are read depends on the condition type,
/// such as a turn count in index 0 or flat (x, y) pairs.
/// </summary>
public class QuestConditionContent
{
    public List<int> list;

    public QuestConditionContent()
    {
        list = new List<int>();
    }

    /// <summary>
    /// Copies the given list, so later changes to the caller's list do not reach this condition.
    /// </summary>
    public QuestConditionContent(List<int> l)
    {
        list = new List<int>(l);
    }

    public int Count
    {
        get
        {
            return list.Count;
        }
    }

    public int this[int key]
    {
        get { return list[key]; }
        set { list[key] = value; }
    }
}

public class QuestCondition
{
    public List<QuestConditionType> conditionTypes;
    public List<QuestConditionContent> conditions;

    public QuestCondition()
    {
        conditionTypes = new List<QuestConditionType>();
        conditions = new List<QuestConditionContent>();
    }

    /// <summary>
    /// Casts each int to QuestConditionType and copies each inner list; types[i] pairs with
    /// contents[i], because CheckConditions looks up conditions by the index into conditionTypes.
    /// </summary>
    public QuestCondition(List<int> types, List<List<int>> contents)
    {
        conditionTypes = new List<QuestConditionType>();
        for(int i = 0;i < types.Count;i++){
            conditionTypes.Add((QuestConditionType)types[i]);
        }
        conditions = new List<QuestConditionContent>();
        for (int i = 0; i < contents.Count; i++)
        {
            conditions.Add(new QuestConditionContent(contents[i]));
        }
    }

    /// <summary>
    /// Unlike the other constructor, this one keeps the caller's list itself rather than a copy.
    /// </summary>
    public QuestCondition(List<int> types, List<QuestConditionContent> contents)
    {
        conditionTypes = new List<QuestConditionType>();
        for (int i = 0; i < types.Count; i++)
        {
            conditionTypes.Add((QuestConditionType)types[i]);
        }
        conditions = contents;
    }

    /// <summary>
    /// Counts types only, relying on conditions having the same length.
    /// </summary>
    public int conditionCount
    {
        get
        {
            return conditionTypes.Count;
        }
    }

    /// <summary>
    /// 条件の追加
    /// </summary>
    /// <returns>条件の内容がnullの場合はfalse</returns>
    public bool AddCondition(QuestConditionType type, List<int> content)
    {
        // A null content is rejected before either list grows, which keeps the two lists the same
        // length.
        if (content == null)
        {
            return false;
        }
        conditionTypes.Add(type);
        conditions.Add(new QuestConditionContent(content));

        return true;
    }

    /// <summary>
    /// Evaluates one condition against the current scene; any type without a case here stays
    /// InProgress.
    /// </summary>
    QuestStatusType CheckCondition(QuestConditionType type, QuestConditionContent cond)
    {
        switch (type)
        {
            case QuestConditionType.ReachGoalPoint:
                //敵がいた場合は制限ターンまで進行中、超えたら失敗。いなくなったら達成
                if (SceneController.GetInstance().CountUnitsOfTeam((int)GameState.Turn.Enemy) > 0)
                {
                    // With cond[0] = 10 and enemies left, turns up to 10 stay InProgress and turn
                    // 11 fails.
                    int turn = SceneController.GetInstance().gameState.TurnCount;
                    return (turn <= cond[0] ? QuestStatusType.InProgress : QuestStatusType.Failed);
                }
                return QuestStatusType.Succeeded;
            case QuestConditionType.Assassinate:
                //指定したユニットがいた場合、未達成。いないなら達成
                for (int i = 0; i < cond.Count; i++)
                {
                    // Any one listed unit still alive keeps the goal open; an empty list succeeds
                    // at once.
                    if (SceneController.GetInstance().CheckVitalOfUnit(cond[i]))
                    {
                        return QuestStatusType.InProgress;
                    }
                }
                return QuestStatusType.Succeeded;
            case QuestConditionType.OccupySpot:
                //指定したすべての地点にプレイヤー側のユニットがいたら達成
                {
                    // Reads cond as flat x, y pairs: {3, 4, 7, 2} gives spots (3,4) and (7,2).
                    List<Point> l = new List<Point>();
                    for (int i = 0; i < cond.Count; i += 2)
                    {
                        l.Add(new Point(cond[i], cond[i + 1]));
                    }
                    for (int i = 0; i < l.Count; i++)
                    {
                        Unit u = SceneController.GetInstance().GetUnit(l[i]);
                        if (u == null || u.GetFaction() != Unit.Faction.Player)
                        {
                            return QuestStatusType.InProgress;
                        }
                    }
                    // The speech coroutine starts on every check that finds all spots held, not
                    // only the first.
                    SceneController.GetInstance().StartCoroutine(SceneController.GetInstance().RandomUnitSpeak(SceneController.SpeakEvent.reachGoalPoint, -1, -1));
                    return QuestStatusType.Succeeded;
                }
            case QuestConditionType.DefendVIP:
                //指定したマップ上のユニットがいなくなったら失敗
                {
                    List<Unit> units = SceneController.GetInstance().Units;
                    for (int i = 0; i < cond.Count; i++)
                    {
                        // Losing any one listed unit fails the goal and starts the retreat speech.
                        if (!SceneController.GetInstance().CheckVitalOfUnit(cond[i]))
                        {
                            SceneController.GetInstance().StartCoroutine(SceneController.GetInstance().RandomUnitSpeak(SceneController.SpeakEvent.mainCharacterRetreat, -1, -1));
                            return QuestStatusType.Failed;
                        }
                    }
                    return QuestStatusType.Succeeded;
                }
            case QuestConditionType.DefendSpot:
                //指定した地点にプレイヤー側以外のユニットがいたら失敗
                {
                    List<Point> l = new List<Point>();
                    for (int i = 0; i < cond.Count; i += 2)
                    {
                        l.Add(new Point(cond[i], cond[i + 1]));
                    }
                    for (int i = 0; i < l.Count; i++)
                    {
                        Unit u = SceneController.GetInstance().GetUnit(l[i]);
                        // An empty spot or one held by a player unit counts as defended.
                        if (u != null && u.GetFaction() != Unit.Faction.Player)
                        {
                            return QuestStatusType.Failed;
                        }
                    }
                    return QuestStatusType.Succeeded;
                }
            case QuestConditionType.SurviveTurns:
                int nowTurn = SceneController.GetInstance().gameState.TurnCount;
                // Succeeds only after the turn count passes cond[0]; with cond[0] = 5 it becomes
                // Succeeded on turn 6.
                return (nowTurn > cond[0] ? QuestStatusType.Succeeded : QuestStatusType.InProgress);
            default:
                return QuestStatusType.InProgress;
        }
    }

    /// <summary>
    /// 勝利条件を確認する
    /// </summary>
    /// <returns>クエストの状態</returns>
    public QuestStatusType CheckConditions()
    {
        SceneController sc = SceneController.GetInstance();
        // Starts at Failed, the highest status; any goal in progress lowers it, and any goal met
        // (the lowest) wins it.
        QuestStatusType q = QuestStatusType.Failed;

        //敵がいなければ勝利から判定を始める
        if (sc.Units.FindIndex(u => u.GetFaction() != Unit.Faction.Player) < 0)
        {
            // Because the loop below only lowers q, a map with no non-player units clears the
            // stage unless a defend condition fails.
            q = QuestStatusType.Succeeded;
        }

        for (int i = 0; i < conditionTypes.Count; i++)
        {
            QuestStatusType s = CheckCondition(conditionTypes[i], conditions[i]);   //勝利条件を満たしたかどうか。
            // Defend conditions never lower q; they can only force Failed and stop the loop, so a
            // held defence never wins the stage on its own.
            if (conditionTypes[i] == QuestConditionType.DefendSpot || conditionTypes[i] == QuestConditionType.DefendVIP)
            {
                if (s == QuestStatusType.Failed) //守る系は失敗の条件で分ける
                {
                    q = s;
                    break;
                }
                continue;
            }
            // Keeps the lowest status across the non-defend conditions; this relies on
            // QuestStatusType ordering Succeeded below InProgress below Failed, so one met
            // condition wins the stage.
            if(s < q){
                q = s;
            }
            
        }
        // Losing every player unit overrides any result above, even Succeeded.
        if (sc.CountUnitsOfTeam((int)GameState.Turn.Player) <= 0)
        {
            q = QuestStatusType.Failed;
        }
        GameState gs = sc.gameState;
        // Past TurnLimit, anything short of Succeeded becomes Failed, and the speech starts on
        // each such check.
        if (gs.TurnCount > gs.TurnLimit && q != QuestStatusType.Succeeded)
        {
            sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.overLimitTurn, -1, -1));
            q = QuestStatusType.Failed;
        }
        return q;
    }
}
/// <summary>
/// マルチのコメントボタンを管理する
/// </summary>
public class RaidCommButton : MonoBehaviour
{
    /// <summary>
    /// Shared by all buttons: sc and sih are fetched on first use, and instances holds buttons in
    /// creation order, its Count being the next button's index.
    /// </summary>
    static SceneController sc;
    static StageInputHandler sih;
    static List<RaidCommButton> instances;
    static GameObject prefab;

    /// <summary>
    /// Set by Setup; stays -1 if Setup never ran, and SendComm sends it as it is.
    /// </summary>
    int id = -1;

    public UILabel commLabel;
    public static Transform parent;
    public static UIPanel parentPanel;

    /// <summary>
    /// Hide moves the parent up by this many units from originalPos.
    /// </summary>
    static float hidePosY = 500;
    
    /// <summary>
    /// Show returns the parent to this position, so it must be assigned before Show or Hide run.
    /// </summary>
    public static Vector3 originalPos;

    /// <summary>
    /// Loads the prefab from Resources on the first call and reuses it afterwards.
    /// </summary>
    public static GameObject GetPrefab()
    {
        if (prefab == null)
        {
            prefab = Resources.Load("UI/Prefab/NewUI/RaidCommBtn") as GameObject;
        }
        return prefab;
    }

    /// <summary>
    /// 一覧をクリアする。
    /// </summary>
    public static void Clear()
    {
        // Empties the list so the next Create starts again at index 0; it does not destroy any
        // button objects.
        if (instances != null)
        {
            instances.Clear();
        }
    }
    
    public static bool Create()
    {
        if (parent == null)
        {
            Debug.LogError("Setup parent for RaidCommButton");
            return false;
        }

        if (sih == null)
        {
            sih = StageInputHandler.GetInstance();
        }

        if (instances == null)
        {
            instances = new List<RaidCommButton>();
        }

        // Stops when no caption exists for the next index, so calling Create until it returns
        // false builds one button per caption TComm_0, TComm_1 and onward.
        if (string.IsNullOrEmpty(Caption.Get("TComm_" + instances.Count.ToString())))
        {
            return false;
        }

        GameObject go = NGUITools.AddChild(parent.gameObject, GetPrefab());
        RaidCommButton rcb = go.GetComponent<RaidCommButton>();
        // Setup reads the count before Add appends, so the first button gets index 0.
        rcb.Setup(instances.Count);
        
        Add(rcb);

        return true;
    }

    /// <summary>
    /// 一覧に加え、格納してあるグリッドの再配置を行う
    /// </summary>
    /// <param name="rcb"></param>
    public static void Add(RaidCommButton rcb)
    {
        if(instances == null)
        {
            instances = new List<RaidCommButton>();
        }

        if (rcb == null)
        {
            return;
        }
        // Clears the local position, rotation and scale before the grid lays the button out.
        MiscUtilities.ResetLocalTransformation(rcb.transform);
        instances.Add(rcb);

        // Requires a UIGrid on parent; Reposition lays out all children again after each addition.
        UIGrid ug = parent.GetComponent<UIGrid>();
        ug.Reposition();
    }

    /// <summary>
    /// 表示
    /// </summary>
    public static void Show()
	{
		// Slides the parent back to originalPos and fades the panel in, both over 0.3 seconds.
		var tp = new TweenParms();
		tp = new TweenParms();
		tp.Prop("localPosition", originalPos);
		tp.Ease(EaseType.EaseInExpo);
		HOTween.To(parent.transform, 0.3f, tp);

		tp = new TweenParms();
		tp.Ease(EaseType.EaseOutCubic);
		tp.Prop("alpha", 1);
		HOTween.To (parentPanel, 0.3f, tp);
	}

	/// <summary>
	/// 隠す
	/// </summary>
	public static void Hide()
	{
		// Mirrors Show: slides the parent up by hidePosY and fades the panel to zero alpha.
		var tp = new TweenParms();
		tp = new TweenParms();
		tp.Prop("localPosition", originalPos + Vector3.up * hidePosY);
		tp.Ease(EaseType.EaseInExpo);
		HOTween.To(parent.transform, 0.3f, tp);

		tp = new TweenParms();
		tp.Ease(EaseType.EaseOutCubic);
		tp.Prop("alpha", 0);
		HOTween.To (parentPanel, 0.3f, tp);
	}

    /// <summary>
    /// プレハブ生成時のボタンの格納データ
    /// </summary>
    /// <param name="idx"></param>
    void Setup(int idx)
    {
        id = idx;

        if (commLabel == null)
        {
            return;
        }
        // Uses the same caption key that Create checked before spawning this button.
        commLabel.text = Caption.Get("TComm_" + idx.ToString());
    }

    /// <summary>
    /// nguiのイベントで動かすためここで変換する
    /// </summary>
    public void SendComm()
    {
        // Fetched on the first press and then shared by all buttons through the static field.
        if (sc == null)
        {
            sc = SceneController.GetInstance();
        }
        sc.SendCoOpComm(id);
    }

    void Start()
    {
    }

    void Update()
    {
    }
}
