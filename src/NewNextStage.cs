/*
 * Shows and opens the player's next quest stage. On enable it derives the area and stage from the
 * user's quest progress into static fields, hides itself when no valid next stage exists, and
 * refreshes activity data from the server. GoToStage uses those stored values by default, shows a
 * connecting page, and after short delays moves to the area's quest page.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class NewNextStage : UnityEngine.MonoBehaviour {
	public UILabel CaptionText;

	private static NewNextStage instance;

	/// <summary>
	/// Shared by all instances and read by GetProgress and GoToStage; stays -1 until GetLastStage
	/// finds progress.
	/// </summary>
	private static int AreaID = -1;
	private static int StageID = -1;
	

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	void OnEnable()
	{
		Setup();
		StopCoroutine("UpdateActivity");
		// Started on the hub, so deactivating this object does not cancel the request.
		CoroutineHub.GetInstance().StartCoroutine(UpdateActivity());
	}

	public void Setup()
	{
		if(!GetLastStage())
		{
			gameObject.SetActive(false);
		}

		// For example, area 2 and stage 4 show as 02-04. The text is written even when the object
		// was just hidden.
		CaptionText.text = string.Format("{0:00}-{1:00}", AreaID, StageID);
	}

	IEnumerator UpdateActivity()
	{
			ServerResponseObject sro = new ServerResponseObject();
			Dictionary<string, object> param = new Dictionary<string, object>();
			

			
			IEnumerator e = ServerUtil.RESTCall("GetActivityNow", param, sro);
			while(e.MoveNext())
			{
				yield return e.Current;
			}
			

			
			if(!sro.IsFailed)
			{
				ClientData.instance.activityData = LitJson.JsonMapper.ToObject<List<ClientData.ActivityDataObject>>(sro.Result);
			}
			else
			{
				gameObject.SetActive(false);
			}
	}

	public static void GetProgress(out int area, out int stage)
	{
		area = AreaID;
		stage = StageID;
	}

	/// <summary>
	/// Progress keys are area numbers "1", "2" and so on, read in order until one is missing. The
	/// last area found wins, and its value plus one is the next stage. For example, {"1": 5, "2":
	/// 3} gives area 2, stage 4; if area 2 has only 3 quests, this rolls over to area 3, stage 1.
	/// </summary>
	bool GetLastStage()
	{
		if(ClientData.instance.UserData == null)
		{
			return false;
		}

		Dictionary<string, int> qp = ClientData.instance.UserData.questProgress;
		int stage = 0;

		if(qp == null)
		{
			return false;
		}

		for(int i = 1; i <= qp.Count; i++)
		{
			if(!qp.TryGetValue(i.ToString(), out stage))
			{
				break;
			}

			AreaID = i;
			StageID = stage+1;
		}

		if(AreaID <= 0)
		{
			return false;
		}

		QuestObject[] qs = QuestObject.GetQuestObjects(AreaID);
		if(qs == null)
		{
			return false;
		}

		if(StageID > qs.Length)
		{
			AreaID++;
			StageID = 1;
		}

		QuestGroupObject qg = QuestGroupObject.GetQuestArea(AreaID);
		// The area must exist, have a positive group condition, and list no previous area numbered
		// above itself.
		if(qg == null ||  qg.groupCondition <= 0)
		{
			return false;
		}

		if(qg.prevQuests.Count > 0 && qg.prevQuests.Exists(preQArea => preQArea > AreaID)) {
			return false;
		}

		return true;
	}

	public void Click()
	{
		GoToStage();
	}

	private static bool _bump = false;

	/// <summary>
	/// Passing -999 for both means use the stored progress. _bump ignores further calls until the
	/// first half-second delay has passed.
	/// </summary>
	public static void GoToStage(int areaID = -999, int stageID = -999)
	{
		if(_bump) return;

		if(areaID == -999 && stageID == -999)
		{
			areaID = AreaID;
			stageID = StageID;
		}

		BaseLobbyMode.instance.OpenConnectingPage();
		_bump = true;

		CoroutineHub.GetInstance().StartCoroutine(_GoNextStage(areaID, stageID));
	}

	private static IEnumerator _GoNextStage(int areaID, int stageID)
	{
		yield return new UnityEngine.WaitForSeconds(0.5f);
		_bump = false;
		GoNextStage(areaID, stageID);
		yield return new UnityEngine.WaitForSeconds(0.5f);
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	public static void GoNextStage(int areaID, int stageID)
	{
		QuestObject qObj = QuestObject.GetQuestObject(stageID, areaID);
		if(null == qObj){
			Debug.LogWarning(" [go next stage button] get quset fail.");          
			return;
		}

        UIFramePage questPage = UIFrameManager.GetPageFromURL("/mainstage/");
        QuestStagePage TargetPage = questPage.GetComponent<QuestStagePage>();

        UIFrameManager.GoURL("/questpage/"+ areaID);
		BaseLobbyMode.instance.CloseHomePage();

		for(float time = 0.1f; time <= 0.2f; time += 0.02f)
		{
			CoroutineHub.GetInstance().StartCoroutine(MiscUtilities.DelayedLambda0Arg(time, ()=>{TargetPage.Reposition();}));
		}
	}
}
