/*
 * Serializable data for one achievement title requirement. Numeric fields default to -1 and the
 * enum fields to Empty or None, and the condition-text builder treats those defaults as unset.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

[Serializable]
public class AchievementTitleCondition
{
	public string type;

	public Unit.Element element = Unit.Element.Empty;
	public int rare = -1;
	public int lv = -1;
	public int amount = -1;
	
	public int areaID = -1;
	public int questID = -1;
	public int difficulty = -1;
	public List<int> id = new List<int>();
	public int maxLimit = -1;
	
	public Unit.Type unitType = Unit.Type.NONE;
	public List<int> userUnits = new List<int>();
	
	public string questType;
	
	public Unit.Property property = Unit.Property.None;
	public int value;
}
