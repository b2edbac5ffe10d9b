using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// The legacy lobby's login reward calendar: Refresh shows one card per day of the calendar (the
/// list is fetched when it is not loaded yet) and the bonus card after day 28.
/// </summary>
public class DailyRewardPanel : MonoBehaviour
{
	public UIGrid TheGrid;
	public GameObject RewardPrefab;
	public GameObject BonusReward;

	private List<GameObject> rewardList = new List<GameObject>();

	public IEnumerator Refresh()
	{
		gameObject.SetActive(true);
		foreach (GameObject go in rewardList)
		{
			Destroy(go);
		}
		rewardList.Clear();

		if (ClientData.loginRewards == null || ClientData.loginRewards.Count < 1)
		{
			IEnumerator e = ClientData.GetDailyRewardList();
			while (e.MoveNext())
			{
				yield return e.Current;
			}
		}
		if (ClientData.loginRewards == null)
		{
			yield break;
		}

		for (int j = 0; j < ClientData.loginRewards.Count; j++)
		{
			ClientData.LoginRewardObject reward = ClientData.loginRewards[j];
			// Entries after the 28 days are the bonus prize; only the first is shown.
			bool isBonus = j > 27;
			GameObject go = Instantiate(isBonus ? BonusReward : RewardPrefab) as GameObject;
			TheGrid.AddChild(go.transform);
			MiscUtilities.ResetLocalTransformation(go.transform);
			go.SetActive(true);
			rewardList.Add(go);
			go.GetComponent<RewardCard>().Setup((ObjectType)reward.type, reward.id, reward.amount, isBonus ? 29 : j + 1);
			if (isBonus)
			{
				break;
			}
		}
		TheGrid.Reposition();
	}
}
