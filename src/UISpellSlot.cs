/*
 * One entry in a spell list, showing the spell's name, description and progress. It fills itself
 * on enable and updates its progress text every frame from the cached spell.
 */
using UnityEngine;

public class UISpellSlot : MonoBehaviour {

	[HideInInspector]
	public int spellID = -1;

	public int skillID;
	public UILabel labrl;
	public UILabel caption;

	public  UILabel     progressLabel;

	public 	UILabel		spellPage;

	SpellObject so;

	// Use this for initialization
	void Awake () {
	
	}

	void OnEnable() {
		Refresh(null);
	}

	// Update is called once per frame
	void Update () {
		UpdateProgress();
	}

	public void Refresh(SpellObject spellData = null) {
		if (spellID == -1) {
			return;
		}

		if (spellData == null) {
			spellData = ClientData.instance.GetSpellDataWithID(spellID);
		}

		if (spellData == null) {
			return;
		}

		so = spellData;

		labrl.text = spellData.name;
		caption.text = Caption.Get("Skill_Info_" + spellData.harvestId);
		// skillID is overwritten with the spell's harvestId on each refresh.
		skillID = spellData.harvestId;
		spellID = spellData.id;
		gameObject.SetActive(true);

		// A negative ratio means the spell is not complete; 0.25 is shown as " 25.0%".
		float per = SpellPage.SpellProgressInRatio(spellData.id,null,spellData);


		if (per >= 0)
		{
			progressLabel.text = Caption.Get("SpellBookProgress") + string.Format(" {0:0.0}%", (float)per*100f);
		}
		else
		{
			progressLabel.text = Caption.Get("SpellBookNotComplete");
		}
	}


	void   UpdateProgress()
	{
		float per = SpellPage.SpellProgressInRatio(spellID,null,so);
		if (per >= 0)
		{
			progressLabel.text = Caption.Get("SpellBookProgress") + string.Format(" {0:0.0}%", (float)per*100f);
		}
		else
		{
			progressLabel.text = Caption.Get("SpellBookNotComplete");
		}
	}
}
