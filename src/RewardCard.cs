/*
 * Fills one reward tile from a reward type, id and amount. It first hides every icon slot, then
 * picks the name, description and icon by type. The five-argument form also sets a day title and a
 * background that follows the login counter. Icons come from an external atlas when
 * ClientData.extIconsMap lists one, otherwise from the card's own atlas, with static default
 * atlases captured in Awake as the fallback. A non-info card can refill a linked InfoTarget card
 * in info mode, and an info card hides itself when clicked.
 */
using UnityEngine;

public class RewardCard : MonoBehaviour
{
	public DailyRewardPage parent;

	public RewardCard InfoTarget;

	public UILabel DayLabel;

	public UILabel NameLabel;

	public UILabel NumLabel;

	public UILabel InfoLabel;

	public UISprite ItemSprite;

	public UISprite CurrencySprite;

	public UISprite SkillSprite;

	public UISprite SkillBorderSprite;

	public UIStarCount SkillStar;

	public UnitsCard UnitSprite;

	public UISprite RewardStatusBGSprite;

	public UISprite TodayDecSprite;

	/// <summary>
	/// Type, id, day and amount are stored so OnClick and OpenInfo can hand the same reward to
	/// InfoTarget.
	/// </summary>
	private ObjectType mType;

	private int mID;

	private int mDay;

	private int mAmount;

	/// <summary>
	/// True when this card is the detail view; it switches the day title caption and makes OnClick
	/// close the card instead of refilling InfoTarget.
	/// </summary>
	private bool isInfo;

	/// <summary>
	/// Static, so the first card to wake sets it for all cards; SetSprite falls back to it when an
	/// external item or skill atlas fails to load.
	/// </summary>
	private static UIAtlas defaultItemAtlas;

	private static UIAtlas defaultSkillAtlas;

	// Use this for initialization
	void Awake() {
		// Only the first instance whose sprite exists records the atlas, and it does so before any
		// Setup call can swap in an external atlas.
		if (defaultItemAtlas == null && ItemSprite != null) {
			defaultItemAtlas = ItemSprite.atlas;
		}
		if (defaultSkillAtlas == null && SkillSprite != null) {
			defaultSkillAtlas = SkillSprite.atlas;
		}
	}

	void Start() {
	}

	void Update() {
	}

	/// <summary>
	/// Every slot is hidden first so a reused card shows only the icon for the new type; the unit
	/// card is toggled through the forUnit path because the target sprite passed is null.
	/// </summary>
	public void Setup(ObjectType type, int id, int amount, int day, bool isInfo = false) {
		SetSprite(ItemSprite, string.Empty, IconType.Invalid, 0, false);
		SetSprite(SkillSprite, string.Empty, IconType.Invalid, 0, false);
		SetSprite(CurrencySprite, string.Empty, IconType.Invalid, 0, false);
		SetSprite(null, string.Empty, IconType.Item, 0, false, UnitSprite);

		mType = type;
		mID = id;
		mDay = day;
		mAmount = amount;
		this.isInfo = isInfo;

		if (DayLabel != null) {
			if (this.isInfo) {
				if (mDay > 28) DayLabel.text = Caption.Get("DailyBonusRewardInfoTitle");
				else DayLabel.text = string.Format(Caption.Get("DailyRewardInfoTitle"), mDay);
			}
			else {
				// Example: with loginRewardCounter 31 the label gets the suffix +3, while at 29
				// the difference is 1, so no suffix is added.
				if (mDay > 28) {
					string lbl = "额外奖励";
					if (ClientData.instance.UserData.loginRewardCounter - 28 > 1) {
						lbl += "+" + (ClientData.instance.UserData.loginRewardCounter - 28).ToString();
					}
					DayLabel.text = lbl;
				}
				else DayLabel.text = string.Format(Caption.Get("DadilyRewardTitle_s"), mDay);
			}
		}
		string strAmount = "x" + mAmount.ToString();
		SetLabel(NumLabel, strAmount);

		string iconname = string.Empty;
		UnitDataObject uData;
		string elemName;
		Skill sk;
		if (mType == ObjectType.Item)
		{
			SetLabel(NameLabel, Caption.Get("Item_" + mID.ToString()));
			SetLabel(InfoLabel, Caption.Get("Item_Info_" + mID.ToString()));
			// The ItemCard name is the fallback sprite name, used when no external icon exists or
			// its atlas fails, and it also decides whether the sprite is shown.
			SetSprite(ItemSprite, ItemCard.GetItemIconName(mID), IconType.Item, mID, true);
		}
		else if (mType == ObjectType.Unit)
		{
			SetLabel(NameLabel, Caption.Get("unit_" + mID.ToString()));
			SetLabel(InfoLabel, string.Empty);
			iconname = string.Empty;

			// With a null target this only activates the UnitsCard.
			SetSprite(null, iconname, IconType.Invalid, 0, true, UnitSprite);

			if (UnitSprite != null)
			{
				UnitSprite.unitSprite.Setup(mID, false);
				uData = ClientData.GetUnitData(mID);
				if (uData != null)
				{
					UnitSprite.Rare.star = uData.rare;
					UnitSprite.SetBorder(uData.rare);
					elemName = UnitsCard.GetElementSpriteName(uData.GetElement());
					if (!string.IsNullOrEmpty(elemName))
					{
						UnitSprite.ElementSprite.spriteName = elemName;
					}
					// When no element name is found, the element sprite keeps its previous name
					// but is hidden.
					UnitSprite.ElementSprite.gameObject.SetActive(!string.IsNullOrEmpty(elemName));
				}
			}
		}
		else if (mType == ObjectType.Skill)
		{
			SetLabel(NameLabel, Caption.Get("Skill_" + mID.ToString()));
			SetLabel(InfoLabel, Caption.Get("Skill_Info_" + mID.ToString()));
			sk = Skill.GetSkill(mID);
			SetSprite(SkillSprite, StuffsCard.GetSkillIconName(mID), IconType.Skill, mID, true);
			StuffsCard.CheckSkillIcon(SkillSprite, mID);
			// The skill's rarity picks both the circular border and the star count.
			SetSprite(SkillBorderSprite, UnitsCard.GetCircleBorderName(sk.Rare), IconType.Invalid, 0, true);
			if (SkillStar != null)
				SkillStar.star = sk.Rare;
		}
		else if (mType == ObjectType.Weapon)
		{
			SetLabel(InfoLabel, string.Empty);
		}
		else if (mType != ObjectType.MAX)
		{
			SetLabel(NameLabel, Caption.Get(mType.ToString()));
			SetLabel(InfoLabel, string.Empty);
			// Remaining types share one icon pattern, the lower-cased enum name between icon_ and
			// 1; MAX gets neither name nor icon.
			iconname = "icon_" + mType.ToString().ToLower() + "1";
			SetSprite(CurrencySprite, iconname, IconType.Invalid, 0, true);
		}
        // Runs for every type, so the day background is set even when no branch matched.
        SetRewardStatus();
	}

	/// <summary>
	/// A lighter fill with no day title, description or reward status; mDay and isInfo keep their
	/// earlier values.
	/// </summary>
	public void Setup(ObjectType type, int id, int amount) {
		SetSprite(ItemSprite, string.Empty, IconType.Invalid, 0, false);
		SetSprite(SkillSprite, string.Empty, IconType.Invalid, 0, false);
		SetSprite(CurrencySprite, string.Empty, IconType.Invalid, 0, false);
		SetSprite(null, string.Empty, IconType.Invalid, 0, false, UnitSprite);

		mType = type;
		mID = id;
		mAmount = amount;
		string strAmount = "x" + mAmount.ToString();
		SetLabel(NumLabel, strAmount);

		string iconname = string.Empty;
		if (mType == ObjectType.Item) {
			SetLabel(NameLabel, Caption.Get("Item_" + mID.ToString()));
			SetSprite(ItemSprite, ItemCard.GetItemIconName(mID), IconType.Item, mID, true);
		} else if (mType == ObjectType.Unit) {
			SetLabel(NameLabel, Caption.Get("unit_" + mID.ToString()));
			SetSprite(null, string.Empty, IconType.Invalid, 0, true, UnitSprite);

			if (UnitSprite != null) {
				UnitSprite.unitSprite.Setup(mID, false);
				UnitDataObject ud = ClientData.GetUnitData(mID);
				if (ud != null) {
					UnitSprite.Rare.star = ud.rare;
					UnitSprite.SetBorder(ud.rare);
					string elemName = UnitsCard.GetElementSpriteName(ud.GetElement());
					if (!string.IsNullOrEmpty(elemName)) {
						UnitSprite.ElementSprite.spriteName = elemName;
					}
					UnitSprite.ElementSprite.gameObject.SetActive(!string.IsNullOrEmpty(elemName));
				}
			}
			// Units show no count, so the amount set above is cleared.
			SetLabel(NumLabel, string.Empty);
		} else if (mType == ObjectType.Skill) {
			SetLabel(NameLabel, Caption.Get("Skill_" + mID.ToString()));
			SetSprite(SkillSprite, StuffsCard.GetSkillIconName(mID), IconType.Skill, mID, true);
			StuffsCard.CheckSkillIcon(SkillSprite, mID);
			Skill sk = Skill.GetSkill(mID);
			SetSprite(SkillBorderSprite, UnitsCard.GetCircleBorderName(sk.Rare), IconType.Invalid, 0, true);
			if (SkillStar != null)
				SkillStar.star = sk.Rare;
		} else if (mType != ObjectType.MAX) {
			SetLabel(NameLabel, Caption.Get(mType.ToString()));
			iconname = "icon_" + mType.ToString().ToLower() + "1";
			SetSprite(CurrencySprite, iconname, IconType.Invalid, 0, true);
		}
	}

	/// <summary>
	/// In info mode a click closes the card; otherwise InfoTarget is refilled in info mode but its
	/// active state is left as it was.
	/// </summary>
	public void OnClick() {
		if (isInfo) {
			gameObject.SetActive(false);
		} else {
			InfoTarget.Setup(mType, mID, mAmount, mDay, true);
		}
	}

	public void OpenInfo() {
		InfoTarget.Setup(mType, mID, mAmount, mDay, true);
		InfoTarget.gameObject.SetActive(true);
	}

	public void CloseInfo() {
		InfoTarget.gameObject.SetActive(false);
	}

	public void SetLabel(UILabel target, string msg) {
		if (target != null) {
			target.text = msg;
		}
	}

	/// <summary>
	/// Visibility depends on spriteName, not on the external icon name, so an empty spriteName
	/// keeps the sprite hidden even when the map has an entry. A null target with forUnit set only
	/// toggles that UnitsCard.
	/// </summary>
	public void SetSprite(UISprite target, string spriteName, IconType type, int iconID, bool isOpen, UnitsCard forUnit = null) {
		if (target != null) {
			string path;
			string iconName;
			if (ClientData.extIconsMap.GetPathAndName(type, iconID, out path, out iconName)) {
				target.atlas = AssetManager.GetInstance().LoadTextureAtlas(path);
				target.spriteName = iconName;
				// Only item and skill icons have a default atlas to fall back to; for a skill
				// whose fallback name is not in that atlas, the skill type sprite is used.
				if (target.atlas == null) {
					Debug.LogWarning("Ext icon atlas loading failed:" + path);
					if (type == IconType.Item) {
						target.atlas = defaultItemAtlas;
						target.spriteName = spriteName;
					} else if (type == IconType.Skill) {
						target.atlas = defaultSkillAtlas;
						target.spriteName = spriteName;
						if (!target.isValid) target.spriteName = StuffsCard.GetSkillTypeName(iconID, false);
					}
				}
			} else {
				target.spriteName = spriteName;
			}
			target.gameObject.SetActive(isOpen && !string.IsNullOrEmpty(spriteName));
		} else if (forUnit != null) {
			forUnit.gameObject.SetActive(isOpen);
		}
	}

	/// <summary>
	/// Compares the card's day with loginRewardCounter: earlier days get the Pt sprite, the current
	/// day gets the N sprite plus the today marker, and later days get the Pp sprite.
	/// </summary>
	public void SetRewardStatus()
	{
		if (RewardStatusBGSprite == null) return;
		TodayDecSprite.gameObject.SetActive(false);
		if (mDay < ClientData.instance.UserData.loginRewardCounter)
		{
			RewardStatusBGSprite.spriteName = parent.Pt_SpriteName;
		}
		else if(mDay == ClientData.instance.UserData.loginRewardCounter)
		{
			RewardStatusBGSprite.spriteName = parent.N_SpriteName; 
			TodayDecSprite.gameObject.SetActive(true);
		}
		else
		{
			RewardStatusBGSprite.spriteName = parent.Pp_SpriteName;
		}
		
		// Days past 28 that the counter has reached always show as current. Example: with the
		// counter at 30, day 29 first gets the earlier-day sprite, then is switched to N with the
		// marker.
		if(ClientData.instance.UserData.loginRewardCounter >= mDay && mDay > 28){
			RewardStatusBGSprite.spriteName = parent.N_SpriteName;
			TodayDecSprite.gameObject.SetActive(true);
		}
	}
}
