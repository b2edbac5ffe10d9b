/*
 * Drives the spellbook page: a static cache of per-spell collection state from the server, a paged
 * grid of spell slots built from ClientData's static spell array, and a detail view for one spell.
 * Fetch stores the GetSpellbook reply in pageData. The static helpers SpellCollected,
 * SpellMinNeeded and SpellProgressInRatio read pageData to decide whether all of a spell's pages
 * are gathered and how many minutes of cooldown remain. The three harvest coroutines share one
 * sequence: call the server, parse a SpellResult, refetch the spellbook, refresh user data, report
 * gained skills, then run the callback. needUpdate records that skills changed, so that OnClose
 * reloads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class SpellPage : UIFramePage
{
    /// <summary>
    /// One spell's server-side state, matched to a static spell by id. collections holds the page
    /// ids gathered so far, and lastUsedTime is read with DateTime.Parse to measure the time since
    /// the last harvest.
    /// </summary>
    public class SpellPageDatum
    {
        public int id;
        public List<int> collections;
        public string lastUsedTime;
    }
    public class SpellPageData
    {
        public List<SpellPageDatum> pages;
    }
    /// <summary>
    /// Reply of the harvest calls. A non-empty msg is treated as an error caption key; otherwise
    /// skills is compared with the user's earlier skills to report what was gained.
    /// </summary>
    public class SpellResult
    {
        public string msg;
        public List<SpellPageDatum> pages;
        public List<ObjectContainer> skills;
    }

    /// <summary>
    /// Shared by every instance and by the static helpers. It stays null until a Fetch succeeds,
    /// and a failed Fetch leaves the previous value in place.
    /// </summary>
    public static SpellPageData pageData = null;
    /// <summary>
    /// Returns null both when the spellbook has not been fetched and when no entry exists for
    /// spellID.
    /// </summary>
    public static List<int> GetCollection(int spellID)
    {
        SpellPageDatum spd = GetSpellData(spellID);
        if (spd == null)
            return null;

        return spd.collections;
    }
    /// <summary>
    /// Linear search by id. List.Find returns the first match, or null when nothing matches.
    /// </summary>
    public static SpellPageDatum GetSpellData(int spellID)
    {
        if (pageData == null || pageData.pages == null)
            return null;
            
        return pageData.pages.Find((SpellPageDatum spd)=>
        {
            return spd.id == spellID;
        });
    }

	/// <summary>
	/// Index into StaticSpellData of the spell shown in the detail view. It is -1 until openInfo
	/// picks a spell, and that value makes RecieveCurrent and InstantRecieve return early.
	/// </summary>
	public int currentSpellIdx = -1;
	public GameObject defaultList;
    public GameObject infoPage;
	public UISpellSlot[] spellSlots;
    public GameObject info;
    public UILabel infoLabel;
    public UILabel countLabel;

	private int completeCount = 0;

    public UILabel PageLabel;
    /// <summary>
    /// Static, so all instances share it, and it is set again each time Start runs.
    /// </summary>
    static int maxPageSize;

    [HideInInspector]
    public int pageIdx = 0;

	/// <summary>
	/// Set when a harvest reply parses. OnClose checks it to reload skills once, and OnOpen clears
	/// it.
	/// </summary>
	private bool needUpdate = false;
	void Start()
	{
        // Without static spell data the page disables itself, so Update never runs the per-frame
        // count.
        if(ClientData.instance == null || ClientData.instance.StaticSpellData == null)
        {
            enabled = false;
            return;
        }

		foreach(UISpellSlot s in spellSlots)
			s.gameObject.SetActive(false);
        
        // Integer division plus one. For example, 20 spells in 8 slots gives 20 / 8 + 1 = 3 pages,
        // and the last page holds 4 spells.
        maxPageSize = ClientData.instance.StaticSpellData.Length / spellSlots.Length + 1;

        UpdatePage();
	}
	
	void Update()
	{
		UpdateCompleteCount();
	}

    void UpdatePage()
    {
        PageLabel.text = (pageIdx + 1).ToString() + "/" + maxPageSize.ToString();
    }

	/// <summary>
	/// Maps page pageIdx onto the static spell array: slot i shows spell spellSlots.Length *
	/// pageIdx + i. With 8 slots, slot 3 on page 2 shows spell 19. Slots whose index runs past the
	/// end of the array keep spellID -1 and are left inactive.
	/// </summary>
	void Setup()
	{
        SpellObject[] so = ClientData.instance.StaticSpellData;
        for (int i = 0; i < spellSlots.Length; i++)
        {
            UISpellSlot s = spellSlots[i];
            s.gameObject.SetActive(false);
            s.spellID = -1;

            if (spellSlots.Length * pageIdx + i >= so.Length)
                continue;

            s.spellID = so[spellSlots.Length * pageIdx + i].id;
            s.Refresh(so[spellSlots.Length * pageIdx + i]);
        }
	}

	/// <summary>
	/// Runs every frame. It counts the spells whose progress ratio is exactly 1, then applies any
	/// spellbookSkillAmountMul activity as a multiplier in thousandths.
	/// </summary>
	private void UpdateCompleteCount()
	{
		completeCount = 0;
		foreach (SpellObject so in ClientData.instance.StaticSpellData)
		{
			float r = SpellProgressInRatio(so.id);
			// SpellMinNeeded clamps the remaining minutes at 0, so a ready spell gives exactly 1.0
			// and this equality holds. Uncollected spells give -1.
			if (r == 1.0f)
				completeCount++;
		}

		{
			var activity = ClientData.instance.GetActivityDataObject((data) => { return data.type == "spellbookSkillAmountMul"; });
			// For example, 6 complete spells with an activity value of 1500 gives floor(6 * 1500 /
			// 1000) = 9.
			if (activity != null)
				completeCount = Mathf.FloorToInt(completeCount * (float)activity.value / 1000f);

			countLabel.text = completeCount.ToString();
		}
	}

	public void openDefaultList()
	{
		ButtonSFX.ins.Open();
		infoPage.SetActive(false);
		defaultList.SetActive(true);
        PageLabel.gameObject.SetActive(true);
	}

    /// <summary>
    /// Switches to the detail view for the clicked slot. It finds currentSpellIdx by scanning
    /// StaticSpellData for the slot's spellID; if no id matches, currentSpellIdx keeps its previous
    /// value.
    /// </summary>
    public void openInfo(GameObject go)
	{
		ButtonSFX.ins.Ok();
		defaultList.SetActive(false);
		infoPage.SetActive(true);
        info.SetActive(true);
        PageLabel.gameObject.SetActive(false);
        var sInfo = infoPage.GetComponent<UISpellInfo>();
        UISpellSlot slot = go.GetComponent<UISpellSlot>();
		for (int i = 0; i < ClientData.instance.StaticSpellData.Length; i++)
		{
			if (ClientData.instance.StaticSpellData[i].id == slot.spellID)
			{
				currentSpellIdx = i;
				break;
			}
		}
		sInfo.Setup(slot);
	}

    /// <summary>
    /// Passed as the finish callback of the harvest coroutines. It redraws only the view that is
    /// showing.
    /// </summary>
    public void Refresh()
    {
        if (infoPage.activeSelf)
        {
            var sInfo = infoPage.GetComponent<UISpellInfo>();
            sInfo.RefreshByIdx(currentSpellIdx);
        }
        else
        {
		    foreach(UISpellSlot s in spellSlots)
			    s.Refresh();
        }
    }

	public void RecieveAll()
	{
		ButtonSFX.ins.Ok();

		// The coroutine is started on the CoroutineHub instance rather than on this page.
		CoroutineHub.GetInstance().StartCoroutine(HarvestAllSpell(Refresh));
	}

	public void RecieveCurrent()
	{
		ButtonSFX.ins.Ok();

		if (currentSpellIdx < 0)
		{
			return;
		}
		SpellObject so = ClientData.instance.GetSpellDataWithIdx(currentSpellIdx);
		if (so == null)
		{
			return;
		}

		// Passing null for both optional arguments makes SpellCollected look up the data itself.
		if (!SpellCollected(so.id, null, null))
		{
			string title = Caption.Get("SpellBookNotComplete");
			BaseLobbyMode.instance.OpenMsg(title, Caption.Get("SpellBookNotComplete_Msg"), null);
		}
		else
		{
			CoroutineHub.GetInstance().StartCoroutine(HarvestSpell(so.id, Refresh));
		}
	}

	/// <summary>
	/// Works out the gem cost of skipping the remaining cooldown: remaining minutes divided by
	/// minPerGem, rounded up. For example, period 120, 50 minutes elapsed and minPerGem 30 gives
	/// (120 - 50) / 30 = 2.33, so 3 gems. A result of zero or less means the spell is ready, so the
	/// normal harvest runs instead.
	/// </summary>
	public void InstantRecieve()
	{
		ButtonSFX.ins.Ok();

		if (currentSpellIdx < 0)
			return;

		var so = ClientData.instance.GetSpellDataWithIdx(currentSpellIdx);
        var sid = so.id;
        var spd = GetSpellData(sid);
		if (!SpellCollected(sid, null, so))
		{
			string title = Caption.Get("SpellBookNotComplete");
			BaseLobbyMode.instance.OpenMsg(title, Caption.Get("SpellBookNotComplete_Msg"), null);
            return;
		}

        // check speedup needs
        System.DateTime nowTime = ClientData.GetApproxServerTime();
        System.DateTime lastTime = System.DateTime.Parse(spd.lastUsedTime);
        System.TimeSpan span = nowTime - lastTime;

        float gemtimes = (so.period - (float)span.TotalMinutes) / so.minPerGem;
        int needGems = Mathf.CeilToInt(gemtimes);

        if (needGems <= 0)
        {
            // just press harvest button
            RecieveCurrent();
        }
        else
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("SpellBookCompleteNow"),
                                           string.Format(Caption.Get("SpellBookBoost"), needGems),
                                           ((go) =>
                                           {
                                               // Runs only if the player confirms the message box.
                                               // sid is captured, so a later change to
                                               // currentSpellIdx does not change which page is
                                               // sent.
                                               CoroutineHub.GetInstance().StartCoroutine(InstantHarvestSpell(sid, Refresh));
                                           }));
        }
	}



	/// <summary>
	/// Sends HarvestSkill for one page id while the connecting page is open. Each nested enumerator
	/// is stepped by hand so that its yields pass out through this coroutine. On failure the reply
	/// is only logged, but the refetch, the user data update and the callback still run; sResult
	/// stays null, so no result message appears.
	/// </summary>
	public IEnumerator HarvestSpell(int id, Action finishCallback = null)
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		ServerResponseObject SRO = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("pageID", id);

		var e = ServerUtil.RESTCall("HarvestSkill", param, SRO);


        SpellResult sResult = null;
        List<ObjectContainer> oldSkills = null;

		while (e.MoveNext())
			yield return e.Current;
		if (SRO.IsFailed)
		{
			Debug.LogError(SRO.Result);
		}
        else
        {
            sResult = JsonMapper.ToObject<SpellResult>(SRO.Result);
            // Captured before the user data refresh below, so GiveMsgWithSpellResult compares the
            // server's skills against what the user held before.
            oldSkills = ClientData.instance.UserData.skills;
            needUpdate = true;
        }

        // update skill and reward        
		e = Fetch();
		while (e.MoveNext())
			yield return e.Current;

        // update skill for sure
        e = BaseLobbyMode.instance.UpdateUserData(false);
        while (e.MoveNext())
            yield return e.Current;


		BaseLobbyMode.instance.CloseConnectingPage();
        BaseLobbyMode.instance.CheckOpenSpellHint();

        GiveMsgWithSpellResult(sResult, oldSkills);

		if (finishCallback != null)
			finishCallback();

		yield break;
	}

    /// <summary>
    /// Builds a list of "name x count" entries, joined by a full-width comma, for every skill that
    /// is new or whose count rose. For example, an old count of 2 and a new count of 5 lists x3; an
    /// equal or lower count is skipped. A non-empty msg instead shows the caption "error_" + msg.
    /// </summary>
    void GiveMsgWithSpellResult(SpellResult sResult, List<ObjectContainer> oldSkills)
    {
        if (sResult == null)
            return;

        if (string.IsNullOrEmpty(sResult.msg))
        {
            string obtSkills = string.Empty;
            // fetch result to find out what skill been added in this spell
            foreach (var oc in sResult.skills)
            {
                var os = oldSkills.Find((x) => { return x.id == oc.id; });
                if (os == null)
                {
                    if (!string.IsNullOrEmpty(obtSkills))
                        obtSkills += "，";

                    obtSkills += Caption.Get("Skill_" + oc.id) + "x" + oc.num;
                }
                else if (os.num < oc.num)
                {
                    if (!string.IsNullOrEmpty(obtSkills))
                        obtSkills += "，";

                    obtSkills += Caption.Get("Skill_" + oc.id) + "x" + (oc.num-os.num);
                }
            }

            if (!string.IsNullOrEmpty(obtSkills))
                BaseLobbyMode.instance.OpenMsg(Caption.Get("SpellRecieve_Title"), string.Format(Caption.Get("SpellRecieve_Msg"), obtSkills), null);
            else
                BaseLobbyMode.instance.OpenMsg(Caption.Get("SpellRecieve_Title"), Caption.Get("SpellRecieve_EmptyMsg"), null);
           
        }
        else
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get("error_" + sResult.msg), null);

    }

    /// <summary>
    /// Same sequence as HarvestSpell, but for all spells through HarvestSkillAll with no
    /// parameters. One difference: a failed call closes the connecting page, runs the callback and
    /// stops without refetching.
    /// </summary>
    public IEnumerator HarvestAllSpell(Action finishCallback = null)
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		ServerResponseObject SRO = new ServerResponseObject();
		Dictionary<string, object> param = new Dictionary<string, object>();

		var e = ServerUtil.RESTCall("HarvestSkillAll", param, SRO);
        SpellResult sResult = null;
        List<ObjectContainer> oldSkills = null;

		while (e.MoveNext())
			yield return e.Current;
		if (SRO.IsFailed)
		{
			Debug.LogError(SRO.Result);
			BaseLobbyMode.instance.CloseConnectingPage();
			if (finishCallback != null)
				finishCallback();
			yield break;
		}
        else
        {
            sResult = JsonMapper.ToObject<SpellResult>(SRO.Result);
            oldSkills = ClientData.instance.UserData.skills;
            needUpdate = true;
        }

		e = Fetch();
		while (e.MoveNext())
			yield return e.Current;

        // update skill for sure
        e = BaseLobbyMode.instance.UpdateUserData(false);
        while (e.MoveNext())
            yield return e.Current;

		BaseLobbyMode.instance.CloseConnectingPage();
        BaseLobbyMode.instance.CheckOpenSpellHint();

        GiveMsgWithSpellResult(sResult, oldSkills);

		if (finishCallback != null)
			finishCallback();

		yield break;

	}

    /// <summary>
    /// Same sequence as HarvestSpell but calls SpeedHarvest, the path reached from InstantRecieve's
    /// gem confirmation.
    /// </summary>
    public IEnumerator InstantHarvestSpell(int id, Action finishCallback = null)
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        ServerResponseObject SRO = new ServerResponseObject();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("pageID", id);

        var e = ServerUtil.RESTCall("SpeedHarvest", param, SRO);
        SpellResult sResult = null;
        List<ObjectContainer> oldSkills = null;

        while (e.MoveNext())
            yield return e.Current;
        if (SRO.IsFailed)
        {
            Debug.LogError(SRO.Result);
        }
        else
        {
            sResult = JsonMapper.ToObject<SpellResult>(SRO.Result);
            oldSkills = ClientData.instance.UserData.skills;
            needUpdate = true;
        }

        // update skill and reward        
        e = Fetch();
        while (e.MoveNext())
            yield return e.Current;

        // update skill for sure
        e = BaseLobbyMode.instance.UpdateUserData(false);
        while (e.MoveNext())
            yield return e.Current;

        BaseLobbyMode.instance.CloseConnectingPage();
        BaseLobbyMode.instance.CheckOpenSpellHint();

        GiveMsgWithSpellResult(sResult, oldSkills);

        if (finishCallback != null)
            finishCallback();

        yield break;

    }

    /// <summary>
    /// True only when the spell has an entry in pageData and every page id in the static spell's
    /// pagingCollection appears in collections. An empty pagingCollection counts as collected. The
    /// optional arguments let callers pass data they have already looked up.
    /// </summary>
    public static bool SpellCollected(int id, SpellPageDatum spd = null, SpellObject so = null)
    {
        if (so == null)
            so = ClientData.instance.GetSpellDataWithID(id);

        if (spd == null)
		    spd = SpellPage.GetSpellData(id);

		if (spd == null)
			return false;

		foreach (int p in so.pagingCollection)
		{
			if (!spd.collections.Contains(p))
			{
				return false;
			}
		}
		return true;
	}

	// need how many minutes to make the spell, float.MaxValue means it not collect...
    public static float SpellMinNeeded(int id, SpellPageDatum spd = null, SpellObject so = null)
	{
        if (so == null)
            so = ClientData.instance.GetSpellDataWithID(id);

        if (spd == null)
            spd = SpellPage.GetSpellData(id);
		if (spd == null)
			return float.MaxValue;
		if (!SpellCollected(id, spd, so))
			return float.MaxValue;

		System.DateTime nowTime = ClientData.GetApproxServerTime();
		System.DateTime lastTime = System.DateTime.Parse(spd.lastUsedTime);
		System.TimeSpan span = nowTime - lastTime;

		// Remaining cooldown in minutes, never below 0. For example, period 60 with 45 minutes
		// since lastUsedTime leaves 15.
		return Mathf.Max(so.period - (float)span.TotalMinutes, 0.0f);
	}

    /// <summary>
    /// Fraction of the cooldown that has elapsed, from 0 to 1. Returns -1 when there is no entry or
    /// the spell is not fully collected. With period 60 and 15 minutes left, it returns 1 - 15 / 60
    /// = 0.75.
    /// </summary>
    public static float SpellProgressInRatio(int id, SpellPageDatum spd = null, SpellObject so = null)
	{
        if (so == null)
            so = ClientData.instance.GetSpellDataWithID(id);

        if (spd == null)
            spd = SpellPage.GetSpellData(id);
        if (spd == null)
			return -1.0f;

        float min = SpellMinNeeded(id, spd, so);
        if (min == float.MaxValue)
            return -1.0f;

        return 1.0f - Mathf.Clamp01(min / so.period);
	}

    /// <summary>
    /// Clears needUpdate and fetches the spellbook. Setup runs as the finish callback, so the slots
    /// are built only after the request completes, whether or not it succeeded.
    /// </summary>
    public override void OnOpen(string[] param)
    {
        needUpdate = false;
        BaseLobbyMode.instance.StartCoroutine(Fetch(true, Setup));
    }

    // call update skill if skill is modifed
    public override void OnClose()
    {
        if (needUpdate)
        {
            needUpdate = false;
            CoroutineHub.GetInstance().StartCoroutine(UpdateSkill());
        }
    }

    /// <summary>
    /// Requests user data with the listed sections passed in ignoreArr, and copies only skills into
    /// the local user data. On failure it logs, waits two seconds, closes InitPrefab and loads
    /// scene 0.
    /// </summary>
    public IEnumerator UpdateSkill()
    {
        string[] ignoreArr = { "Guild", "PVP", "Stage", "Item", "Team", "Units", "Gold", "Gem", "Friends", "UserData", "LotteryProbability", "Title" };

        ServerResponseObject SRO = new ServerResponseObject();
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("ignoreArr", ignoreArr);
        var e = ServerUtil.RESTCall("GetUserData", param, SRO);
        while (e.MoveNext())
            yield return e.Current;

        if (SRO.IsFailed)
        {
            Debug.Log("GetUserData Failed!");
            yield return new WaitForSeconds(2.0f);
            InitPrefab.Close();
            Application.LoadLevel(0);
            yield break;
        }

        UserDataObject udo = JsonMapper.ToObject<UserDataObject>(SRO.Result);

        ClientData.instance.UserData.skills = udo.skills;
    }


	/// <summary>
	/// In the detail view it steps currentSpellIdx across all static spells; otherwise it steps
	/// pageIdx across maxPageSize pages, then rebuilds the slots and the page label. Each step
	/// passes through MiscUtilities.WrapInt with the count and 0.
	/// </summary>
	public void GoNext()
	{
        ButtonSFX.ins.Ok();
        if (infoPage.activeSelf)
        {
            currentSpellIdx = MiscUtilities.WrapInt(currentSpellIdx + 1, ClientData.instance.StaticSpellData.Length, 0);
            var sInfo = infoPage.GetComponent<UISpellInfo>();
            sInfo.RefreshByIdx(currentSpellIdx);
        }
        else
        {
            pageIdx = MiscUtilities.WrapInt(pageIdx + 1, maxPageSize, 0);
            Setup();
            UpdatePage();
        }
	}

	/// <summary>
	/// Mirror of GoNext, stepping backward.
	/// </summary>
	public void GoPrevious()
	{
        ButtonSFX.ins.Ok();
        if (infoPage.activeSelf)
        {
            currentSpellIdx = MiscUtilities.WrapInt(currentSpellIdx - 1, ClientData.instance.StaticSpellData.Length, 0);
            var sInfo = infoPage.GetComponent<UISpellInfo>();
            sInfo.RefreshByIdx(currentSpellIdx);
        }
        else
        {
            pageIdx = MiscUtilities.WrapInt(pageIdx - 1, maxPageSize, 0);
            Setup();
            UpdatePage();
        }
	}


    /// <summary>
    /// Loads the spellbook into the static pageData; on failure pageData keeps its old value.
    /// CheckOpenSpellHint and finishCallback run either way, and withConnBox set to false skips the
    /// connecting page.
    /// </summary>
    public static IEnumerator Fetch(bool withConnBox = true, Action finishCallback = null)
    {
        if (withConnBox)
            BaseLobbyMode.instance.OpenConnectingPage();

        ServerResponseObject SRO = new ServerResponseObject();
        Dictionary<string, object> param = new Dictionary<string, object>();

        var e = ServerUtil.RESTCall("GetSpellbook", param, SRO);
        while (e.MoveNext())
            yield return e.Current;
        if (!SRO.IsFailed)
            SpellPage.pageData = JsonMapper.ToObject<SpellPageData>(SRO.Result);

        if (withConnBox)
            BaseLobbyMode.instance.CloseConnectingPage();

        BaseLobbyMode.instance.CheckOpenSpellHint();

        if (finishCallback != null)
            finishCallback();

        yield return null;
    }

}
