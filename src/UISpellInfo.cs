/*
 * Shows the detail of one spell: its names, description, a slot for each lyric and a progress bar.
 * Setup fills it from a UISpellSlot and RefreshByIdx from a spell index, and both hide every lyric
 * slot before Refresh activates the ones the spell needs. Progress is also recomputed every frame
 * from spellID.
 */
using UnityEngine;

public class UISpellInfo : MonoBehaviour {

	public UILyricSlot[] LyricSlots;

	public UILabel name;
	public UILabel name2;
	public UILabel info;

	public  UILabel     progresive;
	public  UISlider     progresiveBar;

	private int spellID;
	private SpellObject  spellObj;
	private SpellPage.SpellPageDatum    spd;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		// Runs every frame, so the progress text follows changes without a Refresh call.
		UpdateProgress();
	}

	public void  Setup(UISpellSlot ss)
	{
		name.text = ss.labrl.text;
		name2.text = ss.labrl.text;
		info.text = ss.caption.text;
		spellID 	= ss.spellID;

		spd = SpellPage.GetSpellData(spellID);

		spellObj 		= ClientData.instance.GetSpellDataWithID(spellID);

		if (spellObj == null)
		{
			return;
		}

		foreach (UILyricSlot s in LyricSlots)
		{
			s.gameObject.SetActive(false);
			s.label.enabled = true;
		}
		Refresh(spellID, spellObj);
	}

	public void   Refresh(int sid, SpellObject spellObj = null)
	{
        if (spellObj == null)
        {
            spellObj        = ClientData.instance.GetSpellDataWithID(sid);
        }
        

        if (spellObj == null)
        {
            return;
        }


		bool completed = true;
		// One slot is set per lyric, so LyricSlots must have at least as many entries as the spell
		// has lyrics.
		for (int i = 0; i < spellObj.lyrics.Count; i++)
		{
			LyricSlots[i].Setup(sid, i, spellObj);

			// The spell counts as complete only if no slot shows its uncomplete marker.
			if (LyricSlots[i].uncomplete.enabled == true)
			{
				completed = false;
			}

		}


		if (completed == true)
		{
			float per = SpellPage.SpellProgressInRatio(sid, null, null);
			progresiveBar.value = per;
			// A negative ratio means not complete; otherwise 0.456 is shown as " 45.6%".
			if (per >= 0)
			{
				progresive.text = Caption.Get("SpellBookProgress") + string.Format(" {0:0.0}%", (float)per*100f);
			}
			else
			{
				progresiveBar.value = 0f;
				progresive.text = Caption.Get("SpellBookNotComplete");
			}
		}
		else
		{
			progresiveBar.value = 0;
			progresive.text = Caption.Get("SpellBookNotComplete");	

		}
	}

	void   UpdateProgress()
	{
		float per = SpellPage.SpellProgressInRatio(spellID, null, null);


		if (per >= 0)
		{
			progresive.text = Caption.Get("SpellBookProgress") + string.Format(" {0:0.0}%", (float)per*100f);
			progresiveBar.value = per;
		}
		else
		{
			progresiveBar.value = 0;
			progresive.text = Caption.Get("SpellBookNotComplete");
		}
	}


    public void  RefreshByIdx(int idx)
    {

        SpellObject spellObj = ClientData.instance.GetSpellDataWithIdx(idx);
        if (spellObj == null)
        {
            return;
        }


        spellID = spellObj.id;
        this.spellObj = spellObj;
        name.text = spellObj.name;
        name2.text = spellObj.name;
        // The description is looked up by the spell's harvestId, the same key UISpellSlot uses.
        info.text = Caption.Get("Skill_Info_" + spellObj.harvestId);


        spd = SpellPage.GetSpellData(spellObj.id);


        foreach (UILyricSlot s in LyricSlots)
        {
            s.gameObject.SetActive(false);
            s.label.enabled = true;
        }
        Refresh(spellObj.id, spellObj);
    }



}
