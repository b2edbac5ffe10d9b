/*
 * Drives one unit card in an NGUI-based Unity interface. Setup resolves a unit's static data and
 * its per-player instance from several client-side caches, then fills or clears each optional
 * label, sprite and weapon widget that is assigned. The preview methods draw stats for a predicted
 * experience total by briefly overwriting the unit's exp. Taps, long presses and drags are routed
 * to whichever page component sits on the parent frame. Press, hold and click share the hasHold,
 * nullifyHold and pressedOn fields, so a hold that opens the detail page makes the click that
 * follows its release do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class UnitsCard : MonoBehaviour
{
	/// <summary>
	/// Negative, so a card given this ID takes the cleared, thumbnail-only branch of Setup.
	/// </summary>
	public static int REMOVE_CARD_ID = -2;
	/// <summary>
	/// Frame page whose URL and attached page components decide what a click, hold or drag does.
	/// </summary>
	public UIFramePage parent;
	public ButtonController btnController;
	/// <summary>
	/// A negative value marks an empty slot; Setup, CheckReloadThumb, OnDrag and the hold coroutine
	/// all test for it.
	/// </summary>
	public int unitID;
	/// <summary>
	/// Avatar chosen in Setup, passed again when a hold re-sets the detail page for another
	/// player's unit.
	/// </summary>
	public AvatarObject mAO;
	/// <summary>
	/// Owner's user ID. Empty, or equal to the local user's UID, means the local player's own unit,
	/// which selects the inventory lookups in Setup and SetWeapon.
	/// </summary>
	public string UID = string.Empty;
	/// <summary>
	/// Instance resolved by the last Setup or setOnlyHead, possibly null, and handed to the detail
	/// page on click or hold.
	/// </summary>
	public UnitObject thisUnitObj;
	/// <summary>
	/// Used only by the hold path; the click path passes the same URL as a literal.
	/// </summary>
	public string unitdetailURL = "/unitdetailpage/";
	public MyUnitSprite unitSprite;
	public UISprite BorderSprite;
	public UISprite ElemBorderSprite;
	public UILabel NameLabel;
	public UILabel LvLabel;
	public UILabel ClassLabel;
	public UILabel ElementLabel;
	public UISprite ElementSprite;
	public UIStarCount Rare;
	public UISprite BGSprite;
	public UILabel QuestCountLabel;
	public UnityEngine.GameObject StatusAbility;
	public UnityEngine.GameObject StatusSkill;
	public UILabel HP;
	public UILabel Attack;
	public UILabel Defence;
	public UILabel MagicPower;
	public UILabel Dodge;
	public UILabel Accuracy;
	public UILabel CriticalHit;
	public UILabel Move;
	public UILabel AbilityTypeLabel;
	public UnityEngine.GameObject Skill1Obj;
	public UILabel Skill1;
	public UILabel Skill1Number;
	public UISprite Skill1Element;
	public UnityEngine.GameObject Skill2Obj;
	public UILabel Skill2;
	public UILabel Skill2Number;
	public UISprite Skill2Element;
	public UnityEngine.GameObject Skill3Obj;
	public UILabel Skill3;
	public UILabel Skill3Number;
	public UISprite Skill3Element;
	public UILabel PSkill;
	public UILabel NameTitleLabel;
	public UILabel MaxLvLabel;
	public UIProgressBar ExpProgressBar;
	public UILabel ExpLabel;
	/// <summary>
	/// Setup also rewrites the caption of a UILabel on this widget's parent object.
	/// </summary>
	public UILimitCount Limit;
	public UILabel MoveTypeLabel;
	public UIWidget NoShowSprite;
	public UILabel KPLabel;
	public UISprite IdentitySprite;
	public UISprite WeaponIconSprite;
	public UILabel WeaponLabel;
	public UILabel WeaponTypeLabel;
	public UISprite WeaponSkillElement;
	public UILabel WeaponSkillLabel;
	public UILabel WeaponSkillNumber;
	public SelectBorder selector;
	public LockCard locker;
	public CoolDownCard cooldown;
	/// <summary>
	/// Chooses caption variants in CheckSkill, such as the fixed-skill tag and the empty-slot
	/// prompt.
	/// </summary>
	public UnitCardType uType;
	public bool isSelect;
	public bool isLock;
	public bool isLvOne;
	/// <summary>
	/// When true on a select list page, a click adds or removes this card through SelectUnitIDs
	/// instead of opening details.
	/// </summary>
	public bool isMultiChose;
	/// <summary>
	/// Ally cards neither start drags nor accept drops.
	/// </summary>
	public bool isAlly;
	private bool isNoShow;
	/// <summary>
	/// Hex color code wrapped in NGUI color markup for the out-of-range level and exp texts.
	/// </summary>
	private string OutofRangeColor = "E42217";
	/// <summary>
	/// Seconds of real time a press must last before it counts as a hold.
	/// </summary>
	private const float holdThreshold = 0.8f;
	private Color SelectedHoverColor = new Color(0.88f, 0.78f, 0.588f, 1f);
	/// <summary>
	/// Kept at float.MaxValue while not pressed, so the elapsed time in the hold loop is negative
	/// and never passes the threshold.
	/// </summary>
	private float pressedOn = float.MaxValue;
	/// <summary>
	/// Set while _onClick runs, so further clicks are ignored until the routine clears it on each
	/// of its exits.
	/// </summary>
	private bool isLockClick;
	private static Color skillEquipColor = new Color(1f, 1f, 1f, 1f);
	/// <summary>
	/// Used for fixed skills and for the weapon's skill label.
	/// </summary>
	private static Color skillFixColor = new Color(0.997f, 0.997f, 0.5f, 1f);
	/// <summary>
	/// Reduced alpha marks empty slots, unowned skills and a missing weapon.
	/// </summary>
	private static Color skillBadColor = new Color(1f, 1f, 1f, 0.68f);
	/// <summary>
	/// Set by a release or a drag to cancel a pending hold.
	/// </summary>
	private bool nullifyHold;
	/// <summary>
	/// Set once a hold has opened the detail page; it makes the next click routine exit at once and
	/// is cleared by the next press.
	/// </summary>
	private bool hasHold;

	#region Properties

	/// <summary>
	/// False when no cooldown component is assigned.
	/// </summary>
	public bool isCoolDown
	{
		get
		{
			if (cooldown != null)
				return cooldown.isCool;
			else
				return false;
		}
	}

	/// <summary>
	/// True if any weapon widget is assigned; SetWeapon does nothing otherwise.
	/// </summary>
	public bool isNeedShowWeapon
	{
		get
		{
			return WeaponIconSprite != null
				|| WeaponLabel != null
				|| WeaponSkillElement != null
				|| WeaponSkillLabel != null
				|| WeaponSkillNumber != null
				|| WeaponTypeLabel != null;
		}
	}

	#endregion

	private void Start()
	{
	}

	private void Update()
	{
		if (isCoolDown)
		{
		}
	}

	public bool IsNoShow
	{
		get
		{
			return isNoShow;
		}
	}

	/// <summary>
	/// Order matters: fields are cleared before any lookup, because negative or hidden cards never
	/// reach the Set* calls that would overwrite them. The card is activated before the early
	/// returns, so even a card with missing data becomes visible.
	/// </summary>
	public void Setup(int id, UnitCardType cardType, bool levelOne = false, bool noShow = false, string uid = "", AvatarObject ao = null, UnitObject unitObj = null)
	{
		unitID = id;
		isLvOne = levelOne;
		uType = cardType;
		isNoShow = noShow;
		UID = uid;
		// An empty or hidden slot is cleared here, since the later branch draws only the thumbnail
		// and stars.
		if (id < 0 || isNoShow) {
			ResetStatus();
			ResetAbility();
			ResetSkill();
			ResetRestData();
			ResetWeapon();
		}

		{
			var buttonEmptyCard = GetComponent<UIButton>();
			if (buttonEmptyCard != null) {
				// Disabling the button on a hidden card keeps taps from reaching it.
				buttonEmptyCard.enabled = !isNoShow;
			}
		}
		if (LvLabel != null)
			LvLabel.gameObject.SetActive(!levelOne);

		var unitData = ClientData.GetUnitData(unitID);
		// With no avatar supplied, another player's UID fetches that player's avatar; an empty or
		// own UID uses the local avatar.
		if (ao == null)
		{
			if (!string.IsNullOrEmpty(uid) && !uid.Equals(ClientData.instance.UserData.UID))
			{
				ao = ClientData.instance.GetAvatarWithUID(uid);
			}
			else
			{
				ao = ClientData.instance.AvatarData;
			}
		}
		mAO = ao;

		if (isLvOne) {
			// A level-one card whose unit is in the local library is built at the maximum level
			// for its recorded limit count; without a library entry it is built at level one. A
			// passed-in instance is kept either way.
			var libUnit = ClientData.instance.UserData.unitsLibrary.Find(ulo => ulo.id == id);
			if (unitObj == null && libUnit != null)
			{
				unitObj = GetLvMaxUnitObjectByLimit(unitID, libUnit.maxLimit);
			}
			else if (unitObj == null)
			{
				unitObj = GetLvOneUnitObject(unitID);
			}

		} else {
			//Inventory unit custom data is new data after getting data at PlayerUnitListObject.
			if (unitObj == null) {
				// Lookup chain: local inventory only for the own UID, then the friend cache, the
				// raid cache and finally GetUserDataWithUID, each tried only while unitObj is
				// still null.
				if (string.IsNullOrEmpty(uid) || uid == ClientData.instance.UserData.UID) {
					unitObj = ClientData.instance.UserData.units.Find(uo => uo.id == unitID);
				}
			}
			// if not inventory use cache data to set unitObj.
			if (unitObj == null && ClientData.instance.friendUserDataCache != null) {
				// The loop doesn't break, so when several cached entries share the UID, the last
				// entry's Find result is what remains.
				foreach (UserDataObject tUserDataObj in ClientData.instance.friendUserDataCache) {
					if (tUserDataObj.UID != uid) continue;
					unitObj = tUserDataObj.units.Find(uo => uo.id == unitID);
				}
			}
			// if not inventory and not in Friends cache, Use Raid Friend list cache.
			if (unitObj == null && ClientData.instance.raidUserDataCache != null) {
				foreach (UserDataObject tUserDataObj in ClientData.instance.raidUserDataCache) {
					if (tUserDataObj.UID != uid) continue;
					unitObj = tUserDataObj.units.Find(uo => uo.id == unitID);
				}
			}
			// if still nothing find then get User data and work with it.
			if (unitObj == null && !string.IsNullOrEmpty(uid)) {
				UserDataObject targetUserData = ClientData.instance.GetUserDataWithUID(uid);
				if(targetUserData != null) {
					unitObj = targetUserData.GetUnitObjByID(unitID);
				}
			}
		}

		if ( base.gameObject.activeSelf == false ) {
			base.gameObject.SetActive(true);
		}

		// No static data: return with the border, limit caption, overlays, lock state and
		// thisUnitObj left as they were.
		if (unitData == null)
		{
			return;
		}

		if (0 <= id && !isNoShow)
		{
			// A real unit with no instance also returns; since the clearing above ran only for
			// empty or hidden cards, the fields keep whatever they showed before.
			if(unitObj == null) {
				return;
			}

			this.SetStatus(unitObj, unitData, ao);
			this.SetAbility(unitObj);
			this.SetSkill(unitObj, unitData);
			this.SetRestData(unitObj, unitData);
			this.SetWeapon(unitObj);
		}
		else
		{
			// Empty or hidden slot: thumbnail with the question-mark overlay, plus rarity stars.
			this.SetupTumb(unitID, ao, true);

			if (Rare != null)
			{
				Rare.star = unitData.rare;
				Rare.Modify();
			}
		}

		this.SetBorder(unitData.rare);

		if (Limit != null)
		{
			var text = Limit.transform.parent.GetComponent<UILabel>();
			// On a visible level-one card the limit count comes from the library record and the
			// parent label shows the record caption; every other card shows the plain limit-break
			// caption.
			if (isLvOne && !isNoShow)
			{
				var unitLibraryObj = ClientData.instance.UserData.GetUnitLibraryObjByID(unitID);
				if (unitLibraryObj != null)
					Limit.limit = unitLibraryObj.maxLimit;
				if (text != null)
					text.text = Caption.Get("LimitBreakRecord");
			}
			else
			{
				if (text != null)
					text.text = Caption.Get("LimitBreak");
			}
		}
		// Overlays and selection are reset on every setup; the lock state is applied only when an
		// instance was found.
		OpenIdentitySprite(false, string.Empty);
		OpenKPLabel(false);
		ShowLocked(false);
		SelectCard(false);
		if (unitObj != null)
			this.LockThisCard(unitObj.locked);
		thisUnitObj = unitObj;
	}

	public void Refresh()
	{
		// Reloads the portrait by ID only; the player's main unit is drawn from the avatar
		// elsewhere.
		unitSprite.Setup(unitID, false);
	}

	public void ResetName(AvatarObject ao)
	{
		if (NameLabel == null || ao == null)
		{
			return;
		}

		NameLabel.text = ao.name;
	}

	public void OpenKPLabel(bool opened)
	{
		if (KPLabel != null)
		{
			KPLabel.gameObject.SetActive(opened);
		}
	}

	public void OpenLimit(bool opened)
	{
		if (Limit != null)
		{
			Limit.gameObject.SetActive(opened);
		}
	}

	public void OpenIdentitySprite(bool opened, string identity)
	{
		if (IdentitySprite != null)
		{
			IdentitySprite.spriteName = "icon_" + identity;
			IdentitySprite.gameObject.SetActive(opened);
		}
	}

	public void CheckReloadThumb()
	{
		// For a valid ID whose portrait texture is missing, reload it, using the avatar when the
		// ID is the player's main unit.
		if (!(0 > unitID))
		{
			if (unitSprite.texture.mainTexture == null)
			{
				if (UnitDataObject.IsMyMainUnit(unitID))
				{
					unitSprite.Setup(ClientData.instance.AvatarData);
				}
				else
				{
					unitSprite.Setup(unitID, false);
				}
			}
		}
	}

	public void SetCooldown(long sec)
	{
		// The cooldown is switched on only for positive seconds: 0 turns it off, 30 turns it on
		// with 30.
		this.cooldown.SetCoolDown((0 < sec), sec);
	}

	public void SelectCard(bool setSelected)
	{
		if (selector == null)
		{
			return;
		}
		// Selection state is stored only when a selector exists.
		this.isSelect = setSelected;
		this.selector.SetSelect(this.isSelect);

		if ( this.BGSprite != null ) {
			this.BGSprite.color = (this.isSelect == false) ? new Color( 255f, 255f, 255f ) : this.SelectedHoverColor;
		}
	}

	public void ShowLocked(bool show)
	{
		if(locker == null) {
			return;
		}
		locker.SetShow(show);
	}
	
	public void LockThisCard(bool setLocked)
	{
		if (locker == null)
		{
			return;
		}
		this.isLock = setLocked;
		this.locker.SetLock(isLock);
	}

	public void CoolDownThisCard(bool setCooldown, float sec)
	{
		if (cooldown == null)
		{
			return;
		}
		cooldown.SetCoolDown(setCooldown, sec);
	}

	public void SwitchAS()
	{
		if (this.StatusAbility != null && this.StatusSkill != null)
		{
			ButtonSFX.ins.Switch();
			// Passing the ability panel's current visibility flips the panels: a visible ability
			// panel gives way to the skill panel, and the reverse.
			this.SwitchStatus(StatusAbility.activeInHierarchy);
		}
	}

	public void SwitchStatus(bool skillvisible)
	{
		// Exactly one of the two panels stays active.
		this.StatusAbility.SetActive(!skillvisible);
		this.StatusSkill.SetActive(skillvisible);
	}

	public void SetBorder(int rare)
	{
		// Rarity 3 or more selects the other sprite pair: rare 2 gives box_role_00 and
		// box_role_05, rare 4 gives box_role_01 and box_role_02.
		if (BorderSprite != null)
		{
			BorderSprite.spriteName = GetUnitBorderName(rare);
		}

		if (ElemBorderSprite != null)
		{
			ElemBorderSprite.spriteName = GetElemBorderName(rare);
		}
	}

	public void ResetAbility()
	{
		if (HP != null)
			HP.text = string.Empty;
		if (Attack != null)
			Attack.text = string.Empty;
		if (Defence != null)
			Defence.text = string.Empty;
		if (MagicPower != null)
			MagicPower.text = string.Empty;
		if (Dodge != null)
			Dodge.text = string.Empty;
		if (Accuracy != null)
			Accuracy.text = string.Empty;
		if (CriticalHit != null)
			CriticalHit.text = string.Empty;
		if (Move != null)
			Move.text = string.Empty;
	}

	/// <summary>
	/// Each stat text comes from the instance's getter. When the value differs from the base curve
	/// value at the unit's level (getNew* with the data's max and curve type), it is wrapped in
	/// NGUI color markup to highlight it. Move is compared with data.move directly. The static data
	/// is used without a null check.
	/// </summary>
	public void SetAbility(UnitObject uo)
	{
		if (uo == null) {
			Debug.LogError ("UnitObject is null?!!!!!");
			return;
		}
		var data = ClientData.GetUnitData(uo.id);
		var unit = uo;

		if (Move != null)
		{
			Move.text = unit.GetMove().ToString();
			if (unit.GetMove() != data.move) {
				Move.text = "[FFFF88]"+Move.text+"[-]";
			}
		}
		if (HP != null) {
			HP.text = unit.GetHp().ToString ();
			if (unit.GetHp () != UnitNumericalData.getNewHp (
				    data.maxHP, (UnitNumericalData.TalentType)data.curveHP, unit.lv
			    )) {
				HP.text = "[FFFF88]" + HP.text + "[-]";
			}
		}
		if (Attack != null) {
			Attack.text = unit.GetAttack ().ToString ();
			if (unit.GetAttack () != UnitNumericalData.getNewAtk (
				    data.maxAtk, (UnitNumericalData.TalentType)data.curveAtk, unit.lv
			    )) {
				Attack.text = "[FFFF88]" + Attack.text + "[-]";
			}
		}
		if (Defence != null) {
			Defence.text = unit.GetDefence ().ToString ();
			if (unit.GetDefence () != UnitNumericalData.getNewDef (
				    data.maxDef, (UnitNumericalData.TalentType)data.curveDef, unit.lv
			    )) {
				Defence.text = "[FFFF88]" + Defence.text + "[-]";
			}
		}
		if (MagicPower != null) {
			MagicPower.text = unit.GetMagicPower ().ToString ();
			if (unit.GetMagicPower () != UnitNumericalData.getNewMp (
				    data.maxMag, (UnitNumericalData.TalentType)data.curveMag, unit.lv
			    )) {
				MagicPower.text = "[FFFF88]" + MagicPower.text + "[-]";
			}
		}
		if (Dodge != null) {
			Dodge.text = unit.GetDodge ().ToString ();
			if (unit.GetDodge () != UnitNumericalData.getNewDod (
				    data.maxDod, (UnitNumericalData.TalentType)data.curveDod, unit.lv
			    )) {
				Dodge.text = "[FFFF88]" + Dodge.text + "[-]";
			}
		}
		if (Accuracy != null) {
			Accuracy.text = unit.GetHitRate ().ToString ();
			if (unit.GetHitRate () != UnitNumericalData.getNewHit (
				    data.maxHit, (UnitNumericalData.TalentType)data.curveHit, unit.lv
			    )) {
				Accuracy.text = "[FFFF88]" + Accuracy.text + "[-]";
			}
		}
		if (CriticalHit != null) {
			CriticalHit.text = unit.GetCritHit ().ToString ();
			if (unit.GetCritHit () != UnitNumericalData.getNewCrt (
				    data.maxCri, (UnitNumericalData.TalentType)data.curveCri, unit.lv
			    )) {
				CriticalHit.text = "[FFFF88]" + CriticalHit.text + "[-]";
			}
		}
	}

	/// <summary>
	/// The seven curve values are averaged as a float and sorted into three bands: curves
	/// 2,2,2,1,1,1,1 give 10/7 ≈ 1.43, above 1.33, so the first label; all zeros give 0, below
	/// 0.67, so the second; all ones give 1, the third.
	/// </summary>
	public void SetAbilityType(UnitDataObject udo)
	{
		if (AbilityTypeLabel == null)
		{
			return;
		}

		if (udo == null)
		{
			AbilityTypeLabel.text = string.Empty;
			return;
		}
		float avgCurve = 0;
		avgCurve = (udo.curveHP + udo.curveAtk + udo.curveDef + udo.curveMag
			+ udo.curveDod + udo.curveHit + udo.curveCri) / 7f;
		if (avgCurve > 1.33f)
			AbilityTypeLabel.text = "早熟型";
		else if (avgCurve < 0.67f)
			AbilityTypeLabel.text = "晚成型";
		else
			AbilityTypeLabel.text = "平均型";
	}

	public void ResetSkill()
	{
		if (PSkill != null)
			PSkill.text = string.Empty;
		// Element -1 makes GetElementSpriteName return empty, which hides the element sprites.
		SetSkillLabel(Skill1, Skill1Number, Skill1Element, string.Empty, string.Empty, -1, new Color(1f, 1f, 1f, 1f));
		SetSkillLabel(Skill2, Skill2Number, Skill2Element, string.Empty, string.Empty, -1, new Color(1f, 1f, 1f, 1f));
		SetSkillLabel(Skill3, Skill3Number, Skill3Element, string.Empty, string.Empty, -1, new Color(1f, 1f, 1f, 1f));
	}

	/// <summary>
	/// Fixed skills from the static data override the instance's equipped slots by position. With
	/// one fixed skill, slot 1 shows it as fixed, while slots 2 and 3 come from skill2 and skill3
	/// on the instance.
	/// </summary>
	public void SetSkill(UnitObject uo, UnitDataObject dataObj)
	{
		if (uo == null) {
			Debug.LogError ("UnitObject is null?!!!!!");
			return;
		}
		if (dataObj == null) {
			Debug.LogError ("UnitDataObject is null?!!!!!");
			return;
		}

		int skill1 = (dataObj.fixedSkill.Count > 0) ? dataObj.fixedSkill[0] : uo.skill1;
		int skill2 = (dataObj.fixedSkill.Count > 1) ? dataObj.fixedSkill[1] : uo.skill2;
		int skill3 = (dataObj.fixedSkill.Count > 2) ? dataObj.fixedSkill[2] : uo.skill3;

		CheckSkill (
			skill1, (dataObj.fixedSkill.Count > 0), 
			Skill1, Skill1Number, Skill1Element, uType
		);
		CheckSkill (
			skill2, (dataObj.fixedSkill.Count > 1), 
			Skill2, Skill2Number, Skill2Element, uType
		);
		CheckSkill (
			skill3, (dataObj.fixedSkill.Count > 2), 
			Skill3, Skill3Number, Skill3Element, uType
		);

		if (PSkill != null)
			PSkill.text = Caption.Get("P_Skill_" + dataObj.passiveSkill);

		// Level-one preview cards show only the slots that hold fixed skills; all other cards show
		// all three.
		OpenSkill(Skill1Obj, ((!isLvOne) || (dataObj.fixedSkill.Count > 0)));
		OpenSkill(Skill2Obj, ((!isLvOne) || (dataObj.fixedSkill.Count > 1)));
		OpenSkill(Skill3Obj, ((!isLvOne) || (dataObj.fixedSkill.Count > 2)));
	}

	private void OpenSkill(GameObject skillObj, bool open)
	{
		if (skillObj != null)
		{
			skillObj.SetActive(open);
		}
	}

	public void ResetStatus()
	{
		// unitSprite has no null check, so it must be assigned. The border is reset with rarity 0,
		// the lower-tier pair.
		this.unitSprite.Clear();
		if (this.NameLabel != null)
			this.NameLabel.text = string.Empty;
		if (this.LvLabel != null)
			this.LvLabel.text = string.Empty;
		if (this.ClassLabel != null)
			this.ClassLabel.text = string.Empty;
		if (this.ElementLabel != null)
			this.ElementLabel.text = string.Empty;
		if (this.ElementSprite != null)
			this.ElementSprite.gameObject.SetActive(false);
		if (this.Rare != null)
		{
			this.Rare.star = 0;
			this.Rare.Modify();
		}

		if (this.NameTitleLabel != null)
			this.NameTitleLabel.text = string.Empty;

		SetBorder(0);
	}

	/// <summary>
	/// The player's main unit is drawn from the avatar; any other unit is drawn by ID and has its
	/// quest count hidden. masked toggles the question-mark overlay.
	/// </summary>
	private void SetupTumb(int id, AvatarObject ao, bool masked)
	{
		if (UnitDataObject.IsMyMainUnit(id))
		{
			this.unitSprite.Setup(ao);
		}
		else
		{
			this.unitSprite.Setup(id, false);
			if (this.QuestCountLabel != null)
			{
				this.QuestCountLabel.gameObject.SetActive(false);
			}
		}
		OpenQuestionMark(masked);
	}

	public void OpenQuestionMark(bool opened)
	{
		if (NoShowSprite != null)
		{
			NoShowSprite.gameObject.SetActive(opened);
		}
	}

	public void CloseNoUseAtLibrary(bool closed)
	{
		// Passing true hides the exp label and the exp bar; false shows them again.
		if (ExpLabel != null)
		{
			ExpLabel.gameObject.SetActive(!closed);
		}
		if (ExpProgressBar != null)
		{
			ExpProgressBar.gameObject.SetActive(!closed);
		}
	}

	/// <summary>
	/// The name comes from the instance with the avatar when one exists, otherwise from a caption
	/// keyed by the data ID. The level is written only when there is an instance.
	/// </summary>
	public void SetStatus(UnitObject uo, UnitDataObject dataObj, AvatarObject ao)
	{
		if (dataObj == null) {
			Debug.LogError ("UnitDataObject is null ?!!!!!");
			return;
		}

		SetupTumb(unitID, ao, false);

		if (NameLabel != null)
		{
			if (uo != null) {
				NameLabel.text = uo.GetLocalName (ao);
			} else {
				NameLabel.text = Caption.Get ("unit_" + dataObj.id.ToString());
			}
		}

		if (LvLabel != null && uo != null)
			LvLabel.text = "等级." + uo.GetLv().ToString();
		if (ClassLabel != null)
			ClassLabel.text = Caption.Get("class_" + dataObj.GetClass().ToString());
		if (ElementLabel != null)
			ElementLabel.text = Caption.Get("Element_" + dataObj.GetElement());

		string elem;
		if (ElementSprite != null)
		{
			elem = GetElementSpriteName(dataObj.GetElement());
			if (!string.IsNullOrEmpty(elem))
			{
				ElementSprite.spriteName = elem;
			}
			// The element sprite is hidden when the element maps to an empty sprite name, which
			// happens only for -1.
			ElementSprite.gameObject.SetActive(!string.IsNullOrEmpty(elem));
		}

		if (Rare != null)
		{
			Rare.star = dataObj.rare;
			Rare.Modify();
		}

		if (NameTitleLabel != null)
		{
			// The player's main unit gets a shared title caption; every other unit gets one keyed
			// by its ID.
			if (UnitDataObject.IsMyMainUnit(unitID))
				NameTitleLabel.text = Caption.Get("title_my_unit");
			else
				NameTitleLabel.text = Caption.Get("title_" + unitID.ToString());
		}

		SetAbilityType(dataObj);
	}

	public void ResetRestData()
	{
		if (MaxLvLabel != null)
			MaxLvLabel.text = string.Empty;
		if (ExpProgressBar != null)
			ExpProgressBar.value = 0f;
		if (ExpLabel != null)
			ExpLabel.text = string.Empty;
		if (Limit != null)
			Limit.limit = 0;
		if (MoveTypeLabel != null)
			MoveTypeLabel.text = string.Empty;
		if (KPLabel != null)
			KPLabel.text = string.Empty;
	}

	public void SetRestData(UnitObject uo, UnitDataObject dataObj)
	{
		if (MaxLvLabel != null)
			MaxLvLabel.text = (dataObj.levelCap + uo.limit*5).ToString();

		if (ExpProgressBar != null)
		{
			// Bar fill is the ratio of GetExp to the gap to the next level at the current level.
			ExpProgressBar.value = ((float)uo.GetExp() / (float)uo.GetExpGapToNextLv(uo.GetLv()));
		}

		if (ExpLabel != null)
			ExpLabel.text = uo.GetExp().ToString() + "/" + uo.GetExpGapToNextLv(uo.GetLv()).ToString();

		if (Limit != null)
			Limit.limit = uo.limit;

		if (MoveTypeLabel != null)
		{
			// The movement type caption comes from the class data's type for the unit's class.
			var data = ClientData.instance.GetClassData(dataObj._class);
			MoveTypeLabel.text = Caption.Get("MovingType_" + data.type.ToString());
		}
		if (KPLabel != null)
			KPLabel.text = uo.GetKP().ToString() + "缘分币";
	}

	#region Set Pre Data Functions

	// just for draggable card
	public bool InitPreData()
	{
		// Reads the local player's instance. Returns true, and previews stats for the current
		// level, only when the level derived from exp is below the maximum; returns false on
		// missing data or a maxed unit.
		var uDataObj = ClientData.GetUnitData(unitID);
		var uObj = ClientData.instance.GetUnit(unitID);

		if (uDataObj == null || uObj == null)
		{
			Debug.LogWarning("null -> unitID: " + unitID 
				+ ", UnitDataObject: " + uDataObj +  ", UnitObject: "
				+ uObj);
			return false;
		}

		var isLobbyCard = (uObj.GetLevel(uObj.exp) < uObj.GetMaxLv());
		if (isLobbyCard)
		{
			// Set Next Lv
			SetNextLvStatus(uDataObj, uObj, uObj.GetLevel(uObj.exp));
		}
		return isLobbyCard;
	}

	/// <summary>
	/// Converts the predicted level to its exp with GetLevelExp and previews stats at that exp.
	/// When out of range, the level text shows the maximum level in color markup instead of
	/// predicLV.
	/// </summary>
	public void SetNextLvStatus(UnitDataObject udo, UnitObject uo, int predicLV, bool outOfRange=false)
	{
		var ldef = uo.GetLevelExp(predicLV);
		SetPreAbility( ldef, udo, uo );

		if (LvLabel != null)
		{
			if (outOfRange)
			{
				LvLabel.text = "等级.[" + OutofRangeColor + "]" + uo.GetMaxLv() + "[-]";
			}
			else
			{
				LvLabel.text = "等级." + predicLV.ToString();
			}
		}
	}

	/// <summary>
	/// Previews the local unit at expectExp in three steps: identity fields, then the exp bar and
	/// counts, then level and stats.
	/// </summary>
	public void SetPreData(int expectExp, bool OutofRange)
	{
		var uDataObj = ClientData.GetUnitData(unitID);
		var uObj = ClientData.instance.GetUnit(unitID);

		if (uDataObj == null || uObj == null)
		{
			Debug.LogWarning("UnitDataObject : " + uDataObj + ", UnitObject : " + uObj);
			return;
		}

		//lobby info
		SetPreStatus(expectExp, uDataObj, uObj);

		SetPreStatusTwo(expectExp, uDataObj, uObj, OutofRange);

		// Set Next Lv
		SetNextLvStatus(uDataObj, uObj, uObj.GetLevel(expectExp), OutofRange);
	}

	/// <summary>
	/// Stat getters read unit.exp, so it is set to finalExp for the duration and restored at the
	/// end; the object comes from client data and other views read it. The baseline comparisons use
	/// unit.lv, which this method does not change.
	/// </summary>
	public void SetPreAbility(int finalExp, UnitDataObject data, UnitObject uo)
	{
		var unit = uo;
		var originalExp = unit.exp;

		unit.exp = finalExp;
		if (Move != null)
		{
			Move.text = unit.GetMove().ToString();
			if (unit.GetMove() != data.move) {
				Move.text = "[FFFF88]"+Move.text+"[-]";
			}
		}
		if (HP != null) {
			HP.text = unit.GetHp().ToString ();
			if (unit.GetHp () != UnitNumericalData.getNewHp (
				    data.maxHP, (UnitNumericalData.TalentType)data.curveHP, unit.lv
			    )) {
				HP.text = "[FFFF88]" + HP.text + "[-]";
			}
		}
		if (Attack != null) {
			Attack.text = unit.GetAttack ().ToString ();
			if (unit.GetAttack () != UnitNumericalData.getNewAtk (
				    data.maxAtk, (UnitNumericalData.TalentType)data.curveAtk, unit.lv
			    )) {
				Attack.text = "[FFFF88]" + Attack.text + "[-]";
			}
		}
		if (Defence != null) {
			Defence.text = unit.GetDefence ().ToString ();
			if (unit.GetDefence () != UnitNumericalData.getNewDef (
				    data.maxDef, (UnitNumericalData.TalentType)data.curveDef, unit.lv
			    )) {
				Defence.text = "[FFFF88]" + Defence.text + "[-]";
			}
		}
		if (MagicPower != null) {
			MagicPower.text = unit.GetMagicPower ().ToString ();
			if (unit.GetMagicPower () != UnitNumericalData.getNewMp (
				    data.maxMag, (UnitNumericalData.TalentType)data.curveMag, unit.lv
			    )) {
				MagicPower.text = "[FFFF88]" + MagicPower.text + "[-]";
			}
		}
		if (Dodge != null) {
			Dodge.text = unit.GetDodge ().ToString ();
			if (unit.GetDodge () != UnitNumericalData.getNewDod (
				    data.maxDod, (UnitNumericalData.TalentType)data.curveDod, unit.lv
			    )) {
				Dodge.text = "[FFFF88]" + Dodge.text + "[-]";
			}
		}
		if (Accuracy != null) {
			Accuracy.text = unit.GetHitRate ().ToString ();
			if (unit.GetHitRate () != UnitNumericalData.getNewHit (
				    data.maxHit, (UnitNumericalData.TalentType)data.curveHit, unit.lv
			    )) {
				Accuracy.text = "[FFFF88]" + Accuracy.text + "[-]";
			}
		}
		if (CriticalHit != null) {
			CriticalHit.text = unit.GetCritHit ().ToString ();
			if (unit.GetCritHit () != UnitNumericalData.getNewCrt (
				    data.maxCri, (UnitNumericalData.TalentType)data.curveCri, unit.lv
			    )) {
				CriticalHit.text = "[FFFF88]" + CriticalHit.text + "[-]";
			}
		}

		// post treat
		unit.exp = originalExp;
	}

	/// <summary>
	/// Redraws portrait, title, name, max level, class, element, stars and border from the instance
	/// and static data, using the local avatar when none is given.
	/// </summary>
	public void SetPreStatus(int finalExp, UnitDataObject dataObj, UnitObject uo, AvatarObject ao = null)
	{
		if (ao == null)
		{
			ao = ClientData.instance.AvatarData;
		}
		if (UnitDataObject.IsMyMainUnit(unitID))
		{
			unitSprite.Setup(ao);
			if (NameTitleLabel != null)
				NameTitleLabel.text = Caption.Get("title_my_unit");
		}
		else
		{
			unitSprite.Setup(unitID, false);
			if (NameTitleLabel != null)
				NameTitleLabel.text = Caption.Get("title_" + unitID.ToString());
		}

		if (NameLabel != null)
			NameLabel.text = uo.GetLocalName(ao);
		if (MaxLvLabel != null)
			MaxLvLabel.text = (dataObj.levelCap + uo.limit*5).ToString();

		if (ClassLabel != null)
			ClassLabel.text = Caption.Get("class_" + uo.GetClass().ToString());
		if (ElementLabel != null)
			ElementLabel.text = Caption.Get("Element_" + uo.GetElement());

		string elem;
		if (ElementSprite != null)
		{
			elem = GetElementSpriteName(uo.GetElement());
			if (!string.IsNullOrEmpty(elem))
			{
				ElementSprite.spriteName = elem;
			}
			ElementSprite.gameObject.SetActive(!string.IsNullOrEmpty(elem));
		}

		if (Rare != null)
		{
			Rare.star = dataObj.rare;
			Rare.Modify();
		}
		this.SetBorder(dataObj.rare);
	}

	/// <summary>
	/// ncLv is the level that finalExp reaches, ndef is the exp past that level's threshold, and
	/// nrdef is the gap to the next level. If GetLevelExp gives 400 for that level and finalExp is
	/// 450 with a gap of 100, the bar is 0.5 and the label reads 50/100. Out of range, the count
	/// shows 0 in color markup before /gap.
	/// </summary>
	public void SetPreStatusTwo(int finalExp, UnitDataObject dataObj, UnitObject uo, bool OutofRange)
	{
		// pre check
		int ncLv = uo.GetLevel(finalExp);
		int ndef = finalExp - uo.GetLevelExp(ncLv);
		int nrdef = uo.GetExpGapToNextLv(uo.GetLevel(finalExp));


		if (ExpProgressBar != null)
		{
			ExpProgressBar.value = (float)ndef / (float)nrdef;
		}


		if (ExpLabel != null)
		{
			if(OutofRange)
			{
				ExpLabel.text = "[" + OutofRangeColor + "]0[-]";
			}
			else
			{
				ExpLabel.text = ndef.ToString();
			}
			ExpLabel.text += "/" + nrdef.ToString();
		}

		if (Limit != null)
			Limit.limit = uo.limit;

		if (MoveTypeLabel != null)
		{
			var data = ClientData.instance.GetClassData(dataObj._class);
			MoveTypeLabel.text = Caption.Get("MovingType_" + data.type.ToString());
		}
	}

	#endregion

	#region Weapon

	/// <summary>
	/// Clears names and icons; the skill number widget is hidden rather than emptied.
	/// </summary>
	public void ResetWeapon()
	{
		if (WeaponIconSprite != null)
			WeaponIconSprite.spriteName = string.Empty;
		if (WeaponLabel != null)
			WeaponLabel.text = string.Empty;
		if (WeaponTypeLabel != null)
			WeaponTypeLabel.text = string.Empty;

		if (WeaponSkillElement != null)
			WeaponSkillElement.spriteName = string.Empty;
		if (WeaponSkillLabel != null)
			WeaponSkillLabel.text = string.Empty;
		if (WeaponSkillNumber != null)
			WeaponSkillNumber.gameObject.SetActive(false);
	}

	/// <summary>
	/// uo is used without a null check. An empty weapon string resets every weapon field. A weapon
	/// string with no resolvable weapon object only greys the skill label to the none caption and
	/// leaves the other fields as they were.
	/// </summary>
	public void SetWeapon(UnitObject uo)
	{
		if (!isNeedShowWeapon)
		{
			return;
		}

		if (!string.IsNullOrEmpty(uo.weapon))
		{
			WeaponObject wobj = null;

			// The local player's weapon is looked up by weapon string and unit ID; another
			// player's comes from the cached leader equipment for that UID.
			if ( string.IsNullOrEmpty(UID) || UID == ClientData.instance.UserData.UID ) {
				wobj = ClientData.instance.weaponSystem.GetEquipment(uo.weapon, uo.id);
			}
			else {
				wobj = ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment(UID, uo.id, null);
			}
			if (wobj != null)
			{
				var wbody = ClientData.instance.weaponDesignTable.GetWeaponDesignData(wobj.id);

				if (wobj.skill >= 0)
				{
					var wskill = Skill.GetSkill(wobj.skill);
					// An unknown weapon skill logs and returns, leaving the label, number, type
					// and icon unchanged.
					if (wskill == null)
					{
						Debug.LogError("Bad skill ID:" + wobj.skill.ToString());
						return;
					}
					if (WeaponSkillElement != null)
					{
						WeaponSkillElement.gameObject.SetActive(true);
						WeaponSkillElement.spriteName = GetElementSpriteName(wskill.Element);
					}
					if (WeaponSkillLabel != null)
					{
						WeaponSkillLabel.gameObject.SetActive(true);
						WeaponSkillLabel.color = skillFixColor;
						WeaponSkillLabel.text = Caption.Get("Skill_" + wobj.skill.ToString());
					}
					if (WeaponLabel != null)
					{
						// The Of caption is used as a format string filled with the skill's name,
						// followed by the weapon's own caption.
						WeaponLabel.text = string.Format( 
							"{0}{1}",
							string.Format(Caption.Get("Of"), Skill.GetSkill(wobj.skill).Name),
							Caption.Get("Weapon_" + wobj.id.ToString())
						);
					}
				}
				else
				{
					if (WeaponSkillElement != null)
					{
						WeaponSkillElement.gameObject.SetActive(false);
					}
					if (WeaponSkillLabel != null)
					{
						WeaponSkillLabel.gameObject.SetActive(false);
					}
					if (WeaponLabel != null)
					{
						WeaponLabel.text = string.Format (
							"{0}",
							Caption.Get("Weapon_" + wobj.id.ToString())
						);
					}
				}
				if (WeaponSkillNumber != null)
				{
					WeaponSkillNumber.gameObject.SetActive(true);
				}
				if (WeaponTypeLabel != null)
				{
					// The type caption is empty when the weapon has no design data.
					WeaponTypeLabel.text = (wbody == null) ? string.Empty : Caption.Get("Weapon_type_" + wbody.type.ToString());
				}

				if (WeaponIconSprite != null)
				{
					var wIconPath = string.Empty;
					var wIconName = string.Empty;
					// An external icon map entry supplies both the atlas and the sprite name;
					// otherwise the design data's icon name is set on the sprite's current atlas.
					if (ClientData.extIconsMap.GetPathAndName(IconType.Weapon, wobj.id, out wIconPath, out wIconName))
					{
						WeaponIconSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(wIconPath);
						WeaponIconSprite.spriteName = wIconName;
					}
					else
					{
						WeaponIconSprite.spriteName = (wbody == null) ? string.Empty : wbody.icon;
					}
				}
			}
			else
			{
				if (WeaponSkillLabel != null)
				{
					WeaponSkillLabel.color = skillBadColor;
					WeaponSkillLabel.text = Caption.Get("Skill_None");
				}
			}
		}
		else
		{
			ResetWeapon();
		}
	}

	#endregion

	public void onClick()
	{
		// Clicks are ignored while a click routine runs and on the equippable units page. Stopping
		// the routine by name before starting it again keeps only one running.
		if (isLockClick) {
			return;
		}
		if (null != parent && parent.URL == "/equippableunitspage/") {
			return;
		}

		StopCoroutine("_onClick");

		StartCoroutine("_onClick");
	}

	IEnumerator _onClick()
	{
		// A hold that just opened the detail page swallows this click; the lock is not yet set, so
		// nothing needs clearing.
		if (hasHold)
			yield break;

		isLockClick = true;
		// The first matching handler wins, in order: multi-select, change teammate, change knight
		// teammate, exp book, key, raid waiting, knights icon select, then the detail page. Each
		// early exit clears isLockClick.
		var listPage = parent.GetComponent<SelectListPage>();
		var knightlistPage = parent.GetComponent<SelectKnightListPage>();
		if (isMultiChose && listPage != null)
		{
			listPage.SelectUnitIDs(this);
			isLockClick = false;
			yield break;
		}
		if (listPage != null)
		{
			if (listPage.URL.Equals("/changeteammatepage/"))
			{
				listPage.SelectUnit(unitID);
				isLockClick = false;
				yield break;
			}
		}
		if (knightlistPage != null)
		{
			if (knightlistPage.URL.Equals("/changeknightteammatepage/"))
			{
				knightlistPage.SelectUnit(unitID);
				isLockClick = false;
				yield break;
			}
		}
		if (listPage != null)
		{
			if (listPage.URL.Equals("/useexpbookpage/"))
			{
				// Closes the list and opens the upgrade page with the ID appended: unit 12 goes to
				// /expbookupgradepage/12.
				UIFrameManager.CloseURL(listPage.URL);
				UIFrameManager.GoURL("/expbookupgradepage/" + unitID.ToString());
				isLockClick = false;
				yield break;
			}
		}

		if (listPage != null) {
			if (listPage.URL.Equals ("/usekeypage/")) {
				listPage.SelectUnit (this);
				isLockClick = false;
				yield break;
			}
		}

		RaidWaitingPage raidList = parent.GetComponent<RaidWaitingPage>();
		if (raidList != null)
		{
			raidList.SelectUnit(this);
			isLockClick = false;
			yield break;
		}

		KnightsSelectIconPage knightsIconList = parent.GetComponent<KnightsSelectIconPage>();
		if (knightsIconList != null) {
			knightsIconList.SelectCard (this);
			isLockClick = false;
			yield break;
		}

		BaseLobbyMode.instance.OpenConnectingPage();

		// for authencity. don't remove
		yield return new WaitForSeconds(0.15f);

		var framePage = UIFrameManager.GetPageFromURL("/unitdetailpage/");
		var detailPage = framePage.GetComponent<UnitDetailPage>();
		// Level-one cards open the detail page in the full detail mode; every other card opens it
		// in the team mode.
		if (isLvOne && detailPage != null)
		{
			detailPage.Setup(unitID, UnitCardType.fulldetail, isLvOne, thisUnitObj, UID);
		}
		else if (!isLvOne && detailPage != null)
		{
			detailPage.Setup(unitID, UnitCardType.fullForTeam, isLvOne, thisUnitObj, UID);
		}
		// Waits one frame after setting up the detail page before running the button handler or
		// playing the open sound.
		yield return null;

		if (btnController != null)
		{
			btnController.OnIconClick();
		}
		else
		{
			ButtonSFX.ins.Open();
		}
		isLockClick = false;
	}

	private void OnDrag()
	{
		// Any drag cancels a pending hold.
		nullifyHold = true;
		if (parent != null && !isAlly)
		{
			DraggingUnitCard clone = null;

			if (parent.URL.Contains("/editteampage"))
			{
				clone = parent.GetComponent<EditTeamPage>().draggingUnitCard;
			}
			else if (parent.URL.Contains("/editknightteampage"))
			{
				clone = parent.GetComponent<EditKnightTeamPage>().draggingUnitCard;
			}
			else if (parent.GetComponent<DeployPage>())
			{
				clone = parent.GetComponent<DeployPage>().draggingUnitCard;
			}
			else if (parent.GetComponent<KnightDungeonPage>())
			{
				clone = parent.GetComponent<KnightDungeonPage>().draggingUnitCard;
			}

			// On the first drag frame only (the clone is still inactive), the clone shows this
			// unit as a head-only card and this card's status, stats, skills and rest data are
			// cleared; the weapon fields are left as they are.
			if (clone != null && unitID > -1 && !clone.gameObject.activeSelf)
			{
				clone.Setup(unitID, UnitCardType.onlyhead, false, false, string.Empty, null, null);
				clone.gameObject.SetActive(true);

				ResetStatus();
				ResetAbility();
				ResetSkill();
				ResetRestData();
			}
		}
	}

	private void OnDragEnd()
	{
		// Every page branch follows one pattern: hide the clone, then, if the drop lands on a
		// non-ally card, change the team list and refresh the page's cards for its current tab.
		if (parent != null && !isAlly)
		{
			if (parent.URL.Contains("/editteampage"))
			{
				EditTeamPage editPage = parent.GetComponent<EditTeamPage>();

				if (editPage.draggingUnitCard.gameObject.activeSelf)
				{
					editPage.draggingUnitCard.gameObject.SetActive(false);

					bool isSwaped = false;

					if (UICamera.hoveredObject != null)
					{
						UnitsCard card = UICamera.hoveredObject.GetComponent<UnitsCard>();

						if (card != null && !card.isAlly)
						{
							int destination = editPage.Teammates.GetTeammateIdx(card);
							int start = editPage.Teammates.GetTeammateIdx(this);

							List<int> teamList = ClientData.instance.UserData.GetTeamList(-1);

							// A destination index at or past the list's end moves the start entry
							// to the end: [4,7,9] with start 0 and destination 3 becomes [7,9,4].
							// Otherwise the two entries swap: start 0 and destination 2 give
							// [9,7,4]. Only the swap sets isSwaped.
							if (destination >= teamList.Count)
							{
								teamList.Add(teamList[start]);
								teamList.RemoveAt(start);
							}
							else
							{
								int temp = teamList[destination];
								teamList[destination] = unitID;
								teamList[start] = temp;
								isSwaped = true;
							}
						}
					}
					// A drop away from any card also reaches here with isSwaped false.
					editPage.Teammates.DragSwapCard(isSwaped);
					editPage.Teammates.RefreshCards(editPage.TeamSwitcher.TabIdx);
				}
			}
			else if (parent.URL.Contains("/editknightteampage"))
			{
				EditKnightTeamPage editPage = parent.GetComponent<EditKnightTeamPage>();

				if (editPage.draggingUnitCard.gameObject.activeSelf)
				{
					editPage.draggingUnitCard.gameObject.SetActive(false);

					bool isSwaped = false;

					if (UICamera.hoveredObject != null)
					{
						UnitsCard card = UICamera.hoveredObject.GetComponent<UnitsCard>();

						if (card != null && !card.isAlly)
						{
							int destination = editPage.Teammates.GetTeammateIdx(card);
							int start = editPage.Teammates.GetTeammateIdx(this);

							// Knight team pages edit the GVE knight list instead of the regular
							// team list.
							List<int> teamList = ClientData.instance.UserData.GetKnightGVETeamList(-1);

							if (destination >= teamList.Count)
							{
								teamList.Add(teamList[start]);
								teamList.RemoveAt(start);
							}
							else
							{
								int temp = teamList[destination];
								teamList[destination] = unitID;
								teamList[start] = temp;
								isSwaped = true;
							}
						}
					}
					editPage.Teammates.DragSwapCard(isSwaped);
					editPage.Teammates.RefreshCards(editPage.TeamSwitcher.TabIdx);
				}
			}
			else if (parent.GetComponent<DeployPage>())
			{
				DeployPage deployPage = parent.GetComponent<DeployPage>();

				if (deployPage.draggingUnitCard.gameObject.activeSelf)
				{
					deployPage.draggingUnitCard.gameObject.SetActive(false);

					bool isSwaped = false;

					if (UICamera.hoveredObject != null)
					{
						UnitsCard card = UICamera.hoveredObject.GetComponent<UnitsCard>();

						if (card != null && !card.isAlly)
						{
							int destination = deployPage.Teammates.GetTeammateIdx(card);
							int start = deployPage.Teammates.GetTeammateIdx(this);

							List<int> teamList = ClientData.instance.UserData.GetTeamList(-1);

							if (destination >= teamList.Count)
							{
								teamList.Add(teamList[start]);
								teamList.RemoveAt(start);
							}
							else
							{
								int temp = teamList[destination];
								teamList[destination] = unitID;
								teamList[start] = temp;
								isSwaped = true;
							}
						}
					}
					deployPage.Teammates.DragSwapCard(isSwaped);
					deployPage.Teammates.RefreshCards(deployPage.TeamSwitcher.TabIdx);
				}
			}
			else if (parent.GetComponent<KnightDungeonPage>())
			{
				KnightDungeonPage knightDungeonPage = parent.GetComponent<KnightDungeonPage>();
				// The dungeon page takes teammate indexes from its shared knight team list page
				// and reads its tab from SecondTabSwitcher.
				ShareKnightTeamListPage knightListPage = knightDungeonPage.teamListPage.GetComponent<ShareKnightTeamListPage>();

				if (knightDungeonPage.draggingUnitCard.gameObject.activeSelf)
				{
					knightDungeonPage.draggingUnitCard.gameObject.SetActive(false);

					bool isSwaped = false;

					if (UICamera.hoveredObject != null)
					{
						UnitsCard card = UICamera.hoveredObject.GetComponent<UnitsCard>();

						if (card != null && !card.isAlly)
						{
							int destination = knightListPage.GetTeammateIdx(card);
							int start = knightListPage.GetTeammateIdx(this);

							List<int> teamList = ClientData.instance.UserData.GetKnightGVETeamList(-1);

							if (destination >= teamList.Count)
							{
								teamList.Add(teamList[start]);
								teamList.RemoveAt(start);
							}
							else
							{
								int temp = teamList[destination];
								teamList[destination] = unitID;
								teamList[start] = temp;
								isSwaped = true;
							}
						}
					}
					knightListPage.DragSwapCard(isSwaped);

					SecondTabSwitcher tabSwitcher = knightDungeonPage.GetComponent<SecondTabSwitcher>();
					knightListPage.RefreshCards(tabSwitcher.TabIdx);
				}
			}
		}
	}

	private void OnPress(bool pressedDown)
	{
		// Stopping any earlier watcher first keeps at most one hold check pending.
		StopCoroutine("OnHoldCoroutine");

		if (pressedDown)
		{
			// A press resets both flags and records real time, so the new watcher measures from
			// this press.
			hasHold = false;
			pressedOn = Time.realtimeSinceStartup;
			nullifyHold = false;
			StartCoroutine(OnHoldCoroutine());

			if (parent != null)
			{
				DraggingUnitCard clone = null;

				if (parent.URL.Contains("/editteampage"))
				{
					clone = parent.GetComponent<EditTeamPage>().draggingUnitCard;
				}
				else if (parent.URL.Contains("/editknightteampage"))
				{
					clone = parent.GetComponent<EditKnightTeamPage>().draggingUnitCard;
				}
				else if (parent.GetComponent<DeployPage>())
				{
					clone = parent.GetComponent<DeployPage>().draggingUnitCard;
				}
				else if (parent.GetComponent<KnightDungeonPage>())
				{
					clone = parent.GetComponent<KnightDungeonPage>().draggingUnitCard;
				}

				if (clone != null)
				{
					// The clone's position is the sum of the local positions of this card and its
					// two parents, so the drag starts where the card sits; parent scale is not
					// applied.
					clone.transform.localPosition = this.transform.localPosition
					                              + this.transform.parent.localPosition
					                              + this.transform.parent.parent.localPosition;
				}
			}
		}
		else
		{
			// Release cancels the hold and parks pressedOn at its idle value.
			nullifyHold = true;
			pressedOn = float.MaxValue;
		}
	}

	IEnumerator OnHoldCoroutine()
	{
		// A hold counts only once 0.8 seconds of real time have passed since the press. Releasing
		// sets nullifyHold, so the loop exits at once and nullifyHold ends the coroutine.
		while (!nullifyHold && Time.realtimeSinceStartup - pressedOn <= holdThreshold)
			yield return null;

		if (nullifyHold)
			yield break ;
		// Empty slots and the library, shop and knights select icon pages don't open details on
		// hold.
		if (unitID < 0)
			yield break;
		if (parent != null && parent.URL.Contains("library"))
			yield break;
		if (parent != null && parent.positionURL.Contains("/shoppage"))
			yield break ;
		if (parent != null && parent.URL.Contains("/knightsselecticon"))
			yield break ;

		// The connecting overlay stays up through the short delay and the page switch, and is
		// closed one frame after navigation.
		BaseLobbyMode.instance.OpenConnectingPage();

		// for authencity. don't remove
		// about 0.2f seems good for it. if gets more waiting, is not smooth at all.
		yield return new WaitForSeconds(0.2f);

		var framePage = UIFrameManager.GetPageFromURL(unitdetailURL);
		var detailPage = framePage.GetComponent<UnitDetailPage>();

		if (detailPage != null)
		{
			yield return null;
			detailPage.Setup(unitID, UnitCardType.onHold, isLvOne, thisUnitObj, UID);
			yield return null;
			// For another player's unit, the embedded card is set up again with that owner's UID,
			// avatar and instance, so its lookups use that player's data.
			if (!string.IsNullOrEmpty(UID) && !UID.Equals(ClientData.instance.UserData.UID)) {
				detailPage.unit.Setup(unitID, UnitCardType.fullForTeam, false, false, UID, mAO, thisUnitObj);
			}
		}

		// if not hold this go unitdetailpage right away after press this button
		UIFrameManager.GoURL(unitdetailURL);

		// Marks the hold as done, so the click that follows the release exits at once.
		pressedOn = float.MaxValue;
		hasHold = true;

		yield return null;
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	#region Common Funtions

	/// <summary>
	/// For a skill ID of 0 or more: the name caption is shown. A fixed skill gets the fixed tag
	/// only on team or hold cards, in the fixed color. An equippable skill shows the owned count,
	/// "x3" for three, in the equip color, or the faded color when none are owned. A negative ID
	/// shows a change prompt on team cards and the none caption elsewhere, with no element. An
	/// unknown ID logs and returns without touching the widgets.
	/// </summary>
	public static void CheckSkill(int skillID, bool isFixed
		, UILabel name, UILabel num, UISprite elem, UnitCardType cardType)
	{
		string sName = string.Empty;
		string sNum = string.Empty;
		int sElem = -1;
		Color sColor = skillEquipColor;

		if (skillID >= 0)
		{
			sName = Caption.Get("Skill_" + skillID.ToString());
			if (isFixed)
			{
				if (cardType == UnitCardType.fullForTeam || cardType == UnitCardType.onHold)
					sNum = Caption.Get("FixedSkill");
				else
					sNum = string.Empty;
				sColor = skillFixColor;
			}
			else
			{
				sNum = "x" + ClientData.instance.GetSkillNum(skillID).ToString();
				if (ClientData.instance.GetSkillNum(skillID) > 0)
					sColor = skillEquipColor;
				else
					sColor = skillBadColor;
			}
			Skill skill = Skill.GetSkill(skillID);
			if (skill == null)
			{
				Debug.LogError("Bad skill ID:" + skillID.ToString());
				return ;
			}
			sElem = skill.Element;
		}
		else
		{
			if (cardType == UnitCardType.fullForTeam)
				sName = Caption.Get("ChangeNewSkill");
			else
				sName = Caption.Get("Skill_None");
			sNum = string.Empty;
			sColor = skillBadColor;
			sElem = -1;

		}
		SetSkillLabel(name, num, elem, sName, sNum, sElem, sColor);
	}

	/// <summary>
	/// Writes text and color to whichever widgets are assigned. The element sprite keeps its old
	/// name and is hidden when the element maps to an empty name.
	/// </summary>
	public static void SetSkillLabel(UILabel name, UILabel num, UISprite elem, string sName, string sNum, int sElem, Color sColor)
	{
		if (name != null)
		{
			name.text = sName;
			name.color = sColor;
		}
		if (num != null)
		{
			num.text = sNum;
			num.color = sColor;
		}
		if (elem != null)
		{
			string sprName = GetElementSpriteName(sElem);

			if (!string.IsNullOrEmpty(sprName))
			{
				elem.spriteName = sprName;
			}
			elem.gameObject.SetActive(!string.IsNullOrEmpty(sprName));
		}
	}

	public static UnitObject GetLvOneUnitObject (int unitID, int limit=0)
	{
		// A level-1 unit carrying the given limit count.
		return CreateUnitObjectLvLimit (unitID, 1, limit);
	}

	/// <summary>
	/// The level starts at 30 and gains 10 at each of rarity 3, 4 and 5, plus 5 per limit break:
	/// rarity 4 with limit 2 gives 30+10+10+10 = 60. Missing static data shows a debug message and
	/// returns null.
	/// </summary>
	public static UnitObject GetLvMaxUnitObjectByLimit(int unitID, int limit)
	{
		var uDataObj = ClientData.GetUnitData(unitID);
		if (uDataObj == null)
		{
			BaseLobbyMode.instance.OpenDebugMsg(unitID +" data missing");
			return null;
		}
		var lv = 30; // general unit

		if (uDataObj.rare >= 3)
		{
			lv += 10;
		}
		if (uDataObj.rare >= 4)
		{
			lv += 10;
		}
		if (uDataObj.rare >= 5)
		{
			lv += 10;
		}
		// each limit breaking +5
		lv += (5* limit);
		return CreateUnitObjectLvLimit(unitID, lv, limit);
	}

	public static UnitObject CreateUnitObjectLvLimit (int unitID, int lv, int limit)
	{
		UnitObject uObj = new UnitObject ();
		UnitDataObject uDataObj = ClientData.GetUnitData (unitID);
		// Returns null for missing static data, a level below 1 or a negative limit.
		if (uDataObj == null || lv < 1 || limit < 0) {
			return null;
		}
		uObj.id = uDataObj.id;
		uObj.lv = lv;
		uObj.name = uDataObj.name;
		// Fixed skills fill the slots by position; slots without one get -1, the empty-skill
		// value.
		if (uDataObj.fixedSkill.Count > 0) {
			uObj.skill1 = uDataObj.fixedSkill [0];
		} else {
			uObj.skill1 = -1;
		}
		if (uDataObj.fixedSkill.Count > 1) {
			uObj.skill2 = uDataObj.fixedSkill [1];
		} else {
			uObj.skill2 = -1;
		}
		if (uDataObj.fixedSkill.Count > 2) {
			uObj.skill3 = uDataObj.fixedSkill [2];
		} else {
			uObj.skill3 = -1;
		}
		uObj.userID = string.Empty;
		uObj.limit = limit;
		uObj.exp = 0;
		// Exp is the sum of the per-level requirement for the unit's exp curve over levels 1 to
		// lv-1: level 1 gets 0, and level 3 gets the entries for levels 1 and 2.
		for (int i = 1; i < lv; i++) {
			uObj.exp += ClientData.GetLevelInfo (i).expType [uDataObj.curveExp];
		}
		return uObj;
	}

	public static string GetElementSpriteName(int origin)
	{
		// Elements 1 to 6 map to icons 00 to 05, and -1 to an empty name that callers use to hide
		// the sprite. Every other value, including 0, falls back to icon 06.
		if (origin == 1)
			return "property_icon_00";
		if (origin == 2)
			return "property_icon_01";
		if (origin == 3)
			return "property_icon_02";
		if (origin == 4)
			return "property_icon_03";
		if (origin == 5)
			return "property_icon_04";
		if (origin == 6)
			return "property_icon_05";
		if (origin == -1)
			return string.Empty;
		return "property_icon_06";
	}

	public static string GetUnitBorderName(int rare)
	{
		// Rarity 3 and above selects the higher-tier sprite in each of these border helpers.
		return (rare >= 3) ? "box_role_01" : "box_role_00";
	}

	public static string GetElemBorderName(int rare)
	{
		return (rare >= 3) ? "box_role_02" : "box_role_05";
	}

	public static string GetCircleBorderName(int rare)
	{
		return (rare >= 3) ? "box_role_03" : "box_role_04";
	}
	#endregion

	//GVE knights. select knights
	public void setOnlyHead(int id, bool bFirst = false, bool bLvOne = false, bool bNoshow = false ){
		// A reduced setup that reads only the local player's data. The static data is used without
		// a null check, so the ID must have an entry.
		unitID = id;
		isLvOne = bLvOne;
		isNoShow = bNoshow;

		var buttonEmptyCard = GetComponent<UIButton>();
		if (buttonEmptyCard != null) {
			buttonEmptyCard.enabled = !bNoshow;
		}

		// The first call resets the overlays. In level-one mode it also drops the level and limit
		// references, so every later call on this card skips those widgets.
		if (bFirst) {
			OpenIdentitySprite(false, string.Empty);
			OpenKPLabel(false);
			ShowLocked(false);
			SelectCard(false);
			if (bLvOne) {
				if (LvLabel != null)
					LvLabel.gameObject.SetActive (false);
				LvLabel = null;
				Limit = null;
			}
			if (LvLabel != null)
				LvLabel.gameObject.SetActive(true);
		}

		var unitData = ClientData.GetUnitData(unitID);
		SetBorder(unitData.rare);

		var unitObj = ClientData.instance.UserData.units.Find(uo => uo.id == unitID);
		var ao = ClientData.instance.AvatarData;

		// Hidden: thumbnail with the question mark, stars, element hidden and name cleared;
		// NameLabel must be assigned here.
		if (bNoshow) {
			SetupTumb(unitID, ao, true);

			if (Rare != null)
			{
				Rare.star = unitData.rare;
				Rare.Modify();
			}

			if (ElementSprite != null)
				ElementSprite.gameObject.SetActive(false);
			this.NameLabel.text = string.Empty;

		} else {
			// SetStatus accepts a null instance, falling back to the caption name; lock, points
			// and limit are applied only when an instance exists.
			this.SetStatus(unitObj, unitData, ao);

			if (unitObj != null) {
				this.LockThisCard (unitObj.locked);
			}

			if (KPLabel != null && unitObj != null)
				KPLabel.text = unitObj.GetKP().ToString() + "缘分币";

			if (Limit != null && unitObj != null) {
				Limit.limit = unitObj.limit;
			}
		}

		thisUnitObj = unitObj;			
	}
}
