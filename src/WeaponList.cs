/*
 * Holds weapon cards for a scrolling grid. InitialList prepares skill data and empties the lists,
 * and createSkillChild builds one hidden card per weapon. updateList then runs open, which names,
 * attaches and shows each card in order before the grid is repositioned. skillList owns the cards,
 * and clearList destroys them.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
 
public class WeaponList : MonoBehaviour {

	public UIScrollView	scrollView;
	public UIGrid grid;

	public GameObject SkillUI;
	public GameObject DialogPrefab;
	public bool isSkillOpen = false;
	private Vector3 closePosition = new Vector3(0.0f, 0.0f, 0.0f);
	private Vector3 openPosition = new Vector3(0.0f, 200.0f, 0.0f);

	
	public List<WeaponCard> skillList = null;
	
	private List<string> fxNameList = null;
	private bool isAddingCard = false;

	public void InitialList() {
		PreviewMode.InitialStaticSkillDataObj();
		clearList();
		if(skillList==null) {
			skillList = new List<WeaponCard>();	
		}
		if(fxNameList==null) {
            fxNameList = new List<string>();
        }
		scrollView.ResetPosition();
		scrollView.ResetPosition();
	}

	public void createSkillChild(WeaponDesignData weapon) {

		GameObject gObj = (Instantiate(DialogPrefab) as GameObject);
		WeaponCard newDialog = gObj.GetComponent<WeaponCard>();
		newDialog.SetWeapon(weapon);
		MiscUtilities.ResetLocalTransformation(newDialog.transform);
		grid.AddChild(gObj.transform,false);
		skillList.Add(newDialog);
		// The card stays hidden until open shows it.
		gObj.SetActive(false);
	}
	
	public void clearList() {
		if(skillList==null) {
			skillList = new List<WeaponCard>();	
		}
		if(fxNameList==null) {
			fxNameList = new List<string>();	
		}
		foreach(var card in skillList) {
			GameObject.Destroy(card.gameObject);
		}
		skillList.Clear();
		fxNameList.Clear();
	}
	
	public IEnumerator open() {
		scrollView.ResetPosition();
		for(int i = 0; i < skillList.Count; i++) 
		{
			if (isAddingCard){
				yield break;
			}
			isAddingCard = true;
			// Zero-padded names make name order follow list order: card 7 becomes 000007, which
			// sorts before 000010.
			string cardTag = string.Format ( "{0:000000}" ,i);
			AddCard(skillList[i],cardTag);
			isAddingCard = false;
		}
        grid.repositionNow = true;
		scrollView.ResetPosition();
	}

	public void AddCard(WeaponCard card,string customName = null)
	{
		if(!string.IsNullOrEmpty(customName)){
			card.gameObject.name = customName;
		}
		grid.AddChild(card.transform);
		MiscUtilities.ResetLocalTransformation(card.transform);
		card.gameObject.SetActive(true);
	}

	void Awake()
	{
	}

	// Use this for initialization
	void Start ()
	{
    }
	
	/// <summary>
	/// open reads skillList, so InitialList or clearList must have run first.
	/// </summary>
	public void updateList() {
		StartCoroutine(open());
	}
	
	// Update is called once per frame
	void Update ()
	{
	}
}
