/*
 * Lists skills as cards in a scrollable grid that slides in and out. InitialList builds one hidden
 * card per static skill, and the open coroutine adds each card to the grid in order, hiding those
 * the current filter rejects. The filter toggle swaps in FilterCondition, which hides skills that
 * have no hit, target or song effect, and then reruns open.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Holoville.HOTween;

public class SkillPreviewPanel : MonoBehaviour
{
    public UIScrollView scrollView;
    public UIGrid grid;
                                     
    public UIButton OpenSkillPanel;
    public GameObject SkillUI;
    public GameObject skillCardPrefab;
    public GameObject FilterSkill;
    public UISprite FilterChecked;

    //predefined positions
    Vector3 closePosition = new Vector3(0f, 0f, 0f);
    /// <summary>
    /// OpenSkillList tweens SkillUI between closePosition and this position.
    /// </summary>
    Vector3 openPosition = new Vector3(0f, 200f, 0f);
    
    public bool isSkillOpen = false;
    public List<MP_SkillCard> skillList;
    List<string> fxNameList;

    public bool isFilterSkill;
    public MP_SkillCard.CardPredicate filter = null;

    /// <summary>
    /// Set while open adds a card; if open finds it set, the coroutine ends at once.
    /// </summary>
    bool isAddingCard = false;

    public void InitialList()
    {
        PreviewMode.InitialStaticSkillDataObj();
        // clearList always leaves skillList empty, so the count check below always passes and the
        // cards are rebuilt from scratch.
        clearList();
        if (skillList == null) { skillList = new List<MP_SkillCard>(); }
        if (fxNameList == null) { fxNameList = new List<string>(); }
        scrollView.ResetPosition();
        if (skillList.Count == 0)
        {
            for (int i = 0; i < PreviewMode.StaticSkillDataObj.Count; i++)
            {
                GameObject newObj = Instantiate(skillCardPrefab) as GameObject;
                MP_SkillCard newCard = newObj.GetComponent<MP_SkillCard>();
                newCard.SetSkill(Skill.GetSkill(PreviewMode.StaticSkillDataObj[i].id));
                MiscUtilities.ResetLocalTransformation(newCard.transform);
                grid.AddChild(newObj.transform, false);
                skillList.Add(newCard);
                // Cards start hidden; AddCard shows them when open runs.
                newObj.SetActive(false);
            }
            grid.repositionNow = true;
        }
        scrollView.ResetPosition();
    }

    public void clearList()
    {
        if (skillList == null) { skillList = new List<MP_SkillCard>(); }
        if (fxNameList == null) { fxNameList = new List<string>(); }

        foreach (MP_SkillCard SC in skillList)
        {                 
            Destroy(SC.gameObject);
        }
        skillList.Clear();
        fxNameList.Clear();
    }

    public IEnumerator open()
    {
        scrollView.ResetPosition();
        for (int i = 0; i < skillList.Count; i++)
        {
            while (isAddingCard) { yield break; }
            isAddingCard = true;
            // Zero-padded index names keep the cards in list order by name, e.g. i = 7 gives
            // "000007".
            string cName = string.Format ("{0:000000}", i);
            AddCard(skillList[i], cName);
            isAddingCard = false;
        }
        grid.repositionNow = true;
        scrollView.ResetPosition();
    }

    public void AddCard(MP_SkillCard card, string customName = null)
    {
        // A card the filter returns true for is hidden and not placed in the grid, so true means
        // hide.
        if (filter != null && filter(card.skillObj))
        {
            card.gameObject.SetActive(false);
            return;
        }
        if (!string.IsNullOrEmpty(customName)) { card.name = customName; }
        grid.AddChild(card.transform);
        MiscUtilities.ResetLocalTransformation(card.transform);
        card.gameObject.SetActive(true);
    }

    public bool FilterCondition(Skill sk)
    {
        // Returns true only for a non-null skill that has none of the three effect names for
        // argument -1; a null skill is kept.
        if (sk != null && 
            string.IsNullOrEmpty(sk.GetHitFX(-1)) &&
            string.IsNullOrEmpty(sk.GetTargetFX(-1)) &&
            string.IsNullOrEmpty(sk.GetSongFX(-1)))
        {
            return true;
        }
        return false;
    }

    public void OpenSkillList()
    {
        TweenParms parms = new TweenParms();

        // Each call flips between the two positions over 0.47 s; opening also closes the weapon
        // list.
        if (isSkillOpen)
        {
            parms.Prop("localPosition", closePosition);
            isSkillOpen = false;
        }
        else
        {
            parms.Prop("localPosition", openPosition);
            isSkillOpen = true;
            PreviewMode.instance.enableWeaponList(false);
        }

        parms.Ease(EaseType.EaseOutQuad);
        HOTween.To(SkillUI.transform, 0.47f, parms);
    }

    public void FilterSkillList()
    {
        if (isFilterSkill)
        {
            setFilter(false);
        }
        else
        {
            setFilter(true);
        }
        // Cards are re-added under the new filter right away.
        StartCoroutine(open());
    }

    public void setFilter(bool needFilter)
    {
        isFilterSkill = needFilter;
        FilterChecked.gameObject.SetActive(needFilter);
        if (needFilter)
        {
            filter = FilterCondition;
        }
        else
        {
            filter = null;
        }
    }

    void Awake()
    {
    }

    void Start()
    {
    }

    void Enter()
    {
    }

    void Update()
    {
    }
}
