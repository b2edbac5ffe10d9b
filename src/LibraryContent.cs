using UnityEngine;

/// <summary>
/// The detail panel of the skill library: shows the chosen skill on its skill card.
/// </summary>
public class LibraryContent : MonoBehaviour
{
	public GameObject SkillCardPrefab;
	public int selectionID = -1;

	public void SetupSkillContent(int skillID)
	{
		selectionID = skillID;
		StuffsCard card = SkillCardPrefab.GetComponent<StuffsCard>();
		if (card != null)
		{
			card.Setup(selectionID, StuffCardType.ShortData, false);
		}
		SkillCardPrefab.SetActive(true);
	}
}
