/*
 * Fills a card with one skill's name, owned count, description, rarity stars, type caption and
 * element sprite. Awake hides and disables the card if one of its checked labels or sprites is
 * unassigned.
 */
using UnityEngine;

public class SkillCard : BaseCard
{
	[SerializeField]
	private UILabel skillName;
	[SerializeField]
	private UILabel skillCount;
	[SerializeField]
	private UILabel skillDesc;
	[SerializeField]
	private UILabel skillType;
	[SerializeField]
	private UISprite skillElement;
	[SerializeField]
	private UIStarCount stars;
	public int skillID = 0;


	public override void Setup(ObjectType type, int id) 
	{
		// Any other object type is refused with a warning and leaves the card unchanged.
		if (type != ObjectType.Skill)
		{
			Debug.LogWarning("Misused");
			return;
		}
		skillID = id;
		var skillData = Skill.GetSkill(skillID);

		skillName.text = skillData.Name;
		// The count is shown as "x" followed by the owned number, for example "x3".
		skillCount.text = "x"+ClientData.instance.GetSkillNum(skillID).ToString();
		skillDesc.text = Caption.GetItemCaption(ShopItemType.Skill, skillID, CaptionType.Info);
		stars.star = skillData.Rare;
        stars.Modify();

		string skillTypeStr = Caption.Get("Skill_Type_" + ((int)skillData.skillType).ToString());
		skillType.text = skillTypeStr;
		// A type caption of exactly four characters gets a fixed label width of 62.
		if (skillTypeStr.Length == 4)
		{
			skillType.width = 62;
		}

		skillElement.spriteName = UIStatusView.GetElementSpriteName(skillData.Element);
	}

	void Awake()
	{
		if ( skillName == null || skillCount == null ||  skillDesc == null|| 
			skillElement == null || stars == null)
		{
			Debug.LogError ("SkillCard busted!!!!");
			this.enabled = false;
			this.gameObject.SetActive(false);
		}
	}
	
	// Use this for initialization
	void Start () {	
	}
	
	// Update is called once per frame
	void Update () {		
	}
}
