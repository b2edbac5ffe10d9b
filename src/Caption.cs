using System;

/// <summary>
/// The texts the game shows, from the caption table (LanguageLoader). A key the table lacks
/// gives the key itself.
/// </summary>
public static class Caption
{
	public static string Get(string key)
	{
		return LanguageLoader.GetInstance().GetCaption(key);
	}

	/// <summary>
	/// The text with {0}, {1}, ... replaced by args.
	/// </summary>
	public static string Get(string key, params object[] args)
	{
		string text = Get(key);
		if (args == null || args.Length == 0)
		{
			return text;
		}
		try
		{
			return string.Format(text, args);
		}
		catch (FormatException)
		{
			return text;
		}
	}

	public static string GetUnitName(int unitID)
	{
		return Get("unit_" + unitID);
	}

	public static string GetUnitTitle(int unitID)
	{
		return Get("title_" + unitID);
	}

	/// <summary>
	/// Name, description or skill-type name of a shop thing: units "unit_ID" (their title
	/// "title_ID" as description), skills "Skill_ID"/"Skill_Info_ID", items "Item_ID"/"Item_Info_ID",
	/// weapons "Weapon_ID"/"Weapon_Info_ID", gold and gems by the currency's name, packs
	/// "Pack_ID"/"Pack_Info_ID"; with CaptionType.SkillType, id is a skill type: "Skill_Type_ID".
	/// </summary>
	public static string GetItemCaption(ShopItemType type, int id, CaptionType captionType)
	{
		if (captionType == CaptionType.SkillType)
		{
			return Get("Skill_Type_" + id);
		}
		bool info = captionType == CaptionType.Info;
		switch (type)
		{
			case ShopItemType.Unit:
				return info ? GetUnitTitle(id) : GetUnitName(id);
			case ShopItemType.Skill:
				return Get((info ? "Skill_Info_" : "Skill_") + id);
			case ShopItemType.Item:
				return Get((info ? "Item_Info_" : "Item_") + id);
			case ShopItemType.Weapon:
				return Get((info ? "Weapon_Info_" : "Weapon_") + id);
			case ShopItemType.Gold:
				return Get(info ? "Gold_Info" : "Gold");
			case ShopItemType.Gem:
				return Get(info ? "Gem_Info" : "Gem");
			default:
				return Get((info ? "Pack_Info_" : "Pack_") + id);
		}
	}

	/// <summary>
	/// A price with its currency, e.g. "300 Gem".
	/// </summary>
	public static string GetPriceCaption(int price, GameCurrency currency)
	{
		return price + " " + Get(currency.ToString());
	}

	public static string GetAchievementTitleName(int titleID)
	{
		return Get("AchievementTitleName_" + titleID);
	}

	public static string GetAchievementTitleDesc(int titleID)
	{
		return Get("AchievementTitleDesc_" + titleID);
	}

	/// <summary>
	/// The help text of one condition (index) of a title.
	/// </summary>
	public static string GetAchievementTitleHelp(int titleID, int index)
	{
		return Get("AchievementTitleHelp_" + titleID + "_" + index);
	}

	/// <summary>
	/// The name of a quest area (its group's name key).
	/// </summary>
	public static string GetAreaName(int areaID)
	{
		QuestGroupObject area = QuestGroupObject.GetQuestArea(areaID);
		if (area == null)
		{
			return areaID.ToString();
		}
		return Get(area.name);
	}

	/// <summary>
	/// The name of the category (main, branch, ...) of a quest area: "QuestCategory_main", ...
	/// </summary>
	public static string GetQuestCategoryName(int areaID)
	{
		QuestGroupObject area = QuestGroupObject.GetQuestArea(areaID);
		if (area == null)
		{
			return string.Empty;
		}
		return Get("QuestCategory_" + area.groupCategory);
	}

	public static string GetQuestName(int questID, int areaID)
	{
		QuestObject quest = QuestObject.GetQuestObject(questID, areaID);
		if (quest == null)
		{
			return questID.ToString();
		}
		return Get(quest.name);
	}
}
