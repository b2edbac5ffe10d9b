/*
 * Shows one skill on a card. Setup clears every widget, looks up the player's SkillObject and the
 * Skill definition, then fills status (icon, name, stars, element, level) and data (type, count,
 * description, experience, power, rates, morale, cooldown). SetPreData and SetNextLvStatus preview
 * a skill at a given experience or level. On an EquipSkillPage, touch handling shares static press
 * state with that page: holding a card opens skillDetailPanel, and dragging after 0.2 seconds
 * moves a copy that can be dropped onto slot cards. Static helpers build icon and type sprite
 * names and repair missing icons from a shared default atlas.
 */
using UnityEngine;

public class StuffsCard : MonoBehaviour
{
	public UISprite BorderSprite;
	public UISprite ElemBorderSprite;

	public UISprite IconSprite;
	public UILabel NameLabel;

	public UIStarCount Rare;

	public UISprite ElementSprite;
	public UILabel ElementLabel;

	public UILabel LvLabel;

	public UILabel TypeLabel;
	public UISprite TypeSprite;
	public UILabel NumLabel;

	public UILabel InfoLabel;
	public UISlider ExpSlider;
	public UILabel ExpLabel;

	public UISprite BGSprite;

	public UILabel AtkLabel;
	public UILabel OccurLabel;

	public UILabel MoraleCost;
	public UILabel MoraleGain;
	public UILabel CDTime;

	public SelectBorder selector;

	/// <summary>
	/// -1 means no skill, and Update then never opens the detail panel.
	/// </summary>
	public int skillID;
	public StuffCardType sType;
	public bool isSelect = false;

	public bool isFixedSkill = false;
	public EquipSkillPage equipSkillPage;
	public bool isSlot = false;

	/// <summary>
	/// Background sprite names used by SetBGSprite; OutofRangeColor is written into NGUI color tags
	/// in preview text.
	/// </summary>
	const string FixedBGSprite = "board_00_2";
	const string EquipBGSprite = "board_00_1";
	const string SelectBGSprite = "board_00";
	const string OutofRangeColor = "E42217";

	/// <summary>
	/// Maximum description length in characters; -1 disables truncation in SetupData.
	/// </summary>
	private int infoWordCount = -1;
	private bool mIsSmall = false;

	UIDragScrollView mDragScrollView;
	/// <summary>
	/// Set only once a drag really starts, so OnDragEnd handles just the drags that OnDragStart
	/// accepted.
	/// </summary>
	private bool canDrag = false;

	public void SetInfoWordCount(int count) {
		infoWordCount = count;
	}

	// Use this for initialization
	void Start() {
		// The first card to start records its icon atlas for all cards, as the fallback used by
		// CheckSkillIcon.
		mDragScrollView = GetComponent<UIDragScrollView>();
		if (defaultAtlas == null && IconSprite != null) {
			defaultAtlas = IconSprite.atlas;
		}
	}

	// Update is called once per frame
	void Update() {
		// pressTime gates OnDragStart. After two seconds it is reset and stops counting, so a
		// longer hold no longer allows a drag until the next press.
		if(isPress) {
			pressTime += Time.deltaTime;
		}

		if(pressTime > 2.0f) {
			isPress = false;
			pressTime = 0f;
		}

		// Opens the detail panel once per press (isFirstPress), only on the card that received the
		// last press (static pressingSkillCard), and only when the page's shared press timer
		// reaches 0.2 seconds.
		if (skillID != -1 && EquipSkillPage.isPress && EquipSkillPage.pressTime >= 0.2f && skillDetailPanel != null && isFirstPress && pressingSkillCard != null && pressingSkillCard == this) {
			isFirstPress = false;
			ButtonSFX.ins.Open();
			skillDetailPanel.Setup(skillID, StuffCardType.ShortData, false);
			skillDetailPanel.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Drags that start within 0.2 seconds of the press return early and leave the scroll view to
	/// scroll the list; later drags disable it and carry a copy instead.
	/// </summary>
	protected void OnDragStart() {
		if(equipSkillPage != null && !canDrag) {
			Vector2 screenPos = UICamera.currentTouch.totalDelta;
			if (pressTime < 0.2f) return;
			if (mDragScrollView != null) mDragScrollView.enabled = false;
			// The copy is placed by summing this card's local position with its parent's and
			// grandparent's, then shifted by the touch's total movement so it starts under the
			// finger.
			equipSkillPage.draggingSkillCard.transform.localPosition = this.transform.localPosition + transform.parent.localPosition + transform.parent.parent.localPosition;
			equipSkillPage.draggingSkillCard.transform.localPosition += new Vector3(screenPos.x, screenPos.y);
			// Cancels the card's own movement so only the copy follows the touch.
			GetComponent<UIDragObject>().CancelMovement();
			if (!equipSkillPage.draggingSkillCard.gameObject.activeSelf) {
				equipSkillPage.draggingSkillCard.Setup(skillID, sType, mIsSmall);
				equipSkillPage.draggingSkillCard.gameObject.SetActive(true);
			}
			canDrag = true;
		}
	}

	private void OnDrag() {
	}

	/// <summary>
	/// Dropping onto a card marked isSlot first asks the page to change to this skill and then runs
	/// that slot's button click handlers.
	/// </summary>
	private void OnDragEnd() {
		if(equipSkillPage != null && canDrag) {
			if(equipSkillPage.draggingSkillCard.gameObject.activeSelf) {
				equipSkillPage.draggingSkillCard.gameObject.SetActive(false);

				bool noChanged = true;
				if(UICamera.hoveredObject != null) {
					StuffsCard otherSkillCard = UICamera.hoveredObject.GetComponent<StuffsCard>();
					if(otherSkillCard != null && otherSkillCard.isSlot) {
						equipSkillPage.ChangeSkill(this);
						EventDelegate.Execute(otherSkillCard.GetComponent<UIButton>().onClick);
						noChanged = false;
					}
				}

				if(noChanged) equipSkillPage.draggingSkillCard.gameObject.SetActive(false);
			}
			// Restores list scrolling and clears canDrag for the next press, whether or not the
			// drop hit a slot.
			if (mDragScrollView != null) mDragScrollView.enabled = true;
			canDrag = false;
		}
	}

	/// <summary>
	/// Static, shared by all cards and by the static CheckSkillIcon.
	/// </summary>
	private static UIAtlas defaultAtlas;

	private bool isPress = false;
	private float pressTime = 0f;

	/// <summary>
	/// Each press or release resets both this card's timer and the page's timer, and marks this
	/// card as the one being pressed.
	/// </summary>
	void OnPress(bool pressedDown) {
		pressTime = 0f;
		isPress = pressedDown;
		EquipSkillPage.pressTime = 0f;
		EquipSkillPage.isPress = pressedDown;
		isFirstPress = true;
		pressingSkillCard = this;
	}

	private bool isFirstPress = false;
	private static StuffsCard pressingSkillCard;
	public StuffsCard skillDetailPanel;


	public void SelectCard(bool selected) {
		if (selector == null) return;
		isSelect = selected;
		selector.SetSelect(isSelect);
	}

	/// <summary>
	/// Resetting before the lookups leaves the card blank for an unknown id; both the owned
	/// SkillObject and the Skill definition must exist before anything is filled.
	/// </summary>
	public void Setup(int id, StuffCardType type, bool typeSmall = false) {
		skillID = id;
		sType = type;
		mIsSmall = typeSmall;
		ResetStatus();
		ResetData();

		SkillObject skObj = ClientData.instance.GetSkill(skillID);
		Skill sk = Skill.GetSkill(skillID);

		if (skObj != null && sk != null) {
			SetupStatus(skObj, sk);
			SetupData(skObj, sk, typeSmall);
		}
	}

	public void ResetStatus() {
		if (IconSprite != null) {
			IconSprite.spriteName = string.Empty;
		}
		if (NameLabel != null) {
			NameLabel.text = string.Empty;
		}
		if (Rare != null) {
			Rare.star = 0;
			Rare.Modify();
		}
		if (ElementSprite != null) {
			ElementSprite.gameObject.SetActive(false);
		}
		if (LvLabel != null) {
			LvLabel.text = string.Empty;
		}
		if (BorderSprite != null) {
			BorderSprite.spriteName = UnitsCard.GetCircleBorderName(0);
		}
		if (ElemBorderSprite != null) {
			ElemBorderSprite.spriteName = UnitsCard.GetElemBorderName(0);
		}
	}

	/// <summary>
	/// Prefers an icon from ClientData.extIconsMap; CheckSkillIcon then replaces any sprite missing
	/// from the atlas with the skill type sprite.
	/// </summary>
	public void SetupStatus(SkillObject sObj, Skill sk) {
		if (defaultAtlas == null && IconSprite != null) {
			defaultAtlas = IconSprite.atlas;
		}
		string path;
		string iconName;
		if (IconSprite != null && ClientData.extIconsMap.GetPathAndName(IconType.Skill, sObj.id, out path, out iconName)) {
			IconSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(path);
			IconSprite.spriteName = iconName;
		} else if (IconSprite != null) {
			IconSprite.spriteName = GetSkillIconName(sObj.id);
		}
		CheckSkillIcon(IconSprite, sObj.id);
		if (NameLabel != null) {
			NameLabel.text = Caption.Get("Skill_" + sk.id.ToString());
			// Level 1 shows the bare name, while level 3, for example, adds +2.
			if (sObj.GetLv() > 1) {
				NameLabel.text += "+" + (sObj.GetLv() - 1).ToString();
			}
		}
		if (TypeLabel != null) {
			TypeLabel.text = Caption.Get("Skill_Type_" + ((int)sk.skillType).ToString());
		}
		if (Rare != null) {
			Rare.star = sk.Rare;
			Rare.Modify();
		}
		if (BorderSprite != null) {
			BorderSprite.spriteName = UnitsCard.GetCircleBorderName(sk.Rare);
		}
		if (ElemBorderSprite != null) {
			ElemBorderSprite.spriteName = UnitsCard.GetElemBorderName(sk.Rare);
		}
		string elemName = UnitsCard.GetElementSpriteName(sk.Element);
		if (ElementSprite != null && !string.IsNullOrEmpty(elemName)) {
			ElementSprite.spriteName = elemName;
		}
		if (ElementSprite != null) {
			ElementSprite.gameObject.SetActive(!string.IsNullOrEmpty(elemName));
		}
		if (ElementLabel != null) {
			ElementLabel.text = Caption.Get("Element_" + sk.Element.ToString());
		}
		if (LvLabel != null) {
			LvLabel.text = "Lv." + sObj.GetLv().ToString();
		}
	}

	/// <summary>
	/// If the sprite is not found in its atlas, switches back to the default atlas when one was
	/// recorded and shows the large type sprite.
	/// </summary>
	public static void CheckSkillIcon(UISprite iconSprite, int skillID) {
		if (iconSprite == null) return;
		if (!iconSprite.isValid) {
			if (defaultAtlas != null) {
				iconSprite.atlas = defaultAtlas;
			}
			iconSprite.spriteName = GetSkillTypeName(skillID, false);
		}
	}

	public void ResetData() {
		if (TypeLabel != null) {
			TypeLabel.text = string.Empty;
		}
		if (NumLabel != null) {
			NumLabel.text = string.Empty;
		}
		if (InfoLabel != null) {
			InfoLabel.text = string.Empty;
		}
		if (TypeSprite != null) {
			TypeSprite.spriteName = string.Empty;
		}
		if (ExpSlider != null) {
			ExpSlider.value = 0f;
		}
		if (ExpLabel != null) {
			ExpLabel.text = "0/0";
		}
		if (AtkLabel != null) {
			AtkLabel.text = "0";
		}
		if (OccurLabel != null) {
			OccurLabel.text = "0%";
		}
		if (MoraleCost != null) {
			MoraleCost.text = string.Empty;
		}
		if (MoraleGain != null) {
			MoraleGain.text = string.Empty;
		}
		if (CDTime != null) {
			// The cooldown's parent is hidden here and shown again by SetupData only for a
			// positive cooldown.
			CDTime.transform.parent.gameObject.SetActive(false);
			CDTime.text = string.Empty;
		}
	}

	public void SetupData(SkillObject sObj, Skill sk, bool isTypeSmall) {
		if (TypeLabel != null) {
			TypeLabel.text = Caption.Get("Skill_Type_" + ((int)sk.skillType).ToString());
		}
		if (NumLabel != null) {
			NumLabel.text = "x" + ClientData.instance.GetSkillNum(sObj.id).ToString();
		}
		if (ElementLabel != null) {
			ElementLabel.text = Caption.Get("Element_" + sk.Element.ToString());
		}
		if (InfoLabel != null) {
			InfoLabel.text = Caption.Get("Skill_Info_" + sObj.id.ToString());
			// Example: with infoWordCount 20 and a 35-character description, the first 20
			// characters are kept and the SkillInfoTooLong caption is appended.
			if (infoWordCount != -1 && InfoLabel.text.Length > infoWordCount) {
				InfoLabel.text = Caption.Get("Skill_Info_" + sObj.id.ToString()).Substring(0, infoWordCount) + Caption.Get("SkillInfoTooLong");
			}
		}
		string path;
		string iconName;
		if (TypeSprite != null) {
			// An external entry only swaps the atlas; the type sprite name is still used.
			if (ClientData.extIconsMap.GetPathAndName(IconType.Skill, sObj.id, out path, out iconName)) {
				TypeSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(path);
			}
			TypeSprite.spriteName = GetSkillTypeName(skillID, isTypeSmall);
		}
		if (ExpSlider != null) {
			// Fraction of the way to the next level, from the stored exp and the gap for sObj.lv.
			ExpSlider.value = (float)sObj.GetExp() / (float)sObj.GetExpGapToNextLv(sObj.lv);
		}
		if (ExpLabel != null) {
			ExpLabel.text = sObj.GetExp().ToString() + "/" + sObj.GetExpGapToNextLv(sObj.lv).ToString();
		}
		if (AtkLabel != null) {
			AtkLabel.text = sk.GetPowerByLv(sObj.GetLv()).ToString();
		}
		if (OccurLabel != null) {
			OccurLabel.text = GetOccurText(sk.GetOccurrenceByLv(sObj.GetLv()));
		}
		if (MoraleCost != null) {
			MoraleCost.text = sk.MoraleCost.ToString();
		}
		if (MoraleGain != null) {
			MoraleGain.text = sk.MoraleAdd.ToString();
		}
		if (CDTime != null && sk.CDTime > 0) {
			CDTime.transform.parent.gameObject.SetActive(true);
			CDTime.text = sk.CDTime.ToString() + "T";
		}
	}

	/// <summary>
	/// Returns whether the level reached by the current exp is below the maximum, and previews that
	/// level's stats when it is; it also returns false when either lookup fails.
	/// </summary>
	public bool InitPreData() {
		SkillObject skObj = ClientData.instance.GetSkill(skillID);
		Skill sk = Skill.GetSkill(skillID);
		if (skObj == null || sk == null) {
			Debug.LogWarning("null -> skillID: " + skillID + ", obj: " + skObj + ", sk: " + sk);
			return false;
		}
		bool isRemainExp = skObj.GetLevel(skObj.exp) < sk.GetMaxLv();

		if (isRemainExp)
			SetNextLvStatus(sk, skObj.GetLevel(skObj.exp));

		return isRemainExp;
	}

	public void SetNextLvStatus(Skill sk, int predicLV, bool outOfRange = false) {
		string txtName = Caption.Get("Skill_" + sk.id.ToString());
		if (NameLabel != null) {
			NameLabel.text = txtName;
			// The out-of-range case shows the maximum level in the red color tag, closed by [-];
			// for example, max level 5 gives +4 in red.
			if (outOfRange && sk.GetMaxLv() > 1) {
				NameLabel.text += "[" + OutofRangeColor + "]+" + (sk.GetMaxLv() - 1).ToString() + "[-]";
			} else if (predicLV > 1) {
				NameLabel.text += "+" + (predicLV - 1).ToString();
			}
		}
		if (AtkLabel != null) {
			AtkLabel.text = sk.GetPowerByLv(predicLV).ToString();
		}
		if (OccurLabel != null) {
			OccurLabel.text = GetOccurText(sk.GetOccurrenceByLv(predicLV));
		}
	}

	/// <summary>
	/// Refills the card, then overwrites the experience and level stats with a preview for
	/// finalExp.
	/// </summary>
	public void SetPreData(int finalExp, bool OutofRange, bool typeSmall = false) {
		SkillObject skObj = ClientData.instance.GetSkill(skillID);
		Skill sk = Skill.GetSkill(skillID);
		if (skObj == null || sk == null) {
			Debug.LogWarning("null -> skillid : " + skillID + ", obj : " + skObj + ", sk : " + sk);
			return;
		}

		SetupStatus(skObj, sk);
		SetupData(skObj, sk, typeSmall);

		int nextLv = skObj.GetLevel(finalExp);
		// Example: finalExp 150, GetLevelExp for that level 100 and a gap of 200 give a slider
		// value of 0.25 and the label 50/200.
		int prevExp = finalExp - skObj.GetLevelExp(nextLv);
		int expGap = skObj.GetExpGapToNextLv(skObj.GetLevel(finalExp));

		if (ExpSlider != null) {
			ExpSlider.value = (float)prevExp / (float)expGap;
		}
		if (ExpLabel != null) {
			// Out of range, the gained part is shown as a red 0.
			if (OutofRange)
				ExpLabel.text = "[" + OutofRangeColor + "]0[-]";
			else
				ExpLabel.text = prevExp.ToString();

			ExpLabel.text += "/" + expGap.ToString();
		}

		SetNextLvStatus(sk, nextLv, OutofRange);
	}

	/// <summary>
	/// occur is in thousandths: 250 becomes 0.25, which the P1 format shows as 25.0 in percent form
	/// with one decimal, padded to width 5. Zero shows a caption instead of a number.
	/// </summary>
	private string GetOccurText(int occur) {
        if (occur == 0)
            return Caption.Get("SkillOccurCheckFormula");

		float fOccur = (float)occur / 1000;
		return string.Format("{0,5:P1}%", fOccur);
	}

	public void SetFixSkill(bool isFixed) {
		isFixedSkill = isFixed;
		SetBGSprite(false);
	}

	/// <summary>
	/// A fixed skill keeps its fixed background regardless of selection; otherwise selection picks
	/// the select background.
	/// </summary>
	public void SetBGSprite(bool isSelect) {
		if (BGSprite == null) return;

		if (isFixedSkill) {
			BGSprite.spriteName = FixedBGSprite;
		} else {

			BGSprite.spriteName = EquipBGSprite;
			if (isSelect) {
				BGSprite.spriteName = SelectBGSprite;
			}
		}
	}

	/// <summary>
	/// Pads to three digits, so 7 gives skill_007 while 1234 keeps all four digits.
	/// </summary>
	public static string GetSkillIconName(int skillID) {
		return "skill_" + string.Format("{0:000}", skillID);
	}

	/// <summary>
	/// The small form prefixes st and the large form bst, each followed by the skill type as two
	/// digits; type 3 gives st03 or bst03.
	/// </summary>
	public static string GetSkillTypeName(int skillID, bool isSmall) {
		Skill sk = Skill.GetSkill(skillID);
		if (isSmall)
			return "st" + string.Format("{0:00}", (int)sk.skillType);
		return "bst" + string.Format("{0:00}", (int)sk.skillType);
	}
}
