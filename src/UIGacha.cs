using UnityEngine;
using System.Collections;

/// <summary>
/// The prize reveal of a gacha draw or a new unit: shows the prize (a unit, weapon, item, skill,
/// gold or gems with its amount), whether the unit is new, and its limit break. canGoBack turns
/// true when the reveal has finished; GoBack then leaves through CBBack.
/// </summary>
public class UIGacha : MonoBehaviour
{
	public delegate void CB_Back();

	public CB_Back CBBack;
	public int CharID;
	public ObjectType prizeType = ObjectType.Unit;
	public int itemCount = 1;
	public bool wasJoined;
	public bool isBreakFull;
	public bool isFirstTime;
	public bool isWeaponGacha;
	public int specifyLimitBreak;
	public GameObject weaponToSpawn;

	public UILabel prizeLabel;
	public GameObject newMark;
	public UILimitCount limitCount;
	public GameObject breakFullMark;
	/// <summary>Length of the full reveal; a quick show takes a third of it.</summary>
	public float showSeconds = 1.5f;

	private bool mCanGoBack = true;

	public bool canGoBack
	{
		get { return mCanGoBack; }
	}

	public void Show()
	{
		gameObject.SetActive(true);
		StartCoroutine(Showing(showSeconds));
	}

	/// <summary>
	/// A limit break of 0 or more given here replaces specifyLimitBreak.
	/// </summary>
	public void QuickShow(int limitDiffer = -1)
	{
		if (limitDiffer >= 0)
		{
			specifyLimitBreak = limitDiffer;
		}
		gameObject.SetActive(true);
		StartCoroutine(Showing(showSeconds / 3f));
	}

	/// <summary>
	/// One result of a draw; the first result of a draw gets the full reveal.
	/// </summary>
	public IEnumerator LotteryShow(bool isFirst)
	{
		isFirstTime = isFirst;
		gameObject.SetActive(true);
		return Showing(isFirst ? showSeconds : showSeconds / 3f);
	}

	public void GoBack()
	{
		if (!mCanGoBack)
		{
			return;
		}
		if (CBBack != null)
		{
			CBBack();
		}
	}

	private IEnumerator Showing(float seconds)
	{
		mCanGoBack = false;
		if (prizeLabel != null)
		{
			prizeLabel.text = GetPrizeName();
		}
		if (newMark != null)
		{
			newMark.SetActive(prizeType == ObjectType.Unit && !wasJoined);
		}
		if (limitCount != null)
		{
			limitCount.gameObject.SetActive(prizeType == ObjectType.Unit);
			limitCount.limit = specifyLimitBreak;
			limitCount.Modify();
		}
		if (breakFullMark != null)
		{
			breakFullMark.SetActive(isBreakFull);
		}
		if (prizeType == ObjectType.Weapon && weaponToSpawn != null)
		{
			GameObject weapon = Instantiate(weaponToSpawn) as GameObject;
			weapon.transform.parent = transform;
		}
		yield return new WaitForSeconds(seconds);
		mCanGoBack = true;
	}

	private string GetPrizeName()
	{
		switch (prizeType)
		{
			case ObjectType.Unit:
				return Caption.Get("unit_" + CharID.ToString());
			case ObjectType.Weapon:
				return Caption.Get("Weapon_" + CharID.ToString());
			case ObjectType.Item:
			case ObjectType.Skill:
				return Caption.GetItemCaption((ShopItemType)prizeType, CharID, CaptionType.Name) + " x" + itemCount.ToString();
			case ObjectType.Gold:
				return Caption.Get("Gold") + " x" + itemCount.ToString();
			case ObjectType.Gem:
				return Caption.Get("Gem") + " x" + itemCount.ToString();
		}
		return string.Empty;
	}
}
