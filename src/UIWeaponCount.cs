using UnityEngine;

/// <summary>
/// A row of slot marks for a weapon's forge or enchant slots: the first openNum slots show as
/// open, and of those the first usedNum as filled.
/// </summary>
public class UIWeaponCount : MonoBehaviour
{
	public GameObject[] openMarks;
	public GameObject[] usedMarks;

	public void setNum(int openNum, int usedNum)
	{
		for (int i = 0; i < openMarks.Length; i++)
		{
			openMarks[i].SetActive(i < openNum);
		}
		for (int i = 0; i < usedMarks.Length; i++)
		{
			usedMarks[i].SetActive(i < usedNum);
		}
	}
}
