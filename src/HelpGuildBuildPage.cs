/*
 * Lets the player choose how much of up to three materials to put toward the next level of a guild
 * building. Setup reads the next-level definition, records each slot's material type and id, and
 * clears the counts. AmountUp, AmountDown and SetUseMax change one slot's count, clamp it, and
 * refresh its label and the commit blocker. The press handlers arm a timer that Update uses to
 * repeat the step while a button is held, with the interval and the step size growing the longer
 * the hold lasts, until OnRelease disarms it.
 */
using UnityEngine;
using System.Collections.Generic;

public class HelpGuildBuildPage : MonoBehaviour
{
    public List<UILabel> nameLabel;
    public List<UILabel> UseLabel;
    public List<GameObject> useObject;
    public GameObject commitDisableObj;
    /// <summary>
    /// Per-slot amounts for indices 0 to 2, parallel to the label, object and material lists.
    /// </summary>
    public int[] useCount;
    public string[] materialType;
    public int[] materialID;

    public KnightsGuildBuilding building;

    bool isReachMaxLv;

    /// <summary>
    /// Upper cap on a single slot's count, applied only in AmountUp.
    /// </summary>
    static public int ItemNumLimit = 99999;

    bool onHold;

    /// <summary>
    /// Seconds between repeated steps while a button is held.
    /// </summary>
    float modifiedRate;
    float modifiedRate_One = 0.08f;
    float modifiedRate_Ten = 0.24f;
    float modifiedRate_Hund = 0.25f;
    float modifiedRate_Thou = 0.25f;

    /// <summary>
    /// modifiedTimes counts the repeats since the press. modifiedRange is the signed step: 0 when
    /// idle, positive for up, negative for down.
    /// </summary>
    int modifiedTimes;
    int modifiedRange;

    /// <summary>
    /// Delay in seconds after a press before repeating starts.
    /// </summary>
    float startHoldRange = 0.5f;
    /// <summary>
    /// float.MaxValue means no press is active, because the elapsed time in Update then comes out
    /// negative and no threshold is reached.
    /// </summary>
    float startPress = float.MaxValue;

    string activeIdx = "0";

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        if (onHold == false)
        {
            // The hold begins once the button has been down for startHoldRange seconds.
            if (Time.realtimeSinceStartup - startPress >= startHoldRange)
            {
                onHold = true;
            }
        }

        if (onHold)
        {
            // With the counter raised first, repeats 1 to 10 run every 0.08 s in steps of 1,
            // repeats 11 to 20 every 0.24 s in steps of 10, repeats 21 to 30 every 0.25 s in steps
            // of 100, and later repeats every 0.25 s in steps of 1000.
            if (Time.realtimeSinceStartup - startPress >= modifiedRate)
            {
                startPress = Time.realtimeSinceStartup;

                modifiedTimes += 1;

                if (modifiedTimes > 30)
                    modifiedRate = modifiedRate_Thou;
                else if (modifiedTimes > 20)
                    modifiedRate = modifiedRate_Hund;
                else if (modifiedTimes > 10)
                    modifiedRate = modifiedRate_Ten;

                if (modifiedRange > 0)
                {
                    if (modifiedTimes > 30)
                        modifiedRange = 1000;
                    else if (modifiedTimes > 20)
                        modifiedRange = 100;
                    else if (modifiedTimes > 10)
                        modifiedRange = 10;

                    // AmountUp or AmountDown may clamp and call OnRelease, which zeroes the step
                    // and ends the repeat.
                    AmountUp(activeIdx);
                }
                else if (modifiedRange < 0)
                {
                    if (modifiedTimes > 30)
                        modifiedRange = -1000;
                    else if (modifiedTimes > 20)
                        modifiedRange = -100;
                    else if (modifiedTimes > 10)
                        modifiedRange = -10;

                    AmountDown(activeIdx);
                }
            }
        }
    }

    public void RefreshUse(int idx)
    {
        UseLabel[idx].text = useCount[idx].ToString();
    }

    public void RefreshUseAll()
    {
        // useCount must hold at least as many entries as UseLabel.
        for (int i = 0; i < UseLabel.Count; ++i)
        {
            UseLabel[i].text = useCount[i].ToString();
        }
    }

    public int GetUseCount(int idx)
    {
        return useCount[idx];
    }

    public void ResetUse()
    {
        // A fresh array zeroes all three slots, so the commit blocker is shown.
        useCount = new int[3];

        RefreshUseAll();

        commitDisableObj.SetActive(true);
    }

    public void Setup(KnightsGuildBuilding _building)
    {
        building = _building;

        // Material data comes from the definition of the level after the current one.
        GuildBuilding _newBuilding = ClientData.GetGuildBuilding(building.building_id, building.lv + 1);

        if (_newBuilding == null)
        {
            Debug.LogWarning("Cannot upgrade to building_id:" + building.building_id + " lv:" + (building.lv + 1));
        }

        ResetUse();

        materialID = new int[] { -1, -1, -1 };
        materialType = new string[] { "0", "0", "0" };

        // A type of "0" marks an unused slot, and its row is hidden.
        useObject[0].SetActive(_newBuilding.Material1_Type != "0");
        materialType[0] = _newBuilding.Material1_Type;
        materialID[0] = _newBuilding.Material1;
        SetNameLabel(0, _newBuilding.Material1_Type, _newBuilding.Material1);

        useObject[1].SetActive(_newBuilding.Material2_Type != "0");
        materialType[1] = _newBuilding.Material2_Type;
        materialID[1] = _newBuilding.Material2;
        SetNameLabel(1, _newBuilding.Material2_Type, _newBuilding.Material2);

        useObject[2].SetActive(_newBuilding.Material3_Type != "0");
        materialType[2] = _newBuilding.Material3_Type;
        materialID[2] = _newBuilding.Material3;
        SetNameLabel(2, _newBuilding.Material3_Type, _newBuilding.Material3);
    }

    void SetNameLabel(int idx, string type, int id)
    {
        // An unknown type leaves the label's text unchanged, and the last case shows the type key
        // itself as the name.
        switch (type)
        {
            case "item":
                nameLabel[idx].text = Caption.GetItemCaption(ShopItemType.Item, id, CaptionType.Name);
                break;
            case "gold":
                nameLabel[idx].text = Caption.Get("Gold");
                break;
            case "gem":
                nameLabel[idx].text = Caption.Get("Gem");
                break;
            case "缘分币":
                nameLabel[idx].text = "缘分币";
                break;
        }
    }

    public void SetUseMax(string idxStr)
    {
        ButtonSFX.ins.Click();

        int _index = System.Convert.ToInt32(idxStr);

        // The floor of 0 is needed because GetUseMax can return a negative value when more has
        // already been given than is required.
        useCount[_index] = Mathf.Max(0, GetUseMax(_index));

        RefreshUse(_index);

        UpdateCommitDisable();
    }

    #region ----- GetUse -----

    /// <summary>
    /// Returns the smaller of what the player holds and what the building still needs. For example,
    /// a requirement of 500 gold with 200 already given and 1000 held gives min(1000, 300) = 300.
    /// An index outside 0 to 2 leaves the type empty and returns 0.
    /// </summary>
    int GetUseMax(int idx)
    {
        string _type = string.Empty;
        int _id = -1;
        int _maxRequirement = 0;

        GuildBuilding _newBuilding = ClientData.GetGuildBuilding(building.building_id, building.lv + 1);

        if (_newBuilding == null)
        {
            Debug.LogWarning("Cannot upgrade to building_id:" + building.building_id + " lv:" + (building.lv + 1));
        }

        if (idx == 0)
        {
            _type = _newBuilding.Material1_Type;
            _id = _newBuilding.Material1;
            _maxRequirement = _newBuilding.Material1_num;
        }
        else if (idx == 1)
        {
            _type = _newBuilding.Material2_Type;
            _id = _newBuilding.Material2;
            _maxRequirement = _newBuilding.Material2_num;
        }
        else if (idx == 2)
        {
            _type = _newBuilding.Material3_Type;
            _id = _newBuilding.Material3;
            _maxRequirement = _newBuilding.Material3_num;
        }

        switch (_type)
        {
            case "item":
                return Mathf.Min(ClientData.instance.GetItemNum(_id), GetRequirement(_maxRequirement, _type, _id));
            case "gold":
                return Mathf.Min(ClientData.instance.UserData.gold, GetRequirement(_maxRequirement, _type, 0));
            case "gem":
                return Mathf.Min(ClientData.instance.UserData.gem, GetRequirement(_maxRequirement, _type, 0));
            case "缘分币":
                return Mathf.Min(ClientData.instance.UserData.karma, GetRequirement(_maxRequirement, _type, 0));
        }
        return 0;
    }

    /// <summary>
    /// Subtracts the amount already recorded in building.resource for the same type and id, where
    /// non-item types match with id 0. Each match recomputes from maxRequirement, so if several
    /// entries match, only the last one counts. The result can be negative.
    /// </summary>
    int GetRequirement(int maxRequirement, string type, int id)
    {
        int temp = maxRequirement;

        for (int i = 0; i < building.resource.Count; ++i)
        {
            if (building.resource[i].type == type && building.resource[i].id == id)
            {
                temp = maxRequirement - building.resource[i].num;
            }
        }

        return temp;
    }
    #endregion

    public void AmountUp(string idxStr)
    {
        activeIdx = idxStr;
        int _index = System.Convert.ToInt32(idxStr);

        // A tap with no active press steps by 1, while a hold steps by the current modifiedRange.
        useCount[_index] = (modifiedRange != 0) ? useCount[_index] + modifiedRange : useCount[_index] + 1;

        bool _isCancel = false;

        // The clamps run in order: the global limit, then the remaining need, then zero, which
        // catches a negative maximum. Any clamp stops the repeat and plays the cancel sound. For
        // example, a count of 95 with a step of 10 and a maximum of 100 becomes 100 and cancels.
        if (useCount[_index] > ItemNumLimit)
        {
            useCount[_index] = ItemNumLimit;
            _isCancel = true;
        }
        int _max = GetUseMax(_index);
        if (useCount[_index] > _max)
        {
            useCount[_index] = _max;
            _isCancel = true;
        }

        if (useCount[_index] < 0)
        {
            useCount[_index] = 0;
            _isCancel = true;
        }

        RefreshUse(_index);

        UpdateCommitDisable();

        if (_isCancel)
        {
            OnRelease();
            ButtonSFX.ins.Cancel();
        }
        else
        {
            ButtonSFX.ins.Ok();
        }
    }

    public void AmountDown(string idxStr)
    {
        activeIdx = idxStr;
        int _index = System.Convert.ToInt32(idxStr);

        // Abs makes this always subtract whatever the sign of the step, and only the floor at zero
        // is enforced.
        useCount[_index] = (modifiedRange != 0) ? useCount[_index] - Mathf.Abs(modifiedRange) : useCount[_index] - 1;

        bool _isCancel = false;

        if (useCount[_index] < 0)
        {
            useCount[_index] = 0;
            _isCancel = true;
        }

        RefreshUse(_index);

        UpdateCommitDisable();

        if (_isCancel)
        {
            OnRelease();
            ButtonSFX.ins.Cancel();
        }
        else
        {
            ButtonSFX.ins.Ok();
        }
    }

    public void UpdateCommitDisable()
    {
        // The commit blocker stays shown while all three counts are zero.
        commitDisableObj.SetActive(useCount[0] == 0 && useCount[1] == 0 && useCount[2] == 0);
    }

    public void OnPressAmountUp(string idxStr)
    {
        activeIdx = idxStr;
        int _index = System.Convert.ToInt32(idxStr);

        // Arms the hold timer with a unit step at the fastest rate, and Update begins repeating
        // once startHoldRange passes.
        startPress = Time.realtimeSinceStartup;
        modifiedTimes = 0;
        modifiedRange = 1;
        modifiedRate = modifiedRate_One;
    }

    public void OnPressAmountDown(string idxStr)
    {
        activeIdx = idxStr;
        int _index = System.Convert.ToInt32(idxStr);

        startPress = Time.realtimeSinceStartup;
        modifiedTimes = 0;
        modifiedRange = -1;
        modifiedRate = modifiedRate_One;
    }

    public void OnRelease()
    {
        // Resetting to float.MaxValue keeps Update from repeating until the next press.
        startPress = float.MaxValue;
        onHold = false;
        modifiedTimes = 0;
        modifiedRange = 0;
    }

    public void Cancel()
    {
        ButtonSFX.ins.Cancel();
        // Only hides the page, and the counts are cleared on the next Setup.
        gameObject.SetActive(false);
    }
}
