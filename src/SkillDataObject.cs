/*
 * Holds a skill's table values as public fields and properties, with no logic beyond two setters
 * that record an explicit assignment. Lists backed by private fields start empty, so reading them
 * before assignment gives an empty list, while hitFXList, targetFXList and songFXList start null.
 */
using UnityEngine;
using System.Collections.Generic;

public class SkillDataObject
{
    public int id {get;set;}
    public string name {get;set;}
    public int rare {get;set;}
    public int maxLevel {get;set;}
    public int type {get;set;}
    public int pattern {get;set;}
    public int power {get;set;}
    public int range {get;set;}
    public int effectedRange {get;set;}
    public int element {get;set;}
    public int usage {get;set;}
    public int delay {get;set;}
    public int occurrence {get;set;}
    public int selfMove {get;set;}
    public int targetMove {get;set;}
    public string hitFX {get;set;}
	public string targetFX {get;set;}
	public string songFX{ get; set; }
    public string songBGM{ get; set; }
    public string animName;
    public string cutscene;
    public List<string> hitFXList = null;
    public List<string> targetFXList = null;
    public List<string> songFXList = null;

    /// <summary>
    /// Set by the isReduceMelee setter, so a caller can tell an assigned false from the default;
    /// nothing here clears it.
    /// </summary>
    public bool ReduceMeleeDirtBit;
    public int uniqueFXAnimationTime;
    private bool _isReduceMelee;
    public bool isReduceMelee {
        get { return _isReduceMelee; }
        set { 
            ReduceMeleeDirtBit = true; 
            _isReduceMelee = value; 
        }
    }
    /// <summary>
    /// Same rule as ReduceMeleeDirtBit, set by the isReduceSelf setter.
    /// </summary>
    public bool ReduceSelfDirtBit;
    private bool _isReduceSelf;
    public bool isReduceSelf {
        get { return _isReduceSelf; }
        set {
            ReduceSelfDirtBit = true;
            _isReduceSelf = value;
        }
    }

    private bool _isReverseDamage;
    public bool isReverseDamage {
        get { return _isReverseDamage; }
        set { _isReverseDamage = value; }
    }

	private int _propertyAddType;
    public int propertyAddType {
        get { return _propertyAddType; }
        set { _propertyAddType=value; }
    }

    public List<int> sbuffIDs {get;set;}
    public List<int> sbuffProb {get;set;}
    public List<int> buffIDs {get;set;}
    public List<int> buffProb {get;set;}
    public int stackBuff {get;set;}
    public int requireStack {get;set;}
    public int triggerSkill {get;set;}
    public int triggerSkillProbe {get;set;}

    public List<int> equipedUnits {get;set;}
    public int multiHit {get;set;}

    /// <summary>
    /// Starts empty rather than null; assigning null through the property stores null.
    /// </summary>
    private List<int> _affectType = new List<int>();
    public List<int> affectType {
        get{ return _affectType; }
        set{ _affectType = value; }
    }
    private List<int> _affectProperty = new List<int>();
    public List<int> affectProperty {
        get{ return _affectProperty; }
        set{ _affectProperty = value; }
    }
    private List<int> _affectValue = new List<int>();
    public List<int> affectValue {
        get{ return _affectValue; }
        set{ _affectValue = value; }
    }

    public int CDTime {get;set;}
	/// <summary>
	/// Defaults to 1, while the other numeric members default to 0.
	/// </summary>
	public int MoraleAdd = 1;
    public int MoraleCost{get;set;}
	public int TargetMoraleDesc{get;set;}

	private List<int> _refProperty = new List<int> ();
	public List<int> refProperty {
		get{ return _refProperty; }
		set{ _refProperty = value; }	
	}

	private List<int> _propertyRatio = new List<int> ();
	public List<int> propertyRatio {
		get{ return _propertyRatio; }
		set{ _propertyRatio = value; }	
	}

	/// <summary>
	/// Starts empty and holds floats, unlike the other lists here.
	/// </summary>
	private List<float> _extra = new List<float>();
	public List<float> extra {
		get{ return _extra; }
		set{ _extra = value; }
	}
}
