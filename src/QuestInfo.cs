/*
 * Drives one quest card in the lobby list. Start looks up the quest by stage and area, fills the
 * number, name, level and AP-cost labels, and applies any active AP multiplier to Cost. GoStage
 * checks the player's AP against that Cost, then hands off to the lobby's not-enough-AP handler,
 * asks for confirmation for PvP, or opens the difficulty panel. Confirming runs goStage, which
 * asks the server to create the stage, stores the reply and the run settings in shared static
 * state, and loads the stage scene; a failure returns to the Base scene.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class QuestInfo : MonoBehaviour
{
    /// <summary>
    /// StageID and AreaID together key the quest lookup and the server request; QuestPanel sets
    /// them right after instantiating the card, before Start runs.
    /// </summary>
    public int StageID;
    public int AreaID;
    public string AreaName;
    public QuestPanel theParent;

    public UILabel NumberLabel;
    public UILabel NameLabel;
    public UILabel LvLabel;
    public UILabel CostLabel;

    /// <summary>
    /// Recomputed in Start from the quest data and any AP multiplier; GoStage compares it with the
    /// current AP.
    /// </summary>
    public int Cost;
    public bool isPvP = false;
    public int difficulty = 0;

    /// <summary>
    /// Confirmation callback from the PvP message box; starts the server round trip.
    /// </summary>
    void yes(GameObject go)
    {
        StartCoroutine(goStage());
    }
    void no(GameObject go)
    {
        //do nothing.
    }

    public void GoStage()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok");

        UnitObject kyui = ClientData.instance.UserData.units.Find(p => p.id == ClientData.instance.AvatarData.gender);

        // Only a negative remainder blocks the quest, so a cost exactly equal to the current AP
        // still passes.
        if( ClientData.instance.UserData.GetAP() - Cost < 0 )
        {
            // handling when not enough AP
            LobbyMode.instance.handleNotEnoughAP(AreaID, StageID);
        }
        else if(isPvP)
        {
            LobbyMode.instance.MessageBox.Show(Caption.Get("StartQuest"), Caption.Get("StartQuestYesOrNo"), yes, no);
        }
        else
        {
            QuestDiffPanel.GetInstance().gameObject.SetActive(true);
            QuestDiffPanel.GetInstance().Setup(AreaID, StageID, isPvP);
        }
    }

    // Use this for initialization
    void Start()
    {
        QuestObject theQuestObj = QuestObject.GetQuestObject(StageID, AreaID);

        if (theQuestObj != null && NumberLabel != null)
        {
            NumberLabel.text = string.Format("QUEST {0:000}", StageID);
            Cost = theQuestObj.cost;
            // Finds an active stageApMul event covering this card. An event with no stage list
            // applies everywhere. Otherwise the first stage entry for this area decides: it
            // matches any stage when its id list is empty, or only the listed ids.
            ClientData.ActivityDataObject theActivity = ClientData.instance.GetActivityDataObject(
                data => {
                    if (data.type != "stageApMul")
                        return false;

                    if (data.stage.Count == 0)
                        return true;

                    foreach (ClientData.ActivityDataObject.SatgeObject stage in data.stage)
                    {
                        // find stage first
                        if (stage.region != AreaID)
                            continue;

                        if (stage.ids.Count == 0)
                            return true;

                        foreach (int i in stage.ids)
                            if (i == StageID)
                                return true;
                        return false;
                    }
                    return false;
                }
            );

            // The multiplier is in thousandths and uses integer division: a value of 500 turns a
            // cost of 15 into 15*500/1000 = 7.
            if (theActivity != null)
                Cost = Cost * theActivity.value / 1000;

            CostLabel.text = string.Format("{0} AP", Cost);

            // A non-empty nameOR is shown as it is; otherwise the name is a caption key to
            // localize.
            if (string.IsNullOrEmpty(theQuestObj.nameOR))
            {
                NameLabel.text = LanguageLoader.GetInstance().GetCaption(theQuestObj.name);
            }
            else
            {
                NameLabel.text = theQuestObj.nameOR;
            }
            LvLabel.text = theQuestObj.levels[0].ToString();
        }
    }

    // Update is called once per frame
    void Update()
    {

    }

    IEnumerator goStage()
    {
        LobbyMode.instance.Transition.FadeOut(false);

        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("UID", ClientData.instance.UserData.UID);
        param.Add("region", AreaID);
        param.Add("questID", StageID);
        param.Add("difficulty", difficulty);

        if (isPvP)
        {
            string enemyUID = ClientData.instance.PvPRankingDataList[ClientData.instance.PvPRankingObjIndex].UID;
            param.Add("enemyUID", enemyUID);
        }

        Debug.Log("[GoStage]  area: " + AreaID + " stage: " + StageID);
        ServerResponseObject SRO = new ServerResponseObject();
        // Creating the call does not run it; the request only advances when MoveNext is pumped
        // below, after the one-second fade-out wait.
        IEnumerator coroutine = ServerUtil.RESTCall("CreateStage", param, SRO);

        //wait for fade out animation
        yield return new WaitForSeconds(1.0f);

        //process request to resolve UID, and process response to get data.
        while (coroutine.MoveNext())
            yield return coroutine.Current;

        // On a failed call, or on either error string below, the player waits two seconds and is
        // sent back to the Base scene with nothing stored.
        if (SRO.IsFailed)
        {
            Debug.Log("CreateStage Failed!");
            yield return new WaitForSeconds(2f);

            Application.LoadLevel("Base");
            yield break;
        }

        //handle error code
        if (SRO.Result == "not_enough_ap" ||
            SRO.Result == "incorrect_time")
        {
            Debug.Log(SRO.Result);
            yield return new WaitForSeconds(2f);
            Application.LoadLevel("Base");
            yield break;
        }

        // Any other Result is treated as the stage's JSON and cached on ClientData for the stage
        // scene loaded below.
        ClientData.instance.stageCache = JsonMapper.ToObject<StageCache>(SRO.Result);
        MusicManager.stop(0f);

        // Per-run state for the stage scene, from this card; OpenedChest is reset so nothing
        // carries over from an earlier run.
        QuestPassData.IsCoOp = false;
        QuestPassData.StageID = StageID;
        QuestPassData.AreaName = AreaName;
        QuestPassData.AreaID = AreaID;
        QuestPassData.OpenedChest = 0;
        QuestPassData.IsPvP = isPvP;
        QuestPassData.difficulty = difficulty;

        //start loading final data.
        InitPrefab.GoStageScene();
    }
}
