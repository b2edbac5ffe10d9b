using UnityEngine;

/// <summary>
/// The legacy lobby's difficulty panel for one stage: Setup shows it for the stage, the ally
/// list (AllySelectPanel) reports the chosen ally back by index. One instance, set when the
/// panel wakes.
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
}
