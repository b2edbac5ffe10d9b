/*
 * Displays one reward as an icon card plus an optional name label. The CompletionReward overload
 * maps its numeric drop type to a type string and the DropItem overload passes its type through;
 * both end in the string overload, which hides all three prefabs and the label, then shows the one
 * matching the type. Gold and gem reuse the item prefab with a currency icon.
 */
using UnityEngine;

// to diff kind of show card
public class UIBattleRewardObject : MonoBehaviour {
		
	public GameObject UnitPrefab;
	public GameObject SkillPrefab;
	public GameObject ItemPrefab;
	public UILabel NameLabel;
	
	void Start () {
	
	}
	
	void Update () {
	
	}
	
	public void SetupData(CompletionReward completionReward)
	{
		// A type number outside these five cases leaves the string empty, which the string
		// overload reports as unknown.
		string type = string.Empty;
		switch (completionReward.type)
        {
            case (int)DropItem.DropType.Item:
				type = "item";
                break;
            case (int)DropItem.DropType.Skill:
				type = "skill";
                break;
            case (int)DropItem.DropType.Unit:
				type = "unit";
                break;
			case (int)DropItem.DropType.Gold:
				type = "gold";
				break;
			case (int)DropItem.DropType.Gem:
				type = "gem";
				break;
        }

		SetupData(type, completionReward.value, completionReward.amount);
	}
	
	public void SetupData(DropItem dropItem)
	{
		SetupData(dropItem.type, dropItem.value, dropItem.amount);
	}
    
	// to diff item type to show prefab
	public void SetupData(string type, int value, int amount)
	{
		// Everything is hidden first so a reused card shows only the new reward.
		ItemPrefab.SetActive(false);
		
		UnitPrefab.SetActive(false);
		
		SkillPrefab.SetActive(false);
		
		if (NameLabel != null)
		{
			NameLabel.gameObject.SetActive(false);
		}
		
		if (type.Equals("item"))
		{
			if (ItemPrefab != null)
			{
				if (NameLabel != null)
				{
					NameLabel.gameObject.SetActive(true);
					// Label is the caption name, "x", then the amount, e.g. amount 3 ends in "x3".
					NameLabel.text = Caption.Get("Item_" + value) + "x" + amount;
				}
				
				ItemPrefab.SetActive(true);
				
				ItemCard item = ItemPrefab.GetComponent<ItemCard>();
				item.Setup(value, StuffCardType.OnlyIcon);
			}
		}
		else if (type.Equals("skill"))
		{
			if (SkillPrefab != null)
			{
				if (NameLabel != null)
				{
					NameLabel.gameObject.SetActive(true);
					NameLabel.text = Caption.Get("Skill_" + value) + "x" + amount;
				}
				
				SkillPrefab.SetActive(true);
				
				StuffsCard skill = SkillPrefab.GetComponent<StuffsCard>();
				skill.Setup(value, StuffCardType.OnlyIcon,true);
			}			
		}
		else if (type.Equals("gold")){
			if (ItemPrefab != null)
			{
				
				if (NameLabel != null)
				{
					NameLabel.gameObject.SetActive(true);
					NameLabel.text = Caption.Get("Gold") + "x" + amount;
				}
				
				ItemPrefab.SetActive(true);
				
				ItemCard item = ItemPrefab.GetComponent<ItemCard>();
				item.SetupCurrency("gold");
			}
		}else if (type.Equals("gem")){
			if (ItemPrefab != null)
			{
				if (NameLabel != null)
				{
					NameLabel.gameObject.SetActive(true);
					NameLabel.text = Caption.Get("Gem") + "x" + amount;
				}
				
				ItemPrefab.SetActive(true);
				
				ItemCard item = ItemPrefab.GetComponent<ItemCard>();
				item.SetupCurrency("gem");
			}
		}
		else if (type.Equals("unit"))
		{
			if (UnitPrefab != null)
			{
				if (NameLabel != null)
				{
					NameLabel.gameObject.SetActive(true);
					NameLabel.text = Caption.Get("unit_" + value) + "x" + amount;
				}
				
				UnitPrefab.SetActive(true);
				
				UnitsCard unit = UnitPrefab.GetComponent<UnitsCard>();
				unit.Setup(value, UnitCardType.onlyhead, true,false,string.Empty,null,null);
			}
		}
		else
		{
			// Unknown types leave every prefab and the label hidden.
			Debug.LogError("this gift type can't find");	
		}
	}
}
