/*
 * Builds a scrollable grid of DialogCard entries for numbered dialogs. Awake clears any old cards,
 * then createSkillChild instantiates one card per call, parents it under the grid inactive and
 * stores it in skillList. open, run from Start and from updateSkillList, renames each stored card
 * by position, re-adds and activates it, then asks the grid to repack. OpenSkillList toggles
 * SkillUI between two positions.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;

public class DialogListPanel : MonoBehaviour
{
    public UIScrollView scrollView;
	public UIGrid grid;	
	public GameObject SkillUI = null;
	public GameObject DialogPrefab = null;
	public bool isSkillOpen = false;
	Vector3 closePosition = new Vector3(0, 0, 0);
	Vector3 openPosition = new Vector3(0, 200, 0);
	
	public List<DialogCard> skillList;
	
	List<string> fxNameList;
	bool isAddingCard;
	
    public void InitialList()
    {
		PreviewMode.InitialStaticSkillDataObj();
		clearList();
		if(skillList == null) skillList = new List<DialogCard>();
		if(fxNameList == null) fxNameList = new List<string>();
		
		scrollView.ResetPosition();
		
		scrollView.ResetPosition();
    }




	public void createSkillChild( int index, string name ){
		GameObject dialogObj = Object.Instantiate(DialogPrefab) as GameObject;
		DialogCard skillCard = dialogObj.GetComponent<DialogCard>();
		skillCard.SetSkill(name);
        skillCard.index = index;
        MiscUtilities.ResetLocalTransformation(skillCard.transform);
		grid.AddChild(dialogObj.transform, false);
		skillList.Add(skillCard);
		// The card stays hidden until open activates it through AddCard.
		dialogObj.SetActive(false);
	}
	public void clearList(){
		if(skillList == null) skillList = new List<DialogCard>();
		if(fxNameList == null) fxNameList = new List<string>();
		
		foreach(DialogCard s in skillList) {				
			// Destroy takes effect at frame end, so the list is cleared right away to drop the
			// references.
			Object.Destroy(s.gameObject);
		}
		
		skillList.Clear();
		fxNameList.Clear();

	}

	public IEnumerator open()
	{
       
		scrollView.ResetPosition();
		
		for (int i=0; i<skillList.Count;++i) {
			
			if(this.isAddingCard) yield break;
			this.isAddingCard = true;
			
			// Six-digit zero padding, for example 7 becoming "000007", keeps alphabetical name
			// order equal to list order.
			string customName = string.Format("{0:000000}",i);
			AddCard(skillList[i],customName);

			this.isAddingCard = false;
		}
		// reposition - pack the items tightly	
		grid.repositionNow = true;
		scrollView.ResetPosition();
		}
	    
     public void AddCard( DialogCard card,string customName = null ){
     	if(!string.IsNullOrEmpty(customName))
			card.gameObject.name = customName;
		grid.AddChild(card.transform);
		MiscUtilities.ResetLocalTransformation(card.transform);
		card.gameObject.SetActive(true);
	}
	void Awake () {
        InitialList();
    }
    void Start () {
   		StartCoroutine(open());
	}
	  
	  
	public void OpenSkillList(){
		TweenParms tp = new TweenParms();
		
		// Each call reverses the state, tweening localPosition over 0.47 s with an ease-out.
		if(isSkillOpen){
			tp.Prop("localPosition", closePosition);	
			isSkillOpen = false;
		} else {
			tp.Prop("localPosition", openPosition);
			isSkillOpen = true;
		}
		
		tp.Ease(EaseType.EaseOutQuad);
		HOTween.To(SkillUI.transform, 0.47f, tp);
	}
	
	public void updateSkillList(){
		StartCoroutine(open());
	}
	
    void Update()
    {
        
      
    }
}
