/*
 * Marks a filter button while filtering is active. The SetInit methods fill a baseline
 * FilterValue, and CheckFiltering compares the current values against it: any difference shows
 * "Filtering" in an accent color, otherwise the default text and color come back. Awake must run
 * first to find the child label, store its color and create the baseline.
 */
using UnityEngine;

public class FilterBtnState : MonoBehaviour
{
    private UILabel label;
    private Localizer lz;
    private FilterValue fInit;

    private Color defaultTextColor;
    static readonly Color32 filteringTextColor = new Color32 (191, 99, 55, 255);

    public void SetInitRareCount(int count)
    {
        fInit.rareCount = count;
    }
    public void SetInitTypeCount(int count)
    {
        fInit.typeCount = count;
    }
    public void SetInitNotShowLv(bool noShow)
    {
        fInit.notShowLv = noShow;
    }
    public void SetInitNotShowDontHave(bool noShow)
    {
        fInit.notShowDontHave = noShow;
    }
    public void SetInitTitleConditionType(string type)
    {
        fInit.titleConditionType = type;
    }
    public void SetInitTitleStatusCount(int count)
    {
        fInit.titleStatusCount = count;
    }

    public void CheckFiltering(FilterValue fValue)
    {
        // Without a label, for example when no child UILabel exists, nothing is changed.
        if (label == null)
        {
            return;
        }

        //調查過濾範圍有無変化
        if (!fValue.Equals(fInit))
        {
            label.color = filteringTextColor;
            label.text = Caption.Get("Filtering");

            //過濾中は更改不可
            if (lz == null)
            {
                lz = label.GetComponent<Localizer>();
            }
            if (lz.enabled)
            {
                lz.enabled = false;
            }
        }
        else
        {
            label.color = defaultTextColor;
            label.text = Caption.Get("Filter");
        }
    }

    void Awake()
    {
        label = base.gameObject.GetComponentInChildren<UILabel>();
        defaultTextColor = label.color;
        fInit = new FilterValue();
    }

    private void InitFiltering()
    {
        // Resets only when the label shows the filtering color.
        if (label.color != defaultTextColor)
        {
            label.color = defaultTextColor;
            label.text = Caption.Get("Filter");
        }
    }
}

/// <summary>
/// Holds the filter settings; Equals compares all six fields by value, and strings by content.
/// </summary>
public  class FilterValue
{
    public int rareCount = 0;
    public int typeCount = 0;
    public bool notShowLv = false;
    public bool notShowDontHave = false;
    public string titleConditionType = string.Empty;
    public int titleStatusCount = 0;

    public override bool Equals(object obj)
    {
        var f = obj as FilterValue;

        if (f.rareCount != this.rareCount) return false;
        if (f.typeCount != this.typeCount) return false;
        if (f.notShowLv != this.notShowLv) return false;
        if (f.notShowDontHave != this.notShowDontHave) return false;
        if (f.titleConditionType != this.titleConditionType) return false;
        if (f.titleStatusCount != this.titleStatusCount) return false;

        return true;
    }
}

/// <summary>
/// Per-button filter data set in the inspector: rarity, skill, element, weapon type and title
/// condition or status.
/// </summary>
[System.Serializable]
public class FilterBtnValue : MonoBehaviour
{
    public int rare;
    public Skill.Type skillType;
    public Unit.Element elementType;
    public WeaponType weaponType;
    public string titleConditionType;
    public AchievementTitleStatusType titleStatus;
}
