using UnityEngine;

/// <summary>
/// The legacy lobby's difficulty panel for one stage: Setup shows it for the stage, the ally
/// list (AllySelectPanel) reports the chosen ally back by index, and a difficulty button starts
/// the stage. One instance, set when the panel wakes.
/// </summary>
public class QuestDiffPanel : MonoBehaviour
{
	private static QuestDiffPanel instance;

	public UILabel TitleLabel;
	public int AreaID = -1;
	public int StageID = -1;
	public bool isPvP = false;
	public int allyIndex = -1;

	public static QuestDiffPanel GetInstance()
	{
		return instance;
	}

	void Awake()
	{
		instance = this;
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public void Setup(int areaID, int stageID, bool pvp)
	{
		AreaID = areaID;
		StageID = stageID;
		isPvP = pvp;
		allyIndex = -1;
		if (TitleLabel != null)
		{
			TitleLabel.text = string.Format("QUEST {0:000}", StageID);
		}
	}

	public void SetAllyWithIndex(int index)
	{
		allyIndex = index;
	}

	/// <summary>
	/// A difficulty button (0 to 2, the quest's levels): the listed card of this stage sends its
	/// own stage request at that difficulty; with no card listed (the lobby's next-stage button),
	/// a card made on the lobby for this stage sends it.
	/// </summary>
	public void GoStage(int difficulty)
	{
		QuestInfo card = System.Array.Find(LobbyMode.instance.QuestPanel.Grid.GetComponentsInChildren<QuestInfo>(), c => c.AreaID == AreaID && c.StageID == StageID);
		if (card == null)
		{
			card = LobbyMode.instance.gameObject.AddComponent<QuestInfo>();
			card.AreaID = AreaID;
			card.StageID = StageID;
		}
		card.difficulty = difficulty;
		card.StartCoroutine("goStage");
		gameObject.SetActive(false);
	}
}
