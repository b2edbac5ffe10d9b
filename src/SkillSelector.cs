/*
 * Shows a popup list of the player's skills that have a count above zero and whose type is in
 * FilterIDs, building one card per skill from ItemPrefab into ItemGrid. Callers set the unit and
 * slot with Setup, fill the filter with AddFilterID, then call Show, which stores the close
 * callback, activates the object and rebuilds the list. CloseProcess plays a cancel sound, invokes
 * that callback and runs Closing, which destroys the cards and shrinks and fades the panel over
 * 0.45 s before deactivating it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Holoville.HOTween;

public class SkillSelector : MonoBehaviour {

  /// <summary>
  /// Set by the first SkillSelector to be enabled; later ones never replace it.
  /// </summary>
  private static SkillSelector instance;

  public int UnitID = -1;
  public int SkillSlot = -1;
  public delegate void Callback(GameObject go);

  public bool closing = false;
  Callback Close;

  public GameObject ItemPrefab;

  public UIGrid ItemGrid;
  public SpringPanel sp;

  private List<ItemInfo> ItemCards = new List<ItemInfo>();

  /// <summary>
  /// Skill type IDs a skill must match to be listed; the list persists across Show calls until
  /// ClearFilterID, and while it is empty no skill is listed.
  /// </summary>
  public List<int> FilterIDs = new List<int>();

  // Use this for initialization
  void Start() {
 
  }

  // Update is called once per frame
  void Update() {
  }

  void OnEnable() {
    if (instance == null)
      instance = this;
    
  }

  public void Setup(int unit, int slot) {
    SkillSlot = slot;
    UnitID = unit;
  }

  public void AddFilterID(int SkillTypeID) {

    // Adding an ID twice has no effect, so each type appears once.
    if(!FilterIDs.Contains(SkillTypeID)) {
      FilterIDs.Add(SkillTypeID);
    }
  }

  public void ClearFilterID() {
    FilterIDs.Clear();
  }

  public void Show(Callback closeCallBack) {
    Close = closeCallBack;
    this.gameObject.SetActive(true);

    openSkillList();
  }

  public void CloseProcess() {
	  SystemSFX.GetInstance ().Play ("SFX/System/cancel");

    // The caller's callback runs before the close animation starts, and Close stays assigned until
    // the next Show replaces it.
    if (Close != null)
      Close(this.gameObject);

    StopCoroutine("Closing");
    StartCoroutine(Closing());
  }

  private IEnumerator Closing() {
    // clearList runs both here and at the start of openSkillList, so cards never pile up between
    // openings.
    closing = true;
    clearList();

    // Perform HOTweens.
    TweenParms parms = new TweenParms();
    parms.Prop("localScale", new Vector3(0.5f, 0.5f, 0.5f));
    parms.Ease(EaseType.EaseOutExpo);
    HOTween.To(this.transform, 0.45f, parms);
    
    UIPanel p = this.GetComponent<UIPanel>();
    parms = new TweenParms();
    parms.Prop("alpha", 0f);
    parms.Ease(EaseType.EaseOutExpo);
    HOTween.To(p, 0.45f, parms);
    
    yield return new WaitForSeconds(0.45f);
    this.gameObject.SetActive(false);
    // Scale and alpha are reset only after deactivation, so the tween is not seen snapping back
    // and the next Show opens at full size and opacity.
    this.transform.localScale = new Vector3(1,1,1);  // Restore it's scale as it might be tweened.
    p.alpha = 1;  // Restore it's alpha as it might be tweened.
    
    yield return new WaitForSeconds(0.45f);
    closing = false;
    
    this.gameObject.SetActive(false);
  }

  private void clearList() {
    foreach (ItemInfo cols in ItemCards) {
      Destroy(cols.gameObject);
    }
    ItemCards.Clear();
  }

  private void openSkillList() {
    clearList();

    int setupCount = 0;

    List<ObjectContainer> items = ClientData.instance.UserData.skills;
    // A skill is listed only if Skill.GetSkill finds it, the player holds at least one, and its
    // type matches an entry in FilterIDs.
    foreach(ObjectContainer item in items) {
      

      Skill skill = Skill.GetSkill(item.id);
      if (skill != null) {
		if(ClientData.instance.GetSkillNum(item.id) <= 0) {
          continue;
        }
		
		bool isFit = false;
		foreach(int id in FilterIDs) {
			if(id == (int)skill.skillType) {
          		isFit = true;
			}
		}
		if(!isFit) {
		  continue;
		}
	
        GameObject itemCard = Instantiate(ItemPrefab) as GameObject;
        itemCard.transform.parent = ItemGrid.transform;
        // Assigning parent keeps the world transform, so local scale is reset to 1 to match the
        // grid's own scale.
        itemCard.transform.localScale = new Vector3(1,1,1);

        ItemInfo ii = itemCard.GetComponent<ItemInfo>();
        ii.itemId = item.id;
        ii.IsSkillSelector = true;

		ii.itemName.text		= LanguageLoader.GetInstance().GetCaption("Skill_"+item.id);
		ii.itemAmount.text 		= "x"+ClientData.instance.GetSkillNum(item.id);
        
        int rate = skill.Rare;
        // Example: a skill of rarity 3 gets the bracketed type caption, the rarity caption, a
        // colon and then three stars appended by the loop below.
        ii.star.text = "[" + LanguageLoader.GetInstance().GetCaption("Skill_Type_" + ((int)skill.skillType)) + "] " + LanguageLoader.GetInstance().GetCaption("Rare") + ":";
        for (int m = 0; m < rate; m++) {
          ii.star.text += "★";
        }
        ii.info.text = "" + LanguageLoader.GetInstance().GetCaption("Skill_Info_"+item.id);
        ItemCards.Add(ii);
        ++setupCount;
		

      }


    }

    // Asks the grid to lay out the newly added cards.
    ItemGrid.repositionNow = true;
  }
	
}
