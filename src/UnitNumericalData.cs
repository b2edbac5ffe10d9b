/*
 * Scales a stat from its final value by level along two straight lines. One line runs from level 0
 * to 60 and the other from 60 to 90, and each TalentType sets the start and middle fractions.
 */
using System;
using UnityEngine;

public class UnitNumericalData
{
	//Type A:  15%至60%至100%
	//Type B:  25%至70%至100%
	//Type C:  40%至80%至100%
	
	public enum TalentType
	{
		TYPE_A = 0,
		TYPE_B = 1,
		TYPE_C = 2
	}
	
	public UnitNumericalData()
	{
	}
	
	/// <summary>
	/// For finalValue 1000, level 30 gives 150 + 30·450/60 = 375, and level 60 gives 600. Level 90
	/// gives 600 + 30·400/30 = 1000. Nothing caps the result, so level 120 gives 1400.
	/// </summary>
	private static float getAtypeValue (int finalValue, int currentLevel)
	{		
		float minA = 0.15f;
		float valueA = 0.60f;
		
		float minimumA = (float)finalValue * minA;
		float middleA = (float)finalValue * valueA;
		
		float finalStatA = 0.0f;
		if (currentLevel > 60) {
			finalStatA = (float)(middleA + ((currentLevel - 60f) * ((float)finalValue - middleA)) / 30f);
		} else {
			finalStatA = (float)(minimumA + ((currentLevel*(middleA-minimumA))/60));
		}
		return finalStatA;
	}
	
	/// <summary>
	/// Same curve starting at 25% and reaching 70% at level 60. With 1000, level 30 gives 250 +
	/// 30·450/60 = 475.
	/// </summary>
	private static float getBtypeValue (int finalValue, int currentLevel)
	{		
		float minB = 0.25f;
		float valueB = 0.70f;
		
		float minimumB = (float)finalValue * minB;
		float middleB = (float)finalValue * valueB;
		
		float finalStatB = 0.0f;
		if (currentLevel > 60) {
			finalStatB = (float)(middleB + ((currentLevel - 60f) * ((float)finalValue - middleB)) / 30f);
		} else {
			finalStatB = (float)(minimumB + ((currentLevel*(middleB-minimumB))/60));
		}
		return finalStatB;
	}

	/// <summary>
	/// Same curve starting at 40% and reaching 80% at level 60. With 1000, level 30 gives 400 +
	/// 30·400/60 = 600.
	/// </summary>
	private static float getCtypeValue (int finalValue, int currentLevel)
	{		
		float minC = 0.40f;
		float valueC = 0.80f;
		
		float minimumC = (float)finalValue * minC;
		float middleC = (float)finalValue * valueC;
		
		float finalStatC = 0.0f;
		if (currentLevel > 60) {
			finalStatC = (float)(middleC + ((currentLevel - 60f) * ((float)finalValue - middleC)) / 30f);
		} else {
			finalStatC = (float)(minimumC + ((currentLevel*(middleC-minimumC))/60));
		}
		return finalStatC;
	}
	
	/// <summary>
	/// A value outside the three enum members yields 0.
	/// </summary>
	private static float getValueFromType(int finalValue, TalentType unitType, int currentLevel) {
		switch(unitType) {
			case TalentType.TYPE_A:
				return getAtypeValue(finalValue, currentLevel);
			case TalentType.TYPE_B:
				return getBtypeValue(finalValue, currentLevel);
			case TalentType.TYPE_C:
				return getCtypeValue(finalValue, currentLevel);
			default:
			return 0;
		}
	}
	
	/// <summary>
	/// Each getNew* method shares this formula; the int cast truncates, so 375.6 becomes 375.
	/// </summary>
	public static int getNewHp(int finalValue, TalentType type, int currentLevel) {
		return (int)getValueFromType(finalValue, type, currentLevel);
	}
	
	public static int getNewMp(int finalValue, TalentType type, int currentLevel) {
		return (int)getValueFromType(finalValue, type, currentLevel);
	}
	
	public static int getNewAtk(int finalValue, TalentType type, int currentLevel) {
		return (int)getValueFromType(finalValue, type, currentLevel);
	}
	
	public static int getNewDef(int finalValue, TalentType type, int currentLevel) {
		return (int)getValueFromType(finalValue, type, currentLevel);
	}
	
	public static int getNewHit(int finalValue, TalentType type, int currentLevel) {
		return (int)getValueFromType(finalValue, type, currentLevel);
	}
	
	public static int getNewDod(int finalValue, TalentType type, int currentLevel) {
		return (int)getValueFromType(finalValue, type, currentLevel);
	}
	
	public static int getNewCrt(int finalValue, TalentType type, int currentLevel) {
		return (int)getValueFromType(finalValue, type, currentLevel);
	}
}
