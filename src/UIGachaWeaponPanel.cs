using UnityEngine;

/// <summary>
/// The panel that names a weapon won in the gacha (its skill and name) with its rarity, after a
/// shine effect. One panel, reached through the static calls; they do nothing while it is absent.
/// </summary>
public class UIGachaWeaponPanel : MonoBehaviour
{
	private static UIGachaWeaponPanel instance;

	public GameObject panel;
	public GameObject fx;
	public UILabel nameLabel;
	public UIStarCount stars;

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

	public static void ShowFX()
	{
		if (instance == null || instance.fx == null)
		{
			return;
		}
		instance.fx.SetActive(true);
	}

	public static void Setup(string weaponName, int rare)
	{
		if (instance == null)
		{
			return;
		}
		if (instance.nameLabel != null)
		{
			instance.nameLabel.text = weaponName;
		}
		if (instance.stars != null)
		{
			instance.stars.star = rare;
			instance.stars.Modify();
		}
		if (instance.panel != null)
		{
			instance.panel.SetActive(true);
		}
	}

	public static void Close()
	{
		if (instance == null)
		{
			return;
		}
		if (instance.fx != null)
		{
			instance.fx.SetActive(false);
		}
		if (instance.panel != null)
		{
			instance.panel.SetActive(false);
		}
	}
}
